using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.VisualTree;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

// A page whose sides can be shaded, and where a rule parts it, if anywhere
internal interface IShadesItsSides
{
    (Control, Control, Control)? Shading { get; }

    public (Control, Control)? Parted => null;
}

// Strips of rail colour over the sides of a panel, fading in as they widen, and a
// rule where the panel is parted
public sealed class ShadedSides : Control
{
    private const double RetireAt = 24;

    public (double left, double right, double top, double bottom)? Placed { get; private set; }

    public double? PartedAt { get; private set; }

    // Where the rule through the window stands, if anywhere
    public void Part(double? at)
    {
        // Changes under a hundredth of a pixel count as the same, so no redraw follows; null only
        // equals null.
        if (at is { } value ? PartedAt is { } was && Math.Abs(was - value) < 0.01 : PartedAt is null) return;
        PartedAt = at;
        InvalidateVisual();
    }

    public ShadedSides()
    {
        // The shading is drawn over the panel without ever taking the pointer from it.
        IsHitTestVisible = false;
        // The colours come from the theme, so a theme change must redraw.
        ActualThemeVariantChanged += (_, _) => InvalidateVisual();
    }

    // Where the sides are; nothing placed is no side to shade
    public void Place((double left, double right, double top, double bottom)? placed)
    {
        // Redraws only when a side has moved a hundredth of a pixel or more, or placement has come
        // or gone.
        if (Same(Placed, placed)) return;
        Placed = placed;
        InvalidateVisual();
    }

    private static bool Same((double left, double right, double top, double bottom)? one,
                             (double left, double right, double top, double bottom)? other)
        => one is { } left && other is { } right
               ? Math.Abs(left.left - right.left) < 0.01 && Math.Abs(left.right - right.right) < 0.01
                 && Math.Abs(left.top - right.top) < 0.01 && Math.Abs(left.bottom - right.bottom) < 0.01
               : one is null && other is null;

    // How much each side shows right now, from zero to one
    public (double horizontal, double vertical) Shown
    {
        get
        {
            if (Placed is not { } placed) return (0, 0);
            // A side fades in across its first 24 units of width: 12 wide shows at 0.5, and 30
            // wide is fully shown.
            return (Math.Clamp((placed.right - placed.left) / RetireAt, 0d, 1d),
                    Math.Clamp((placed.bottom - placed.top) / RetireAt, 0d, 1d));
        }
    }

    public override void Render(DrawingContext context)
    {
        if (Bounds.Height <= 0) return;
        var scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
        // At a scale of 1.5, 10.3 becomes 15.45, rounds to 15, then 10: a whole device pixel.
        double Snap(double v) => Math.Round(v * scale) / scale;

        // One strip and the rule beside it, only while it shows at all
        void Side(double shown, Rect room, Rect line)
        {
            if (shown <= 0) return;
            using var _ = context.PushOpacity(shown);
            context.FillRectangle(Palette.Rail, room);
            context.FillRectangle(Palette.Line, line);
        }

        // The rule where the panel is parted, from top to bottom
        if (PartedAt is { } at) context.FillRectangle(Palette.Line,
            new Rect(Snap(at), 0, 1 / scale, Bounds.Height));
        if (Placed is not { } side) return;

        // Snapped to whole pixels, so a fraction between two pixels coats neither
        var left = Snap(side.left);
        var right = Snap(side.right);
        var top = Snap(side.top);
        var bottom = Snap(side.bottom);
        // The rule is one device pixel wide at any scaling.
        var rule = 1 / scale;
        var (horizontal, vertical) = Shown;
        Side(horizontal, new Rect(left, 0, Math.Max(0, right - left), Bounds.Height), new Rect(right, 0, rule, Bounds.Height));
        // The vertical strip's rule stands just before its start, outside the strip, where the
        // horizontal one's stands after its end.
        Side(vertical, new Rect(top, 0, Math.Max(0, bottom - top), Bounds.Height), new Rect(top - rule, 0, rule, Bounds.Height));
    }
}
