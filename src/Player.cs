namespace GarroRex;

/// <summary>
/// Which hotkey is used, if any.
/// </summary>
public enum HotkeyChoice { CtrlAltSpace, CtrlShiftSpace, SuperSpace, Off }

/// <summary>
/// A modifier key.
/// </summary>
public enum ModeKey { Shift, Ctrl, Alt, Super }

/// <summary>
/// What the player opens on.
/// </summary>
public enum PlayerMode { Split, Snapshot }

/// <summary>
/// What repeating the same command does.
/// </summary>
public enum RepeatBehavior { CycleSizes, NextDisplay, Nothing }

/// <summary>
/// How the editor redacts: a solid black fill, a blur, or pixelation.
/// </summary>
public enum RedactStyle { Blackout, Blur, Pixelate }

/// <summary>
/// The Orbit's modes.
/// </summary>
public enum OrbitMode { Convert, Tools, Actions }

/// <summary>
/// The formats a spreadsheet or a slide deck converts to.
/// </summary>
public enum SheetFormat { Xlsx, Ods, Csv, Tsv, Pdf }
/// <summary>
/// Pdf is 0 here but 4 in SheetFormat, so casting one enum to the other picks the wrong format.
/// </summary>
public enum SlideFormat { Pdf, Png, Jpg }
