using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Garmeza.Gui.Media;

namespace Garmeza.Gui.Views;

/// <summary>
/// The picture-in-picture layers, drawn over the preview. The picked one has a frame
/// and grips; you move it by dragging the body or resize it from a grip.
/// </summary>
public sealed class LayerOverlay : Control
{
    static readonly IPen Line = new Pen(
        new SolidColorBrush(Color.FromRgb(245, 245, 245)), 1);
    static readonly IPen Shadow = new Pen(
        new SolidColorBrush(Colors.Black, 0.45), 3);
    static readonly IPen Hint = new Pen(
        new SolidColorBrush(Colors.White, 0.55), 1,
        new DashStyle(new double[] { 3, 3 }, 0));
    // The lines a carried layer has snapped to, and `Home` once it sits there.
    static readonly IPen Guide = new Pen(
        new SolidColorBrush(Color.FromRgb(255, 96, 0)), 1);
    static readonly IPen HomeLine = new Pen(
        new SolidColorBrush(Color.FromRgb(255, 96, 0)), 1,
        new DashStyle(new double[] { 3, 3 }, 0));
    static readonly IBrush Handle =
        new SolidColorBrush(Color.FromRgb(245, 245, 245));
    // Each mark sits amongst black and white, so it carries both the way the
    // frame's line does.
    static readonly IPen HandleEdge = new Pen(
        new SolidColorBrush(Colors.Black, 0.45), 1);

    /// <summary>One layer as drawn: its index, its place as shares of the frame,
    /// and what kind of layer it is.</summary>
    public readonly record struct Shown(
        int Index, Rect Place, bool Ground = false,
        bool Boxed = false, bool Worded = false);

    IReadOnlyList<Shown> _pictures = Array.Empty<Shown>();
    int _picked = -1;
    // Where on the picked layer a press takes hold.
    enum Grip { None, Inside, TopLeft, Top, TopRight, Right, BottomRight,
        Bottom, BottomLeft, Left }

    Grip _held;
    int _heldIndex = -1;
    bool _budging;
    Grip _under;
    int _hovered = -1;
    Rect _from;
    Point _grabbed;
    (double X, double Y)? _snapped;

    public Avalonia.PixelSize Frame { get; set; }
    public IReadOnlyList<Shown> Pictures
    {
        get => _pictures;
        set { _pictures = value;
            // Without layers or a frame size, the overlay lets presses through to what lies
            // beneath.
            IsHitTestVisible = value.Count > 0 && Frame.Width > 0 && Frame.Height > 0;
            InvalidateVisual(); }
    }
    public int Picked
    {
        get => _picked;
        set { if (_picked != value) { _picked = value; InvalidateVisual(); } }
    }

    Rect? _ghost;

    /// <summary>An outline drawn dashed over the picture, as shares of it.</summary>
    public Rect? Ghost
    {
        get => _ghost;
        set { if (_ghost != value) { _ghost = value; InvalidateVisual(); } }
    }

    /// <summary>Fired when a press or a drag picks a layer.</summary>
    public event Action<int>? PickRequested;

    /// <summary>A layer's context menu, at the point it was asked for (overlay)</summary>
    public event Action<int, Point>? MenuRequested;

    /// <summary>Hovering over a layer picks it, and leaving the overlay unpicks it.</summary>
    public bool PickOnHover { get; set; }

    /// <summary>A double-click landed on a layer that has a box or words: open it for
    /// writing. True when it was handled.</summary>
    public Func<int, bool>? OpenBox { get; set; }

    /// <summary>A hold starting, a hold ending, and a press on a ground layer released
    /// without a drag.</summary>
    public event Action? Took, Let, Clicked;

    /// <summary>Fired with the held layer and its new place, once per move while the
    /// button is down.</summary>
    public event Action<int, Rect>? Placing;

    /// <summary>A place a carried layer snaps to before the frame's own lines, as shares
    /// of the frame; cleared when the hold ends.</summary>
    public Rect? Home { get; set; }
    bool _atHome;

    /// <summary>Carried layers snap to the frame's edges and middle (on by default).</summary>
    public bool Snapping { get; set; } = true;

    /// <summary>The frame's area in control coordinates, fitted and centred.</summary>
    public Rect Placed
    {
        get
        {
            // An empty rectangle here makes Render and ToShares do nothing, rather than divide by
            // zero.
            if (Frame.Width <= 0 || Frame.Height <= 0 ||
                Bounds.Width < 1 || Bounds.Height < 1) return default;
            var fit = Compositing.Fit(
                new Size(Frame.Width, Frame.Height), Bounds.Size);
            return new Rect((Bounds.Width - fit.Width) / 2, (Bounds.Height - fit.Height) / 2,
                fit.Width, fit.Height);
        }
    }

    public Rect ToScreen(Rect place)
    {
        var p = Placed;
        return new Rect(p.X + place.X * p.Width, p.Y + place.Y * p.Height,
            place.Width * p.Width, place.Height * p.Height);
    }

    /// <summary>Where overlay control coordinates land on the picture's own surface, as
    /// shares of it.</summary>
    public Point ToShares(Point at)
    {
        var p = Placed;
        return p.Width < 1 || p.Height < 1
            ? default : new Point((at.X - p.X) / p.Width, (at.Y - p.Y) / p.Height);
    }

    bool IsGround(int index) => _pictures.Any(one => one.Index == index && one.Ground);

    Rect? PickedPlace => PlaceOf(_picked);

    /// <summary>A layer's place on the screen, if it has one.</summary>
    public Rect? PlaceOf(int index) =>
        _pictures.Where(one => one.Index == index).Select(one => (Rect?)one.Place).FirstOrDefault();

    /// <summary>The topmost layer under a point, with boxes grown by <paramref name="reach"/>;
    /// -1 if there is none.</summary>
    public int PictureAt(Point at, double reach = 0)
    {
        for (int i = _pictures.Count - 1; i >= 0; i--)
        {
            var one = _pictures[i];
            var box = ToScreen(one.Place).Inflate(reach);
            // The list runs from back to front, so the search runs backwards to find the topmost
            // first.
            if (box.Contains(at)) return _pictures[i].Index;
        }
        return -1;
    }

    // Whether the held layer is a box.
    bool HeldBoxed => _pictures.Any(one => one.Index == _heldIndex && one.Boxed);

    Grip GripAt(Point at)
    {
        if (PickedPlace is not { } p) return Grip.None;
        var b = ToScreen(p);
        var best = Grip.None;
        // Grips take hold within eleven pixels on either axis, measured as a square. Ties go to
        // the later grip in the list.
        var bestDistance = 11.0;
        foreach (var (grip, point) in Grips(b))
        {
            var d = Math.Max(Math.Abs(point.X - at.X), Math.Abs(point.Y - at.Y));
            if (d <= bestDistance) { bestDistance = d; best = grip; }
        }
        // The body only counts where no grip is in reach, so grips near the edges win over Inside.
        return best == Grip.None && b.Contains(at) ? Grip.Inside : best;
    }

    static IEnumerable<(Grip Grip, Point Point)> Grips(Rect box)
    {
        var middleX = box.X + box.Width / 2;
        var middleY = box.Y + box.Height / 2;
        yield return (Grip.TopLeft, box.TopLeft);
        yield return (Grip.Top, new Point(middleX, box.Y));
        yield return (Grip.TopRight, box.TopRight);
        yield return (Grip.Right, new Point(box.Right, middleY));
        yield return (Grip.BottomRight, box.BottomRight);
        yield return (Grip.Bottom, new Point(middleX, box.Bottom));
        yield return (Grip.BottomLeft, box.BottomLeft);
        yield return (Grip.Left, new Point(box.X, middleY));
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var at = e.GetPosition(this);
        // A right press asks for a boxed layer's menu and is never a grab.
        if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
        {
            // A press on the picked layer's grips counts for that layer even where it reaches past
            // the box or another layer lies on top.
            var under = GripAt(at) is not Grip.None and not Grip.Inside ? _picked : PictureAt(at);
            var asked = under != -1 && _pictures.Any(one => one.Index == under && one.Boxed) ? under : -1;
            if (asked != -1 && MenuRequested is { } opened)
            {
                opened(asked, at);
                e.Handled = true;
                _menuPressed = true;
            }
            return;
        }
        // A double click on a layer with a box or words opens it for writing.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && e.ClickCount == 2)
        {
            var under = GripAt(at) != Grip.None ? _picked : PictureAt(at);
            if (under != -1
                && _pictures.Any(one => one.Index == under && (one.Boxed || one.Worded))
                && OpenBox?.Invoke(under) == true)
            {
                e.Handled = true;
                return;
            }
        }
        // Right presses and double clicks that were not handled stop here, so they never start a
        // hold.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || e.ClickCount > 1)
            return;
        var held = GripAt(at);
        var over = PictureAt(at);
        // Another layer lying over the picked one takes the press instead.
        if (held == Grip.Inside && over != -1 && over != _picked) held = Grip.None;
        // Checked before any pick, so a ground layer is neither picked nor taken up until the
        // pointer actually moves.
        if (held is Grip.None or Grip.Inside && over != -1 && IsGround(over))
        {
            // A ground layer is only taken up once the pointer moves past a few
            // pixels; a press and release without that is a click.
            _pending = (over, at);
            e.Pointer.Capture(this);
            e.Handled = true;
            return;
        }
        if (held == Grip.None)
        {
            var press = PictureAt(at);
            if (press == -1) return;
            PickRequested?.Invoke(press);
            _picked = press;
            held = Grip.Inside;
        }
        // A layer listed without a place cannot be held, so nothing is captured.
        if (PickedPlace is not { } picked) return;
        Took?.Invoke();
        _held = held;
        _heldIndex = _picked;
        _from = picked;
        _grabbed = at;
        _budging = true;
        e.Pointer.Capture(this);
        e.Handled = true;
        InvalidateVisual();
    }

    // A press on a ground layer waiting to become a drag, and a right press that
    // went to the menu.
    (int Picture, Point At)? _pending;
    bool _menuPressed;

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var at = e.GetPosition(this);
        // The pending press turns into a hold here, starting from the press point rather than the
        // present one, so the layer follows from where it was pressed. Budging is skipped since
        // the threshold has already been passed.
        if (_pending is { } pending)
        {
            if (Math.Abs(at.X - pending.At.X) <= 4 && Math.Abs(at.Y - pending.At.Y) <= 4)
            { e.Handled = true; return; }
            _pending = null;
            PickRequested?.Invoke(pending.Picture);
            _picked = pending.Picture;
            // If the pick finds no place, no hold starts, and the move falls through to hover
            // handling below.
            if (PickedPlace is { } taken)
            {
                Took?.Invoke();
                _held = Grip.Inside;
                _heldIndex = _picked;
                _from = taken;
                _grabbed = pending.At;
                _budging = false;
            }
        }
        if (_held == Grip.None)
        {
            if (PickOnHover)
            {
                // Hovering over a layer picks it; the picked one's grips reach a
                // little past its edge.
                var over = PictureAt(at, _picked != -1 ? 11 : 0);
                if (over != _picked) Picked = over;
            }
            // What a press here would take hold of: the picked layer and its grips
            // answer before anything beneath, then any other layer under the pointer.
            var grip = GripAt(at);
            // The layer beneath is only hovered when no grip of the picked layer answers, matching
            // what a press would take.
            var hovered = grip == Grip.None ? PictureAt(at) : -1;
            // The cursor and redraw change only when the target changes, not on every move.
            if (grip != _under || hovered != _hovered)
            {
                _under = grip;
                _hovered = hovered;
                Cursor = new Cursor(grip switch
                {
                    Grip.Inside => StandardCursorType.SizeAll,
                    Grip.TopLeft => StandardCursorType.TopLeftCorner,
                    Grip.TopRight => StandardCursorType.TopRightCorner,
                    Grip.BottomLeft => StandardCursorType.BottomLeftCorner,
                    Grip.BottomRight => StandardCursorType.BottomRightCorner,
                    Grip.Right or Grip.Left => StandardCursorType.SizeWestEast,
                    Grip.Top or Grip.Bottom => StandardCursorType.SizeNorthSouth,
                    _ => hovered != -1 ? StandardCursorType.Hand : StandardCursorType.Arrow,
                });
                InvalidateVisual();
            }
            return;
        }
        if (_budging)
        {
            // A press that has not moved past a few pixels is not yet a drag.
            if (Math.Abs(at.X - _grabbed.X) <= 4 && Math.Abs(at.Y - _grabbed.Y) <= 4)
            { e.Handled = true; return; }
            _budging = false;
        }
        if (Placed is not { Width: >= 1, Height: >= 1 } frame) return;
        var next = _held == Grip.Inside
            ? Carried(frame, at, e.KeyModifiers.HasFlag(KeyModifiers.Control))
            : Sized(frame, at, e.KeyModifiers.HasFlag(KeyModifiers.Shift) && !HeldBoxed);
        Placing?.Invoke(_heldIndex, next);
        e.Handled = true;
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // The release of a right press that opened a menu belongs to the menu.
        if (_menuPressed && e.InitialPressMouseButton == MouseButton.Right)
        {
            _menuPressed = false;
            e.Handled = true;
            return;
        }
        // Released before it passed the threshold: a click, with no hold begun and no Took or Let
        // fired.
        if (_pending is not null)
        {
            _pending = null;
            e.Pointer.Capture(null);
            e.Handled = true;
            Clicked?.Invoke();
            return;
        }
        if (_held == Grip.None) return;
        EndHold();
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Losing capture drops a pending press with no Clicked, and ends a hold as a release
        // would, so Let still pairs with Took.
        _pending = null;
        if (_held != Grip.None) EndHold();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        // A hold keeps its hover; otherwise leaving clears it.
        if (_held != Grip.None) return;
        if (_hovered != -1) { _hovered = -1; InvalidateVisual(); }
        if (PickOnHover) Picked = -1;
    }

    void EndHold()
    {
        _held = Grip.None;
        _heldIndex = -1;
        _snapped = null;
        _atHome = false;
        // Home only lasts as long as one hold; the next hold needs it set again.
        Home = null;
        InvalidateVisual();
        Let?.Invoke();
    }

    public bool Holding => _held != Grip.None;

    Rect Carried(Rect frame, Point at, bool unsnapped = false)
    {
        // The layer moves by how far the pointer has moved since it was taken up,
        // so it does not jump to where the pointer fell.
        var x = _from.X + (at.X - _grabbed.X) / frame.Width;
        var y = _from.Y + (at.Y - _grabbed.Y) / frame.Height;
        // Snapping is settled here, so the guide drawn and the place sent agree.
        _snapped = null;
        _atHome = false;
        if (Snapping && !unsnapped)
        {
            // Six pixels either side of a line is on it.
            var reach = 6.0 / frame.Width;
            var reachY = 6.0 / frame.Height;
            double? lineX = null, lineY = null;
            // Home's sides and middle are tried before the frame's.
            if (Home is { } home)
            {
                (x, lineX) = Snap(x, _from.Width, reach,
                    home.X, home.Center.X, home.Right);
                (y, lineY) = Snap(y, _from.Height, reachY,
                    home.Y, home.Center.Y, home.Bottom);
                // The layer counts as at home only when both axes snapped to Home. One axis alone
                // falls back to the frame's lines for the other.
                _atHome = lineX is not null && lineY is not null;
            }
            // An axis that Home did not catch tries the frame's edges and middle instead.
            if (lineX is null) (x, lineX) = Snap(x, _from.Width, reach, 0, 0.5, 1);
            if (lineY is null) (y, lineY) = Snap(y, _from.Height, reachY, 0, 0.5, 1);
            // Missing axes are stored as -1, which Render reads as no guide on that axis. Real
            // lines are never below 0.
            _snapped = lineX is null && lineY is null
                ? null : (lineX ?? -1, lineY ?? -1);
        }
        // A box stays wholly on the frame.
        if (HeldBoxed)
        {
            // A box wider than the frame is pinned at 0 rather than given an upper bound below the
            // lower.
            x = Math.Clamp(x, 0, Math.Max(0, 1 - _from.Width));
            y = Math.Clamp(y, 0, Math.Max(0, 1 - _from.Height));
            return new Rect(x, y, _from.Width, _from.Height);
        }
        // Any other layer may hang off an edge, but keeps sixteen pixels on the frame.
        var marginX = 16.0 / frame.Width;
        var marginY = 16.0 / frame.Height;
        // This holds sixteen pixels each way; the horizontal and vertical margins are worked out
        // apart, since the frame is seldom square.
        var margin = marginX;
        x = Math.Clamp(x, margin - _from.Width, 1 - margin);
        y = Math.Clamp(y, marginY - _from.Height, 1 - marginY);
        return new Rect(x, y, _from.Width, _from.Height);
    }

    /// <summary>Where a position falls in on one of the lines - by its near edge, its
    /// middle or its far edge - with that line if so.</summary>
    static (double Value, double? Line) Snap(
        double at, double length, double reach, params double[] lines)
    {
        double value = at;
        double? line = null;
        var bestReach = reach;
        foreach (var worth in lines)
            // The near edge, the middle or the far edge may land on the line;
            // whichever comes closest within reach takes it.
            foreach (var place in new[] { 0, length / 2, length })
            {
                var distance = Math.Abs(at + place - worth);
                // The value returned is where the layer's near edge must sit for that part of it
                // to lie on the line.
                if (distance <= bestReach) { bestReach = distance; value = worth - place; line = worth; }
            }
        return (value, line);
    }

    // Free, each dragged side follows the pointer and the opposite side stays where
    // it is. Otherwise the layer keeps its pixel ratio: a corner scales from the
    // opposite corner, a middle grip from the opposite side's middle. Shift frees it.
    Rect Sized(Rect frame, Point at, bool free)
    {
        var s = ToShares(at);
        var left = _held is Grip.TopLeft or Grip.Left or Grip.BottomLeft;
        var right = _held is Grip.TopRight or Grip.Right or Grip.BottomRight;
        var top = _held is Grip.TopLeft or Grip.Top or Grip.TopRight;
        var bottom = _held is Grip.BottomLeft or Grip.Bottom or Grip.BottomRight;
        var marginX = 16.0 / frame.Width;
        var marginY = 16.0 / frame.Height;
        var minimum = marginX;
        // With no size to take a ratio from, the sides move freely too.
        if (free || _from.Width <= 0 || _from.Height <= 0)
        {
            var l = _from.X; var t = _from.Y; var r = _from.Right; var b = _from.Bottom;
            if (left) l = Math.Min(s.X, r - minimum);
            if (right) r = Math.Max(s.X, l + minimum);
            if (top) t = Math.Min(s.Y, b - marginY);
            if (bottom) b = Math.Max(s.Y, t + marginY);
            return new Rect(l, t, r - l, b - t);
        }
        // Pixel aspect of the layer as taken up: its width over its height in frame pixels. A
        // layer a quarter of a 1920-wide frame and a quarter of a 1080-tall one gives 480 / 270,
        // about 1.78. Scale below is a width in pixels, and dividing by this gives the height.
        var perPixel = (_from.Width * frame.Width) / (_from.Height * frame.Height);
        // A side grip takes the scale from its own axis, a corner from whichever is
        // furthest. The floor keeps sixteen pixels in each direction.
        var anchorX = right ? _from.X : left ? _from.Right : _from.X + _from.Width / 2;
        var anchorY = bottom ? _from.Y : top ? _from.Bottom : _from.Y + _from.Height / 2;
        double scale;
        // A corner compares the pointer's horizontal reach with its vertical reach turned into
        // width by the ratio, and takes the larger, so the corner never trails behind the pointer
        // on either axis.
        if ((left || right) && (top || bottom))
            scale = Math.Max(Math.Abs(s.X - anchorX) * frame.Width,
                Math.Abs(s.Y - anchorY) * frame.Height * perPixel);
        else if (left || right) scale = Math.Abs(s.X - anchorX) * frame.Width;
        else scale = Math.Abs(s.Y - anchorY) * frame.Height * perPixel;
        // The floor is sixteen pixels of width, or the width that gives sixteen pixels of height
        // when the layer is taller than wide, so neither side falls below sixteen pixels.
        scale = Math.Max(scale, Math.Max(16, 16 * perPixel));
        if (HeldBoxed)
        {
            // A box is not scaled past the frame's edges from its anchor.
            var room = (right ? 1 - anchorX : left ? anchorX : 2 * Math.Min(anchorX, 1 - anchorX)) * frame.Width;
            var highRoom = (bottom ? 1 - anchorY : top ? anchorY : 2 * Math.Min(anchorY, 1 - anchorY)) * frame.Height;
            // The cap never goes under one pixel, so a box whose anchor lies on the frame's edge
            // keeps a size and a ratio.
            scale = Math.Min(scale, Math.Max(Math.Min(room, highRoom * perPixel), 1));
        }
        var width = scale / frame.Width;
        var height = scale / perPixel / frame.Height;
        // The anchored side or middle stays put and the layer grows away from it; with no
        // horizontal grip held, the layer stays centred on its old middle.
        var x1 = right ? anchorX : left ? anchorX - width : anchorX - width / 2;
        var y = bottom ? anchorY : top ? anchorY - height : anchorY - height / 2;
        return new Rect(x1, y, width, height);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        if (Placed is not { Width: >= 1, Height: >= 1 } frame) return;
        // A transparent fill makes the whole area hit-testable.
        if (IsHitTestVisible)
            context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        if (_ghost is { } ghost)
            context.DrawRectangle(null, Hint, ToScreen(ghost).Deflate(0.5));
        // The layer under the pointer, outlined ahead of the press that would take it.
        if (_hovered != -1 && _hovered != _picked && PlaceOf(_hovered) is { } over)
            context.DrawRectangle(null, Hint, ToScreen(over).Deflate(0.5));
        // The note goes beneath the picked layer's frame.
        DrawNote(context, frame);
        if (PickedPlace is not { } place) return;
        var box = ToScreen(place);
        // Home's outline while a carried layer sits on it.
        if (_held == Grip.Inside && _atHome && Home is { } home)
            context.DrawRectangle(null, HomeLine, ToScreen(home).Deflate(0.5));
        // The lines a carried layer has snapped to, drawn across the frame.
        if (_held == Grip.Inside && _snapped is { } line)
        {
            if (line.X >= 0)
            {
                // Rounding and adding half a pixel puts the one-pixel line on a pixel centre, so
                // it draws sharp.
                var x = Math.Round(frame.X + line.X * frame.Width) + 0.5;
                context.DrawLine(Guide, new Point(x, frame.Y), new Point(x, frame.Bottom));
            }
            if (line.Y >= 0)
            {
                var y = Math.Round(frame.Y + line.Y * frame.Height) + 0.5;
                context.DrawLine(Guide, new Point(frame.X, y), new Point(frame.Right, y));
            }
        }
        context.DrawRectangle(null, Shadow, box);
        context.DrawRectangle(null, Line, box);
        foreach (var mark in CropOverlay.Marks(box))
            context.DrawRectangle(Handle, HandleEdge, mark);
        if (_tag is { } tag) DrawWords(context, tag, box, frame, 1);
    }

    string? _tag;

    /// <summary>A label drawn beside the picked layer's frame.</summary>
    public string? Tag
    {
        set { if (_tag != value) { _tag = value; InvalidateVisual(); } }
    }

    string? _note;
    Rect _noteOver;
    long _noteSince;
    DispatcherTimer? _noteTimer;

    /// <summary>A word drawn over a place and faded away within two seconds: the
    /// answer to a press that could not be acted on, shown at once.</summary>
    public void Note(string text, Rect over)
    {
        _note = text;
        _noteOver = over;
        // A new note restarts the clock, so its full two seconds count from now.
        _noteSince = Environment.TickCount64;
        (_noteTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(33), DispatcherPriority.Render,
            (_, _) => NoteTick())).Start();
        InvalidateVisual();
    }

    double NoteAge => (Environment.TickCount64 - _noteSince) / 1000.0;

    void NoteTick()
    {
        // The timer runs about thirty times a second only while a note lives, then stops itself.
        if (_note is null || NoteAge >= 2) { _note = null; _noteTimer?.Stop(); }
        InvalidateVisual();
    }

    void DrawWords(DrawingContext context, string text, Rect box, Rect frame, double opacity)
    {
        // White words on a dark rounded label.
        var words = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, new Typeface(TextElement.GetFontFamily(this)), 11,
            Brushes.White);
        // Kept on the frame, above the box, or below it where there is no room above.
        var width = Math.Ceiling(words.Width) + 14;
        // The upper bound is kept no lower than the left limit, so a label wider than the frame
        // sits at the left edge rather than clamping backwards.
        var x = Math.Clamp(box.X, frame.X + 2, Math.Max(frame.X + 2, frame.Right - width - 2));
        var y = box.Y - 18 - 5;
        if (y < frame.Y + 2) y = box.Bottom + 5;
        var label = new Rect(Math.Round(x), Math.Round(y), width, 18);
        using var faded = context.PushOpacity(opacity);
        context.DrawRectangle(new SolidColorBrush(Color.FromRgb(24, 24, 24), 0.94),
            new Pen(new SolidColorBrush(Colors.White, 0.14), 1), new RoundedRect(label.Deflate(0.5), 4));
        context.DrawText(words, new Point(label.X + 7, label.Y + (18 - words.Height) / 2));
    }

    void DrawNote(DrawingContext context, Rect frame)
    {
        if (_note is not { } text) return;
        var age = NoteAge;
        // Full strength for 1.4 seconds, then a straight fade to nothing over the last 0.6. At 1.7
        // seconds the opacity is 0.5.
        var opacity = age <= 1.4 ? 1 : Math.Max(0, 1 - (age - 1.4) / 0.6);
        if (opacity > 0) DrawWords(context, text, ToScreen(_noteOver), frame, opacity);
    }
}
