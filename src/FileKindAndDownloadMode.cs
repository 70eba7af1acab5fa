namespace GarroRex;

/// <summary>
/// What the file manager asks its Actions to work with.
/// </summary>
public enum DownloadMode { Video, Audio, Photo, Original }

/// <summary>
/// The kind of a file.
/// </summary>
public enum FileKind { Image, Video, Audio, Pdf, Document, Slides, Spreadsheet, Subtitle, Archive, Epub, Other }
