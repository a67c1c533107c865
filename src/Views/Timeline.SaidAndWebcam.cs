/*
 * Edits two timeline layers: caption lines ("said" lines) and webcam parts. Caption edits work on
 * an owned copy in _saidOwn, a list of (id, line) pairs, plus _saidTaken, a set of keys of lines
 * that edits have replaced. Each edit gets ids from TakeSaid, changes or replaces entries, keeps
 * the list sorted by start and ends with SaidChanged. Webcam editing delegates to _webcamParts,
 * always bounded by ContentEnd, and keeps a webcam placement rectangle for each frame aspect. The
 * State/Restore pairs copy these values out and back in, and SameSaid compares two caption copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Controls;
using Avalonia.Media;
using Garmeza.Gui.Media;

namespace Garmeza.Gui.Views;

public sealed partial class Timeline : Control
{
    /// <summary>
    /// Returns the chip whose span holds the time, allowing half a millisecond either side. When
    /// captions are picked, the picked chip wins if it is under the time; otherwise the first match
    /// in _saidChips order wins. Chips are laid out first so their spans are current.
    /// </summary>
    private SaidChip? SaidChipAt(double at)
    {
        LaySaidChipsNow();
        SaidChip? first = null;
        foreach (SaidChip chip in _saidChips)
        {
            if (at < chip.From - 0.0005 || at > chip.To + 0.0005) continue;
            if (CaptionsPicked && _saidPicked == chip.Id) return chip;
            first ??= chip;
        }
        return first;
    }

    private bool SplitSaid(double at)
    {
        if (SaidChipAt(at) is not SaidChip chip || SaidById(chip.Id) is not SaidShown shown) return false;
        SaidLine line = shown.Line;
        // Maps the timeline position into the line's own time. For example, Heard 5, From 10, at
        // 12 and Speed 1.5 give 5 + 2 × 1.5 = 8.
        double cut = chip.Heard + (at - chip.From) * chip.Speed;
        SaidLine head = SaidPart(line, line.From, cut);
        SaidLine tail = SaidPart(line, cut, line.To);
        // A split that would leave either half shorter than 0.1 or without text is refused before
        // any state is touched.
        if (cut - line.From < 0.1 || line.To - cut < 0.1 || head.Text.Length == 0 || tail.Text.Length == 0)
            return false;
        // The old entry is swapped for two fresh ids, and the tail becomes the picked caption.
        long id = TakeSaid(chip.Id);
        var own = _saidOwn!;
        own.RemoveAll(one => one.Item1 == id);
        own.Add((_saidNextId++, head));
        long tailId = _saidNextId++;
        own.Add((tailId, tail));
        own.Sort((a, b) => a.Item2.From.CompareTo(b.Item2.From));
        _saidPicked = tailId;
        SaidChanged();
        return true;
    }

    private bool DeleteSaid()
    {
        // Uses the picked caption when captions are picked and one is set; otherwise it uses the
        // chip under the playhead.
        long? chosen = (CaptionsPicked ? _saidPicked : null) ?? SaidChipAt(_position)?.Id;
        if (chosen is not long picked || SaidById(picked) is null) return false;
        long id = TakeSaid(picked);
        _saidOwn!.RemoveAll(one => one.Item1 == id);
        _saidPicked = null;
        SaidChanged();
        return true;
    }

    public bool PutSaidRight(long id, string text)
    {
        if (SaidById(id) is not SaidShown shown || text.Length == 0) return false;
        SaidLine line = shown.Line;
        long taken = TakeSaid(id);
        // Only the text changes, and the words are spread again over the line's unchanged span.
        line = line with { Text = text, Words = CaptionsStore.Spread(text, line.From, line.To) };
        SetSaid(taken, line);
        return true;
    }

    public void ReplaceSaid(double from, double to, IReadOnlyList<SaidLine> lines)
    {
        TakeSaid(0);
        var own = _saidOwn!;
        // Overlap is strict, so a line that only touches from or to is kept.
        own.RemoveAll(one => one.Item2.To > from && one.Item2.From < to);
        // An incoming line is skipped if it overlaps anything already owned, so earlier entries in
        // the list win. Given 1–3 and then 2–4, only 1–3 is added.
        foreach (SaidLine line in lines.Where(line => line.To > from && line.From < to))
            if (!own.Any(one => one.Item2.To > line.From && one.Item2.From < line.To))
                own.Add((_saidNextId++, line));
        own.Sort((a, b) => a.Item2.From.CompareTo(b.Item2.From));
        // Marks the source lines in the window as taken so they stop showing beside their
        // replacements.
        foreach (SaidLine line in (_saidLines ?? Array.Empty<SaidLine>()).Where(line => line.To > from && line.From < to))
            _saidTaken.Add(line.Key);
        // Drops the pick if its id was removed above.
        if (_saidPicked is long picked && own.All(one => one.Item1 != picked))
            _saidPicked = null;
        SaidChanged();
    }

    public (double, double) SaidAcross(double from, double to)
    {
        foreach (SaidLine line in ShownSaid().Select(one => one.Line).Where(line => line.To > from && line.From < to))
        {
            double start = Math.Min(from, line.From);
            double end = Math.Max(to, line.To);
            to = end;
            from = start;
        }
        return (from, to);
    }

    /// <summary>
    /// Discards all caption edits and returns false when there were none.
    /// </summary>
    public bool ResetSaid()
    {
        if (_saidOwn is null) return false;
        _saidOwn = null;
        _saidTaken.Clear();
        _saidPicked = null;
        SaidChanged();
        return true;
    }

    /// <summary>
    /// Records what a caption drag needs: id, starting line, speed, press position and the limits
    /// the line may reach.
    /// </summary>
    private void HoldSaid(SaidChip chip, double pressAt)
    {
        if (SaidById(chip.Id) is not SaidShown shown)
        {
            _saidHeld = null;
            return;
        }
        IReadOnlyList<SaidShown> all = ShownSaid();
        int index = all.ToList().FindIndex(one => one.Id == chip.Id);
        SaidLine line = shown.Line;
        // The previous neighbour's end, or 0 for the first line, caps the lower limit at
        // line.From, and line.Earliest can raise it. With a neighbour ending at 3, From 4 and
        // Earliest 3.5, the result is 3.5; with Earliest 2 it is 3.
        double earliest = Math.Max(Math.Min(index > 0 ? all[index - 1].Line.To : 0d, line.From),
            Math.Min(line.Earliest, line.From));
        // The index >= 0 test stops a missing chip (index -1) from reading all[0] as its next
        // neighbour.
        double latest = Math.Min(Math.Max(index >= 0 && index + 1 < all.Count ? all[index + 1].Line.From : double.PositiveInfinity, line.To),
            Math.Max(line.Latest, line.To));
        _saidHeld = (chip.Id, line, chip.Speed, pressAt, earliest, latest);
    }

    private void DragSaid(double at)
    {
        if (_saidHeld is not { } held) return;
        // Converts pointer travel into line time using the chip speed.
        double by = (at - held.Item4) * held.Item3;
        SaidLine was = held.Item2;
        SaidLine moved = was;
        switch (_dragging)
        {
            case Dragging.CaptionsStart:
                // The Min and Max calls keep the clamp's lower bound no greater than its upper
                // one, since Math.Clamp throws otherwise, even when the line is already under 0.1
                // long.
                moved = moved with { From = Math.Clamp(was.From + by, Math.Min(held.Item5, was.From), Math.Max(was.To - 0.1, was.From)) };
                break;
            case Dragging.CaptionsEnd:
                moved = moved with { To = Math.Clamp(was.To + by, Math.Min(was.From + 0.1, was.To), Math.Max(held.Item6, was.To)) };
                break;
            default:
                // Shifts the whole line so that From stays at or above earliest and To at or below
                // latest. The Max keeps the range valid when the line is wider than the gap.
                moved = was.MovedBy(Math.Clamp(by, held.Item5 - was.From, Math.Max(held.Item6 - was.To, held.Item5 - was.From)));
                break;
        }
        // A move under half a millisecond does not take a line whose id is still negative, so a
        // plain click leaves it as it was.
        if (held.Item1 < 0 && Math.Abs(moved.From - was.From) < 0.0005 && Math.Abs(moved.To - was.To) < 0.0005)
            return;
        // The id returned by TakeSaid is written back into _saidHeld, so later drag steps use it
        // directly.
        long id = held.Item1 < 0 ? TakeSaid(held.Item1) : held.Item1;
        held.Item1 = id;
        _saidHeld = held;
        SetSaid(id, moved);
    }

    /// <summary>
    /// Null means there is no owned copy; otherwise both collections are copied into new arrays.
    /// </summary>
    private ((long, SaidLine)[], long[])? SaidState()
    {
        if (_saidOwn is not null)
            return (_saidOwn.ToArray(), _saidTaken.ToArray());
        return null;
    }

    private void RestoreSaid(((long, SaidLine)[], long[])? state)
    {
        _saidOwn = state?.Item1.ToList();
        // Never lowers _saidNextId, and keeps it above every restored id. A value of 5 with
        // restored ids 2 and 9 becomes 10.
        _saidNextId = Math.Max(_saidNextId, (_saidOwn?.Select(one => one.Item1).DefaultIfEmpty(0L).Max() ?? 0L) + 1);
        _saidTaken.Clear();
        _saidTaken.UnionWith(state?.Item2 ?? Array.Empty<long>());
        // Only positive picked ids are checked against the restored list.
        if (_saidPicked is long picked && picked > 0 && (_saidOwn is null || _saidOwn.All(one => one.Item1 != picked)))
            _saidPicked = null;
        SaidChanged();
    }

    /// <summary>Two times a half-millisecond apart or less count as one.</summary>
    private static bool SameTime(double one, double two) => Math.Abs(one - two) < 0.0005;

    /// <summary>
    /// Both null counts as equal, and one null as different. Owned entries must match in order:
    /// same id, times within half a millisecond and ordinal text (words are not compared). Taken
    /// keys are compared ignoring order.
    /// </summary>
    internal static bool SameSaid(((long, SaidLine)[], long[])? one, ((long, SaidLine)[], long[])? two)
    {
        if (one is not { } a || two is not { } b) return one is null && two is null;
        return a.Item1.Length == b.Item1.Length && a.Item2.Length == b.Item2.Length
            && a.Item1.Zip(b.Item1).All(pair => pair.First.Item1 == pair.Second.Item1
                && SameTime(pair.First.Item2.From, pair.Second.Item2.From)
                && SameTime(pair.First.Item2.To, pair.Second.Item2.To)
                && string.Equals(pair.First.Item2.Text, pair.Second.Item2.Text, StringComparison.Ordinal))
            && a.Item2.OrderBy(key => key).SequenceEqual(b.Item2.OrderBy(key => key));
    }

    public long? SaidIdAt(double at) => SaidChipAt(at)?.Id;

    /// <summary>
    /// While idle, slimness is computed from the row's contents. During a drag it comes from the
    /// set captured at press, so rows keep their height until the drag ends.
    /// </summary>
    private bool Slim(Line line)
    {
        if (line.Folded) return false;
        if (_dragging == Dragging.None)
            return !ReferenceEquals(line, Bottom) && HoldsOnlyWords(line);
        return _slimAtPress.Contains(line);
    }

    private static bool HoldsOnlyWords(Line line)
    {
        // An empty row is never slim.
        if (line.Pieces.Count == 0) return false;
        foreach (Piece piece in line.Pieces)
            if (piece.Words is null && piece.Ink is null) return false;
        return true;
    }

    private void HoldTheSlimRows()
    {
        _slimAtPress.Clear();
        _slimAtPress.UnionWith(_lines.Where(line => !ReferenceEquals(line, Bottom) && HoldsOnlyWords(line)));
    }

    private void SlimAfterAnEdit()
    {
        // Height is only refitted when idle, once laid out, and when it is off by more than half a
        // unit.
        if (_dragging != Dragging.None) return;
        if (Bounds.Height > 0 && Math.Abs(Height - WantedHeight) > 0.5)
        {
            Height = WantedHeight;
            ScrollRows(0);
            InvalidateVisual();
        }
    }

    public Rect? WebcamPlaceHere
    {
        // Each frame aspect has its own rectangle under PlaceKey; setting null removes the current
        // aspect's entry.
        get => _webcamShaped.TryGetValue(PlaceKey(_frameAspect), out Rect place) ? place : null;
        set
        {
            if (value is Rect place) _webcamShaped[PlaceKey(_frameAspect)] = place;
            else _webcamShaped.Remove(PlaceKey(_frameAspect));
            InvalidateVisual();
        }
    }

    public bool HasWebcamPlaces => _webcamShaped.Count > 0;

    public void ForgetWebcamPlaces()
    {
        if (_webcamShaped.Count == 0) return;
        _webcamShaped.Clear();
        InvalidateVisual();
    }

    private IReadOnlyDictionary<double, Rect>? WebcamShapedState() =>
        _webcamShaped.Count != 0 ? new Dictionary<double, Rect>(_webcamShaped) : null;

    private void RestoreWebcamShaped(IReadOnlyDictionary<double, Rect>? state)
    {
        _webcamShaped.Clear();
        foreach ((double key, Rect place) in state ?? new Dictionary<double, Rect>())
            _webcamShaped[key] = place;
    }

    public WebcamStyle? WebcamOwn
    {
        get => _webcamOwn;
        set
        {
            if (_webcamOwn == value) return;
            _webcamOwn = value;
            InvalidateVisual();
        }
    }

    public bool WebcamPicked => _webcamPicked && _trimming;

    /// <summary>
    /// A negative IndexAt result, meaning no part at the playhead, falls back to part 0.
    /// </summary>
    public void PickTheWebcam() => PickWebcam(Math.Max(_webcamParts.IndexAt(_position, ContentEnd), 0));

    /// <summary>
    /// Does nothing unless trimming with the webcam present. Clears every other kind of pick so
    /// only the webcam layer is picked, clamps the part index and raises LayerPicked.
    /// </summary>
    private void PickWebcam(int part)
    {
        if (!_trimming || _webcamParts.Deleted) return;
        _picked = null;
        _gapPicked = null;
        ForgetTheOthers();
        _inputsPicked = false;
        _captionsPicked = false;
        _webcamPicked = true;
        _webcamPart = Math.Clamp(part, 0, Math.Max(_webcamParts.Count - 1, 0));
        InvalidateVisual();
        Raise(() => LayerPicked?.Invoke());
    }

    public IReadOnlyList<(double, double)> WebcamParts => _webcamParts.On(ContentEnd);

    public bool WebcamDeleted => _hasWebcam && _trimming && _webcamParts.Deleted;

    public bool SplitWebcam(double at)
    {
        // Split returns the new part's index or a negative number, and it is not attempted without
        // a webcam row.
        int part = HasWebcamRow ? _webcamParts.Split(at, ContentEnd, FrameSeconds) : -1;
        if (part < 0) return false;
        PickWebcam(part);
        Raise(() => RangeChanged?.Invoke());
        return true;
    }

    public bool DeleteWebcamPart()
    {
        // Prefers the picked part while its index is still valid; otherwise it uses the part under
        // the playhead.
        int part = _webcamPicked && _webcamPart < _webcamParts.Count
            ? _webcamPart
            : _webcamParts.IndexAt(_position, ContentEnd);
        if (!HasWebcamRow || !_webcamParts.Delete(part)) return false;
        _webcamPicked = false;
        RowsChanged();
        return true;
    }

    public bool BringBackWebcam()
    {
        if (!WebcamDeleted) return false;
        _webcamParts.Reset();
        RowsChanged();
        return true;
    }

    public bool HasWebcam
    {
        set
        {
            if (_hasWebcam == value) return;
            _hasWebcam = value;
            if (!value) _webcamPicked = false;
            // The webcam row appears or disappears, so the height is recomputed and scrolling is
            // reapplied.
            Height = WantedHeight;
            ScrollRows(0);
            InvalidateVisual();
        }
    }

    public bool HasWebcamRow => _hasWebcam && _trimming && !_webcamParts.Deleted;

    public bool? WebcamShownHere
    {
        // Changes only the value for the current orientation.
        set => WebcamShown = _webcamShownHere.With(IsPortrait, value);
    }

    public ShownOn WebcamShown
    {
        get => _webcamShownHere;
        set
        {
            if (_webcamShownHere == value) return;
            _webcamShownHere = value;
            ShowTheWebcamEye();
        }
    }

    public ShownOn WebcamShownAtFirst
    {
        get => _webcamAtFirst;
        set
        {
            _webcamAtFirst = value;
            ShowTheWebcamEye();
        }
    }

    public bool WebcamShownOn(bool portrait) =>
        _webcamShownHere.On(portrait) ?? _webcamAtFirst.On(portrait) ?? true;

    public bool WebcamShownNow => WebcamShownOn(IsPortrait);

    private void ShowTheWebcamEye()
    {
        // Redraws only when the row's hidden flag actually changes.
        bool hidden = !EyeOpen(WebcamShownOn);
        if (_webcamLine.Hidden == hidden) return;
        _webcamLine.Hidden = hidden;
        InvalidateVisual();
    }

    public event Action? WebcamEyePressed;

    public (double, double) WebcamSpan => _webcamParts.Extent(ContentEnd);

    public bool WebcamAt(double at) => _webcamParts.IndexAt(at, ContentEnd) >= 0;

    private Rect WebcamRect => RowRect(_webcamLine);

    /// <summary>
    /// A folded row is 22 tall and an open one 24; the space below adds a 2-unit gap.
    /// </summary>
    private double WebcamHeight => HasWebcamRow ? (_webcamLine.Folded ? 22 : 24) : 0;

    private double WebcamSpace => HasWebcamRow ? WebcamHeight + 2 : 0;

    private bool OnWebcamRow(double y) =>
        HasWebcamRow && y >= Math.Max(WebcamRect.Y, 22) && y < WebcamRect.Bottom && y <= 22 + RowsShown;

    private static string WebcamName => Garmeza.Gui.Settings.Language.Of("Webcam");

    private (Dragging, int)? WebcamUnder(Point point)
    {
        // Hit-tests with a 7-unit reach. The sign of Item2 picks the start edge (negative), the
        // end edge (positive) or the body (zero).
        if (!OnWebcamRow(point.Y) || _webcamParts.Under(point.X, ContentEnd, X, 7) is not { } under)
            return null;
        Dragging what = under.Item2 < 0 ? Dragging.WebcamStart
            : under.Item2 > 0 ? Dragging.WebcamEnd
            : Dragging.WebcamPick;
        return (what, under.Item1);
    }

    private void DragWebcam(double at)
    {
        // The time is snapped first; the flag tells Trim whether the start or the end edge moves.
        _webcamParts.Trim(_webcamHeld, _dragging == Dragging.WebcamStart, SnapAcross(at, null, 0d, null), ContentEnd, FrameSeconds);
        InvalidateVisual();
        Raise(() => RangeChanged?.Invoke());
    }

    private (double, double)[] WebcamState() => _webcamParts.State();

    private void RestoreWebcam((double, double)[] state)
    {
        _webcamParts.Restore(state);
        // A restore can leave fewer parts, so the picked index is clamped back into range.
        _webcamPart = Math.Clamp(_webcamPart, 0, Math.Max(_webcamParts.Count - 1, 0));
    }

    private void ClearWebcam()
    {
        _webcamParts.Reset();
        WebcamShown = default;
        _webcamShaped.Clear();
        _webcamOwn = null;
        _webcamPicked = false;
    }
}
