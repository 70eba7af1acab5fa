namespace GarroRex;

/// <summary>
/// What a download keeps: the video, its sound, a picture, or the file as the server sends it.
/// </summary>
public enum DownloadMode { Video, Audio, Photo, Original }

/// <summary>
/// The kind of a file.
/// </summary>
public enum FileKind { Image, Video, Audio, Pdf, Document, Slides, Spreadsheet, Subtitle, Archive, Epub, Other }
