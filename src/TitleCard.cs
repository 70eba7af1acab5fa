/*
 * Renders a 1280×720 PNG by painting a diagonal two-colour gradient, then, if the artwork file
 * decodes, drawing a centre-cropped square of it in a rounded frame on the left and moving the
 * text to its right. The title is wrapped by Wrap into at most two lines of bold 56-point white
 * text. The surface is then encoded and written to output.
 */
using SkiaSharp;

namespace GarroRex;

/// <summary>
/// Draws a 1280×720 title card PNG: the title over cover art or a gradient.
/// </summary>
public static class TitleCard
{
    /// <summary>Draws <paramref name="title"/> over <paramref name="artwork"/> (or a gradient) and saves the PNG.</summary>
    public static void Render(string title, string artwork, string output)
    {
        using var surface = SKSurface.Create(new SKImageInfo(1280, 720));
        var canvas = surface.Canvas;
        using (var wash = new SKPaint())
        {
            wash.Shader = SKShader.CreateLinearGradient(new SKPoint(0, 720), new SKPoint(1280, 0),
                [new SKColor(0x1A, 0x17, 0x3D), new SKColor(0x54, 0x33, 0x8C)], SKShaderTileMode.Clamp);
            canvas.DrawRect(0, 0, 1280, 720, wash);
        }

        float textLeft = 80;
        if (artwork != null && SKBitmap.Decode(artwork) is { } picture)
        {
            using (picture)
            {
                var frame = new SKRect(80, 100, 380, 400);
                // Save and Restore keep the rounded clip to the artwork, so the title drawn
                // afterwards is not clipped.
                canvas.Save();
                canvas.ClipRoundRect(new SKRoundRect(frame, 24), SKClipOperation.Intersect, true);
                int side = Math.Min(picture.Width, picture.Height);
                // The largest centred square, e.g. a 400×300 picture gives side 300 and crop (50,
                // 0, 350, 300).
                var crop = new SKRect((picture.Width - side) / 2f, (picture.Height - side) / 2f, (picture.Width + side) / 2f, (picture.Height + side) / 2f);
                using var image = SKImage.FromBitmap(picture);
                canvas.DrawImage(image, crop, frame, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), null);
                canvas.Restore();
            }
            // The frame's right edge (380) plus a 48-pixel gap.
            textLeft = 428;
        }

        using var typeface = SKFontManager.Default.MatchFamily(null, SKFontStyle.Bold) ?? SKTypeface.Default;
        using var font = new SKFont(typeface, 56);
        using var ink = new SKPaint { Color = SKColors.White, IsAntialias = true };
        // Leaves an 80-pixel right margin: 772 pixels wide with artwork, 1120 without.
        float width = 1280 - textLeft - 80;
        var lines = Wrap(title, font, width, 2);
        float y = artwork == null ? 260 : 230;
        foreach (var line in lines)
        {
            canvas.DrawText(line, textLeft, y, SKTextAlign.Left, font, ink);
            y += 68;
        }

        using var snapshot = surface.Snapshot();
        using var data = snapshot.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(output, data.ToArray());
    }

    static List<string> Wrap(string text, SKFont font, float width, int maxLines)
    {
        var lines = new List<string>();
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var line = "";
        for (int i = 0; i < words.Length; i++)
        {
            string candidate = line.Length == 0 ? words[i] : line + " " + words[i];
            // A word that starts a line is always taken, even if wider than the line; the
            // last-line trim below shortens overflow.
            if (font.MeasureText(candidate) <= width || line.Length == 0)
            {
                line = candidate;
                continue;
            }
            lines.Add(line);
            line = words[i];
            // At the last allowed line, all remaining words are joined onto it, and the ellipsis
            // pass cuts them to fit.
            if (lines.Count == maxLines - 1)
            {
                line = string.Join(' ', words[i..]);
                break;
            }
        }
        if (line.Length > 0) lines.Add(line);
        if (lines.Count > 0 && font.MeasureText(lines[^1]) > width)
        {
            var last = lines[^1];
            while (last.Length > 1 && font.MeasureText(last + "…") > width) last = last[..^1];
            lines[^1] = last.TrimEnd() + "…";
        }
        return lines;
    }
}
