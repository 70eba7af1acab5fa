namespace GarroRex;

/// <summary>A pure screen rectangle in display coordinates (points, top-left origin) —
/// the OS shell layers convert to their providers' coordinate spaces at the edges.</summary>
public readonly record struct ScreenRect(double X, double Y, double Width, double Height)
{
    /// <summary>
    /// Right and Bottom are exclusive edges, matching Contains.
    /// </summary>
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public double CenterX => X + Width / 2;
    public double CenterY => Y + Height / 2;

    /// <summary>Inset each side by dx/dy — the gap rule that makes tiles meet with exactly
    /// one gap between them.</summary>
    public ScreenRect Inset(double dx, double dy) => new(X + dx, Y + dy, Width - 2 * dx, Height - 2 * dy);

    /// <summary>The overlap of two rectangles; empty (all zero) when they don't intersect.</summary>
    public ScreenRect Intersect(ScreenRect o)
    {
        var x = System.Math.Max(X, o.X);
        var y = System.Math.Max(Y, o.Y);
        var right = System.Math.Min(Right, o.Right);
        var bottom = System.Math.Min(Bottom, o.Bottom);
        // Touching or separated rectangles give default, so Area is 0.
        return right <= x || bottom <= y ? default : new ScreenRect(x, y, right - x, bottom - y);
    }

    public double Area => Width * Height;

    public bool Contains(double px, double py) => px >= X && px < Right && py >= Y && py < Bottom;

    /// <summary>Whole display points — fractional frames blur the neighbour gap.
    /// Banker's rounding.</summary>
    public ScreenRect Integral() => new(System.Math.Round(X), System.Math.Round(Y), System.Math.Round(Width), System.Math.Round(Height));
}
