/*
 * Records, per Windows user, whether the user agreement was accepted, as a value under a
 * current-user registry key; a read failure or a missing or unexpected value counts as not agreed.
 */
using Microsoft.Win32;

namespace MyAPP
{
    /// <summary>用户协议是否已同意 - 存储在注册表 HKCU\Software\PdfTool，每人每台电脑弹一次，同意后不再弹</summary>
    public static class AgreementRegistry
    {
        private const string KeyPath = @"Software\PdfTool";
        private const string ValueName = "AgreementAccepted";

        public static bool HasCurrentUserAgreed()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(KeyPath, false);
                var val = key?.GetValue(ValueName);
                // Both a DWORD 1 and a string "1" count as agreed; any other type or number does
                // not.
                if (val is int i) return i == 1;
                if (val is string s) return s == "1";
                return false;
            }
            catch
            {
                return false;
            }
        }

        public static void SetCurrentUserAgreed()
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
                key?.SetValue(ValueName, 1);
            }
            catch { }
        }
    }
}
