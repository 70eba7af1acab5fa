using System.Text.RegularExpressions;

namespace GarroRex;

/// <summary>
/// Reads and converts SubRip (.srt) and WebVTT (.vtt) captions. Pure text work —
/// no ffmpeg.
/// </summary>
public static class SubtitleTools
{
    /// <summary>One caption: times in WebVTT form, lines keep their breaks.</summary>
    public sealed record Cue(string Start, string End, string Text);

    /// <summary>Reads the cues of a caption file.</summary>
    public static List<Cue> Parse(string path)
    {
        // One line-ending form lets blank lines split cues in Windows files too.
        string text = File.ReadAllText(path).Replace("\r\n", "\n").Replace("\uFEFF", "");
        var cues = new List<Cue>();
        foreach (var block in Regex.Split(text, @"\n\s*\n"))
        {
            var lines = block.Split('\n');
            // The first line with "-->" is the timing. Lines before it, such as a SubRip number or
            // a cue id, are dropped, and blocks without one, such as the WEBVTT header, are
            // skipped.
            int timing = Array.FindIndex(lines, l => l.Contains("-->"));
            if (timing < 0) continue;
            var parts = lines[timing].Split("-->");
            if (parts.Length != 2) continue;
            string start = Normalize(parts[0]);
            // WebVTT can put cue settings after the end time, as in "00:00:04.000 align:start";
            // only the time is kept.
            string end = Normalize(parts[1].Trim().Split(' ')[0]);
            string body = string.Join("\n", lines.Skip(timing + 1)).Trim();
            if (body.Length > 0) cues.Add(new Cue(start, end, body));
        }
        if (cues.Count == 0) throw new OrbitException("No subtitles found");
        return cues;
    }

    // SubRip writes 00:00:01,500, WebVTT writes 00:00:01.500, and short cues
    // leave the hour off. Every time is brought to the WebVTT form with the hour.
    static string Normalize(string raw)
    {
        string time = raw.Trim().Replace(',', '.');
        // "01:02,500" becomes "00:01:02.500".
        return time.Count(c => c == ':') == 1 ? "00:" + time : time;
    }

    /// <summary>Converts a caption file between SubRip and WebVTT.</summary>
    public static string Convert(string path, string ext)
    {
        var cues = Parse(path);
        string output = ext switch
        {
            "vtt" => "WEBVTT\n\n" + string.Join("\n\n", cues.Select(c => $"{c.Start} --> {c.End}\n{c.Text}")) + "\n",
            "srt" => string.Join("\n\n", cues.Select((c, i) => $"{i + 1}\n{c.Start.Replace('.', ',')} --> {c.End.Replace('.', ',')}\n{c.Text}")) + "\n",
            // Any other format works as plain text, minus the markup.
            _ => string.Join("\n", cues.Select(c => Regex.Replace(c.Text, "<[^>]+>", ""))) + "\n"
        };
        return Output.Save(Output.For(path, ext), staged => staged.WriteFile(output));
    }
}
