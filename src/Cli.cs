/*
 * Turns command-line arguments into calls on the action catalog, licence gate and history that the
 * windows use, then prints the results and returns a process exit code. Run dispatches on the
 * first argument. The word commands go through Command, which resolves files to full paths, finds
 * an action by badge or title, passes Gate, runs the action synchronously, then records it. The
 * dash forms call engines directly, with no licence check and no history entry. OrbitException and
 * cancellation become exit code 1 with a message, and a null result tells the caller to open the
 * app as usual.
 */
namespace GarroRex;

/// <summary>
/// The command-line surface: one door into the same actions the windows use.
///
///   garrorex list   photo.jpg                       → what there is to do
///   garrorex convert webp a.jpg b.heic              → everything that reaches webp
///   garrorex run     "Remove background" a.jpg b.png
///   garrorex --engine …                             → the plumbing, for testing
///
/// Actions that need an editor open (crop, trim) don't work from a shell —
/// "garrorex list" leaves them out.
/// </summary>
public static class Cli
{
    public const string Usage = """
        garrorex: convert, edit and download files from the terminal.

          garrorex list FILE…                     actions available for the files
          garrorex convert FORMAT FILE…           e.g. garrorex convert webp photo.heic
          garrorex run "ACTION" FILE…             any action by its name, e.g. "Remove background"
          garrorex download URL [video|audio|photo|original] [MAX-HEIGHT]
          garrorex window LAYOUT                  e.g. left-half, maximize (needs window management on
                                                  and GarroRex running)

        Actions that open an editor (crop, trim…) aren't available here.
        """;

    /// <summary>
    /// Handles the command line; returns an exit code, or null when the
    /// arguments are ordinary files and the app should open as usual.
    /// </summary>
    public static int? Run(string[] args)
    {
        // With no arguments this is an ordinary launch, so the result is null rather than an exit
        // code.
        if (args.Length == 0) return null;
        try
        {
            switch (args[0])
            {
                // The length guards sit in the case patterns, so a dash form with too few
                // arguments falls out of the switch and returns null. For example, "--run Convert
                // x" has three arguments, so the app opens as if it were given files.
                case "--run" when args.Length >= 4: return RunAction(args);
                case "--list" when args.Length >= 2: return List(args[1..]);
                case "--engine" when args.Length >= 3: return Engine(args);
                case "--meta" when args.Length >= 2: return Meta(args);
                case "--version":
                    // ToString(3) prints major.minor.build. A null version prints an empty line.
                    Console.WriteLine(typeof(Cli).Assembly.GetName().Version?.ToString(3));
                    return 0;
                case "--check": return Check();
                // The help words reach Command's default branch, which prints Usage and exits with
                // 0.
                case "--help" or "-h" or "download" or "run" or "convert" or "list" or "help" or "window":
                    return Command(args);
            }
        }
        catch (Exception exception) when (exception is OrbitException or OperationCanceledException)
        {
            // The dash forms report failure on standard output with a FAIL prefix. Command writes
            // its failures to standard error instead.
            Console.WriteLine("FAIL: " + exception.Message);
            return 1;
        }

        // This is reached for any first argument that isn't a known word or flag, such as a file
        // path.
        return null;
    }

    /// <summary>
    /// The everyday forms: words, not --dash flags.
    /// </summary>
    static int Command(string[] args)
    {
        var rest = args[1..];
        try
        {
            switch (args[0])
            {
                case "list":
                {
                    // This hides Interactive actions. The --list form shows every title.
                    var files = Existing(rest);
                    foreach (var mode in Enum.GetValues<OrbitMode>())
                        Console.WriteLine(PrefNames.Title(mode) + ": " + string.Join(" | ",
                            ActionCatalog.Actions(mode, files).Where(a => !a.Interactive).Select(a => a.Title)));
                    return 0;
                }
                case "convert":
                {
                    // Exit code 64 marks a usage error here, separate from 1 for a failed action.
                    if (rest.Length < 2) { Console.WriteLine(Usage); return 64; }

                    // The format word is upper-cased and JPEG is folded into JPG before an exact
                    // match on Badge. For example, "jpeg" becomes "JPG" and "webp" becomes "WEBP".
                    var badge = rest[0].ToUpperInvariant().Replace("JPEG", "JPG");
                    var conversionFiles = Existing(rest[1..]);
                    var conversions = ActionCatalog.Actions(OrbitMode.Convert, conversionFiles);
                    // The first action whose badge matches wins. The error message lists only the
                    // non-null badges.
                    var conversion = conversions.FirstOrDefault(a => a.Badge == badge)
                        ?? throw new OrbitException("Can't convert to " + rest[0] + ". Options: " +
                                                     string.Join(", ", conversions.Select(a => a.Badge).OfType<string>()));
                    return Perform(conversion, conversionFiles, OrbitMode.Convert);
                }
                case "run":
                {
                    if (rest.Length < 2) { Console.WriteLine(Usage); return 64; }

                    var files = Existing(rest[1..]);
                    // Modes are tried in enum order with a case-insensitive title match, and the
                    // first mode with a match decides. If that match is interactive, the command
                    // throws even when a later mode has a non-interactive action with the same
                    // title.
                    foreach (var mode in Enum.GetValues<OrbitMode>())
                    {
                        var action = ActionCatalog.Actions(mode, files).FirstOrDefault(a =>
                            string.Equals(a.Title, rest[0], StringComparison.OrdinalIgnoreCase));
                        if (action == null) continue;
                        if (action.Interactive) throw new OrbitException($"“{action.Title}” opens an editor, so it only works from the orbit");
                        return Perform(action, files, mode);
                    }

                    throw new OrbitException($"No action called “{rest[0]}”. See `garrorex list`.");
                }
                case "download":
                {
                    if (rest.Length == 0 || WebLink.Parse(rest[0]) is not { } link) { Console.WriteLine(Usage); return 64; }
                    // A download is charged as one item in Actions mode, and the check runs before
                    // any network work.
                    Gate(1, OrbitMode.Actions); // the same price tag everywhere else, not an uncharged side door
                    var info = WebDownload.Inspect(link, Console.Error.WriteLine).GetAwaiter().GetResult();
                    // An explicit mode word is matched without regard to case, and an unparsable
                    // word falls back to the default. The default is Video when the inspection
                    // found video, Original for a direct link, and Photo otherwise.
                    var mode = rest.Length > 1 && Enum.TryParse<DownloadMode>(rest[1], true, out var parsed) ? parsed
                        : info.HasVideo ? DownloadMode.Video : info.Direct ? DownloadMode.Original : DownloadMode.Photo;
                    // A non-numeric height means no cap.
                    int? cap = rest.Length > 2 && int.TryParse(rest[2], out var height) ? height : null;
                    // Each progress line starts with a carriage return, so it overwrites the last
                    // one on standard error. The WriteLine that follows ends that line.
                    var files = WebDownload.Download(info, mode, cap, (_, line) => Console.Error.Write("\r" + line)).GetAwaiter().GetResult();
                    Console.Error.WriteLine();
                    // Licence use and history are recorded only after the download returns.
                    License.Shared.Record(OrbitMode.Actions);
                    History.Shared.Record("Downloaded from " + info.Site, new[] { link.AbsoluteUri }, ActionResult.Saved(files));
                    files.ForEach(Console.WriteLine);
                    return 0;
                }
                case "window":
                {
                    if (rest.Length == 0) { Console.WriteLine(Usage); return 64; }
                    var layout = WindowLayouts.FromCliName(rest[0]) ?? throw new OrbitException($"No layout called “{rest[0]}”. Options: " +
                        string.Join(", ", WindowLayouts.All.Select(l => l.CliName())));
                    // The checks run in this order: layout name, preference, app-only layouts, the
                    // tool, then a display. Each failure gives its own message.
                    if (!Prefs.Current.WindowManagement) throw new OrbitException("Window management is off. Turn it on in GarroRex's settings first");
                    // These need the window's earlier frame or another display, which only the app keeps.
                    if (layout.Rect(default) == null) throw new OrbitException($"“{layout.Name()}” only works from the app");
                    var xdotool = Shell.Find("xdotool") ?? throw new OrbitException("This needs xdotool — install it from your package manager (e.g. sudo apt install xdotool)");
                    if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) throw new OrbitException("There is no display to arrange windows on");
                    // The geometry output is split on spaces into numbers. For example, "1920
                    // 1080" gives a screen of 1920×1080 at origin 0,0 for the layout to fill, less
                    // the configured gap.
                    var size = Shell.Run(xdotool, ["getdisplaygeometry"]).Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
                    // The null-forgiving value rests on the empty-screen check above.
                    var target = layout.Rect(new ScreenRect(0, 0, size[0], size[1]), Prefs.Current.WindowGap)!.Value;
                    var window = Shell.Run(xdotool, ["getwindowfocus"]).Trim();
                    // The focused window is resized first, then moved. The coordinates are
                    // truncated to whole pixels.
                    Shell.Run(xdotool, ["windowsize", window, ((int)target.Width).ToString(), ((int)target.Height).ToString()]);
                    Shell.Run(xdotool, ["windowmove", window, ((int)target.X).ToString(), ((int)target.Y).ToString()]);
                    Console.WriteLine(layout.Name());
                    return 0;
                }
                // Run sends only the help words and the known commands here, so this prints usage.
                default:
                    Console.WriteLine(Usage);
                    return 0;
            }
        }
        catch (Exception exception) when (exception is OrbitException or OperationCanceledException)
        {
            Console.Error.WriteLine("garrorex: " + exception.Message);
            return 1;
        }
    }

    /// <summary>
    /// Gate is checked against the file count before any work starts. If Work throws, the licence
    /// and history records are skipped. When there are no outputs, the result message is printed
    /// instead of paths.
    /// </summary>
    static int Perform(OrbitAction action, List<string> files, OrbitMode mode)
    {
        Gate(files.Count, mode);
        var result = action.Work(files).GetAwaiter().GetResult();
        License.Shared.Record(mode);
        History.Shared.Record(action.Title, files, result);
        if (result.Outputs.Count == 0) Console.WriteLine(result.Message);
        else foreach (var produced in result.Outputs) Console.WriteLine(produced);
        return 0;
    }

    /// <summary>One door for the worker, the queue, and these: history and billing see nothing different.</summary>
    static void Gate(int count, OrbitMode mode)
    {
        var gate = License.Shared.Check(mode, count);
        if (!gate.Allowed) throw new OrbitException(gate.Reason + ". Get GarroRex Pro at store.example");
    }

    /// <summary>Full paths, so the actions can change working directory without orphaning them.</summary>
    static List<string> Existing(string[] paths)
    {
        // Paths are resolved against the current directory, and the first one that is neither a
        // file nor a directory is reported. An empty argument list passes that check and then
        // fails on the count, so "garrorex list" alone says to name a file.
        var files = paths.Select(Path.GetFullPath).ToList();
        if (files.FirstOrDefault(p => !File.Exists(p) && !Directory.Exists(p)) is { } missing)
            throw new OrbitException("No such file: " + missing);
        if (files.Count == 0) throw new OrbitException("Name at least one file");
        return files;
    }

    /// <summary>
    /// An unrecognised mode name silently becomes Convert.
    /// </summary>
    static OrbitMode ParseMode(string s) => Enum.TryParse<OrbitMode>(s, true, out var mode) ? mode : OrbitMode.Convert;
    /// <summary>
    /// Unlike Existing, this never checks that the paths exist.
    /// </summary>
    static List<string> Files(IEnumerable<string> args) => args.Select(Path.GetFullPath).ToList();

    /// <summary>
    /// Test form: garrorex --run MODE "TITLE" FILE…, with an exact, case-sensitive title and no
    /// licence check or history entry.
    /// </summary>
    static int RunAction(string[] args)
    {
        // The arguments are laid out as --run, MODE, TITLE, then files. Run only sends four or
        // more.
        var mode = ParseMode(args[1]);
        var files = Files(args[3..]);
        var actions = ActionCatalog.Actions(mode, files);
        var action = actions.FirstOrDefault(a => a.Title == args[2]);
        if (action == null)
        {
            Console.WriteLine($"Unknown action. Available: [{string.Join(", ", actions.Select(a => $"\"{a.Title}\""))}]");
            return 1;
        }

        var result = action.Work(files).GetAwaiter().GetResult();
        // Only file names are printed, not full paths.
        Console.WriteLine($"OK: {result.Message} [{string.Join(", ", result.Outputs.Select(o => $"\"{Path.GetFileName(o)}\""))}]");
        return 0;
    }

    static int List(string[] args)
    {
        var files = Files(args);
        foreach (var mode in Enum.GetValues<OrbitMode>())
            Console.WriteLine(PrefNames.Title(mode) + ": " + string.Join(" | ", ActionCatalog.Actions(mode, files).Select(a => a.Title)));
        return 0;
    }

    /// <summary>
    /// The invariant culture makes "1.5" parse the same in every locale. Anything unparsable gives
    /// the fallback.
    /// </summary>
    static double Num(string s, double fallback) =>
        double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : fallback;

    static int Engine(string[] args)
    {
        var op = args[1];
        // args[2] is the subject file. The files list holds args[2] onward for join, so args[3]
        // serves both as the extra parameter and as join's second file.
        var file = Path.GetFullPath(args[2]);
        var extra = args.Length > 3 ? args[3] : "";
        var files = Files(args[2..]);

        List<string> outputs;
        switch (op)
        {
            // The default target is half the size. For compressMB the argument counts decimal
            // megabytes, so "2.5" becomes 2,500,000 bytes.
            case "compress%": outputs = [Compressor.Compress(file, new CompressTarget.Percent(Num(extra, .5))).GetAwaiter().GetResult()]; break;
            case "compressMB": outputs = [Compressor.Compress(file, new CompressTarget.Bytes((long)(Num(extra, 1) * 1_000_000))).GetAwaiter().GetResult()]; break;
            case "speed": outputs = [MediaTools.ChangeSpeed(file, Num(extra, 2)).GetAwaiter().GetResult()]; break;
            // The fixed rectangles and ranges give each engine set parameters to run with.
            case "vcrop": outputs = [MediaTools.Crop(file, new PixelRect(100, 50, 320, 200)).GetAwaiter().GetResult()]; break;
            case "split": outputs = MediaTools.Split(file, Num(extra, 2)).GetAwaiter().GetResult(); break;
            case "frame": outputs = [MediaTools.Snapshot(file, Num(extra, 1)).GetAwaiter().GetResult()]; break;
            // The trim runs from 0.5 seconds to the given end, which defaults to 1.5 seconds.
            case "trim": outputs = [MediaTools.Trim(file, new TimeRange(.5, Num(extra, 1.5))).GetAwaiter().GetResult()]; break;
            case "join": outputs = [MediaTools.Join(files).GetAwaiter().GetResult()]; break;
            case "bleep": outputs = [AudioTools.Bleep(file, new TimeRange(.2, .8))]; break;
            case "crop": outputs = [ImageTools.Crop(file, new PixelRect(10, 10, 100, 80))]; break;
            case "adjust": outputs = [ImageTools.Adjust(file, new PhotoAdjustments {
                Exposure = .5, Contrast = 1.2, Saturation = 1.4, Warmth = .5, Vignette = 1,
            })]; break;
            case "annotate": outputs = [ImageTools.ApplyAnnotations(file, new Annotations(null, new[]
            {
                new RedactRegion(.1, .1, .3, .2, RedactStyle.Blackout),
                new RedactRegion(.5, .5, .3, .3, RedactStyle.Pixelate),
                new RedactRegion(.1, .6, .3, .3, RedactStyle.Blur),
            }))]; break;
            case "bgcolor": outputs = [ImageTools.ReplaceBackground(file, new BackgroundFill.Color(0x3380FFu))]; break;
            case "bgblur": outputs = [ImageTools.ReplaceBackground(file, new BackgroundFill.Blur())]; break;
            case "organize": outputs = [OrganizeReversed(file)]; break;
            default: throw new OrbitException("unknown engine");
        }

        // Each output is printed as its name and size in bytes.
        Console.WriteLine("OK: " + string.Join(", ", outputs.Select(o => $"{Path.GetFileName(o)} {Output.Size(o)}B")));
        return 0;
    }

    static string OrganizeReversed(string file)
    {
        var count = PdfTools.PageCount(file);
        // The pages are reversed, the first page kept is rotated, and the last entry is dropped.
        // For example, four pages give the order 3, 2, 1 with page 3 turned 90°, and page 0 is
        // removed. A single page is kept, rotated.
        var pages = Enumerable.Range(0, count).Reverse().Select(i => new PageEdit(i)).ToList();
        pages[0] = pages[0] with { Rotation = 90 };
        if (pages.Count > 1) pages.RemoveAt(pages.Count - 1);
        return PdfTools.Organize(file, pages);
    }

    static int Meta(string[] args)
    {
        var file = Path.GetFullPath(args[1]);
        var fields = MetadataTools.Read(file).GetAwaiter().GetResult();
        // Each argument after the file is id=value, split at the first '=' only. A missing '='
        // sets an empty value, and an unknown id is ignored.
        foreach (var assignment in args.Skip(2))
        {
            var kv = assignment.Split('=', 2);
            if (fields.FirstOrDefault(f => f.Id == kv[0]) is { } field) field.Value = kv.Length > 1 ? kv[1] : "";
        }

        // A file is written only when assignments were given. The result is then read back, so the
        // printout shows what was actually stored, with * marking editable fields.
        var updated = args.Length > 2 ? MetadataTools.Write(file, fields).GetAwaiter().GetResult() : file;
        foreach (var field in MetadataTools.Read(updated).GetAwaiter().GetResult())
            Console.WriteLine($"{(field.Editable ? "*" : " ")} {field.Label}: {field.Value}");
        Console.WriteLine("-> " + Path.GetFileName(updated));
        return 0;
    }

    static int Check()
    {
        Console.WriteLine("ffmpeg:      " + (FFmpeg.Path ?? "missing"));
        Console.WriteLine("tesseract:   " + (Ocr.Path ?? "missing"));
        Console.WriteLine("libreoffice: " + (LibreOffice.Path ?? "missing"));
        // The full U2Net model is reported if present, otherwise the U2NetP one.
        Console.WriteLine("u2net:       " + (Models.Find(Models.U2Net) ?? Models.Find(Models.U2NetP) ?? "not downloaded"));
        Console.WriteLine("faces:       " + (Models.Find(Models.Faces) ?? "not downloaded"));
        Console.WriteLine("image formats: " + string.Join(" ", ImageFormats.All.Select(f => f.Label)));
        return 0;
    }
}
