using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
///   The timeline as drawn: rows of pieces with their soundtracks' peaks, the game's moments as
///   points, and the playhead, painted on a plain <see cref="Control"/>.
/// </summary>
public sealed partial class Timeline : Control
{
    // ─── the edge scroll ─────────────────────────────────────────────────────────────────────────

    private void ScrollTick()
    {
        // Negative means past the left end and positive past the right; zero means the pointer is
        // inside, and the sign sets which way to scroll.
        double past = PastTheEnds(_heldAt.X);
        // Only gestures that carry something along scroll at the edge.
        bool belongs = MovesAtTheEnd(past) && _dragging is not (Dragging.None or Dragging.Level
            or Dragging.View or Dragging.ViewStart or Dragging.ViewEnd or Dragging.Blade
            or Dragging.MaybeMove or Dragging.Slip or Dragging.InputsPick or Dragging.WebcamPick or Dragging.CaptionsPick);
        if (!belongs) { _edgeScroll?.Stop(); return; }
        // …at a rate that grows with how far past the end the pointer is.
        double speed = Math.Clamp(Math.Abs(past) / 60.0, 0.1, 1.0);
        // Each tick moves the view by up to 3% of its span. The speed runs from 0.1 at 6 px past
        // the end up to 1.0 at 60 px or more. With a 20 s view at full speed that is 0.6 s per
        // tick.
        if (Zoomed) ScrollBy(Math.Sign(past) * speed * _viewSpan * 0.03);
        else if (_heldSpan > 0)
        {
            // Unzoomed, a held span grows toward its cap instead.
            _heldSpan = Math.Min(_heldSpan + speed * _heldStep, Math.Max(_heldCap, _heldSpan));
            InvalidateVisual();
        }
        // The drag is replayed at the last held point with no modifiers, so whatever is carried
        // follows the view or span that just moved, even though the pointer did not.
        On(DragLine, () => Drag(_heldAt, KeyModifiers.None));
    }

    /// <summary>The strip of frames the film row shows; each frame that arrives repaints the timeline.</summary>
    public Filmstrip? Film
    {
        get => _film;
        set
        {
            // Setting the same filmstrip again must not subscribe twice, or every arrival would
            // repaint twice.
            if (ReferenceEquals(_film, value)) return;
            // Unhook the old strip before replacing it, so its arrivals stop repainting this
            // timeline.
            if (_film != null) _film.Arrived -= InvalidateVisual;
            _film = value;
            if (_film != null) _film.Arrived += InvalidateVisual;
            InvalidateVisual();
        }
    }

    // ─── life ────────────────────────────────────────────────────────────────────────────────────

    public Timeline()
    {
        // One row with one piece to start with.
        _lines.Add(new Line());
        _lines[0].Pieces.Add(new Piece { In = 0, Out = 1 });
        _line = _lines[0];
        // The pointing hand: the picture and the row are there to be seized and walked along.
        Cursor = new Cursor(StandardCursorType.Hand);
        ClipToBounds = false;
        Height = WantedHeight;
        FlowDirection = Avalonia.Media.FlowDirection.LeftToRight;
    }

    /// <summary>A click or a drag landed on the timeline: where, and whether the drag is over yet.</summary>
    public event Action<double, bool>? SeekRequested;
    /// <summary>The pointer rests on the timeline at a time.</summary>
    public event Action<double>? PeekRequested;
    /// <summary>The range changed.</summary>
    public event Action? RangeChanged;
    /// <summary>The playhead starts or stops being dragged by hand.</summary>
    public event Action<bool>? Scrubbing;
    /// <summary>The lane in play changed.</summary>
    public event Action<int>? LaneChanged;

    public double Duration
    {
        get => _duration;
        set
        {
            // Read before the duration changes, so whether the pieces were untouched is judged
            // against the old length.
            bool wasUntouched = Untouched;
            // The 0.001 floor keeps a zero or negative duration from reaching the maps that divide
            // by it.
            _duration = Math.Max(value, 0.001);
            if (wasUntouched) ClearPieces();
            else { Hold(); Refit(); }
            InvalidateVisual();
        }
    }

    public double Position
    {
        get => _position;
        set
        {
            // The playhead is held to Room. Moves under half a millisecond are dropped, so jitter
            // neither repaints nor calls Follow.
            double at = Math.Clamp(value, 0, Room);
            if (Math.Abs(at - _position) > 0.0005)
            {
                double from = _position;
                _position = at;
                // Follow gets both the old and the new place, so it can tell which way the
                // playhead moved.
                Follow(from, at);
                InvalidateVisual();
            }
        }
    }

    /// <summary>How far one frame jumps the playhead — the rate the host steps frames at.</summary>
    public double FrameSeconds { get; set; } = 1.0 / 60;

    /// <summary>
    ///   The rows, named — one per soundtrack, so each waveform's trim can be told apart.
    ///   The film stays the one row above them.
    /// </summary>
    public void SetLanes(IReadOnlyList<string> names)
    {
        _lanes.Clear();
        foreach (string name in names) _lanes.Add(new Lane { Name = name });
        Height = WantedHeight;
        InvalidateVisual();
    }

    /// <summary>The peaks of one soundtrack, drawn along the bottom of the film row.</summary>
    /// <remarks>One span from the start; spans that began before its end are replaced.</remarks>
    public void SetPeaks(int lane, float[] peaks, double seconds = double.NaN)
    {
        if (lane < 0 || lane >= _lanes.Count) return;
        // NaN means the peaks cover the whole project.
        double over = double.IsNaN(seconds) ? _duration : seconds;
        var spans = _lanes[lane].Spans;
        // Any span that starts before the new one ends is replaced. With spans at 0, 10 and 30 s
        // and a new one over 20 s, the ones at 0 and 10 go and the one at 30 stays.
        spans.RemoveAll(span => span.Start < over - 0.0005);
        // Every remaining span starts at or after the new one's end, so putting it first keeps the
        // list in start order.
        spans.Insert(0, (0, over, peaks));
        _lanes[lane].Measure();
        InvalidateVisual();
    }

    /// <summary>One stretch of a soundtrack's peaks more, replacing any that began at the same time.</summary>
    public void AddPeaks(int lane, double from, double seconds, float[] peaks)
    {
        // A bad lane or empty peaks leaves the lane as it was.
        if (lane < 0 || lane >= _lanes.Count || peaks.Length == 0) return;
        var spans = _lanes[lane].Spans;
        // Starts within half a millisecond count as the same stretch, so a resend replaces it
        // instead of stacking.
        spans.RemoveAll(span => Math.Abs(span.Start - from) < 0.0005);
        spans.Add((from, seconds, peaks));
        // Spans are kept in start order for Measure and drawing.
        spans.Sort((a, b) => a.Start.CompareTo(b.Start));
        _lanes[lane].Measure();
        InvalidateVisual();
    }

    /// <summary>Game hooks drawn as ticks where they happened.</summary>
    public void SetMarks(IReadOnlyList<double> seconds)
    {
        _marks.Clear();
        _marks.AddRange(seconds);
        _marks.Sort();
        // The marks feed the cached moments and heads, so the caches are cleared to be rebuilt on
        // next use.
        _moments = null; _headsHover = null;
        Height = WantedHeight;
        InvalidateVisual();
    }

    /// <summary>Whether trimming is on; turning it off clears the pieces.</summary>
    public bool Trimming
    {
        set
        {
            // Only a real change acts, so setting the same value never clears the pieces.
            if (_trimming == value) return;
            _trimming = value;
            if (!value) ClearPieces();
            InvalidateVisual();
        }
    }

    /// <summary>What happened in the game, sorted by time — the words the points speak from.</summary>
    public void SetEvents(IReadOnlyList<GameEvent> events, string? seenBy = null)
    {
        _seenBy = seenBy;
        _events.Clear();
        _events.AddRange(events);
        _events.Sort((a, b) => a.Seconds.CompareTo(b.Seconds));
        _moments = null; _headsHover = null;
        Height = WantedHeight;
        InvalidateVisual();
    }

    /// <summary>The moments the points speak, built again when the language changes.</summary>
    public IReadOnlyList<Moment> Moments
    {
        get
        {
            // The sentences are cached per language; a language change rebuilds them even when the
            // data is unchanged.
            if (_moments != null && _momentsIn == Language.Current) return _moments;
            _moments = GameEventText.Moments(_marks, _events, _seenBy);
            _momentsIn = Language.Current;
            MomentsBuiltForTest++;
            return _moments;
        }
    }

    /// <summary>Every time the sentences were built — so the tests of the cache read the count, not the drawing.</summary>
    public int MomentsBuiltForTest { get; private set; }
    public bool HasMoments => _marks.Count > 0 || _events.Count > 0;

    /// <summary>Every place a point shows on the current row's pieces.</summary>
    private IEnumerable<double> Showings(double source) => ShowingsIn(source).Select(one => one.Showing);

    /// <summary>A point's showings with the index of the piece each one is in.</summary>
    private IEnumerable<(double Showing, int Piece)> ShowingsIn(double source)
    {
        // These are the pieces' drawn starts. Pieces from index `room` on are also shifted by `by`
        // while a drop room is open.
        var starts = Starts();
        var (room, by) = DropRoom();
        for (int i = 0; i < _pieces.Count; i++)
        {
            Piece piece = _pieces[i];
            // Picture pieces carry no game time, so no point shows on them.
            if (piece.Picture != null) continue;
            // A point shows in every piece whose source range holds it, with half a millisecond of
            // slack at each end. Speed shrinks the offset. A piece with In 10 s and speed 2 that
            // starts at 5 s shows a point at 14 s at 5 + 4/2 = 7 s.
            if (source >= piece.In - 0.0005 && source <= piece.Out + 0.0005)
                yield return (starts[i] + (i >= room ? by : 0) + (source - piece.In) / piece.Speed, i);
        }
    }

    /// <summary>Every place a point shows, across all rows.</summary>
    private List<double> ShowingsAll(double source)
        => _lines.SelectMany(line => On(line, () => Showings(source).ToList())).ToList();

    /// <summary>The next place a point shows, ahead of or behind a time — where the keys skip to; -1 when there is none.</summary>
    public double NextMoment(double at, bool forward)
    {
        // -1 means nothing was found. Valid showings are never negative, so the "found < 0" test
        // stands for "none yet".
        double found = -1;
        foreach (double source in _marks.Concat(_events.Select(moment => moment.Seconds)))
            foreach (double showing in ShowingsAll(source))
                if (forward ? showing > at + 1e-3 : showing < at - 1e-3)
                    if (found < 0 || (forward ? showing < found : showing > found))
                        found = showing;
        return found;
    }

    /// <summary>The point nearest a spot in the picture band, and where it shows.</summary>
    private (int Point, double Shown) NearestOf(IReadOnlyList<double> sources, double x, double y)
    {
        var line = LineAtY(y);
        return line == null ? (-1, -1)
            : On(line, () =>
        {
            // Points are picked only in the picture band of an unfolded row.
            if (y < Track.Y || y > Track.Y + PictureBand || _line.Folded) return (-1, -1);
            int found = -1;
            double foundShown = -1;
            // Points further than 7 px away are not picked. On a tie the earlier point keeps it,
            // because only a strictly greater distance is skipped.
            double best = 7; // a touch's worth of reach
            for (int i = 0; i < sources.Count; i++)
                foreach (double shown in Showings(sources[i]))
                {
                    if (!InView(shown)) continue;
                    double distance = Math.Abs(x - X(shown));
                    if (distance > best) continue;
                    (best, found, foundShown) = (distance, i, shown);
                }
            return (found, foundShown);
        });
    }

    /// <summary>How far ahead of a time the playhead lands.</summary>
    public double EventLead { get; set; }

    /// <summary>Where the playhead lands for a time: a time where a mark shows lands as it is, any other lands <see cref="EventLead"/> ahead.</summary>
    public double LandingFor(double shown)
        => _marks.Any(mark => ShowingsAll(mark).Any(at => Math.Abs(at - shown) < 1e-6))
            ? shown : Math.Max(0, shown - EventLead);

    /// <summary>Where a click lands the playhead: on the head under it, else at the time under the pointer.</summary>
    public double SeekFrom(double x, double y)
    {
        var heads = HeadsNear(x, y, headOnly: true);
        return heads == null ? Seconds(x) : LandOn(heads[0]);
    }

    /// <summary>Where the last row ends on screen, wherever it has been scrolled to.</summary>
    public double DrawnFoot => ZoomTrack.Bottom;

    /// <summary>The empty stretch below the last row — what's left of the box under a short project.</summary>
    public double Tail => Math.Max(Bounds.Height - DrawnFoot, 0);

    /// <summary>Whether a row's pieces are muted.</summary>
    public bool IsMuted(int lane) => lane >= 0 && lane < _lanes.Count && _line.IsMuted(lane);

    /// <summary>Whether a lane is drawn bright: one that is heard, not muted.</summary>
    public bool IsWhitened(int lane) => lane >= 0 && lane < _lanes.Count && !IsMuted(lane);

    /// <summary>Mutes or un-mutes a lane on every row, from the lane's left-edge button.</summary>
    public void SetMuted(int lane, bool muted)
    {
        if (lane < 0 || lane >= _lanes.Count) return;
        foreach (Line line in _lines) line.Mute(lane, muted);
        InvalidateVisual();
    }

    /// <summary>
    ///   Whether a soundtrack is muted on every row that plays — the lane button's state. A row that doesn't
    ///   play doesn't vote; with no rows that play, the bottom row answers.
    /// </summary>
    public bool MutedEverywhere(int lane)
    {
        var playing = _lines.Where(line => line.Pieces.Any(Plays)).ToList();
        // With no playing row the bottom row decides, and a lane out of range is never muted.
        return lane >= 0 && lane < _lanes.Count && (playing.Count > 0 ? playing : [Bottom])
            .All(line => line.IsMuted(lane));
    }

    /// <summary>Whether any piece is turned down or the rows that play disagree on a lane's mute.</summary>
    public bool Leveled =>
        AllPieces.Any(piece => piece.Levels is { } levels && levels.Any(level => level < 1 - 5e-4)) ||
        Enumerable.Range(0, _lanes.Count).Any(lane =>
            _lines.Where(line => line.Pieces.Any(Plays)).Select(line => line.IsMuted(lane)).Distinct().Count() > 1);

    public int LaneCount => _lanes.Count;

    /// <summary>Every soundtrack back to normal: no mute anywhere, no piece's own level.</summary>
    public void ResetLanes()
    {
        foreach (Line line in _lines) line.Muted = [];
        foreach (Piece piece in AllPieces) piece.Levels = null;
        InvalidateVisual();
    }

    // ─── the coordinates ─────────────────────────────────────────────────────────────────────────

    /// <summary>A second of the project, held to it — a seek past either end lands on one.</summary>
    private double Clamp(double seconds) => Math.Min(Math.Max(seconds, 0), _duration);

    private double Right => Bounds.Width;

    // ─── the rows ────────────────────────────────────────────────────────────────────────────────

    /// <summary>A row's height: the captions, inputs and webcam rows their own, a folded row 22, a slim one 28, else the film band and one band per lane.</summary>
    private double RowHeight(Line line)
        => ReferenceEquals(line, _inputsLine) ? InputsHeight
         : ReferenceEquals(line, _webcamLine) ? WebcamHeight
         : ReferenceEquals(line, _captionsLine) ? CaptionsHeight
         : line.Folded ? 22 : Slim(line) ? 28 : FilmRow + _lanes.Count * 20;

    /// <summary>Every row at its height, with the band between rows.</summary>
    private double RowsTall => _lines.Sum(RowHeight) + 2 * Math.Max(_lines.Count - 1, 0) + CaptionsSpace + InputsSpace + WebcamSpace;

    /// <summary>The tall of the rows box: what the work area's height asked for, never less than one row.</summary>
    private double RowsShown => Math.Min(RowsTall, Math.Max(MostRowsHeight, FilmRow + _lanes.Count * 20));

    /// <summary>What the rows get to be tall.</summary>
    public double MostRowsHeight
    {
        get => _mostRows;
        set
        {
            // Changes of half a pixel or less are ignored, so layout passes that re-send nearly
            // the same height don't relayout in a loop.
            if (Math.Abs(_mostRows - value) <= 0.5) return;
            // ScrollRows(0) re-clamps the scroll into the new range after the box changes size.
            _mostRows = value; Height = WantedHeight; ScrollRows(0); InvalidateVisual();
        }
    }

    /// <summary>Scrolls the rows by a distance, held to what there is to scroll; whether they moved.</summary>
    private bool ScrollRows(double by)
    {
        double was = _rowsScroll;
        // The scroll runs from 0 to however much the rows overflow the box. With rows 300 tall in
        // a 200 box, it runs from 0 to 100.
        _rowsScroll = Math.Clamp(_rowsScroll + by, 0, Math.Max(RowsTall - RowsShown, 0));
        // Moves under 0.01 px count as none, so the caller can tell that a scroll hit its end.
        if (Math.Abs(_rowsScroll - was) < 0.01) return false;
        InvalidateVisual();
        return true;
    }

    /// <summary>Whether the rows along the high end are cut off, and can be scrolled.</summary>
    private bool RowsScroll => RowsTall > RowsShown + 0.5;

    /// <summary>Where a row's top edge is now it has been scrolled — the bands between rows move with it.</summary>
    /// <remarks>The captions row comes first, then the inputs row, then the webcam row — each only where it's drawn.</remarks>
    private double RowTop(Line line)
    {
        // 22 is the header's height. The caption, input and webcam rows are stacked above the
        // others.
        double from = 22 - _rowsScroll;
        if (ReferenceEquals(line, _captionsLine)) return from;
        from += CaptionsSpace;
        if (ReferenceEquals(line, _inputsLine)) return from;
        from += InputsSpace;
        if (ReferenceEquals(line, _webcamLine)) return from;
        from += WebcamSpace;
        // The rows are stacked from the last in the list down, so _lines[^1] sits on top. Each row
        // below it adds its height plus the 2 px band.
        for (int at = _lines.Count - 1; at >= 0 && !ReferenceEquals(_lines[at], line); at--) from += RowHeight(_lines[at]) + 2;
        return from;
    }

    /// <summary>A row between the work area's header and its box edge.</summary>
    private Rect RowRect(Line line) => new(RowsLeft, RowTop(line), RowsWidth, RowHeight(line));

    /// <summary>The row a height drops on — between the header and the bottom edge, or none.</summary>
    private Line? LineAtY(double y)
    {
        // Heights outside the rows box belong to no row, even when a scrolled row reaches there.
        if (y < 22 || y > 22 + RowsShown) return null;
        foreach (Line line in _lines)
        {
            double top = RowTop(line);
            if (y >= top && y < top + RowHeight(line)) return line;
        }
        return null;
    }

    /// <summary>Where the rows box sits: under the header, across to the right edge.</summary>
    private Rect RowsArea => new(0, 22, Math.Max(Right, 1), RowsShown);

    /// <summary>The band the pictures sit on and the cross is taken over.</summary>
    private Rect Track => RowRect(_line);

    /// <summary>One soundtrack's band below the picture band of the current row.</summary>
    private Rect LaneRect(int index) => new(Track.X, Track.Y + PictureBand + index * 20, Track.Width, 20);

    /// <summary>The soundtracks one piece carries — all of them when there's no such piece.</summary>
    private IReadOnlyList<int> LanesOf(int piece)
        => piece < 0 || piece >= _pieces.Count ? Enumerable.Range(0, _lanes.Count).ToList() : LanesOf(_pieces[piece]);

    /// <summary>The lanes one piece carries: none for a picture, else its clip's lanes that still exist, or all of them.</summary>
    private IReadOnlyList<int> LanesOf(Piece piece)
    {
        if (piece.Picture is not null) return Array.Empty<int>();
        // The half-millisecond nudge makes a piece starting exactly on a clip boundary read as the
        // clip it starts, not the one before.
        var lanes = _clips[ClipOf(piece.In + 0.0005)].Lanes;
        // Lanes the clip names past the current lane count are dropped; null means the clip has
        // every lane.
        return lanes == null ? Enumerable.Range(0, _lanes.Count).ToList() : lanes.Where(lane => lane < _lanes.Count).ToList();
    }

    /// <summary>The lanes one piece is heard in — one of a split's own, else its every one.</summary>
    private IReadOnlyList<int> HeardLanesOf(Piece piece)
        => piece.Silent ? Array.Empty<int>() : piece.Lane < 0 ? LanesOf(piece)
            : LanesOf(piece).Where(lane => lane == piece.Lane).ToList();

    /// <summary>Where one piece's own band ends down the row: 22 when folded, nothing for a sound piece, the film band when it's heard, else the whole row.</summary>
    private double SeenHigh(Piece piece) => _line.Folded ? 22
        : !piece.Sound ? (HeardLanesOf(piece).Count == 0 ? RowHeight(_line) : FilmRow) : 0;

    /// <summary>One piece by its index — the picture band when there's no piece to ask.</summary>
    private double SeenHigh(int piece) => piece < 0 || piece >= _pieces.Count ? PictureBand : SeenHigh(_pieces[piece]);

    /// <summary>Where one piece's own body ends down the row: a sound piece takes the whole row.</summary>
    private double BodyHigh(Piece piece) => piece.Sound && !_line.Folded ? RowHeight(_line) : SeenHigh(piece);

    /// <summary>One piece's band on one lane, or no band when the lane isn't its.</summary>
    /// <remarks>None while the row is folded.</remarks>
    private Rect? BandOf(int lane, int piece)
    {
        // With no such piece the plain lane band is used, but a folded row has no bands at all.
        if (_line.Folded || piece < 0 || piece >= _pieces.Count) return _line.Folded ? null : LaneRect(lane);
        var heard = HeardLanesOf(_pieces[piece]);
        int at = -1;
        // If a lane is listed twice, the last match wins.
        for (int i = 0; i < heard.Count; i++) if (heard[i] == lane) at = i;
        if (at < 0) return null;
        var band = Track;
        // A sound piece shares the row's whole height, else the lanes' bands below the picture.
        if (_pieces[piece].Sound)
        {
            // A sound piece splits the whole row among its heard lanes. A 100 px row with 2 lanes
            // gives 50 px each.
            double slot = RowHeight(_line) / heard.Count;
            return new Rect(band.X, band.Y + at * slot, band.Width, slot);
        }
        if (heard.Count == _lanes.Count) return LaneRect(lane);
        // The lane area is split among the heard lanes only. With 4 lanes (80 px) and 2 heard,
        // each gets 40 px.
        double small = _lanes.Count * 20.0 / heard.Count;
        return new Rect(band.X, band.Y + PictureBand + at * small, band.Width, small);
    }

    /// <summary>The height the control wants: the header, the rows shown and a little room below.</summary>
    private double WantedHeight => 22 + RowsShown + 3 + 6;

    /// <summary>What one lane has been turned down to, in this piece — zero when muted.</summary>
    private double Filled(int lane, int piece)
        => _line.IsMuted(lane) ? 0 : LevelOf(piece, lane);

    /// <summary>Where a moment falls across the track, or off beyond either side.</summary>
    private double X(double at) => RowsLeft + RowsWidth * ((at - ViewFrom) / Math.Max(ViewTo - ViewFrom, 1e-9));

    /// <summary>Where a screen x falls in the project, held to it.</summary>
    private double Seconds(double x) => Math.Clamp(ViewFrom + (x - RowsLeft) / RowsWidth * (ViewTo - ViewFrom), 0, Room);

    /// <summary>The same map, not held to the project: the view runs off both ends while it's dragged past one.</summary>
    private double SecondsFree(double x) => ViewFrom + (x - RowsLeft) / RowsWidth * (ViewTo - ViewFrom);

    /// <summary>Every piece where it draws, shifted past the drop room.</summary>
    private (double Low, double High)[] Drawn()
    {
        var (from, by) = DropRoom();
        // Pieces from the drop room's index on draw shifted by its width; the ones before it stay
        // put.
        return _pieces.Select((piece, i) => i >= from ? (piece.At + by, piece.End + by) : (piece.At, piece.End)).ToArray();
    }

    /// <summary>Whether a piece's cut ends exactly where the neighbour's starts — never across an open drop room.</summary>
    private bool Meets(int index, bool end)
    {
        var (room, by) = DropRoom();
        // While a drop room is open, the two pieces on either side of it never count as meeting.
        return !(by > 0 && (end ? index + 1 : index) == room)
            && (!end && index > 0 && _pieces[index - 1].End >= _pieces[index].At - 0.0005
                || end && index + 1 < _pieces.Count && _pieces[index + 1].At <= _pieces[index].End + 0.0005);
    }

    /// <summary>Whether a piece is where its own file starts/ends — the room a fade at that edge has.</summary>
    private bool AtItsLimit(int index, bool end)
    {
        var piece = _pieces[index];
        var (floor, ceiling) = SegmentOf(piece);
        // Half a millisecond of slack counts a piece as reaching its file's edge.
        return end ? piece.Out >= ceiling - 0.0005 : piece.In <= floor + 0.0005;
    }

    /// <summary>Where a piece's opacity is drawn down the row, within its own band.</summary>
    private double OpacityY(Piece piece) => Track.Y + 1 + (SeenHigh(piece) - 3) * (1 - piece.Opacity);

    /// <summary>One piece's fade grip by its index, at the fade's end and the piece's opacity height.</summary>
    private Point FadeHandle(int index, bool end, (double Low, double High)[]? drawn = null)
    {
        if (index < 0 || index >= _pieces.Count) return default;
        var (start, stop) = (drawn ?? Drawn())[index];
        // Full opacity sits 1 px under the band's top and zero sits 2 px above its bottom, with
        // the rest in between.
        double y = OpacityY(_pieces[index]);
        // The grip stays at least 4 px inside the piece's edge, so a very short fade still leaves
        // it apart from the edge and grabbable.
        return end ? new Point(Math.Min(X(stop - FadeOutOf(index)), X(stop) - 4), y)
            : new Point(Math.Max(X(start + FadeInOf(index)), X(start) + 4), y);
    }

    /// <summary>
    /// Where pieces overlap, the overlap is the fade, so there is no separate fade grip.
    /// </summary>
    private bool HasFadeHandle(int index, bool end) => (end ? Overlap(index + 1) : Overlap(index)) <= 0.0005;

    // ─── the words' colours — the theme's own, not the theme's inverse ───────────────────────────

    /// <summary>The colour the theme means by ink — the inherited foreground, white when it isn't a solid one.</summary>
    private Color Ink => (TextElement.GetForeground(this) as ISolidColorBrush)?.Color ?? Colors.White;

    /// <summary>Whether the theme actually applied is anything but the light one.</summary>
    private bool Dark => ActualThemeVariant != ThemeVariant.Light;

    // ─── drawing ─────────────────────────────────────────────────────────────────────────────────

    public override void Render(DrawingContext context)
    {
        // Cleared at the start of each paint, so tests read only what this paint drew.
        MomentWordsForTest = null;
        DrawCard(context);                     // the work area: one rounded card
        DrawBands(context);                    // one channel per soundtrack the pictures sit on
        DrawPanel(context);                    // the soundtracks' own controls, fixed at the left
        DrawRangeBand(context);

        // The rows box is clipped.
        var rows = context.PushClip(RowsArea);
        // The clip is popped in finally, so a throw while drawing a row cannot leave the rows'
        // clip on the context.
        try
        {
            foreach (var line in _lines.ToList()) On(line, () => DrawRow(context));
            On(Bottom, () => DrawInputs(context));
            On(Bottom, () => DrawWebcamRow(context));
            On(Bottom, () => DrawCaptionsRow(context));
            DrawHeads(context);
            DrawTags(context);
            DrawTrackCarried(context);
        }
        finally { rows.Dispose(); }
        DrawTrackLanding(context);

        // The guides span only the rows, from under the header to the last row shown.
        double top = 22, foot = 22 + RowsShown;          // the rows' own span — the guides stop at the bottom one

        // A guide where the pointer is about to seek.
        if (_hover >= 0 && _dragging == Dragging.None && !_headHover && !_blade && InView(_hover))
        {
            // Rounding and adding half a pixel centres the 1 px line on a pixel, so it draws
            // sharp.
            double gx = Math.Round(X(_hover)) + 0.5;
            context.DrawLine(new Pen(new SolidColorBrush(Ink, 0.30)), new Point(gx, top), new Point(gx, foot));
        }
        // A bolder one where a dragged head will snap to.
        if (!double.IsNaN(_snappedTo) && !OnAnEdge && _dragging is Dragging.Move
            or Dragging.InputsStart or Dragging.InputsEnd or Dragging.WebcamStart or Dragging.WebcamEnd
            or Dragging.CaptionsStart or Dragging.CaptionsEnd && InView(_snappedTo))
        {
            double gx = Math.Round(X(_snappedTo)) + 0.5;
            context.DrawLine(new Pen(new SolidColorBrush(Ink, 0.85)), new Point(gx, top), new Point(gx, foot));
        }

        // The blade, on the row under the pointer.
        if (_blade && _hover >= 0 && _dragging == Dragging.None && _trimming
            && _hoverLine is { } cutLine && _lines.Contains(cutLine))
        {
            var bladeRows = context.PushClip(RowsArea);
            try { On(cutLine, () => DrawBlade(context)); }
            finally { bladeRows.Dispose(); }
        }

        DrawRangeShade(context);
        var offered = context.PushClip(RowsArea);
        try { DrawOffered(context); }
        finally { offered.Dispose(); }
        DrawDropOffers(context);
        DrawAddKey(context);
        if (InView(_position)) DrawPlayhead(context);
        DrawZoomBar(context);
        DrawCardEdge(context);

        DrawRangeWords(context);

        // The words of one row: the one being dragged on, else the one under the pointer —
        // the last row when the pointer is over the timeline but on no row.
        foreach (var line in (_dragging == Dragging.None ? _hoverLine ?? (_hover >= 0 ? _lines[^1] : null) : _dragLine) is { } words && _lines.Contains(words) ? [words] : Array.Empty<Line>())
            On(line, () => DrawWords(context));
    }

    /// <summary>The card the work area is drawn on.</summary>
    private Rect CardRect => new(0, 0, Math.Max(Right, 1), Math.Max(22 + RowsShown + 1, 1));

    /// <summary>The same black, faint — a groove, in either theme.</summary>
    private IBrush Groove => new SolidColorBrush(Colors.Black, Dark ? 0.42 : 0.09);

    private void DrawCard(DrawingContext context)
    {
        var card = CardRect;
        context.DrawRectangle(Palette.Filled, null, new RoundedRect(card, 3));
    }

    /// <summary>The card's edge, drawn late over what's beneath it.</summary>
    private void DrawCardEdge(DrawingContext context)
    {
        var card = CardRect;
        // While trimming, a one-pixel groove at the header's seam.
        if (_headerWidth > 0 && _trimming)
        {
            // The seam sits 1 px inside the rounded header width and runs from y 20 to just above
            // the card's bottom.
            double seam = Math.Round(_headerWidth) - 1;
            context.DrawRectangle(Groove, null, new Rect(seam, 20, 1, Math.Max(card.Bottom - 1 - 20, 0)));
        }
        var pen = new Pen(Palette.Edge, 1);
        // Deflating by half a pixel puts the 1 px border on whole pixels inside the card.
        context.DrawRectangle(null, pen, new RoundedRect(card.Deflate(0.5), 3));
    }
}
