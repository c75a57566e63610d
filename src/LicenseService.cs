/*
 * Decides whether the app runs activated, in trial or expired, and checks and issues serial
 * numbers. GetStatus re-validates the key held by LicenseRegistry on every call and falls back to
 * the trial clock only when that key is missing or fails. Activate validates a serial before
 * storing it. A serial is 16 Base32 body characters plus a 4-character checksum built from SHA-256
 * over SerialSecret and the body. GenerateSerial and TryValidateSerial therefore have to share
 * ComputeChecksum and SerialSecret.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace MyAPP;

public static class LicenseService {
    public const int TrialDays = 30;

    // 可改成你的购买页 / 客服页
    public const string PurchaseUrl = "https://store.example/pdftool";

    // 序列号格式：PDFTOOL-XXXXXXXX-XXXXXXXX-CCCC (Base32 alphabet: A-Z2-7)
    private const string SerialPrefix = "PDFTOOL-";

    /// <summary>
    /// This value is hashed into every checksum, so changing it makes every serial issued before
    /// the change fail validation.
    /// </summary>
    private const string SerialSecret = "PdfTool-Serial-Secret-ChangeMe";

    public static LicenseStatus GetStatus() {
        var key = LicenseRegistry.GetLicenseKey();
        if (!string.IsNullOrWhiteSpace(key) && TryValidateSerial(key.Trim(), out _)) {
            return LicenseStatus.Activated;
        }

        var remainingDays = GetTrialRemainingDays(LicenseRegistry.EnsureTrialStartUtc());
        return remainingDays > 0 ? LicenseStatus.Trial : LicenseStatus.Expired;
    }

    public static int GetTrialRemainingDays() {
        return GetTrialRemainingDays(LicenseRegistry.EnsureTrialStartUtc());
    }

    private static int GetTrialRemainingDays(DateTimeOffset trialStartUtc) {
        var elapsed = DateTimeOffset.UtcNow - trialStartUtc;
        // Only whole elapsed days count. For example, 2.5 days elapsed floors to 2, which leaves
        // 28. At exactly 30 days the result is 0, and GetStatus then reports Expired.
        var days = TrialDays - (int)Math.Floor(elapsed.TotalDays);
        return Math.Max(0, days);
    }

    public static bool Activate(string serial, out string? error) {
        error = null;
        if (string.IsNullOrWhiteSpace(serial)) {
            error = "请输入序列号。";
            return false;
        }

        if (!TryValidateSerial(serial.Trim(), out _)) {
            error = "序列号无效，请检查是否输入正确。";
            return false;
        }

        // The trimmed input is stored as typed rather than in normalized form, and GetStatus
        // re-normalizes it each time it reads the key.
        LicenseRegistry.SetLicenseKey(serial.Trim());
        return true;
    }

    public static bool TryValidateSerial(string serial, out string? normalized) {
        normalized = null;

        // 允许用户输入大小写、带不带 '-'
        var s = serial.Trim().ToUpperInvariant();
        // The prefix is optional and dashes are removed wherever they appear, so lower-case input
        // or input without dashes reduces to the same 20 characters.
        if (s.StartsWith(SerialPrefix)) {
            s = s.Substring(SerialPrefix.Length);
        }
        s = s.Replace("-", "");

        // 纯数据长度：16(body) + 4(chk) = 20
        if (s.Length != 20) return false;
        if (!IsBase32Like(s)) return false;

        var body = s.Substring(0, 16);
        var chk = s.Substring(16, 4);
        var expected = ComputeChecksum(body);
        // A serial whose checksum does not match its body is rejected here, even when its length
        // and alphabet are correct.
        if (!FixedTimeEquals(chk, expected)) return false;

        // This rebuilds the canonical form: the prefix, two 8-character groups, then the checksum.
        var serialOut = $"{SerialPrefix}{body.Substring(0, 4)}{body.Substring(4, 4)}-{body.Substring(8, 4)}{body.Substring(12, 4)}-{chk}";
        normalized = serialOut;
        return true;
    }

    /// <summary>
    /// 生成一个可用的序列号。
    /// - seed16Base32：16 位 Base32（A-Z2-7）
    /// 返回格式形如：PDFTOOL-XXXXXXXX-XXXXXXXX-CCCC
    /// </summary>
    public static string GenerateSerial(string seed16Base32) {
        // seed16Base32 推荐用 RandomNumberGenerator 生成；这里做一次规范化与校验
        var body = seed16Base32.Trim().ToUpperInvariant().Replace("-", "");
        if (body.Length != 16 || !IsBase32Like(body)) {
            throw new ArgumentException("seed16Base32 必须是 16 位 A-Z2-7。", nameof(seed16Base32));
        }
        // The checksum is computed exactly as TryValidateSerial computes it, so every serial
        // returned here validates.
        var chk = ComputeChecksum(body);
        return $"{SerialPrefix}{body.Substring(0, 4)}{body.Substring(4, 4)}-{body.Substring(8, 4)}{body.Substring(12, 4)}-{chk}";
    }

    private static string ComputeChecksum(string body16) {
        // 取 SHA256，作为“最多让候选码约 1048576 分之 1”的强度（20bit->4 Base32 chars）
        using var sha = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(SerialSecret + "|" + body16);
        var hash = sha.ComputeHash(bytes);
        // 取前 20 bits
        var n = (hash[0] << 12) | (hash[1] << 4) | ((hash[2] >> 4) & 0x0F);
        n &= 0xFFFFF; // 20 bits
        // The 20 bits are split into four 5-bit groups, most significant first. For example, n =
        // 33 gives the groups 0, 0, 1, 1, which encode as "AABB".
        var a = ToBase32Char((n >> 15) & 0x1F);
        var b = ToBase32Char((n >> 10) & 0x1F);
        var c = ToBase32Char((n >> 5) & 0x1F);
        var d = ToBase32Char(n & 0x1F);
        return $"{a}{b}{c}{d}";
    }

    private static bool IsBase32Like(string s) {
        foreach (var ch in s) {
            // Only upper case passes, so every caller upper-cases its input first.
            var valid = (ch is >= 'A' and <= 'Z') || (ch is >= '2' and <= '7');
            if (!valid) return false;
        }
        return true;
    }

    private static char ToBase32Char(int v) {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        return alphabet[v & 0x1F];
    }

    private static bool FixedTimeEquals(string a, string b) {
        if (a.Length != b.Length) return false;
        var diff = 0;
        for (var i = 0; i < a.Length; i++) {
            // Differences are ORed together with no early exit, so the loop covers the full length
            // whether or not the characters match.
            diff |= a[i] ^ b[i];
        }
        return diff == 0;
    }
}
