/*
 * Tests PdfPasswordService: setting a password makes the file unreadable without it, changing
 * replaces the old password with the new one, removing needs the current password, and an already
 * encrypted source is refused.
 */
using MyAPP.Services;

namespace MyAPP.Tests;

public class PdfPasswordServiceTests
{
    /// <summary>
    /// Permissions shared by every test: printing is allowed, and the other flags keep their
    /// defaults.
    /// </summary>
    private static readonly PdfPasswordService.PermissionFlags Print = new() { PermitPrint = true };

    [Fact]
    public void SetPassword_FileOpensOnlyWithThePassword()
    {
        using var t = new TestPdf();
        var src = t.CreateNumbered("doc.pdf", 2);
        var output = t.PathOf("doc_加密.pdf");

        PdfPasswordService.SetPassword(src, output, "user1", "owner1", Print);

        Assert.True(PdfPasswordService.IsEncrypted(output));
        // Reading without a password must fail, and any exception type is accepted.
        Assert.ThrowsAny<Exception>(() => TestPdf.PageTexts(output));
        Assert.Equal(new[] { "P1", "P2" }, TestPdf.PageTexts(output, "user1"));
    }

    [Fact]
    public void ChangeThenRemove_NewPasswordReplacesTheOldOne()
    {
        using var t = new TestPdf();
        var encrypted = t.PathOf("enc.pdf");
        PdfPasswordService.SetPassword(t.CreateNumbered("doc.pdf", 2), encrypted, "old", "oldOwner", Print);
        var changed = t.PathOf("changed.pdf");
        var plain = t.PathOf("plain.pdf");

        PdfPasswordService.ChangePassword(encrypted, changed, "old", "", "new", "newOwner", Print);
        Assert.Equal(new[] { "P1", "P2" }, TestPdf.PageTexts(changed, "new"));
        // The old password no longer opens the changed file, and the error text is checked
        // exactly.
        var ex = Assert.Throws<InvalidOperationException>(() => PdfPasswordService.RemovePassword(changed, plain, "old"));
        Assert.Equal("密码错误，请检查后重试。", ex.Message);

        PdfPasswordService.RemovePassword(changed, plain, "new");
        // After removal the file is no longer encrypted and reads with no password.
        Assert.False(PdfPasswordService.IsEncrypted(plain));
        Assert.Equal(new[] { "P1", "P2" }, TestPdf.PageTexts(plain));
    }

    [Fact]
    public void SetPassword_RefusesAnEncryptedFile()
    {
        using var t = new TestPdf();
        var encrypted = t.PathOf("enc.pdf");
        PdfPasswordService.SetPassword(t.CreateNumbered("doc.pdf", 1), encrypted, "u", "o", Print);

        var ex = Assert.Throws<InvalidOperationException>(() =>
            PdfPasswordService.SetPassword(encrypted, t.PathOf("again.pdf"), "u2", "o2", Print));
        // Only part of the message is checked, through Contains.
        Assert.Contains("该文件已加密", ex.Message);
    }
}
