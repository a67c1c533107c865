using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Rendering;
using Garmeza.Gui.Settings;
using System.Globalization;

namespace Garmeza.Gui.Views;

/// The strip the app will burn into the saved video, shown over the picture
/// where the words would be read, and dragged to move it; each move is saved
/// as the shares across and up that Settings keeps.
public sealed class CaptionsPreview : CaptionsPicture, ICustomHitTest
{
    private readonly CaptionsChoices _choices;
    private Point? _grabbed;
    private (double X, double Y) _moving;
    /// Where the choices keep the strip.
    private (double X, double Y) Kept => _choices.PlaceOn(Portrait, Blur);
    /// Which portrait place a move edits, as the choices name it.
    public bool Blur
    {
        get => _blur;
        set { if (_blur != value) { _blur = value; Redraw(); } }
    }
    /// Where the strip stands: the place being dragged while held, else the kept one.
    public override (double X, double Y) Place => _held ? _moving : Kept;
    private bool _held;
    private bool _blur;
    private bool _middle;

    public CaptionsPreview(CaptionsChoices choices) : base(choices.LookNow)
    {
        _choices = choices;
        Bare = true;
        Moves = true;
        Cursor = new Cursor(StandardCursorType.SizeAll);
    }

    /// Only over what the words occupy, so the part of the window around the
    /// strip keeps the gesture the picture behind it has.
    public bool HitTest(Point point) => _held || (_choices.Enabled && IsVisible && Drawn(point));

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        _grabbed = e.GetPosition(this);
        _moving = Kept;
        _held = true;
        // captured, so the strip follows the drag past the drawn words.
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_grabbed is not { } grab || !_held) return;
        var bounds = Frame;
        var point = e.GetPosition(this);
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        // the strip follows the mouse from the kept place, and is saved only when
        // it is let go; the snap holds off where the modifiers ask for a free move.
        var kept = Kept;
        // The move is added to the place kept at the press, not the last one, so the shares never
        // build up error; across is held to 0.1..0.9, up to 0.02..0.95.
        var x = Math.Clamp(kept.X + (point.X - grab.X) / bounds.Width, 0.1, 0.9);
        var y = Math.Clamp(kept.Y - (point.Y - grab.Y) / bounds.Height, 0.02, 0.95);
        _middle = false;
        if (!OverlaySnap.Free(e.KeyModifiers))
        {
            // the snap lines up on the picture's middle across and the default
            // place up from the bottom.
            x = OverlaySnap.Snapped(x * bounds.Width, [bounds.Width / 2]) / bounds.Width;
            y = OverlaySnap.Snapped(y * bounds.Height, [0.07 * bounds.Height]) / bounds.Height;
            // Only an exact snap to the middle shows the guide.
            _middle = Math.Abs(x - 0.5) < 1e-6;
        }
        _moving = (x, y);
        Redraw();
        // Where the drawn words' top would rise above the picture, the strip is lowered by the
        // overshoot and drawn again.
        if (InkTop() is { } top && top < bounds.Y) { _moving = (x, y - (bounds.Y - top) / bounds.Height); Redraw(); }
    }

    public override void Render(DrawingContext context)
    {
        // The guide is drawn first, so it sits under the strip.
        if (_held && _middle) OverlaySnap.DrawMiddle(context, Frame, true, false);
        base.Render(context);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (!_held) return;
        Let();
        e.Pointer.Capture(null);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Capture can be lost without a release, such as when the window loses focus, so the move
        // is still ended and saved.
        if (_held) Let();
    }

    private void Let()
    {
        _held = false;
        _middle = false;
        _grabbed = null;
        // A press with no move leaves settings untouched, so a portrait place kept as "auto" is
        // not pinned to numbers.
        if (_moving != Kept)
        {
            // saved to the portrait place's keys when the strip shows in one.
            var place = Portrait ? OverlayChoices.PortraitWords(Blur) : "";
            // Three decimals, matching how Get shows left and bottom.
            _choices.Set(place + "left", Math.Round(_moving.X, 3).ToString(CultureInfo.InvariantCulture));
            _choices.Set(place + "bottom", Math.Round(_moving.Y, 3).ToString(CultureInfo.InvariantCulture));
        }
        Redraw();
    }
}
