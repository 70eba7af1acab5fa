using System.Formats.Tar;
using System.IO.Compression;

namespace GarroRex;

/// <summary>
/// Makes and opens archives. ZIP, tar and gzip are read and written
/// in-process; bsdtar or 7-Zip covers the other formats when present.
/// </summary>
public static class ArchiveTools
{
    // A double extension comes off whole, so a.tar.gz → a.
    static string BaseName(string path)
    {
        // A single extension comes off through GetFileNameWithoutExtension, so a.tgz → a.
        string name = Path.GetFileName(path);
        foreach (var ext in new[] { ".tar.gz", ".tar.bz2", ".tar.xz" })
            if (name.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                return name[..^ext.Length];
        return Path.GetFileNameWithoutExtension(name);
    }

    /// <summary>A lone .gz holds one file; .tar.gz and .tgz hold a folder.</summary>
    static bool IsLoneGzip(string path) => FileKinds.Ext(path) == "gz" &&
                                           !Path.GetFileNameWithoutExtension(path).EndsWith(".tar", StringComparison.OrdinalIgnoreCase);

    /// <summary>Unpacks the archive beside itself, as a folder named after it.</summary>
    public static string Extract(string path)
    {
        // Unpacking goes into a staging folder that is committed only once it finishes. Any
        // failure discards it and rethrows the original exception.
        string destination = Output.In(Output.Directory(path), BaseName(path), ""), staging = Output.Staging(destination);
        Directory.CreateDirectory(staging);
        try
        {
            ExtractInto(path, staging);
            return Output.Commit(staging, destination);
        }
        catch { Output.Discard(staging); throw; }
    }

    /// <summary>Unpacks the archive into a folder that already exists.</summary>
    static void ExtractInto(string path, string destination)
    {
        // The reader is chosen by extension, not by the file's content.
        string ext = FileKinds.Ext(path);
        try
        {
            switch (ext)
            {
                case "zip":
                    System.IO.Compression.ZipFile.ExtractToDirectory(path, destination);
                    break;
                case "tar":
                    TarFile.ExtractToDirectory(path, destination, overwriteFiles: false);
                    break;
                // This guarded label takes .tar.gz, so the plain "gz" label below only sees lone
                // gzip files.
                case "gz" when !IsLoneGzip(path):
                case "tgz":
                    using (var tar = new GZipStream(File.OpenRead(path), CompressionMode.Decompress))
                        TarFile.ExtractToDirectory(tar, destination, overwriteFiles: false);
                    break;
                case "gz":
                    using (var source = new GZipStream(File.OpenRead(path), CompressionMode.Decompress))
                    using (var target = File.Create(Path.Combine(destination, Path.GetFileNameWithoutExtension(path))))
                        source.CopyTo(target);
                    break;
                default:
                    External(path, destination);
                    break;
            }
        }
        // The read errors live inside the streams, not around the call, so a damaged
        // archive would otherwise surface as a raw .NET exception.
        catch (Exception ex) when (ex is InvalidDataException or FormatException)
        {
            throw new OrbitException(Path.GetFileName(path) + " is damaged or not a " + ext.ToUpperInvariant() + " archive");
        }
    }

    /// <summary>Formats .NET can't read, through whichever tool this machine has.</summary>
    static void External(string path, string destination)
    {
        string? tar = OperatingSystem.IsWindows()
            ? Shell.Find("tar", Path.Combine(Environment.SystemDirectory, "tar.exe")) // bsdtar; GNU tar takes C: as a remote host
            : Shell.Find("bsdtar", "/usr/bin/bsdtar");
        if (tar != null) { Shell.Run(tar, ["-xf", path, "-C", destination]); return; }
        // This is the second choice after bsdtar. 7z wants the output folder glued to "-o", and
        // "-y" answers every prompt with yes.
        string? seven = Shell.Find("7z", @"C:\Program Files\7-Zip\7z.exe", "/usr/bin/7z", "/usr/bin/7za", "/usr/bin/7zz");
        if (seven != null) { Shell.Run(seven, ["x", "-y", "-o" + destination, path]); return; }

        string ext = FileKinds.Ext(path);
        // Last resort outside Windows: the system tar, for .bz2 and .xz only.
        if (ext is "bz2" or "xz" && !OperatingSystem.IsWindows())
        {
            string? plain = Shell.Find("tar", "/usr/bin/tar", "/bin/tar");
            if (plain != null)
            {
                Shell.Run(plain, ["-xf", path, "-C", destination]);
                return;
            }
        }
        throw new OrbitException("." + ext + " archives need 7-Zip or bsdtar (libarchive-tools)");
    }

    /// <summary>Archives the items as one .zip, .tar or .tar.gz.</summary>
    public static string Create(IReadOnlyList<string> paths, string format)
    {
        if (paths.Count == 0) throw new OrbitException("Nothing to archive");
        // The trailing separator is trimmed, or the archive would be staged inside the folder it
        // packs and GetFileName would return "".
        string first = paths[0].TrimEnd(Path.DirectorySeparatorChar);
        string folder = Output.Directory(first);
        // One folder names the archive after itself. One file drops its extension, and several
        // items give "Archive".
        string name = paths.Count == 1
            ? Directory.Exists(first) ? Path.GetFileName(first) : Path.GetFileNameWithoutExtension(first)
            : "Archive";

        switch (format)
        {
            case "zip": return Output.Save(Output.In(folder, name, "zip"), staged => WriteZip(paths, staged));
            case "tar": return Output.Save(Output.In(folder, name, "tar"), staged => WriteTar(paths, staged, false));
        }

        // Gzip compresses a single file on its own; anything else is a .tar.gz.
        if (paths.Count == 1 && File.Exists(first))
            return Output.Save(Output.In(folder, Path.GetFileName(first), "gz"), staged =>
            {
                // The output keeps the file's full name, so report.pdf becomes report.pdf.gz and
                // unpacks back to report.pdf.
                using var source = File.OpenRead(first);
                using var target = new GZipStream(File.Create(staged), CompressionLevel.SmallestSize);
                source.CopyTo(target);
            });
        return Output.Save(Output.In(folder, name, "tar.gz"), staged => WriteTar(paths, staged, true));
    }

    /// <summary>Every file and folder to archive, each with its path inside the archive — the folder included, so opening it unpacks to one with the same name.</summary>
    static IEnumerable<(string Path, string Entry)> Entries(IEnumerable<string> paths)
    {
        foreach (string item in paths)
        {
            // Entries are relative to the item's parent, so /home/u/Pics/a.jpg becomes
            // "Pics/a.jpg". The trailing separator goes first so GetDirectoryName returns the real
            // parent.
            string full = Path.GetFullPath(item).TrimEnd(Path.DirectorySeparatorChar);
            string parent = Path.GetDirectoryName(full)!;
            if (Directory.Exists(full))
            {
                // A trailing "/" marks a folder. With AllDirectories every nested folder gets its
                // own entry, so empty ones are kept.
                yield return (full, Path.GetRelativePath(parent, full).Replace('\\', '/') + "/");
                foreach (string child in Directory.EnumerateFileSystemEntries(full, "*", SearchOption.AllDirectories))
                    yield return (child, Path.GetRelativePath(parent, child).Replace('\\', '/') + (Directory.Exists(child) ? "/" : ""));
            }
            else yield return (full, Path.GetFileName(full));
        }
    }

    static void WriteZip(IEnumerable<string> paths, string output)
    {
        using var zip = ZipFile.Open(output, ZipArchiveMode.Create);
        foreach ((string path, string entry) in Entries(paths))
        {
            // Folder entries carry no data.
            if (entry.EndsWith('/')) zip.CreateEntry(entry);
            else System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(zip, path, entry, CompressionLevel.Optimal);
        }
    }

    // Directory entries are written without their trailing slash.
    static void WriteTar(IEnumerable<string> paths, string output, bool gzip)
    {
        using var file = File.Create(output);
        using Stream stream = gzip ? new GZipStream(file, CompressionLevel.SmallestSize) : file;
        // Declared last, so disposed first: the tar end marker is written before the gzip stream
        // closes.
        using var tar = new TarWriter(stream, TarEntryFormat.Pax, leaveOpen: false);
        foreach ((string path, string entry) in Entries(paths))
            tar.WriteEntry(path, entry.TrimEnd('/'));
    }

    /// <summary>Extracts the archive and packs its contents again as .zip, .tar or .tar.gz beside it — so .tgz/.gz/.bz2/.xz/.7z/.rar turn into zip or tar.</summary>
    public static string Repack(string path, string format)
    {
        // The temporary folder is removed in finally, on success and on failure.
        string work = Output.TemporaryDirectory();
        try
        {
            ExtractInto(path, work);
            // macOS zip tools add a __MACOSX folder of resource data, and it is left out of the
            // new archive.
            var items = Directory.EnumerateFileSystemEntries(work).Where(p => Path.GetFileName(p) != "__MACOSX").ToList();
            if (items.Count == 0) throw new OrbitException("This archive is empty");

            // The result sits beside the original under its base name, so music.rar → music.zip.
            // Any format other than zip or tar means .tar.gz.
            string folder = Output.Directory(path), name = BaseName(path);
            return format switch
            {
                "zip" => Output.Save(Output.In(folder, name, "zip"), s => WriteZip(items, s)),
                "tar" => Output.Save(Output.In(folder, name, "tar"), s => WriteTar(items, s, false)),
                _ => Output.Save(Output.In(folder, name, "tar.gz"), s => WriteTar(items, s, true))
            };
        }
        finally { Output.Discard(work); }
    }
}
