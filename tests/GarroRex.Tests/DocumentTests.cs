/*
 * Checks documents, spreadsheets and slides through the program's Convert actions. The checks
 * compare whole documents, what their text reads back as, page and slide counts, and LibreOffice
 * renderings. Sample builds one RichDoc that uses every block kind and run flag. Describe flattens
 * a document to a string, so one Assert.Equal compares two whole documents. Source writes
 * source.md once per folder and writes each other format fresh from Sample. Helpers.RunOne takes a
 * menu, an action title and input files, and returns the path of what was made, as the checks on
 * its extension show.
 */
using DocumentFormat.OpenXml.Packaging;

namespace GarroRex.Tests;

public class DocumentTests
{
    /// <summary>Every kind of block and run the readers keep.</summary>
    static RichDoc Sample()
    {
        var doc = new RichDoc();
        // The third Block argument is the level: heading depth here, and list nesting for the list
        // items below.
        doc.Blocks.Add(new Block(BlockKind.Heading, [new Run("Trip plan")], 1));
        // Each flag is a separate Run, so every reader has to keep run boundaries as well as the
        // flags. The last run checks that accented letters and a dash survive each format.
        doc.Blocks.Add(new Block(BlockKind.Paragraph, [new Run("Some "), new Run("bold", Bold: true), new Run(", "), new Run("slanted", Italic: true),
            new Run(", a "), new Run("link", Link: "https://example.org/a"), new Run(" and "), new Run("code", Code: true), new Run(". Café — naïve.")]));
        doc.Blocks.Add(new Block(BlockKind.Heading, [new Run("Packing")], 2));
        doc.Blocks.Add(new Block(BlockKind.ListItem, [new Run("Tent")]));
        // Level 1 nests "Gas canister" under "Tent". The fourth argument true marks the two
        // following items as a numbered list.
        doc.Blocks.Add(new Block(BlockKind.ListItem, [new Run("Gas canister")], 1));
        doc.Blocks.Add(new Block(BlockKind.ListItem, [new Run("First day")], 0, true));
        doc.Blocks.Add(new Block(BlockKind.ListItem, [new Run("Second day")], 0, true));
        doc.Blocks.Add(new Block(BlockKind.Quote, [new Run("Quoted wisdom.")]));
        doc.Blocks.Add(new Block(BlockKind.Code, [new Run("let x = 1;\nlet y = 2;", Code: true)]));
        return doc;
    }

    /// <summary>
    /// Gives one line per block: kind, level, ordered flag, then every run's text and four flags
    /// joined by " | ". A lost flag, or a run split or merged, changes the string.
    /// </summary>
    static string Describe(RichDoc doc) => string.Join("\n", doc.Blocks.Select(b =>
        $"{b.Kind} {b.Level} {b.Ordered}: " + string.Join(" | ", b.Runs.Select(r => $"{r.Text} {r.Bold} {r.Italic} {r.Link} {r.Code}"))));

    static string Source(string dir, string ext)
    {
        // Only the first call in a folder writes source.md; later calls reuse it.
        var path = Path.Combine(dir, "source.md");
        if (!File.Exists(path)) File.WriteAllText(path, RichWriters.Markdown(Sample()));
        // "md" returns the Markdown itself. Any other extension is parsed case-insensitively as a
        // DocFormat name, and Sample is written in that format.
        return ext == "md" ? path : DocumentTools.Write(Sample(), path, Enum.Parse<DocFormat>(ext, true));
    }

    [Fact]
    public void EachFormatRoundTripsThroughItsReaderAndWriter()
    {
        var dir = Helpers.Folder();
        var expected = Describe(Sample());
        // Plain text is left out of this loop because it keeps neither run flags nor block kinds.
        foreach (var ext in new[] { "md", "html", "docx", "odt", "rtf", "epub" })
            Assert.Equal(expected, Describe(DocumentTools.Load(Source(dir, ext))));
        // Plain text keeps the paragraphs, with the list marks as text.
        var text = DocumentTools.Load(Source(dir, "txt"));
        // Indices 0, 2 and 3 are the two headings and the list. The four list items come back as
        // one block, with a three-space indent for the nested item.
        Assert.Equal(["Trip plan", "Packing", "• Tent\n   • Gas canister\n1. First day\n2. Second day"], text.Blocks.Where((_, i) => i is 0 or 2 or 3).Select(b => b.Plain));
    }

    [Fact]
    public void DocumentsConvertToEachFormat()
    {
        // Cleared in the finally block so the variable stays unset even when an assert fails.
        Environment.SetEnvironmentVariable("GARROREX_NO_LIBREOFFICE", "1");
        try
        {
            var dir = Helpers.Folder();
            foreach (var source in new[] { "md", "txt", "html", "docx", "odt", "rtf", "epub" })
            {
                var file = Source(dir, source);
                // The pattern binds first, so an epub source skips both Epub and Odt targets.
                // Every source skips its own format.
                foreach (var format in Enum.GetValues<DocFormat>().Where(f => f.Ext() != source && !(source == "epub" && f is DocFormat.Epub or DocFormat.Odt)))
                {
                    var made = Helpers.RunOne("Convert", "Convert to " + format.Label(), file);
                    Assert.EndsWith("." + format.Ext(), made);
                    var back = DocumentTools.Load(made);
                    Assert.Equal("Trip plan", back.Blocks[0].Plain);
                    Assert.Contains("Second day", back.PlainText);
                    // The numbered list after the bullets starts again at 1.
                    if (format == DocFormat.Pdf && source != "txt") Assert.Contains("1. First day", back.PlainText);
                    // A txt source has no list levels, and Txt and Pdf targets don't read them
                    // back, so the nesting check covers only the other pairs.
                    if (source != "txt" && format is not (DocFormat.Txt or DocFormat.Pdf))
                        Assert.Contains(back.Blocks, b => b.Kind == BlockKind.ListItem && b.Plain == "Gas canister" && b.Level == 1);
                }
            }
            // A code line keeps its indentation in a PDF.
            var code = Path.Combine(dir, "code.md");
            File.WriteAllText(code, "# Code\n\n```\nif (x)\n    return y;\n```\n");
            // The regex needs a line that starts with spaces or tabs before "return y;". A code
            // line whose indent was trimmed fails.
            Assert.Matches(@"\n[ \t]+return y;", string.Join("\n", PdfTools.PlainText(Helpers.RunOne("Convert", "Convert to PDF", code))));
        }
        finally { Environment.SetEnvironmentVariable("GARROREX_NO_LIBREOFFICE", null); }
    }

    [Fact]
    public void LibreOfficeTakesOfficeFormatsAndDoc()
    {
        var dir = Helpers.Folder();
        var pdf = Helpers.RunOne("Convert", "Convert to PDF", Source(dir, "docx"));
        // This test leaves GARROREX_NO_LIBREOFFICE unset. The whole sample fits on one PDF page.
        Assert.Equal(1, PdfTools.PageCount(pdf));
        Assert.Contains("Gas canister", string.Concat(PdfTools.PlainText(pdf)));
        var work = Helpers.Folder();
        // LibreOffice makes a legacy .doc from the odt in its own folder. The Markdown asserts
        // then check that the heading, the bold run and the numbering survive both steps.
        var doc = LibreOffice.ConvertTo(Source(dir, "odt"), "doc", work);
        var md = File.ReadAllText(Helpers.RunOne("Convert", "Convert to MD", doc));
        Assert.Contains("# Trip plan", md);
        Assert.Contains("**bold**", md);
        Assert.Contains("1. First day", md);
    }

    [Fact]
    public void NumberedListsStartAgainInDocxAndRtf()
    {
        var dir = Helpers.Folder();
        var source = Path.Combine(dir, "lists.md");
        // Four lists are split by a paragraph and a bullet list. Each numbered list must restart
        // at 1.
        File.WriteAllText(source, "1. apple\n2. banana\n\nA paragraph.\n\n1. cherry\n\n- bullet\n\n1. elder\n");
        foreach (var format in new[] { "DOCX", "RTF" })
        {
            // LibreOffice renders the DOCX or RTF as text, so the numbers checked are the ones a
            // reader sees, not the ones stored.
            var text = File.ReadAllText(LibreOffice.ConvertTo(Helpers.RunOne("Convert", "Convert to " + format, source), "txt", Helpers.Folder()));
            Assert.Equal(["1. apple", "2. banana", "A paragraph.", "1. cherry", "• bullet", "1. elder"],
                text.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
        }
    }

    [Fact]
    public void PdfBecomesWordSlidesSheetEbookAndMarkdown()
    {
        var dir = Helpers.Folder();
        // Two page texts give a two-page PDF, as the two slides below show. The tabs test how
        // columns come back.
        var pdf = Helpers.TextPdf(dir, "report.pdf", "Quarterly report\n\nSales\t120\t140", "Second page");
        var word = DocumentTools.Load(Helpers.RunOne("Convert", "Word document", pdf));
        Assert.Contains(word.Blocks, b => b.Plain == "Quarterly report");
        using (var deck = PresentationDocument.Open(Helpers.RunOne("Convert", "PowerPoint slides", pdf), false))
            Assert.Equal(2, deck.PresentationPart!.SlideParts.Count());
        // pdfium puts one space between the columns, so each line is one cell.
        Assert.Equal([["Quarterly report"], ["Sales 120 140"], ["Second page"]], Xlsx.Read(Helpers.RunOne("Convert", "Excel sheet", pdf)));
        Assert.Contains(DocumentTools.Load(Helpers.RunOne("Convert", "E-book", pdf)).Blocks, b => b.Plain == "Second page");
        Assert.Contains("Quarterly report", File.ReadAllText(Helpers.RunOne("Convert", "Markdown", pdf)));
    }

    [Fact]
    public void EmptyDocumentsAndSheetsAreRefused()
    {
        var dir = Helpers.Folder();
        // Holds only blank lines and spaces, so no text block remains.
        File.WriteAllText(Path.Combine(dir, "blank.md"), "\n\n   \n");
        Assert.Contains("This document has no text", Helpers.Cli("--run", "Convert", "Convert to DOCX", Path.Combine(dir, "blank.md")).Output);
        File.WriteAllText(Path.Combine(dir, "blank.csv"), "");
        Assert.Contains("This spreadsheet is empty", Helpers.Cli("--run", "Convert", "Convert to XLSX", Path.Combine(dir, "blank.csv")).Output);
        // Only the two sources are in the folder, so a refused conversion writes no file.
        Assert.Equal(2, Directory.GetFiles(dir).Length);
    }
}

public class SheetTests
{
    /// <summary>
    /// The cells cover a comma, inner quotes, an empty cell, an exponent, leading zeros and a
    /// newline.
    /// </summary>
    static readonly List<List<string>> Table = [["name", "qty", "price", "note"], ["Lee, Ann", "3", "0.5", "said \"hi\""], ["Bo", "", "-2e3", "none"], ["Zip", "007", "1.25", "two\nlines"]];

    [Fact]
    public void XlsxKeepsNumbersTextAndGaps()
    {
        var path = Path.Combine(Helpers.Folder(), "t.xlsx");
        Xlsx.Write(Table, path);
        Assert.Equal([["name", "qty", "price", "note"], ["Lee, Ann", "3", "0.5", "said \"hi\""], ["Bo", "", "-2e3", "none"], ["Zip", "007", "1.25", "two\nlines"]], Xlsx.Read(path));
        Assert.True(Xlsx.IsNumber("-2e3") && Xlsx.IsNumber("0.5"));
        // Leading zeros, a comma decimal, NaN and a leading space are all text. An exponent and a
        // dot decimal are numbers.
        Assert.False(Xlsx.IsNumber("007") || Xlsx.IsNumber("1,5") || Xlsx.IsNumber("NaN") || Xlsx.IsNumber(" 3"));
        using var book = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(path, false);
        var cells = book.WorkbookPart!.WorksheetParts.First().Worksheet!.Descendants<DocumentFormat.OpenXml.Spreadsheet.Cell>().ToList();
        // C3 is row 3 (Bo), column C (price), which holds "-2e3" and is stored as a number. B4 is
        // row 4 (Zip), column B (qty), which holds "007" and stays an inline string.
        Assert.Equal(DocumentFormat.OpenXml.Spreadsheet.CellValues.Number, cells.First(c => c.CellReference == "C3").DataType!.Value);
        Assert.Equal(DocumentFormat.OpenXml.Spreadsheet.CellValues.InlineString, cells.First(c => c.CellReference == "B4").DataType!.Value);
    }

    [Fact]
    public void SpreadsheetsConvertToEachFormat()
    {
        var dir = Helpers.Folder();
        var csv = Path.Combine(dir, "t.csv");
        File.WriteAllText(csv, Delimited.Write(Table, ','));
        var expected = SheetTools.Read(csv);
        // The sources are the CSV and three copies converted from it. Each one then goes to every
        // format whose extension it doesn't already have.
        foreach (var source in new[] { csv, Helpers.RunOne("Convert", "Convert to TSV", csv), Helpers.RunOne("Convert", "Convert to XLSX", csv), Helpers.RunOne("Convert", "Convert to ODS", csv) })
            foreach (var target in new[] { "CSV", "TSV", "XLSX", "ODS" }.Where(t => !source.EndsWith(t.ToLowerInvariant())))
                Assert.Equal(expected, SheetTools.Read(Helpers.RunOne("Convert", "Convert to " + target, source)));
        var pdf = Helpers.RunOne("Convert", "Convert to PDF", csv);
        // 612 by 792 points is a US Letter page at 72 points per inch.
        Assert.Equal((612, 792), PdfTools.PageSize(pdf, 0));
        Assert.Equal(1, PdfTools.PageCount(pdf));
    }

    [Fact]
    public void XlsIsReadThroughLibreOffice()
    {
        var dir = Helpers.Folder();
        var xlsx = Path.Combine(dir, "t.xlsx");
        Xlsx.Write(Table, xlsx);
        var xls = LibreOffice.ConvertTo(xlsx, "xls", Helpers.Folder());
        var csv = Helpers.RunOne("Convert", "Convert to CSV", xls);
        // The field with a comma is quoted, and its inner quotes are doubled.
        Assert.Contains("\"Lee, Ann\",3,0.5,\"said \"\"hi\"\"\"", File.ReadAllText(csv));
    }

    [Fact]
    public void SlidesBecomePdfAndPictures()
    {
        var dir = Helpers.Folder();
        var pdf = Helpers.TextPdf(dir, "talk.pdf", "Slide one", "Slide two");
        var deck = Helpers.RunOne("Convert", "PowerPoint slides", pdf);
        Assert.Equal(2, PdfTools.PageCount(Helpers.RunOne("Convert", "Convert to PDF", deck)));
        // For pictures RunOne gives a folder, with one image per slide.
        var pictures = Helpers.RunOne("Convert", "Slides as PNG", deck);
        Assert.Equal(2, Directory.GetFiles(pictures, "*.png").Length);
        var odp = LibreOffice.ConvertTo(deck, "odp", Helpers.Folder());
        Assert.Equal(2, Directory.GetFiles(Helpers.RunOne("Convert", "Slides as JPG", odp), "*.jpg").Length);
    }
}
