/*
 * Reads spreadsheets into rows of cell text and writes that table out in another format. Read
 * picks a parser by extension, and formats without one are first converted to XLSX by LibreOffice.
 * Convert reads the table, then writes it to a staged file through Output.Save. Delimited handles
 * quoted CSV and TSV text in both directions.
 */
using System.Text;

namespace GarroRex;

/// <summary>Spreadsheet handling — CSV, TSV, XLSX and ODS are read directly; other formats are converted through LibreOffice.</summary>
public static class SheetTools
{
    /// <summary>Read any supported spreadsheet into rows of cell text.</summary>
    public static List<List<string>> Read(string path) => FileKinds.Ext(path) switch
    {
        "csv" => Delimited.Parse(File.ReadAllText(path), ','),
        "tsv" => Delimited.Parse(File.ReadAllText(path), '\t'),
        "xlsx" => Xlsx.Read(path),
        "ods" => Ods.Read(path),
        _ => ViaLibreOffice(path),
    };

    private static List<List<string>> ViaLibreOffice(string path)
    {
        // Without LibreOffice, other extensions fail with a message instead of returning a table.
        if (!LibreOffice.IsAvailable) throw new OrbitException($".{FileKinds.Ext(path)} files need LibreOffice — see the GarroRex README");
        var work = Output.TemporaryDirectory();
        // The temporary folder is discarded in the finally block whether conversion and reading
        // succeed or throw.
        try
        {
            var xlsx = LibreOffice.ConvertTo(path, "xlsx", work);
            return Xlsx.Read(xlsx);
        }
        finally { Output.Discard(work); }
    }

    public static Task<string> Convert(string path, SheetFormat format) => Task.Run(() =>
    {
        var table = Read(path);
        if (table.Count == 0) throw new OrbitException("This spreadsheet is empty");
        // The output extension is the lowercased enum name, so SheetFormat.Xlsx gives "xlsx".
        var ext = format.ToString().ToLowerInvariant();
        return Output.Save(Output.For(path, ext, null), staged =>
        {
            switch (format)
            {
                case SheetFormat.Csv:
                    TextExtensions.WriteFile(staged, Delimited.Write(table, ','));
                    break;
                case SheetFormat.Tsv:
                    TextExtensions.WriteFile(staged, Delimited.Write(table, '\t'));
                    break;
                case SheetFormat.Xlsx:
                    Xlsx.Write(table, staged);
                    break;
                case SheetFormat.Ods:
                    Ods.Write(table, staged);
                    break;
                case SheetFormat.Pdf:
                    Paginator.TablePdf(table, staged);
                    break;
            }
        });
    });
}

/// <summary>RFC 4180-style delimited text — quoted fields, doubled quotes for escape.</summary>
public static class Delimited
{
    public static List<List<string>> Parse(string text, char separator)
    {
        // A leading byte order mark is stripped so it does not end up in the first cell.
        text = text.TrimStart('\uFEFF');
        var rows = new List<List<string>>();
        var row = new List<string>();
        var cell = new StringBuilder();
        bool quoted = false;

        for (int i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // Quoting starts only at the beginning of a cell, and a quote mid-cell is kept
            // literally, so a"b stays a"b. Inside quotes, a doubled quote yields one quote, and
            // separators and line breaks are ordinary text.
            if (quoted)
            {
                if (c == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else quoted = false;
                }
                else cell.Append(c);
            }
            else if (c == '"' && cell.Length == 0) quoted = true;
            else if (c == separator) { row.Add(cell.ToString()); cell.Clear(); }
            else if (c == '\n' || c == '\r')
            {
                // CRLF counts as one break, and a lone CR or LF also ends a row. A blank line
                // yields a row with one empty cell.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(cell.ToString()); cell.Clear();
                rows.Add(row); row = [];
            }
            else cell.Append(c);
        }
        // A final row without a trailing line break is still kept, but a trailing break adds no
        // extra empty row.
        if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row); }
        return rows;
    }

    /// <summary>
    /// Cells holding the separator, a quote or a line feed are wrapped in quotes with inner quotes
    /// doubled, so a"b becomes "a""b". Every row, including the last, ends with "\n".
    /// </summary>
    public static string Write(List<List<string>> table, char separator) =>
        string.Join("\n", table.Select(row => string.Join(separator, row.Select(cell =>
            cell.Contains(separator) || cell.Contains('"') || cell.Contains('\n')
                ? "\"" + cell.Replace("\"", "\"\"") + "\""
                : cell)))) + "\n";
}
