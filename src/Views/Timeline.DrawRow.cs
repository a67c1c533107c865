/*
 * Paints the timeline's rows, ruler and overlays. DrawRow layers one line's clips in passes: gaps,
 * trims and slots, then pieces, fades, moments, labels and handles, and last the listening hatch.
 * Clip spans come from Drawn(). The drag fields (_dragging, _dragLine, HeldIndex, _carryAt) decide
 * whether a moved clip sits in place or is drawn twice: once as an outlined slot and once lifted
 * at the carry point. DrawWords shows at most one floating label, chosen by a fixed order of
 * cases. Ruler labels are shaped once and kept in a dictionary that is emptied when the ink
 * changes or the cache grows past 300 entries.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Garmeza.Gui.Settings;
namespace Garmeza.Gui.Views;
public sealed partial class Timeline : Control
{
    void DrawBands(DrawingContext context)
    {
        // The base and hover band colours switch on Dark; the hover brush is painted over the base
        // one for each shown row.
        var ink = new SolidColorBrush(Dark ? Color.FromRgb(0x0c, 0x0c, 0x0c) : Color.FromRgb(0xd5, 0xd5, 0xd5));
        var inkHover = new SolidColorBrush(Dark ? Color.FromRgb(0x19, 0x19, 0x19) : Color.FromRgb(0xec, 0xec, 0xec));
        // Width is at least 1, so the rectangles stay drawable when Right is zero or negative.
        var width = Math.Max(Right, 1d);
        context.DrawRectangle(Groove, null, new Rect(0d, 20d, width, 1)); // the floor's upper seam
        // The using scope keeps the clip on until the method returns, so no band paints outside
        // RowsArea.
        using var clip = context.PushClip(RowsArea);
        context.DrawRectangle(ink, null, RowsArea);
        foreach (var band in ShownRows())
            context.DrawRectangle(inkHover, null, new Rect(0d, band.Y, width, band.Height));
    }

    /// <summary>
    /// Yields lazily in top-to-bottom order: the captions, inputs and webcam rows when present,
    /// then one rectangle per line in _lines.
    /// </summary>
    IEnumerable<Rect> ShownRows()
    {
        if (HasCaptionsRow)
            yield return CaptionsRect;
        if (HasInputs)
            yield return InputsRect;
        if (HasWebcamRow)
            yield return WebcamRect;
        foreach (var line in _lines)
            yield return RowRect(line);
    }

    void DrawRow(DrawingContext context)
    {
        var track = Track;
        // Skips the row when it lies wholly above or below the visible strip, which starts at y=22
        // and is RowsShown tall; a track whose bottom is at 20 is skipped.
        if (track.Bottom < 22d || track.Y > 22d + RowsShown) return; // scrolled off the strip
        var drawn = Drawn();
        // The held index counts only for a Move drag that started on this same line; otherwise it
        // is -1 and no piece is treated as dragged.
        var dragged = _dragging == Dragging.Move && _line == _dragLine ? HeldIndex : -1;
        // Slotting means the moved clip snaps into the sequence: its old place is drawn as a
        // dashed slot and the clip itself is drawn lifted at _carryAt.
        var slotting = dragged >= 0 && !Loose && !double.IsNaN(_carryAt);
        // The band is one pixel larger than the track on every side, so the 2-pixel outlines and
        // handles at the track's edge are not cut off.
        var band = new Rect(track.X - 1, track.Y - 1, track.Width + 2, track.Height + 2);
        {
            // The braces end this clip before the moments pass, which needs its own wider clip.
            using var moments = context.PushClip(band);
            DrawGaps(context, drawn, track);
            DrawTrimmed(context, track);
            // A group drop into this line shows its landing gap when Item2 is false, Item4 is a
            // positive length and Item1 is this line's index; the slot runs from Item3 to Item3 +
            // Item4.
            if (_heldDrop is { } grouped && !grouped.Item2 && grouped.Item4 > 0
                && _lines.IndexOf(_line) == grouped.Item1) // the gap the group walks into
                DrawSlot(context, (grouped.Item3, grouped.Item3 + grouped.Item4), track);
            // The dragged piece is left out here and drawn after the others, so it always ends up
            // on top.
            for (var i = 0; i < _pieces.Count; i++)
                if (i != dragged) DrawPiece(context, i, drawn[i]);
            if (slotting)
            {
                DrawSlot(context, drawn[dragged], track);
                DrawPiece(context, dragged, (_carryAt, _carryAt + _pieces[dragged].Length), lifted: true);
            }
            else if (dragged >= 0)
                DrawPiece(context, dragged, drawn[dragged]);
            // Fades get the dragged index only while slotting, so they can follow the lifted copy
            // rather than the empty slot.
            DrawFades(context, drawn, track, slotting ? dragged : -1);
        }
        // This clip spans the full rows width and reaches 4 pixels above the track, so moment
        // marks can rise past the row's top.
        using (context.PushClip(new Rect(RowsLeft, track.Y - 4, RowsWidth, track.Height + 4)))
            DrawMoments(context, track);
        // Labels and handles go in a second pass after the moments, so text stays above the marks.
        using (context.PushClip(band))
        {
            for (var i = 0; i < _pieces.Count; i++)
            {
                var lifted = slotting && i == dragged;
                DrawLabel(context, i, lifted ? (_carryAt, _carryAt + _pieces[i].Length) : drawn[i], lifted);
            }
            DrawLaneWords(context);
            if (_trimming) DrawHandles(context, drawn);
        }
        // A NaN Heard means listening has no position on this line, so no hatch is drawn.
        if (!double.IsNaN(_line.Heard)) DrawListening(context, track);
    }

    /// Hatches the part of the row past the point listening has reached, and marks that point.
    void DrawListening(DrawingContext context, Rect track)
    {
        // The edge is rounded to a whole pixel and clamped to the track's left. If Heard maps to
        // x=-30 with track.X=100, the edge is 100 and the whole row is hatched.
        var edge = Math.Max(track.X, Math.Round(X(_line.Heard)));
        if (edge >= track.Right) return;
        var area = new Rect(edge, track.Y + 1, track.Right - edge, track.Height - 2);
        using (var muted = context.PushClip(area))
        {
            context.DrawRectangle(new SolidColorBrush(Ink, 0.05), null, area);
            var pen = new Pen(new SolidColorBrush(Ink, 0.09));
            const double hatch = 9d;
            // Each stroke rises area.Height over area.Height horizontally, so strokes start that
            // far left of the area and on a multiple of 9, keeping the pattern fixed as the edge
            // moves. With X=100 and height 20, (80/9) floors to 8, so the first stroke starts at
            // 72.
            for (var x = Math.Floor((area.X - area.Height) / hatch) * hatch; x < area.Right; x += hatch)
                context.DrawLine(pen, new Point(x, area.Bottom), new Point(x + area.Height, area.Y));
        }
        // And the line itself, in the accent.
        context.DrawLine(new Pen(Palette.Accent, 2), new Point(edge, track.Y + 1), new Point(edge, track.Bottom - 1));
    }

    /// The razor: a cut line where the pointer is over a clip, away from its ends.
    void DrawBlade(DrawingContext context)
    {
        // PieceAt gives -1 when no clip lies under the pointer's moment, and then nothing is
        // drawn.
        var moment = BladeAt(_hover);
        var index = PieceAt(moment);
        // The blade hides within one frame of either end of the clip, so it only appears where
        // both halves of a cut would be longer than a frame.
        if (index < 0 || !InView(moment) || moment <= _pieces[index].At + FrameSeconds ||
            moment >= _pieces[index].End - FrameSeconds) return;
        // Pulled in one pixel at the top and bottom, so the cut line and its marks stay inside the
        // row's border.
        var track = Track.Deflate(new Thickness(0, 1));
        var x = Math.Round(X(moment));
        context.DrawLine(new Pen(Palette.Accent, 2), new Point(x, track.Y), new Point(x, track.Bottom));
        // A triangle at both ends, pointing into the row.
        foreach (var (tip, direction) in new[] { (track.Y, 1), (track.Bottom, -1) })
        {
            // Direction 1 makes the top triangle point down and -1 makes the bottom one point up;
            // each triangle is 8 pixels wide and 5 tall.
            var mark = new StreamGeometry();
            using (var shape = mark.Open())
            {
                shape.BeginFigure(new Point(x - 4, tip), true);
                shape.LineTo(new Point(x + 4, tip), true);
                shape.LineTo(new Point(x, tip + 5 * direction), true);
                shape.EndFigure(true);
            }
            context.DrawGeometry(Palette.Accent, null, mark);
        }
    }

    /// The floating words over the row: the hovered moments, a crossfade's length, a fade,
    /// an edge's length and speed, a level, an opacity, an end — or the time under the pointer.
    void DrawWords(DrawingContext context)
    {
        var track = Track;
        var drawn = Drawn();
        var dragged = _dragging == Dragging.Move && _line == _dragLine ? HeldIndex : -1;
        var slotting = dragged >= 0 && !Loose && !double.IsNaN(_carryAt);
        // The cases are tried in order and each one returns, so only one label shows: hovered
        // moments, a crossfade, a fade drag, an edge, a level, an opacity, an end label, and
        // otherwise the hover time.
        if (_headsHover is { Length: > 0 } headed && _dragging == Dragging.None && _momentMenu == null)
        {
            DrawMomentWords(context, headed); // a word per level, not one for the group
            return;
        }
        // A crossfade with the clip being moved: its length, at its middle.
        if (dragged >= 0 && !slotting && CrossingOf(dragged) is (var seam, var middle) && seam > 0)
        {
            // Only a positive crossfade length is shown, placed at the overlap's midpoint.
            DrawFloating(context, X(middle), FadeWords(seam));
            return;
        }
        // A fade being dragged: its length, at its handle.
        if (_dragging is Dragging.FadeIn or Dragging.FadeOut && HeldIndex >= 0)
        {
            var end = _dragging == Dragging.FadeOut;
            DrawFloating(context, FadeHandle(HeldIndex, end, drawn).X,
                end ? FadeWords(FadeOutOf(HeldIndex)) : FadeWords(FadeInOf(HeldIndex)));
            return;
        }
        // The speed is appended only for stretch drags, rounded to two decimals; a trim drag shows
        // the length alone.
        if (OnAnEdge && _holding is { } edging)
        {
            // An edge: the clip's length, and its speed when the drag stretches it.
            var line = _dragging is Dragging.StretchStart or Dragging.StretchEnd
                ? Clock(edging.Length) + " · " + SpeedText(Math.Round(edging.Speed, 2)) : Clock(edging.Length);
            DrawFloating(context, X(AtTheEnd ? edging.End : edging.At), line);
            return;
        }

        if (_dragging == Dragging.Level && _levelLane >= 0 && _holding is { } leveled)
        {
            // The level being set, under the visible middle of the clip it rides on.
            var under = (Math.Max(X(leveled.At), track.X) + Math.Min(X(leveled.End), track.Right)) / 2;
            // The label sits under the visible part of the clip. A clip from x=50 to x=300 on a
            // track spanning 100 to 250 centres at (100+250)/2 = 175. A level of 0.834 reads as
            // 83%.
            DrawFloating(context, under, $"{Math.Round(leveled.LevelOf(_levelLane) * 100)}%");
            return;
        }

        if (_dragging == Dragging.Opacity && _holding is { } fading)
        {
            var under = (Math.Max(X(fading.At), track.X) + Math.Min(X(fading.End), track.Right)) / 2;
            DrawFloating(context, under, $"{Math.Round(fading.Opacity * 100)}%");
            return;
        }

        // The hover time shows only when nothing is being dragged and _hover is not negative.
        if (EndWords() is (var endX, var endWord))
            DrawFloating(context, endX, endWord);
        else if (_hover >= 0 && _dragging == Dragging.None)
            DrawFloating(context, X(_hover), Clock(_hover));
    }

    /// The ruler: ticks, a faint line down the rows at each major one, and its time.
    void DrawPanel(DrawingContext context)
    {
        var lineInk = Ink;
        var right = Math.Max(Right, 1d);
        // Minor ticks fall every `every / steps` seconds. With every=10, steps=5 and a view from 3
        // to 21, fine=2, from=ceil(1.5)=2 and to=floor(10.5)=10, so ticks fall at 4 through 20 s.
        // The 1e-9 keeps a tick that sits exactly on a view edge from being lost to floating-point
        // error.
        var (every, steps) = RulerSteps(72);
        var fine = every / steps;
        var from = (long)Math.Ceiling(ViewFrom / fine - 1e-9);
        var to = (long)Math.Floor(ViewTo / fine + 1e-9);
        var minor = new Pen(new SolidColorBrush(lineInk, 0.15));
        var steady = new Pen(new SolidColorBrush(lineInk, 0.32));
        var culled = new Pen(new SolidColorBrush(lineInk, 0.035));
        // Labels are hidden while files are held, or while a drop is pending that would add a row
        // below the existing lines.
        var dim = _holdingFiles || _heldDrop is { Item2: true, Item1: var row } && row >= _lines.Count;
        for (long index = from; index <= to; index++)
        {
            var seconds = index * fine;
            // Adding 0.5 centres the 1-pixel line on a device pixel, so it stays sharp.
            var at = Math.Round(X(seconds)) + 0.5;
            // Every steps-th tick is major; for negative indices the C# remainder is still 0 on
            // multiples, so majors stay aligned before zero.
            var major = index % steps == 0;
            context.DrawLine(major ? steady : minor, new Point(at, 20 - (major ? 8 : 4)), new Point(at, 19));
            if (!major) continue;
            // The faint line down the rows is skipped at time zero.
            if (index != 0) context.DrawLine(culled, new Point(at, 22), new Point(at, 22 + RowsShown));
            if (dim || seconds < -1e-9) continue;
            var label = RulerText(RulerClock(seconds, every), lineInk);
            var left = at + 4;
            // A label that would run past 4 pixels from the right edge is dropped rather than
            // clipped.
            if (left + label.Width > right - 4) continue;
            context.DrawText(label, new Point(left, 3));
        }
    }

    FormattedText RulerText(string text, Color ink)
    {
        // The brush is baked into each shaped text, so a change of ink invalidates the whole
        // cache; the 300-entry cap bounds its size.
        if (ink != _rulerInk || _rulerTexts.Count > 300)
        {
            _rulerTexts.Clear();
            _rulerInk = ink;
        }
        if (!_rulerTexts.TryGetValue(text, out var shaped))
        {
            shaped = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                                       new Typeface(TextElement.GetFontFamily(this)), 10,
                                       new SolidColorBrush(ink, 0.55));
            _rulerTexts[text] = shaped;
        }
        return shaped;
    }

    void DrawGaps(DrawingContext context, (double From, double To)[] drawn, Rect track)
    {
        // The cursor holds the furthest clip end seen so far, so a clip inside an earlier one's
        // span does not create a false gap.
        var cursor = 0d;
        var selected = SelectedGap;
        var held = _line == Bottom;
        // DropRoom names one piece and how far its start is pulled earlier, so the gap before it
        // narrows while a drop makes room.
        var (carried, eased) = DropRoom();
        for (var i = 0; i < drawn.Length; i++)
        {
            var from = i == carried ? drawn[i].From - eased : drawn[i].From;
            // Gaps shorter than 0.0005 s are ignored. Every gap is shaded on the Bottom line, and
            // on other lines only the selected gap is outlined.
            if (from - cursor > 0.0005 && (held || i == selected))
            {
                var x = X(cursor);
                var right = X(from);
                // Skips gaps outside the track (with 2 pixels of slack) and gaps narrower than a
                // pixel.
                if (right > track.X - 2 && x < track.Right + 2 && right - x >= 1)
                {
                    // Starting half a pixel in and trimming one pixel leaves half a pixel on each
                    // side between the gap and its neighbours.
                    var gap = new Rect(x + 0.5, track.Y, Math.Max(right - x - 1, 1), track.Height);
                    var rounding = Math.Min(2, gap.Width / 2);
                    if (held)
                        context.DrawRectangle(new SolidColorBrush(Colors.Black, Dark ? 0.45 : 0.3), null,
                                              new RoundedRect(gap.Deflate(new Thickness(0, 1)), rounding));
                    if (i == selected)
                        context.DrawRectangle(null, new Pen(Palette.Accent, 2), new RoundedRect(gap.Deflate(1), Math.Max(rounding - 1, 0)));
                }
            }
            cursor = Math.Max(cursor, drawn[i].To);
        }
    }

    void DrawSlot(DrawingContext context, (double From, double To) at, Rect track)
    {
        var start = X(at.From);
        var finish = X(at.To);
        // The width is at least 1 pixel, so a very short slot still shows.
        var slot = new Rect(start + 0.5, track.Y, Math.Max(finish - start - 1, 1), track.Height);
        context.DrawRectangle(new SolidColorBrush(Colors.Black, 0.25),
                              new Pen(Palette.Accent, 1.5, new DashStyle(new[] { 4d, 3d }, 0)),
                              new RoundedRect(slot.Deflate(0.75), Math.Min(2, slot.Width / 2)));
    }

    /// The crossfade into the clip, else the one out of it: its length and its middle.
    (double, double)? CrossingOf(int index)
    {
        if (index < 0 || index >= _pieces.Count) return null;
        // The crossfade into the clip comes first: a 1 s overlap on a clip at 10 s gives (1,
        // 10.5). Only when there is none is the overlap with the next clip used.
        if (Overlap(index) is var tail and > 0) return (tail, _pieces[index].At + tail / 2);
        if (Overlap(index + 1) is var head and > 0) return (head, _pieces[index + 1].At + head / 2);
        return null;
    }

    static string FadeWords(double seconds) =>
        string.Format(CultureInfo.CurrentCulture, Language.Of("Fade {0}s"), seconds.ToString("0.0#", Language.Numbers));

    /// The colour of a clip's segment, cycling through the palette.
    static Color ClipColour(int clip) => ClipColours[clip % ClipColours.Length];

    /// Where a clip's block sits on the row, snapped to device pixels so its edges stay sharp.
    Rect BlockOf((double From, double To) at)
    {
        // Falls back to a scale of 1 when the control has no top level. At scale 1.5, x=10.5
        // becomes 15.75 device pixels, rounds to 16, and maps back to about 10.667.
        var scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1d;
        double OnPixel(double x) => Math.Round(x * scale) / scale;
        var left = OnPixel(X(at.From));
        var right = OnPixel(X(at.To));
        var top = OnPixel(Track.Y);
        var bottom = OnPixel(Track.Bottom);
        return new Rect(left, top, Math.Max(right - left, 1d), bottom - top);
    }

    RoundedRect ShapeOf(int index, Rect block, bool lifted = false, double inset = 0)
    {
        // The radius is at most 2 and at most half the width, less the inset, and never below 0.
        var radius = Math.Max(Math.Min(2, block.Width / 2) - inset, 0);
        // The first and last corner pairs of RoundedRect are the left-hand ones, so a side that
        // meets a neighbouring clip gets square corners unless the clip is lifted.
        var roundStart = lifted || !Meets(index, false);
        var roundEnd = lifted || !Meets(index, true);
        var start = roundStart ? radius : 0;
        var end = roundEnd ? radius : 0;
        return new RoundedRect(block.Deflate(inset), new Vector(start, start),
                               new Vector(end, end), new Vector(end, end), new Vector(start, start));
    }

    /// One clip on the row: its ground, picture or sound, levels, overlap, seam, segment
    /// colour and outline.
    void DrawPiece(DrawingContext context, int index, (double From, double To) at, bool lifted = false)
    {
        var track = Track;
        var piece = _pieces[index];
        var start = X(at.From);
        var finish = X(at.To);
        // Skips clips wholly off the track and clips narrower than half a pixel.
        if (finish < track.X - 2 || start > track.Right + 2 || finish - start < 0.5) return;
        var block = BlockOf(at);
        (start, finish) = (block.X, block.Right);
        // A picked clip is outlined only when there are at least two pieces or more than one is
        // picked, and not while that same clip's edge is being dragged.
        var selected = lifted || IsPicked(_pieces[index]) && (AllPieces.Skip(1).Any() || PickedCount > 1) && (!OnAnEdge || index != HeldIndex);
        var shape = ShapeOf(index, block, lifted);
        // Every fill below is clipped to the rounded shape, so square fills take on the clip's
        // corners.
        using (context.PushClip(shape))
        {
            context.DrawRectangle(new SolidColorBrush(Ink, 0.07), null, block); // ground
            var high = SeenHigh(piece);
            var peak = new Rect(start, track.Y, Math.Max(finish - start, 1), high);
            var folded = _line.Folded;
            if (folded)
            {
                // Folded down: the clip is a mark.
                var mark = peak.Deflate(new Thickness(0, 3));
                context.DrawRectangle(piece.Sound
                                          ? new SolidColorBrush(SoundColour, 0.45)
                                          : new SolidColorBrush(Ink, _line.Hidden ? 0.15 : 0.26), null, mark);
                if (piece.Picture == null) DrawTicks(context, mark, piece.At, piece.In, piece.Out, piece.Speed);
            }
            else if (piece.Sound)
                context.DrawRectangle(new SolidColorBrush(Ink, 0.06), null, block);
            else
            {
                // A hidden line's pictures are dimmed.
                using (context.PushOpacity(_line.Hidden ? 0.4 : 1))
                    DrawPictures(context, piece, at, peak);
                // Opacity below full veils the picture down to where it reaches.
                if (piece.Opacity < 0.9995)
                    context.DrawRectangle(new SolidColorBrush(Colors.Black, 0.5), null,
                                          new Rect(start, track.Y, Math.Max(finish - start, 1), OpacityY(piece) - track.Y));
            }
            // Each sound lane draws its own contribution for this clip across the block's pixel
            // span.
            for (var alt = 0; alt < _lanes.Count; alt++) DrawSound(context, alt, index, start, finish);
            // A lifted clip shows no overlap, since it is not part of the sequence while carried.
            var overlap = lifted ? 0 : Overlap(index);
            if (overlap > 0) // the overlap with the clip before: darkened and crossed out
            {
                var warn = BlockOf((at.From, at.From + overlap));
                var right = new Rect(warn.X, track.Y, warn.Width, high > 0 ? high : block.Height);
                context.DrawRectangle(new SolidColorBrush(Colors.Black, 0.35), null, right);
                var stripe = new Pen(new SolidColorBrush(Colors.White, 0.6), 1);
                var through = right.Deflate(new Thickness(2, 5));
                context.DrawLine(stripe, through.TopLeft, through.BottomRight);
                context.DrawLine(stripe, through.BottomLeft, through.TopRight);
            }
            // Where the clip meets the one before without overlap it gets a seam; where it
            // overlaps, a 1-pixel dark line at its start replaces the seam.
            if (!lifted && Meets(index, false) && overlap <= 0) DrawSeam(context, index, block);
            else if (!lifted && Meets(index, false))
            {
                var x = Math.Round(block.X) + 0.5;
                var line = new Pen(new SolidColorBrush(Colors.Black, 0.6), 1);
                context.DrawLine(line, new Point(x, block.Y), new Point(x, block.Bottom));
            }
            // A stripe in the colour of the segment the clip comes from.
            if (!folded && piece.Picture == null && piece.Words == null && _clips.Length > 1)
                context.DrawRectangle(new SolidColorBrush(ClipColour(ClipOf(piece.In + 0.0005)), 1), null,
                                      new Rect(start, track.Y, Math.Max(finish - start, 1), 2));
        }
        var following = !selected && Follows(piece);
        // Following clips get a 75% accent dashed outline; the fixed colour is used when the
        // accent brush is not a solid colour.
        IBrush? tint = selected ? Palette.Accent
                 : following ? new SolidColorBrush((Palette.Accent as ISolidColorBrush)?.Color ?? Color.FromRgb(0xff, 0x60, 0x00), 0.75)
                 : null;
        if (tint != null)
        {
            // The outline stops where the next clip's overlap begins.
            var overlap = lifted || (_dragging == Dragging.Move && index == HeldIndex) ? 0 : Overlap(index + 1);
            var seamBlock = overlap > 0
                ? BlockOf((at.From, Math.Max(at.To - overlap, at.From)))
                : block;
            var pen = following
                      ? new Pen(tint, 2, new DashStyle(new[] { 2d, 1.5 }, 0))
                      : new Pen(tint, 2);
            // An inset of 1 keeps the 2-pixel stroke inside the block, with corner radii shrunk to
            // match.
            context.DrawRectangle(null, pen, ShapeOf(index, seamBlock, lifted, 1));
        }
    }
}
