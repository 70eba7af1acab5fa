using System.Diagnostics;
using System.Runtime.CompilerServices;

// Cli prints to the console, which the helpers below capture, so the tests take turns.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GarroRex.Tests;

static class Helpers
{
    /// <summary>The settings, licence and history of this test process live in a folder of its own.</summary>
    [ModuleInitializer]
    internal static void Isolate()
    {
        Environment.SetEnvironmentVariable("GARROREX_CONFIG_DIR", Folder());
        Environment.SetEnvironmentVariable("GARROREX_MODELS", Path.Combine(Root, "stubs", "models"));
        Environment.SetEnvironmentVariable("GARROREX_NO_DOWNLOAD", "1");
    }

    public static string Root { get; } = FindRoot();

    static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    public static string Folder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "garrorex-tests", Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Cli.Run as Program calls it, with what it printed.</summary>
    public static (int? Code, string Output) Cli(params string[] args)
    {
        var (oldOut, oldErr) = (Console.Out, Console.Error);
        var writer = new StringWriter();
        Console.SetOut(writer);
        Console.SetError(writer);
        try { return (GarroRex.Cli.Run(args), writer.ToString()); }
        finally { Console.SetOut(oldOut); Console.SetError(oldErr); }
    }

    /// <summary>The built program in a process of its own, with its own config folder and environment.</summary>
    public static (int Code, string Output) Program(string config, IDictionary<string, string>? env, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "garrorex.dll"));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        info.Environment["GARROREX_CONFIG_DIR"] = config;
        foreach (var (key, value) in env ?? new Dictionary<string, string>()) info.Environment[key] = value;
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result + error);
    }

    public static string Tool(string program, params string[] args)
    {
        var result = Shell.Capture(program, args);
        if (result.ExitCode != 0) throw new InvalidOperationException(program + ": " + result.StdErr);
        return result.StdOut;
    }

    /// <summary>A file made by ffmpeg from its arguments (lavfi sources, say).</summary>
    public static string Media(string dir, string name, params string[] args)
    {
        var path = Path.Combine(dir, name);
        Tool("ffmpeg", ["-loglevel", "error", "-y", .. args, path]);
        return path;
    }

    public static string Picture(string dir, string name = "photo.jpg", string size = "320x240")
        => Media(dir, name, "-f", "lavfi", "-i", "testsrc=s=" + size, "-frames:v", "1");

    /// <summary>One ffprobe entry, such as stream=codec_name or format=duration.</summary>
    public static string Probe(string file, string entries, string streams = "")
    {
        string[] select = streams.Length > 0 ? ["-select_streams", streams] : [];
        return Tool("ffprobe", ["-v", "error", .. select, "-show_entries", entries, "-of", "default=nw=1:nk=1", file]).Trim();
    }

    /// <summary>A Letter-sized PDF with real text, one page for each string, lines split on \n.</summary>
    public static string TextPdf(string dir, string name, params string[] pages)
    {
        var path = Path.Combine(dir, name);
        using (var stream = File.Create(path))
        using (var document = SkiaSharp.SKDocument.CreatePdf(stream))
        using (var font = new SkiaSharp.SKFont(SkiaSharp.SKTypeface.FromFamilyName("DejaVu Sans"), 18))
        using (var paint = new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.Black })
            foreach (var page in pages)
            {
                var canvas = document.BeginPage(612, 792);
                var y = 80f;
                foreach (var line in page.Split('\n'))
                {
                    // Cells split on tabs stand in columns 150 points apart.
                    var cells = line.Split('\t');
                    for (var i = 0; i < cells.Length; i++) canvas.DrawText(cells[i], 72 + 150 * i, y, font, paint);
                    y += 30;
                }
                document.EndPage();
            }
        return path;
    }

    /// <summary>A picture holding a QR code of the text, on a white margin.</summary>
    public static string QrPicture(string dir, string text, string name = "qr.png")
    {
        var writer = new ZXing.BarcodeWriterPixelData
        {
            Format = ZXing.BarcodeFormat.QR_CODE,
            Options = new ZXing.Common.EncodingOptions { Width = 240, Height = 240, Margin = 4 },
        };
        var data = writer.Write(text);
        using var image = new ImageMagick.MagickImage();
        image.ReadPixels(data.Pixels, new ImageMagick.PixelReadSettings((uint)data.Width, (uint)data.Height, ImageMagick.StorageType.Char, "BGRA"));
        var path = Path.Combine(dir, name);
        image.Write(path);
        return path;
    }

    /// <summary>The files "--run" names in its brackets, as full paths beside the input.</summary>
    static List<string> Made(string dir, string output)
        => System.Text.RegularExpressions.Regex.Matches(output[output.LastIndexOf('[')..], "\"([^\"]+)\"")
            .Select(m => Path.Combine(dir, m.Groups[1].Value)).ToList();

    /// <summary>Runs "--run MODE TITLE FILE…" and gives the one file it made.</summary>
    public static string RunOne(string mode, string title, params string[] files)
    {
        var (code, output) = Cli(["--run", mode, title, .. files]);
        Assert.True(code == 0 && output.StartsWith("OK"), output);
        return Assert.Single(Made(Path.GetDirectoryName(files[0])!, output));
    }

    /// <summary>Runs "--engine OP FILE [EXTRA]" and gives the files it made.</summary>
    public static List<string> Engine(string op, string file, string extra = "")
    {
        var (code, output) = Cli(["--engine", op, file, .. extra.Length > 0 ? new[] { extra } : []]);
        Assert.True(code == 0 && output.StartsWith("OK"), output);
        // "OK: a.mp4 1234B, b.mp4 567B"
        return output.Trim()[4..].Split(", ")
            .Select(made => Path.Combine(Path.GetDirectoryName(file)!, made[..made.LastIndexOf(' ')])).ToList();
    }
}
