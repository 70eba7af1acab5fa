using System.Text.RegularExpressions;

namespace GarroRex;

/// <summary>
/// A refusal that carries the words the user is shown, never a stack trace.
/// </summary>
public sealed class OrbitException : Exception
{
	public OrbitException(string message) : base(message) { }
}

public static class FileKinds
{
	public static readonly HashSet<string> ImageExts = new() {
		"jpg", "jpeg", "png", "webp", "heic", "heif", "tif", "tiff", "avif", "bmp", "gif", "svg" };

	public static readonly HashSet<string> VideoExts = new() {
		"mp4", "mov", "m4v", "mkv", "webm", "avi", "wmv", "flv", "mpg", "mpeg", "3gp", "ts", "mts" };

	public static readonly HashSet<string> AudioExts = new() {
		"mp3", "m4a", "wav", "flac", "ogg", "oga", "opus", "aiff", "aif", "wma", "aac", "caf" };

	public static readonly HashSet<string> DocumentExts = new() {
		"rtf", "docx", "doc", "odt", "txt", "md", "markdown", "html", "htm", "pages" };

	public static readonly HashSet<string> SlideExts = new() {
		"pptx", "ppt", "key", "odp" };

	public static readonly HashSet<string> SheetExts = new() {
		"xlsx", "xls", "ods", "csv", "tsv", "numbers" };

	public static readonly HashSet<string> SubtitleExts = new() {
		"srt", "vtt" };

	public static readonly HashSet<string> ArchiveExts = new() {
		"zip", "tar", "gz", "tgz", "rar", "7z", "bz2", "xz" };

	/// <summary>
	/// A path with no extension gives an empty string, which matches no set and so counts as Other.
	/// </summary>
	public static string Ext(string path) => Path.GetExtension(path).TrimStart('.').ToLowerInvariant();

	/// <summary>
	/// Decides what a path counts as. Folders count as Other.
	/// </summary>
	public static FileKind Of(string path)
	{
		// Checked first so a folder named like "photos.jpg" is not treated as an image.
		if (Directory.Exists(path)) return FileKind.Other;
		var ext = Ext(path);

		return ext switch
		{
			"pdf" => FileKind.Pdf,
			"epub" => FileKind.Epub,
			_ when ImageExts.Contains(ext) => FileKind.Image,
			_ when VideoExts.Contains(ext) => FileKind.Video,
			_ when AudioExts.Contains(ext) => FileKind.Audio,
			_ when DocumentExts.Contains(ext) => FileKind.Document,
			_ when SlideExts.Contains(ext) => FileKind.Slides,
			_ when SheetExts.Contains(ext) => FileKind.Spreadsheet,
			_ when SubtitleExts.Contains(ext) => FileKind.Subtitle,
			_ when ArchiveExts.Contains(ext) => FileKind.Archive,
			_ => FileKind.Other
		};
	}

	/// <summary>
	/// One shared kind for many files, or Other as soon as they disagree.
	/// </summary>
	public static FileKind Of(IReadOnlyList<string> paths)
	{
		var kinds = paths.Select(Of).Distinct().ToList();
		// An empty list also gives Other, since it has no kinds at all.
		return kinds.Count == 1 ? kinds[0] : FileKind.Other;
	}

	/// <summary>
	/// "frame2" comes before "frame10" — a screenshot batch or numbered export would otherwise order itself 1, 10, 11, 2.
	/// </summary>
	public static List<string> NaturalSort(IEnumerable<string> paths) =>
		paths.OrderBy(p => Regex.Replace(Path.GetFileName(p).ToLowerInvariant(), @"\d+",
			m => m.Value.PadLeft(12, '0')), StringComparer.Ordinal).ToList();
}
