using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace Garmeza.Gui.Views;

/// <summary>
/// A tooltip's frame: the rounded box with a small pointer on one side aimed at its control
/// (<see cref="Point"/>). While it is open <see cref="TipPlace"/> knows it by its control, so a
/// placement worked out later can aim the pointer again.
/// </summary>
public sealed class TipFrame : Decorator
{
    private const double Tail = 6;
    private const double Radius = 4;

    private TipSide _side;
    private double _at;
    private Control? _target;

    public TipFrame()
    {
        Padding = new Thickness(Tail);
        AttachedToVisualTree += (_, _) =>
        {
            // The popup the tooltip opened in is placed against the control it tells about.
            _target = (this.FindAncestorOfType<PopupRoot>()?.Parent as Popup)?.PlacementTarget;
            if (_target != null) TipPlace.Opened(_target, this);
        };
        DetachedFromVisualTree += (_, _) =>
        {
            if (_target != null) TipPlace.Closed(_target, this);
            _target = null;
        };
        ActualThemeVariantChanged += (_, _) => InvalidateVisual();
    }

    /// <summary>Aims the pointer out of <paramref name="side"/>, <paramref name="at"/> along that side from its start.</summary>
    public void Point(TipSide side, double at)
    {
        _side = side;
        _at = at;
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        var box = new Rect(Bounds.Size).Deflate(Tail);
        if (box.Width <= 0 || box.Height <= 0) return;
        var fill = this.TryFindResource("ToolTipBackground", ActualThemeVariant, out var ground) && ground is IBrush brush ? brush : Palette.Modal;
        var edge = this.TryFindResource("ToolTipBorderBrush", ActualThemeVariant, out var line) && line is IBrush ink ? ink : Palette.ModalEdge;
        var pen = new Pen(edge, 1);
        context.DrawRectangle(fill, pen, new RoundedRect(box.Deflate(0.5), Radius));
        if (_side == TipSide.None) return;

        // The pointer stays clear of the rounded corners.
        var along = _side is TipSide.Top or TipSide.Bottom
            ? Math.Clamp(_at, box.Left + Radius + Tail, box.Right - Radius - Tail)
            : Math.Clamp(_at, box.Top + Radius + Tail, box.Bottom - Radius - Tail);
        var (tip, a, b) = _side switch
        {
            TipSide.Top => (new Avalonia.Point(along, box.Top - Tail), new Avalonia.Point(along - Tail, box.Top + 0.5), new Avalonia.Point(along + Tail, box.Top + 0.5)),
            TipSide.Bottom => (new Avalonia.Point(along, box.Bottom + Tail), new Avalonia.Point(along - Tail, box.Bottom - 0.5), new Avalonia.Point(along + Tail, box.Bottom - 0.5)),
            TipSide.Left => (new Avalonia.Point(box.Left - Tail, along), new Avalonia.Point(box.Left + 0.5, along - Tail), new Avalonia.Point(box.Left + 0.5, along + Tail)),
            _ => (new Avalonia.Point(box.Right + Tail, along), new Avalonia.Point(box.Right - 0.5, along - Tail), new Avalonia.Point(box.Right - 0.5, along + Tail)),
        };
        var shape = new StreamGeometry();
        using (var draw = shape.Open())
        {
            draw.BeginFigure(a, true);
            draw.LineTo(tip);
            draw.LineTo(b);
            draw.EndFigure(true);
        }
        context.DrawGeometry(fill, null, shape);
        context.DrawLine(pen, a, tip);
        context.DrawLine(pen, tip, b);
    }
}
