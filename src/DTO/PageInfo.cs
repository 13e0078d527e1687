namespace Talrenia.Printing.DTO;

/// <summary>
/// Layout of one page image, read from the .json file beside the image in an ImageZip job.
/// </summary>
public record PageInfo
{
    public bool Landscape { get; set; }

    /// <summary>
    /// Page width in inches.
    /// </summary>
    public double Width { get; set; }

    /// <summary>
    /// Page height in inches.
    /// </summary>
    public double Height { get; set; }

    /// <summary>
    /// Image width in pixels.
    /// </summary>
    public int BitmapWidth { get; set; }

    /// <summary>
    /// Image height in pixels.
    /// </summary>
    public int BitmapHeight { get; set; }

    /// <summary>
    /// Lays the image out from the paper corner instead of the printable origin.
    /// </summary>
    public bool FromPaperCorner { get; set; }
}
