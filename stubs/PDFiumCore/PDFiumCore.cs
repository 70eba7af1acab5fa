// Stand-in for the PDFiumCore bindings, which no registry here serves: only the calls PdfTools
// makes, each a P/Invoke into the libpdfium that bblanchon.PDFium.Linux ships.
using System.Runtime.InteropServices;

namespace PDFiumCore;

/// <summary>A native pdfium handle; a zero __Instance is a failed call.</summary>
public abstract class PdfiumHandle
{
    public IntPtr __Instance;
}

public sealed class FpdfDocumentT : PdfiumHandle { }
public sealed class FpdfPageT : PdfiumHandle { }
public sealed class FpdfBitmapT : PdfiumHandle { }
public sealed class FpdfTextpageT : PdfiumHandle { }

public static class fpdfview
{
    const string Lib = "pdfium";

    /// <summary>
    /// A failed call still gives a wrapper here, one whose __Instance is zero, unlike the
    /// PDFiumCore bindings, which give null for a zero native pointer.
    /// </summary>
    static T Wrap<T>(IntPtr handle) where T : PdfiumHandle, new() => new() { __Instance = handle };

    [DllImport(Lib, EntryPoint = "FPDF_InitLibrary")] static extern void InitLibrary();
    [DllImport(Lib, EntryPoint = "FPDF_LoadDocument", CharSet = CharSet.Ansi)] static extern IntPtr LoadDocument(byte[] path, string? password);
    [DllImport(Lib, EntryPoint = "FPDF_GetLastError")] static extern uint GetLastError();
    [DllImport(Lib, EntryPoint = "FPDF_GetPageCount")] static extern int GetPageCount(IntPtr document);
    [DllImport(Lib, EntryPoint = "FPDF_CloseDocument")] static extern void CloseDocument(IntPtr document);
    [DllImport(Lib, EntryPoint = "FPDF_LoadPage")] static extern IntPtr LoadPage(IntPtr document, int index);
    [DllImport(Lib, EntryPoint = "FPDF_ClosePage")] static extern void ClosePage(IntPtr page);
    [DllImport(Lib, EntryPoint = "FPDF_GetPageWidthF")] static extern float GetPageWidthF(IntPtr page);
    [DllImport(Lib, EntryPoint = "FPDF_GetPageHeightF")] static extern float GetPageHeightF(IntPtr page);
    [DllImport(Lib, EntryPoint = "FPDFBitmap_Create")] static extern IntPtr BitmapCreate(int width, int height, int alpha);
    [DllImport(Lib, EntryPoint = "FPDFBitmap_FillRect")] static extern int BitmapFillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
    [DllImport(Lib, EntryPoint = "FPDFBitmap_GetStride")] static extern int BitmapGetStride(IntPtr bitmap);
    [DllImport(Lib, EntryPoint = "FPDFBitmap_GetBuffer")] static extern IntPtr BitmapGetBuffer(IntPtr bitmap);
    [DllImport(Lib, EntryPoint = "FPDFBitmap_Destroy")] static extern void BitmapDestroy(IntPtr bitmap);
    [DllImport(Lib, EntryPoint = "FPDF_RenderPageBitmap")]
    static extern void RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
    [DllImport(Lib, EntryPoint = "FPDF_PageToDevice")]
    static extern int PageToDevice(IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate,
        double pageX, double pageY, out int deviceX, out int deviceY);

    public static void FPDF_InitLibrary() => InitLibrary();

    /// <summary>The path goes over as UTF-8, which is what pdfium reads on Linux.</summary>
    public static FpdfDocumentT FPDF_LoadDocument(string path, string? password)
        => Wrap<FpdfDocumentT>(LoadDocument(System.Text.Encoding.UTF8.GetBytes(path + "\0"), password));

    public static uint FPDF_GetLastError() => GetLastError();
    public static int FPDF_GetPageCount(FpdfDocumentT document) => GetPageCount(document.__Instance);
    public static void FPDF_CloseDocument(FpdfDocumentT document) => CloseDocument(document.__Instance);
    public static FpdfPageT FPDF_LoadPage(FpdfDocumentT document, int index) => Wrap<FpdfPageT>(LoadPage(document.__Instance, index));
    public static void FPDF_ClosePage(FpdfPageT page) => ClosePage(page.__Instance);
    public static float FPDF_GetPageWidthF(FpdfPageT page) => GetPageWidthF(page.__Instance);
    public static float FPDF_GetPageHeightF(FpdfPageT page) => GetPageHeightF(page.__Instance);
    public static FpdfBitmapT FPDFBitmapCreate(int width, int height, int alpha) => Wrap<FpdfBitmapT>(BitmapCreate(width, height, alpha));
    public static int FPDFBitmapFillRect(FpdfBitmapT bitmap, int left, int top, int width, int height, uint color)
        => BitmapFillRect(bitmap.__Instance, left, top, width, height, color);
    public static int FPDFBitmapGetStride(FpdfBitmapT bitmap) => BitmapGetStride(bitmap.__Instance);
    public static IntPtr FPDFBitmapGetBuffer(FpdfBitmapT bitmap) => BitmapGetBuffer(bitmap.__Instance);
    public static void FPDFBitmapDestroy(FpdfBitmapT bitmap) => BitmapDestroy(bitmap.__Instance);

    public static void FPDF_RenderPageBitmap(FpdfBitmapT bitmap, FpdfPageT page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags)
        => RenderPageBitmap(bitmap.__Instance, page.__Instance, startX, startY, sizeX, sizeY, rotate, flags);

    public static int FPDF_PageToDevice(FpdfPageT page, int startX, int startY, int sizeX, int sizeY, int rotate,
        double pageX, double pageY, ref int deviceX, ref int deviceY)
        => PageToDevice(page.__Instance, startX, startY, sizeX, sizeY, rotate, pageX, pageY, out deviceX, out deviceY);
}

public static class fpdf_text
{
    const string Lib = "pdfium";

    [DllImport(Lib, EntryPoint = "FPDFText_LoadPage")] static extern IntPtr LoadPage(IntPtr page);
    [DllImport(Lib, EntryPoint = "FPDFText_ClosePage")] static extern void ClosePage(IntPtr textPage);
    [DllImport(Lib, EntryPoint = "FPDFText_CountChars")] static extern int CountChars(IntPtr textPage);
    [DllImport(Lib, EntryPoint = "FPDFText_GetUnicode")] static extern uint GetUnicode(IntPtr textPage, int index);
    [DllImport(Lib, EntryPoint = "FPDFText_GetCharBox")]
    static extern int GetCharBox(IntPtr textPage, int index, out double left, out double right, out double bottom, out double top);

    public static FpdfTextpageT FPDFTextLoadPage(FpdfPageT page) => new() { __Instance = LoadPage(page.__Instance) };
    public static void FPDFTextClosePage(FpdfTextpageT textPage) => ClosePage(textPage.__Instance);
    public static int FPDFTextCountChars(FpdfTextpageT textPage) => CountChars(textPage.__Instance);
    public static uint FPDFTextGetUnicode(FpdfTextpageT textPage, int index) => GetUnicode(textPage.__Instance, index);

    public static int FPDFTextGetCharBox(FpdfTextpageT textPage, int index, ref double left, ref double right, ref double bottom, ref double top)
        => GetCharBox(textPage.__Instance, index, out left, out right, out bottom, out top);
}
