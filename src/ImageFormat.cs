namespace GarroRex;

/// <summary>An image output format — an ImageMagick target plus how its library names it.</summary>
public sealed record ImageFormat(string Ext, string Label, ImageMagick.MagickFormat Magick, bool Lossless);

/// <summary>The image formats Orbit writes.</summary>
public static class ImageFormats
{
    /// <summary>
    /// Each record pairs the extension written to disk with the menu label, the ImageMagick writer
    /// and whether the output keeps every pixel exactly.
    /// </summary>
    public static readonly ImageFormat Png = new("png", "PNG", ImageMagick.MagickFormat.Png, true);
    public static readonly ImageFormat Jpg = new("jpg", "JPG", ImageMagick.MagickFormat.Jpeg, false);
    public static readonly ImageFormat Webp = new("webp", "WEBP", ImageMagick.MagickFormat.WebP, false);
    public static readonly ImageFormat Heic = new("heic", "HEIC", ImageMagick.MagickFormat.Heic, false);
    public static readonly ImageFormat Avif = new("avif", "AVIF", ImageMagick.MagickFormat.Avif, false);
    public static readonly ImageFormat Tiff = new("tiff", "TIFF", ImageMagick.MagickFormat.Tiff, true);
    public static readonly ImageFormat Bmp = new("bmp", "BMP", ImageMagick.MagickFormat.Bmp, true);
    public static readonly ImageFormat Gif = new("gif", "GIF", ImageMagick.MagickFormat.Gif, true);
    public static readonly ImageFormat Pdf = new("pdf", "PDF", ImageMagick.MagickFormat.Pdf, false);

    /// <summary>Every container, in the order the menus offer them.</summary>
    public static readonly List<ImageFormat> All = new ImageFormat[] { Png, Jpg, Webp, Heic, Avif, Tiff, Bmp, Gif, Pdf }
        .Where(f => f == Pdf || (ImageMagick.MagickFormatInfo.Create(f.Magick)?.SupportsWriting ?? false))
        .ToList();

    /// <summary>The format a filename already names, if Orbit writes it.</summary>
    public static ImageFormat? FromExt(string ext) => ext.ToLowerInvariant() switch
    {
        "jpg" or "jpeg" => Jpg,
        "tif" or "tiff" => Tiff,
        "heic" or "heif" => Heic,
        "png" => Png,
        "webp" => Webp,
        "avif" => Avif,
        "bmp" => Bmp,
        "gif" => Gif,
        "pdf" => Pdf,
        _ => null,
    };

    /// <summary>The format a file already is — converting "same as source" keeps it unless Orbit
    /// can't write that, so RAW, PSD and the like all land as PNG rather than failing. A PDF is
    /// never a destination, so one keeps to PNG.</summary>
    public static ImageFormat Same(string path)
    {
        // Extension matching ignores case, so "PHOTO.JPEG" maps to Jpg; an unknown extension gives
        // null and falls through to PNG.
        var f = FromExt(FileKinds.Ext(path));
        // All holds only formats this ImageMagick build can write, so a HEIC source becomes PNG
        // where HEIC writing is absent.
        return f is not null && f != Pdf && All.Contains(f) ? f : Png;
    }
}
