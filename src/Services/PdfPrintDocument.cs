/*
 * Prints PDF files with PDFium. PdfiumDocument wraps a document loaded from a byte array, and
 * PdfPrintDocument feeds it page by page into the System.Drawing printing pipeline. For each
 * sheet, QueryPageSettings picks the orientation from the page's point size. PrintPage then
 * converts that size to hundredths of an inch through PdfPageLayout, maps the resulting rectangle
 * into device pixels and lets PDFium draw straight onto the printer's device context. A shared
 * page counter links the two handlers, and the PdfiumDocument stays owned by whoever created it.
 */
using PDFiumCore;
using System.Drawing;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using Talrenia.Printing.DTO;

namespace Talrenia.Printing.Executor.Services;

public sealed class PdfiumDocument : IDisposable
{
    /// <summary>
    /// These PDFium render flags make it draw annotations and render in printing mode; RenderPage
    /// ORs them together.
    /// </summary>
    private const int FPDF_ANNOT = 1;
    private const int FPDF_PRINTING = 2048;

    /// <summary>
    /// FPDF_InitLibrary must run once per process before any other PDFium call, and the lock stops
    /// two concurrent first loads from initialising it twice.
    /// </summary>
    private static readonly object InitLock = new();
    private static bool _initialized;

    private readonly nint _buffer;
    private FpdfDocumentT? _document;

    /// <summary>
    /// Renders onto a raw device context handle, which is what OnPrintPage obtains from
    /// Graphics.GetHdc.
    /// </summary>
    [DllImport("pdfium", EntryPoint = "FPDF_RenderPage", CallingConvention = CallingConvention.StdCall)]
    private static extern void FPDF_RenderPage(nint dc, nint page,
        int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

    private PdfiumDocument(nint buffer, FpdfDocumentT document)
    {
        _buffer = buffer;
        _document = document;
        PageCount = fpdfview.FPDF_GetPageCount(document);
    }

    public int PageCount { get; }

    public static PdfiumDocument Load(byte[] bytes)
    {
        EnsureInitialized();

        // FPDF_LoadMemDocument reads from this buffer for as long as the document is open. The
        // bytes are therefore copied to unmanaged memory, which is freed only in Dispose, or at
        // once if loading fails.
        var buffer = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, buffer, bytes.Length);

        FpdfDocumentT? document = fpdfview.FPDF_LoadMemDocument(buffer, bytes.Length, null);
        if (document is null || document.__Instance == IntPtr.Zero)
        {
            var error = fpdfview.FPDF_GetLastError();
            Marshal.FreeHGlobal(buffer);
            throw new InvalidDataException($"PDFium could not open the PDF (error {error}).");
        }

        return new PdfiumDocument(buffer, document);
    }

    public SizeF GetPageSize(int index)
    {
        // Each call loads and closes its own page, so no page handle outlives the call, and asking
        // twice for the same page loads it twice.
        FpdfPageT page = LoadPage(index);
        try
        {
            // PDFium reports these sizes in PDF points, 72 per inch.
            return new SizeF(fpdfview.FPDF_GetPageWidthF(page), fpdfview.FPDF_GetPageHeightF(page));
        }
        finally
        {
            fpdfview.FPDF_ClosePage(page);
        }
    }

    public void RenderPage(int index, nint hdc, Rectangle deviceBounds)
    {
        FpdfPageT page = LoadPage(index);
        try
        {
            FPDF_RenderPage(hdc, page.__Instance,
                deviceBounds.X, deviceBounds.Y, deviceBounds.Width, deviceBounds.Height,
                rotate: 0, flags: FPDF_ANNOT | FPDF_PRINTING);
        }
        finally
        {
            fpdfview.FPDF_ClosePage(page);
        }
    }

    private FpdfPageT LoadPage(int index)
    {
        ObjectDisposedException.ThrowIf(_document is null, this);
        FpdfPageT page = fpdfview.FPDF_LoadPage(_document, index);
        if (page is null || page.__Instance == IntPtr.Zero)
        {
            // The page number in the message is one-based, so index 0 is reported as page 1.
            throw new InvalidDataException($"PDFium could not load page {index + 1} (error {fpdfview.FPDF_GetLastError()}).");
        }
        return page;
    }

    public void Dispose()
    {
        // Setting _document to null turns a second Dispose into a no-op, and makes any later
        // LoadPage throw ObjectDisposedException.
        if (_document is not null)
        {
            fpdfview.FPDF_CloseDocument(_document);
            _document = null;
            Marshal.FreeHGlobal(_buffer);
        }
    }

    private static void EnsureInitialized()
    {
        lock (InitLock)
        {
            if (!_initialized)
            {
                fpdfview.FPDF_InitLibrary();
                _initialized = true;
            }
        }
    }
}

public class PdfPrintDocument : PrintDocument
{
    /// <summary>
    /// This class does not dispose the document; its creator must keep it open through Print and
    /// dispose it afterwards.
    /// </summary>
    private readonly PdfiumDocument _pdf;
    private readonly PageSettings _pageSettings;
    private int _currentPage;

    public PdfPrintDocument(PdfiumDocument pdf, PrinterSettings printerSettings, PaperSource paperSource)
    {
        _pdf = pdf;
        PrintController = new StandardPrintController();
        PrinterSettings = printerSettings;
        _pageSettings = new PageSettings(printerSettings);
        _pageSettings.PaperSource = paperSource;
    }

    protected override void OnBeginPrint(PrintEventArgs e)
    {
        base.OnBeginPrint(e);
        _currentPage = 0;
    }

    protected override void OnQueryPageSettings(QueryPageSettingsEventArgs e)
    {
        e.PageSettings = (PageSettings)_pageSettings.Clone();

        // Match the paper orientation to the page it's about to print.
        SizeF size = _pdf.GetPageSize(_currentPage);
        // A page wider than it is tall prints landscape, and a square page stays portrait.
        e.PageSettings.Landscape = size.Width > size.Height;

        e.PageSettings.Margins = new Margins(0, 0, 0, 0);
    }

    protected override void OnPrintPage(PrintPageEventArgs e)
    {
        base.OnPrintPage(e);

        // Unlike the image document, this class always applies the hard margins.
        PointF hard = GetHardMargins(e.PageSettings);
        RectangleF bounds = PdfPageLayout.GetDrawBounds(_pdf.GetPageSize(_currentPage), e.PageBounds, hard.X, hard.Y);
        Rectangle deviceBounds = ToDeviceRectangle(e.Graphics, bounds);

        // While the HDC is held, the Graphics object cannot be used for other drawing, so it is
        // released in finally even if rendering throws.
        nint hdc = e.Graphics.GetHdc();
        try
        {
            _pdf.RenderPage(_currentPage, hdc, deviceBounds);
        }
        finally
        {
            e.Graphics.ReleaseHdc(hdc);
        }

        _currentPage++;
        // The framework raises these events for at least one page, so an empty PDF has to be
        // rejected before Print is called.
        e.HasMorePages = _currentPage < _pdf.PageCount;
    }

    protected virtual PointF GetHardMargins(PageSettings pageSettings)
        => new(pageSettings.HardMarginX, pageSettings.HardMarginY);

    // The HDC works in device coordinates while `bounds` is in page units, so convert first.
    private static Rectangle ToDeviceRectangle(Graphics graphics, RectangleF bounds)
    {
        // Both corners are rounded, and the size is taken as their difference. For example, with
        // 100 page units per inch on a 600 dpi device, a corner at 826 units maps to 4956 pixels.
        var corners = new[] { bounds.Location, new PointF(bounds.Right, bounds.Bottom) };

        graphics.TransformPoints(System.Drawing.Drawing2D.CoordinateSpace.Device, System.Drawing.Drawing2D.CoordinateSpace.Page, corners);

        var left = (int)Math.Round(corners[0].X);
        var top = (int)Math.Round(corners[0].Y);

        return new Rectangle(left, top,
            (int)Math.Round(corners[1].X) - left,
            (int)Math.Round(corners[1].Y) - top);
    }
}

public static class PdfPageLayout
{
    private const float PointsPerInch = 72f;
    private const float PrinterDpi = 100f;

    /// <summary>
    /// PrinterDpi of 100 turns points into hundredths of an inch, which is the unit of PageBounds.
    /// An A4 page of 595 × 842 points becomes 826 × 1169.
    /// </summary>
    public static RectangleF GetDrawBounds(SizeF pagePoints, Rectangle pageBounds, float hardMarginX, float hardMarginY)
    {
        var imagePixels = new Size(
            (int)Math.Round(pagePoints.Width * PrinterDpi / PointsPerInch),
            (int)Math.Round(pagePoints.Height * PrinterDpi / PointsPerInch));

        return PageImageLayout.GetDrawBounds(imagePixels, pageBounds, hardMarginX, hardMarginY);
    }
}
