/*
 * Writes a list of string rows as a minimal OpenDocument spreadsheet zip and reads the first sheet
 * of one back as rows of strings. Write builds content.xml by string concatenation, typing each
 * cell as float or string, and packs it with a mimetype entry and manifest. Read walks the first
 * table's rows and cells, expanding repeat attributes up to a cap and trimming empty padding.
 */
using System.Xml.Linq;

namespace GarroRex;

/// <summary>A spreadsheet sibling of <see cref="Xlsx"/> — OpenDocument spreadsheets, in both
/// directions: scalars are type-aware, formulae and formatting are dropped.</summary>
public static class Ods
{
    /// <summary>
    /// These namespaces match element names in Read; Write spells the same URIs out as literal
    /// prefixes.
    /// </summary>
    private static readonly XNamespace Office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    private static readonly XNamespace Table = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
    private static readonly XNamespace Text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";

    public static void Write(List<List<string>> table, string path)
    {
        var body = new System.Text.StringBuilder();
        foreach (var row in table)
        {
            body.Append("<table:table-row>");
            foreach (var cell in row)
                body.Append(Xlsx.IsNumber(cell)
                    ? $"<table:table-cell office:value-type=\"float\" office:value=\"{cell}\"><text:p>{cell}</text:p></table:table-cell>"
                    : "<table:table-cell office:value-type=\"string\"><text:p>" + cell.XmlEscaped() + "</text:p></table:table-cell>");
            body.Append("</table:table-row>\n");
        }
        var content = $"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<office:document-content " +
            $"xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" " +
            $"xmlns:table=\"urn:oasis:names:tc:opendocument:xmlns:table:1.0\" " +
            $"xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\" office:version=\"1.2\">\n" +
            $"<office:body><office:spreadsheet><table:table table:name=\"Sheet1\">\n{body}</table:table>" +
            $"</office:spreadsheet></office:body>\n</office:document-content>\n";
        var manifest = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<manifest:manifest " +
            "xmlns:manifest=\"urn:oasis:names:tc:opendocument:xmlns:manifest:1.0\" manifest:version=\"1.2\">\n" +
            "<manifest:file-entry manifest:full-path=\"/\" manifest:media-type=\"application/vnd.oasis.opendocument.spreadsheet\"/>\n" +
            "<manifest:file-entry manifest:full-path=\"content.xml\" manifest:media-type=\"text/xml\"/>\n" +
            "</manifest:manifest>\n";
        // The mimetype entry goes first, as ODF packages expect it to lead the archive.
        Zipper.Write(path, ("mimetype", "application/vnd.oasis.opendocument.spreadsheet"),
            ("content.xml", content),
            ("META-INF/manifest.xml", manifest));
    }

    public static List<List<string>> Read(string path)
    {
        using var zip = System.IO.Compression.ZipFile.OpenRead(path);
        using var stream = (zip.GetEntry("content.xml") ?? throw new OrbitException("Invalid ODS")).Open();
        var document = XDocument.Load(stream);
        // Only the first table is read; any further sheets are ignored.
        var sheet = document.Descendants(Table + "table").FirstOrDefault()
            ?? throw new OrbitException("This spreadsheet is empty");
        var rows = new List<List<string>>();
        foreach (var rowElement in sheet.Descendants(Table + "table-row"))
        {
            // Repeats are capped at 1000, so padding rows repeated a million times yield at most
            // 1000 copies; a zero or negative count drops the row.
            int repeat = Math.Min(int.TryParse((string?)rowElement.Attribute(Table + "number-rows-repeated"), out var r) ? r : 1, 1000);
            var cells = new List<string>();
            // Covered cells of merged ranges are kept so later columns stay in their positions.
            foreach (var cell in rowElement.Elements().Where(e => e.Name == Table + "table-cell" || e.Name == Table + "covered-table-cell"))
            {
                // Cell text lives in text:p paragraphs joined by line breaks; text:s runs become
                // spaces, other inline elements contribute nothing.
                var text = string.Join("\n", cell.Elements(Text + "p").Select(p => string.Concat(p.DescendantNodes().Select(n =>
                    n is XText t ? t.Value :
                    n is XElement { Name.LocalName: "s" } s ? new string(' ', Math.Clamp(int.TryParse((string?)s.Attribute(Text + "c"), out var c) ? c : 1, 0, 1000)) :
                    ""))));
                // A cell repeated 3 times with text "x" adds "x" three times, also capped at 1000.
                int span = Math.Min(int.TryParse((string?)cell.Attribute(Table + "number-columns-repeated"), out var s) ? s : 1, 1000);
                for (int i = 0; i < span; i++) cells.Add(text);
            }
            while (cells.Count > 0 && cells[^1].Length == 0) cells.RemoveAt(cells.Count - 1);
            // Each repeated row gets its own copy of the cell list.
            for (int i = 0; i < repeat; i++) rows.Add([.. cells]);
        }
        while (rows.Count > 0 && rows[^1].Count == 0) rows.RemoveAt(rows.Count - 1);
        return rows;
    }
}
