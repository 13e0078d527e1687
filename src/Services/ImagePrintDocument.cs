/*
 * Prints a sequence of images through System.Drawing. At construction, every frame of every input
 * image is saved as a PNG into its own delete-on-close temp file, and each print run then walks
 * those pages in order. For each sheet the framework raises QueryPageSettings, which sets
 * orientation, zero margins and resolution from the page's PageInfo, and then PrintPage, which
 * draws the frame and advances the shared page counter. Disposing the document closes the temp
 * streams, which deletes their files; the input streams are only read, never closed here.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using Talrenia.Printing.DTO;

namespace Talrenia.Printing.Executor.Services;

/// <summary>
/// Pairs one image stream with the PageInfo that governs how that image is printed.
/// </summary>
public class ImagePage(Stream stream, PageInfo pageInfo)
{
    /// <summary>
    /// RenderAllServerReportPages gives each frame its own copy of the image's PageInfo, holding
    /// that frame's bitmap size.
    /// </summary>
    public Stream Stream { get; private set; } = stream;
    public PageInfo PageInfo { get; private set; } = pageInfo;
}

public class ImagePrintDocument : PrintDocument
{
    private readonly List<ImagePage> _pages = [];
    private PageSettings _pageSettings;
    /// <summary>
    /// This index into _pages is shared by OnQueryPageSettings and OnPrintPage. It is incremented
    /// only at the end of OnPrintPage, so both handlers see the same page for one sheet.
    /// </summary>
    private int _currentPage;

    public ImagePrintDocument(IEnumerable<ImagePage> images, PrinterSettings printerSettings, PaperSource paperSource)
        : this(printerSettings, paperSource)
    {
        try
        {
            RenderAllServerReportPages(images);
        }
        catch
        {
            // No caller gets the document to dispose, so the temp streams made so far close here.
            Dispose();
            throw;
        }
    }
    private ImagePrintDocument(PrinterSettings printerSettings, PaperSource paperSource)
    {
        // StandardPrintController sends output to the printer without the progress dialog that the
        // default controller shows.
        PrintController = new StandardPrintController();
        PrinterSettings = printerSettings;

        _pageSettings = new PageSettings(printerSettings);
        _pageSettings.PaperSource = paperSource;
    }
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing)
        {
            foreach (var page in _pages)
            {
                page.Stream.Dispose();
            }
            _pages.Clear();
        }
    }
    protected override void OnBeginPrint(PrintEventArgs e)
    {
        base.OnBeginPrint(e);
        // Resetting the counter makes a second Print call start again from the first page.
        _currentPage = 0;
    }

    protected override void OnPrintPage(PrintPageEventArgs e)
    {
        base.OnPrintPage(e);
        var page = _pages[_currentPage];
        // Saving left the stream position at the end, and Image.FromStream reads from the current
        // position, so the stream is rewound before every decode.
        page.Stream.Position = 0;
        using var image = Image.FromStream(page.Stream);
        // The printer's hard margins are used only when the page asks to be placed from the paper
        // corner; otherwise both offsets are zero.
        var hard = page.PageInfo.FromPaperCorner ? GetHardMargins(e.PageSettings) : PointF.Empty;
        var bounds = PageImageLayout.GetDrawBounds(image.Size, e.PageBounds, hard.X, hard.Y);

        e.Graphics.DrawImage(image, bounds);

        _currentPage++;
        e.HasMorePages = _currentPage < _pages.Count;
    }

    protected virtual PointF GetHardMargins(PageSettings pageSettings)
        => new(pageSettings.HardMarginX, pageSettings.HardMarginY);

    protected override void OnQueryPageSettings(QueryPageSettingsEventArgs e)
    {
        e.PageSettings = (PageSettings)_pageSettings.Clone();
        var pageInfo = _pages[_currentPage].PageInfo;
        e.PageSettings.Landscape = pageInfo.Landscape;
        e.PageSettings.Margins = new Margins(0, 0, 0, 0);

        // Resolution is bitmap pixels per unit of page size, truncated: a BitmapWidth of 1700 over
        // a Width of 17 gives 100. A zero or negative size falls back to 96.
        var dpix = pageInfo.Width > 0 ? (int)(pageInfo.BitmapWidth / pageInfo.Width) : 96;
        var dpiy = pageInfo.Height > 0 ? (int)(pageInfo.BitmapHeight / pageInfo.Height) : 96;
        e.PageSettings.PrinterResolution.X = dpix;
        e.PageSettings.PrinterResolution.Y = dpiy;
    }

    protected void RenderAllServerReportPages(IEnumerable<ImagePage> images)
    {
        foreach (var imagePage in images)
        {
            using var bitmap = (Bitmap)Image.FromStream(imagePage.Stream);
            // A multi-frame image yields one page per frame, and Save writes whichever frame was
            // selected last.
            var pageCount = bitmap.GetFrameCount(FrameDimension.Page);
            for (var i = 0; i < pageCount; i++)
            {
                bitmap.SelectActiveFrame(FrameDimension.Page, i);
                var stream = new FileStream(Path.GetTempFileName(), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, bufferSize: 4096, FileOptions.DeleteOnClose);
                // Added before the save, so that Dispose also closes this stream if the save throws.
                _pages.Add(new ImagePage(stream, imagePage.PageInfo with { BitmapWidth = bitmap.Width, BitmapHeight = bitmap.Height }));
                bitmap.Save(stream, ImageFormat.Png);
            }
        }
    }
}
