namespace GarroRex;

/// <summary>
/// What the player opens on.
/// </summary>
public enum PlayerMode { Split, Snapshot }

/// <summary>
/// How the editor redacts: a solid black fill, a blur, or pixelation.
/// </summary>
public enum RedactStyle { Blackout, Blur, Pixelate }

/// <summary>
/// The formats a spreadsheet or a slide deck converts to.
/// </summary>
public enum SheetFormat { Xlsx, Ods, Csv, Tsv, Pdf }
/// <summary>
/// Pdf is 0 here but 4 in SheetFormat, so casting one enum to the other picks the wrong format.
/// </summary>
public enum SlideFormat { Pdf, Png, Jpg }
