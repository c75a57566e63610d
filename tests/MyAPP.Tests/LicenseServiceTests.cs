/*
 * Checks that LicenseService refuses bad serials: TryValidateSerial gives false with a null
 * normalized form, and Activate returns false with a message that tells a blank serial apart from
 * an invalid one.
 */
namespace MyAPP.Tests;

public class LicenseServiceTests
{
    [Theory]
    [InlineData("PDFTOOL-ABCD")]
    [InlineData("PDFTOOL-ABCDEFGH-IJKLMNO1-2345")]
    [InlineData("PDFTOOL-ABCDEFGH-IJKLMNOP-2222")]
    public void TryValidateSerial_RefusesMalformedOrWrongCheckCode(string serial)
    {
        Assert.False(LicenseService.TryValidateSerial(serial, out var normalized));
        Assert.Null(normalized);
    }

    [Fact]
    public void Activate_GivesItsMessageForAnEmptyOrInvalidSerial()
    {
        // A serial made only of spaces counts as empty, not as invalid.
        Assert.False(LicenseService.Activate("  ", out var error));
        Assert.Equal("请输入序列号。", error);
        Assert.False(LicenseService.Activate("PDFTOOL-ABCDEFGH-IJKLMNOP-2222", out error));
        Assert.Equal("序列号无效，请检查是否输入正确。", error);
    }
}
