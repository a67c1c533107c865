/*
 * Previews a row step (trim start, trim end, split or delete) before it is taken, picks and
 * describes moment heads, and manages the input overlay lane. OfferStep stores the step in
 * _offered, and each redraw recomputes its effect in Offered from _pieces and _position, so the
 * preview follows the playhead. DrawOffered then paints removed spans as red hatching and a cut as
 * a split marker. The input overlay keeps its stretches in two sorted rows, and its parts in
 * _inputsParts, which can be split, trimmed, deleted and restored. Shown-on choices and per-aspect
 * placements are kept beside them, and most setters redraw only when a value actually changes.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed partial class Timeline
{
    public void OfferStep(RowStep step)
    {
        // Redraws only on a real change, so offering the same step again while hovering costs no
        // repaint.
        if (_offered != step)
        {
            _offered = step;
            InvalidateVisual();
        }
    }

    // What the offered step would do right now: the spans it would remove, the cut it would make
    // and the words it would say, for the highlight while it is offered.
    private (List<(Line Line, double From, double To)> Gone, (Line Line, double At)? Cut, string? Words)
        Offered(RowStep step)
    {
        var gone = new List<(Line, double, double)>();
        // Nothing is previewed outside trimming, for no step, or while the input, webcam or
        // captions layer is picked; the empty list and nulls draw nothing.
        if (!_trimming || step == RowStep.None || InputsPicked || WebcamPicked || CaptionsPicked)
        {
            return (gone, null, null);
        }
        var line = ActiveLine;
        return On<(List<(Line Line, double From, double To)> Gone, (Line Line, double At)? Cut, string? Words)>(line, () =>
        {
            int at = PieceAt(_position);
            switch (step)
            {
                // Offered only if at least half a frame would go and a full frame would stay after
                // the playhead. With a 0.04s frame and a piece from 2 to 5, a playhead at 2.01
                // would cut under 0.02s, and one at 4.97 would leave under 0.04s; both offer
                // nothing.
                case RowStep.TrimStart when at >= 0 && _position - _pieces[at].At >= FrameSeconds / 2
                                            && _pieces[at].End - _position >= FrameSeconds:
                    gone.Add((line, _pieces[at].At, _position));
                    return (gone, null, WithSeconds(Language.Of("Trim start removes {0}s"),
                        _position - _pieces[at].At));

                // Mirror of trim start: at least half a frame goes after the playhead and a full
                // frame stays before it.
                case RowStep.TrimEnd when at >= 0 && _pieces[at].End - _position >= FrameSeconds / 2
                                          && _position - _pieces[at].At >= FrameSeconds:
                    gone.Add((line, _position, _pieces[at].End));
                    return (gone, null, WithSeconds(Language.Of("Trim end removes {0}s"),
                        _pieces[at].End - _position));

                // The playhead must sit more than half a frame inside both ends, so neither half
                // is a sliver; a split yields a cut point but no spans or words.
                case RowStep.Split when at >= 0 && _position > _pieces[at].At + FrameSeconds / 2
                                        && _position < _pieces[at].End - FrameSeconds / 2:
                    return (gone, (line, _position), null);

                case RowStep.Delete:
                    var also = PickedAll;
                    // With several pieces picked, every picked piece is shown removed on its own
                    // line. A piece whose line LineOf can't find gets no highlight, but its length
                    // still counts in the total.
                    if (also.Count > 1)
                    {
                        foreach (var piece in also)
                        {
                            var other = LineOf(piece);
                            if (other is not null)
                            {
                                gone.Add((other, piece.At, piece.End));
                            }
                        }
                        return (gone, null, WithSeconds(Language.Of("Delete removes {0}s"),
                            also.Sum(piece => piece.Length)));
                    }
                    // A picked piece wins; a picked gap means there is no piece to delete (-1);
                    // otherwise the piece under the playhead is used.
                    int index = SelectedPiece >= 0 ? SelectedPiece
                              : SelectedGap >= 0 ? -1
                              : at;
                    // The last piece, as IsTheLast judges it, is never offered for deletion, so
                    // this case falls through to the empty result.
                    if (index >= 0 && !IsTheLast(_pieces[index]))
                    {
                        gone.Add((line, _pieces[index].At, _pieces[index].End));
                        return (gone, null, WithSeconds(Language.Of("Delete removes {0}s"),
                            _pieces[index].Length));
                    }
                    break;
            }
            return (gone, null, null);
        });
    }

    private void DrawOffered(DrawingContext context)
    {
        // Skipped during any drag, so the preview never covers the drag's own feedback.
        if (_offered == RowStep.None || _dragging != Dragging.None)
        {
            return;
        }
        var (gone, cut, words) = Offered(_offered);
        // Falls back to a fixed red when the palette's mark brush isn't a solid colour.
        var red = (Palette.RedMark as ISolidColorBrush)?.Color ?? Color.FromRgb(232, 64, 64);
        // The words are drawn once, centred over the first span that is actually visible.
        bool said = false;
        foreach (var one in gone)
        {
            var (line, from, to) = one;
            // Spans on lines that are no longer listed are skipped.
            if (!_lines.Contains(line))
            {
                continue;
            }
            On(line, () =>
            {
                var band = Track;
                double x0 = Math.Max(X(from), band.X);
                double x1 = Math.Min(X(to), band.Right);
                // Skips spans under a pixel wide, and rows lying wholly above the 22px top strip
                // or below the rows shown.
                if (x1 - x0 < 1 || band.Bottom < 22 || band.Y > 22 + RowsShown)
                {
                    return;
                }
                var span = new Rect(x0, band.Y, x1 - x0, band.Height);
                using (context.PushClip(span))
                {
                    context.DrawRectangle(new SolidColorBrush(red, 0.34), null, span);
                    double height = span.Height;
                    var stripe = new Pen(new SolidColorBrush(red, 0.85), 1.5);
                    // Stripes start at a multiple of 10 at or left of span.X minus the height, so
                    // slanted lines entering from the left still cross the span. For span.X 37 and
                    // height 24, they start at 10, which ends at 34 outside the clip; the next, at
                    // 20, is the first visible one.
                    for (double at = Math.Floor((span.X - height) / 10) * 10; at < span.Right; at += 10)
                    {
                        context.DrawLine(stripe, new Point(at, span.Bottom), new Point(at + height, span.Y));
                    }
                }
                if (!said && words is not null)
                {
                    said = true;
                    DrawFloating(context, (x0 + x1) / 2, words, false);
                }
            });
        }
        // The cut shows as an 8px gap in the background shade, edged by two accent lines, with
        // triangles at top and bottom.
        if (cut is { } split && _lines.Contains(split.Line) && InView(split.At))
        {
            On(split.Line, () =>
            {
                var band = Track.Deflate(new Thickness(0, 1));
                double x = Math.Round(X(split.At));
                context.DrawRectangle(
                    new SolidColorBrush(Dark ? Color.FromRgb(12, 12, 12) : Color.FromRgb(213, 213, 213)),
                    null, new Rect(x - 4, band.Y, 8, band.Height));
                context.DrawLine(new Pen(Palette.Accent), new Point(x - 3.5, band.Y),
                    new Point(x - 3.5, band.Bottom));
                context.DrawLine(new Pen(Palette.Accent), new Point(x + 3.5, band.Y),
                    new Point(x + 3.5, band.Bottom));
                // At the top, flip 1 points the triangle down; at the bottom, -1 points it up.
                foreach (var (y, flip) in new[] { (band.Y, 1), (band.Bottom, -1) })
                {
                    var mark = new StreamGeometry();
                    using (var draw = mark.Open())
                    {
                        draw.BeginFigure(new Point(x - 7, y), true);
                        draw.LineTo(new Point(x + 7, y));
                        draw.LineTo(new Point(x, y + 8 * flip));
                        draw.EndFigure(true);
                    }
                    context.DrawGeometry(Palette.Accent, null, mark);
                }
                DrawFloating(context, x, Language.Of("Split here"), true);
            });
        }
    }

    /// <summary>
    /// Returns the head whose index MomentHead.Shown chooses from the group's moments.
    /// </summary>
    private static Head Shown(Head[] heads) =>
        heads[MomentHead.Shown(heads.Select(head => head.Moment).ToList())];

    private List<Head[]> HeadGroups()
    {
        var heads = HeadsPlaced();
        // Groups the placed heads by x with a width of 20, then maps each index in a group back to
        // its Head.
        return MomentHead.Groups(heads.Select(head => (head.X, head.Moment.Count)).ToList(), 20)
            .Select(group => group.Select(place => heads[place]).ToArray()).ToList();
    }

    private Head[]? HeadsNear(double x, double y, bool headOnly = false)
    {
        var line = LineAtY(y);
        return line is null ? null : On(line, () =>
        {
            // Hits count only inside the picture band of an unfolded line; with headOnly, also
            // only within the 20px head strip starting 2px below the track top.
            if (y < Track.Y || y > Track.Y + PictureBand || _line.Folded || (headOnly && y > Track.Y + 2 + 20))
            {
                return null;
            }
            Head[]? picked = null;
            double best = double.MaxValue;
            foreach (var heads in HeadGroups())
            {
                double midline = heads[0].X;
                double distance = Math.Abs(x - midline);
                // The base reach is 7px; for head-only hits it is at least half the shown head's
                // width plus 1.
                double reach = headOnly ? Math.Max(7.0, HeadWide(Shown(heads).Moment) / 2 + 1) : 7;
                // To the right of a multi-head group's midline, the reach stretches over the count
                // badge beside the head.
                double range = heads.Length > 1 && x > midline
                    ? Math.Max(reach, HeadWide(Shown(heads).Moment) / 2 + MomentHead.BadgeOut(heads.Length, 20)) : reach;
                // Using <= lets a later group win a tie in distance.
                if (distance <= range && distance <= best)
                {
                    best = distance;
                    picked = heads;
                }
            }
            return picked;
        });
    }

    // Where picking a head puts the playhead: a marker's own time, anything else a little before
    // it, so its lead-in plays.
    private double LandOn(Head head) =>
        head.Moment.Mark == MomentMark.Marker ? head.At : Math.Max(0, head.At - EventLead);

    private void OpenMomentMenu(Head[] heads)
    {
        var first = heads[0];
        double wide = HeadWide(Shown(heads).Moment);
        // The anchor rectangle matches the drawn head plus its badge, so the menu opens against
        // what was clicked.
        var head = new Rect(Math.Round(first.X) - wide / 2, Track.Y + 2,
            wide + MomentHead.BadgeOut(heads.Length, 20), 20);
        var menu = MomentMenu.Open(this, head, true,
            heads.Select(head => (head.Moment, Clock(head.At))).ToList(),
            place =>
            {
                // A chosen entry moves the playhead to where LandOn places that head and announces
                // the seek.
                double at = LandOn(heads[place]);
                Position = at;
                SaySeek(at, false);
            });
        // Once the menu closes, the head it was opened from is drawn as before.
        menu.Closed += (_, _) =>
        {
            // The reference check stops a stale menu closing late from clearing a newer one.
            if (ReferenceEquals(_momentMenu, menu))
            {
                _momentMenu = null;
                InvalidateVisual();
            }
        };
        _momentMenu = menu;
        InvalidateVisual();
    }

    // What the balloon last said — readable without the balloon on screen.
    private string MomentWordsForTest { get; set; }

    private void DrawMomentWords(DrawingContext context, Head[] heads)
    {
        var first = heads[0];
        if (heads.Length == 1)
        {
            string said = first.Moment.Says + "   " + Clock(first.At);
            MomentWordsForTest = said;
            DrawFloating(context, first.X, said, false);
            return;
        }
        // Up to 8 heads are listed in full; beyond that, 7 rows plus a count row. For 10 heads
        // that is 7 rows and "+3".
        var rows = heads.Take(heads.Length > 8 ? 7 : heads.Length)
            .Select(head => (head.Moment.Says, Clock(head.At))).ToList();
        if (rows.Count < heads.Length)
        {
            rows.Add(("+" + (heads.Length - rows.Count).ToString(System.Globalization.CultureInfo.CurrentCulture), ""));
        }
        MomentWordsForTest = string.Join("\n", rows.Select(row => row.Item2.Length > 0 ? row.Item1 + "   " + row.Item2 : row.Item1));
        var face = new Typeface(Avalonia.Controls.Documents.TextElement.GetFontFamily(this));
        double size = Avalonia.Controls.Documents.TextElement.GetFontSize(this);
        var says = rows.Select(row => new FormattedText(row.Item1, System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, face, size, Palette.PanelText)).ToList();
        var whens = rows.Select(row => row.Item2.Length == 0 ? null
            : new FormattedText(row.Item2, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, face, size,
                Palette.PanelText)).ToList();
        // Width is the widest name, a 12px gap, then the widest time plus 10px of padding.
        double width = says.Max(name => name.Width) + 12 + (whens.Max(time => time?.Width ?? 0) + 10);
        double line = Math.Ceiling(14.96);
        // Height is 18px for the first row plus 15px for each further row (ceil of 14.96); 3 rows
        // give 48.
        double wanted = 8 + 10 + (rows.Count - 1) * line;
        double left = Math.Round(first.X), half = HeadWide(Shown(heads).Moment) / 2;
        double right = left + half + MomentHead.BadgeOut(heads.Length, 20) + 6;
        // Prefers the right of the head and its badge; if that overflows the control, it goes to
        // the left of the head, clamped at 0.
        double beginsAt = right + width <= Bounds.Width ? right : Math.Max(left - half - 6 - width, 0);
        // Aligned with the head strip, but pulled up to fit the control's height and never above
        // 0.
        double top = Math.Max(Math.Min(Track.Y + 2, Bounds.Height - wanted), 0);
        var words = new Rect(beginsAt, top, width, wanted);
        context.DrawRectangle(TagGround, TagEdge, new RoundedRect(words, 3));
        for (int @as = 0; @as < rows.Count; @as++)
        {
            // Each row is centred in an 18px slot, then stepped down by the 15px pitch.
            double at = top + (8 + 10 - says[@as].Height) / 2 + @as * line;
            context.DrawText(says[@as], new Point(beginsAt + 5, at));
            if (whens[@as] is { } time)
            {
                context.DrawText(time, new Point(words.Right - 5 - time.Width, at));
            }
        }
    }

    // ────────────────────────── input overlay ──────────────────────────

    public void SetInputs(IReadOnlyList<InputStretch>? stretches)
    {
        _stretches = stretches;
        // Row 0 and row 1 each keep only stretches that end after they start, ordered by start
        // time.
        _rows = [
            (stretches ?? []).Where(one => one.Row == 0 && one.To > one.From).OrderBy(one => one.From).ToArray(),
            (stretches ?? []).Where(one => one.Row == 1 && one.To > one.From).OrderBy(one => one.From).ToArray()];
        _chipsFor = 0;
        // Without stretches the lane is gone, so its pick and tiles are dropped too.
        if (stretches is null)
        {
            _inputsPicked = false;
            DropTiles();
        }
        // The span's lane appears or goes with the stretches, so the height moves with them.
        Height = WantedHeight;
        ScrollRows(0);
        InvalidateVisual();
    }

    /// <summary>
    /// True only with stretches, while trimming, and while the span isn't deleted.
    /// </summary>
    public bool HasInputs => _stretches is not null && _trimming && !_inputsParts.Deleted;

    private void ShowTheEye()
    {
        // The lane's Hidden flag follows EyeOpen for the current shown-on choice, and it redraws
        // only when that flips.
        bool now = !EyeOpen(InputsShownOn);
        if (_inputsLine.Hidden != now)
        {
            _inputsLine.Hidden = now;
            InvalidateVisual();
        }
    }

    // Whether the span is dropped.
    public bool InputsDeleted => _stretches is not null && _trimming && _inputsParts.Deleted;

    /// <summary>
    /// Changes only the current orientation's choice, through With on the existing value.
    /// </summary>
    public bool? InputsShownHere { set => InputsShown = _shownHere.With(IsPortrait, value); }

    public ShownOn InputsShown
    {
        get => _shownHere;
        set
        {
            if (_shownHere != value)
            {
                _shownHere = value;
                ShowTheEye();
            }
        }
    }

    public ShownOn InputsShownAtFirst { get => _inputsAtFirst; set { _inputsAtFirst = value; ShowTheEye(); } }

    public bool InputsShownOn(bool portrait) =>
        _shownHere.On(portrait) is { } chosen ? chosen : _inputsAtFirst.On(portrait) ?? true;

    public bool InputsShownNow => InputsShownOn(IsPortrait);

    public string? InputsOwn
    {
        get => _inputsOwn;
        set
        {
            if (_inputsOwn != value)
            {
                _inputsOwn = value;
                InvalidateVisual();
            }
        }
    }

    public event Action? InputsEyePressed;

    public bool InputsPicked => _inputsPicked && HasInputs;

    public void PickTheInputs()
    {
        if (!HasInputs)
        {
            return;
        }
        // Picks the part under the playhead, or the first part when none is there.
        PickInputs(Math.Max(_inputsParts.IndexAt(_position, ContentEnd), 0));
    }

    public (double, double) InputsSpan => _inputsParts.Extent(ContentEnd);

    public bool InputsAt(double at) => _inputsParts.IndexAt(at, ContentEnd) >= 0;

    public bool SplitInputs(double at)
    {
        // -1 means no inputs or a refused split; on success the new part is picked and listeners
        // hear of the range change.
        int made = HasInputs ? _inputsParts.Split(at, ContentEnd, FrameSeconds) : -1;
        if (made < 0)
        {
            return false;
        }
        PickInputs(made);
        Raise(() => RangeChanged?.Invoke());
        return true;
    }

    // Removes the picked part, or else the one under the playhead.
    public bool DeleteInputsPart()
    {
        // The picked part is used only while its index is still in range; otherwise the part under
        // the playhead, which may be -1.
        int at = _inputsPicked && _inputsPart < _inputsParts.Count
            ? _inputsPart : _inputsParts.IndexAt(_position, ContentEnd);
        if (!HasInputs || !_inputsParts.Delete(at))
        {
            return false;
        }
        // The pick is cleared because its part may no longer exist.
        _inputsPicked = false;
        RowsChanged();
        return true;
    }

    public bool BringBackInputs()
    {
        if (!InputsDeleted)
        {
            return false;
        }
        // Reset restores the whole span, undoing every split, trim and deletion.
        _inputsParts.Reset();
        RowsChanged();
        return true;
    }

    private Rect InputsRect => RowRect(_inputsLine);

    // The height the lane wants, so the timeline can say how much the window needs.
    private double InputsHeight => !HasInputs ? 0 : _inputsLine.Folded ? 22 : 24;

    /// <summary>
    /// Adds a 2px gap below the lane when it is present.
    /// </summary>
    private double InputsSpace => !HasInputs ? 0 : InputsHeight + 2;

    private bool OnInputsRow(double y) =>
        HasInputs && y >= Math.Max(InputsRect.Y, 22) && y < InputsRect.Bottom
        && y <= 22 + RowsShown;

    private static string InputsName => Language.Of("Input overlay");

    private void PickInputs(int part = 0)
    {
        _picked = null;
        _gapPicked = null;
        ForgetTheOthers();
        _inputsPicked = true;
        // The part index is clamped to the existing parts, and to 0 when there are none.
        _inputsPart = Math.Clamp(part, 0, Math.Max(_inputsParts.Count - 1, 0));
        // Only one layer is picked at a time.
        _webcamPicked = false;
        _captionsPicked = false;
        InvalidateVisual();
        Raise(() => LayerPicked?.Invoke());
    }

    private (Dragging Drag, int Index)? InputsUnder(Point point)
    {
        // Under reports the part and where x falls on it: negative grabs the start edge, positive
        // the end edge, zero the body.
        if (!OnInputsRow(point.Y) || _inputsParts.Under(point.X, ContentEnd, X, 7) is not var (index, relative))
        {
            return null;
        }
        return (relative switch { < 0 => Dragging.InputsStart, > 0 => Dragging.InputsEnd, _ => Dragging.InputsPick },
            index);
    }

    private void DragInputs(double at)
    {
        // Moves the held part's start or end to the snapped time, bounded by the content end and
        // one frame.
        _inputsParts.Trim(_inputsHeld, _dragging == Dragging.InputsStart,
            SnapAcross(at, null, 0), ContentEnd, FrameSeconds);
        InvalidateVisual();
        Raise(() => RangeChanged?.Invoke());
    }

    private (double From, double To)[] InputsState() => _inputsParts.State();

    private void RestoreInputs((double From, double To)[] state)
    {
        _inputsParts.Restore(state);
        // Restored state may hold fewer parts, so the picked index is clamped again.
        _inputsPart = Math.Clamp(_inputsPart, 0, Math.Max(_inputsParts.Count - 1, 0));
    }

    private void ClearInputs()
    {
        _inputsParts.Reset();
        InputsOwn = null;
        // Clears the parts, own setting, shown choice and every per-aspect placement together.
        InputsShown = default;
        _inputsShaped.Clear();
    }

    public PressesPlace? InputsPlaceHere
    {
        // Placements are kept per frame aspect under PlaceKey; with no aspect (0 or less), get
        // returns null and set does nothing.
        get => _frameAspect > 0 && _inputsShaped.TryGetValue(PlaceKey(_frameAspect), out var place) ? place : null;
        set
        {
            if (_frameAspect <= 0)
            {
                return;
            }
            if (value is { } place)
            {
                _inputsShaped[PlaceKey(_frameAspect)] = place;
            }
            else
            {
                _inputsShaped.Remove(PlaceKey(_frameAspect));
            }
            InvalidateVisual();
        }
    }

    public bool HasInputsPlaces => _inputsShaped.Count > 0;

    public void ForgetInputsPlaces()
    {
        if (_inputsShaped.Count > 0)
        {
            _inputsShaped.Clear();
            InvalidateVisual();
        }
    }

    private IReadOnlyDictionary<double, PressesPlace>? InputsShapedState() =>
        _inputsShaped.Count == 0 ? null : new Dictionary<double, PressesPlace>(_inputsShaped);

    private void RestoreInputsShaped(IReadOnlyDictionary<double, PressesPlace>? state)
    {
        _inputsShaped.Clear();
        // A null state clears all placements.
        foreach (var (aspect, place) in state ?? new Dictionary<double, PressesPlace>())
        {
            _inputsShaped[aspect] = place;
        }
    }

    private static bool Pressing(Piece piece) => Plays(piece) && !piece.Sound;

    // Where two pieces overlap, each keeps half of the overlap.
    private (double From, double To) PressesSpanOf(int index, (double From, double To)[] drawn)
    {
        // Start moves forward by half the overlap with the previous piece, and end stops halfway
        // into the next piece's overlap. With drawn spans 0..10 and 9..20 and an overlap of 1 for
        // the second piece, the first ends at min(10, 9.5) = 9.5 and the second starts at 9.5.
        var (from, to) = drawn[index];
        double start = from + Overlap(index) / 2;
        double end = index + 1 < _pieces.Count && Overlap(index + 1) > 0
            ? Math.Min(to, drawn[index + 1].From + Overlap(index + 1) / 2)
            : to;
        return (start, end);
    }
}
