using ImageMagick;

namespace GarroRex;

/// <summary>Text recognition through Tesseract.</summary>
public static class Ocr
{
    public static string? Path => Shell.Find("tesseract", "C:\\Program Files\\Tesseract-OCR\\tesseract.exe",
        "/usr/bin/tesseract", "/usr/local/bin/tesseract", "/opt/homebrew/bin/tesseract");

    public static bool IsAvailable => Path != null;
    public static string Recognize(MagickImage image) => throw new NotImplementedException();
    public static List<PixelRect> SensitiveBoxes(MagickImage image) => throw new NotImplementedException();
}

/// <summary>Finds personal information in text.</summary>
public static class SensitiveText
{
    public static List<(int Start, int Length)> Ranges(string text) => throw new NotImplementedException();
}
