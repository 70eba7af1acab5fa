using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GarroRex;

/// <summary>
/// One vocabulary for the editors the shells share — the crop (photo and video), the trim, the
/// background, the redact, the mark, the adjust, the compress dialog and the metadata editor —
/// so a GUI only has to show a dialog and read what comes back.
/// </summary>
public interface IEditors
{
    /// <summary>
    /// Takes the whole selection rather than one file, so one answer covers every file.
    /// </summary>
    Task<CompressTarget> CompressTarget(IReadOnlyList<string> files);

    Task<PixelRect> Crop(string image);

    Task<PhotoAdjustments> Adjust(string image);

    /// <summary>
    /// One dialog serves both marking and redacting; redact chooses which.
    /// </summary>
    Task<Annotations> Annotate(string image, bool redact);

    Task<BackgroundFill> Background(string image);

    Task<TimeRange> Trim(string media);

    /// <summary>
    /// The only editor that takes a mode, and it answers with a list of strings rather than one
    /// value.
    /// </summary>
    Task<IReadOnlyList<string>> Player(string video, PlayerMode mode);

    /// <summary>
    /// Returns the same PixelRect as Crop, so photo and video crops share one result shape.
    /// </summary>
    Task<PixelRect> CropVideo(string video);

    Task<double> Speed();

    Task<List<MetaField>> Metadata(string file);

    Task<List<PageEdit>> Organize(string pdf);
}

/// <summary>
/// What a GUI supplies that an editor or action can't own itself: the clipboard, the file manager,
/// folder picking, the editors and progress tracking.
/// </summary>
public interface IHost
{
    /// <summary>
    /// The file manager's name.
    /// </summary>
    string FileManagerName { get; }

    /// <summary>
    /// Copy text to the system clipboard.
    /// </summary>
    void CopyText(string text);

    /// <summary>
    /// Copy file paths to the clipboard.
    /// </summary>
    void CopyFiles(IReadOnlyList<string> paths);

    /// <summary>
    /// Reveal the paths in the file manager.
    /// </summary>
    void Reveal(IReadOnlyList<string> paths);

    /// <summary>
    /// A folder picker; `start` is the folder it opens in.
    /// </summary>
    Task<string> PickFolder(string title, string start);

    /// <summary>
    /// A terminal in this folder.
    /// </summary>
    void OpenTerminal(string folder);

    /// <summary>
    /// Float the paths' contents.
    /// </summary>
    void Float(IReadOnlyList<string> paths);

    /// <summary>
    /// The editors, behind the interface.
    /// </summary>
    IEditors Editors { get; }

    /// <summary>
    /// Track work with progress.
    /// </summary>
    Task<ActionResult> Track(string title, Func<Task<ActionResult>> work);
}
