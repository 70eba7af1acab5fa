namespace GarroRex;

public abstract record BackgroundFill
{
    /// <summary>
    /// Fills are a closed set of nested records, so a switch over them can match each case by type.
    /// </summary>
    public sealed record Transparent : BackgroundFill;
    public sealed record Color(uint Rgb) : BackgroundFill;
    public sealed record Gradient(uint Top, uint Bottom) : BackgroundFill;
    public sealed record Blur : BackgroundFill;
    public sealed record Image(string Path) : BackgroundFill;
}

/// How hard to compress: every action speaks the same language.
public abstract record CompressTarget
{
    /// <summary>
    /// Fraction is the share of the original size to keep; 0.25 on a 4,000-byte file gives 1,000
    /// bytes.
    /// </summary>
    public sealed record Percent(double Fraction) : CompressTarget;
    public sealed record Bytes(long Count) : CompressTarget;

    /// Bytes a size must reach; the original size if the target doesn't say.
    public long BytesFrom(long original) => this switch
    {
        Percent { Fraction: var r } => (long)(original * r),
        Bytes { Count: var n } => n,
        _ => original,
    };

    /// <summary>
    /// Shows the saving, not the share kept: Fraction 0.25 reads "75% smaller".
    /// </summary>
    public string Label => this switch
    {
        Percent { Fraction: var r } => $"{(int)System.Math.Round((1 - r) * 100)}% smaller",
        Bytes { Count: var n } => "under " + n.FileSize(),
        _ => "",
    };
}

public sealed record PhotoAdjustments
{
    public double Exposure { get; init; }
    public double Brightness { get; init; }
    /// <summary>
    /// Contrast and Saturation start at 1.0 and the rest at zero, so a fresh record reads as an
    /// unchanged photo.
    /// </summary>
    public double Contrast { get; init; } = 1.0;
    public double Saturation { get; init; } = 1.0;
    public double Vibrance { get; init; }
    public double Warmth { get; init; }
    public double Sharpness { get; init; }
    public double Vignette { get; init; }
}

/// A rectangle in whole pixels.
public sealed record PixelRect(int X, int Y, int Width, int Height);

/// A stretch of a clip, in seconds.
public sealed record TimeRange(double Start, double End);

/// An area to redact, in fractions of the picture.
public sealed record RedactRegion(double X, double Y, double Width, double Height, RedactStyle Style);

/// The annotate editor's answer: a drawn overlay (a PNG path) and the areas to redact.
public sealed record Annotations(string? OverlayPng, IReadOnlyList<RedactRegion> Regions);

/// One page kept by the organize editor: its index in the source and its added turn in degrees.
public sealed record PageEdit(int Index, int Rotation = 0);
