using System.Drawing;

namespace Talrenia.Printing.Executor.Services;

/// <summary>
/// Places a page image on the printed page.
/// </summary>
public static class PageImageLayout
{
    /// <summary>
    /// Takes the image's pixels as Graphics page units (1/100 inch) and scales an image larger than
    /// the page bounds down to fit them, keeping its aspect ratio. The rectangle starts at the page
    /// bounds' origin moved back by the hard margins, which are zero unless the page is laid out
    /// from the paper corner.
    /// </summary>
    public static RectangleF GetDrawBounds(Size imagePixels, Rectangle pageBounds, float hardMarginX, float hardMarginY)
    {
        float scale = Math.Min(1f, Math.Min(
            (float)pageBounds.Width / imagePixels.Width,
            (float)pageBounds.Height / imagePixels.Height));

        return new RectangleF(
            pageBounds.X - hardMarginX,
            pageBounds.Y - hardMarginY,
            imagePixels.Width * scale,
            imagePixels.Height * scale);
    }
}
