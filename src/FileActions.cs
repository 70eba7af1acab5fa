/*
 * Each action takes the selected paths and passes the work to the current host or the file system.
 * It returns an ActionResult whose short status text counts the items when several paths are
 * given.
 */
namespace GarroRex;

/// <summary>Baseline file actions.</summary>
public static class FileActions
{
    private static IHost H => Host.Current;

    public static ActionResult Float(IReadOnlyList<string> paths)
    {
        // Only the first six paths are floated, and the message reports that capped number, so ten
        // paths give "Floating 6".
        var many = paths.Take(6).ToList();
        H.Float(many);
        return new ActionResult(paths.Count == 1 ? "Floating" : $"Floating {Math.Min(paths.Count, 6)}");
    }

    public static ActionResult CopyFiles(IReadOnlyList<string> paths)
    {
        H.CopyFiles(paths);
        return new ActionResult(paths.Count == 1 ? $"Copied {Path.GetFileName(paths[0])}" : $"Copied {paths.Count} items");
    }

    public static async Task<ActionResult> Move(IReadOnlyList<string> paths)
    {
        var prompt = paths.Count == 1 ? $"Move “{Path.GetFileName(paths[0])}” to…" : $"Move {paths.Count} items to…";
        // At least one path is needed, because the picker starts in the first path's folder. A
        // null answer means the picker was dismissed, and it is reported as a cancellation.
        var destination = await H.PickFolder(prompt, Path.GetDirectoryName(paths[0]));
        if (destination is null) throw new OperationCanceledException();
        foreach (var p in paths)
        {
            // Trimming a trailing separator makes "/a/b/" yield "b". Folders get no extension,
            // while "photo.tar.gz" gives ext "gz" and stem "photo.tar".
            var name = Path.GetFileName(p.TrimEnd(Path.DirectorySeparatorChar));
            var ext = Directory.Exists(p) ? "" : Path.GetExtension(name).TrimStart('.');
            var target = Output.In(destination, ext.Length > 0 ? name[..^(ext.Length + 1)] : name, ext);
            if (Directory.Exists(p)) Directory.Move(p, target);
            else File.Move(p, target);
        }
        return new ActionResult($"Moved to {Path.GetFileName(destination.TrimEnd(Path.DirectorySeparatorChar))}");
    }

    public static ActionResult CopyPaths(IReadOnlyList<string> paths)
    {
        H.CopyText(string.Join(Environment.NewLine, paths));
        return new ActionResult(paths.Count == 1 ? "Path copied" : $"{paths.Count} paths copied");
    }

    public static ActionResult OpenTerminal(IReadOnlyList<string> paths)
    {
        var target = paths[0];
        // A file path is replaced by the folder that contains it.
        var folder = Directory.Exists(target) ? target : Path.GetDirectoryName(target)!;
        H.OpenTerminal(folder);
        return new ActionResult($"Opened {Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar))}");
    }

    public static ActionResult Reveal(IReadOnlyList<string> paths)
    {
        H.Reveal(paths);
        return new ActionResult($"Shown in {H.FileManagerName}");
    }
}
