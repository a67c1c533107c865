/*
 * Implements part of the Timeline control: backdrop and frame settings, carrying a held clip from
 * one lane to another, drawing the drop zones for incoming files, tidying clips after every edit,
 * and the zoomed view with its scroll bar. CarryAcross asks CarryTarget where the pointer is,
 * moves the piece and then runs Hold, which clamps, sorts and spaces the clips. Changed wraps Hold
 * with a position clamp and Refit. The view state shares _viewFrom and _viewSpan: a zero span
 * means the whole view is shown. ShowOut takes over from ShowView when a zoom-out goes past the
 * content while Positioning.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Input.TextInput;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Garmeza.Gui.Settings;
using System;
using System.Collections.Generic;
using System.Globalization;
using static System.Globalization.CultureInfo;

namespace Garmeza.Gui.Views;

/// <summary>
/// Each layer is a stack of clips laid in time. They share one lane while they line up
/// end to end, and each clip can be moved: dragging one past the lanes opens a
/// lane of its own, and a clip dragged over another lane is carried onto it.
/// </summary>
public sealed partial class Timeline : Control
{
    public double BackdropDark
    {
        get => _backdropDark;
        set
        {
            // The value is clamped to 0..1, and a change smaller than 1e-9 is ignored, so
            // LayersChanged runs only on a real change.
            var dark = Math.Clamp(value, 0, 1);
            if (Math.Abs(dark - _backdropDark) < 1e-9) return;
            _backdropDark = dark;
            LayersChanged();
        }
    }

    /// <summary>
    /// Grows linearly with the blur: a blur of 0 gives 0.4, the default of 0.5 gives 1.0, and a
    /// blur of 1 gives 1.6.
    /// </summary>
    public double BackdropReach => 0.4 + 1.2 * _backdropBlur;

    public void ResetFrame()
    {
        FrameAspect = 0;
        _croppedAspect = 0;
        _portraitLook = null;
        _backdropBlur = 0.5;
        _backdropDark = 0.25;
        LayersChanged();
    }

    /// <summary>
    /// Returns where content of aspect `shape` sits inside the frame, in 0..1 units and centered.
    /// For example, with a frame of 16/9 ≈ 1.778 and a shape of 2.0, the ratio is 1.125: the
    /// content takes the full width, its height is 1/1.125 ≈ 0.889 and its top is at ≈ 0.056. A
    /// shape of zero or less, or one within 0.2% of the frame, fills the whole frame.
    /// </summary>
    private Rect FillPlace(double shape)
    {
        var frame = FrameShape;
        if (shape <= 0) return new Rect(0, 0, 1, 1);
        var ratio = shape / frame;
        if (Math.Abs(ratio - 1) < 0.002) return new Rect(0, 0, 1, 1);
        return ratio >= 1
            ? new Rect(0, (1 - 1 / ratio) / 2, 1, 1 / ratio)
            : new Rect((1 - ratio) / 2, 0, ratio, 1);
    }

    /// <summary>
    /// Returns (null, index) to open a new lane, (line, -1) to move onto an existing lane, or null
    /// to stay put. Above the rows it opens a lane on top, and below them it opens one at index 0.
    /// It returns null when the current lane is already the one this drag made there and it holds
    /// only this piece, so the clip doesn't keep spawning lanes.
    /// </summary>
    private (Line Onto, int Index)? CarryTarget(double y)
    {
        var top = _lines.Count - 1;
        if (y < 22 || OnInputsRow(y) || OnWebcamRow(y) || OnCaptionsRow(y))
        {
            if (_line != _lines[top] || _madeByCarry != _line || _pieces.Count != 1)
                return (null, _lines.Count);
            return null;
        }
        if (y > 22 + RowsShown)
        {
            if (!_madeUnder || _madeByCarry != _line || _pieces.Count != 1)
                return (null, 0);
            return null;
        }
        var line = LineAtY(y);
        if (line == null || line == _line) return null;
        return (line, -1);
    }

    private bool CarryAcross(Point point)
    {
        var piece = _holding;
        // Only a single picked piece that still sits on the current lane can be carried.
        if (piece == null || PickedCount > 1 || !_pieces.Contains(piece) || CarryTarget(point.Y) is not { } target)
            return false;

        var from = _line;
        var (pieces, spots, starts) = _carryFrom ?? CarryFrom();
        var left = pieces.ToList();
        var leftSpots = spots.ToList();
        // The lane is first restored to its state from before the drag, and then the piece is
        // taken out. On a magnetic lane the gap closes through TakeOutOf and Relay; otherwise the
        // piece is simply removed.
        PutBack(pieces, starts);
        int index;
        if (Magnetic(piece) && (index = left.IndexOf(piece)) >= 0)
        {
            TakeOutOf(left, leftSpots, index);
            _pieces.Clear();
            _pieces.AddRange(left);
            Relay(leftSpots);
        }
        else
        {
            _pieces.Remove(piece);
        }

        var onto = target.Onto;
        if (onto == null)
        {
            onto = new Line { Muted = from.Muted.ToArray() };
            // A new lane copies the mute flags of the lane it came from. A new bottom lane for a
            // clip without sound goes to BaseIndex instead of index 0.
            _lines.Insert(target.Index == 0 && !piece.Sound ? BaseIndex : target.Index, onto);
        }
        // The start keeps the offset at which the clip was grabbed and never goes below 0.
        // FreeSpot then places it on the target lane, and the insert index counts the earlier
        // pieces so the list stays in time order.
        var start = Math.Max(0, SecondsFree(point.X) - _grabbed);
        On(onto, () =>
        {
            piece.At = FreeSpot(start, piece.Length);
            piece.Home = onto;
            _pieces.Insert(_pieces.Count(other => other.At < piece.At), piece);
        });
        if (_lines.Contains(from))
        {
            On(from, Hold);
            // A lane that this drag created disappears again once the clip leaves it empty.
            if (from.Pieces.Count == 0 && from == _madeByCarry) _lines.Remove(from);
        }
        if (target.Onto == null) _madeUnder = target.Index == 0;
        // Records which lane the drag created. Leaving that lane for an existing one clears the
        // record.
        _madeByCarry = target.Onto == null ? onto : _madeByCarry == from ? null : _madeByCarry;
        _line = onto;
        _dragLine = onto;
        // Clearing the cached origin makes the next carry call CarryFrom again for the new lane.
        _carryFrom = null;
        _carryAt = double.NaN;
        Hold();
        // The lane count may have changed, so the height is taken again.
        Height = WantedHeight;
        InvalidateVisual();
        Raise(() => RangeChanged?.Invoke());
        Raise(() => LayerPicked?.Invoke());
        return true;
    }

    private void DrawDropOffers(DrawingContext context)
    {
        // Item1 of _heldDrop is a lane index, Item2 gates the highlight, and Item3 and Item4 are
        // the start and length in seconds. An index at or past the lane count lights the top band;
        // index 0 lights the bottom strip.
        var fresh = _heldDrop?.Item2 == true ? _heldDrop : null;
        var onTop = fresh?.Item1 >= _lines.Count;
        var under = fresh?.Item1 == 0 && !onTop;
        if (!_holdingFiles && fresh == null) return;

        var accent = (Palette.Accent as ISolidColorBrush)?.Color ?? Color.FromRgb(255, 96, 0);
        var dashes = new Pen(Palette.Accent, 1, new DashStyle(new double[] { 4, 3 }, 0));

        // Draws a dashed zone, with a stronger fill when it is lit, plus the dropped span clipped
        // to the zone. The span is skipped if nothing of it is left inside.
        void Lit(Rect zone, bool on)
        {
            context.DrawRectangle(new SolidColorBrush(accent, on ? 0.2 : 0.08), dashes, new RoundedRect(zone, Math.Min(2, zone.Height / 2)));
            if (on && fresh is { } drop)
            {
                var left = Math.Max(X(drop.Item3), zone.X + 1);
                var right = Math.Min(X(drop.Item3 + drop.Item4), zone.Right - 1);
                if (right > left)
                    context.DrawRectangle(new SolidColorBrush(accent, 0.45), null,
                        new RoundedRect(new Rect(left, zone.Y + 1.5, right - left, Math.Max(zone.Height - 3, 1)), 2));
            }
        }

        var top = new Rect(RowsLeft + 0.5, 0.5, RowsWidth - 1, 19);
        Lit(top, onTop);
        var text = new FormattedText(Language.Of("Drop here for a new track"), CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(TextElement.GetFontFamily(this), FontStyle.Normal, FontWeight.Normal, FontStretch.Normal), 10.5,
            new SolidColorBrush(Ink, onTop ? 1 : 0.8));
        context.DrawText(text, new Point(RowsLeft + Math.Max((RowsWidth - text.Width) / 2, 4), top.Y + (top.Height - text.Height) / 2));
        var bottom = new Rect(RowsLeft + 0.5, 22 + RowsShown + 1, RowsWidth - 1, Math.Max(8d, 4d));
        Lit(bottom, under);
    }

    public bool HoldingPictures
    {
        set
        {
            // Repaints only when the value actually changes.
            if (_holdingFiles == value) return;
            _holdingFiles = value;
            InvalidateVisual();
        }
    }

    private bool[] MutesOf(Line line) => Enumerable.Range(0, _lanes.Count).Select(line.IsMuted).ToArray();

    /// <summary>
    /// Returns one clip per segment that is not sound-only, each placed right after the one before.
    /// For example, segments (0,10) and (15,20) give clips at 0 and at 10.
    /// </summary>
    public Clip[] ClearedClips()
    {
        var at = 0.0;
        return Segments().Select(span =>
        {
            var (from, to) = span;
            var clip = new Clip(from, to, 1, null, 0, at, null, 0, 0, null, 1, null, null, false, false, -1, 0, 0, 0, null, false, null, null, null, null);
            at += to - from;
            return clip;
        }).ToArray();
    }

    /// <summary>
    /// Normalizes every piece after an edit. Pictures lose their speed and levels, and sound pieces
    /// lose their window and turns. In and Out are clamped into the piece's recording, always
    /// keeping at least one frame times the speed, and At is never negative.
    /// </summary>
    private void Hold()
    {
        foreach (var piece in _pieces)
        {
            if (piece.Picture != null)
            {
                piece.Speed = 1;
                piece.Levels = null;
            }
            if (piece.Sound)
            {
                piece.Window = null;
                piece.Turns = 0;
            }
            var (from, to) = SegmentOf(piece);
            piece.In = Math.Clamp(piece.In, from, to);
            piece.Out = Math.Clamp(piece.Out, piece.In, to);
            if (piece.Out - piece.In < FrameSeconds * piece.Speed)
            {
                piece.Out = Math.Min(to, piece.In + FrameSeconds * piece.Speed);
                piece.In = Math.Max(from, piece.Out - FrameSeconds * piece.Speed);
            }
            piece.At = Math.Max(0, piece.At);
            piece.Opacity = Math.Clamp(piece.Opacity, 0, 1);
        }

        var sorted = _pieces.OrderBy(piece => piece.At).ToList();
        _pieces.Clear();
        _pieces.AddRange(sorted);
        for (var i = 1; i < _pieces.Count; i++)
        {
            // When piece i overlaps its predecessor by more than MostOverlap allows, it and every
            // later piece move right by the excess. For example, an overlap of 2 s with 0.5 s
            // allowed pushes them all by 1.5 s, which keeps their order.
            var push = Overlap(i) - MostOverlap(i);
            if (push > 1e-6)
                for (var j = i; j < _pieces.Count; j++) _pieces[j].At += push;
        }
        foreach (var piece in _pieces)
        {
            // Fades run after the spacing and are capped at half the piece's length, so the
            // fade-in and fade-out cannot cross.
            piece.FadeIn = Math.Clamp(piece.FadeIn, 0, piece.Length / 2);
            piece.FadeOut = Math.Clamp(piece.FadeOut, 0, piece.Length / 2);
        }
        FollowTheClips();
        if (_line == Bottom) KeepTheFilmStill();
        SlimAfterAnEdit();
        // Outside an extent and while not Positioning, _keptTo only ever grows to the content end.
        if (_extent <= 0 && !Positioning) _keptTo = Math.Max(_keptTo, ContentEnd);
    }

    private void Changed()
    {
        Hold();
        // The position is clamped after Hold, because Hold has just moved and resized the clips.
        _position = Math.Clamp(_position, 0, Room);
        Refit();
        InvalidateVisual();
        Raise(() => RangeChanged?.Invoke());
    }

    /// <summary>The recordings joined into the film: where each after the first starts, their names,
    /// the lanes each has (the first's first), and which of them are sound only.</summary>
    public void SetJoins(double[] starts, IReadOnlyList<string>? names, string? firstName,
        IReadOnlyList<int[]>? lanes, IReadOnlyList<bool>? soundOnly)
    {
        // The first entry always starts at 0 and is never sound-only. Names and soundOnly are read
        // at the same index as starts, while lanes is read one ahead, since its first entry
        // belongs to the first recording.
        _clips = [(0, firstName ?? "", lanes?.FirstOrDefault(), false),
            .. starts.Select((at, i) => (at, names?[i] ?? "", lanes?.ElementAtOrDefault(i + 1), soundOnly?[i] ?? false))];
        InvalidateVisual();
    }

    /// <summary>
    /// Each recording that is not sound-only runs until the next start or until _duration, and
    /// empty spans are dropped. When no segment is left, the whole duration counts as one segment.
    /// </summary>
    private List<(double, double)> Segments()
    {
        var segments = new List<(double, double)>();
        for (var i = 0; i < _clips.Length; i++)
        {
            if (_clips[i].Item4) continue;
            var from = _clips[i].Item1;
            var to = i + 1 < _clips.Length ? _clips[i + 1].Item1 : _duration;
            if (to > from) segments.Add((from, to));
        }
        return segments.Count > 0 ? segments : new List<(double, double)> { (0, _duration) };
    }

    private int ClipOf(double source)
    {
        // Takes the highest index whose start is at most source + 0.0005, and 0 if the source
        // comes before every start.
        var index = 0;
        for (var i = 0; i < _clips.Length; i++)
            if (source >= _clips[i].Item1 - 0.0005) index = i;
        return index;
    }

    /// <summary>
    /// A picture is not tied to any recording, so it gets the fixed range 0..7200 s.
    /// </summary>
    private (double Start, double End) SegmentOf(Piece piece) => piece.Picture == null ? SegmentOf(piece.In) : (0, 7200);

    private (double, double) SegmentOf(double source)
    {
        // The extra 0.0005 added on top of ClipOf's own tolerance means a source up to 1 ms before
        // a join counts as part of the next recording.
        var index = ClipOf(source + 0.0005);
        var from = _clips[index].Item1;
        var to = index + 1 < _clips.Length ? _clips[index + 1].Item1 : _duration;
        return (from, Math.Max(from, to));
    }

    /// <summary>
    /// The keyframes are sorted so that LeadFor can stop at the first one past the time.
    /// </summary>
    public void SetKeyframes(IReadOnlyList<double> seconds) => _keyframes = seconds.OrderBy(at => at).ToArray();

    /// <summary>
    /// Returns the last keyframe at or before `seconds`, within 0.5 ms, or `seconds` itself if
    /// there is none. For example, with keyframes 0, 2 and 4, an input of 3.1 gives 2.
    /// </summary>
    public double LeadFor(double seconds)
    {
        var lead = seconds;
        foreach (var at in _keyframes)
        {
            if (at > seconds + 0.0005) break;
            lead = at;
        }
        return lead;
    }

    /// <summary>
    /// A picture counts its Length. Any other piece counts from its keyframe lead to Out, divided
    /// by speed: In 3.1, Out 5, lead 2 and speed 2 give 1.5.
    /// </summary>
    public double CopySeconds => _pieces.Sum(piece =>
        piece.Picture != null ? piece.Length : Math.Max(piece.Out - LeadFor(piece.In), 0) / piece.Speed);

    private double ShownSpan => _heldSpan > 0 ? _heldSpan : WholeSpan;

    public bool Zoomed => _viewSpan > 0;

    /// <summary>
    /// A _viewSpan of zero means not zoomed; the view then runs from _wholeFrom across ShownSpan.
    /// </summary>
    public double ViewFrom => Zoomed ? _viewFrom : _wholeFrom;

    public double ViewTo => Zoomed ? _viewFrom + _viewSpan : _wholeFrom + ShownSpan;

    public event Action ViewChanged;

    /// <summary>
    /// A factor above 1 zooms in. The new span is kept between min(3, content) and Widest, and
    /// `seconds` keeps its fraction of the view. For example, with a view of 0..20, seconds 5 and
    /// factor 2, the share is 0.25 and the span is 10, so the view becomes 2.5..12.5.
    /// </summary>
    public void ZoomAbout(double seconds, double factor)
    {
        var from = ViewFrom;
        var span = ViewTo - from;
        var least = Math.Min(3, PiecesSpan);
        var next = Math.Clamp(span / factor, least, Math.Max(Widest, least));
        if (ShowOut(next)) return;
        var share = span > 0 ? Math.Clamp((seconds - from) / span, 0, 1) : 0.5;
        ShowView(seconds - share * next, next);
    }

    public void ZoomAtPlayhead(double factor)
    {
        if (InView(_position))
        {
            ZoomAbout(_position, factor);
            return;
        }
        var least = Math.Min(3, PiecesSpan);
        var next = Math.Clamp((ViewTo - ViewFrom) / factor, least, Math.Max(Widest, least));
        // When the playhead is out of view, the new span is centered on it instead.
        if (!ShowOut(next)) ShowView(_position - next / 2, next);
    }

    private double PiecesSpan => Math.Max(ContentEnd, 0.001);

    private double Widest => Positioning ? Math.Max(MostRoom, PiecesSpan) : ViewMost - ViewLeast;

    /// <summary>
    /// While Positioning, a span wider than the content becomes _extent and resets the zoom. It
    /// returns true so the caller skips ShowView; in every other case the extent is cleared.
    /// </summary>
    private bool ShowOut(double span)
    {
        if (!Positioning || span <= PiecesSpan + 1e-6)
        {
            _extent = 0;
            return false;
        }
        _extent = span;
        _viewFrom = 0;
        _viewSpan = 0;
        _wholeFrom = 0;
        _keptTo = 0;
        InvalidateVisual();
        Raise(() => ViewChanged?.Invoke());
        return true;
    }

    public void ShowView(double from, double span)
    {
        var least = ViewLeast;
        var most = ViewMost;
        var whole = most - least;
        // A span that reaches the whole range shows everything. Any shorter span is kept to at
        // least 3 s, or the whole range if that is shorter, and `from` is clamped inside the
        // range.
        if (span >= whole - 1e-6)
        {
            from = least;
            span = whole;
        }
        else
        {
            span = Math.Max(span, Math.Min(3, whole));
            from = Math.Clamp(from, least, most - span);
        }
        // A result equal to the unzoomed view is stored as 0,0, which turns Zoomed off.
        if (Math.Abs(from - _wholeFrom) < 1e-6 && Math.Abs(span - WholeSpan) < 1e-6)
        {
            from = 0;
            span = 0;
        }
        if (Math.Abs(from - _viewFrom) < 1e-9 && Math.Abs(span - _viewSpan) < 1e-9) return;
        _viewFrom = from;
        _viewSpan = span;
        InvalidateVisual();
        Raise(() => ViewChanged?.Invoke());
    }

    public void ShowWhole()
    {
        _extent = 0;
        _viewFrom = 0;
        _viewSpan = 0;
        _wholeFrom = 0;
        _keptTo = ContentEnd;
        _position = Math.Clamp(_position, 0, Room);
        InvalidateVisual();
        Raise(() => ViewChanged?.Invoke());
    }

    public void ShowAround(double from, double to)
    {
        // Adds 15% of the span on each side, at least 0.5 s. For example, 10..20 becomes
        // 8.5..21.5.
        var margin = Math.Max((to - from) * 0.15, 0.5);
        ShowView(from - margin, to - from + margin * 2);
    }

    public void ScrollBy(double seconds)
    {
        // Nothing scrolls while a held span is shown unzoomed.
        if (Zoomed || _heldSpan <= 0) ShowView(ViewFrom + seconds, ViewTo - ViewFrom);
    }

    private void Refit()
    {
        // Skipped during any drag so the view doesn't move under the pointer. Calling ShowView
        // again clamps the view to a range that may have changed.
        if (_dragging != Dragging.None) return;
        KeepInView();
        if (Zoomed) ShowView(_viewFrom, _viewSpan);
        _position = Math.Clamp(_position, 0, Room);
    }

    private bool InView(double at) => at >= ViewFrom - 1e-6 && at <= ViewTo + 1e-6;

    private void Follow(double was, double now)
    {
        // Acts only when zoomed, not dragging, the playhead has left the view, and 1.5 s have
        // passed since _lookedAt.
        if (!Zoomed || _dragging != Dragging.None || InView(now) || Environment.TickCount64 - _lookedAt < 1500) return;
        var span = _viewSpan;
        // A forward step from inside the view to less than a quarter span past its right edge
        // pages on, leaving the playhead 5% from the left. Any other jump centers the playhead.
        var onward = now > ViewTo && was >= ViewFrom && was <= ViewTo && now - ViewTo < span / 4;
        ShowView(onward ? now - span * 0.05 : now - span / 2, span);
    }

    private Rect ZoomTrack => new(RowsLeft, 22 + RowsShown + 3, RowsWidth, 6);

    private Rect Thumb
    {
        get
        {
            var track = ZoomTrack;
            var least = ViewLeast;
            var whole = Math.Max(ViewMost - least, 1e-9);
            var left = track.X + track.Width * Math.Clamp((ViewFrom - least) / whole, 0, 1);
            var right = track.X + track.Width * Math.Clamp((ViewTo - least) / whole, 0, 1);
            // The thumb is at least 12 px wide, and its left edge is held so that it stays on the
            // track.
            return new Rect(Math.Min(left, track.Right - 12), track.Y, Math.Max(right - left, 12), track.Height);
        }
    }

    private bool BarShown
    {
        get
        {
            if (_dragging is Dragging.View or Dragging.ViewStart or Dragging.ViewEnd) return true;
            var whole = ViewMost - ViewLeast;
            // The bar also shows during a bar drag, or when the view is inset from either end by
            // more than 0.05% of the whole range.
            return ViewFrom - ViewLeast > whole * 0.0005 || ViewMost - ViewTo > whole * 0.0005;
        }
    }

    private double BarSeconds(double x) =>
        ViewLeast + Math.Clamp((x - ZoomTrack.X) / ZoomTrack.Width, 0, 1) * (ViewMost - ViewLeast);

    private double BarX(double seconds) =>
        ZoomTrack.X + ZoomTrack.Width * Math.Clamp((seconds - ViewLeast) / Math.Max(ViewMost - ViewLeast, 1e-9), 0, 1);

    /// <summary>
    /// Gives the signed distance outside the track, negative on the left and 0 inside it.
    /// </summary>
    private double PastTheEnds(double x)
    {
        if (x < Track.X) return x - Track.X;
        if (x > Track.Right) return x - Track.Right;
        return 0;
    }

    private bool MovesAtTheEnd(double past) =>
        past != 0 && (Zoomed || past > 0 && (AtTheEnd || _dragging == Dragging.Move && On(DragLine, () => Loose)));

    private void ScrollAtTheEnds(Point point)
    {
        // The point is stored for ScrollTick. The 30 ms timer is created on first need and stops
        // once the pointer is back inside.
        _heldAt = point;
        if (!MovesAtTheEnd(PastTheEnds(point.X)))
        {
            _edgeScroll?.Stop();
            return;
        }
        if (_edgeScroll == null)
        {
            _edgeScroll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
            _edgeScroll.Tick += (_, _) => ScrollTick();
        }
        if (!_edgeScroll.IsEnabled) _edgeScroll.Start();
    }
}
