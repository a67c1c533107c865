/*
 * Edits the pieces of the timeline's current line: fades, trims, splits, deletions, closing gaps,
 * drops, drag reordering and dissolves, and it also reads the laid pieces out as layers. Positions
 * are worked through leads, which are each piece's distance from the end of the piece before it.
 * An edit saves the leads, changes the pieces, then hands the leads to Relay, so joined pieces
 * ripple while a piece after a gap holds its place. CloseUp and the trims ripple only magnetic
 * pieces; loose lines place pieces where they are dropped, using snapping and FreeSpot. A drag
 * keeps its starting layout in _carryFrom, and DissolveBack and Reorder restore that layout on
 * every call before placing the piece again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;

namespace Garmeza.Gui.Views;

public sealed partial class Timeline : Control
{
    /// <summary>
    /// The branches read FadeNear's result as the closing fade-out when it equals the piece count,
    /// the opening fade-in when it is 0, and the joint before that piece otherwise. Each branch
    /// turns a set fade off, or else turns it on at half a second, capped at half the end piece's
    /// length or at MostOverlap for a joint. Example: a last piece 0.6 s long with no fade-out gets
    /// 0.3 s.
    /// </summary>
    public bool ToggleFadeNear(double at)
    {
        var index = FadeNear(at);
        if (index < 0 || !_trimming)
        {
            return false;
        }
        if (index == _pieces.Count)
        {
            return SetFadeOut(FadeOut > 0 ? 0 : Math.Min(0.5, _pieces[^1].Length / 2));
        }
        if (index == 0)
        {
            return SetFadeIn(0, FadeIn > 0 ? 0 : Math.Min(0.5, _pieces[0].Length / 2));
        }
        return SetFade(index, Overlap(index) > 0 ? 0 : Math.Min(0.5, MostOverlap(index)));
    }

    /// <summary>Whether clips are placed where they are dropped rather than magnetically:
    /// Loose reads it, and a loose clip never joins the one before it.</summary>
    public bool Positioning
    {
        get => _positioning;
    }

    /// <summary>
    /// Positive is a gap, zero is joined and negative is an overlap; the first piece is measured
    /// from 0. Example: the previous piece ends at 4 and this one starts at 3.5, giving −0.5. It
    /// needs at least one piece.
    /// </summary>
    private double LeadOf(int index)
        => index > 0 ? _pieces[index].At - _pieces[index - 1].End : _pieces[0].At;

    /// <summary>
    /// Leads in piece order; edits save these before changing pieces and pass them to Relay to
    /// rebuild positions.
    /// </summary>
    private double[] Leads()
        => Enumerable.Range(0, _pieces.Count).Select(LeadOf).ToArray();

    /// <summary>A piece touches the one before it (the first one touches the start).</summary>
    private bool JoinedOn(int index)
        => index >= 0 && index < _pieces.Count && LeadOf(index) <= 0.0005;

    /// <summary>
    /// Lays pieces left to right from saved leads. A piece whose lead was a gap keeps its own At
    /// unless the piece before now runs past it, so gaps absorb changes. A joined or overlapping
    /// piece goes to the previous end plus its lead, not before 0. Example: the previous piece now
    /// ends at 7; a lead of −0.5 gives 6.5, and a gap piece at 6 moves to 7. Leads missing at the
    /// list's end count as joined.
    /// </summary>
    private void Relay(IReadOnlyList<double> leads)
    {
        var end = 0d;
        for (var index = 0; index < _pieces.Count; index++)
        {
            var lead = index < leads.Count ? leads[index] : 0;
            var piece = _pieces[index];
            piece.At = lead > 0.0005 ? Math.Max(piece.At, end) : Math.Max(0, end + lead);
            end = piece.End;
        }
    }

    /// <summary>
    /// Removes a piece from a copied order while the run after it stays in place: the gaps on both
    /// sides merge, and an overlap counts as 0. When the removed piece followed a gap and the next
    /// one was joined to it, the next takes its At, because Relay's gap branch keeps the At and
    /// never reads the size of the lead. Example: leads 2 and 0 become one lead of 2.
    /// </summary>
    private static void TakeOutOf(List<Piece> order, List<double> leads, int index)
    {
        if (index + 1 < leads.Count)
        {
            if (leads[index] > 0.0005 && leads[index + 1] <= 0.0005)
            {
                order[index + 1].At = order[index].At;
            }
            leads[index + 1] = Math.Max(leads[index], 0) + Math.Max(leads[index + 1], 0);
        }
        leads.RemoveAt(index);
        order.RemoveAt(index);
    }

    /// <summary>
    /// Starts in order, so a layout can be restored later with PutBack.
    /// </summary>
    private static List<double> AtsOf(IEnumerable<Piece> pieces)
        => pieces.Select(piece => piece.At).ToList();

    /// <summary>
    /// Writes saved starts back by position and stops at the shorter list.
    /// </summary>
    private static void PutBack(IReadOnlyList<Piece> pieces, IReadOnlyList<double> ats)
    {
        for (var index = 0; index < pieces.Count && index < ats.Count; index++)
        {
            pieces[index].At = ats[index];
        }
    }

    /// <summary>
    /// Zeroing the lead makes Relay pull this piece and every piece joined after it to the left.
    /// The run stops at the next gap, whose piece keeps its place. It returns false when no gap
    /// exceeds the 0.0005 tolerance.
    /// </summary>
    public bool CloseGapBefore(int index)
    {
        if (!_trimming || index < 0 || index >= _pieces.Count || LeadOf(index) <= 0.0005)
        {
            return false;
        }
        var leads = Leads();
        leads[index] = 0;
        Relay(leads);
        Changed();
        return true;
    }

    /// <summary>
    /// A point over any piece gives −1; a point in empty space gives the index from PieceFrom only
    /// when that piece has a real gap before it.
    /// </summary>
    public int GapAt(double at)
    {
        if (PieceAt(at) >= 0)
        {
            return -1;
        }
        var index = PieceFrom(at);
        if (index < 0 || !(LeadOf(index) > 0.0005))
        {
            return -1;
        }
        return index;
    }

    public int SelectedGap
    {
        get
        {
            // The picked gap is stored as the piece after it, so it follows that piece through
            // edits; it reads −1 once the piece is gone or the gap has closed.
            if (_gapPicked is not { } picked || !_trimming)
            {
                return -1;
            }
            var index = _pieces.IndexOf(picked);
            return index >= 0 && LeadOf(index) > 0.0005 ? index : -1;
        }
    }

    /// <summary>
    /// Deletes a piece and closes the space it leaves. A piece that is not magnetic goes to CutOut,
    /// which leaves a hole. The last piece cannot be removed, and pieces linked to it count as part
    /// of it.
    /// </summary>
    public bool CloseUp(int index)
    {
        if (!_trimming || index < 0 || index >= _pieces.Count || IsTheLast(_pieces[index]))
        {
            return false;
        }
        if (!Magnetic(_pieces[index]))
        {
            return CutOut(index);
        }
        var piece = _pieces[index];
        // Leads are taken before the removal so that Relay can pull the joined followers into the
        // freed space.
        var leads = Leads().ToList();
        TakeOutJoined(leads, index);
        TakeOutTheirSound(new[] { piece });
        Pick(null);
        Relay(leads);
        Changed();
        Tidy();
        return true;
    }

    /// <summary>
    /// True when every piece on every line is this one or linked to it.
    /// </summary>
    private bool IsTheLast(Piece piece)
        => AllPieces.All(other => other == piece || other.Link == piece);

    /// <summary>
    /// Works the same as TakeOutOf but on the live pieces, and goes through TakeOut so the end
    /// fades carry over.
    /// </summary>
    private void TakeOutJoined(List<double> leads, int index)
    {
        if (index + 1 < leads.Count)
        {
            if (leads[index] > 0.0005 && leads[index + 1] <= 0.0005)
            {
                _pieces[index + 1].At = _pieces[index].At;
            }
            leads[index + 1] = Math.Max(leads[index], 0) + Math.Max(leads[index + 1], 0);
        }
        leads.RemoveAt(index);
        TakeOut(index);
    }

    /// <summary>
    /// When the removed piece was first or last, the new first or last takes its fade-in or
    /// fade-out unless it already has one, so the opening and closing fades survive. Removing the
    /// only piece returns before any index is read.
    /// </summary>
    private void TakeOut(int index)
    {
        var gone = _pieces[index];
        _pieces.RemoveAt(index);
        if (_pieces.Count == 0)
        {
            return;
        }
        if (index == 0 && _pieces[0].FadeIn <= 0.0005)
        {
            _pieces[0].FadeIn = gone.FadeIn;
        }
        if (index == _pieces.Count && _pieces[^1].FadeOut <= 0.0005)
        {
            _pieces[^1].FadeOut = gone.FadeOut;
        }
    }

    /// <summary>
    /// Lists every drop place for a reorder: a gap slot at the previous end wherever a gap comes
    /// before a piece, an over slot at each piece's start (no earlier than the previous end), and a
    /// final slot at the end. The list always holds the final slot, so First in Reorder never runs
    /// on an empty list. Example: pieces at 0–3 and 5–6 give (0,over,0), (1,gap,3), (1,over,5),
    /// (2,gap,6).
    /// </summary>
    private List<(int Index, bool Over, double At)> Slots()
    {
        var slots = new List<(int Index, bool Over, double At)>();
        var end = 0d;
        for (var index = 0; index < _pieces.Count; index++)
        {
            if (_pieces[index].At - end > 0.0005)
            {
                slots.Add((index, false, end));
            }
            slots.Add((index, true, Math.Max(end, _pieces[index].At)));
            end = _pieces[index].End;
        }
        slots.Add((_pieces.Count, false, end));
        return slots;
    }

    /// <summary>
    /// Inserts by editing leads, then relays. Dropping over a piece gives the gap before it to the
    /// first new piece, which takes the displaced piece's At so that Relay keeps the gap; the other
    /// new pieces and the displaced piece join behind it. Dropping into a gap joins the new pieces
    /// to the previous end and leaves the displaced piece its gap, so it moves only if they run
    /// past it. Into never reads slot.At.
    /// </summary>
    private void Into((int Index, bool Over, double At) slot, IReadOnlyList<Piece> adding)
    {
        var leads = Leads().ToList();
        if (slot.Index < _pieces.Count)
        {
            var there = _pieces[slot.Index];
            var space = Math.Max(leads[slot.Index], 0);
            _pieces.InsertRange(slot.Index, adding);
            if (slot.Over)
            {
                if (space > 0.0005)
                {
                    adding[0].At = there.At;
                }
                leads.InsertRange(slot.Index, adding.Select((_, i) => i == 0 ? space : 0d));
                leads[slot.Index + adding.Count] = 0;
            }
            else
            {
                leads.InsertRange(slot.Index, adding.Select(_ => 0d));
                leads[slot.Index + adding.Count] = space;
            }
        }
        else
        {
            _pieces.AddRange(adding);
            leads.AddRange(adding.Select(_ => 0d));
        }
        Relay(leads);
    }

    /// <summary>
    /// True when the span from at to at + length meets no piece except skip, allowing 0.0005 of
    /// touch at either side; a start below zero fails.
    /// </summary>
    private bool Clear(double at, double length, Piece skip = null)
        => at >= -0.0005 && _pieces.All(other =>
            other == skip || other.End <= at + 0.0005 || other.At >= at + length - 0.0005);

    /// <summary>
    /// A piece with a Link, Words or Ink is never magnetic, and neither is any piece on a loose
    /// line.
    /// </summary>
    private bool Magnetic(Piece piece)
        => !Loose && piece?.Link == null && piece?.Words == null && piece?.Ink is null;

    /// <summary>
    /// Free positioning makes every line loose; otherwise any line other than Bottom and MainLine()
    /// is loose.
    /// </summary>
    private bool Loose
        => Positioning || _line != Bottom && _line != MainLine();

    /// <summary>
    /// A snapshot of the order, leads and starts, kept for a drag so that each move is computed
    /// from the layout at drag start and not from the last preview.
    /// </summary>
    private (List<Piece>, List<double>, List<double>) CarryFrom()
        => (_pieces.ToList(), Leads().ToList(), AtsOf(_pieces));

    /// <summary>
    /// Turns a drag of a piece back over the one before it into a dissolve, using the layout saved
    /// when the drag began. It gives false when the piece was not overlapping, when the drop is
    /// near enough to snap to the earlier end, or when the overlap is larger than MostOverlap
    /// allows.
    /// </summary>
    private bool DissolveBack(Piece piece, double start)
    {
        // Clearing _snappedTo first means that every false return leaves no snap mark.
        _snappedTo = double.NaN;
        if (_carryFrom is not { } carried)
        {
            return false;
        }
        var (order, leads, ats) = carried;
        var index = order.IndexOf(piece);
        // Only a lead below −0.0005 means the piece was already overlapping at drag start; any
        // other lead leaves no dissolve to change.
        if (index <= 0 || leads[index] >= -0.0005)
        {
            return false;
        }
        var newLeads = leads.ToList();
        // Restores the drag-start layout before the new overlap is measured.
        PutBack(order, ats);
        _pieces.Clear();
        _pieces.AddRange(order);
        var overlap = start - _pieces[index - 1].End;
        // The drop counts as snapped when the overlap lies within the snap reach that SecondsFree
        // gives around start; a snapped drop stays joined and makes no dissolve.
        var snapped = SnapsNow && Track.Width >= 1
            && -overlap <= Math.Abs(SecondsFree(X(start) + 8) - start);
        _snappedTo = snapped && overlap < -0.0005 ? _pieces[index - 1].End : double.NaN;
        if (overlap >= -0.0005 || snapped || -overlap > MostOverlap(index) + 0.0005)
        {
            return false;
        }
        // Example: the earlier piece ends at 10 and the drop is at 9.6. The overlap of −0.4
        // becomes the lead, and Relay puts the piece at 9.6, provided MostOverlap allows 0.4.
        newLeads[index] = overlap;
        Relay(newLeads);
        return true;
    }

    /// <summary>
    /// Restores the drag-start layout, takes the piece out with its lead merged, relays the rest,
    /// then puts the piece in the slot whose position is nearest start. It returns NaN when there
    /// is no snapshot or the piece is not in it.
    /// </summary>
    private double Reorder(Piece piece, double start)
    {
        if (_carryFrom is not { } carried)
        {
            return double.NaN;
        }
        var (order, leads, ats) = carried;
        var index = order.IndexOf(piece);
        if (index < 0)
        {
            return double.NaN;
        }
        var pieces = order.ToList();
        var newLeads = leads.ToList();
        PutBack(order, ats);
        TakeOutOf(pieces, newLeads, index);
        _pieces.Clear();
        _pieces.AddRange(pieces);
        Relay(newLeads);
        _snappedTo = double.NaN;
        var nearest = Slots().OrderBy(slot => Math.Abs(slot.At - start)).First();
        Into(nearest, new[] { piece });
        return start;
    }

    /// <summary>Whether a piece gives edges to snap to: not the held one, nor one moving with it.</summary>
    private static bool SnapsTo(Piece piece, Piece held, ICollection<Piece> moving)
        => !ReferenceEquals(piece, held) && (moving == null || !moving.Contains(piece));

    /// <summary>Takes an edge as the snap when the start it gives lies nearer than any taken before.</summary>
    private void TrySnap(double edge, double offset, double at, ref double best, ref double away)
    {
        // A distance equal to the best so far still replaces it, so a later edge wins a tie.
        // Because away starts as the snap reach, an edge beyond that reach is never taken.
        double distance = Math.Abs(edge - offset - at);
        if (distance > away) return;
        best = edge - offset;
        away = distance;
        _snappedTo = edge;
    }

    /// <summary>
    /// Offset 0 snaps the span's start to an edge, and offset length snaps its end by returning the
    /// edge minus the length. The edges are the starts and ends of pieces other than held and
    /// moving ones, _position, and 0. Example: length 2, a piece ending at 10 and at = 8.1 return 8
    /// when 0.1 is within reach. With no length only the start is tried.
    /// </summary>
    private double SnapAcross(double at, Piece held, double length, ICollection<Piece> moving = null)
    {
        _snappedTo = double.NaN;
        if (!SnapsNow || Track.Width < 1)
        {
            return at;
        }
        var away = Math.Abs(SecondsFree(X(at) + 8) - at);
        var best = double.NaN;
        foreach (var offset in length > 0 ? new[] { 0d, length } : new double[1])
        {
            foreach (var other in AllPieces.Where(piece => SnapsTo(piece, held, moving)))
            {
                TrySnap(other.At, offset, at, ref best, ref away);
                TrySnap(other.End, offset, at, ref best, ref away);
            }
            TrySnap(_position, offset, at, ref best, ref away);
            TrySnap(0, offset, at, ref best, ref away);
        }
        return double.IsNaN(best) ? at : best;
    }

    public bool SplitAt(double at)
    {
        var index = PieceAt(at);
        // Refuses when more than one piece strictly contains the point, as happens inside a
        // dissolve.
        if (!_trimming || index < 0
            || _pieces.Count(piece => at > piece.At + 0.0005 && at < piece.End - 0.0005) > 1)
        {
            return false;
        }
        var first = _pieces[index];
        var source = SourceOf(index, at);
        // Each half must keep at least one frame of source, measured in source seconds, so at
        // speed 2 the minimum is 2 × FrameSeconds.
        if (source - first.In < FrameSeconds * first.Speed || first.Out - source < FrameSeconds * first.Speed)
        {
            return false;
        }
        var second = first.Copy();
        second.In = source;
        // Example: At 2, In 10, Speed 2 and a cut at source 14 put the second half at 2 + 4 / 2 =
        // 4.
        second.At = first.At + (source - first.In) / first.Speed;
        // The cut gets no fade on either side of it.
        second.FadeIn = 0;
        first.Out = source;
        first.FadeOut = 0;
        _pieces.Insert(index + 1, second);
        SplitTheirSound(first, second, source);
        Changed();
        return true;
    }

    /// <summary>
    /// Deletes a piece and leaves its space as a gap; no relay runs, so later pieces stay where
    /// they are.
    /// </summary>
    public bool CutOut(int index)
    {
        if (!_trimming || index < 0 || index >= _pieces.Count || IsTheLast(_pieces[index]))
        {
            return false;
        }
        var piece = _pieces[index];
        TakeOut(index);
        TakeOutTheirSound(new[] { piece });
        Pick(null);
        Changed();
        Tidy();
        return true;
    }

    public bool StartPieceAt(double at)
    {
        var index = PieceAt(at);
        if (!_trimming || index < 0)
        {
            return false;
        }
        var piece = _pieces[index];
        var source = SourceOf(index, at);
        // At least one frame of source must remain before Out, and a non-magnetic piece's new span
        // from the point to its end must pass Fits.
        if (piece.Out - source < FrameSeconds * piece.Speed || !Magnetic(piece) && !Fits(at, piece.End - at, piece))
        {
            return false;
        }
        // A magnetic piece that is joined keeps its place after the piece before it: only In
        // moves, and relaying with the leads saved beforehand pulls its joined followers left by
        // the trimmed amount.
        if (Magnetic(piece) && JoinedOn(index))
        {
            var leads = Leads();
            piece.In = source;
            Relay(leads);
            Changed();
            return true;
        }
        // Otherwise the piece starts at the point, so its later part stays where it was on the
        // timeline.
        piece.In = source;
        piece.At = at;
        Changed();
        return true;
    }

    public bool EndPieceAt(double at)
    {
        var index = PieceAt(at);
        if (!_trimming || index < 0)
        {
            return false;
        }
        var piece = _pieces[index];
        var source = SourceOf(index, at);
        // At least one frame of source must remain after In, and a non-magnetic piece's shortened
        // span must pass Fits.
        if (source - piece.In < FrameSeconds * piece.Speed || !Magnetic(piece) && !Fits(piece.At, at - piece.At, piece))
        {
            return false;
        }
        // For a magnetic piece, relaying with the old leads slides joined followers to the new
        // end, while a follower after a gap stays put unless it is now overrun.
        if (Magnetic(piece))
        {
            var leads = Leads();
            piece.Out = source;
            Relay(leads);
            Changed();
            return true;
        }
        piece.Out = source;
        Changed();
        return true;
    }

    /// <summary>
    /// Resets the timeline to the bottom line alone, clears the input, webcam and caption rows,
    /// then rebuilds the pieces from Segments laid end to end. Example: segments 5–8 and 12–15
    /// become pieces starting at 0 and 3.
    /// </summary>
    public void ClearPieces()
    {
        DropTheDrag();
        var main = Bottom;
        _lines.Clear();
        _lines.Add(main);
        main.Added = false;
        ClearInputs();
        ClearWebcam();
        ClearCaptions();
        On(main, () =>
        {
            _pieces.Clear();
            var at = 0d;
            foreach (var (from, to) in this.Segments())
            {
                _pieces.Add(new Piece { At = at, In = from, Out = to });
                at += to - from;
            }
            Pick(null);
            FillTheStrip();
            Height = WantedHeight;
            Changed();
        });
    }

    /// <summary>
    /// Drops before the first piece whose midpoint lies after the point, at that piece's start; a
    /// point past every midpoint drops after the last piece at StorylineEnd.
    /// </summary>
    public (int, double) DropSlot(double at)
    {
        for (var index = 0; index < _pieces.Count; index++)
        {
            if (at < _pieces[index].At + _pieces[index].Length / 2)
            {
                return (index, _pieces[index].At);
            }
        }
        return (_pieces.Count, StorylineEnd);
    }

    public (int, double) DropPlaceAt(double x, double length)
        => DropPlace(SecondsFree(x), length);

    public (int, double) DropPlace(double at, double length)
    {
        // A magnetic line chooses a slot by midpoint, with the point held between 0 and Room. A
        // loose line snaps and then moves to the nearest free spot, and its index is the count of
        // pieces starting before that spot.
        if (!Loose)
        {
            _snappedTo = double.NaN;
            return DropSlot(Math.Clamp(at, 0, Room));
        }
        var from = FreeSpot(Math.Max(0, SnapAcross(at, null, length)), length);
        return (_pieces.Count(piece => piece.At < from - 0.0005), from);
    }

    /// <summary>
    /// Keeps the wanted start if the span is clear. Otherwise it takes the clear candidate nearest
    /// to it among piece ends, starts that end just at each piece, and 0, falling back to
    /// StorylineEnd. Example: wanted 4, length 2 and a piece at 3–5 give candidates 5 and 1, so 5
    /// is taken when clear.
    /// </summary>
    private double FreeSpot(double wanted, double length)
    {
        if (Clear(wanted, length))
        {
            return wanted;
        }
        var best = StorylineEnd;
        var away = Math.Abs(best - wanted);
        foreach (var spot in _pieces.SelectMany(piece => new[] { piece.End, piece.At - length }).Append(0d))
        {
            if (Clear(spot, length) && Math.Abs(spot - wanted) < away)
            {
                away = Math.Abs(spot - wanted);
                best = spot;
            }
        }
        return Math.Max(0, best);
    }

    public DropTarget? DropTargetAt(Point point, double length = 0)
    {
        var at = Math.Max(0, SnapAcross(SecondsFree(point.X), null, length));
        var below = Positioning ? at : 0;
        _snappedTo = double.NaN;
        // The band above 22 and the input, webcam and caption rows ask for a fresh line at index
        // _lines.Count. A point below the shown rows asks for a fresh line at index 0, starting at
        // 0 unless positioning freely. Otherwise the line under the pointer decides, and no line
        // gives null.
        if (point.Y < 22 || OnInputsRow(point.Y) || OnWebcamRow(point.Y) || OnCaptionsRow(point.Y))
        {
            return new DropTarget(_lines.Count, true, 0, at, true);
        }
        if (point.Y > 22 + RowsShown)
        {
            return new DropTarget(0, true, 0, below, Positioning);
        }
        var line = LineAtY(point.Y);
        if (line == null)
        {
            return null;
        }
        return this.On(line, () =>
        {
            var (index, from) = DropPlaceAt(point.X, length);
            _snappedTo = double.NaN;
            return new DropTarget(_lines.IndexOf(line), false, index, from, Loose);
        });
    }

    /// <summary>
    /// Without fresh, the track is clamped to an existing line and a negative track means Bottom. A
    /// fresh line copies Bottom's mutes and goes in at the clamped track, but index 0 moves to
    /// BaseIndex whenever any clip is not Sound, so index 0 is kept for drops made only of sound.
    /// </summary>
    private Line LineFor(int track, bool fresh, IReadOnlyList<Clip> adding)
    {
        if (!fresh)
        {
            return track >= 0 ? _lines[Math.Min(track, _lines.Count - 1)] : Bottom;
        }
        var line = new Line { Muted = Bottom.Muted.ToArray() };
        var at = Math.Clamp(track, 0, _lines.Count);
        if (at == 0 && adding.Any(clip => !clip.Sound))
        {
            at = BaseIndex;
        }
        _lines.Insert(at, line);
        Height = WantedHeight;
        return line;
    }

    /// <summary>
    /// Lays the new clips end to end from the free spot nearest at that fits their total length,
    /// without moving existing pieces. Tidy runs after the line step has finished.
    /// </summary>
    public void PlacePieces(double at, IReadOnlyList<Clip> adding, int track = -1, bool fresh = false)
    {
        if (!_trimming || adding.Count == 0)
        {
            return;
        }
        On(LineFor(track, fresh, adding), () =>
        {
            var made = adding.Select(PieceOf).ToList();
            var from = FreeSpot(Math.Max(0, at), made.Sum(piece => piece.Length));
            foreach (var piece in made)
            {
                piece.At = from;
                from += piece.Length;
            }
            _pieces.AddRange(made);
            PickMade(made);
            Changed();
        });
        Tidy();
    }

    /// <summary>
    /// Redraws only when the held drop actually changes.
    /// </summary>
    public (int, bool, double, double)? HeldDrop
    {
        set
        {
            if (_heldDrop != value)
            {
                _heldDrop = value;
                InvalidateVisual();
            }
        }
    }

    public (int, double, double)? LayerDrop
    {
        set
        {
            if (value is { } drop)
            {
                // Line index is BaseIndex + 1 + track, the reverse of the track used in Layers; a
                // track past the last line marks the drop as fresh.
                var line = BaseIndex + 1 + drop.Item1;
                HeldDrop = (line, line >= _lines.Count, drop.Item2, drop.Item3);
            }
            else
            {
                HeldDrop = null;
            }
        }
    }

    public bool DropOpensRoom
    {
        get => !_positioning;
    }

    private (int, double) DropRoom()
    {
        // Gives the slot and the room to open, taken from the held drop's fourth item, only when
        // the drop targets this line as an existing line with a positive length; (int.MaxValue, 0)
        // means no room.
        if (DropOpensRoom && _heldDrop is { } held && !held.Item2 && held.Item4 > 0
            && _lines.IndexOf(_line) == held.Item1)
        {
            return (DropSlot(held.Item3).Item1, held.Item4);
        }
        return (int.MaxValue, 0);
    }

    public void InsertPieces(int before, IReadOnlyList<Clip> adding, int track = -1, bool fresh = false)
    {
        if (!_trimming || adding.Count == 0)
        {
            return;
        }
        On(LineFor(track, fresh, adding), () =>
        {
            // The index is clamped to the pieces on the line. Into's over slot pushes the piece at
            // that index, and those joined after it, to the right.
            before = Math.Clamp(before, 0, _pieces.Count);
            var made = adding.Select(PieceOf).ToList();
            Into((before, true, 0d), made);
            PickMade(made);
            Changed();
        });
        Tidy();
    }

    /// <summary>
    /// The first made piece becomes picked and the others are added to _alsoPieces.
    /// </summary>
    private void PickMade(IReadOnlyList<Piece> made)
    {
        Pick(made.Count > 0 ? made[0] : null);
        _alsoPieces.UnionWith(made.Skip(1));
    }

    /// <summary>Every laid clip as a layer, its track counted from the line above the
    /// base line.</summary>
    public IReadOnlyList<Timeline.LayerClip> Layers
    {
        get
        {
            var main = BaseIndex;
            // The track is the line's index minus BaseIndex minus 1, so the line just above the
            // base line is track 0.
            return LaidPieces().Select(one => this.On(one.Line, () => LayerOf(_pieces.IndexOf(one.Piece), _lines.IndexOf(one.Line) - main - 1)))
                .ToList();
        }
    }

    /// <summary>The pieces of the bottom line that are not plain, then every piece of the
    /// other lines, line by line.</summary>
    private IEnumerable<(Timeline.Line Line, Timeline.Piece Piece)> LaidPieces()
    {
        var main = Bottom;
        foreach (var piece in main.Pieces.Where(piece => !Plain(piece)).ToList())
        {
            yield return (main, piece);
        }

        foreach (var line in _lines.Where(line => line != main).ToList())
        {
            foreach (var piece in line.Pieces.ToList())
            {
                yield return (line, piece);
            }
        }
    }

    /// <summary>
    /// The reported fade-in is the larger of the piece's own fade-in and its overlap with the piece
    /// before, so a dissolve shows as a fade-in. The source offset is passed only for pieces
    /// without a Picture.
    /// </summary>
    private LayerClip LayerOf(int index, int track)
    {
        var piece = _pieces[index];
        var place = PlaceOf(piece);
        return new LayerClip(track, piece.At, piece.Length, piece.Picture,
            place.X, place.Y, place.Width, place.Height, piece.Opacity,
            Math.Max(FadeInOf(index), Overlap(index)), FadeOutOf(index),
            piece.Picture == null ? piece.In : 0, piece.Speed,
            HeardLevels(_line, piece), piece.Hidden?.ToArray(), piece.Sound,
            SharesOf(piece.Window), piece.Turns, BackdropOf(piece),
            piece.Words, piece.Text, piece.Ink);
    }

    /// <summary>
    /// With no lane muted, the piece's own levels are used. Otherwise there is one level per lane,
    /// covering the widest of the known lanes, the line's mute list and the piece's levels, each
    /// level from HeardLevel.
    /// </summary>
    private double[] HeardLevels(Timeline.Line line, Timeline.Piece piece)
    {
        if (!line.Muted.Any(muted => muted))
        {
            return piece.HeardLevels(_lanes.Count);
        }
        var lanes = Math.Max(_lanes.Count,
            Math.Max(line.Muted.Length, piece.Levels?.Length ?? 0));
        return Enumerable.Range(0, lanes)
            .Select(lane => HeardLevel(line, piece, lane)).ToArray();
    }

    /// <summary>
    /// An explicit Place wins; otherwise FillPlace supplies the rectangle.
    /// </summary>
    private Rect PlaceOf(Timeline.Piece piece) => piece.Place ?? FillPlace(piece);
}
