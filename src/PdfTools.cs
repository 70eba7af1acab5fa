/*
 * Runs PDF operations on files named by path: rendering pages to images and reading their text
 * through pdfium, converting to text, rich documents, slides, spreadsheets and images, and
 * splitting, merging, rotating, reordering, compressing, rasterizing, redacting and editing
 * metadata through PdfSharp. Every pdfium call runs inside the single Pdfium lock, and the Doc
 * wrapper opens a native document that must be disposed to close it. PdfSharp work goes through
 * OpenForImport or OpenForEdit, which turn load failures into OrbitException messages. Image-based
 * outputs render each page to a MagickImage and then rebuild a PDF from those images with
 * WriteImagePdf.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using ImageMagick;
using ImageMagick.Drawing;
using PDFiumCore;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace GarroRex;

public static class PdfTools
{
    /// <summary>
    /// The one lock around every pdfium call, from library initialization to page and document
    /// close; it also guards the initialized flag.
    /// </summary>
    static readonly object Pdfium = new();

    /// <summary>
    /// Owns one pdfium document handle: the constructor loads and checks it, and Dispose closes it,
    /// so every use sits in a using block.
    /// </summary>
    sealed class Doc : IDisposable
    {
        public readonly FpdfDocumentT Handle;

        public Doc(string path)
        {
            lock (Pdfium)
            {
                // Initialization runs on the first Doc constructed and is skipped afterwards,
                // because the flag is only read and set under the lock.
                if (!initialized) { PDFiumCore.fpdfview.FPDF_InitLibrary(); initialized = true; }
                Handle = PDFiumCore.fpdfview.FPDF_LoadDocument(path, null)!;
                if (Handle == null || Handle.__Instance == IntPtr.Zero)
                {
                    // pdfium reports 4 for a missing or wrong password
                    throw new OrbitException(
                        PDFiumCore.fpdfview.FPDF_GetLastError() == 4
                            ? "This PDF is password protected"
                            : "Can't open " + Path.GetFileName(path));
                }
                // A document that loads but reports no pages is closed here, because throwing from
                // the constructor means Dispose will never run for it.
                if (PDFiumCore.fpdfview.FPDF_GetPageCount(Handle) <= 0)
                {
                    PDFiumCore.fpdfview.FPDF_CloseDocument(Handle);
                    throw new OrbitException("Can't open " + Path.GetFileName(path));
                }
            }
        }

        public int PageCount { get { lock (Pdfium) return PDFiumCore.fpdfview.FPDF_GetPageCount(Handle); } }
        public void Dispose() { lock (Pdfium) PDFiumCore.fpdfview.FPDF_CloseDocument(Handle); }
    }

    /// <summary>
    /// Read and written only inside the Pdfium lock in the Doc constructor.
    /// </summary>
    static bool initialized;

    /// <summary>A glyph's box on the rendered page, in whole pixels.</summary>
    sealed record Box(int X, int Y, int Width, int Height)
    {
        /// <summary>
        /// The smallest box holding both. For example, (10,5,4,8) with (16,6,4,8) gives x 10, y 5,
        /// width max(14,22) minus 10 = 12 and height max(13,14) minus 5 = 9.
        /// </summary>
        public Box Union(Box other)
        {
            int x = Math.Min(X, other.X), y = Math.Min(Y, other.Y);
            return new Box(x, y, Math.Max(X + Width, other.X + other.Width) - x, Math.Max(Y + Height, other.Y + other.Height) - y);
        }
    }

    /// <summary>
    /// Opens and closes the whole document just to read the count.
    /// </summary>
    public static int PageCount(string path)
    {
        using var doc = new Doc(path);
        return doc.PageCount;
    }

    /// <summary>
    /// The size comes back in PDF points at no scale; the index is passed to pdfium unchecked.
    /// </summary>
    public static (double Width, double Height) PageSize(string path, int index)
    {
        using var doc = new Doc(path);
        lock (Pdfium)
        {
            var page = PDFiumCore.fpdfview.FPDF_LoadPage(doc.Handle, index);
            try { return (PDFiumCore.fpdfview.FPDF_GetPageWidthF(page), PDFiumCore.fpdfview.FPDF_GetPageHeightF(page)); }
            finally { PDFiumCore.fpdfview.FPDF_ClosePage(page); }
        }
    }

    /// <summary>
    /// The caller owns the returned image and must dispose it.
    /// </summary>
    public static MagickImage RenderPage(string path, int index, double dpi)
    {
        using var doc = new Doc(path);
        return Render(doc, index, dpi);
    }

    static MagickImage Render(Doc doc, int index, double dpi)
    {
        lock (Pdfium)
        {
            var page = PDFiumCore.fpdfview.FPDF_LoadPage(doc.Handle, index);
            try
            {
                var (width, height) = DeviceSize(page, dpi);
                // Long multiplication avoids int overflow. A 200-inch-square page at 300 dpi would
                // be 60000 × 60000, or 3.6 billion pixels, and is refused. The 400 million cap
                // also keeps the byte buffer below under int.MaxValue, at no more than 1.6 billion
                // bytes.
                if (width <= 0 || height <= 0 || (long)width * height > 400_000_000)
                    throw new OrbitException("Page is too large to render");

                // An alpha argument of 0 asks for a bitmap without alpha, still at four bytes per
                // pixel, which matches the BGRA read below.
                var bitmap = PDFiumCore.fpdfview.FPDFBitmapCreate(width, height, 0);
                try
                {
                    // Fills the bitmap with opaque white first so that parts of the page with no
                    // content come out white rather than as zeroed bytes.
                    PDFiumCore.fpdfview.FPDFBitmapFillRect(bitmap, 0, 0, width, height, 0xFFFFFFFF);
                    // Annotations drawn, text rendered LCD-optimized
                    PDFiumCore.fpdfview.FPDF_RenderPageBitmap(
                        bitmap, page, 0, 0, width, height, 0, 3);

                    // Rows can be padded beyond width × 4 bytes, so each row is copied on its own
                    // into a tightly packed buffer. At 1275 pixels wide, each copy moves 5100
                    // bytes.
                    var stride = PDFiumCore.fpdfview.FPDFBitmapGetStride(bitmap);
                    var scan0 = PDFiumCore.fpdfview.FPDFBitmapGetBuffer(bitmap);
                    var pixels = new byte[width * 4 * height];
                    for (int y = 0; y < height; y++)
                        Marshal.Copy(scan0 + y * stride, pixels, y * width * 4, width * 4);

                    var image = new MagickImage();
                    image.ReadPixels(pixels, new PixelReadSettings((uint)width, (uint)height, StorageType.Char, "BGRA"));
                    // pdfium composites onto the white we cleared — the PDF is opaque
                    image.Alpha(AlphaAction.Off);
                    // Records the render dpi on the image so that later encoders and page-size
                    // arithmetic can use it.
                    image.Density = new Density(dpi);
                    return image;
                }
                finally { PDFiumCore.fpdfview.FPDFBitmapDestroy(bitmap); }
            }
            finally { PDFiumCore.fpdfview.FPDF_ClosePage(page); }
        }
    }

    // The page's pixel size at the given dpi; PDF points are 1/72 inch
    static (int Width, int Height) DeviceSize(FpdfPageT page, double dpi)
    {
        // For example, a US Letter page of 612 × 792 points at 150 dpi scales by about 2.083,
        // giving 1275 × 1650 pixels.
        double scale = dpi / 72;
        return ((int)Math.Round(PDFiumCore.fpdfview.FPDF_GetPageWidthF(page) * scale),
                (int)Math.Round(PDFiumCore.fpdfview.FPDF_GetPageHeightF(page) * scale));
    }

    // One pdfium load per page — the letter boxes are what redaction needs
    static string PageText(Doc doc, int index, out List<Box?> charBoxes, double? dpi = null)
    {
        // Returns the page text with exactly one charBoxes entry per UTF-16 char, so an index into
        // the text is also an index into the boxes. Boxes are only computed when a dpi is given;
        // otherwise every entry is null.
        lock (Pdfium)
        {
            var page = PDFiumCore.fpdfview.FPDF_LoadPage(doc.Handle, index);
            var text = PDFiumCore.fpdf_text.FPDFTextLoadPage(page);
            try
            {
                // Without a dpi this size is never used, because ToDevice is only called when dpi
                // is set. With a dpi it matches the pixel size Render produces at that same dpi.
                var (width, height) = DeviceSize(page, dpi ?? 72);

                (int X, int Y) ToDevice(double x, double y)
                {
                    int deviceX = 0, deviceY = 0;
                    // Uses the same bitmap size with rotation 0 as Render, so the device
                    // coordinates land on the pixels of the image rendered at that dpi.
                    PDFiumCore.fpdfview.FPDF_PageToDevice(page, 0, 0, width, height, 0, x, y, ref deviceX, ref deviceY);
                    return (deviceX, deviceY);
                }

                // A negative count makes the loop skip and Math.Max keeps the capacities at zero.
                int count = PDFiumCore.fpdf_text.FPDFTextCountChars(text);
                var sb = new StringBuilder(Math.Max(count, 0));
                charBoxes = new List<Box?>(Math.Max(count, 0));
                for (int i = 0; i < count; i++)
                {
                    int code = (int)PDFiumCore.fpdf_text.FPDFTextGetUnicode(text, i);
                    // Zero, values past U+10FFFF and lone surrogate values become U+FFFD, because
                    // char.ConvertFromUtf32 would throw on them.
                    string s = code <= 0 || code > 0x10FFFF || code is >= 0xD800 and <= 0xDFFF
                        ? "\uFFFD" : char.ConvertFromUtf32(code);
                    // Carriage returns become newlines, which is all text blocks split on
                    if (s == "\r") s = "\n";

                    Box? box = null;
                    if (dpi != null)
                    {
                        double l = 0, r = 0, b = 0, t = 0;
                        // A zero result means the box lookup failed, and that char keeps a null
                        // box.
                        if (PDFiumCore.fpdf_text.FPDFTextGetCharBox(text, i, ref l, ref r, ref b, ref t) != 0)
                        {
                            // The box comes back in PDF points; pdfium flips the y axis, so map the
                            // two corners rather than assuming top-left is min/min
                            var p1 = ToDevice(l, t);
                            var p2 = ToDevice(r, b);
                            box = new Box(Math.Min(p1.X, p2.X), Math.Min(p1.Y, p2.Y),
                                          Math.Abs(p2.X - p1.X), Math.Abs(p2.Y - p1.Y));
                        }
                    }

                    sb.Append(s);
                    // A code point above U+FFFF becomes two chars, so its box is added twice to
                    // keep text and charBoxes aligned by index, which Redact relies on.
                    for (int k = 0; k < s.Length; k++) charBoxes.Add(box);
                }
                return sb.ToString();
            }
            finally
            {
                // The text page is closed before the page it was loaded from.
                PDFiumCore.fpdf_text.FPDFTextClosePage(text);
                PDFiumCore.fpdfview.FPDF_ClosePage(page);
            }
        }
    }

    // The text layer, one `string` per page. A page without one (a scan) goes through OCR
    // when it's available.
    public static List<string> PlainText(string path)
    {
        using var doc = new Doc(path);
        var pages = new List<string>();
        // A page is sent to OCR only when its text layer is empty or whitespace and
        // Ocr.IsAvailable is true. An OrbitException from OCR is swallowed, and the page keeps its
        // original text.
        for (int i = 0; i < doc.PageCount; i++)
        {
            string text = PageText(doc, i, out _);
            if (string.IsNullOrWhiteSpace(text) && Ocr.IsAvailable)
            {
                using var image = Render(doc, i, 200);
                try { text = Ocr.Recognize(image); } catch (OrbitException) { }
            }
            // PageText has already turned every carriage return into a newline, so this
            // replacement mainly normalizes OCR output.
            pages.Add(text.Replace("\r\n", "\n"));
        }
        return pages;
    }

    public static string ToText(string path)
    {
        // Pages are joined with a blank line between them, and the result is refused only when the
        // whole document is blank.
        string text = string.Join("\n\n", PlainText(path));
        if (string.IsNullOrWhiteSpace(text)) throw new OrbitException("No text found in this PDF");
        return Output.Save(Output.For(path, "txt"), staged => staged.WriteFile(text));
    }

    public static RichDoc ToRich(string path)
    {
        var rich = new RichDoc();
        foreach (string page in PlainText(path))
        {
            // Blocks split on a blank line, which may hold spaces. Each block's lines are trimmed,
            // empty ones are dropped and the rest are joined with spaces. For example, "Hello\n
            // world\n\nNext" gives the paragraphs "Hello world" and "Next".
            foreach (string block in System.Text.RegularExpressions.Regex.Split(page, @"\n\s*\n"))
            {
                var lines = block.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
                if (lines.Count > 0) rich.Blocks.Add(RichDoc.Paragraph(string.Join(" ", lines)));
            }
        }
        if (rich.Blocks.Count == 0) throw new OrbitException("No text found in this PDF");
        return rich;
    }

    /// <summary>
    /// Runs the conversion on the thread pool; any OrbitException surfaces when the task is
    /// awaited.
    /// </summary>
    public static Task<string> ToDocument(string path, DocFormat format) =>
        Task.Run(() => DocumentTools.Write(ToRich(path), path, format));

    // Each page becomes a full-bleed image slide
    public static string ToPptx(string path)
    {
        // Every page is held in memory at 150 dpi before writing, and the finally disposes them
        // all whether or not the save succeeds.
        var images = RenderAll(path, 150);
        try
        {
            return Output.Save(Output.For(path, "pptx"), staged => Pptx.Write(images, staged));
        }
        finally { foreach (var image in images) image.Dispose(); }
    }

    public static string ToXlsx(string path)
    {
        // Each non-blank line becomes a row. Cells split on a tab or on two or more spaces, so
        // "Name  Age\tCity" gives three cells while single spaces stay inside a cell.
        var table = new List<List<string>>();
        foreach (string page in PlainText(path))
            foreach (string line in page.Split('\n'))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                table.Add(System.Text.RegularExpressions.Regex
                    .Split(line.Trim(), @"\t| {2,}").Select(c => c.Trim()).ToList());
            }
        if (table.Count == 0) throw new OrbitException("No text found in this PDF");
        return Output.Save(Output.For(path, "xlsx"), staged => Xlsx.Write(table, staged));
    }

    /// <summary>
    /// The caller owns the returned images.
    /// </summary>
    static List<MagickImage> RenderAll(string path, double dpi)
    {
        using var doc = new Doc(path);
        var images = new List<MagickImage>();
        // A page that fails to render releases the pages rendered before it.
        try { for (int i = 0; i < doc.PageCount; i++) images.Add(Render(doc, i, dpi)); }
        catch { foreach (var image in images) image.Dispose(); throw; }
        return images;
    }

    // One page becomes a single image; more than one become a pages folder
    public static string ToImages(string path, ImageFormat type) =>
        ToImages(path, type, 300, path);

    /// <summary>
    /// naming sets the output name and location. The folder callback uses doc, which is disposed
    /// when this method returns, so that callback has to run before then.
    /// </summary>
    public static string ToImages(string path, ImageFormat type, double dpi, string naming)
    {
        using var doc = new Doc(path);
        if (doc.PageCount == 1)
        {
            using var image = Render(doc, 0, dpi);
            return ImageTools.Write(image, Output.For(naming, type.Ext), type);
        }

        return Output.SaveFolder(naming, "pages", folder =>
        {
            for (int i = 0; i < doc.PageCount; i++)
            {
                using var page = Render(doc, i, dpi);
                // Three-digit zero padding keeps files in page order when sorted by name, up to
                // page 999.
                File.WriteAllBytes(Path.Combine(folder, $"page-{i + 1:000}.{type.Ext}"),
                                   ImageTools.Encode(page, type));
            }
        });
    }

    // One PDF, one image per page. Page sizes are in points; without them each page takes
    // its image's pixel size.
    public static void WriteImagePdf(IReadOnlyList<MagickImage> images, string output,
                                     IReadOnlyList<(double Width, double Height)>? pageSizes = null,
                                     double jpegQuality = 0.9)
    {
        // When pageSizes is given it is indexed in step with images, so it needs at least as many
        // entries.
        using var file = File.Create(output);
        using var document = SKDocument.CreatePdf(file)!;
        for (int i = 0; i < images.Count; i++)
        {
            var image = images[i];
            // Without sizes, pixels are taken as points, so a 1275-pixel-wide image makes a
            // 1275-point-wide page.
            var (width, height) = pageSizes?[i]
                ?? ((double)image.Width, (double)image.Height);

            // Pages with alpha go in as PNG, opaque ones as JPEG
            using var data = SKData.CreateCopy(ImageTools.Encode(
                image, image.HasAlpha ? ImageFormats.Png : ImageFormats.Jpg, jpegQuality));
            // If Skia can't decode the bytes just encoded, the whole PDF is abandoned with an
            // OrbitException.
            using var decoded = SKImage.FromEncodedData(data)
                ?? throw new OrbitException("Couldn't build the PDF");

            var canvas = document.BeginPage((float)width, (float)height);
            // Linear filtering for the scale to the page size
            canvas.DrawImage(decoded, new SKRect(0, 0, (float)width, (float)height),
                             new SKSamplingOptions(SKFilterMode.Linear));
            document.EndPage();
        }
        // Close finishes the PDF while the file stream is still open; the using declarations
        // dispose the document and then the file.
        document.Close();
    }

    // Seeing a corrupt file as password protected is worse than seeing a corrupt one as corrupt
    static PdfDocument OpenForImport(string path)
    {
        try
        {
            // Import mode is what PdfSharp needs before pages can be added to another PdfDocument,
            // which is how Split, Merge and Organize use the result.
            return PdfReader.Open(path, PdfDocumentOpenMode.Import);
        }
        catch (PdfReaderException ex) when (ex.Message.Contains("password", StringComparison.OrdinalIgnoreCase))
        {
            throw new OrbitException("This PDF is password protected");
        }
        catch (Exception ex) when (ex is not OrbitException)
        {
            // The filter lets an OrbitException pass unchanged; any other failure becomes a
            // generic open error naming only the file.
            throw new OrbitException("Can't open " + Path.GetFileName(path));
        }
    }

    /// <summary>
    /// Opens in Modify mode for in-place edits. Unlike OpenForImport, this checks the password
    /// wording on any exception type, not just PdfReaderException.
    /// </summary>
    static PdfDocument OpenForEdit(string path)
    {
        try
        {
            return PdfReader.Open(path, PdfDocumentOpenMode.Modify);
        }
        catch (Exception ex) when (ex is not OrbitException)
        {
            throw new OrbitException(ex.Message.Contains("password", StringComparison.OrdinalIgnoreCase)
                ? "This PDF is password protected" : "Can't open " + Path.GetFileName(path));
        }
    }

    // One PDF per page, in a pages folder
    public static string Split(string path)
    {
        using var source = OpenForImport(path);
        // A one-page or empty document is refused rather than producing a folder with a single
        // file.
        if (source.PageCount < 2) throw new OrbitException("This PDF has a single page");
        return Output.SaveFolder(path, "pages", folder =>
        {
            for (int i = 0; i < source.PageCount; i++)
            {
                using var single = new PdfDocument();
                // Each single-page document is saved and disposed before the next page is handled.
                single.AddPage(source.Pages[i]);
                single.Save(Path.Combine(folder, $"page-{i + 1:000}.pdf"));
            }
        });
    }

    public static string Merge(IReadOnlyList<string> paths)
    {
        // Files are taken in natural-sort order rather than the order given, and the output goes
        // beside whichever file sorts first.
        var ordered = FileKinds.NaturalSort(paths);
        using var merged = new PdfDocument();
        foreach (string path in ordered)
        {
            using var source = OpenForImport(path);
            // Each source is disposed at the end of its loop pass, after its pages have been
            // added.
            foreach (PdfPage page in source.Pages) merged.AddPage(page);
        }
        // Saved beside the first file in sorted order
        return Output.Save(Output.In(Output.Directory(ordered[0]), "Merged", "pdf"), merged.Save);
    }

    // The whole document turns; page content never changes
    public static string RotatePages(string path)
    {
        using var doc = OpenForEdit(path);
        foreach (PdfPage page in doc.Pages)
            page.Rotate = (page.Rotate + 90) % 360;
        return Output.Save(Output.For(path, "pdf", "rotated"), doc.Save);
    }

    // Pages in the listed order, each turned by its own rotation; indexes out of range are skipped
    public static string Organize(string path, List<PageEdit> pages)
    {
        // An empty list is refused, but a list whose indexes are all out of range still passes and
        // saves a document with no pages.
        if (pages.Count == 0) throw new OrbitException("Keep at least one page");
        using var source = OpenForImport(path);
        using var output = new PdfDocument();
        foreach (var edit in pages)
        {
            if (edit.Index < 0 || edit.Index >= source.PageCount) continue;
            var page = output.AddPage(source.Pages[edit.Index]);
            // The double modulo keeps negative turns in the range 0 to 359. For example, page
            // rotation 0 with edit -90 gives -90 % 360 = -90, then plus 360 is 270, and 270 % 360
            // is 270.
            page.Rotate = ((page.Rotate + edit.Rotation) % 360 + 360) % 360;
        }
        return Output.Save(Output.For(path, "pdf", "organized"), output.Save);
    }

    // Clears the Info dictionary and drops the XMP metadata stream
    public static string StripMetadata(string path)
    {
        using var doc = OpenForEdit(path);
        // The keys are copied to a list first, because removing entries while enumerating the
        // dictionary itself would throw.
        foreach (var key in doc.Info.Elements.Keys.ToList()) doc.Info.Elements.Remove(key);
        doc.Internals.Catalog.Elements.Remove("/Metadata");
        return Output.Save(Output.For(path, "pdf", "clean"), staged =>
        {
            // SaveQuietly puts back empty Creator and Producer entries after the Info dictionary
            // was cleared.
            SaveQuietly(doc, staged);
        });
    }

    // A lossless PdfSharp re-save and, when it's on the machine, a Ghostscript pass.
    // Keeps whichever result is smaller.
    public static string Compress(string path)
    {
        // The finally discards temp, so the copy of best must happen inside Output.Save, before
        // this method returns.
        var temp = Output.TemporaryDirectory();
        try
        {
            string? best = Optimize(path, temp);
            // A candidate equal in size to the original counts as no gain, the same as having no
            // candidate.
            if (best == null || Output.Size(best) >= Output.Size(path))
                throw new OrbitException("Already as small as it gets");

            return Output.Save(Output.For(path, "pdf", "compressed"),
                staged => File.Copy(best, staged));
        }
        finally { Output.Discard(temp); }
    }

    /// <summary>
    /// Looked up on each access; null means Ghostscript was not found.
    /// </summary>
    static string? Ghostscript =>
        Shell.Find(OperatingSystem.IsWindows() ? "gswin64c" : "gs",
            "/usr/bin/gs", "/usr/local/bin/gs", "/opt/homebrew/bin/gs");

    // The smaller of a lossless PdfSharp re-save and (when present) a Ghostscript pass, or null
    internal static string? Optimize(string path, string temp)
    {
        var candidates = new List<string>();
        try
        {
            using var doc = OpenForEdit(path);
            // These options ask PdfSharp for its strongest Flate compression of content streams;
            // the result stays lossless.
            doc.Options.CompressContentStreams = true;
            doc.Options.NoCompression = false;
            doc.Options.FlateEncodeMode = PdfSharp.Pdf.PdfFlateEncodeMode.BestCompression;
            doc.Options.UseFlateDecoderForJpegImages = PdfSharp.Pdf.PdfUseFlateDecoderForJpegImages.Automatic;

            string saved = Path.Combine(temp, "resaved.pdf");
            doc.Save(saved);
            candidates.Add(saved);
        }
        catch (Exception) { /* a file PdfSharp can't re-save still goes through Ghostscript */ }

        // Ghostscript uses its /ebook preset, so unlike the re-save, this candidate can lower
        // image quality.
        if (Ghostscript is { } gs)
        {
            string compressed = Path.Combine(temp, "gs.pdf");
            try
            {
                Shell.Run(gs, new string[] { "-sDEVICE=pdfwrite", "-dCompatibilityLevel=1.6",
                    "-dPDFSETTINGS=/ebook", "-dNOPAUSE", "-dBATCH", "-dQUIET",
                    "-sOutputFile=" + compressed, path }, null, null);
                // The output only counts if the file exists; an OrbitException from the run just
                // leaves Ghostscript out.
                if (File.Exists(compressed)) candidates.Add(compressed);
            }
            catch (OrbitException) { }
        }

        // Picks the smallest file; with no candidates, FirstOrDefault gives null.
        return candidates.OrderBy(Output.Size).FirstOrDefault();
    }

    // Every page flattened to an image at the given dpi; text and vectors go too, so it's a
    // shrink of last resort
    internal static void Rasterize(string path, string output, int dpi, double quality)
    {
        using var doc = new Doc(path);
        var images = new List<MagickImage>();
        var sizes = new List<(double, double)>();
        try
        {
            for (int i = 0; i < doc.PageCount; i++)
            {
                images.Add(Render(doc, i, dpi));
                // Converts pixels back to points so each page keeps its original size. For
                // example, 1275 pixels at 150 dpi gives 612 points.
                sizes.Add((images[^1].Width * 72.0 / dpi, images[^1].Height * 72.0 / dpi));
            }
            WriteImagePdf(images, output, sizes, quality);
        }
        finally { foreach (var image in images) image.Dispose(); }
    }

    // Text found by pdfium, a covering box drawn over every glyph's own box, then rendered and
    // rebuilt as an image PDF. Pages are rendered at 200 dpi.
    public static string Redact(string path)
    {
        // The output is pure images, so the covered text is gone rather than hidden. All rendered
        // pages stay in memory until the PDF is written.
        using var doc = new Doc(path);
        var images = new List<MagickImage>();
        var sizes = new List<(double, double)>();
        int boxes = 0;
        try
        {
            for (int i = 0; i < doc.PageCount; i++)
            {
                var image = Render(doc, i, 200);
                // Text is read at the same 200 dpi as the render, so its boxes are in this image's
                // pixel coordinates.
                string text = PageText(doc, i, out var charBoxes, 200);
                images.Add(image);
                sizes.Add((image.Width * 72.0 / 200, image.Height * 72.0 / 200));

                var drawables = new Drawables().FillColor(MagickColors.Black);
                bool any = false;
                // Ranges are start and length positions in the UTF-16 text, which are also
                // positions in charBoxes.
                foreach (var (start, length) in SensitiveText.Ranges(text))
                {
                    // Whitespace is skipped, and boxes that meet on the same line merge so
                    // the covering bars stay solid with square edges.
                    var glyphs = new List<Box>();
                    // The count check stops a range that runs past the end of the boxes.
                    for (int p = start; p < start + length && p < charBoxes.Count; p++)
                    {
                        // Chars with no box, or with a zero width or height, are skipped rather
                        // than drawn.
                        if (char.IsWhiteSpace(text[p]) || charBoxes[p] is not { Width: > 0, Height: > 0 } b)
                            continue;

                        if (glyphs.Count > 0)
                        {
                            var last = glyphs[^1];
                            // Integer centers on the same line differ by less than half the new
                            // box's height. For example, a box at Y 100 with height 20 has center
                            // 110, one at Y 104 with height 20 has center 114, and the difference
                            // of 4 is under 10.
                            bool sameLine = Math.Abs(last.Y + last.Height / 2 - (b.Y + b.Height / 2)) < b.Height / 2;
                            // Merges when the new box starts no more than its own width left of
                            // the last right edge. With the last box at X 50 and width 30, a box
                            // at X 82 and width 10 merges because 82 ≥ 70. Any gap to the right
                            // also merges, so word breaks on a line become one bar.
                            if (sameLine && b.X >= last.X + last.Width - b.Width)
                            {
                                glyphs[^1] = last.Union(b);
                                continue;
                            }
                        }
                        glyphs.Add(b);
                    }
                    foreach (var glyph in glyphs)
                    {
                        // Each bar is padded by 3 pixels on every side, and Rectangle takes its
                        // two corners.
                        drawables.Rectangle(glyph.X - 3, glyph.Y - 3, glyph.X + glyph.Width + 3, glyph.Y + glyph.Height + 3);
                        boxes++;
                        any = true;
                    }
                }
                // Pages with nothing found are left exactly as rendered.
                if (any) drawables.Draw(image);
            }

            // The file is only written if at least one bar was drawn somewhere in the document.
            // The 200 dpi pixel sizes are turned back into points for the output pages.
            if (boxes == 0) throw new OrbitException("Nothing sensitive found");
            return Output.Save(Output.For(path, "pdf", "redacted"),
                staged => WriteImagePdf(images, staged, sizes, 0.92));
        }
        finally { foreach (var image in images) image.Dispose(); }
    }

    // Empty Creator and Producer entries are written where the dictionary lacks them
    static void SaveQuietly(PdfDocument doc, string path)
    {
        // Only missing keys are set, so existing Creator and Producer values stay as they are.
        foreach (string key in new[] { "/Creator", "/Producer" })
            if (!doc.Info.Elements.ContainsKey(key)) doc.Info.Elements.SetString(key, "");
        doc.Save(path);
    }

    // Pages, Producer and Created are read-only and left out when empty
    public static List<MetaField> ReadMetadata(string path)
    {
        using var doc = OpenForImport(path);
        var info = doc.Info;
        // A missing creation date gives an empty string, which the filter below then drops.
        string Created() => info.Elements.ContainsKey("/CreationDate")
            ? info.CreationDate.ToString("d MMM yyyy HH:mm") : "";

        // Fields marked editable are kept even when empty, while the three built with false are
        // dropped when empty.
        return new List<MetaField>
        {
            new("pages", "Pages", doc.PageCount.ToString(), false),
            new("producer", "Producer", info.Producer ?? "", false),
            new("created", "Created", Created(), false),
            new("title", "Title", info.Title ?? ""),
            new("author", "Author", info.Author ?? ""),
            new("subject", "Subject", info.Subject ?? ""),
            new("keywords", "Keywords", info.Keywords ?? ""),
            new("creator", "Creator", info.Creator ?? ""),
        }.Where(f => f.Editable || f.Value.Length > 0).ToList();
    }

    public static string WriteMetadata(string path, Dictionary<string, string> values)
    {
        using var doc = OpenForEdit(path);
        // A key missing from values leaves that Info entry untouched.
        PdfString(doc, values, "title", "/Title");
        PdfString(doc, values, "author", "/Author");
        PdfString(doc, values, "subject", "/Subject");
        PdfString(doc, values, "keywords", "/Keywords");
        PdfString(doc, values, "creator", "/Creator");
        return Output.Save(Output.For(path, "pdf", "metadata"),
            staged => SaveQuietly(doc, staged));
    }

    static void PdfString(PdfDocument doc, Dictionary<string, string> values, string key, string name)
    {
        if (!values.TryGetValue(key, out string? value)) return;
        // An empty value removes the entry. For Creator, SaveQuietly then writes it back as an
        // empty string.
        if (string.IsNullOrEmpty(value)) doc.Info.Elements.Remove(name);
        else doc.Info.Elements.SetString(name, value);
    }
}
