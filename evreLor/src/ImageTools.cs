using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace evreLor;

/// <summary>
/// Resizes images by physical size in inches instead of by pixel count.
/// </summary>
public class ImageTools
{

    /// <summary>
    /// Scales an image by restricting min/max inch size and resizing for target DPI
    /// </summary>
    /// <param name="image"></param>
    /// <param name="minWidthInInches"></param>
    /// <param name="maxWidthInInches"></param>
    /// <param name="minHeightInInches"></param>
    /// <param name="maxHeightInInches"></param>
    /// <param name="targetDPI"></param>
    /// <param name="RemoveTransparency">Whether to use the more efficient Format24bppRgb on a white background (removing the transparency BEFORE exporting to jpg for example) or keep the default ARGB (for transparency)</param>
    /// <returns>Bitmap of the new scaled and/or DPI sized image</returns>
    public static System.Drawing.Bitmap ResizeImage(Image image, float minWidthInInches = 0, float maxWidthInInches = 0, float minHeightInInches = 0, float maxHeightInInches = 0, bool RemoveTransparency = false, float targetDPI = 0)
    {

        int targetWidth; // where W&H will be width/height in pixels
        int targetHeight;


        decimal percentProportion = 1;//default to 100% (unchanged)

        // Physical size is pixels divided by DPI; 600 px at 300 DPI is 2 inches.
        var widthInInches = Convert.ToDecimal(image.Width / image.HorizontalResolution);
        var heightInInches = Convert.ToDecimal(image.Height / image.VerticalResolution);


        if (minWidthInInches > 0 && widthInInches < (decimal)minWidthInInches)
        {
            // The limits are applied in order and each can override the previous one, so the max
            // limits win over the min limits.
            percentProportion = (decimal)minWidthInInches / widthInInches;   //this will get the percent change of proportion
        }

        if (minHeightInInches > 0 && (heightInInches * percentProportion) < (decimal)minHeightInInches)
        {
            percentProportion = (decimal)minHeightInInches / heightInInches;
        }

        if (maxWidthInInches > 0 && (widthInInches * percentProportion) > (decimal)maxWidthInInches)
        {
            percentProportion = (decimal)maxWidthInInches / widthInInches;
        }

        // Example: a 2 by 4 inch image with maxHeight 3 gives 0.75, so the result is 1.5 by 3
        // inches.
        if (maxHeightInInches > 0 && (heightInInches * percentProportion) > (decimal)maxHeightInInches)
        {
            percentProportion = (decimal)maxHeightInInches / heightInInches;
        }

        var IntendedWidth = widthInInches * percentProportion;
        var IntendedHeight = heightInInches * percentProportion;

        // With no target DPI the source's horizontal DPI is used for both axes.
        if (targetDPI == 0)
        {//if targetDPI not specified it will default to the sources
            targetDPI = image.HorizontalResolution;
        }

        // Pixel size is inches times DPI, rounded; 1.5 inches at 200 DPI gives 300 px.
        targetWidth = (int)Math.Round(Convert.ToSingle(IntendedWidth) * targetDPI, 0);
        targetHeight = (int)Math.Round(Convert.ToSingle(IntendedHeight) * targetDPI, 0);

        var destRect = new System.Drawing.Rectangle(0, 0, targetWidth, targetHeight);

        Bitmap? destImage;//will return the resized image

        if (RemoveTransparency)
        {//no transparent png's
            destImage = new Bitmap(targetWidth, targetHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        }
        else
        {//to keep transparency in png
            destImage = new Bitmap(targetWidth, targetHeight);
        }

        // Stamping the DPI keeps the stored inch size matching the computed one.
        destImage.SetResolution(targetDPI, targetDPI);

        using (var graphics = Graphics.FromImage(destImage))
        {
            if (RemoveTransparency)
            {
                // A 24bpp target has no alpha, so a white fill gives transparent areas a defined
                // colour.
                graphics.Clear(Color.White);//clear it out specifically in the case Alpha is not calculated correctly
            }

            // SourceCopy writes the source pixels as they are; on the white fill they are blended
            // instead, so transparent areas stay white.
            graphics.CompositingMode = RemoveTransparency ? CompositingMode.SourceOver : CompositingMode.SourceCopy;
            graphics.CompositingQuality = CompositingQuality.HighQuality;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.SmoothingMode = SmoothingMode.HighQuality;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

            using (var wrapMode = new ImageAttributes())
            {
                // Mirrored tiling keeps edge pixels from being blended with empty space, which
                // would leave faint borders.
                wrapMode.SetWrapMode(WrapMode.TileFlipXY);
                graphics.DrawImage(image, destRect, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, wrapMode);
            }
        }

        return destImage;
    }//EO resizeimage
}
