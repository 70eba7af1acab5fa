/*
 * String helpers for XML escaping, regex extraction, decimal size labels and BOM-free UTF-8
 * writing, plus a temp-file debug log that writes only when an environment variable or a
 * preference enables it.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace GarroRex;

public static class TextExtensions
{
    /// <summary>
    /// Ampersands are replaced first so the entities added afterwards aren't escaped again;
    /// apostrophes stay as they are.
    /// </summary>
    public static string XmlEscaped(this string s) => s
        .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    public static string? FirstMatch(this string s, string pattern)
    {
        var match = Regex.Match(s, pattern);
        // With a capture group it returns group one, else the whole match: "v12" with pattern
        // "v(\d+)" gives "12".
        return match.Success ? (match.Groups.Count > 1 ? match.Groups[1].Value : match.Value) : null;
    }

    public static IEnumerable<string> AllMatches(this string s, string pattern)
        => Regex.Matches(s, pattern).Select(m => m.Value);

    public static string FileSize(this long bytes)
    {
        string[] units = ["bytes", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var unit = 0;
        // Steps of 1000, stopping at TB: 1,500,000 becomes "1.5 MB"; anything under 1000 prints
        // the exact count.
        while (value >= 1000 && unit < units.Length - 1) { value /= 1000; unit++; }
        return unit == 0 ? $"{bytes} bytes" : $"{value:0.#} {units[unit]}";
    }

    public static void WriteFile(this string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text, new System.Text.UTF8Encoding(false));
    }
}

public static class DebugLog
{
    static readonly object Gate = new();
    public static readonly string LogPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "garrorex-debug.log");

    public static bool Enabled => System.Environment.GetEnvironmentVariable("GARROREX_DEBUG") == "1" || Prefs.Current.DebugLog;

    public static void Write(string message)
    {
        if (!Enabled) return;
        // The lock serializes appends within the process; failed writes are ignored.
        lock (Gate) { try { System.IO.File.AppendAllText(LogPath, $"{System.DateTimeOffset.Now.ToUnixTimeMilliseconds()} {message}\n"); } catch { } }
    }
}
