namespace GarroRex;

/// <summary>The window layout catalogue as pure geometry: each layout is a fraction of a
/// screen's visible area, gap insetting applied after. No window-management imports, so
/// every platform computes the same rectangles.</summary>
public static class WindowLayouts
{
    /// <summary>The layouts in catalogue order.</summary>
    public static readonly WindowLayout[] All = System.Enum.GetValues<WindowLayout>();

    /// <summary>Human-readable layout name — shortcuts panel, snap toast, update messages.</summary>
    public static string Name(this WindowLayout layout) =>
        System.Text.RegularExpressions.Regex.Replace(layout.ToString(), "(?<=[a-z])([A-Z])", " $1");

    /// <summary>The CLI spelling: lowercase-kebab (firstThird → first-third).</summary>
    public static string CliName(this WindowLayout layout) =>
        System.Text.RegularExpressions.Regex.Replace(layout.ToString(), "(?<=[a-z])([A-Z])", "-$1").ToLowerInvariant();

    public static WindowLayout? FromCliName(string name)
    {
        // Hyphens and underscores are dropped and case ignored, so "first-third", "first_third"
        // and "FirstThird" all match; no match gives null.
        var plain = name.Replace("-", "").Replace("_", "");
        return All.Cast<WindowLayout?>().FirstOrDefault(l =>
            string.Equals(l.ToString(), plain, System.StringComparison.OrdinalIgnoreCase));
    }

    public static string? DefaultShortcut(this WindowLayout layout) => layout switch
    {
        WindowLayout.LeftHalf => "Ctrl+Alt+Left",
        WindowLayout.RightHalf => "Ctrl+Alt+Right",
        WindowLayout.TopHalf => "Ctrl+Alt+Up",
        WindowLayout.BottomHalf => "Ctrl+Alt+Down",
        WindowLayout.TopLeft => "Ctrl+Alt+U",
        WindowLayout.TopRight => "Ctrl+Alt+I",
        WindowLayout.BottomLeft => "Ctrl+Alt+J",
        WindowLayout.BottomRight => "Ctrl+Alt+K",
        WindowLayout.FirstThird => "Ctrl+Alt+D",
        WindowLayout.CenterThird => "Ctrl+Alt+F",
        WindowLayout.LastThird => "Ctrl+Alt+G",
        WindowLayout.FirstTwoThirds => "Ctrl+Alt+E",
        WindowLayout.LastTwoThirds => OperatingSystem.IsLinux() ? null : "Ctrl+Alt+T", // WM owns Ctrl+Alt+T on GNOME
        WindowLayout.Maximize => "Ctrl+Alt+Enter",
        WindowLayout.MaximizeHeight => "Ctrl+Alt+Shift+Up",
        WindowLayout.Center => "Ctrl+Alt+C",
        WindowLayout.Larger => "Ctrl+Alt+=",
        WindowLayout.Smaller => "Ctrl+Alt+-",
        WindowLayout.Restore => "Ctrl+Alt+Backspace",
        WindowLayout.NextDisplay => "Ctrl+Alt+Super+Right",
        WindowLayout.PreviousDisplay => "Ctrl+Alt+Super+Left",
        _ => null // no default shortcut
    };

    /// <summary>The firing combo for a layout: global override if present (empty = unset),
    /// else the default.</summary>
    public static string? Shortcut(this WindowLayout layout, Prefs prefs) =>
        prefs.WindowShortcutOverrides.TryGetValue(layout.ToString(), out var combo)
            ? (combo.Length == 0 ? null : combo)
            : layout.DefaultShortcut();

    /// <summary>The repeat cycle for a layout (repeated presses walk it) — single layouts
    /// have no cycle.</summary>
    public static WindowLayout[] Cycle(this WindowLayout layout) => layout switch
    {
        WindowLayout.LeftHalf => [WindowLayout.LeftHalf, WindowLayout.FirstTwoThirds, WindowLayout.FirstThird],
        WindowLayout.RightHalf => [WindowLayout.RightHalf, WindowLayout.LastTwoThirds, WindowLayout.LastThird],
        WindowLayout.FirstThird => [WindowLayout.FirstThird, WindowLayout.CenterThird, WindowLayout.LastThird],
        WindowLayout.LastThird => [WindowLayout.LastThird, WindowLayout.CenterThird, WindowLayout.FirstThird],
        WindowLayout.TopHalf => [WindowLayout.TopHalf, WindowLayout.TopLeft, WindowLayout.TopRight],
        WindowLayout.BottomHalf => [WindowLayout.BottomHalf, WindowLayout.BottomLeft, WindowLayout.BottomRight],
        _ => [layout]
    };

    /// <summary>Target rectangle for a layout on an area: the gap insets by gap/2 per side,
    /// then works in whole pixels (fractional frames blur the neighbour gap). Null for
    /// layouts that aren't geometric.</summary>
    public static ScreenRect? Rect(this WindowLayout layout, ScreenRect area, double gap = 0)
    {
        // The area is inset by half the gap, and each tile again by half below. Two
        // neighbouring tiles then sit one full gap apart, and every tile sits one gap from the
        // screen edge.
        var a = area.Inset(gap / 2, gap / 2);
        double w = a.Width, h = a.Height;
        // A square area counts as landscape.
        bool portrait = h > w; // thirds run along the long axis

        ScreenRect Third(double start, double length) => portrait
            ? new ScreenRect(a.X, a.Y + h * start, w, h * length)
            : new ScreenRect(a.X + w * start, a.Y, w * length, h);

        ScreenRect? target = layout switch
        {
            WindowLayout.LeftHalf => new ScreenRect(a.X, a.Y, w / 2, h),
            WindowLayout.RightHalf => new ScreenRect(a.CenterX, a.Y, w / 2, h),
            WindowLayout.TopHalf => new ScreenRect(a.X, a.Y, w, h / 2),
            WindowLayout.BottomHalf => new ScreenRect(a.X, a.CenterY, w, h / 2),
            WindowLayout.CenterHalf => new ScreenRect(a.X + w / 4, a.Y, w / 2, h),
            WindowLayout.TopLeft => new ScreenRect(a.X, a.Y, w / 2, h / 2),
            WindowLayout.TopRight => new ScreenRect(a.CenterX, a.Y, w / 2, h / 2),
            WindowLayout.BottomLeft => new ScreenRect(a.X, a.CenterY, w / 2, h / 2),
            WindowLayout.BottomRight => new ScreenRect(a.CenterX, a.CenterY, w / 2, h / 2),
            WindowLayout.FirstThird => Third(0, 1.0 / 3),
            WindowLayout.CenterThird => Third(1.0 / 3, 1.0 / 3),
            WindowLayout.LastThird => Third(2.0 / 3, 1.0 / 3),
            WindowLayout.FirstTwoThirds => Third(0, 2.0 / 3),
            WindowLayout.LastTwoThirds => Third(1.0 / 3, 2.0 / 3),
            WindowLayout.Maximize => a,
            WindowLayout.AlmostMaximize => a.Inset(w * 0.05, h * 0.05),
            _ => null
        };
        // Rounding is done last, after both insets, so the sizes of the parts always follow the
        // same fractions.
        return target?.Inset(gap / 2, gap / 2).Integral();
    }

    /// <summary>Infers a layout from where a drag released: screen edges/corners snap,
    /// and a bottom-edge drop in the middle third stays on the side of the last
    /// thirds layout (the centre third is the neutral landing). Null when the drop isn't
    /// near an edge.</summary>
    public static WindowLayout? EdgeLayout(ScreenRect screen, double x, double y, WindowLayout? last)
    {
        // Edges are a 4-point band. Right and Bottom are exclusive, hence the extra 1.
        const double t = 4;
        bool left = x <= screen.X + t;
        bool right = x >= screen.Right - t - 1;
        bool top = y <= screen.Y + t;
        bool bottom = y >= screen.Bottom - t - 1;
        double fromTop = y - screen.Y, fromBottom = screen.Bottom - y;
        bool nearSide = x - screen.X < 20 || screen.Right - x < 20;
        // Corners win over edges: within 20 points of a corner along either edge. For example, x =
        // 5 and y = 10 on a screen at the origin gives TopLeft.
        if ((left || right) && fromTop < 20 || (top && nearSide))
            return x < screen.CenterX ? WindowLayout.TopLeft : WindowLayout.TopRight;
        if ((left || right) && fromBottom < 20 || (bottom && nearSide))
            return x < screen.CenterX ? WindowLayout.BottomLeft : WindowLayout.BottomRight;
        // On a side edge, the outer 140 points at the top or bottom pick a half rather than the
        // side half.
        if ((left || right) && fromTop < 140) return WindowLayout.TopHalf;
        if ((left || right) && fromBottom < 140) return WindowLayout.BottomHalf;
        if (left) return WindowLayout.LeftHalf;
        if (right) return WindowLayout.RightHalf;
        if (top) return WindowLayout.Maximize;
        if (bottom)
        {
            // Bottom-edge drops split by thirds of the width; the middle third reuses the side of
            // the previous thirds layout.
            var fraction = (x - screen.X) / screen.Width;
            if (fraction < 1.0 / 3) return WindowLayout.FirstThird;
            if (fraction >= 2.0 / 3) return WindowLayout.LastThird;
            bool first = last is WindowLayout.FirstThird or WindowLayout.FirstTwoThirds;
            bool lastSet = last is WindowLayout.LastThird or WindowLayout.LastTwoThirds;
            return first ? WindowLayout.FirstTwoThirds : (lastSet ? WindowLayout.LastTwoThirds : WindowLayout.CenterThird);
        }
        return null;
    }

    /// <summary>Wheel slices in angle order from 0 (east) counterclockwise — the ring reads
    /// in a circle, not a grid.</summary>
    public static readonly WindowLayout[] WheelSlices = [
        WindowLayout.RightHalf, WindowLayout.TopRight, WindowLayout.Maximize, WindowLayout.TopLeft,
        WindowLayout.LeftHalf, WindowLayout.BottomLeft, WindowLayout.AlmostMaximize, WindowLayout.BottomRight
    ];

    /// <summary>Wheel slice under a cursor offset (y down) — null within hole of the
    /// centre; slice i spans ±22.5° around WheelSlices[i]
    /// (counterclockwise from 0 = east).</summary>
    public static int? WheelSlice(double dx, double dy, double hole)
    {
        if (System.Math.Sqrt(dx * dx + dy * dy) <= hole) return null;
        // dy is negated because screen y grows downward, which makes the angle run
        // counterclockwise.
        double angle = System.Math.Atan2(-dy, dx); // radians, counterclockwise from east
        if (angle < 0) angle += 2 * System.Math.PI;
        // The eighth-turn offset centres each slice on its angle. For example, 350° maps to slice
        // 0, and 22.5° is the first angle that maps to slice 1.
        return (int)((angle + System.Math.PI / 8) / (System.Math.PI / 4)) % 8;
    }
}
