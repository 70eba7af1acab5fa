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
}
