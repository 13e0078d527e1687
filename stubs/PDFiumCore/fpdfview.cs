// Stand-in for the PDFiumCore binding, which the registry here does not serve: only the members
// that PdfiumDocument calls, bound to the real PDFium of the bblanchon.PDFium.Linux package.
using System.Runtime.InteropServices;

namespace PDFiumCore;

/// <summary>
/// Handle of a document that PDFium has opened.
/// </summary>
public class FpdfDocumentT(nint instance)
{
    public nint __Instance { get; } = instance;
}

/// <summary>
/// Handle of a page that PDFium has loaded.
/// </summary>
public class FpdfPageT(nint instance)
{
    public nint __Instance { get; } = instance;
}

/// <summary>
/// Functions of PDFium's fpdfview.h.
/// </summary>
public static class fpdfview
{
    // "libpdfium" and not "pdfium": pdfium.so beside the program is the page renderer's stand-in.
    private const string Library = "libpdfium";

    [DllImport(Library)]
    public static extern void FPDF_InitLibrary();

    [DllImport(Library)]
    public static extern uint FPDF_GetLastError();

    public static FpdfDocumentT FPDF_LoadMemDocument(nint dataBuf, int size, string? password)
        => new(LoadMemDocument(dataBuf, size, password));

    public static int FPDF_GetPageCount(FpdfDocumentT document) => GetPageCount(document.__Instance);

    public static FpdfPageT FPDF_LoadPage(FpdfDocumentT document, int pageIndex)
        => new(LoadPage(document.__Instance, pageIndex));

    public static float FPDF_GetPageWidthF(FpdfPageT page) => GetPageWidthF(page.__Instance);

    public static float FPDF_GetPageHeightF(FpdfPageT page) => GetPageHeightF(page.__Instance);

    public static void FPDF_ClosePage(FpdfPageT page) => ClosePage(page.__Instance);

    public static void FPDF_CloseDocument(FpdfDocumentT document) => CloseDocument(document.__Instance);

    [DllImport(Library, EntryPoint = "FPDF_LoadMemDocument")]
    private static extern nint LoadMemDocument(nint dataBuf, int size, [MarshalAs(UnmanagedType.LPUTF8Str)] string? password);

    [DllImport(Library, EntryPoint = "FPDF_GetPageCount")]
    private static extern int GetPageCount(nint document);

    [DllImport(Library, EntryPoint = "FPDF_LoadPage")]
    private static extern nint LoadPage(nint document, int pageIndex);

    [DllImport(Library, EntryPoint = "FPDF_GetPageWidthF")]
    private static extern float GetPageWidthF(nint page);

    [DllImport(Library, EntryPoint = "FPDF_GetPageHeightF")]
    private static extern float GetPageHeightF(nint page);

    [DllImport(Library, EntryPoint = "FPDF_ClosePage")]
    private static extern void ClosePage(nint page);

    [DllImport(Library, EntryPoint = "FPDF_CloseDocument")]
    private static extern void CloseDocument(nint document);
}
