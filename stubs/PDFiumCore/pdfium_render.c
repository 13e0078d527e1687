/*
 * Stand-in for the Windows GDI page renderer: PDFium's FPDF_RenderPage draws into a Windows HDC
 * and exists only in Windows builds. Here the "HDC" is the GpGraphics that libgdiplus hands out
 * from Graphics.GetHdc, so the page is rendered into a white bitmap with FPDF_RenderPageBitmap
 * and that bitmap is drawn onto the Graphics in its page units.
 */
#include <fpdfview.h>

#define PIXEL_FORMAT_32BPP_RGB 0x00022009

typedef void GpGraphics;
typedef void GpImage;

/* libgdiplus's flat API; it returns 0 (Ok) on success. */
int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, void *scan0, GpImage **bitmap);
int GdipDrawImageRectI(GpGraphics *graphics, GpImage *image, int x, int y, int width, int height);
int GdipDisposeImage(GpImage *image);
int GdipGetDC(GpGraphics *graphics, void **hdc);
int GdipReleaseDC(GpGraphics *graphics, void *hdc);

FPDF_EXPORT FPDF_BOOL FPDF_CALLCONV FPDF_RenderPage(void *dc, FPDF_PAGE page, int start_x, int start_y,
                                                    int size_x, int size_y, int rotate, int flags)
{
    GpGraphics *graphics = dc;
    GpImage *image = NULL;
    int status;

    if (size_x <= 0 || size_y <= 0)
        return 0;

    FPDF_BITMAP bitmap = FPDFBitmap_Create(size_x, size_y, 0);
    if (!bitmap)
        return 0;
    FPDFBitmap_FillRect(bitmap, 0, 0, size_x, size_y, 0xFFFFFFFF);
    FPDF_RenderPageBitmap(bitmap, page, 0, 0, size_x, size_y, rotate, flags);

    /* libgdiplus refuses to draw while the DC is out, so it is given back and taken again. */
    GdipReleaseDC(graphics, dc);
    status = GdipCreateBitmapFromScan0(size_x, size_y, FPDFBitmap_GetStride(bitmap), PIXEL_FORMAT_32BPP_RGB,
                                       FPDFBitmap_GetBuffer(bitmap), &image);
    if (status == 0)
    {
        status = GdipDrawImageRectI(graphics, image, start_x, start_y, size_x, size_y);
        GdipDisposeImage(image);
    }
    GdipGetDC(graphics, &dc);

    FPDFBitmap_Destroy(bitmap);
    return status == 0;
}
