/*
 * Tests the path, rename, lock and hash helpers of FileRoutines inside a temporary folder, and
 * ImageTools.ResizeImage on blank bitmaps with a set DPI. Resizing works in inches: pixels divided
 * by DPI, with the limits applied, then turned back into pixels at the target DPI, or at the
 * source DPI when no target is given.
 */
using System.Drawing;
using System.Drawing.Imaging;
using evreLor;

namespace Tests;

public class FileRoutinesTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public void PathHelpers()
    {
        string file = Path.Combine(folder, "report.txt");
        // The new name is trimmed and keeps the old extension.
        Assert.Equal(Path.Combine(folder, "summary.txt"), FileRoutines.ChangeFilenameOnly(file, " summary "));
        Assert.Equal(Path.Combine(folder, "summary.csv"), FileRoutines.ChangeFilenameAndExtension(file, "summary.csv"));
        // Only the directory changes; the name and the extension stay.
        Assert.Equal(Path.Combine("/archive", "report.txt"), FileRoutines.ChangeDirectory(file, "/archive"));
        Assert.Equal(Path.Combine(folder, "report.png"), FileRoutines.ChangeExtension(file, "png"));
        // The extension may be given with or without its dot.
        Assert.Equal(Path.Combine(folder, "report.png"), FileRoutines.ChangeExtension(file, ".png"));
        // The question mark and the null character are removed from their parts of the path, not
        // replaced.
        Assert.Equal(Path.Combine(folder, "ab", "cd.txt"), FileRoutines.GetSafeFullPath(Path.Combine(folder, "a?b", "c\0d.txt")));
    }

    [Fact]
    public void RenameIfExists_NumbersTheNameUntilItIsFree()
    {
        string file = Path.Combine(folder, "report.png");
        // A name that is free comes back unchanged.
        Assert.Equal(file, FileRoutines.RenameIfExists(file));
        File.WriteAllText(file, "");
        File.WriteAllText(Path.Combine(folder, "report (1).png"), "");
        // With report.png and report (1).png both taken, the counter moves on to 2.
        Assert.Equal(Path.Combine(folder, "report (2).png"), FileRoutines.RenameIfExists(file));
        // Starting from an already numbered name, counting resumes from the base name instead of
        // adding a second number.
        Assert.Equal(Path.Combine(folder, "report (2).png"), FileRoutines.RenameIfExists(Path.Combine(folder, "report (1).png")));
    }

    [Fact]
    public void CanOpenExclusively_IsFalseForALockedOrMissingFile()
    {
        string file = Path.Combine(folder, "locked.txt");
        // A missing file counts as not openable.
        Assert.False(FileRoutines.CanOpenExclusively(file));
        File.WriteAllText(file, "");
        // While this handle holds the file with FileShare.None the check fails; once the handle is
        // disposed the check passes.
        using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.False(FileRoutines.CanOpenExclusively(file));
        Assert.True(FileRoutines.CanOpenExclusively(file));
    }

    [Fact]
    public void GetMD5ofFile_HashesTheContent()
    {
        string file = Path.Combine(folder, "abc.txt");
        File.WriteAllText(file, "abc");
        // The same digest that MD5Hash gives for the string abc, so the file is hashed byte for
        // byte into lowercase hex.
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", FileRoutines.GetMD5ofFile(file));
    }
}

public class ImageToolsTests
{
    /// <summary>
    /// A blank bitmap of the given pixel size, with its DPI set so that ResizeImage can work in
    /// inches.
    /// </summary>
    private static Bitmap Image(int width, int height, float dpi)
    {
        var image = new Bitmap(width, height);
        image.SetResolution(dpi, dpi);
        return image;
    }

    [Fact]
    public void ResizeImage_SizesByInchLimitsAndTargetDpi()
    {
        // 2 by 4 inches at 300 DPI; at most 3 inches high makes it 1.5 by 3 inches, 300 by 600 px at 200 DPI.
        using var source = Image(600, 1200, 300);
        using var resized = ImageTools.ResizeImage(source, maxHeightInInches: 3, targetDPI: 200);
        Assert.Equal((300, 600), (resized.Width, resized.Height));
        Assert.Equal((200f, 200f), (resized.HorizontalResolution, resized.VerticalResolution));
        // Without RemoveTransparency the result is 32-bit ARGB.
        Assert.Equal(PixelFormat.Format32bppArgb, resized.PixelFormat);

        // 10 inches wide is already past a 2 inch minimum, so the size stays.
        using var wide = Image(1000, 100, 100);
        // A minimum only enlarges an image that falls short of it.
        using var unchanged = ImageTools.ResizeImage(wide, minWidthInInches: 2);
        Assert.Equal((1000, 100), (unchanged.Width, unchanged.Height));
    }

    [Fact]
    public void ResizeImage_LetsTheMaximumWinAndKeepsTheSourceDpi()
    {
        // 1 by 1 inch at 100 DPI: the minimum width asks for 4 inches, the maximum height allows 2.
        using var source = Image(100, 100, 100);
        // The 4 inch minimum width would also make the image 4 inches high, over the 2 inch cap,
        // so the result is 2 by 2 inches: 200 px at the source's 100 DPI.
        using var resized = ImageTools.ResizeImage(source, minWidthInInches: 4, maxHeightInInches: 2, RemoveTransparency: true);
        Assert.Equal((200, 200), (resized.Width, resized.Height));
        Assert.Equal(100f, resized.HorizontalResolution);
        // RemoveTransparency gives 24-bit RGB, which has no alpha channel.
        Assert.Equal(PixelFormat.Format24bppRgb, resized.PixelFormat);
        // The source is all transparent, which comes out white.
        Assert.Equal(Color.White.ToArgb(), resized.GetPixel(100, 100).ToArgb());
    }
}
