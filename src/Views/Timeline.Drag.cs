using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// Each segment on the film row is a piece cut from <see cref="Replaying"/>. Ctrl while
/// dragging skips snapping.
/// </summary>
public sealed partial class Timeline : Control
{
    private void SetLevelFrom(int lane, double y)
    {
        // The level is read against the band of the held piece when there is one, and against the
        // whole lane otherwise.
        Rect row = (HeldIndex < 0 ? null : BandOf(lane, HeldIndex)) ?? LaneRect(lane);
        double level = Math.Clamp((row.Bottom - y) / row.Height, 0, 1);
        // The outer 4% snaps to full or silent, so both ends are easy to reach.
        if (level > 0.96) level = 1;
        else if (level < 0.04) level = 0;

        // With _levelAll set, every piece changes. Otherwise only the held selection does, or just
        // the grabbed piece.
        foreach (Piece piece in _levelAll ? (IEnumerable<Piece>)_pieces
            : _holding is { } grabbed
                ? IsPicked(grabbed) && PickedAll is { Count: > 1 } held ? held : [grabbed]
                : []
            )
        {
            // Pieces that carry a picture have no level here.
            if (piece.Picture is null) piece.SetLevel(lane, level);
        }
        InvalidateVisual();
    }

    private void SetOpacityFrom(double y)
    {
        double top = Track.Y + 1;
        double now = 1;
        double away = y - top;
        // The top of the band is full opacity, falling to zero three pixels short of the bottom.
        // The Max keeps a tiny band from dividing by zero or going negative.
        double level = Math.Clamp(now - away / Math.Max(
            (_holding is { } holding ? SeenHigh(holding) : PictureBand) - 3, 1), 0, 1);
        if (level > 0.97) level = 1;
        else if (level < 0.03) level = 0;

        // The pieces held, not just the one that was pressed down on, but only when one
        // of them is ticked: a strip being grabbed right where the pointer is takes the
        // one under it whatever else is ticked, and holding the lot for that would turn a
        // click into dragging them together.
        foreach (Piece piece in _holding is { } grabbed
            ? IsPicked(grabbed) && PickedAll is { Count: > 1 } held ? held : [grabbed]
            : [])
        {
            piece.Opacity = level;
        }
        InvalidateVisual();
        Raise(() => RangeChanged?.Invoke());
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        _unsnapped = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        Point point = e.GetPosition(this);
        double x = point.X;

        switch (_dragging)
        {
            case Dragging.View:
                _lookedAt = Environment.TickCount64;
                ShowView(BarSeconds(x) - _barHeld, ViewTo - ViewFrom);
                return;
            case Dragging.ViewStart:
            case Dragging.ViewEnd:
            {
                _lookedAt = Environment.TickCount64;
                double over = BarSeconds(x);
                double pad = Math.Min(3, Room);
                if (_dragging == Dragging.ViewStart)
                {
                    // The edges being dragged keep at least three seconds of view, or the whole
                    // room when the replay is shorter.
                    double at = Math.Clamp(over, ViewLeast, _barEnds.Item2 - pad);
                    ShowView(at, _barEnds.Item2 - at);
                }
                else
                {
                    double to = Math.Clamp(over, _barEnds.Item1 + pad, ViewMost);
                    ShowView(_barEnds.Item1, to - _barEnds.Item1);
                }
                return;
            }
            case Dragging.Level: On(DragLine, () => { SetLevelFrom(_levelLane, point.Y); SayLane(_levelLane); }); return;
            case Dragging.Opacity: On(DragLine, () => SetOpacityFrom(point.Y)); return;
            case Dragging.Track: CarryTrack(point); return;
            case Dragging.RangeStart or Dragging.RangeEnd or Dragging.RangeDraw: DragRange(point); return;
            case Dragging.RulerWait: ScrubFromTheRuler(point); return;
            // Every other drag goes through Drag on the held strip, and the view scrolls when the
            // pointer nears either end.
            default:
                On(DragLine, () => Drag(point, e.KeyModifiers));
                ScrollAtTheEnds(point);
                return;
            case Dragging.None: break;
        }

        _hoverLine = LineAtY(point.Y);
        // Hover counts only inside the row area, and no lower than four pixels under the shown
        // rows.
        _hover = x >= RowsLeft && x <= RowsLeft + RowsWidth && point.Y <= 22 + RowsShown + 4 ? Seconds(x) : -1;
        if (_hover >= 0)
        {
            double seconds = SecondsFree(x);
            // Positions beyond the replay count as no hover. The small margin keeps the exact ends
            // in.
            if (seconds < -1e-6 || seconds > Room + 1e-6) _hover = -1;
        }
        _trimmedHover = TrimmedAt(point);
        _hoverY = point.Y;
        Hit hit = Hitting(point, e.KeyModifiers);
        _headHover = hit.What == Dragging.Scrub && point.Y >= 0 && point.Y <= Bounds.Height;
        _gripHover = hit.What switch
        {
            Dragging.TrimStart or Dragging.StretchStart => (hit.Piece, 0),
            Dragging.TrimEnd or Dragging.StretchEnd => (hit.Piece, 1),
            Dragging.FadeIn => (hit.Piece, 2),
            Dragging.FadeOut => (hit.Piece, 3),
            Dragging.Opacity => (hit.Piece, 4),
            _ => (-1, -1),
        };
        _levelHover = hit.What == Dragging.Level ? (hit.On, hit.Lane, hit.Piece) : (null, -1, -1);
        _headsHover = HeadsNear(x, point.Y, true);
        _momentHoverAt = _headsHover?[0].At ?? -1;
        _barHover = hit.What is Dragging.ViewStart or Dragging.ViewEnd or Dragging.View
            ? hit.What : Dragging.None;
        _rangeHover = hit.What is Dragging.RangeStart or Dragging.RangeEnd
            ? hit.What : Dragging.None;
        TipTheRange();
        _tagHover = hit.What == Dragging.Fold ? hit.On : null;
        (HeadKey, Line?, int) headKeyHover;
        if ((hit.What, hit.On) is (Dragging.Head, { } headLine))
            headKeyHover = ((HeadKey)hit.Piece, headLine, hit.Lane);
        else
            headKeyHover = (HeadKey.None, null, -1);
        bool addHover = hit.What == Dragging.AddTrack;
        Line? gearHover = _trimming ? GearAt(point) : null;
        // The tooltip is only reset when what it describes has changed, so it does not flicker on
        // every move.
        if (headKeyHover != _headKeyHover || addHover != _addHover || gearHover != _gearHover)
        {
            _headKeyHover = headKeyHover;
            _addHover = addHover;
            _gearHover = gearHover;
            ToolTip.SetTip(this, addHover ? Language.Of("Add a track")
                : gearHover is { } gear ? GearTip(gear)
                : headKeyHover is (not HeadKey.None, { } hoveredLine, _) ? HeadTip(headKeyHover.Item1, hoveredLine, headKeyHover.Item3)
                : null);
        }

        Cursor = CursorFor(point, e.KeyModifiers);
        InvalidateVisual();
    }

    /// <summary>
    /// The strip whose pieces are being pointed at or pressed: the one the pointer was
    /// captured on, while a hold is going on, and the bottom strip otherwise.
    /// </summary>
    private Line DragLine => _dragLine is { } held && _lines.Contains(held) ? held : Bottom;

    /// <summary>What a pointer position means to the drag in hand.</summary>
    private void Drag(Point point, KeyModifiers keys)
    {
        // A held piece that has not gone anywhere is still a press on its body: left at
        // its own strip rather than picked out at the first pixel of a wobble.
        if (_pickOnLet != 0 && OnAnEdge)
        {
            // Within four pixels of the press point the hold still counts as a click.
            if (Math.Abs(point.X - _pressX) <= 4) return;
            _pickOnLet = 0;
            Pick(_holding!);
        }

        // When zoomed, the pointer is pinned to the row area so a drag past the edge does not jump
        // outside the view.
        double x = Zoomed ? Math.Clamp(point.X, RowsLeft, RowsLeft + RowsWidth) : point.X;
        double seconds = SecondsFree(x);
        switch (_dragging)
        {
            case Dragging.TrimEnd:
                TrimEndTo(seconds);
                break;
            case Dragging.TrimStart:
                TrimStartTo(seconds);
                break;
            case Dragging.StretchStart or Dragging.StretchEnd:
                StretchTo(seconds, _dragging == Dragging.StretchEnd);
                break;
            case Dragging.FadeIn when _holding is { } piece:
                // A fade can cover at most half of the piece, so the fade in and fade out never
                // overlap.
                piece.FadeIn = Math.Clamp(seconds - piece.At, 0, piece.Length / 2);
                Changed();
                return;
            case Dragging.FadeOut when _holding is { } held:
                held.FadeOut = Math.Clamp(held.End - seconds, 0, held.Length / 2);
                Changed();
                return;
            // A move starts after four pixels of travel, or at once when a single piece is held
            // over a strip it could be carried onto.
            case Dragging.MaybeMove when Math.Abs(point.X - _pressX) > 4
                || (_holding is not null && PickedCount <= 1 && CarryTarget(point.Y) is not null):
                _dragging = Dragging.Move;
                CarryAcross(new Point(x, point.Y));
                MoveTo(seconds);
                break;
            case Dragging.Move:
                CarryAcross(new Point(x, point.Y));
                MoveTo(seconds);
                break;
            case Dragging.Slip:
                SlipTo(seconds);
                break;
            case Dragging.Scrub:
                Position = Seconds(x);
                SaySeek(Seconds(x), true);
                break;
            case Dragging.InputsStart or Dragging.InputsEnd:
                DragInputs(seconds);
                break;
            case Dragging.WebcamStart or Dragging.WebcamEnd:
                DragWebcam(seconds);
                break;
            case Dragging.CaptionsStart or Dragging.CaptionsEnd or Dragging.CaptionsMove:
                DragCaptions(seconds);
                break;
            case Dragging.CaptionsPick when _saidHeld is not null && Math.Abs(point.X - _pressX) > 4:
                _dragging = Dragging.CaptionsMove;
                DragCaptions(seconds);
                break;
        }
    }

    /// <summary>
    /// Moves the trailing edge, to where there is room for it. It bumps into whatever is
    /// in its way rather than passing through it, and never cuts a segment down to nothing.
    /// Where there is no room at all it stays where it is, but it still goes where the hand
    /// points once there is room again.
    /// </summary>
    private void TrimEndTo(double at)
    {
        if (_holding is not { } piece) return;
        double clipEnd = SegmentOf(piece).End;
        double rawAt = Snap(at, piece, SnapFor.End);
        // The edge stays at least one frame after the start and no later than where the source
        // segment runs out at this speed. At speed 2, with In at 10 and a segment ending at 30,
        // the end can reach At + 10.
        double wanted = Math.Clamp(rawAt, piece.At + FrameSeconds,
            piece.At + (clipEnd - piece.In) / piece.Speed);
        if (Magnetic(piece) && _pressAts is { } at0 && _pressLeads is { } lead0)
        {
            // The whole track is back where it was when the press began; the piece is the
            // one being held, so it alone stretches to where the hand has taken it.
            PutBack(_pieces, at0);
            // The new Out is the timeline length times the speed. At speed 2, lengthening by 3
            // seconds takes 6 more seconds of footage.
            piece.Out = piece.In + (wanted - piece.At) * piece.Speed;
            Relay(lead0);
        }
        else
        {
            // Without magnetism the edge is only pushed as far as the piece still fits beside its
            // neighbours, starting from where it ends now.
            double fit = Fitting(piece.End, wanted, now =>
                Fits(piece.At, now - piece.At, piece));
            piece.Out = piece.In + (fit - piece.At) * piece.Speed;
        }

        Hold();
        KeepTheHead(piece);
        // The frame the edge comes to rest on: the end of the last source frame it shows.
        SayPeek(Math.Max(piece.At, piece.End - FrameSeconds / 2));
        InvalidateVisual();
        Raise(() => RangeChanged?.Invoke());
    }

    /// <summary>
    /// Moves the leading edge, keeping the footage still where it is on the timeline.
    /// </summary>
    private void TrimStartTo(double at)
    {
        if (_holding is not { } piece) return;
        double clipStart = SegmentOf(piece).Start;
        int held = HeldIndex;
        if (Magnetic(piece) && _pressJoined && _pressAts is { } at0 && _pressLeads is { } lead0 && held >= 0 && held < at0.Length)
        {
            // Where it has been taken to, not where the pressing pulled it to: the
            // cursor's full run rather than the piece's own share of it.
            double wanted = SnapSource(_pressIn + (at - _filmShift - _pressAt) * piece.Speed, piece);
            // In never drops below the segment start, and always leaves at least one frame of
            // footage before Out.
            piece.In = Math.Clamp(wanted, clipStart, piece.Out - FrameSeconds * piece.Speed);
            PutBack(_pieces, at0);
            // Trimming inwards moves the start later by the footage removed, divided by speed.
            // Trimming outwards instead lets the track be laid out again from the press.
            if (piece.In >= _pressIn) { piece.At = at0[held] + (piece.In - _pressIn) / piece.Speed; }
            else
            {
                Relay(lead0);
            }
            // Where it has been put is the point to come back to when the hand moves on,
            // not where the coming back just settled it.
            if (!double.IsNaN(_snappedTo)) _snappedTo = piece.At;
            // The film does not shift on trimming the head in a magnetic timeline.
            if (_line == Bottom) KeepTheFilmStill();
            KeepTheHead(piece);
            SayPeek(piece.At);
            InvalidateVisual();
            Raise(() => RangeChanged?.Invoke());
            return;
        }
        double end = piece.End;
        double wantedStart = Snap(at, piece, SnapFor.Start);
        double latest = end - FrameSeconds;
        // The earliest start is where the footage runs out, or the end of the piece before it when
        // magnetic, whichever is later. It is capped at one frame before the end, so the clamp
        // never gets a lower bound above its upper one.
        wantedStart = Math.Clamp(wantedStart, Math.Min(Math.Max(
            end - (piece.Out - clipStart) / piece.Speed,
                Magnetic(piece) ? EndOfTheOneBefore(piece) : 0), latest), latest);
        double fitted = Fitting(piece.At, wantedStart, now =>
            Fits(now, end - now, piece));
        // The end stays fixed, so In is worked back from it: each timeline second gained at the
        // front costs Speed seconds of footage.
        piece.In = piece.Out - (end - fitted) * piece.Speed;
        piece.At = fitted;
        Hold();
        KeepTheHead(piece);
        SayPeek(piece.At);
        InvalidateVisual();
        Raise(() => RangeChanged?.Invoke());
    }

    /// <summary>
    /// Where a picture cannot pass, for the start to stop at: the end of the one standing
    /// just before it on the track, or the beginning of the replay when nothing does.
    /// </summary>
    private double EndOfTheOneBefore(Piece piece)
    {
        int at = _pieces.IndexOf(piece);
        // The first piece, or one not found in the list (IndexOf gives -1), can reach back to
        // zero.
        return at < 1 ? 0 : _pieces[at - 1].End;
    }

    /// <summary>
    /// How long a detached ends up running: a third of the footage, whatever the speed set
    /// before, and so many footage seconds as it could ever need, for deciding where its
    /// end lands.
    /// </summary>
    private void StretchTo(double at, bool end)
    {
        if (_holding is not { } piece) return;
        // The footage span never changes while stretching. Only the speed does, so the length on
        // the timeline is original divided by speed.
        double original = piece.Out - piece.In;
        // These bounds mean the speed can range from 3 down to 0.25: a 12-second span lasts at
        // least 4 and at most 48 timeline seconds.
        double floorLength = original / 3;
        double ceilLength = original / 0.25;
        double floor = floorLength;
        int held = HeldIndex;
        if (end)
        {
            double wanted = Math.Clamp(Snap(at, piece, SnapFor.Stretch), piece.At + floor, piece.At + ceilLength);
            if (Magnetic(piece) && _pressAts is { } at1 && _pressLeads is { } lead1)
            {
                PutBack(_pieces, at1);
                piece.Speed = original / (wanted - piece.At);
                Relay(lead1);
            }
            else
            {
                double f = Fitting(piece.End, wanted, now =>
                Fits(piece.At, now - piece.At, piece));
                piece.Speed = original / (f - piece.At);
            }
        }
        else if (Magnetic(piece) && _pressJoined
            && _pressAts is { } at1 && _pressLeads is { } lead1 && held >= 0 && held < at1.Length)
        {
            // The end as it stood at the press is held still while the start moves, using the
            // speed from the press.
            double stopAt = at1[held] + original / _pressSpeed;
            double wanted = Math.Clamp(Snap(at, piece, SnapFor.Stretch),
                stopAt - ceilLength, stopAt - floor);
            PutBack(_pieces, at1);
            piece.Speed = original / (stopAt - wanted);
            // Pulling the start back past where it was lets the track be laid out again so the
            // pieces before make room.
            if (wanted >= at1[held]) piece.At = wanted; else { Relay(lead1); }
        }
        else
        {
            double endAt = piece.End;
            // The earliest start is limited both by the slowest speed and, when magnetic, by the
            // piece before. The Min keeps that bound at or below the latest start.
            double wanted = Math.Clamp(Snap(at, piece, SnapFor.Stretch), Math.Min(Math.Max(
                    endAt - ceilLength, Magnetic(piece) ? EndOfTheOneBefore(piece) : 0), endAt - floor),
                endAt - floor);
            double fitted = Fitting(piece.At, wanted, now =>
                Fits(now, endAt - now, piece));
            piece.Speed = original / (endAt - fitted);
            piece.At = fitted;
        }
        Hold();
        InvalidateVisual();
        Raise(() => RangeChanged?.Invoke());
    }

    /// <summary>The latest a value that does not always fit still fits, by walking towards it.</summary>
    private static double Fitting(double now, double wanted, Func<double, bool> fits)
    {
        // A value that already fits is returned at once, so no search runs in the common case.
        if (fits(wanted)) return wanted;
        double lo = now, hi = wanted;
        // Forty halvings narrow the gap between the last fitting value and the wanted one to about
        // a trillionth of its first width, which is finer than any frame. This assumes the start
        // value fits and the fitting values form one run from it towards the wanted one.
        for (int step = 0; step < 40; step++)
        {
            double mid = (lo + hi) / 2;
            if (fits(mid)) lo = mid; else hi = mid;
        }
        // The lower end is the one last seen to fit, so what comes back always fits, or is the
        // start value when nothing between fits.
        return lo;
    }

    /// <summary>Moves the held piece to where it should start once put down.</summary>
    private void MoveTo(double at)
    {
        if (_holding is not { } piece) return;
        (List<Piece> regroup, _, _) = _carryFrom ??= CarryFrom();
        if (IsPicked(piece) && _lines.Count(line => line.Pieces.Any(IsPicked)) > 1)
        {
            MoveAcross(piece, at);
        }
        else if (regroup.Where(one => IsPicked(one) && !Follows(one)).ToList() is { Count: > 1 } group
            && group.Contains(piece))
        {
            MoveGroup(piece, group, at);
        }
        else if (Magnetic(piece))
        {
            // The start keeps the offset from where the piece was grabbed, and never goes below
            // zero.
            double now = Math.Max(0, at - _grabbed);
            // A piece dropped back onto the dissolve it came from has no carry position.
            _carryAt = DissolveBack(piece, now) ? double.NaN : Reorder(piece, now);
            Hold();
            InvalidateVisual();
            Raise(() => RangeChanged?.Invoke());
        }
        else
        {
            _carryAt = double.NaN;
            double wanted = Math.Max(0, Snap(at - _grabbed, piece, SnapFor.Body));
            double landed = Landing(piece, wanted);
            // Nothing has moved, so the change event is skipped; only a repaint is needed.
            if (Math.Abs(landed - piece.At) < 1e-9) { InvalidateVisual(); return; }
            piece.At = landed;
            Hold();
            InvalidateVisual();
            Raise(() => RangeChanged?.Invoke());
        }
    }

    /// <summary>
    /// Moves a pick that spans several strips: each strip's picked pieces move together,
    /// each staying on its own strip.
    /// </summary>
    private void MoveAcross(Piece held, double at)
    {
        // Every picked piece moves by the same step on its own strip, and none goes before zero.
        double step = Math.Max(0, at - _grabbed) - held.At;
        step = Math.Max(step, -AllPieces.Where(IsPicked).Min(piece => piece.At));
        foreach (Line line in _lines.Where(line => line.Pieces.Any(IsPicked)).ToList())
        {
            On(line, () =>
            {
                foreach (Piece piece in _pieces.Where(IsPicked)) piece.At += step;
                Hold();
            });
        }
        _carryAt = double.NaN;
        InvalidateVisual();
        Raise(() => RangeChanged?.Invoke());
    }

    /// <summary>
    /// The start nearest to the wanted one where the piece fits: the wanted start itself,
    /// the beginning of the replay, or against either end of another piece.
    /// </summary>
    private double Landing(Piece piece, double wanted)
    {
        double length = piece.Length;
        bool Place(double start) => Fits(start, length, piece);
        if (Place(wanted)) return wanted;
        // If no candidate fits, the piece stays where it already is.
        double best = piece.At, away = Math.Abs(best - wanted);
        void Try(double start)
        {
            if (!Place(start)) return;
            double distance = Math.Abs(start - wanted);
            // A candidate only replaces the best one when it is strictly closer, so ties keep the
            // earlier choice.
            if (away <= distance + 1e-9) return;
            best = start;
            away = distance;
        }

        Try(0);
        foreach (Piece other in _pieces)
        {
            // A piece can only sit flush against another piece's end or start, or at zero. Those
            // are the only places tried.
            if (other != piece) { Try(other.End); Try(other.At - length); }
        }
        return best;
    }

    /// <summary>Slides the footage inside the held piece, leaving the piece where it sits.</summary>
    private void SlipTo(double at)
    {
        if (_holding is not { } piece) return;
        double span = piece.Out - piece.In;
        var (clipStart, clipEnd) = SegmentOf(piece);
        // Dragging right pulls earlier footage into view, which is why the drag distance is
        // subtracted. In stays within the segment so the same span still fits. The Max covers a
        // segment shorter than the span.
        double wantedIn = Math.Clamp(
            _pressIn - (at - _pressAt) * piece.Speed, clipStart, Math.Max(clipStart, clipEnd - span));
        piece.In = wantedIn;
        piece.Out = wantedIn + span;
        Hold();
        // The preview is refreshed only when the playhead sits over the piece being slipped.
        if (PieceAt(_position) == HeldIndex) SaySeek(_position, true);
        InvalidateVisual();
        Raise(() => RangeChanged?.Invoke());
    }

    /// <summary>
    /// With Ctrl a wheel turn zooms about the pointer. Otherwise it scrolls the strips
    /// when they outgrow the timeline, or pans a zoomed view.
    /// </summary>
    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (!_trimming || e.Handled) return;
        // A mostly sideways wheel always pans, even with Ctrl held, so a trackpad swipe does not
        // zoom.
        bool sideways = Math.Abs(e.Delta.X) > Math.Abs(e.Delta.Y);
        bool across = sideways || (e.KeyModifiers.HasFlag(KeyModifiers.Alt)
            || e.KeyModifiers.HasFlag(KeyModifiers.Shift));
        if (!sideways && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            double around = Seconds(Math.Clamp(e.GetPosition(this).X, RowsLeft, RowsLeft + RowsWidth));
            // One notch zooms by a factor of 1.5, and turning the other way undoes it exactly.
            ZoomAbout(around, Math.Pow(1.5, e.Delta.Y));
        }
        else if (!across && RowsScroll)
        {
            // The strips outgrowing the timeline: turning the wheel scrolls them.
            ScrollRows(-e.Delta.Y * (FilmRow + _lanes.Count * 20) / 2);
            e.Handled = true;
            return;
        }
        else if (Zoomed)
        {
            double delta = sideways ? e.Delta.X : e.Delta.Y;
            ScrollBy(-delta * _viewSpan / 8);
        }
        else return;
        _lookedAt = Environment.TickCount64;
        e.Handled = true;
    }

    /// <summary>What the pointer looks like over a given part of the timeline.</summary>
    private Cursor CursorFor(Point point, KeyModifiers keys)
    {
        Hit hit = AsScrub(Hitting(point, keys));
        StandardCursorType type = hit.What == Dragging.Head && hit.On is not null && hit.Piece == 0
                ? StandardCursorType.Hand
            : hit.What switch
            {
                Dragging.Scrub or Dragging.TrimStart or Dragging.TrimEnd
                    or Dragging.FadeIn or Dragging.FadeOut
                    or Dragging.StretchStart or Dragging.StretchEnd
                    or Dragging.InputsStart or Dragging.InputsEnd
                    or Dragging.WebcamStart or Dragging.WebcamEnd
                    or Dragging.CaptionsStart or Dragging.CaptionsEnd => StandardCursorType.SizeWestEast,
                Dragging.ViewStart or Dragging.ViewEnd => StandardCursorType.SizeWestEast,
                Dragging.RangeStart or Dragging.RangeEnd or Dragging.RangeDraw => StandardCursorType.SizeWestEast,
                Dragging.Level or Dragging.Opacity => StandardCursorType.SizeNorthSouth,
                Dragging.Blade => StandardCursorType.Cross,
                Dragging.Head or Dragging.AddTrack => StandardCursorType.Arrow,
                Dragging.MaybeMove or Dragging.Move or Dragging.Slip or Dragging.CaptionsMove => StandardCursorType.SizeAll,
                _ => StandardCursorType.Hand,
            };
        return new Cursor(type);
    }
}
