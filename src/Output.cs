using System.Diagnostics;
using System.IO;

namespace GarroRex;

/// <summary>Where results go, and how they get there safely.
///
/// The rule: new files land in the Output location, beside the source when possible;
/// generated files never take the name of a file that's already there; a failed run
/// leaves nothing behind.</summary>
public static class Output
{
    /// <summary>
    /// Resolves the folder for new output from the user's preference; the default places it beside
    /// the source and falls back to Downloads when that folder won't take a new file.
    /// </summary>
    public static string Directory(string source)
    {
        switch (Prefs.Current.OutputLocation)
        {
            case GarroRex.OutputLocation.Downloads:
                return Downloads;
            case GarroRex.OutputLocation.Desktop:
                return System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory);
            default:
                // GetFullPath first so a bare relative name still yields a parent folder instead
                // of an empty string.
                var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(source))!;
                return IsWritable(dir) ? dir : Downloads;
        }
    }

    /// <summary>
    /// Created on every read, so callers can write into it without checking that it exists.
    /// </summary>
    public static string Downloads
    {
        get
        {
            var dir = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads");
            System.IO.Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>Whether the source's own folder accepts new files. Watched folders
    /// (Google Drive) delete unknown files within seconds, so anything saved there
    /// vanishes before the app can show it.</summary>
    static bool IsWritable(string dir)
    {
        try
        {
            // A throwaway probe with a random name, deleted as soon as it closes; any failure to
            // create it, for whatever reason, counts as not writable.
            using var _ = File.Create(System.IO.Path.Combine(dir, $".garrorex-probe-{System.Guid.NewGuid():N}"),
                1, FileOptions.DeleteOnClose);
            return true;
        }
        catch { return false; }
    }

    public static string For(string source, string ext, string? suffix = null)
    {
        var name = System.IO.Path.GetFileNameWithoutExtension(source);
        if (suffix is not null) name += "-" + suffix;
        return In(Directory(source), name, ext);
    }

    /// <summary>Picks a name that isn't taken — never clobbers an existing file or folder.</summary>
    public static string In(string dir, string name, string ext)
    {
        // An empty extension yields a bare name, which is how folder outputs are named.
        string Make(string n) => System.IO.Path.Combine(dir, ext.Length == 0 ? n : n + "." + ext);
        var path = Make(name);
        var n = 2;
        // Folders count as taken too, so a file output never lands on a folder name and the
        // reverse. With "report" and "pdf" the sequence is report.pdf, then "report 2.pdf",
        // "report 3.pdf" and so on.
        while (File.Exists(path) || System.IO.Directory.Exists(path))
        {
            path = Make($"{name} {n}");
            n++;
        }
        return path;
    }

    /// <summary>A hidden temp name in the output's own directory, so the final move is an
    /// atomic rename that no automation ever sees half-done. The extension stays put:
    /// tools infer formats from it (PDFsharp won't save a .tmp as PDF).</summary>
    public static string Staging(string output)
    {
        // Keeps only the last extension, so "a.tar.gz" stages as ".garrorex-xxxxxxxx.gz".
        var ext = System.IO.Path.GetExtension(output);
        return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(output)!,
            ".garrorex-" + System.Guid.NewGuid().ToString("N")[..8] + ext);
    }

    /// <summary>Renames the finished staging path to its final name — re-picked if
    /// something claimed it meanwhile — and returns where it landed.</summary>
    public static string Commit(string staged, string output)
    {
        var final = output;
        var dir = System.IO.Path.GetDirectoryName(output)!;
        var ext = System.IO.Path.GetExtension(output).TrimStart('.');
        // GetExtension sees only ".gz", so a double extension is recognised here; otherwise a
        // re-picked name would come out as "a.tar 2.gz" rather than "a 2.tar.gz".
        if (System.IO.Path.GetFileName(output).EndsWith(".tar.gz", System.StringComparison.OrdinalIgnoreCase)) ext = "tar.gz";
        var name = System.IO.Path.GetFileName(output);
        // Strips the extension plus its dot: "a.tar.gz" with ext "tar.gz" leaves "a".
        var stem = ext.Length == 0 ? name : name[..^(ext.Length + 1)];
        // Gives up after 50 collisions; from then on the IOException reaches the caller, and Save
        // discards the staged copy.
        for (var tries = 0; ; tries++)
        {
            try
            {
                // File.Move doesn't move folders, so staged folders from SaveFolder take
                // Directory.Move instead.
                if (System.IO.Directory.Exists(staged)) System.IO.Directory.Move(staged, final);
                else File.Move(staged, final, overwrite: false);
                // Staging files are hidden; the committed output stays visible.
                if (OperatingSystem.IsWindows())
                {
                    var attrs = File.GetAttributes(final);
                    File.SetAttributes(final, attrs & ~FileAttributes.Hidden);
                }
                return final;
            }
            catch (IOException) when ((File.Exists(final) || System.IO.Directory.Exists(final)) && tries < 50)
            {
                // The filter only retries when the target now exists; any other IOException goes
                // straight to the caller.
                final = In(dir, stem, ext); // someone claimed the name since staging; pick again
            }
        }
    }

    /// <summary>Builds the output in a staging path and renames it into place on success;
    /// removes the staging path on any failure so nothing half-done is left.</summary>
    public static string Save(string output, System.Action<string> write)
    {
        var staged = Staging(output);
        try
        {
            write(staged);
            // A writer that returns without error yet produces nothing is treated as a failure
            // rather than committed as an empty result.
            if (!File.Exists(staged) && !System.IO.Directory.Exists(staged)) throw new OrbitException("Nothing was written");
            HideOnWindows(staged);
            return Commit(staged, output);
        }
        catch
        {
            // Catches everything, cancellations included, so the staging path never outlives a
            // failed run; the original exception is rethrown unchanged.
            Discard(staged);
            throw;
        }
    }

    /// <summary>Save for builds that run asynchronously — same staging discipline.</summary>
    public static async System.Threading.Tasks.Task<string> SaveAsync(string output, System.Func<string, System.Threading.Tasks.Task> write)
    {
        var staged = Staging(output);
        try
        {
            await write(staged);
            if (!File.Exists(staged) && !System.IO.Directory.Exists(staged)) throw new OrbitException("Nothing was written");
            HideOnWindows(staged);
            return Commit(staged, output);
        }
        catch
        {
            Discard(staged);
            throw;
        }
    }

    /// <summary>Builds a folder output atomically: fills a staging folder, renames it into
    /// place on success, deletes it on failure.</summary>
    public static string SaveFolder(string source, string suffix, System.Action<string> fill)
    {
        // Folder outputs are named "<source stem> <suffix>"; the final name is reserved up front
        // only by probing, so Commit may still have to pick another.
        var name = System.IO.Path.GetFileNameWithoutExtension(source) + " " + suffix;
        var final = In(Directory(source), name, "");
        var staged = Staging(final);
        // The folder is created before fill runs, so fill only adds content to it.
        System.IO.Directory.CreateDirectory(staged);
        try
        {
            fill(staged);
            return Commit(staged, final);
        }
        catch
        {
            Discard(staged);
            throw;
        }
    }

    /// <summary>
    /// Best effort and never throws, so it is safe inside the catch blocks that rethrow the real
    /// failure.
    /// </summary>
    public static void Discard(string path)
    {
        try
        {
            if (System.IO.Directory.Exists(path)) System.IO.Directory.Delete(path, recursive: true);
            else if (File.Exists(path)) File.Delete(path);
        }
        catch { /* already gone is fine */ }
    }

    /// <summary>Hides a staging file so users don't see output that isn't committed yet.</summary>
    static void HideOnWindows(string path)
    {
        // Only plain files are hidden; staged folders stay visible until they are committed.
        if (!OperatingSystem.IsWindows() || !File.Exists(path)) return;
        try { File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden); }
        catch { }
    }

    /// <summary>
    /// A new uniquely named folder under the system temp path; removing it is left to the caller.
    /// </summary>
    public static string TemporaryDirectory()
    {
        var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"garrorex-{System.Guid.NewGuid():N}");
        System.IO.Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// A missing file, or a folder, reports 0 rather than throwing.
    /// </summary>
    public static long Size(string path) => File.Exists(path) ? new FileInfo(path).Length : 0L;
}

/// <summary>Drives the bundled command-line tools.</summary>
public static class Shell
{
    public static string Run(string executable, IEnumerable<string> arguments,
                             string? directory = null, TimeSpan? timeout = null, System.Action<string>? lines = null)
    {
        var result = Capture(executable, arguments, directory, timeout, lines);
        if (result.ExitCode != 0)
        {
            // Uses the last non-empty stderr line as the error message, usually where tools print
            // their final error; with empty stderr the message falls back to "exit N".
            var last = result.StdErr.Split('\n', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries).LastOrDefault()
                       ?? $"exit {result.ExitCode}";
            throw new OrbitException(Path.GetFileNameWithoutExtension(executable) + ": " + last);
        }
        return result.StdOut;
    }

    public sealed record Result(int ExitCode, string StdOut, string StdErr);

    /// <summary>Runs a tool to its end; <paramref name="lines"/>, when given, hears each line of its
    /// output as it comes.</summary>
    public static Result Capture(string executable, IEnumerable<string> arguments,
                                 string? directory = null, TimeSpan? timeout = null, System.Action<string>? lines = null)
    {
        var info = new ProcessStartInfo(executable)
        {
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
            UseShellExecute = false, CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8, StandardErrorEncoding = System.Text.Encoding.UTF8
        };
        foreach (var arg in arguments) info.ArgumentList.Add(arg);
        if (directory is not null) info.WorkingDirectory = directory;

        using var process = Process.Start(info) ?? throw new OrbitException("Couldn't start " + executable);
        process.StandardInput.Close(); // tools must never wait on a console that isn't attached
        // Both streams are drained at once, before waiting; reading them one after the other can
        // deadlock once the unread pipe's buffer fills.
        var std = lines is null ? process.StandardOutput.ReadToEndAsync() : System.Threading.Tasks.Task.Run(() =>
        {
            var all = new System.Text.StringBuilder();
            while (process.StandardOutput.ReadLine() is { } line) { lines(line); all.AppendLine(line); }
            return all.ToString();
        });
        var err = process.StandardError.ReadToEndAsync();
        // Defaults to a six-hour limit; on timeout the whole process tree is killed, so child
        // processes don't linger.
        if (!process.WaitForExit(timeout ?? TimeSpan.FromHours(6)))
        {
            try { process.Kill(entireProcessTree: true); } catch { }
            throw new OrbitException(Path.GetFileNameWithoutExtension(executable) + " timed out");
        }
        // The parameterless wait also waits for the redirected streams to reach end of file, so
        // the captured text is complete.
        process.WaitForExit();
        return new Result(process.ExitCode, std.Result, err.Result);
    }

    /// <summary>Locates a bundled tool: next to the app, then on the PATH.</summary>
    public static string? Find(string name, params string[] extra)
    {
        // On Windows ".exe" is appended unless the name already ends with it (case-sensitive
        // check).
        var exe = OperatingSystem.IsWindows() && !name.EndsWith(".exe") ? name + ".exe" : name;
        var roots = new List<string> { Path.Combine(System.AppContext.BaseDirectory, exe) };
        roots.Add(Path.Combine(System.AppContext.BaseDirectory, "tools", exe));
        roots.AddRange(extra);
        foreach (var dir in (System.Environment.GetEnvironmentVariable("PATH") ?? "")
                            .Split(Path.PathSeparator, System.StringSplitOptions.RemoveEmptyEntries))
            roots.Add(Path.Combine(dir, exe));
        // Order sets precedence: the app folder, then its tools subfolder, then the extra paths,
        // then PATH in its own order.
        return roots.FirstOrDefault(File.Exists);
    }
}
