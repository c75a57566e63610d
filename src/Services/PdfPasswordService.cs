/*
 * Encrypts, re-encrypts and decrypts PDFs with PdfSharp without ever saving the opened document
 * itself. Each public operation reads the source fully into memory, opens it in import mode,
 * copies every page into a new PdfDocument, optionally applies security settings, and saves that
 * copy. When the output resolves to the source file, the copy goes to a randomly named file and is
 * then moved over the target. SetPassword refuses sources that IsEncrypted reports as protected,
 * while ChangePassword and RemovePassword open through OpenEncrypted with a password.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace MyAPP.Services;

/// <summary>
/// PDF 加密与解密：设置密码、修改密码、移除密码（基于 PdfSharp）。
/// </summary>
public static class PdfPasswordService
{
    /// <summary>
    /// 检查 PDF 是否已加密（需密码才能打开）。
    /// </summary>
    public static bool IsEncrypted(string sourcePath)
    {
        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("源文件不存在。", sourcePath);
        // Reading all bytes first closes the file handle before PdfSharp parses, so the same file
        // can later be overwritten.
        var bytes = File.ReadAllBytes(sourcePath);
        using var ms = new MemoryStream(bytes);
        try
        {
            // Opening without a password succeeds only for an unprotected file, which is disposed
            // at once and reported as false; any exception, whether a password demand or
            // unreadable content, yields true.
            using (PdfReader.Open(ms, PdfDocumentOpenMode.Import))
                return false;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// 为未加密的 PDF 设置打开密码和可选的权限（打印/复制/编辑）。
    /// </summary>
    public static void SetPassword(string sourcePath, string outputPath, string userPassword, string ownerPassword, PermissionFlags permissions)
    {
        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("源文件不存在。", sourcePath);
        // IsEncrypted reads the file a second time; any source that cannot be opened without a
        // password stops here with the already-encrypted message.
        if (IsEncrypted(sourcePath))
            throw new InvalidOperationException("该文件已加密，请使用「更改密码」或「移除密码」。");

        var writePath = GetWritePathAvoidingLock(sourcePath, outputPath);
        var bytes = File.ReadAllBytes(sourcePath);
        using (var ms = new MemoryStream(bytes))
        using (var doc = PdfReader.Open(ms, PdfDocumentOpenMode.Import))
        using (var newDoc = new PdfDocument())
        {
            // CopyAllPages throws on a page-less source before any output file is created.
            CopyAllPages(doc, newDoc);
            ApplySecurity(newDoc, userPassword, ownerPassword, permissions);
            using (var fs = File.Create(writePath))
                newDoc.Save(fs, false);
        }
        // When a temp path was chosen, this move replaces the target, which is then the source
        // file, and the true argument allows the overwrite.
        if (writePath != Path.GetFullPath(outputPath))
            File.Move(writePath, outputPath, true);
    }

    /// <summary>
    /// 修改已加密 PDF 的密码（需先提供当前密码以打开，再以新密码保存）。
    /// </summary>
    public static void ChangePassword(string sourcePath, string outputPath, string currentUserPassword, string currentOwnerPassword, string newUserPassword, string newOwnerPassword, PermissionFlags newPermissions)
    {
        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("源文件不存在。", sourcePath);

        // The owner password is tried when present and the user password otherwise; for example,
        // owner "" and user "abc" opens with "abc".
        var pwdToOpen = !string.IsNullOrEmpty(currentOwnerPassword) ? currentOwnerPassword : currentUserPassword;
        var writePath = GetWritePathAvoidingLock(sourcePath, outputPath);
        var bytes = File.ReadAllBytes(sourcePath);
        using (var ms = new MemoryStream(bytes))
        using (var doc = OpenEncrypted(ms, pwdToOpen))
        using (var newDoc = new PdfDocument())
        {
            CopyAllPages(doc, newDoc);
            // Permissions are written fresh on the new document; no setting from the old file's
            // security carries over.
            ApplySecurity(newDoc, newUserPassword, newOwnerPassword, newPermissions);
            using (var fs = File.Create(writePath))
                newDoc.Save(fs, false);
        }
        if (writePath != Path.GetFullPath(outputPath))
            File.Move(writePath, outputPath, true);
    }

    /// <summary>
    /// 移除 PDF 密码，输出未加密的 PDF。
    /// </summary>
    public static void RemovePassword(string sourcePath, string outputPath, string currentUserPassword)
    {
        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("源文件不存在。", sourcePath);

        var writePath = GetWritePathAvoidingLock(sourcePath, outputPath);
        var bytes = File.ReadAllBytes(sourcePath);
        using (var ms = new MemoryStream(bytes))
        using (var doc = OpenEncrypted(ms, currentUserPassword))
        using (var newDoc = new PdfDocument())
        {
            // No ApplySecurity call follows, so the saved copy has no passwords.
            CopyAllPages(doc, newDoc);
            using (var fs = File.Create(writePath))
                newDoc.Save(fs, false);
        }
        if (writePath != Path.GetFullPath(outputPath))
            File.Move(writePath, outputPath, true);
    }

    /// <summary>
    /// Any open failure becomes InvalidOperationException with a wrong-password message, keeping
    /// the original exception as InnerException.
    /// </summary>
    private static PdfDocument OpenEncrypted(Stream stream, string password)
    {
        try
        {
            return PdfReader.Open(stream, password, PdfDocumentOpenMode.Import);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("密码错误，请检查后重试。", ex);
        }
    }

    /// <summary>
    /// Pages keep source order; the empty check reads dest's total count, so dest is expected to
    /// start empty.
    /// </summary>
    private static void CopyAllPages(PdfDocument src, PdfDocument dest)
    {
        for (var i = 0; i < src.PageCount; i++)
            dest.AddPage(src.Pages[i]);
        if (dest.PageCount == 0)
            throw new InvalidOperationException("没有可用的页面。");
    }

    /// <summary>
    /// PermitEdit drives four PdfSharp settings (modify, annotations, form filling, assembly) and
    /// PermitPrint drives both print settings; null passwords become empty strings.
    /// </summary>
    private static void ApplySecurity(PdfDocument doc, string userPassword, string ownerPassword, PermissionFlags p)
    {
        doc.SecuritySettings.UserPassword = userPassword ?? "";
        doc.SecuritySettings.OwnerPassword = ownerPassword ?? "";
        doc.SecuritySettings.PermitPrint = p.PermitPrint;
        doc.SecuritySettings.PermitExtractContent = p.PermitCopy;
        doc.SecuritySettings.PermitModifyDocument = p.PermitEdit;
        doc.SecuritySettings.PermitAnnotations = p.PermitEdit;
        doc.SecuritySettings.PermitFormsFill = p.PermitEdit;
        doc.SecuritySettings.PermitAssembleDocument = p.PermitEdit;
        doc.SecuritySettings.PermitFullQualityPrint = p.PermitPrint;
    }

    /// <summary>
    /// Returns outputPath unchanged unless its full path matches the source case-insensitively;
    /// then a random .pdf name in the output directory is returned so the source is not truncated
    /// while in use.
    /// </summary>
    private static string GetWritePathAvoidingLock(string sourcePath, string outputPath)
    {
        var fullSource = Path.GetFullPath(sourcePath);
        var fullOutput = Path.GetFullPath(outputPath);
        if (string.Equals(fullSource, fullOutput, StringComparison.OrdinalIgnoreCase))
            return Path.Combine(Path.GetDirectoryName(outputPath) ?? Path.GetTempPath(), Path.GetRandomFileName() + ".pdf");
        return outputPath;
    }

    /// <summary>
    /// All three flags default to false, so a new instance denies printing, copying and editing.
    /// </summary>
    public sealed class PermissionFlags
    {
        public bool PermitPrint { get; set; }
        public bool PermitCopy { get; set; }
        public bool PermitEdit { get; set; } = false;
    }
}
