namespace GarroRex;

/// <summary>
/// What the file manager asks its Actions to work with.
/// </summary>
public enum DownloadMode { Video, Audio, Photo, Original }

/// <summary>
/// Which video height to cap at; Original = no cap.
/// </summary>
public enum VideoSize { Original, P1080, P720, P480 }

/// <summary>
/// The video quality setting.
/// </summary>
public enum VideoQuality { High, Balanced, Small }

/// <summary>
/// The kind of a file.
/// </summary>
public enum FileKind { Image, Video, Audio, Pdf, Document, Slides, Spreadsheet, Subtitle, Archive, Epub, Other }
