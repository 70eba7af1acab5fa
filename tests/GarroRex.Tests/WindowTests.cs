/*
 * Drives the program's window command against a real X server. Display starts a private Xvfb
 * server, then xlogo on it, then finds and focuses that window, and it exposes xdotool calls bound
 * to that display. WindowTests shares one Display across the class through IClassFixture. Each run
 * writes a settings file, calls the window command, and reads the resulting geometry back through
 * xdotool.
 */
using System.Diagnostics;

namespace GarroRex.Tests;

/// <summary>An Xvfb display of the test's own, 1280×800, with xlogo focused on it.</summary>
public sealed class Display : IDisposable
{
    readonly List<Process> started = [];
    /// <summary>
    /// Next(400) gives 0 to 399, so display names run from :100 to :499.
    /// </summary>
    public string Name { get; } = ":" + (100 + Random.Shared.Next(400));
    public string Window { get; }

    public Display()
    {
        started.Add(Process.Start("Xvfb", [Name, "-screen", "0", "1280x800x24", "-nolisten", "tcp"]));
        var env = new ProcessStartInfo("xlogo") { Environment = { ["DISPLAY"] = Name } };
        // This waits up to 50 × 100 ms = 5 s for the server's socket. Name[1..] drops the colon,
        // so ":123" becomes X123. If the socket never appears, xlogo is started anyway.
        for (var i = 0; i < 50 && !File.Exists($"/tmp/.X11-unix/X{Name[1..]}"); i++) Thread.Sleep(100);
        started.Add(Process.Start(env)!);
        // With --sync, the search blocks until an xlogo window exists. Only the first window id is
        // kept.
        Window = X("search", "--sync", "--class", "xlogo").Split('\n')[0].Trim();
        X("windowfocus", "--sync", Window);
    }

    public string X(params string[] args)
    {
        var info = new ProcessStartInfo("xdotool") { RedirectStandardOutput = true, Environment = { ["DISPLAY"] = Name } };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        // Output is read to the end before WaitForExit, so a full pipe cannot leave both processes
        // waiting.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    /// <summary>
    /// Kill throws for a process that has already exited; that error is ignored so that the other
    /// processes still get killed.
    /// </summary>
    public void Dispose() { foreach (var process in started) { try { process.Kill(); } catch { } } }
}

public class WindowTests(Display display) : IClassFixture<Display>
{
    (int Code, string Output) Window(bool management, params string[] args)
    {
        var config = Helpers.Folder();
        // The doubled braces are literal JSON braces inside the interpolated string. The gap of 20
        // drives the expected positions below.
        File.WriteAllText(Path.Combine(config, "settings.json"), $"{{ \"WindowManagement\": {(management ? "true" : "false")}, \"WindowGap\": 20 }}");
        return Helpers.Program(config, new Dictionary<string, string> { ["DISPLAY"] = display.Name }, ["window", .. args]);
    }

    /// <summary>
    /// The first output line names the window and is skipped. The Position and Geometry lines are
    /// trimmed and joined with spaces.
    /// </summary>
    string Geometry() => string.Join(" ", display.X("getwindowgeometry", display.Window).Split('\n', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(l => l.Trim()));

    [Fact]
    public void MovesTheFocusedWindowToTheLayout()
    {
        Assert.Equal((0, "Left Half\n"), Window(true, "left-half"));
        // On the 1280×800 screen with a gap of 20, the left half is (1280 − 3×20)/2 = 610 wide and
        // 800 − 2×20 = 760 high. Top-right starts at x = 20 + 610 + 20 = 650, and its height is
        // (800 − 3×20)/2 = 370.
        Assert.Equal("Position: 20,20 (screen: 0) Geometry: 610x760", Geometry());
        Assert.Equal(0, Window(true, "top-right").Code);
        Assert.Equal("Position: 650,20 (screen: 0) Geometry: 610x370", Geometry());
        Assert.Equal(0, Window(true, "maximize").Code);
        Assert.Equal("Position: 20,20 (screen: 0) Geometry: 1240x760", Geometry());
    }

    [Fact]
    public void RefusesWhatItCannotDo()
    {
        // With no layout given, the command exits with the usage code 64.
        Assert.Equal(64, Window(true).Code);
        var (code, unknown) = Window(true, "sideways");
        Assert.Equal(1, code);
        Assert.Contains("No layout called “sideways”. Options: left-half, right-half", unknown);
        Assert.Contains("Window management is off", Window(false, "left-half").Output);
        Assert.Contains("“Center” only works from the app", Window(true, "center").Output);
    }
}
