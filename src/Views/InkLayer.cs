using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Garmeza.Gui.Views;

/// <summary>
/// The scribble layer over a preview frame: strokes drawn on the frame, kept
/// as shares of it, with undo and redo. It takes no events while drawing is
/// off, so the frame's own clicks and scrubbing are untouched.
/// </summary>
public sealed class InkLayer : Control
{
    private readonly List<InkStroke> _strokes = new();
    /// <summary>
    /// The stroke under the pointer, in shares of the frame; null when nothing is being drawn.
    /// </summary>
    private List<Point>? _live;
    private readonly Stack<Change> _done = new();
    private readonly Stack<Change> _undone = new();
    private Cursor? _dot;
    /// <summary>
    /// The colour and pixel width _dot was built for; an empty colour marks the eraser ring.
    /// </summary>
    private (string, int) _dotFor;
    /// <summary>
    /// The last pointer position, kept so a change of colour, size or tool can redraw the cursor
    /// without a move.
    /// </summary>
    private Point? _pointerAt;
    private Bitmap? _dotPicture;

    public Func<Rect>? FrameOn { get; set; }
    public string Color
    {
        get;
        set
        {
            field = value;
            FollowCursor();
        }
    } = "#E5484D";
    public double Size
    {
        get;
        set
        {
            field = value;
            FollowCursor();
        }
    } = 0.013;
    public InkTool Tool
    {
        get;
        set
        {
            field = value;
            FollowCursor();
        }
    } = InkTool.Pen;
    public bool Arrow => Tool == InkTool.Arrow;
    /// <summary>Whether new strokes carry their outline.</summary>
    public bool Outline { get; set; } = true;

    /// <summary>Whether pointer events reach the layer. What is already there
    /// still shows either way.</summary>
    public bool Drawing
    {
        get;
        set
        {
            field = value;
            IsHitTestVisible = value;
            // Turning drawing off lands a rubbing as its change and drops a stroke in hand, so
            // nothing is left half-done.
            if (!value) { Settle(); _live = null; Cursor = null; }
            FollowCursor();
            InvalidateVisual();
        }
    }
    public IReadOnlyList<InkStroke> Strokes => _strokes;
    public bool HasInk => _strokes.Count > 0 || _live != null;

    /// <summary>The scribble changed: a stroke was added or taken off, or a
    /// change was undone, redone or cleared.</summary>
    public event Action? Changed;

    /// <summary>A new stroke was begun.</summary>
    public event Action? Started;

    public InkLayer()
    {
        IsHitTestVisible = false;
        ClipToBounds = true;
    }

    /// <summary>
    /// Whether there is anything to take back: a finished change, or a stroke
    /// still being drawn.
    /// </summary>
    public bool CanUndo => _done.Count > 0 || _live != null;

    /// <summary>Put a saved scribble on the still. It does not count as a change
    /// (nothing was saved away), and it takes back no further than that.</summary>
    public void Load(IEnumerable<InkStroke> strokes)
    {
        _strokes.Clear();
        _strokes.AddRange(strokes);
        // A stroke in hand and a rubbing both belong to the scribble being replaced, so neither
        // carries over.
        _live = null;
        _rubbed = null;
        _done.Clear();
        _undone.Clear();
        InvalidateVisual();
    }

    /// <summary>Takes back the last thing drawn or rubbed off, or the stroke
    /// still being drawn. Says whether there was anything to take back.</summary>
    public bool Undo()
    {
        Settle();
        // A stroke in hand goes first and leaves the stacks as they are, since it was never pushed
        // as a change.
        if (_live != null) { _live = null; InvalidateVisual(); return true; }
        if (!_done.TryPop(out var change)) return false;
        Apply(change, back: true);
        _undone.Push(change);
        return true;
    }

    public bool Redo()
    {
        Settle();
        // Redo is refused while a stroke is in hand, because landing that stroke would clear what
        // redo could bring back.
        if (_live != null || !_undone.TryPop(out var change)) return false;
        Apply(change, back: false);
        _done.Push(change);
        return true;
    }

    /// <summary>Wipes the scribble as one change, so one undo brings it all
    /// back. Says whether there was anything to clear.</summary>
    public bool Clear()
    {
        Settle();
        _live = null;
        if (_strokes.Count == 0) { InvalidateVisual(); return false; }
        // Every stroke goes with its index, so undoing puts each back where it was.
        Take(new Change(Added: false, _strokes.Select((stroke, at) => (at, stroke)).ToList()));
        return true;
    }

    /// <summary>Lands a rubbing in progress as its change, so nothing sits
    /// between the stacks.</summary>
    private void Settle() { if (_rubbed != null) Finish(null); }

    /// <summary>Applies a new change and makes it the one to undo next,
    /// dropping whatever could have been redone.</summary>
    private void Take(Change change) { Apply(change, back: false); _done.Push(change); _undone.Clear(); }

    /// <summary>Puts a change on or takes it off, at the positions it holds:
    /// an undone rub goes back where it was, not on top.</summary>
    private void Apply(Change change, bool back)
    {
        // Added on the way forward or taken off on the way back both mean insert; the other two
        // cases mean remove.
        if (change.Added != back)
            // Lowest index first, so each stroke lands where it was.
            foreach (var (at, stroke) in change.Strokes.OrderBy(one => one.at))
                _strokes.Insert(Math.Min(at, _strokes.Count), stroke);
        else
            // Highest index first, so taking one off does not shift the ones
            // still to go.
            foreach (var (at, _) in change.Strokes.OrderByDescending(one => one.at))
                if (at < _strokes.Count) _strokes.RemoveAt(at);
        InvalidateVisual();
        Changed?.Invoke();
    }

    /// <summary>
    /// The frame on screen right now, asked for each time. Points are stored
    /// as shares of it rather than of the layer, so strokes follow the frame
    /// wherever it is laid out.
    /// </summary>
    private Rect Frame => FrameOn?.Invoke() ?? default;
    /// <summary>
    /// For example, x 150 on a frame at x 100 that is 200 wide gives the share 0.25.
    /// </summary>
    private Point Share(Point at, Rect frame) => new((at.X - frame.X) / frame.Width, (at.Y - frame.Y) / frame.Height);
    /// <summary>
    /// The stroke on the pointer right now, built the way a finished one is:
    /// one point list and the settings it is drawn by, so what is watched
    /// while drawing is what is kept.
    /// </summary>
    private InkStroke? Live => _live is { Count: > 0 } live ? new(Color, Size, Arrow, live.ToArray(), Outline) : null;

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!Drawing) return;
        var point = e.GetCurrentPoint(this);
        var frame = Frame;
        e.Handled = true;
        // The press is handled even when ignored, so a click beside the frame while drawing never
        // reaches the frame below.
        if (!point.Properties.IsLeftButtonPressed || frame.Width < 1 || frame.Height < 1 || !frame.Contains(point.Position))
            return;
        e.Pointer.Capture(this);
        if (Tool == InkTool.Eraser)
        {
            // An empty rubbing, not null: it stays open until release and gathers every stroke
            // passed over.
            _rubbed = [];
            Rub(point.Position, frame);
            return;
        }
        Started?.Invoke();
        _live = [Share(point.Position, frame)];
        InvalidateVisual();
    }

    /// <summary>
    /// The colour, size and tool the next stroke will be drawn with, shown as
    /// the pointer over the frame: a drop of actual size with its outline, or
    /// the eraser's ring. None of it when drawing is off, and an ordinary
    /// arrow whenever the pointer is not over the frame.
    /// </summary>
    private void FollowCursor(Point? at = null)
    {
        if (at is { } where) _pointerAt = where;
        if (!Drawing) return;
        var frame = Frame;
        if (frame.Width < 1 || frame.Height < 1 || _pointerAt is not { } point || !frame.Contains(point))
        { Cursor = null; return; }

        var scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
        var marker = Tool != InkTool.Eraser;
        var colour = marker ? Color : "";
        // For example, size 0.013 on a 1000-pixel short side at scaling 1 rounds to 13 pixels; the
        // result is always held between 7 and 64.
        var across = (int)(marker
            ? Math.Clamp(Math.Round(Size * Math.Min(frame.Width, frame.Height) * scale), 7, 64)
            : Math.Round(12 * scale + 6));
        // Rebuilt only when the pointer's look actually changes, not on every
        // move, and the old cursor and bitmap go only once the new ones are set.
        if (_dot is null || _dotFor != (colour, across))
        {
            var (dot, bitmap) = Dot(colour, across);
            var previous = _dot;
            var kept = _dotPicture;
            _dot = dot;
            _dotPicture = bitmap;
            _dotFor = (colour, across);
            Cursor = dot;
            previous?.Dispose();
            kept?.Dispose();
        }
        else if (!ReferenceEquals(Cursor, _dot))
            Cursor = _dot;
    }

    /// <summary>A round drop at the ink's own size with the renderer's outline,
    /// or the eraser's ring, as a cursor with its hot spot in the middle, and
    /// the bitmap it was made from.</summary>
    private static (Cursor?, Bitmap?) Dot(string hex, int across)
    {
        // Off the platform a Bitmap needs (headless tests, ci), nothing at all:
        // never a thrown exception out of pointer entry.
        try { return Paint(hex, across); }
        catch { return (new Cursor(StandardCursorType.Arrow), null); }
    }

    private static (Cursor, Bitmap?) Paint(string hex, int across)
    {
        // Four pixels of margin leave room for the outline pen beyond the drop's edge.
        var side = across + 4;
        var size = new PixelSize(side, side);
        var picture = new RenderTargetBitmap(size, new Vector(96, 96));
        using (var context = picture.CreateDrawingContext())
        {
            var centre = new Point(side / 2.0, side / 2.0);
            if (hex.Length == 0)
            {
                // The eraser: just a ring, nothing to render in it.
                context.DrawEllipse(null, new Pen(new SolidColorBrush(Colors.Black, 0.6), 3),
                    centre, across / 2.0 - 1, across / 2.0 - 1);
                context.DrawEllipse(null, new Pen(Brushes.White, 1.5),
                    centre, across / 2.0 - 1, across / 2.0 - 1);
            }
            else
            {
                // An unreadable colour draws white instead of throwing.
                var colour = Avalonia.Media.Color.TryParse(hex, out var parsed) ? parsed : Colors.White;
                context.DrawEllipse(new SolidColorBrush(colour), new Pen(InkPen.OutlineOf(colour), 1.5),
                    centre, across / 2.0, across / 2.0);
            }
        }
        // The bitmap is handed back as well, to be disposed once the cursor it made is replaced.
        return (new Cursor(picture, new PixelPoint(side / 2, side / 2)), picture);
    }

    /// <summary>
    /// One step of undo: strokes added or taken off, each with its place in
    /// the list. A rubbing is one change, so one undo puts back all it took.
    /// </summary>
    private sealed record Change(bool Added, IReadOnlyList<(int at, InkStroke stroke)> Strokes);

    /// <summary>The taken-off strokes of a rubbing in progress, each with where
    /// it came off; together they go back as ONE change. None while not
    /// rubbing.</summary>
    List<(int at, InkStroke stroke)>? _rubbed;

    private void Finish(IPointer? pointer)
    {
        if (_rubbed is { } erased)
        {
            // Cleared before capture is let go, since letting go can raise capture lost, which
            // calls here again.
            _rubbed = null;
            pointer?.Capture(null);
            // Pushed without Take: the strokes are already off the list, so applying them again
            // would remove others.
            if (erased.Count > 0) { _done.Push(new(false, Placed(erased))); _undone.Clear(); }
            return;
        }
        if (Live is not { } stroke) return;
        _live = null;
        pointer?.Capture(null);
        // An arrow needs a drag: a click alone would leave a head with no stem.
        if (!stroke.Arrow || stroke.Points.Count > 1) Take(new Change(Added: true, [(_strokes.Count, stroke)]));
        else InvalidateVisual();
    }
    /// <summary>
    /// Where each rubbed-off stroke has to go back so that putting them in,
    /// lowest first, rebuilds the list as it was: each was taken from the list
    /// as it stood after the ones before it, so every one already placed at or
    /// below it moves it up by one.
    /// </summary>
    private static List<(int at, InkStroke stroke)> Placed(List<(int at, InkStroke stroke)> taken)
    {
        var placed = new List<(int at, InkStroke stroke)>();
        foreach (var (at, stroke) in taken)
        {
            var shown = at;
            // For example, strokes taken from 2 and then 2 go back at 2 and 3.
            foreach (var (queued, _) in placed.OrderBy(one => one.at))
                if (queued <= shown) shown++;
            placed.Add((shown, stroke));
        }
        return placed;
    }

    /// <summary>
    /// Takes off every stroke within reach of the pointer, topmost first, so
    /// passing over two overlapping ones takes both.
    /// </summary>
    private void Rub(Point at, Rect frame)
    {
        var shorter = Math.Min(frame.Width, frame.Height);
        for (var index = _strokes.Count - 1; index >= 0; index--)
        {
            var stroke = _strokes[index];
            // The reach is half the stroke's drawn width on this frame, plus six pixels of slack.
            if (!Near(stroke, at, frame, stroke.Size * shorter / 2 + 6)) continue;
            _strokes.RemoveAt(index);
            // _rubbed is null only when Rub runs outside a rubbing, and then nothing is recorded.
            _rubbed?.Add((index, stroke));
            InvalidateVisual();
            Changed?.Invoke();
        }
    }

    /// <summary>Whether the pointer is within reach of the stroke: an arrow by
    /// its straight stem from first point to last, a single point by its
    /// distance.</summary>
    static bool Near(InkStroke stroke, Point at, Rect frame, double reach)
    {
        Point Rehydrate(Point share) => new(frame.X + share.X * frame.Width, frame.Y + share.Y * frame.Height);
        Point[] end = stroke.Arrow && stroke.Points.Count > 1 ? [Rehydrate(stroke.Points[0]),
                Rehydrate(stroke.Points[^1])]
            : stroke.Points.Select(Rehydrate).ToArray();
        // A stroke of a single point is tested by distance, as it has no segment.
        if (end.Length == 1) return Distance(at, end[0]) <= reach;
        for (var i = 1; i < end.Length; i++)
            if (ToSegment(at, end[i - 1], end[i]) <= reach) return true;
        return false;
    }

    static double Distance(Point a, Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    static double ToSegment(Point p, Point a, Point b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var length = dx * dx + dy * dy;
        // Clamped to the ends, so a point beyond either end of the segment measures to that end; a
        // zero-length segment measures to its start.
        var fraction = length > 0 ? Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / length, 0, 1) : 0;
        return Distance(p, new(a.X + fraction * dx, a.Y + fraction * dy));
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // The cursor follows even with no button down, which is how the look is kept up to date on
        // hover.
        FollowCursor(e.GetPosition(this));
        var frame = Frame;
        if (frame.Width < 1 || frame.Height < 1) return;
        var position = e.GetPosition(this);
        if (_rubbed != null)
        {
            Rub(position, frame);
            e.Handled = true;
            return;
        }
        if (_live is not { } stroke) return;
        // A move too small to see adds nothing; an arrow keeps only its tail
        // and the latest head.
        var last = stroke[^1];
        // Compared in screen pixels, not shares, so the skipped distance does not depend on the
        // frame's size.
        if (Math.Abs(position.X - (frame.X + last.X * frame.Width)) < 1.5
            && Math.Abs(position.Y - (frame.Y + last.Y * frame.Height)) < 1.5)
            return;
        var share = Share(position, frame);
        // An arrow keeps just two points: its first point and the latest one, which replaces the
        // second.
        if (Arrow && stroke.Count > 1) stroke[^1] = share;
        else stroke.Add(share);
        e.Handled = true;
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        Finish(e.Pointer);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Capture can end with no release ever arriving; the stroke in hand
        // is finished all the same.
        Finish(null);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // While drawing, the transparent fill lets presses anywhere on the layer be taken, even
        // where there is no ink.
        if (Drawing) context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        // Drawn by the same pen as the saved scribble, over the frame only.
        var frame = Frame;
        if (frame.Width < 1 || frame.Height < 1 || !HasInk) return;
        using var clip = context.PushClip(frame);
        // The live stroke is drawn last, over the rest, just as it will stand once added to the
        // end of the list.
        InkPen.Draw(context, Live is { } live ? _strokes.Append(live) : _strokes, frame);
    }
}
