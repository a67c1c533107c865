using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Garmeza.Gui.Views;

public sealed partial class Timeline : Control
{
    /// <summary>
    /// Where a value should settle, when magnetism is on and something is near.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Every line on the timeline passes through this one method: the start and
    /// the end of every other piece on the row and on the other rows, and the
    /// start of the timeline itself.
    /// </para>
    /// <para>
    /// <see cref="SnapFor.Body"/> settles no piece at all, but passes its start and
    /// its end both, because sliding one along the row fixes neither. A move or a
    /// caption also settles on the playhead, and a start or an end also settles on
    /// the marks in the film the piece was cut from.
    /// </para>
    /// <para>
    /// <see cref="_snappedTo"/> is left at the line that was settled on, or <c>NaN</c>
    /// when nothing was near enough.
    /// </para>
    /// </remarks>
    double Snap(double at, Piece held, SnapFor what)
    {
        _snappedTo = double.NaN;

        // Only while something is making the gesture.
        bool clear = !SnapsNow || Track.Width < 1;
        if (clear)
        {
            return at;
        }

        // How far the gesture may be from the line the snap would land on, and so
        // always an eight-pixel reach at what it is now showing.
        double reach = Math.Abs(SecondsFree(X(at) + 8) - at);
        // Away starts at the reach, so nothing farther than eight pixels is ever accepted; best
        // stays NaN when nothing is near.
        double best = double.NaN, line = double.NaN, away = reach;

        void Offer(double target, double offset)
        {
            // Offset is how far the edge being placed lies from the piece's start, so the candidate
            // start is target - offset; with a piece 4s long and a line at 10s, the end edge puts
            // the start at 6.
            double distance = Math.Abs(target - offset - at);
            // Using "greater than" rather than "at least" lets a later candidate at the same
            // distance replace an earlier one, so ties go to whatever is offered last.
            if (distance > away)
            {
                return;
            }

            // The returned value is the piece's start, while the line recorded is the place it
            // touches, which differs for the end edge of a body.
            best = target - offset;
            line = target;
            away = distance;
        }

        // The piece ahead of the one being carried, which is the one that has
        // not moved yet. Its place once it has is under construction, so a line
        // set upon it by this same gesture would forbid the very joint it makes.
        int heldIndex = _pieces.IndexOf(held);
        // The carried run is skipped below: with magnetism, every piece from the held one up to
        // JoinedAfter moves with it, so their current places are not yet final and would snap the
        // gesture onto itself.
        int carriedEnd = Magnetic(held) && heldIndex >= 0 ? JoinedAfter(heldIndex) : heldIndex + 1;

        // The start edge first and the end edge second, over every other piece
        // lying in the same column, so when two lines want the same place the
        // start's name is the one written down.
        foreach (double offset in what == SnapFor.Body ? new[] { 0d, held.Length } : new[] { 0d })
        {
            for (int index = 0; index < _pieces.Count; index++)
            {
                // Skip the held piece and, when magnetic, the pieces it carries; an unmagnetic
                // drag skips only the held piece, since carriedEnd is then one past it.
                if (index == heldIndex
                    || (index >= heldIndex && index < carriedEnd))
                {
                    continue;
                }

                Offer(_pieces[index].At, offset);
                Offer(_pieces[index].End, offset);
            }

            foreach (Piece other in _lines.Where(other => !ReferenceEquals(other, _line)).SelectMany(other => other.Pieces))
            {
                Offer(other.At, offset);
                Offer(other.End, offset);
            }

            // A position has no far edge of its own, and sliding one along the row
            // brings nothing with it: so it takes the word.
            if (what == SnapFor.Body)
            {
                Offer(_position, offset);
            }

            // The start of the timeline.
            Offer(0, offset);
        }

        // Where the film stops: a kept shot does not meet its own still, and
        // so would never find one in the rows.
        if ((what is SnapFor.Start or SnapFor.End) && held.Picture == null)
        {
            // Marks are only usable inside the segment the piece was cut from, between its own In
            // or Out and the segment's far end.
            var (segmentFrom, segmentTo) = SegmentOf(held);
            foreach (double mark in _marks.Concat(_events.Select(moment => moment.Seconds)))
            {
                // For the end, a mark between In and the segment's end is mapped onto the timeline
                // through the speed: at 2x, a mark 6s after In lands 3s after the piece's start.
                if (what == SnapFor.End && mark >= held.In && mark <= segmentTo)
                {
                    // Offset is zero here because the value offered is already the piece's start or
                    // end on the timeline.
                    Offer(held.At + (mark - held.In) / held.Speed, 0);
                }
                else if (what == SnapFor.Start && mark >= segmentFrom && mark <= held.Out)
                {
                    // For the start, the mark is measured back from Out, so the end of the piece
                    // stays put while the start moves.
                    Offer(held.End - (held.Out - mark) / held.Speed, 0);
                }
            }
        }

        // Nothing within reach leaves _snappedTo at NaN and returns the value unchanged.
        if (double.IsNaN(best))
        {
            return at;
        }

        _snappedTo = line;
        return best;
    }

    /// <summary>
    /// The pull on what a drag on the film is placing.
    /// </summary>
    /// <param name="source">Where it asked for, in its own film.</param>
    /// <param name="held">The shot being dragged, which is the one being limited.</param>
    /// <returns>
    /// The nearest mark within eight pixels, else what was asked for
    /// (<see cref="_snappedTo"/> is left at where the shot starts when one was found).
    /// </returns>
    /// <remarks>
    /// Respected by the marks only, by design. If the shots settled onto each
    /// other instead a drag on the film would never stop: every shot's end would
    /// be in range of every other shot's start.
    /// </remarks>
    double SnapSource(double source, Piece held)
    {
        _snappedTo = double.NaN;

        if (!SnapsNow || Track.Width < 1 || held.Picture != null)
        {
            return source;
        }

        // The window is eight pixels expressed as timeline seconds, then scaled by the speed into
        // seconds of the source film, where the marks live.
        double window = Math.Abs(SecondsFree(Track.X + 8) - SecondsFree(Track.X)) * held.Speed;
        double best = source, away = window;

        foreach (double mark in _marks.Concat(_events.Select(one => one.Seconds)))
        {
            // Marks at or past the shot's Out are refused, so the shot cannot be placed to start
            // where it already ends.
            if (Math.Abs(mark - source) > away || mark >= held.Out)
            {
                continue;
            }

            away = Math.Abs(mark - source);
            best = mark;
        }

        // Comparing to the original value means a mark lying exactly on the requested point is not
        // reported as a snap.
        if (best != source)
        {
            // The line drawn for a source snap is the shot's own start on the timeline, not the
            // mark's source second.
            _snappedTo = held.At;
        }

        return best;
    }

    /// <summary>
    /// Where a cut lands (<see cref="Snap"/>).
    /// </summary>
    /// <remarks>
    /// Settles onto the playhead, the edges of every piece, and every place a mark
    /// is showing.
    /// </remarks>
    double BladeAt(double at)
    {
        bool clear = !SnapsNow || Track.Width < 1;
        if (clear)
        {
            return at;
        }

        double reach = Math.Abs(SecondsFree(X(at) + 8) - at);
        // Unlike Snap, best starts at the value itself, so no NaN check is needed and the
        // unsnapped value falls out when nothing is within reach.
        double best = at, away = reach;

        void Try(double target)
        {
            double distance = Math.Abs(target - at);
            if (distance > away)
            {
                return;
            }

            away = distance;
            best = target;
        }

        // The playhead is offered first, so a piece edge or mark at the same distance wins over
        // it, since ties go to the later offer.
        Try(_position);
        foreach (Piece piece in AllPieces)
        {
            Try(piece.At);
            Try(piece.End);
        }

        foreach (double mark in _marks.Concat(_events.Select(moment => moment.Seconds)))
        {
            // A mark can show in several places, once for each piece that plays its film, and each
            // showing is a candidate.
            foreach (double there in ShowingsAll(mark))
            {
                Try(there);
            }
        }

        return best;
    }

    /// <summary>
    /// Tells <see cref="Committed"/>, once, if the gesture changed the timeline.
    /// </summary>
    /// <remarks>
    /// Set only here, not wherever a gesture settles, and not at all for one that
    /// only scrubs or selects.
    /// </remarks>
    void SayIfChanged()
    {
        // The state captured at press is compared with a fresh snapshot; a gesture that left
        // everything as it was raises nothing.
        CutState? had = _pressState;

        if (had != null && !Snapshot().SameAs(had))
        {
            Raise(() => Committed?.Invoke());
        }

        // Cleared every time, so a later release without a new press cannot raise Committed a
        // second time.
        _pressState = null;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        // The drag kind is read before Let, which resets _dragging to None.
        Dragging ended = _dragging;
        switch (ended)
        {
            case Dragging.RangeDraw:
            case Dragging.RangeStart:
            case Dragging.RangeEnd:
            {
                Let();
                LetRange();
                e.Pointer.Capture(null);
                break;
            }

            case Dragging.RulerWait:
            {
                // Nothing has moved, so this is the first click of a pair.
                Let();
                WaitForASecondClick();
                e.Pointer.Capture(null);
                break;
            }

            case Dragging.Track:
            {
                Let();
                PutTrack();
                e.Pointer.Capture(null);
                InvalidateVisual();
                break;
            }

            default:
            {
                // Work inside this block runs against the line the drag was on, which may differ
                // from the line now current.
                On(DragLine, () =>
                    {
                        // A press that never became a move selects only the piece it landed on.
                        if (_aloneOnLet && ended == Dragging.MaybeMove && _holding is { } alone)
                        {
                            Pick(alone);
                        }

                        if (_pickOnLet != 0 && _holding is { } picked)
                        {
                            // Press-time positions are dropped before the selection changes, so
                            // they are not reused for pieces that were never pressed.
                            _pressAts = null;
                            _pressLeads = null;
                            // Two extends the selection as a run up to the piece; any other
                            // nonzero value toggles it alone.
                            if (_pickOnLet == 2)
                            {
                                PickRunTo(picked);
                            }
                            else
                            {
                                TogglePiece(picked);
                            }
                        }

                        _pickOnLet = 0;
                        // The start is closed up before Let, which tidies and refits using the
                        // pieces as they now stand.
                        CloseUpTheStart();
                        Let();
                        switch (ended)
                        {
                            // A press on heads that never moved opens the moment menu instead of
                            // seeking.
                            case Dragging.MaybeMove when _pressHeads is { } heads:
                                SayScrubbing(false);
                                OpenMomentMenu(heads);
                                break;

                            case Dragging.MaybeMove:
                            case Dragging.InputsPick or Dragging.WebcamPick or Dragging.CaptionsPick:
                                // An unmoved press or a pick seeks to where it was pressed,
                                // applying the seek that was held back until release.
                                Position = _pressSeek;
                                SaySeek(_pressSeek, false);
                                SayScrubbing(false);
                                break;

                            case Dragging.Level:
                                // A click on a control has no other way to say what it now reads.
                                SayLane(_levelLane);
                                break;

                            case Dragging.Opacity:
                                // Its value comes back only once the gesture has let go, and one that
                                // only pressed has nothing new to read.
                                SaySeek(_position, false);
                                break;

                            case Dragging.None:
                            case Dragging.View:
                            case Dragging.ViewStart:
                            case Dragging.ViewEnd:
                            case Dragging.Blade:
                                break;

                            default:
                                // The head may have moved onto a frame, so say where it stopped.
                                SaySeek(_position, false);
                                SayScrubbing(false);
                                break;
                        }

                        _levelLane = -1;
                        _holding = null;
                        _pressHeads = null;
                    }
                );

                // The drag line is cleared only after the block above has used it.
                _dragLine = null;
                // Reported after all state is reset, so a handler sees the timeline as it settles.
                SayIfChanged();
                // Capture is released after the state is already at None, so the capture-lost
                // handler that follows returns without doing anything.
                e.Pointer.Capture(null);
                InvalidateVisual();
                break;
            }
        }
    }

    void Let()
    {
        // Auto-scrolling at the edge must stop first, or it would keep moving a drag that is
        // already over.
        _edgeScroll?.Stop();
        _dragging = Dragging.None;
        _headAtPress = double.NaN;
        _snappedTo = double.NaN;
        _heldSpan = 0;
        _carryFrom = null;
        _carriedFrom.Clear();
        _carryAt = double.NaN;
        _aloneOnLet = false;
        _pickOnLet = 0;
        _madeByCarry = null;
        // Tidy runs before Height and Refit, so the height is worked out from the tidied rows.
        Tidy();
        Height = WantedHeight;
        Refit();
    }

    /// <summary>
    /// Set the piece back down where a carry took it from, and let go of it
    /// without saying anything.
    /// </summary>
    void DropTheDrag()
    {
        // With nothing in hand there is nothing to put back, and the pointer is left as it is.
        if (!PieceInHand)
        {
            return;
        }

        _trackHeld = null;
        _trackTo = -1;
        _trackMoved = false;
        _pressAts = null;
        _pressLeads = null;
        Let();
        _levelLane = -1;
        _holding = null;
        _dragLine = null;
        // The press state is dropped without comparing, so an abandoned drag never raises
        // Committed.
        _pressState = null;
        SayScrubbing(false);
        // Capture is released only when this control holds it, so capture held by another control
        // is not taken away.
        if (_pressPointer is { Captured: var captured } && ReferenceEquals(captured, this))
        {
            _pressPointer.Capture(null);
        }

        InvalidateVisual();
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);

        // Capture is released on press-up as well as when it is taken away, and
        // a press that never became anything has nothing in hand for either to
        // put back.
        Dragging was = _dragging;
        if (was == Dragging.None)
        {
            return;
        }

        switch (was)
        {
            case Dragging.RangeDraw:
            case Dragging.RangeStart:
            case Dragging.RangeEnd:
            {
                Let();
                LetRange();
                break;
            }

            case Dragging.RulerWait:
            {
                Let();
                WaitForASecondClick();
                break;
            }

            // Unlike a release, PutTrack is not called here, so the track is not moved.
            case Dragging.Track:
            {
                // Stolen rather than let go, so the track goes back down where the
                // gesture took it up: not relaid, not bound, nothing to drop on.
                _trackHeld = null;
                _trackTo = -1;
                _trackMoved = false;
                Let();
                InvalidateVisual();
                break;
            }

            default:
            {
                // Gestures here end without picking or seeking to the press, since the release
                // that would have asked for them never came.
                On(DragLine, () =>
                    {
                        CloseUpTheStart();
                        Let();
                        _levelLane = -1;
                        _holding = null;

                        if (was is Dragging.View or Dragging.ViewStart or Dragging.ViewEnd or Dragging.Blade or Dragging.Level)
                        {
                            return;
                        }

                        if (was == Dragging.Opacity)
                        {
                            // Its value comes back only once the gesture has let go.
                            SaySeek(_position, false);
                            return;
                        }

                        // Picks and unmoved presses had not moved the playhead, so there is
                        // nothing to announce for them.
                        if (was is not (Dragging.MaybeMove or Dragging.InputsPick or Dragging.WebcamPick or Dragging.CaptionsPick))
                        {
                            SaySeek(_position, false);
                        }

                        SayScrubbing(false);
                    }
                );

                _dragLine = null;
                SayIfChanged();
                InvalidateVisual();
                break;
            }
        }
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);

        _hover = -1;
        _hoverLine = null;
        _trimmedHover = 0;
        _headHover = false;
        _levelHover = (null, -1, -1);
        _gripHover = (-1, -1);
        _headsHover = null;
        // Every hover field is reset so nothing stays highlighted or tipped once the pointer has
        // left.
        _barHover = Dragging.None;
        _rangeHover = Dragging.None;
        TipTheRange();
        _tagHover = null;
        _addHover = false;
        _headKeyHover = (HeadKey.None, null, -1);
        _gearHover = null;
        _pointerIn = false;
        InvalidateVisual();
    }

    /// <summary>
    /// How much of the strip there is, counting the whole stretch it draws even
    /// before anything has been kept, since a film that is not fully cut down
    /// still fills it.
    /// </summary>
    double WholeSpan => Math.Max(Math.Max(Room, _keptTo) - _wholeFrom, 0.001);

    /// <summary>
    /// Whether the whole strip is showing and nothing runs off either end of it.
    /// </summary>
    /// <remarks>
    /// What decides whether the strip reacts to scrolling at all, and which way an
    /// overscroll is allowed to point.
    /// </remarks>
    public bool Fitted =>
        !Zoomed
        && Math.Abs(_wholeFrom) < 1e-6
        && _keptTo <= Room + 1e-6
        && _extent <= ContentEnd + 1e-6;

    /// <summary>Whether a piece shows the recording's film: not a picture, and not sound only.</summary>
    static bool ShowsFilm(Piece piece) => piece.Picture == null && !piece.Sound;

    /// <summary>
    /// The piece each end of the screen is playing at a column.
    /// </summary>
    /// <remarks>
    /// The first and the last may be one and the same: keeping nothing but one
    /// piece leaves a row whose first and last piece are both of them.
    /// </remarks>
    (Piece? first, Piece? last) EndPieces
    {
        get
        {
            // Both ends are chosen by place rather than by list order, and an end that shows no
            // film is given back as null.
            Piece? first = null, last = null;
            foreach (Piece it in Bottom.Pieces)
            {
                if (first == null || it.At < first.At)
                {
                    first = it;
                }

                if (last == null || it.End > last.End)
                {
                    last = it;
                }
            }

            return (first != null && ShowsFilm(first) ? first : null, last != null && ShowsFilm(last) ? last : null);
        }
    }

    /// <summary>
    /// The stretch of film trimmed off the beginning (<see cref="TrimHead"/>) of the
    /// row, as seconds of the game it came from.
    /// </summary>
    (double from, double to)? TrimmedBefore
    {
        get
        {
            if (EndPieces.first is not { } piece)
            {
                return null;
            }

            // Not while it is being dragged, or not until it has been let go: there is
            // nothing trimmed while somewhere else on the ordinary screen.
            bool dragging = _dragging == Dragging.TrimStart && ReferenceEquals(_holding, piece);
            // Half a millisecond of slack: a first piece only slightly past zero still counts as
            // sitting at the start.
            if (piece.At > 0.0005 && !dragging)
            {
                return null;
            }

            // The trimmed film is turned into timeline seconds through the speed: 4s of source
            // before In at 2x gives 2s.
            double back = (piece.In - SegmentOf(piece).Start) / piece.Speed;
            // Anything under half a frame, or half a millisecond, is treated as nothing trimmed,
            // so no sliver is drawn.
            if (back <= Math.Max(FrameSeconds / 2, 0.0005))
            {
                return null;
            }

            return (piece.At - back, piece.At);
        }
    }

    /// <summary>
    /// The stretch of film trimmed off the end (<see cref="TrimTail"/>) of the row,
    /// as seconds of the game it came from.
    /// </summary>
    /// <remarks>
    /// Reported off the piece's timing rather than inferred from its start, because the
    /// piece's film no longer starts where the one before it does, so the start says
    /// nothing. Everything is a count of the same film at the same speed, so the
    /// arithmetic lands on the second rather than alongside it.
    /// </remarks>
    (double from, double to)? TrimmedAfter
    {
        get
        {
            if (EndPieces.last is not { } piece)
            {
                return null;
            }

            // The seconds it carries at its last speed of the film it was kept at; the
            // same conversion, over which is last.
            double forward = (SegmentOf(piece).End - piece.Out) / piece.Speed;
            if (forward <= Math.Max(FrameSeconds / 2, 0.0005))
            {
                return null;
            }

            return (piece.End, piece.End + forward);
        }
    }

    /// <summary>
    /// How far past the end of the film the playhead and the rulers are allowed out.
    /// </summary>
    /// <remarks>
    /// As far as one trim's worth: what a trim can bring off is at most what the film is.
    /// A second trim only removes more, so this is as much as anything is ever shown.
    /// </remarks>
    double TrimmedReach => Math.Max(ContentEnd, 3);

    /// <summary>
    /// The earliest the view is allowed to show: the start of the row while putting, none
    /// of the film while positioning (which has no film and never has), and — see
    /// <see cref="TrimmedReach"/> and <see cref="TrimmedBefore"/> for why — the start of a
    /// trim placed before it.
    /// </summary>
    double ViewLeast
    {
        get
        {
            double least = Math.Min(0, _wholeFrom);

            // Positioning has no film: what is trimmed for reaches off a film that is
            // not there, and must not be followed onto a row that has none.
            if (!Positioning)
            {
                if (TrimmedBefore is { } trimmed)
                {
                    // The trim is followed leftward, but never more than TrimmedReach before zero.
                    least = Math.Min(least, Math.Max(trimmed.from, -TrimmedReach));
                }
            }

            return least;
        }
    }

    /// <summary>
    /// The latest the view is allowed to show: the end of the row, none of the film while
    /// positioning, and — see <see cref="TrimmedReach"/> and <see cref="TrimmedAfter"/>
    /// for why — the end of a trim placed after it.
    /// </summary>
    double ViewMost
    {
        get
        {
            double most = Math.Max(Room, _keptTo);

            // Positioning has no film at all, so neither trim reaches it - see there.
            if (!Positioning)
            {
                if (TrimmedAfter is { } trimmed)
                {
                    // The trim is followed rightward, but no more than TrimmedReach past where it
                    // starts.
                    most = Math.Max(most, Math.Min(trimmed.to, trimmed.from + TrimmedReach));
                }
            }

            return most;
        }
    }

    /// <summary>
    /// Forgets the edges of the ones before: nothing left has its own neighbours to
    /// fill between, and a gap remaining where one had been kept would be painted and
    /// measured as if it were still there.
    /// </summary>
    void FillTheStrip() { _extent = 0; _wholeFrom = 0; _keptTo = 0; _filmWas = null; }

    void KeepInView()
    {
        // Left alone mid-drag, so the view does not shift under the pointer.
        if (_dragging != Dragging.None)
        {
            return;
        }

        double behind = 0;

        // Only what is trimmed off, never more than the film is cut by: a trim can
        // bring no more back than the edit itself removed.
        if (TrimmedBefore is { } trimmed)
        {
            behind = Math.Min(trimmed.from, 0);
        }

        // _wholeFrom only ever reaches left of zero, and never farther than the trimmed stretch.
        _wholeFrom = Math.Clamp(_wholeFrom, behind, 0);

        // Positioning keeps nothing: edges are positions, not stretches of film.
        if (Positioning)
        {
            _wholeFrom = 0;
            _keptTo = 0;
            return;
        }

        double reaches = Math.Max(ContentEnd, 0.001);
        // When the content takes up less than a quarter of the span, the strip shrinks to half the
        // content's length of margin on each side: 4s of content allows 2s before and up to 6s in
        // all.
        if (!Zoomed && reaches < WholeSpan * 0.25)
        {
            _wholeFrom = Math.Max(_wholeFrom, -reaches / 2);
            _keptTo = Math.Min(_keptTo, reaches * 1.5);
        }
    }

    /// <summary>
    /// Where what a piece was cut by proves the film is.
    /// </summary>
    /// <remarks>
    /// Its span is what decides whether a change of the film's reach has to move the
    /// strip: two films may share a reach, so the reach alone is not the identity of
    /// the film, and what each piece spans in it is.
    /// </remarks>
    FilmPlace FilmPlaceOf(Piece piece)
    {
        // A shot with a picture has no segment, so its film is taken to begin at zero.
        double was = piece.Picture == null ? SegmentOf(piece).Start : 0;
        // The first value is where the film's own start would fall on the timeline: a piece at 10s
        // with In 6s into a segment at 2s, at 2x, gives 8s.
        return new(piece.At - (piece.In - was) / piece.Speed, piece.In, piece.Out, piece.Speed, was);
    }

    /// <summary>
    /// Keeps the strip on the same film when an edit moves where the film's first
    /// piece sits.
    /// </summary>
    void KeepTheFilmStill()
    {
        // Still, while the film has one held around one cut after another (see
        // _borrowed).
        if (_borrowed > 0)
        {
            return;
        }

        var now = Bottom.Pieces;
        var place = new Dictionary<int, FilmPlace>();
        Piece? first = null;
        foreach (Piece it in now)
        {
            // TryAdd keeps the first entry when ids repeat, so a repeated id cannot throw.
            place.TryAdd(it.Id, FilmPlaceOf(it));
            if (first == null || it.At < first.At)
            {
                first = it;
            }
        }

        Dictionary<int, FilmPlace>? was = _filmWas;
        int keep = _firstWas;
        // The new places are stored before anything else is decided, so every early return still
        // moves the baseline on.
        _filmWas = place;
        _firstWas = first?.Id ?? 0;

        // The left edge only while the earliest of the film is there as it was: what
        // is cut after the first piece, only. Anything else has placed it where it
        // did not reach, and the edge must be allowed to follow a film that now
        // reaches further as well as hold a film that no longer does.
        if (was == null || first == null || Positioning || !was.TryGetValue(keep, out FilmPlace leadBefore))
        {
            return;
        }

        FilmPlace leadNow = place[first.Id];
        // Only ever where one was being followed: nothing else has been built on the
        // assumption it does.
        // Keeping what an edit kept first, read at what it kept rather than now (see
        // LeftOf).
        if (first.Id != keep && place.ContainsKey(keep) || !LeftOf(first.Id, was, place, leadBefore, leadNow, out double shifted))
        {
            // The film led to by what had been kept first, read the same way. Off
            // when the first is cut by itself, which is its ending following its own
            // beginning.
            if (first.Id == keep || was.ContainsKey(first.Id) || !LeftOf(keep, was, place, leadBefore, leadNow, out shifted))
            {
                return;
            }
        }

        // A shift below 1e-9 is taken as none, so rounding does not raise FilmMoved.
        if (Math.Abs(shifted) < 1e-9)
        {
            return;
        }

        if (Zoomed)
        {
            // Zoomed, the strip's ends stay a stretch wide, so what is held is where
            // the window is: moving the right edge would shrink what the left got.
            _viewFrom += shifted;
            _filmShift += shifted;
        }
        else
        {
            // Unzoomed, the left edge is never let past zero, and the kept end moves by the same
            // amount so the span stays the same width.
            double wholeFrom = Math.Min(0, _wholeFrom + shifted);
            if (_keptTo > 0)
            {
                _keptTo += wholeFrom - _wholeFrom;
            }

            // The shift recorded is the one applied after clamping, not the one asked for.
            _filmShift += wholeFrom - _wholeFrom;
            _wholeFrom = wholeFrom;
        }

        // What moves with the film is a position that was placed against what the film
        // was, and what a player reads, which is the same position.
        Raise(FilmMoved);
    }

    /// <summary>How far the film's own start moved for one piece between two readings; false when
    /// the piece is not in both, or now plays another film or at another speed.</summary>
    static bool LeftOf(int id, Dictionary<int, FilmPlace> was, Dictionary<int, FilmPlace> now,
        FilmPlace leadBefore, FilmPlace leadNow, out double shifted)
    {
        shifted = 0;
        if (!was.TryGetValue(id, out FilmPlace? before) || !now.TryGetValue(id, out FilmPlace? after)
            || Math.Abs(before.Speed - after.Speed) > 1e-9 || Math.Abs(before.Clip - after.Clip) > 1e-9)
        {
            return false;
        }
        shifted = after.Origin - before.Origin;
        return true;
    }

    /// <summary>The strip now shows another stretch of the film.</summary>
    void FilmMoved()
    {
        InvalidateVisual();
        ViewChanged?.Invoke();
    }

    void DrawTrimmed(DrawingContext context, Rect track)
    {
        if (!_trimming || _line.Folded || !ReferenceEquals(_line, Bottom) || Positioning)
        {
            return;
        }

        var (first, last) = EndPieces;

        if (TrimmedBefore is { } trimmed && first != null)
        {
            DrawTrimmedFilm(context, track, trimmed, first, SegmentOf(first).Start, first.In);
        }

        if (TrimmedAfter is { } after && last != null)
        {
            DrawTrimmedFilm(context, track, after, last, last.Out, SegmentOf(last).End);
        }
    }

    /// <summary>
    /// Draws one stretch of cut-off film (<see cref="DrawTrimmed"/>) over however much of
    /// it is showing: the still with what is cut out of it between <paramref name="inAt"/>
    /// and <paramref name="outAt"/>, and each lane cut down to that between the same two
    /// marks, since nothing in it is any longer reachable.
    /// </summary>
    /// <param name="at">
    /// The strip's seconds the stretch runs over. May reach past either end of the row
    /// (see <see cref="ViewMost"/>) and is clipped to what the strip is showing, since
    /// none of what it is off is on it.
    /// </param>
    void DrawTrimmedFilm(DrawingContext context, Rect track, (double from, double to) at, Piece of, double inAt, double outAt)
    {
        double l = X(at.from);
        double r = X(at.to);
        // Clipped to the track, and skipped when less than one pixel of it shows.
        double showingLeft = Math.Max(l, track.X), showingRight = Math.Min(r, track.Right);
        if (showingRight - showingLeft < 1)
        {
            return;
        }

        Rect showing = new(showingLeft, track.Y, showingRight - showingLeft, track.Height);
        int row = _pieces.IndexOf(of);

        using var clip = context.PushClip(showing);
        double height = SeenHigh(of);
        context.DrawRectangle(new SolidColorBrush(Ink, 0.07), null, showing);

        // The film is drawn across the full, unclipped stretch so its pictures line up with the
        // timeline; the clip trims what lies off-screen.
        DrawFilm(context, inAt, outAt, of.Speed, new(l, track.Y, Math.Max(r - l, 1), height));

        // What is showing is the trimmed-off film — at its own speed, over its own
        // seconds — so: each lane cut down to them, dimmed, with the bands behind it,
        // and the grid softened.
        Piece between = new() { In = inAt, Out = outAt, Speed = of.Speed };

        for (int i = 0; i < _lanes.Count; i++)
        {
            if (BandOf(i, row) is not { } strip)
            {
                continue;
            }

            // What separates a lane from the film above it, as well as from the
            // one below: even where the film above has no lanes.
            context.DrawRectangle(new SolidColorBrush(Colors.Black, 0.5), null, new(showingLeft, strip.Y, showingRight - showingLeft, 1));
            Rect inside = new(strip.X, strip.Y + 3, strip.Width, Math.Max(strip.Height - 3, 1));
            DrawFilledWave(context, _lanes[i], between, inside, showingLeft, showingRight, l, 1, new SolidColorBrush(Ink, 0.34), 1.5);
        }

        // Over the lanes and under the grid, so the grid still gives away which
        // film is being looked at.
        Color veil = Dark ? Color.FromRgb(25, 25, 25) : Color.FromRgb(236, 236, 236);
        context.DrawRectangle(new SolidColorBrush(veil, 0.68), null, showing);
        Pen grid = new(new SolidColorBrush(Ink, 0.075));
        // The diagonal lines start one track-height to the left, so lines that begin off the left
        // edge still cross into view; they are 9 pixels apart.
        for (double line = Math.Floor((showing.X - showing.Height) / 9) * 9; line < showing.Right; line += 9)
        {
            context.DrawLine(grid, new(line, showing.Bottom), new(line + showing.Height, showing.Y));
        }
    }

    /// <summary>
    /// Whether <paramref name="index"/> is the piece an end of a trim: at the end of
    /// the one film, since the reach of another only goes as far as what it keeps.
    /// </summary>
    bool IsEditEnd(int index, bool end)
    {
        if (!ReferenceEquals(_line, Bottom) || index < 0 || index >= _pieces.Count)
        {
            return false;
        }

        Piece piece = _pieces[index];
        // Ties within 1e-9 count, so more than one piece can be an edit end when they share the
        // extreme.
        return end
            ? _pieces.All(other => other.End <= piece.End + 1e-9)
            : _pieces.All(other => other.At >= piece.At - 1e-9);
    }


    void DrawHandles(DrawingContext context, (double x, double width)[] drawn)
    {
        int lifted, hot, hovered, carried;
        if (OnAnEdge && HeldIndex >= 0)
        {
            lifted = HeldIndex;
            hot = AtTheEnd ? 1 : 0;
        }
        else if (_dragging == Dragging.None && ReferenceEquals(_hoverLine, _line) && _gripHover.Item2 is 0 or 1)
        {
            (lifted, hot) = _gripHover;
        }
        else
        {
            lifted = -1;
            hot = -1;
        }
        hovered = _dragging == Dragging.None && !_blade && ReferenceEquals(_hoverLine, _line) && _hover >= 0
            ? PieceAt(_hover)
            : -1;
        // Only a move on this same line hides the carried piece's handles.
        carried = _dragging == Dragging.Move && ReferenceEquals(_line, _dragLine) ? HeldIndex : -1;

        for (int i = 0; i < drawn.Length && i < _pieces.Count; i++)
        {
            // Neither end of one in hand: its ends are what it is moved by, so it
            // keeps both while it is held.
            if (i == carried)
            {
                continue;
            }

            foreach (bool end in new[] { false, true })
            {
                bool handled = i == lifted && hot == (end ? 1 : 0);
                bool editable = IsEditEnd(i, end) && !_line.Folded;
                if (!(handled || editable || i == hovered))
                {
                    continue;
                }

                IBrush colour;
                if (handled)
                {
                    // During a speed drag the handle turns red at the 0.25x and 3x bounds, with a
                    // little slack for rounding.
                    colour = (_dragging is Dragging.StretchStart or Dragging.StretchEnd ? _pieces[i].Speed <= 0.250001 || _pieces[i].Speed >= 2.999999 : AtItsLimit(i, end))
                        ? Palette.RedMark
                        : Palette.Accent;
                }
                else if (editable)
                {
                    colour = Palette.Accent;
                }
                else
                {
                    colour = new SolidColorBrush(Dark ? Color.FromRgb(196, 196, 196) : Color.FromRgb(96, 96, 96));
                }

                DrawHandle(context, i, BlockOf(drawn[i]), end, colour, handled);
            }
        }
    }

    /// <summary>
    /// Draws one end of one shot: the strip at its end.
    /// </summary>
    void DrawHandle(DrawingContext context, int index, Rect block, bool end, IBrush colour, bool held)
    {
        // Handles are up to 7 pixels wide and at most a third of the block; below 2 pixels none is
        // drawn.
        double width = Math.Min(7, Math.Floor(block.Width / 3));
        if (width < 2)
        {
            return;
        }

        Rect strip = end ? new(block.Right - width, block.Y, width, block.Height) : new(block.X, block.Y, width, block.Height);

        // Clipped to the piece's shape, so a handle follows its outline.
        using (context.PushClip(ShapeOf(index, block, false)))
        {
            context.DrawRectangle(colour, null, strip);

            // Inner ticks, so it still reads as an edge under a colour ramp.
            if (width >= 5 && block.Height >= 20)
            {
                double middle = Math.Round(strip.X + strip.Width / 2 - 1), tall = Math.Min(held ? 18 : 14, block.Height - 8);
                context.DrawRectangle(new SolidColorBrush(Colors.Black, 0.55), null, new RoundedRect(new(middle, Math.Round(strip.Y + (strip.Height - tall) / 2), 2, tall), 1));
            }
        }
    }

    /// <summary>
    /// What is left of the film between two shots on one lane once the blade has come
    /// at them, in film seconds.
    /// </summary>
    /// <remarks>
    /// Zero where nothing is thrown away rather than negative where something is not
    /// a gap: pieces kept from one film and another, or made of two places, meet with
    /// the film not going on anywhere.
    /// </remarks>
    double CutOutBefore(int index)
    {
        if (index <= 0 || index >= _pieces.Count || !Meets(index, false))
        {
            return 0;
        }

        Piece behind = _pieces[index - 1], back = _pieces[index];
        // A gap only means something between two sound-matched pieces of one segment with no
        // picture; anything else meets without film between.
        if (behind.Picture != null || back.Picture != null || behind.Sound != back.Sound || Math.Abs(SegmentOf(behind).Start - SegmentOf(back).Start) > 1e-7)
        {
            return 0;
        }

        double gap = back.In - behind.Out;
        // Gaps under one and a half frames, or 0.05s, are taken as rounding and show as none.
        return gap > Math.Max(FrameSeconds * 1.5, 0.05) ? gap : 0;
    }

    /// <summary>
    /// Where the film goes on between two shots: how much of it the blade between
    /// them would throw away (<see cref="CutOutBefore"/>).
    /// </summary>
    void DrawSeam(DrawingContext context, int index, Rect block)
    {
        // A seam with film cut out is drawn twice as wide.
        double width = CutOutBefore(index) > 0 ? 4 : 2;
        double x = Math.Round(block.X - width / 2);
        // Beside another shot the colour has to belong to the strip for the two films
        // to read apart; shades of grey are still shades of it.
        Color colour = Dark ? Color.FromRgb(12, 12, 12) : Color.FromRgb(213, 213, 213);
        context.DrawRectangle(new SolidColorBrush(colour, 1), null, new(x, block.Y, width, block.Height));
    }

    /// <summary>
    /// What the words give away of how much un-showing there is on the far side of a cut
    /// (<see cref="EndWords"/>).
    /// </summary>
    static string CutOutWords(double seconds) =>
        string.Format(CultureInfo.CurrentCulture, Garmeza.Gui.Settings.Language.Of("{0}s cut out here"), seconds.ToString("0.0", Garmeza.Gui.Settings.Language.Numbers));

    static string TrimmedWords(double seconds) =>
        string.Format(CultureInfo.CurrentCulture, Garmeza.Gui.Settings.Language.Of("{0}s trimmed off. Drag the handle to bring it back."), seconds.ToString("0.0", Garmeza.Gui.Settings.Language.Numbers));

    /// <summary>
    /// What there is under a point when it lies in a coloured stretch of film being
    /// trimmed (<see cref="DrawTrimmed"/>), by the handle that brings it back: 1 for
    /// the end of the row, -1 for the start.
    /// </summary>
    /// <remarks>
    /// Nothing being cut reaches in front of the row's own start (<see cref="ViewLeast"/>),
    /// so whatever lies there is the stretch trimmed off it, between that handle and the
    /// picture of the film at the edge. The end is the mirror of it.
    /// </remarks>
    /// <param name="point">Where it is.</param>
    int TrimmedAt(Point point)
    {
        if (!_trimming || Positioning || !ReferenceEquals(LineAtY(point.Y), Bottom) || Bottom.Folded || point.X < RowsLeft)
        {
            return 0;
        }

        double second = SecondsFree(point.X);
        // The bounds are half-open on opposite sides, so the point where a trim meets the row
        // belongs to neither trim.
        if (TrimmedBefore is { } trimmed && second >= trimmed.from && second < trimmed.to - 1e-9)
        {
            return -1;
        }

        return TrimmedAfter is { } after && second > after.from + 1e-9 && second <= after.to ? 1 : 0;
    }

    /// <summary>
    /// Says how much is trimmed off where the pointer rests on a trimmed stretch
    /// (<see cref="_trimmedHover"/>), else how much is cut out where it rests on a
    /// boundary (<see cref="_gripHover"/>).
    /// </summary>
    /// <remarks>
    /// Off while anything is held.
    /// </remarks>
    (double at, string words)? EndWords()
    {
        if (_dragging != Dragging.None)
        {
            return null;
        }

        if (_trimmedHover != 0 && ReferenceEquals(_line, Bottom) && (_trimmedHover < 0 ? TrimmedBefore : TrimmedAfter) is { } trimmed)
        {
            double a = Math.Max(X(trimmed.from), Track.X);
            double b = Math.Min(X(trimmed.to), Track.Right);
            return ((a + b) / 2, TrimmedWords(trimmed.to - trimmed.from));
        }

        if (ReferenceEquals(_hoverLine, _line) && _gripHover.Item2 is 0 or 1 && _gripHover.Item1 >= 0 && _gripHover.Item1 < _pieces.Count)
        {
            // What would come away with the film there and then, at the place's
            // current speed (CutOutBefore).
            int at = _gripHover.Item2 == 0 ? _gripHover.Item1 : _gripHover.Item1 + 1;
            if (CutOutBefore(at) is { } lost and > 0)
            {
                // The cut-out source seconds are divided by the speed so the words give timeline
                // seconds.
                return (X(_pieces[at].At), CutOutWords(lost / _pieces[at].Speed));
            }
        }

        return null;
    }
}
