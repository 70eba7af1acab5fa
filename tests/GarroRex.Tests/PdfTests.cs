/*
 * Drives the PDF jobs on small generated text PDFs and checks the results with PdfSharp for page
 * rotation, ImageMagick for picture format and size, and the program's PdfTools for text and page
 * counts. ThreePages gives most tests a three-page report whose first page has two lines. The page
 * rendering, splitting, merging, organizing, metadata, compression and QR reading are each checked
 * through their menu labels or engine names.
 */
using ImageMagick;
using PdfSharp.Pdf.IO;

namespace GarroRex.Tests;

public class PdfTests
{
    /// <summary>
    /// The \n puts "Second line" on its own line of page one, which the text test relies on.
    /// </summary>
    static string ThreePages(string dir) => Helpers.TextPdf(dir, "report.pdf",
        "Page one of the report\nSecond line", "Page two of the report", "Page three of the report");

    /// <summary>
    /// Opens the file with PdfSharp in Import mode and reads the Rotate value of the zero-based
    /// page.
    /// </summary>
    static int Rotation(string pdf, int page) => PdfReader.Open(pdf, PdfDocumentOpenMode.Import).Pages[page].Rotate;

    [Fact]
    public void PagesBecomePicturesAt300Dpi()
    {
        var dir = Helpers.Folder();
        var one = Helpers.TextPdf(dir, "one.pdf", "Only page");
        var jpg = Helpers.RunOne("Convert", "Pages as JPG (300 dpi)", one);
        Assert.Equal(MagickFormat.Jpeg, new MagickImageInfo(jpg).Format);
        // 2550 x 3300 pixels at 300 dpi is 8.5 x 11 inches, the size of the generated page.
        Assert.Equal((2550u, 3300u), (new MagickImageInfo(jpg).Width, new MagickImageInfo(jpg).Height));
        var folder = Helpers.RunOne("Convert", "Pages as PNG (300 dpi)", ThreePages(dir));
        // More than one page gives a folder with one picture per page, numbered from 001.
        Assert.Equal(["page-001.png", "page-002.png", "page-003.png"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void PlainTextAndExtractTextKeepEachPage()
    {
        var pdf = ThreePages(Helpers.Folder());
        var text = File.ReadAllText(Helpers.RunOne("Convert", "Plain text", pdf));
        // pdfium ends each line with \r\n, and each becomes a line break of its own.
        Assert.Contains("Page one of the report\n\nSecond line", text);
        Assert.Contains("Page three of the report", text);
        // The Extract text tool gives the same text as the Plain text conversion.
        Assert.Equal(text, File.ReadAllText(Helpers.RunOne("Tools", "Extract text", pdf)));
    }

    [Fact]
    public void SplitRotateMergeAndOrganize()
    {
        var dir = Helpers.Folder();
        var pdf = ThreePages(dir);
        // Split gives a folder of one PDF per page. Sorting the names puts page two at index 1.
        var pages = Directory.GetFiles(Helpers.RunOne("Tools", "Split pages", pdf)).Order().ToList();
        Assert.Equal(3, pages.Count);
        // PlainText returns one string per page.
        Assert.Contains("Page two", PdfTools.PlainText(pages[1])[0]);

        var rotated = Helpers.RunOne("Tools", "Rotate pages", pdf);
        Assert.All(Enumerable.Range(0, 3), i => Assert.Equal(90, Rotation(rotated, i)));

        var first = Path.Combine(dir, "first.pdf");
        File.Copy(pages[0], first);
        var merged = Helpers.RunOne("Tools", "Merge 2 PDFs", pdf, first);
        // The three pages plus the one copied page make four.
        Assert.Equal(4, PdfTools.PageCount(merged));

        // Pages reversed, the new first turned, the old first dropped.
        var organized = Assert.Single(Helpers.Engine("organize", pdf));
        var text = PdfTools.PlainText(organized);
        Assert.Equal(2, text.Count);
        Assert.Contains("Page three", text[0]);
        Assert.Contains("Page two", text[1]);
        // The new first page is turned 90 degrees and the second is not turned.
        Assert.Equal((90, 0), (Rotation(organized, 0), Rotation(organized, 1)));
    }

    [Fact]
    public void MetadataIsWrittenAndRemoved()
    {
        var pdf = ThreePages(Helpers.Folder());
        var (_, output) = Helpers.Cli("--meta", pdf, "title=Quarterly report", "author=Ann Lee");
        Assert.Contains("Pages: 3", output);
        // Writing metadata saves a copy named with -metadata beside the source.
        var tagged = Path.Combine(Path.GetDirectoryName(pdf)!, "report-metadata.pdf");
        // --meta with a file and no fields only reads the metadata back.
        var read = Helpers.Cli("--meta", tagged).Output;
        Assert.Contains("* Title: Quarterly report", read);
        Assert.Contains("* Author: Ann Lee", read);
        var clean = Helpers.RunOne("Tools", "Remove metadata", tagged);
        Assert.DoesNotContain("Quarterly", Helpers.Cli("--meta", clean).Output);
    }

    [Fact]
    public void CompressionKeepsThePagesAndFitsEmail()
    {
        var dir = Helpers.Folder();
        // Random colour per pixel barely compresses, so the PDF made from it passes 1 MB.
        var noise = Helpers.Media(dir, "noise.png", "-f", "lavfi", "-i", "nullsrc=s=1200x1200,geq=random(1)*255:random(2)*255:random(3)*255", "-frames:v", "1");
        var scan = Helpers.RunOne("Convert", "Convert to PDF", noise);
        Assert.True(Output.Size(scan) > 1_000_000);
        var email = Helpers.RunOne("Tools", "Email (1 MB)", scan);
        // The email target is 1,000,000 bytes, and the one page survives the squeeze.
        Assert.True(Output.Size(email) <= 1_000_000);
        Assert.Equal(1, PdfTools.PageCount(email));

        var pdf = ThreePages(dir);
        var smaller = Helpers.RunOne("Tools", "Compress", pdf);
        // Compress never makes the file larger, even when it has only text, and keeps all three
        // pages.
        Assert.True(Output.Size(smaller) <= Output.Size(pdf));
        Assert.Equal(3, PdfTools.PageCount(smaller));
    }

    [Fact]
    public void ReadsAQrCodeOnTheFirstPage()
    {
        var dir = Helpers.Folder();
        var pdf = Helpers.RunOne("Convert", "Convert to PDF", Helpers.QrPicture(dir, "PDF-QR-7"));
        // The QR code is read from the page made from the picture and reported on a CLIPBOARD
        // line.
        Assert.Contains("CLIPBOARD: PDF-QR-7", Helpers.Cli("--run", "Tools", "Read QR code", pdf).Output);
    }
}
