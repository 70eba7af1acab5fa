using SkiaSharp;

namespace GarroRex;

/// <summary>
/// The app's PDF writers: flowing rich text onto pages, and printing a table as a grid.
/// </summary>
public static class Paginator
{
    static readonly string[] Families = { "Segoe UI", "Helvetica Neue", "Helvetica", "Arial", "DejaVu Sans", "Noto Sans", "Liberation Sans" };
    static readonly string[] Monospace = { "Consolas", "Menlo", "DejaVu Sans Mono", "Liberation Mono", "Courier New" };

    // The family list is walked in order; the first installed match wins, else the font manager's default.
    static SKTypeface Face(bool bold, bool italic, bool mono)
    {
        var style = new SKFontStyle(bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal, SKFontStyleWidth.Normal, italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
        foreach (var name in mono ? Monospace : Families)
            if (SKFontManager.Default.MatchFamily(name, style) is { } tf) return tf;
        return SKFontManager.Default.MatchFamily(null, style) ?? SKTypeface.Default;
    }

    // Splits a run into words and whitespace. A word the run's face cannot draw gets the face the
    // font manager matches for its first character, at the same size.
    static IEnumerable<Piece> Pieces(Run run, float size, SKColor color, bool forceBold, bool mono)
    {
        var face = Face(run.Bold || forceBold, run.Italic, mono || run.Code);
        var font = new SKFont(face, size);
        foreach (var word in System.Text.RegularExpressions.Regex.Split(run.Text.Replace('\t', ' '), @"(\s+)"))
        {
            if (word.Length == 0) continue;
            if (font.ContainsGlyphs(word) || string.IsNullOrWhiteSpace(word)) { yield return new Piece(word, font, color); continue; }
            // MatchCharacter is asked about the first scalar of the piece.
            var cp = char.IsHighSurrogate(word[0]) && word.Length > 1 ? char.ConvertToUtf32(word, 0) : word[0];
            var tf = SKFontManager.Default.MatchCharacter(null, face.FontStyle, null, cp);
            yield return new Piece(word, tf is not null ? new SKFont(tf, size) : font, color);
        }
    }

    /// <summary>
    /// Pages default to US Letter in points (612 by 792) with a 54pt margin, so the text column is
    /// 504pt wide.
    /// </summary>
    public static void Pdf(RichDoc doc, string path, float pageWidth = 8.5f * 72, float pageHeight = 11 * 72, float margin = 54)
    {
        using var stream = File.Create(path);
        using var pdf = SKDocument.CreatePdf(stream);
        SKCanvas? canvas = null; float y = 0;
        void NewPage() { if (canvas is not null) pdf.EndPage(); canvas = pdf.BeginPage(pageWidth, pageHeight); y = margin; }
        var width = pageWidth - margin * 2;
        NewPage();
        using var paint = new SKPaint { IsAntialias = true };
        // An indented block (list item or quote) wraps in the width left after its indent.
        int ordinal = 0; BlockKind? previous = null;
        foreach (var block in doc.Blocks)
        {
            // The ordinal counts up only across consecutive numbered list items; any other block
            // between them, a bullet item too, restarts numbering at 1.
            ordinal = block.Kind == BlockKind.ListItem && previous == BlockKind.ListItem ? ordinal + 1 : 1;
            previous = block.Ordered ? block.Kind : null;
            var size = block.Kind == BlockKind.Heading ? block.Level switch { 1 => 22f, 2 => 18f, 3 => 15f, _ => 13f } : block.Kind == BlockKind.Code ? 9.5f : 11f;
            var indent = block.Kind is BlockKind.ListItem or BlockKind.Quote ? 18f : 0;
            var runs = block.Runs.ToList();
            // The marker is drawn as an ordinary run, so it wraps and measures like text and takes
            // the block's font and color.
            if (block.Kind == BlockKind.ListItem) runs.Insert(0, new Run(block.Ordered ? $"{ordinal}. " : "•  "));
            var color = block.Kind == BlockKind.Quote ? new SKColor(90, 90, 90) : SKColors.Black;
            var pieces = runs.SelectMany(r => Pieces(r with { Italic = r.Italic || block.Kind == BlockKind.Quote }, size, r.Link is not null ? new SKColor(5, 99, 193) : color, block.Kind == BlockKind.Heading, block.Kind == BlockKind.Code)).ToList();
            var rhythmStep = size * 1.4f;
            y += block.Kind == BlockKind.Heading ? size * .6f : 0;
            var rows = new List<List<(Piece p, float x)>>(); var row = new List<(Piece, float)>(); float x = 0;
            foreach (var p in pieces.SelectMany(p => block.Kind == BlockKind.Code ? SplitNewlines(p) : new[] { p }))
            {
                if (p.Text == "\n") { rows.Add(row); row = new(); x = 0; continue; }
                var w = p.Font.MeasureText(p.Text); var space = string.IsNullOrWhiteSpace(p.Text);
                // A word that overflows moves to a new row only when the row already has content;
                // whitespace never forces a break.
                if (x + w > width - indent && x > 0 && !space) { rows.Add(row); row = new(); x = 0; }
                // Whitespace at the start of a row is dropped so wrapped lines align with the
                // indent; a code line keeps its own indentation.
                if (space && x == 0 && block.Kind != BlockKind.Code) continue;
                // A single piece wider than the whole measure is hard-split across rows instead of
                // overflowing the margin.
                if (w > width - indent)
                {
                    var rest = p.Text;
                    while (rest.Length > 0)
                    {
                        // BreakText returns 0 when even one glyph overflows the measure; one glyph
                        // is still taken so the loop always advances.
                        var n = p.Font.BreakText(rest, width - indent - x); if (n <= 0) n = 1;
                        // Each slice of an oversized piece closes its row, so the next piece
                        // always starts a fresh row at x = 0.
                        row.Add((p with { Text = rest[..n] }, x)); rows.Add(row); row = new(); x = 0; rest = rest[n..];
                    }
                    continue;
                }
                row.Add((p, x)); x += w;
            }
            if (row.Count > 0) rows.Add(row);
            foreach (var lineRow in rows)
            {
                // The page check happens per row, so a block may split across pages but a row
                // never does.
                if (y + rhythmStep > pageHeight - margin) NewPage();
                y += rhythmStep;
                // The baseline sits a quarter step above the row's bottom; at 11pt the step is
                // 15.4pt and the baseline 3.85pt above it.
                foreach (var (p, px) in lineRow) { paint.Color = p.Color; canvas!.DrawText(p.Text, margin + indent + px, y - rhythmStep * .25f, p.Font, paint); }
            }
            // Consecutive list items sit closer together (0.2 of the size) than other blocks
            // (0.6).
            y += block.Kind == BlockKind.ListItem ? size * .2f : size * .6f;
        }
        pdf.EndPage(); pdf.Close();
    }

    // Newlines are real content in code blocks: keep them as their own logical rows.
    static IEnumerable<Piece> SplitNewlines(Piece p)
    {
        var parts = p.Text.Split('\n');
        for (int i = 0; i < parts.Length; i++)
        {
            if (i > 0) yield return p with { Text = "\n" };
            if (parts[i].Length > 0) yield return p with { Text = parts[i] };
        }
    }

    // A grid table printer. Each column wants its widest cell plus 8pt, clamped between 30pt and half
    // the content width; the columns are then scaled to fill the width. The header row is repeated
    // at the top of every page.
    public static void TablePdf(List<List<string>> table, string path)
    {
        // An empty table throws here, since Max needs at least one row.
        int columns = table.Max(r => r.Count);
        // Tables wider than six columns print landscape.
        float pageWidth = columns > 6 ? 792f : 612f, pageHeight = columns > 6 ? 612f : 792f, margin = 36f;
        float width = pageWidth - margin * 2;
        using var font = new SKFont(Face(false, false, false), 9);
        using var bold = new SKFont(Face(true, false, false), 9);
        var natural = Enumerable.Range(0, columns).Select(c => Math.Clamp(table.Max(r => c < r.Count ? font.MeasureText(r[c]) : 0) + 8, 30, width / 2)).ToArray();
        // Scaling up or down makes the columns always total the content width; for example,
        // natural widths 100 and 200 in a 540pt width scale by 1.8 to 180 and 360.
        float scale = width / natural.Sum();
        var colWidths = natural.Select(w => w * scale).ToArray();
        using (var stream = File.Create(path)) { using var pdf = SKDocument.CreatePdf(stream);
            using var paint = new SKPaint { IsAntialias = true };
            using var line = new SKPaint { Color = new SKColor(153, 153, 153), StrokeWidth = .5f, Style = SKPaintStyle.Stroke };
            using var fill = new SKPaint { Color = new SKColor(238, 238, 238), Style = SKPaintStyle.Fill };
            SKCanvas canvas; float y;
            void Row(List<string> row, bool header)
            {
                var f = header ? bold : font;
                // Text wraps 6pt narrower than the column, leaving the 3pt inset on each side.
                var lines = Enumerable.Range(0, columns).Select(c => Wrap(c < row.Count ? row[c] : "", f, colWidths[c] - 6)).ToList();
                // Rows are 11pt per line of the tallest cell plus 4pt padding.
                float rowHeight = lines.Max(c => c.Count) * 11 + 4;
                // A row that doesn't fit starts a new page, and body rows first repeat table[0] as
                // the header; header rows skip this so the call can't recurse.
                if (y + rowHeight > pageHeight - margin) { pdf.EndPage(); canvas = pdf.BeginPage(pageWidth, pageHeight); y = margin; if (!header) Row(table[0], true); }
                float x = margin;
                for (int c = 0; c < columns; c++)
                {
                    var r = new SKRect(x, y, x + colWidths[c], y + rowHeight);
                    if (header) canvas.DrawRect(r, fill);
                    canvas.DrawRect(r, line);
                    paint.Color = SKColors.Black;
                    for (int i = 0; i < lines[c].Count; i++) canvas.DrawText(lines[c][i], x + 3, y + 11 + i * 11, f, paint);
                    x += colWidths[c];
                }
                y += rowHeight;
            }
            canvas = pdf.BeginPage(pageWidth, pageHeight); y = margin;
            for (int row = 0; row < table.Count; row++) Row(table[row], row == 0);
            pdf.EndPage(); pdf.Close(); }
    }

    // Word wrap: soft breaks on spaces, hard breaks on newlines.
    internal static List<string> Wrap(string text, SKFont f, float max)
    {
        var lines = new List<string>();
        foreach (var para in text.Split('\n'))
        {
            var cur = "";
            foreach (var word in para.Split(' '))
            {
                var next = cur.Length == 0 ? word : cur + " " + word;
                // A word is always accepted onto an empty line, so a word wider than max gets its
                // own line rather than looping.
                if (f.MeasureText(next) <= max || cur.Length == 0) cur = next;
                else { lines.Add(cur); cur = word; }
            }
            // Every paragraph adds at least one line, so empty text or a blank line still yields
            // one empty row.
            lines.Add(cur);
        }
        return lines;
    }

    // A laid-out word or space: its own font and color.
    private sealed record Piece(string Text, SKFont Font, SKColor Color);
}
