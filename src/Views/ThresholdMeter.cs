using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Garmeza.Gui.Settings;
using System;

namespace Garmeza.Gui.Views;

// A decibel threshold scale from -70 dB to 0 dB. The live microphone level glides along
// beneath it. The threshold is set by dragging the line or with the keyboard.
public sealed class ThresholdMeter : Control
{
    /// <summary>
    /// Always between -70 and 0. Both Value and Set clamp before storing.
    /// </summary>
    private int _value;
    private bool _dragging;
    /// <summary>
    /// The pointer's x while dragging, null otherwise. While it has a value the line is drawn
    /// there, not at the snapped value.
    /// </summary>
    private double? _dragAt;
    /// <summary>
    /// Keeps Watch and Unwatch in pairs, so repeated attach, detach or enable changes never count
    /// twice.
    /// </summary>
    private bool _watching;
    /// <summary>
    /// The shown and target levels are track positions from 0 to 1, not decibels.
    /// </summary>
    private double _shown;
    private double _target;
    private readonly DispatcherTimer _glide;
    private readonly System.Diagnostics.Stopwatch _since = new();

    public ThresholdMeter()
    {
        Focusable = true;

        // Render draws the focus ring on the line itself, so the default adorner is turned off.
        FocusAdorner = null;
        Height = 30;
        Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand);

        // The scale always runs from quiet on the left to loud on the right.
        FlowDirection = FlowDirection.LeftToRight;
        _glide = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _glide.Tick += (_, _) => Glide();

        // The palette colours follow the theme, so the control is redrawn when the theme changes.
        ActualThemeVariantChanged += (_, _) => InvalidateVisual();
    }

    // Raised only when the user moves the value. Setting Value does not raise it.
    public event Action<int>? ValueChanged;

    public int Value
    {
        get => _value;
        set
        {
            int next = Math.Clamp(value, -70, 0);
            // Setting the same value again does nothing and does not redraw.
            if (next == _value) return;
            _value = next;
            InvalidateVisual();
        }
    }

    // The input volume at which the live level is read.
    public Func<int> Volume { get; set; } = () => 100;

    // Where a value sits along the track: 0 at -70 dB, 1 at 0 dB.
    public static double Position(double decibels) =>
        Math.Clamp(
            (decibels - -70) / 70,
            0, 1);

    /// <summary>
    /// Rounds to the nearest whole decibel. For example, position 0.5 gives -35 and 0.51 gives
    /// -34.3, which rounds to -34.
    /// </summary>
    private static int DecibelsAt(double position) =>
        (int)Math.Round(
            -70 + Math.Clamp(position, 0, 1) * 70);

    // The usable length of the track, 2 in from each end.
    private double Span => Math.Max(1, Bounds.Width - 4);

    private double XOf(double position) =>
        2 + Math.Clamp(position, 0, 1) * Span;

    private void Set(int value)
    {
        var next = Math.Clamp(value, -70, 0);
        if (next == _value) return;
        _value = next;
        InvalidateVisual();
        ValueChanged?.Invoke(_value);
    }

    // The value at a point along the control.
    public int ValueAt(double x) => DecibelsAt((x - 2) / Span);

    protected override void OnAttachedToVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        Listen();
    }

    protected override void OnDetachedFromVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        StopListening();
    }

    // Listening depends on the meter being enabled as well as on it being attached.
    protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == InputElement.IsEffectivelyEnabledProperty)
        {
            Listen();
            InvalidateVisual();
        }
    }

    // Watches the microphone only while the meter is attached and enabled.
    private void Listen()
    {
        // The control counts as attached while VisualRoot is set.
        bool want = VisualRoot is not null && IsEffectivelyEnabled;
        if (want == _watching) return;
        if (want)
        {
            _watching = true;
            MicrophoneLevels.Watch();
            // OnLevels is called once at once, so the meter shows the current level without
            // waiting for the first change.
            MicrophoneLevels.Changed += OnLevels;
            OnLevels();
        }
        else
        {
            StopListening();
        }
    }

    private void StopListening()
    {
        // Safe to call when not watching. Detaching a disabled meter goes through here with
        // nothing to undo.
        if (!_watching) return;
        _watching = false;
        MicrophoneLevels.Unwatch();
        MicrophoneLevels.Changed -= OnLevels;

        // The shown level drops straight to nothing, with no glide.
        _glide.Stop();
        _target = _shown = 0;
        InvalidateVisual();
    }

    private void OnLevels()
    {
        // When no decibel reading is available the target falls to 0, the left end.
        _target = MicrophoneLevels.Decibels(MicrophoneLevels.Level, Volume()) is { } db
            ? Position(db) : 0;
        if (!_glide.IsEnabled)
        {
            // The stopwatch is restarted only when the timer starts, so the first tick does not
            // count time from an earlier glide.
            _since.Restart();
            _glide.Start();
        }
    }

    private void Glide()
    {
        double elapsed = _since.Elapsed.TotalSeconds;
        _since.Restart();
        _shown = SidebarStats.Ease(_shown, _target, elapsed, true);
        InvalidateVisual();
        // The glide stops only once the eased value lands exactly on the target, so Ease must
        // reach it in the end.
        if (_shown == _target) _glide.Stop();
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // A transparent fill makes the whole bounds take hits, not only the drawn track and line.
        context.FillRectangle(Brushes.Transparent, new Avalonia.Rect(Bounds.Size));

        // The track and the line use the same scale, so they agree on where a value sits.
        double scale = Scale;
        (double top, double track) = TrackAt(Bounds.Height, scale);
        double r = track / 2;
        (double x, double w) = LineAt(LineX(), scale);
        double center = x + w / 2;
        double lit = XOf(_shown);

        // Below the line the level fills in the secondary colour. Any part past the line
        // shows in green.
        context.DrawRectangle(Palette.MeterTrack, null,
            new RoundedRect(new Avalonia.Rect(0, top, Bounds.Width, track), r));
        // Past the line the fill is split in two. The right corners of the first piece and the
        // left corners of the second are square, so they join with no seam.
        if (_shown > 0 && lit <= center)
            context.DrawRectangle(Palette.TextSecondary, null,
                new RoundedRect(new Avalonia.Rect(0, top, lit, track), r));
        else if (_shown > 0)
        {
            context.DrawRectangle(Palette.TextSecondary, null,
                new RoundedRect(new Avalonia.Rect(0, top, center, track), r, 0, 0, r));
            context.DrawRectangle(Palette.Green, null,
                new RoundedRect(new Avalonia.Rect(center, top, lit - center, track), 0, r, r, 0));
        }

        (double ly, double lh) = LineOver(top, track, scale);
        var line = new Avalonia.Rect(x, ly, w, lh);
        context.DrawRectangle(Palette.Accent, null,
            new RoundedRect(line, w / 2));

        // The focus ring goes around the line, which is the control's handle.
        if (Classes.Contains(":focus-visible"))
            FocusGlow.Draw(context, this, line, new CornerRadius(w / 2));
    }

    // While dragging, the line sits where the pointer is. Otherwise it sits at the value.
    private double LineX()
    {
        return _dragAt is { } x ? Math.Clamp(x, 2, 2 + Span) : XOf(Position(_value));
    }

    /// <summary>
    /// With no top level yet a scale of 1 is used.
    /// </summary>
    private double Scale => TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;

    // Centres a length on a midpoint and snaps it to whole device pixels.
    private static (double Y, double Height) Across(double middle, double length, double scale)
    {
        // Never thinner than one device pixel.
        double pixels = Math.Max(1, Math.Round(length * scale, MidpointRounding.AwayFromZero));
        return (Math.Round(middle * scale - pixels / 2, MidpointRounding.AwayFromZero) / scale, pixels / scale);
    }

    // The line is 2 wide and centred on x, snapped to device pixels.
    public static (double X, double Width) LineAt(double x, double scale)
    {
        double width = Math.Max(1, Math.Round(2 * scale, MidpointRounding.AwayFromZero)) / scale;
        // For example, at scale 1.5 the width is 3 device pixels, 2 logical, and x is set to a
        // whole device pixel.
        return (Math.Round((x - width / 2) * scale) / scale, width);
    }

    public static (double Y, double Height) TrackAt(double height, double scale) =>
        Across(height / 2, 5, scale);

    // The line is 16 tall and centred on the track. It is widened by one device pixel when
    // needed so that it overhangs the track equally above and below.
    public static (double Y, double Height) LineOver(double top, double track, double scale)
    {
        double sweep = Math.Round(track * scale);
        double pixels = Math.Max(1, Math.Round(16 * scale, MidpointRounding.AwayFromZero));
        // If the line and the track differ in height by an odd number of device pixels, one pixel
        // is added so the overhang splits evenly. For example, a track of 8 and a line of 24
        // differ by 16, with 8 above and 8 below.
        if ((pixels - sweep) % 2 != 0) pixels++;

        return ((Math.Round(top * scale) - (pixels - sweep) / 2) / scale, pixels / scale);
    }

    protected override void OnGotFocus(FocusChangedEventArgs e)
    {
        base.OnGotFocus(e);
        InvalidateVisual();
    }

    protected override void OnLostFocus(FocusChangedEventArgs e)
    {
        base.OnLostFocus(e);
        InvalidateVisual();
    }

    // The line jumps to wherever the pointer goes down, and then follows the drag.
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var point = e.GetCurrentPoint(this);
        // Only the left button starts a drag.
        if (!point.Properties.IsLeftButtonPressed) return;
        _dragging = true;
        Focus(NavigationMethod.Pointer);
        // Capture keeps the drag going when the pointer leaves the control.
        e.Pointer.Capture(this);
        e.Handled = true;
        Follow(point.Position.X);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_dragging) Follow(e.GetPosition(this).X);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (!_dragging) return;
        Drop();
        e.Pointer.Capture(null);
    }

    // Losing capture without a release ends the drag.
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        Drop();
    }

    private void Follow(double x)
    {
        _dragAt = x;
        InvalidateVisual();
        // The line follows the raw pointer x, while the value snaps to a whole decibel and is
        // raised only when it changes.
        Set(ValueAt(x));
    }

    private void Drop()
    {
        _dragging = false;
        // Drop can run twice, once on release and once on the capture loss that follows. The
        // second call finds nothing to do.
        if (_dragAt is not null)
        {
            _dragAt = null;
            InvalidateVisual();
        }
    }

    // The arrow keys step by one decibel and Page Up and Page Down by five. Home and End jump
    // to the two ends of the scale.
    protected override void OnKeyDown(KeyEventArgs e)
    {
        int step = e.Key switch
        {
            Key.Right or Key.Up => 1,
            Key.Left or Key.Down => -1,
            Key.PageUp => 5,
            Key.PageDown => -5,
            _ => 0
        };
        if (step != 0)
        {
            Set(_value + step);
            e.Handled = true;
        }
        else if (e.Key is Key.Home or Key.End)
        {
            // Home goes to the quiet end (-70) and End to the loud end (0).
            Set(e.Key == Key.Home ? -70 : 0);
            e.Handled = true;
        }
        // The base is called after the keys are handled, so it sees e.Handled already set for the
        // keys used here.
        base.OnKeyDown(e);
    }

    // A decibel value in the form it is shown and spoken.
    public static string Said(int decibels) =>
        decibels.ToString() + " dB";

    // The width that fits the longest readout, "-70 dB", plus a little room, but never less
    // than the width asked for.
    public static double ReadoutWidth(double least)
    {
        // Measured in the default font at size 14 for the current culture. The result depends on
        // that font and culture, so it is worked out at run time.
        var text = new FormattedText(
            Said(-70),
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(Avalonia.Media.FontFamily.Default, FontStyle.Normal, FontWeight.Regular, FontStretch.Normal),
            14,
            Brushes.Black);
        return Math.Max(least, Math.Ceiling(text.Width) + 2);
    }
}
