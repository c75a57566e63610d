/*
 * Checks that CycleRotation steps the page through 90°, 180°, 270° and back to 0°, both as the
 * label and as the numeric Rotation.
 */
using MyAPP.Models;

namespace MyAPP.Tests;

public class PreviewPageItemTests
{
    [Fact]
    public void CycleRotation_TurnsThroughTheFourAnglesAndBack()
    {
        var item = new PreviewPageItem { FileName = "a.pdf", PageIndexInFile = 0 };
        var seen = new List<string>();
        for (var i = 0; i < 4; i++)
        {
            item.CycleRotation();
            seen.Add(item.RotationLabel);
        }
        Assert.Equal(new[] { "90°", "180°", "270°", "0°" }, seen);
        // After four quarter turns, the item is back at 0.
        Assert.Equal(0, item.Rotation);
    }
}
