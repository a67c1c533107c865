/*
 * Shows the input overlay inside a preview frame and lets a left-button drag move it, or resize it
 * from a corner while the opposite corner stays put. Place works out the board's rectangle from
 * the saved choices, but the fractions _left, _bottom and _pitch win over them while a drag is
 * under way; Box, Area, Draw, At and Render all read through Place, so painting and hit testing
 * follow the drag. A press records the grabbed point and starting box, each move updates the
 * fractions and redraws, and Let, on release or lost capture, writes them to the choices and
 * clears them. In portrait the frame turns 9:16, sizes against its width, and, unless a portrait
 * left is chosen, places the pads around the webcam and stream rectangles.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Rendering;
using Avalonia.Skia;
using Avalonia.Threading;

namespace Garmeza.Gui.Views;

/// The onscreen overlay, to grab and set properly, in a landscape or a portrait frame.
public sealed class OverlayPreview : OverlayCanvas, ICustomHitTest
{
    /// <summary>
    /// What a press grabs: nothing, the whole board, or one of its four corners; the same value
    /// picks the cursor and decides whether the outline is drawn.
    /// </summary>
    private enum Hold { None, Move, TopLeft, TopRight, BottomLeft, BottomRight }

    private static readonly IPen Outline = new Pen(new SolidColorBrush(Color.FromArgb(230, 245, 245, 245)), 1);
    private static readonly IPen OutlineShadow = new Pen(new SolidColorBrush(Color.FromArgb(115, 0, 0, 0)), 1);
    private static readonly IBrush Handle = new SolidColorBrush(Color.FromRgb(245, 245, 245));

    /// <summary>
    /// Set only during a drag: left as a fraction of the width, bottom as the gap under the board
    /// as a fraction of the height; null makes Place fall back to the saved choice.
    /// </summary>
    private double? _left, _bottom, _pitch;
    /// <summary>
    /// The pointer position and board box at the press; each move is measured from these, not from
    /// the previous move.
    /// </summary>
    private Point _grabbed;
    private Rect _from;
    private Hold _hold = Hold.None;
    private Hold _under = Hold.None;
    /// <summary>
    /// The two flags OverlaySnap.Edge returns for the horizontal and vertical axes, drawn as guides
    /// while moving.
    /// </summary>
    private (bool, bool) _middle;

    public OverlayPreview(OverlayChoices choices, OverlayClock clock) : base(choices, clock) => Aspect = 16.0 / 9;

    protected override double Rate => 60;

    public override bool Moves => Choices.Enabled && IsVisible;

    private bool _portrait;

    public bool Portrait
    {
        get => _portrait;
        set
        {
            if (_portrait == value) return;
            _portrait = value;
            Aspect = value ? 9.0 / 16 : 16.0 / 9;
            InvalidateMeasure();
            Redraw();
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // A portrait frame is sized from the available width alone.
        if (!_portrait || !double.IsFinite(availableSize.Width)) return base.MeasureOverride(availableSize);
        // With an available width of 1000, the height is 562.5, as tall as a landscape frame of
        // that width, and the width is 562.5 * 9 / 16, about 316.4.
        return new Size(availableSize.Width * 9 / 16 * 9 / 16, availableSize.Width * 9 / 16);
    }

    /// What an overlay is sized against: the width in portrait, the height otherwise.
    private double Side(double width, double height) => _portrait ? width : height;

    /// The webcam and stream rectangles a portrait overlay is placed around.
    public (Rect Webcam, Rect Stream)? Room
    {
        set
        {
            _room = value;
            Redraw();
        }
    }
    private (Rect, Rect)? _room;

    public bool Blur
    {
        set { if (_blur != value) { _blur = value; Redraw(); } }
    }
    private bool _blur;

    public bool WebcamLow
    {
        set { if (_webcamLow != value) { _webcamLow = value; Redraw(); } }
    }
    private bool _webcamLow;

    /// <summary>
    /// While Bare is set, only points on the board or near its corners hit, so presses elsewhere
    /// reach what lies beneath.
    /// </summary>
    public bool HitTest(Point point) => !Bare || At(point) != Hold.None;

    /// Where the overlay is put: the chosen place, or the one being dragged. In portrait, without a chosen left, the pads are placed around the webcam's panel.
    private (double Left, double Bottom, double Width, double Height, double Size) Place(double width, double height)
    {
        var look = Choices.LookOf();
        if (!_portrait)
            return Media.InputOverlay.Place(look, Choices.SizeIndex, _left ?? Choices.Left, _bottom ?? Choices.Bottom, width, height, _pitch ?? Choices.Pitch);
        // A zero height falls back to the portrait ratio instead of dividing by zero.
        var aspect = height > 0 ? width / height : 9.0 / 16;
        var (left, bottom, pitch) = Choices.PortraitPlace(look, Choices.Left, Choices.Pitch, aspect, _blur);
        // With no portrait left chosen, PortraitBands.Presses shifts the placement using the
        // look's extent, the room rectangles and the webcam-low flag.
        if (Choices.PortraitLeftOn(_blur) == null)
        {
            var (right, down) = Media.InputOverlay.Extent(look);
            (left, bottom, pitch) = PortraitBands.Presses((left, bottom, pitch), right, down, aspect, _room, _webcamLow);
        }
        // Sized against the width, so the scene and the cursor agree.
        return Media.InputOverlay.Place(look, Choices.SizeIndex, _left ?? left, _bottom ?? bottom, width, height, _pitch ?? pitch, width);
    }

    /// The places of windows laid nearby, offered to sides of the grid to fall in line with.
    public Func<IEnumerable<(Visual, Rect)>>? Others { get; set; }

    /// Where this is overlaid, for the gallery to show a kept shot with.
    public IEnumerable<(Visual Zero, Rect Box)> Shown()
    {
        // Yields nothing until enabled, visible and laid out with a width.
        if (Choices.Enabled && IsEffectivelyVisible && Bounds.Width > 0) yield return (this, Box);
    }

    /// Where the board is put, which is where it is grabbed.
    private Rect Box
    {
        get
        {
            var (left, bottom, w, h, _) = Place(Bounds.Width, Bounds.Height);
            return new Rect(left, bottom, w, h);
        }
    }

    protected override PixelRect? Area(int width, int height, double scale)
    {
        if (!Choices.Enabled) return null;
        var (left, bottom, right, down, size) = Place(width, height);
        if (size <= 0) return null;
        // The pixel area is the board grown by half its size on every side and clamped to the
        // image; with left 100.4, a board width of 50 and size 20, grow is 10, x is 90 and the
        // right edge is ceil(150.4) + 10 = 161.
        var grow = (int)Math.Ceiling(size * 0.5);
        var x = Math.Max(0, (int)Math.Floor(left) - grow);
        var y = Math.Max(0, (int)Math.Floor(bottom) - grow);
        var rightward = Math.Min(width, (int)Math.Ceiling(left + right) + grow);
        var lower = Math.Min(height, (int)Math.Ceiling(bottom + down) + grow);
        return new PixelRect(x, y, rightward - x, lower - y);
    }

    protected override bool Draw(Media.InputOverlay painter, nint pixels, int width, int height, int stride, int left, int top, int wholeWidth, int wholeHeight, double scale, bool late)
    {
        var (presetLeft, presetBottom, _, _, size) = Place(wholeWidth, wholeHeight);
        // The painter fills only a region starting at (left, top) of the whole image, so the
        // board's place is shifted into that region's coordinates.
        return painter.Demo(Choices.LookOf(), Clock.T, Dt, pixels, width, height, stride, presetLeft - left, presetBottom - top, size, late);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // The outline and handles appear only while the board is hovered or dragged.
        if (_hold == Hold.None && _under == Hold.None) return;
        var box = Box;
        // The outline is clipped to the preview's rounded corners.
        using (context.PushClip(new RoundedRect(new Rect(Bounds.Size), Corners)))
        {
            if (_hold == Hold.Move) OverlaySnap.DrawMiddle(context, new Rect(Bounds.Size), _middle.Item1, _middle.Item2);
            // A dark line one unit outside the light one keeps the outline visible on light or
            // dark scenes.
            context.DrawRectangle(null, OutlineShadow, box.Inflate(1));
            context.DrawRectangle(null, Outline, box);
            // Each handle is a 7 by 7 square centred on a corner.
            foreach (var point in new[] { box.TopLeft, box.TopRight, box.BottomLeft, box.BottomRight })
                context.DrawRectangle(Handle, OutlineShadow, new Rect(point.X - 3.5, point.Y - 3.5, 7, 7));
        }
    }

    private Hold At(Point point)
    {
        if (!Choices.Enabled || Bounds.Width <= 0) return Hold.None;
        var box = Box;
        // Corners are checked before the body and win within 10 units on both axes, even where
        // that overlaps the body; the body itself is grown by 6 units.
        foreach (var (hold, point2) in new[] { (Hold.TopLeft, box.TopLeft), (Hold.TopRight, box.TopRight), (Hold.BottomLeft, box.BottomLeft), (Hold.BottomRight, box.BottomRight) })
            if (Math.Abs(point.X - point2.X) <= 10 && Math.Abs(point.Y - point2.Y) <= 10) return hold;
        return box.Inflate(6).Contains(point) ? Hold.Move : Hold.None;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var point = e.GetPosition(this);
        var hold = At(point);
        // Other buttons, or a press off the board, return unhandled so the event goes on to
        // others.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || hold == Hold.None) return;
        _hold = hold;
        _grabbed = point;
        _from = Box;
        // Capturing keeps moves and the release coming here while the pointer is outside the
        // preview.
        e.Pointer.Capture(this);
        e.Handled = true;
        InvalidateVisual();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var point = e.GetPosition(this);
        if (_hold == Hold.None)
        {
            var under = At(point);
            // The cursor is replaced and the outline redrawn only when the hovered part changes.
            if (under != _under)
            {
                _under = under;
                Cursor = new Cursor(under switch
                {
                    Hold.Move => StandardCursorType.SizeAll,
                    Hold.TopLeft => StandardCursorType.TopLeftCorner,
                    Hold.TopRight => StandardCursorType.TopRightCorner,
                    Hold.BottomLeft => StandardCursorType.BottomLeftCorner,
                    Hold.BottomRight => StandardCursorType.BottomRightCorner,
                    _ => StandardCursorType.Arrow
                });
                InvalidateVisual();
            }
            return;
        }
        var width = Bounds.Width;
        var height = Bounds.Height;
        if (_hold == Hold.Move)
        {
            // Kept inside the preview, and clamped before snapping.
            var maxLeft = Math.Max(0, width - _from.Width);
            // If the board is larger than the preview, the maximum is 0 and the board pins to the
            // top-left.
            var maxBottom = Math.Max(0, height - _from.Height);
            var left = Math.Clamp(_from.X + point.X - _grabbed.X, 0, maxLeft);
            var bottom = Math.Clamp(_from.Y + point.Y - _grabbed.Y, 0, maxBottom);
            _middle = (false, false);
            // Each axis snaps on its own.
            if (!OverlaySnap.Free(e.KeyModifiers))
            {
                // The snapping distance is 2% of the height, 14.4 at a height of 720.
                var near = 0.02 * height;
                var (beside, above) = OverlaySnap.Sides(this, Others?.Invoke() ?? []);
                var (rightward, closeSide) = OverlaySnap.Edge(left, maxLeft, near, _from.Width, beside);
                var (upward, closeTop) = OverlaySnap.Edge(bottom, maxBottom, near, _from.Height, above);
                left = rightward;
                bottom = upward;
                _middle = (closeSide, closeTop);
            }
            _left = left / width;
            // With a height of 720, a top of 500 and a board height of 100, the fraction is (720 -
            // 500 - 100) / 720, about 0.167.
            _bottom = (height - bottom - _from.Height) / height;
        }
        else
        {
            Sized(point);
        }
        Redraw();
    }

    /// The board, dragged by a corner, with the opposite corner left where it is and its aspect kept.
    private void Sized(Point point)
    {
        var width = Bounds.Width;
        var height = Bounds.Height;
        if (_from.Width <= 0 || _from.Height <= 0 || height <= 0) return;
        // Grabbing a left corner fixes the box's right edge, and grabbing a top corner fixes its
        // bottom edge.
        var right = _hold is Hold.TopLeft or Hold.BottomLeft;
        var up = _hold is Hold.TopLeft or Hold.TopRight;
        var corner = new Point(right ? _from.Right : _from.X, up ? _from.Bottom : _from.Y);
        var aspect = _from.Width / _from.Height;
        // The larger of the horizontal reach and the vertical reach scaled to width is taken, so
        // the board follows whichever axis leads.
        var extent = Math.Max(Math.Abs(point.X - corner.X), Math.Abs(point.Y - corner.Y) * aspect);
        var acrossRoom = right ? corner.X : width - corner.X;
        var overTop = up ? corner.Y : height - corner.Y;
        // The width is capped by the room between the fixed corner and the preview's edges, so the
        // board can't grow past them.
        extent = Math.Min(extent, Math.Min(acrossRoom, overTop * aspect));
        var look = Choices.LookOf();
        var lookWidth = Media.InputOverlay.Extent(look).Item1;
        if (lookWidth <= 0) return;
        // With a look width of 10, a side of 720 and an extent of 360, the pitch is 0.05; results
        // are held between 0.005 and 0.25.
        var pitch = Math.Clamp(extent / lookWidth / Side(width, height), 0.005, 0.25);
        _pitch = pitch;
        // Placing at the origin only measures the board at the new pitch; its width and height
        // then set the edges opposite the fixed corner.
        var (_, _, stickWidth, stickHeight, _) = Media.InputOverlay.Place(look, Choices.SizeIndex, 0, 0, width, height, pitch, Side(width, height));
        var newLeft = Math.Clamp(right ? corner.X - stickWidth : corner.X, 0, Math.Max(0, width - stickWidth));
        var newBottom = Math.Clamp(up ? corner.Y - stickHeight : corner.Y, 0, Math.Max(0, height - stickHeight));
        _left = newLeft / width;
        _bottom = (height - newBottom - stickHeight) / height;
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        // Hover is cleared only when no drag is going on, since a captured drag keeps running
        // outside.
        if (_hold == Hold.None && _under != Hold.None)
        {
            _under = Hold.None;
            InvalidateVisual();
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_hold != Hold.None)
        {
            e.Pointer.Capture(null);
            Let();
        }
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Let returns early once _hold is cleared, so whichever of release or capture loss runs
        // first saves and the other does nothing.
        Let();
    }

    private void Let()
    {
        if (_hold == Hold.None) return;
        _hold = Hold.None;
        _middle = (false, false);
        // The dragged place and size are saved, under the portrait keys in portrait.
        var portrait = _portrait ? OverlayChoices.PortraitWords(_blur) : "";
        if (_left is { } left && _bottom is { } bottom)
        {
            // Values are clamped to 0..1 and written with three decimals in the invariant culture,
            // so 0.16666 is saved as "0.167".
            Choices.Set(portrait + "left", Math.Round(Math.Clamp(left, 0, 1), 3).ToString(CultureInfo.InvariantCulture));
            Choices.Set(portrait + "bottom", Math.Round(Math.Clamp(bottom, 0, 1), 3).ToString(CultureInfo.InvariantCulture));
        }
        if (_pitch is { } pitch) Choices.Set(portrait + "pitch", Math.Round(pitch, 4).ToString(CultureInfo.InvariantCulture));
        // Clearing the drag values makes Place read the saved choices again.
        _left = _bottom = _pitch = null;
        Redraw();
    }
}
