using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Garmeza.Gui.Views;

/// <summary>
/// The keyboard focus ring for what draws itself or wants a ring of its own size: a 2-pixel line
/// in the primary text colour, standing 3 pixels clear of what it rings.
/// </summary>
public static class FocusGlow
{
    private const double Thick = 2;
    private const double Clear = 3;

    /// <summary>A ring of a fixed size, for a focus adorner that must not follow the control's bounds.</summary>
    public static Control Fixed(double width, double height, double radius)
    {
        var ring = new Border
        {
            Width = width,
            Height = height,
            BorderThickness = new Thickness(Thick),
            CornerRadius = new CornerRadius(radius),
            IsHitTestVisible = false,
        };
        ring.Bind(Border.BorderBrushProperty, ring.GetResourceObservable("TextFillColorPrimaryBrush"));
        return ring;
    }

    /// <summary>Draws the ring around <paramref name="rect"/>, in the colour <paramref name="on"/>'s theme gives.</summary>
    public static void Draw(DrawingContext context, Visual on, Rect rect, CornerRadius corners)
    {
        var ink = on is StyledElement element && element.TryFindResource("TextFillColorPrimaryBrush", on.ActualThemeVariant, out var found) && found is IBrush brush
            ? brush
            : Palette.White;
        var ring = rect.Inflate(Clear - Thick / 2);
        context.DrawRectangle(null, new Pen(ink, Thick),
            new RoundedRect(ring, corners.TopLeft + Clear, corners.TopRight + Clear, corners.BottomRight + Clear, corners.BottomLeft + Clear));
    }
}
