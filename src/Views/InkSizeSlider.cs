/*
 * A horizontal slider drawn directly in Render as a track, a filled stretch up to the value and a
 * round thumb. Pressing, dragging and turning the wheel go through ValueAt and Slide, which raise
 * Slid only when the clamped value really moves, while setting Value from outside just redraws.
 * _holding is set on press and cleared on release or lost capture, and only while it is set do
 * moves change the value.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Garmeza.Gui.Views;

/// <summary>
/// The ink marker's thickness control: a thin track and a round thumb, drawn
/// here rather than templated.
/// </summary>
public sealed class InkSizeSlider : Control
{
    double _value;
    bool _holding;

    public double Minimum { get; set; }
    public double Maximum { get; set; } = 1;

    /// <summary>Set silently: taking the value from outside never reads as the
    /// user dragging it.</summary>
    public double Value
    {
        set
        {
            // Clamped first, so an out-of-range value lands on the nearer end, and a value equal
            // to the current one neither redraws nor counts as a change.
            var now = Math.Clamp(value, Minimum, Maximum);
            if (now.Equals(_value)) return;
            _value = now;
            InvalidateVisual();
        }
    }

    /// <summary>Fired whenever the user moves the value: by pressing, dragging
    /// or turning the wheel.</summary>
    public event Action<double>? Slid;

    public InkSizeSlider()
    {
        Focusable = false;
        Cursor = new Cursor(StandardCursorType.Hand);
    }

    /// <summary>
    /// Maps a pointer x to a value, with the track inset 5.5 on each side as in Render: at width
    /// 111 the span is 100, so x 55.5 gives share 0.5, which is 0.5 for a range of 0 to 1.
    /// </summary>
    double ValueAt(double x)
    {
        const double InsetEachSide = 5.5;
        var span = Bounds.Width - 2 * InsetEachSide;
        var share = span > 0 ? Math.Clamp((x - InsetEachSide) / span, 0, 1) : 0;
        return Minimum + share * (Maximum - Minimum);
    }

    private void Slide(double to)
    {
        var was = _value;
        Value = to;
        // Compared with the value before, so dragging past either end, where clamping holds the
        // value still, fires nothing more.
        if (!_value.Equals(was)) Slid?.Invoke(_value);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        _holding = true;
        // Captured so moves keep arriving after the pointer leaves the control.
        e.Pointer.Capture(this);
        Slide(ValueAt(e.GetPosition(this).X));
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (!_holding) return;
        Slide(ValueAt(e.GetPosition(this).X));
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        _holding = false;
        e.Pointer.Capture(null);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        _holding = false;
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        // Each wheel event steps one twenty-fourth of the range in the wheel's direction, whatever
        // the delta's size; a zero delta adds nothing.
        Slide(_value + Math.Sign(e.Delta.Y) * (Maximum - Minimum) / 24);
        e.Handled = true;
    }

    private IBrush Paint(string name, IBrush Fallback)
        => this.TryFindResource(name, ActualThemeVariant, out var found) && found is IBrush brush
            ? brush : Fallback;

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        var Width = Bounds.Width;
        const double InsetEachSide = 5.5, ThumbAcross = 5;
        // This guard also keeps the division below from running on an empty range.
        if (Width < 2 * InsetEachSide || Maximum <= Minimum) return;
        // The transparent fill lets the whole bounds take pointer events, not only the painted
        // track.
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        var Centre = Math.Round(Bounds.Height / 2);
        var At = InsetEachSide + (Width - 2 * InsetEachSide) * (_value - Minimum) / (Maximum - Minimum);
        var Track = new Rect(InsetEachSide, Centre - 1.5, Width - 2 * InsetEachSide, 3);
        context.DrawRectangle(Paint("SliderTrackFill", Brushes.Gray), null, Track, 1.5, 1.5);
        context.DrawRectangle(Paint("SliderTrackValueFill", Brushes.OrangeRed), null,
            Track.WithWidth(Math.Max(0, At - InsetEachSide)), 1.5, 1.5);
        var Rim = new Pen(Paint("SliderThumbRim",
            new SolidColorBrush(Colors.Black, 0.5)));
        context.DrawEllipse(Paint("SliderThumbBackground", Brushes.White), Rim, new Point(At, Centre),
            ThumbAcross, ThumbAcross);
    }
}
