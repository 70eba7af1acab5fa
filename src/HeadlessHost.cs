/*
 * Provides a console-only host so actions can run without a window. Host.Current starts out as
 * this host and can be replaced by assigning another IHost. Clipboard, reveal, terminal and float
 * requests are printed as tagged lines. The folder picker reads an environment variable, and every
 * editor request throws.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GarroRex;

/// The face the UI is swapped out behind.
public static class Host
{
    /// <summary>
    /// Settable, so another host can be installed before actions run; until then, reads get the
    /// headless one.
    /// </summary>
    public static IHost Current { get; set; } = new HeadlessHost();
}

/// What headless actions use for anything that would have opened a window.
public sealed class HeadlessHost : IHost
{
    public string? LastClipboard { get; private set; }

    /// <summary>
    /// Newlines are printed as \n so each copy stays on one console line, while LastClipboard keeps
    /// the real newlines.
    /// </summary>
    public void CopyText(string text) { LastClipboard = text; Console.WriteLine("CLIPBOARD: " + text.Replace("\n", "\\n")); }

    /// <summary>
    /// Two paths "a" and "b" become the clipboard text "a\nb".
    /// </summary>
    public void CopyFiles(IReadOnlyList<string> paths) => CopyText(string.Join("\n", paths));

    public void Reveal(IReadOnlyList<string> paths) => Console.WriteLine("REVEAL: " + string.Join(", ", paths));

    public Task<string?> PickFolder(string title, string? start)
        => Task.FromResult(Environment.GetEnvironmentVariable("GARROREX_PICK_FOLDER"));

    public void OpenTerminal(string folder) => Console.WriteLine("TERMINAL: " + folder);

    public void Float(IReadOnlyList<string> paths) => Console.WriteLine("FLOAT: " + string.Join(", ", paths));

    /// <summary>
    /// Runs the work at once and returns its task, showing no progress.
    /// </summary>
    public Task<ActionResult> Track(string title, Func<Task<ActionResult>> work) => work();

    public string FileManagerName => OperatingSystem.IsWindows() ? "Explorer" : "Files";

    public IEditors Editors { get; } = new NoEditors();

    /// Every editor needs pixels on a screen.
    private sealed class NoEditors : IEditors
    {
        /// <summary>
        /// Each editor method throws this when called, pointing headless runs to --engine.
        /// </summary>
        private static Exception Fail()
            => new OrbitException("This action opens a window; use --engine for headless runs");
        public Task<CompressTarget> CompressTarget(IReadOnlyList<string> files) => throw Fail();
        public Task<PixelRect> Crop(string image) => throw Fail();
        public Task<PhotoAdjustments?> Adjust(string image) => throw Fail();
        public Task<Annotations?> Annotate(string image, bool redact) => throw Fail();
        public Task<BackgroundFill?> Background(string image) => throw Fail();
        public Task<TimeRange> Trim(string media) => throw Fail();
        public Task<IReadOnlyList<string>?> Player(string video, PlayerMode mode) => throw Fail();
        public Task<PixelRect> CropVideo(string video) => throw Fail();
        public Task<double> Speed() => throw Fail();
        public Task<List<MetaField>?> Metadata(string file) => throw Fail();
        public Task<List<PageEdit>?> Organize(string pdf) => throw Fail();
    }
}
