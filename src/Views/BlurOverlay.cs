using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Garmeza.Gui.Media;

namespace Garmeza.Gui.Views;

// Boxes drawn over a picture for the parts of it to be blurred. New ones are drawn by
// dragging; one picked box can be moved, resized or removed.
public sealed class BlurOverlay : Control
{
    IReadOnlyList<PixelRect> _parts = [];
    Rect _place = new(0, 0, 1, 1);

    public PixelSize Picture { get; set; }

    // Where the picture sits inside its frame, as fractions of the frame.
    public Rect Place { set { if (_place != value) { _place = value; InvalidateVisual(); } } }

    // The part of the picture that is on screen, as fractions of it, where the picture is
    // shown only in part.
    public Rect? Part
    {
        set
        {
            if (_part != value)
            {
                _part = value;
                InvalidateVisual();
            }
        }
    }
    Rect? _part;

    // How many quarter turns the picture has been given; the boxes turn with it.
    public int Turns
    {
        // Kept in 0 to 3 for negative turns too: -1 gives 3.
        set { var left = (value % 4 + 4) % 4; if (_turns != left) { _turns = left; InvalidateVisual(); } }
    }
    int _turns;

    // How far the picture has been turned, as an angle in degrees. The boxes lean with the
    // picture so they frame the same part of it.
    public double Tilt
    {
        set { if (_tilt != value) { _tilt = value; InvalidateVisual(); } }
    }
    double _tilt;

    // The matrix that sets the box where the leaning has put it: turned about the middle of
    // the picture and scaled as the picture is. One definition for both directions, so a
    // corner grabbed and the corner drawn through that point are the same corner.
    Matrix Leaned
    {
        get
        {
            // No lean, or no picture to lean about, leaves the boxes where they are.
            if (System.Math.Abs(_tilt) < 1e-9 || Picture.Width <= 0 || Picture.Height <= 0)
                return Matrix.Identity;

            var center = Placed.Center;
            // The same scale the picture is given while leaning, so a box keeps its place on the
            // picture.
            var scale = Pixelate.Cover(_tilt, Picture);
            return Matrix.CreateTranslation(-center.X, -center.Y) * Matrix.CreateScale(scale, scale)
                * Matrix.CreateRotation(_tilt * System.Math.PI / 180) * Matrix.CreateTranslation(center.X, center.Y);
        }
    }

    /// <summary>
    /// A point taken back through the lean; where the matrix cannot be inverted the point is used
    /// as it is.
    /// </summary>
    Point Unleaned(Point at) => Leaned.TryInvert(out var set) ? at.Transform(set) : at;

    // The boxes, in the picture's pixels. None while nothing has been found.
    public IReadOnlyList<PixelRect> Parts
    {
        // A pick past the end of the new list is dropped, so it never indexes a box that is gone.
        set { _parts = value; if (Picked >= _parts.Count) Picked = -1; InvalidateVisual(); }
    }

    // Which of the boxes has the frame with handles drawn on it and can be dragged.
    public int Picked { get; private set; } = -1;

    // A box that has just been drawn.
    public event System.Action<PixelRect>? Drawn;

    // A box being dragged, the end of a drag, and a box taken off with its remove mark.
    public event System.Action<int, PixelRect>? Moved;
    public event System.Action? Let;
    public event System.Action<int>? Removed;

    // Whether drawn boxes reach the picture at all. While off, a click passes through to
    // whatever is beneath.
    public bool Using
    {
        get => IsVisible;
        set
        {
            // Any drag or draw under way is dropped, whether the overlay is turned on or off.
            _drawFrom = null;
            _box = null;
            IsVisible = value;
            IsHitTestVisible = value;
            if (!value)
                Picked = -1;
            InvalidateVisual();
        }
    }

    // The box being dragged, while one is.
    CropBox? _box;

    // Where a new box is being drawn from and to, in this overlay's own space.
    Point? _drawFrom;
    Point _drawTo;

    // The grip the cursor was last set for.
    CropGrip _under;
    Rect? _shown;

    static readonly IPen Outline = new Pen(new SolidColorBrush(Colors.White, 0.7), 1, new DashStyle([4, 3], 0));

    // Picks one of the boxes, or none for an index outside the list.
    public void Pick(int index)
    {
        Picked = index >= 0 && index < _parts.Count ? index : -1;
        InvalidateVisual();
    }

    // The area of this overlay the picture is shown in, where the caller knows it.
    public Rect? Shown
    {
        set
        {
            if (_shown != value)
            {
                _shown = value;
                InvalidateVisual();
            }
        }
    }

    // Where the picture is, in this overlay's own space: the frame, narrowed to the place set
    // for it. Empty while nothing is known yet.
    public Rect Placed
    {
        get
        {
            var frame = Frame;
            // A frame under one unit wide counts as nothing known.
            return frame.Width < 1 ? default
                : new Rect(frame.X + _place.X * frame.Width, frame.Y + _place.Y * frame.Height,
                    _place.Width * frame.Width, _place.Height * frame.Height);
        }
    }

    // The frame the picture is shown in: the area the caller gave where there is one, else
    // the picture fitted into this overlay and centred.
    Rect Frame
    {
        get
        {
            if (Picture.Width <= 0 || Picture.Height <= 0 || Bounds.Width < 1 || Bounds.Height < 1)
                return default;
            // A given area counts only when it is at least one unit each way.
            if (_shown is { Width: >= 1, Height: >= 1 } shown)
                return shown;

            var size = Compositing.Fit(new Size(Picture.Width, Picture.Height), Bounds.Size);
            return new Rect((Bounds.Width - size.Width) / 2, (Bounds.Height - size.Height) / 2, size.Width, size.Height);
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Only the left button starts anything, and only once the picture has a size.
        if (!Using || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || Picture.Width <= 0)
            return;

        var at = Unleaned(e.GetPosition(this));
        var picked = ToPicture(at);
        // Taken even where nothing is then done, so the press never reaches what is beneath.
        e.Handled = true;

        // The picked box, where there is one: its remove mark, then its own edges.
        if (Picked >= 0)
        {
            // The mark is grown by 3 each way so a near miss still counts.
            var mark = MarkOf(ToScreen(_parts[Picked])).Inflate(3);
            if (mark.Contains(at))
            {
                var removed = Picked;
                Picked = -1;
                Removed?.Invoke(removed);
                InvalidateVisual();
                return;
            }

            // A grip on the picked box comes before any box under the point, so the picked one
            // stays in hand where boxes overlap.
            if (BoxOf(Picked) is var own && own.At(picked, PictureSlack()) is { } grip and not CropGrip.None)
            {
                _box = own;
                own.Begin(grip, picked);
                e.Pointer.Capture(this);
                return;
            }
        }

        // A box that has been found can be moved, so picking one of them happens before
        // anything is drawn.
        var hit = PartAt(picked);
        if (hit >= 0)
        {
            Picked = hit;
            _box = BoxOf(hit);
            // A box picked this way is always moved whole, never resized, on this first press.
            _box.Begin(CropGrip.Inside, picked);
            e.Pointer.Capture(this);
            InvalidateVisual();
            return;
        }

        // What is left is a new box, and any one that had been picked has been handled when
        // the point was on it, so there is nothing to keep.
        Picked = -1;
        _drawFrom = at;
        _drawTo = at;
        // Captured so the drag keeps coming here when the pointer leaves the overlay.
        e.Pointer.Capture(this);
        InvalidateVisual();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (!Using)
            return;

        var at = Unleaned(e.GetPosition(this));
        // Moved is raised on every step of a drag, with the box's new bounds.
        if (_box is { Holding: true } box && Picked >= 0)
        {
            box.DragTo(ToPicture(at), e.KeyModifiers);
            Moved?.Invoke(Picked, box.Box);
            InvalidateVisual();
            e.Handled = true;
        }
        else if (_drawFrom is not null)
        {
            _drawTo = at;
            InvalidateVisual();
            e.Handled = true;
        }
        else
            ShowCursor(at);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_box is { Holding: true } box)
        {
            box.End();
            _box = null;
            e.Pointer.Capture(null);
            e.Handled = true;
            // Let follows every finished drag, moved or not.
            Let?.Invoke();
            return;
        }
        else if (_drawFrom is { } from)
        {
            _drawFrom = null;
            e.Pointer.Capture(null);
            e.Handled = true;
            InvalidateVisual();
            // Where the mouse stopped is the other corner of the box.
            var drawn = RegionOf(from, Unleaned(e.GetPosition(this)));
            // A click or a tiny drag draws nothing: a box has to be at least 8 pixels each way.
            if (drawn.Width >= 8 && drawn.Height >= 8)
                Drawn?.Invoke(drawn);
            return;
        }
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Capture can be lost with no release, as when the window loses focus; the drag still ends
        // and Let is still raised.
        if (_box is { Holding: true } box)
        {
            box.End();
            Let?.Invoke();
        }

        // A box being drawn is dropped here without raising Drawn.
        _box = null;
        _drawFrom = null;
        InvalidateVisual();
    }

    void ShowCursor(Point point)
    {
        var picked = ToPicture(point);
        // Only the picked box has grips; other boxes give Inside at most.
        var grip = Picked >= 0 ? BoxOf(Picked).At(picked, PictureSlack()) : CropGrip.None;
        // Inside a box already found, which is moved rather than drawn over, so it shows the
        // same cursor a grabbed box does.
        if (grip == CropGrip.None && PartAt(picked) >= 0)
            grip = CropGrip.Inside;

        // The hand while the pointer is over the remove mark, whatever there is under it.
        if (Picked >= 0)
        {
            var mark = MarkOf(ToScreen(_parts[Picked])).Inflate(3);
            if (mark.Contains(point))
            {
                Cursor = new Cursor(StandardCursorType.Hand);
                _under = CropGrip.None;
                return;
            }
        }

        // Nothing to change while the pointer stays over the same grip.
        if (_under == grip && Cursor is not null)
            return;

        _under = grip;
        Cursor = new Cursor(grip switch
        {
            CropGrip.Inside => StandardCursorType.SizeAll,
            CropGrip.TopLeft  => StandardCursorType.TopLeftCorner,
            CropGrip.TopRight  => StandardCursorType.TopRightCorner,
            CropGrip.BottomLeft => StandardCursorType.BottomLeftCorner,
            CropGrip.BottomRight  => StandardCursorType.BottomRightCorner,
            CropGrip.Right or CropGrip.Left  => StandardCursorType.SizeWestEast,
            CropGrip.Top or CropGrip.Bottom    => StandardCursorType.SizeNorthSouth,
            _              => StandardCursorType.Cross,
        });
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        if (!Using)
            return;

        // Filled, if only with nothing, so every point of the overlay takes the pointer.
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));

        // The clip is pushed only where an area has been given.
        using var clipping = _shown is not null ? context.PushClip(new Rect(Bounds.Size)) : (DrawingContext.PushedState?)null;

        // Boxes are drawn through the lean, and points are taken back through its inverse, so both
        // use the same matrix.
        using var leaned = context.PushTransform(Leaned);
        DrawParts(context);
    }

    // One box is the candidate for what a drag does; the rest are drawn quietly, so they
    // cannot be missed.
    static readonly IPen HandleEdge = new Pen(new SolidColorBrush(Colors.Black, 0.45), 1);
    static readonly IBrush Handle = new SolidColorBrush(Color.FromRgb(245, 245, 245), 1);
    const double MarkSize = 9;
    const double MarkInset = 3;

    /// <summary>
    /// An 18 by 18 square whose centre is 9 left of the box's right edge and 3 above its top edge,
    /// so the circle of radius 9 stands just above the box.
    /// </summary>
    static Rect MarkOf(Rect shown) => new(shown.Right - MarkSize + MarkInset, shown.Y - MarkSize - MarkInset, 18, 18);

    void DrawParts(DrawingContext context)
    {
        for (var i = 0; i < _parts.Count; i++)
            if (i != Picked)
                context.DrawRectangle(null, Outline, ToScreen(_parts[i]));

        if (Picked >= 0 && Picked < _parts.Count)
        {
            // While held, the box is drawn from the drag rather than from the list, which holds it
            // only once the caller hands it back.
            var shown = ToScreen(_box is { Holding: true } ? _box.Box : _parts[Picked]);
            context.DrawRectangle(null, CropOverlay.Edge, shown);
            foreach (var mark in CropOverlay.Marks(shown))
                context.DrawRectangle(Handle, HandleEdge, mark);

            // The X in a circle at the top right takes the box off the list.
            var cross = MarkOf(shown);
            context.DrawEllipse(new SolidColorBrush(Color.FromRgb(32, 32, 32)), new Pen(Handle, 1.25), cross.Center, MarkSize, MarkSize);
            var strokes = new Pen(Handle, 1.5);
            const double reach = MarkSize * 0.4;
            context.DrawLine(strokes, cross.Center + new Vector(-reach, -reach), cross.Center + new Vector(reach, reach));
            context.DrawLine(strokes, cross.Center + new Vector(-reach, reach), cross.Center + new Vector(reach, -reach));
        }

        if (_drawFrom is { } from)
            context.DrawRectangle(null, CropOverlay.Edge, new Rect(from, _drawTo));
    }

    // ---- picture transforms ----

    // Where a point of the overlay is in the picture, in its pixels, with the picture's turns
    // undone.
    PixelPoint ToPicture(Point at)
    {
        var shown = Placed;
        if (shown.Width < 1 || shown.Height < 1)
            return default;

        var part = PartShown;
        // Fractions of the shown picture are turned back to the picture's upright way before the
        // shown part is mapped into the whole.
        var (ux, uy) = Upright((at.X - shown.X) / shown.Width, (at.Y - shown.Y) / shown.Height);

        return new PixelPoint(
            (int)System.Math.Round((part.X + ux * part.Width) * Picture.Width),
            (int)System.Math.Round((part.Y + uy * part.Height) * Picture.Height));
    }

    // The part of the picture that is shown, as fractions of it; the whole picture where no
    // part has been set.
    Rect PartShown => _part is { Width: > 0, Height: > 0 } part ? part : new Rect(0, 0, 1, 1);

    (double X, double Y) Upright(double u, double v) => _turns switch
    {
        1 => (v, 1 - u),
        2 => (1 - u, 1 - v),
        3 => (1 - v, u),
        _ => (u, v),
    };
    (double X, double Y) Turned(double x, double y) => _turns switch
    {
        1 => (1 - y, x),
        2 => (1 - x, 1 - y),
        3 => (y, 1 - x),
        _ => (x, y),
    };

    Rect ToScreen(PixelRect part)
    {
        var shown = Placed;
        if (shown.Width < 1 || Picture.Width <= 0 || Picture.Height <= 0) return default;
        var portion = PartShown;
        (double X, double Y) OnShown(double x, double y) =>
            Turned((x / Picture.Width - portion.X) / portion.Width, (y / Picture.Height - portion.Y) / portion.Height);
        var (ax, ay) = OnShown(part.X, part.Y);
        var (bx, by) = OnShown(part.Right, part.Bottom);
        // Turning can swap the corners, so each side is taken from the smaller and larger of the
        // two.
        return new Rect(new Point(shown.X + System.Math.Min(ax, bx) * shown.Width,
                                  shown.Y + System.Math.Min(ay, by) * shown.Height),
                        new Point(shown.X + System.Math.Max(ax, bx) * shown.Width,
                                  shown.Y + System.Math.Max(ay, by) * shown.Height));
    }

    // The box drawn between two points, in the picture's pixels and kept inside the picture.
    PixelRect RegionOf(Point from, Point to)
    {
        // Upright and whole: the plain mapping is used.
        if (_part is null && _turns == 0)
            return Pixelate.Region(from, to, Placed, Picture, 0);

        // Where the picture is shown in part or turned, both corners are taken back to the
        // picture first.
        var a = ToPicture(from);
        var b = ToPicture(to);
        var left = System.Math.Clamp(System.Math.Min(a.X, b.X), 0, Picture.Width);
        var top = System.Math.Clamp(System.Math.Min(a.Y, b.Y), 0, Picture.Height);
        var right = System.Math.Clamp(System.Math.Max(a.X, b.X), 0, Picture.Width);
        var bottom = System.Math.Clamp(System.Math.Max(a.Y, b.Y), 0, Picture.Height);
        // Clamped corners can meet, giving a box with no width or height, which the 8 pixel rule
        // then rejects.
        return new PixelRect(left, top, right - left, bottom - top);
    }

    // How far from a box's edges, in the picture's pixels, a grab still takes hold of it:
    // 11 pixels of the overlay.
    double PictureSlack()
    {
        var shown = Placed;
        if (shown.Width < 1 || shown.Height < 1)
            return 11;
        var portion = PartShown;
        var on = _turns % 2 == 1;
        // Measured the way the frame is measured, turned sideways where the picture is.
        return 11 * System.Math.Max(portion.Width * Picture.Width / (on ? shown.Height : shown.Width),
                                    portion.Height * Picture.Height / (on ? shown.Width : shown.Height));
    }

    // The last of the boxes the point is in, or -1 for none.
    int PartAt(PixelPoint at)
    {
        // Searched from the end because later boxes are drawn over earlier ones.
        for (var i = _parts.Count - 1; i >= 0; i--)
        {
            var part = _parts[i];
            if (at.X >= part.X && at.X <= part.Right && at.Y >= part.Y && at.Y <= part.Bottom)
                return i;
        }

        return -1;
    }

    // A box to drag, set to one of the parts and never smaller than 8 pixels each way.
    CropBox BoxOf(int index)
    {
        var box = new CropBox(Picture) { SmallestWidth = 8, SmallestHeight = 8 };
        box.Use(_parts[index], 0);
        return box;
    }
}
