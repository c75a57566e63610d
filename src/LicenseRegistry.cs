/*
 * Reads and writes license data for the current Windows user under one registry key: the license
 * key with its activation time, the trial start time and a per-device GUID. Every operation
 * swallows registry errors: reads return null, and the Ensure methods still return a fresh value
 * even when it could not be saved. Times are stored as round-trip "O" strings in UTC.
 */
using System;
using Microsoft.Win32;

namespace MyAPP
{
    /// <summary>授权相关注册表存取（HKCU\Software\PdfTool），试用期与授权码持久化</summary>
    public static class LicenseRegistry
    {
        /// <summary>
        /// Same key path as the agreement flag, so all these values sit under one key.
        /// </summary>
        private const string KeyPath = @"Software\PdfTool";
        private const string TrialStartUtcValue = "TrialStartUtc";
        private const string LicenseKeyValue = "LicenseKey";
        private const string LicenseActivatedUtcValue = "LicenseActivatedUtc";
        private const string DeviceGuidValue = "DeviceGuid";

        /// <summary>获取已保存的授权码</summary>
        public static string? GetLicenseKey()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(KeyPath, false);
                return key?.GetValue(LicenseKeyValue) as string;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>保存授权码并记录激活时间</summary>
        public static void SetLicenseKey(string licenseKey)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
                key?.SetValue(LicenseKeyValue, licenseKey);
                key?.SetValue(LicenseActivatedUtcValue, DateTimeOffset.UtcNow.ToString("O"));
            }
            catch { }
        }

        /// <summary>获取试用期起始时间（UTC），未记录则返回 null</summary>
        public static DateTimeOffset? GetTrialStartUtc()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(KeyPath, false);
                var str = key?.GetValue(TrialStartUtcValue) as string;
                if (string.IsNullOrWhiteSpace(str)) return null;
                // Unparseable text is treated as no record, so EnsureTrialStartUtc would then
                // overwrite it with the current time.
                if (DateTimeOffset.TryParse(str, out var dt)) return dt;
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>若未记录过试用开始时间则写入当前 UTC 并返回，否则返回已记录的时间</summary>
        public static DateTimeOffset EnsureTrialStartUtc()
        {
            var existing = GetTrialStartUtc();
            if (existing != null)
                return existing.Value;
            var now = DateTimeOffset.UtcNow;
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
                // The round-trip format keeps the +00:00 offset, so the TryParse in
                // GetTrialStartUtc restores the same instant.
                key?.SetValue(TrialStartUtcValue, now.ToString("O"));
            }
            catch { }
            // Returned even if the write failed; in that case the next call starts a new trial
            // from its own current time.
            return now;
        }

        /// <summary>确保存在设备 GUID（作为设备指纹上报）</summary>
        public static string EnsureDeviceGuid()
        {
            var existing = GetDeviceGuid();
            // Blank or whitespace values are replaced, not just missing ones.
            if (!string.IsNullOrWhiteSpace(existing))
            {
                return existing;
            }

            // "D" gives the 36-character hyphenated form.
            var guid = Guid.NewGuid().ToString("D");
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
                key?.SetValue(DeviceGuidValue, guid);
            }
            catch { }

            // As with the trial start, a failed write means each call can return a different GUID.
            return guid;
        }

        /// <summary>读取设备 GUID</summary>
        public static string? GetDeviceGuid()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(KeyPath, false);
                return key?.GetValue(DeviceGuidValue) as string;
            }
            catch
            {
                return null;
            }
        }
    }
}
