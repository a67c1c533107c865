using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Garmeza.Gui.Media;

namespace Garmeza.Gui.Views;

public sealed partial class Timeline : Control
{
    /// <summary>The piece pressed at a point of the bottom row, whether it is plain, and the media
    /// time under that point. Returns (-1, false, NaN) where no pressing piece lies.</summary>
    public (int PieceIndex, bool BarIsPlain, double TemplateSeconds) PressedAt(double at)
    {
        return On(Bottom, () =>
        {
            // Each piece's drawn span is taken once up front, because PressesSpanOf reads the
            // drawn spans of all pieces and not only the one asked about.
            var drawn = _pieces.Select(piece => (piece.At, piece.End)).ToArray();
            for(var i = 0; i < _pieces.Count; i++)
            {
                var piece = _pieces[i];
                if(!Pressing(piece)) continue;
                var (from, to) = PressesSpanOf(i, drawn);
                // A piece is glued at its end when it is the last one or the next piece starts
                // more than half a millisecond after it ends. Only then does a point a little past
                // its end still count as inside it. Where pieces touch, the shared edge belongs to
                // the later piece.
                var glue = i == _pieces.Count - 1 || _pieces[i + 1].At > piece.End + 0.0005;
                // The half-millisecond slack on both edges takes in rounding from drawn positions.
                // For example, with from 2.0 and to 5.0, a point at 1.9996 counts, 4.9996 does not
                // count unless the piece is glued, and 5.0004 counts only when glued.
                if(at < from - 0.0005 || at >= to - 0.0005 && !(glue && at <= to + 0.0005)) continue;
                // Media time is the piece's in-point plus the elapsed row time times the speed,
                // held within the piece's in and out. For example, a piece at 10 with In 3, Speed
                // 2 and a point at 11.5 gives 3 + 1.5 * 2 = 6.
                return (i, Plain(piece), Math.Clamp(piece.In + (at - piece.At) * piece.Speed, piece.In, piece.Out));
            }

            return (-1, false, double.NaN);
        });
    }

    /// <summary>Every pressing span of the bottom row cut by the input overlay's parts, with the media
    /// time where each span starts and the speed it plays at. Empty when not trimming or without inputs.</summary>
    public IReadOnlyList<(double From, double To, double Media, double Speed)> PressesSpans()
    {
        return On(Bottom, () =>
        {
            // The list of parts is empty unless there are stretches and trimming is on, so no
            // spans are produced in that case.
            var parts = _stretches == null || !_trimming ? Array.Empty<(double, double)>() : _inputsParts.On(ContentEnd);
            var drawn = _pieces.Select(piece => (piece.At, piece.End)).ToArray();
            var spans = new List<(double, double, double, double)>();
            for(var i = 0; i < _pieces.Count; i++)
            {
                var piece = _pieces[i];
                if(!Pressing(piece)) continue;
                var (from, to) = PressesSpanOf(i, drawn);
                foreach(var (partFrom, partTo) in parts)
                {
                    var start = Math.Max(from, partFrom);
                    var stop = Math.Min(to, partTo);
                    // Overlaps of a microsecond or less are dropped so that slivers at a shared
                    // boundary make no spans.
                    if (stop - start <= 0.000001) continue;
                    // Each span carries the media time at its own start, not at the piece start,
                    // so a span cut partway into a piece begins at the matching point of its
                    // source.
                    spans.Add((start, stop, Math.Clamp(piece.In + (start - piece.At) * piece.Speed, piece.In, piece.Out), piece.Speed));
                }
            }

            return spans;
        });
    }

    /// <summary>Lays the input chips over what has been drawn of the bottom row: for every pressing
    /// piece, each input stretch of each row that falls in its media span, moved to where it is drawn.</summary>
    private void LayChips((double, double)[] drawn)
    {
        var result = new List<Chip>();
        for(var i = 0; i < _pieces.Count; i++)
        {
            var piece = _pieces[i];
            if(!Pressing(piece)) continue;
            var at = drawn[i].Item1;
            var (from, to) = PressesSpanOf(i, drawn);
            if(to <= from) continue;
            for (var row = 0; row < _rows.Length; row++)
            {
                var stretches = _rows[row];
                // This binary search finds the first stretch that ends after the piece's in-point.
                // It relies on each row's stretches being sorted by time and not overlapping.
                int l = 0, r = stretches.Length;
                while(l < r)
                {
                    var mid = (l + r)/ 2;
                    if(stretches[mid].To <= piece.In) l = mid + 1; else r = mid;
                }

                // The scan stops at the first stretch that starts at or after the piece's
                // out-point.
                for(var s = l; s < stretches.Length && stretches[s].From < piece.Out; s++)
                {
                    var e = stretches[s];
                    // Media time is turned into row time by dividing by speed, then clipped to the
                    // piece's pressing span. For example, with at 10, In 3, Speed 2 and a stretch
                    // from 5, the start is 10 + 2 / 2 = 11.
                    var start = Math.Max(at + (e.From - piece.In)/ piece.Speed, from);
                    var stop = Math.Min(at + (e.To - piece.In)/ piece.Speed, to);
                    if(stop <= start) continue;
                    result.Add(new Chip(start, stop, row, e.Label));
                }
            }
        }

        _chips = result;
        // This counter goes up on every lay. The tile cache compares it, so any new chips throw
        // away the bitmaps drawn from the old ones.
        _chipsLaid++;
    }

    private void DrawInputs(DrawingContext context)
    {
        _inputsGear = null;
        if(!HasInputs) return;
        var area = InputsRect;
        // Twenty-two is taken here as the top of the rows area, and RowsShown as the height that
        // is visible.
        if(area.Bottom < 22 || area.Y > 22 + RowsShown) return; // Scrolled out of view
        var ink = Ink;
        using var _ = context.PushClip(area);
        // A hidden track is still drawn, only faded.
        using var __ = context.PushOpacity(_inputsLine.Hidden? 0.4 : 1);
        var ends = ContentEnd;
        for (var i = 0; i < _inputsParts.Count; i++)
        {
            var (from, to) = _inputsParts.Of(i, ends);
            var x1 = X(from);
            var x2 = X(to);
            if (x2 < area.X - 2 || x1 > area.Right + 2) continue;
            // Parts less than half a pixel wide are skipped. Wider ones are drawn at least one
            // pixel wide.
            if(x2 - x1 < 0.5) continue;
            var picked = _inputsPicked && i == _inputsPart;
            // A folded track shows each part as a thin bar only.
            if(_inputsLine.Folded)
            {
                var line = new Rect(x1, area.Y, Math.Max(x2 - x1, 1), area.Height).Deflate(new Thickness(0, 3));
                IBrush fill = picked? Palette.Accent : new SolidColorBrush(ink, 0.35);
                context.DrawRectangle(fill, null, new RoundedRect(line, 3));
                continue;
            }

            var band = new Rect(x1, area.Y + 1, Math.Max(x2 - x1, 1), area.Height - 2);
            var shape = new RoundedRect(band, Math.Min(2, band.Width / 2));
            context.DrawRectangle(new SolidColorBrush(ink, 0.03), new Pen(new SolidColorBrush(ink, 0.08), 1), shape);
            using (context.PushClip(shape))
                DrawInputChips(context, band, ink);
            // The gear tag shows unless the header is hidden while the pointer is in or a drag runs.
            if (!(_headerWidth <= 0 && (_pointerIn || _dragging != Dragging.None)) && _inputsGear == null)
                _inputsGear = DrawGearTag(context, band, area, InputsName, _gearHover == _inputsLine);
            if (picked)
                context.DrawRectangle(null, new Pen(Palette.Accent, 2), new RoundedRect(band.Deflate(1), Math.Max(Math.Min(2, band.Width / 2) - 1, 0)));
        }
    }

    /// <summary>Drops all chip tiles and their bitmaps.</summary>
    private void DropTiles()
    {
        if (_tiles == null)
        {
            return;
        }

        foreach (RenderTargetBitmap bitmap in _tiles.Tiles.Values)
        {
            bitmap.Dispose();
        }

        _tiles = null;
    }

    /// <summary>Draws the input chips of one block from cached bitmap tiles, each 512 pixels wide.
    /// The chips are laid again when the pieces or stretches change; the tiles are drawn again when
    /// the zoom, scaling, ink, chips or height change. At most 24 tiles are kept, those farthest
    /// from the view go first.</summary>
    private void DrawInputChips(DrawingContext context, Rect block, Color ink)
    {
        var drawn = Drawn();
        var hash = new HashCode();
        hash.Add(_rows[0].Length);
        hash.Add(_rows[1].Length);
        hash.Add(_stretches);
        for(var i = 0; i < _pieces.Count; i++)
        {
            hash.Add(drawn[i].Item1);
            hash.Add(drawn[i].Item2);
            hash.Add(_pieces[i].In);
            hash.Add(_pieces[i].Speed);
            hash.Add(Pressing(_pieces[i]));
        }

        // OR-ing with 1 makes the key odd and never zero. Because of this, a zero _chipsFor can
        // never match and always forces the first lay.
        var key = hash.ToHashCode() | 1;
        if(key != _chipsFor)
        {
            LayChips(drawn);
            _chipsFor = key;
        }

        if(_chips.Count == 0) return;
        var seconds = ViewTo - ViewFrom;
        if(RowsWidth < 1 || seconds <= 0) return;
        var perSecond = RowsWidth / seconds;
        var scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
        double OnPixel(double at) => Math.Round(at * scale) / scale;

        var tiles = _tiles;
        // Tiles are tied to zoom, scaling, ink, chip lay and height. A relative tolerance on the
        // pixels-per-second value keeps tiny floating-point drift from wiping the cache.
        if(tiles == null || Math.Abs(tiles.PerSecond - perSecond) > 1e-9 * perSecond || Math.Abs(tiles.Scale - scale) > 1e-9
           || tiles.Ink != ink || tiles.Laid != _chipsLaid || Math.Abs(tiles.High - block.Height) > 1e-9)
        {
            DropTiles();
            tiles = _tiles = new ChipTiles { PerSecond = perSecond, Scale = scale, Ink = ink, Laid = _chipsLaid, High = block.Height };
        }

        // The origin is the x of time zero, snapped to a device pixel so tile edges line up with
        // no seams.
        var origin = OnPixel(RowsLeft - ViewFrom * perSecond);
        var top = OnPixel(block.Y);
        // Each tile is 512 device pixels wide. For example, at scale 2 that is 256 layout units.
        var wide = 512 / scale;
        // Tile indices are counted from time zero, not from the view. Panning therefore reuses the
        // same tiles, and only a change in zoom invalidates them.
        var first = (long)Math.Floor((Math.Max(block.X, RowsLeft) - origin) / wide);
        var last = (long)Math.Floor((Math.Min(block.Right, RowsLeft + RowsWidth) - origin) / wide);
        for(var k = first; k <= last; k++)
        {
            if(!tiles.Tiles.TryGetValue(k, out var bitmap))
            {
                bitmap = DrawTile(tiles, k, wide, ink);
                tiles.Tiles[k] = bitmap;
            }

            var source = new Rect(0, 0, bitmap.PixelSize.Width, bitmap.PixelSize.Height);
            var target = new Rect(origin + k * wide, top, bitmap.Size.Width, bitmap.Size.Height);
            context.DrawImage(bitmap, source, target);
            _lastTileForTest = (bitmap.PixelSize, source, target);
        }

        if(tiles.Tiles.Count > 24)
        {
            // Tiles are ranked by how far their index lies outside the visible range first to
            // last. Visible tiles rank below zero, so they are removed last. The keys are copied
            // with ToList before removal so the dictionary is not changed while it is being read.
            foreach(var old in tiles.Tiles.Keys.OrderByDescending(tile => Math.Max(first - tile, tile - last)).Take(tiles.Tiles.Count - 24).ToList())
            {
                tiles.Tiles[old].Dispose();
                tiles.Tiles.Remove(old);
            }
        }
    }

    /// <summary>Draws tile k: the merged key bars of row 0 above the middle, the chips of row 1 below it.</summary>
    private RenderTargetBitmap DrawTile(ChipTiles tiles, long k, double wide, Color ink)
    {
        var scale = tiles.Scale;
        double OnPixel(double at) => Math.Round(at * scale) / scale;

        var high = tiles.High;
        // The bitmap's DPI is 96 times the scaling, so one pixel equals one device pixel. Its
        // height is at least one pixel even when the block has no height.
        var bitmap = new RenderTargetBitmap(new PixelSize(512, Math.Max((int)Math.Ceiling(high * scale), 1)), new Vector(96 * scale, 96 * scale));
        var keyBrush = new SolidColorBrush(ink, 0.3);
        var pressBrush = new SolidColorBrush(ink, 0.62);
        // The key bars sit six units tall, ending one unit above the middle. The press marks start
        // one unit below it.
        var keyY = OnPixel(high / 2 - 1 - 6);
        var pressY = OnPixel(high / 2 + 1);
        // This is the left edge of the tile in layout units from time zero. Dividing by pixels per
        // second gives the time window the tile covers.
        var left = k * wide;
        var from = left / tiles.PerSecond;
        var to = (left + wide) / tiles.PerSecond;
        using(var context = bitmap.CreateDrawingContext())
        {
            void Mark(double start, double stop, double y, IBrush brush, bool apart)
            {
                var x = OnPixel(start * tiles.PerSecond - left);
                var width = OnPixel(stop * tiles.PerSecond - left) - x;
                // Marks that stand apart lose one pixel when they are four or wider, leaving a gap
                // between neighbours. Every mark is drawn at least two units wide.
                if(apart && width >= 4) width--;
                width = Math.Max(width, 2);
                context.DrawRectangle(brush, null, new RoundedRect(new Rect(x, y, width, 6), Math.Min(3, width / 2)));
            }

            foreach(var (start, stop) in KeyBars(from, to))
                Mark(start, stop, keyY, keyBrush, false);
            foreach(var chip in _chips)
            {
                if(chip.Row == 1 && chip.To > from && chip.From < to)
                    Mark(chip.From, chip.To, pressY, pressBrush, true);
            }
        }

        return bitmap;
    }

    /// <summary>The chips of row 0 between from and to, in order, merged where less than 0.02 seconds apart.</summary>
    private List<(double From, double To)> KeyBars(double from, double to)
    {
        var bars = new List<(double, double)>();
        foreach (var chip in _chips.Where(blue => blue.Row == 0 && blue.To > from && blue.From < to).OrderBy(blue => blue.From))
        {
            // A key chip that starts less than 0.02 seconds after the current bar ends, or that
            // overlaps it, stretches that bar instead of starting a new one.
            if (bars.Count > 0 && chip.From - bars[^1].Item2 < 0.02)
            {
                bars[^1] = (bars[^1].Item1, Math.Max(bars[^1].Item2, chip.To));
            }
            else
            {
                bars.Add((chip.From, chip.To));
            }
        }

        return bars;
    }

    /// <summary>Whether each track is hidden, in track order.</summary>
    public bool[] TrackEyes() => _lines.Select(line => line.Hidden).ToArray();

    public void SetTrackEyes(bool[] hidden)
    {
        var changed = false;
        // Only as many entries as both lists hold are applied. Extra entries and extra tracks are
        // left as they are.
        for(var i = 0; i < _lines.Count && i < hidden.Length; i++)
        {
            if(_lines[i].Hidden == hidden[i]) continue;
            _lines[i].Hidden = hidden[i];
            changed = true;
        }

        if(changed) LayersChanged();
    }

    /// <summary>The words shown on each lane; a missing or empty one shows none.</summary>
    public void SayLanes(IReadOnlyList<string> said)
    {
        var changed = false;
        for(var i = 0; i < _lanes.Count; i++)
        {
            // Any change in the words, including to or from none, triggers a redraw.
            var words = i < said.Count && said[i] != null && said[i].Length > 0 ? said[i] : null;
            changed |= _lanes[i].Said != words;
            _lanes[i].Said = words;
        }

        if(changed) InvalidateVisual();
    }

    private string? LaneSaid(int lane) => lane < 0 || lane >= _lanes.Count ? null : _lanes[lane].Said;

    /// <summary>Where a lane's words go, or null when there are none, the bottom row is not open, or
    /// they don't fit.</summary>
    private Rect? LaneWordsRect(int lane, out FormattedText? text)
    {
        text = null;
        var said = LaneSaid(lane);
        if(said == null || _line.Folded || _line != Bottom || _pieces.Count == 0) return null;
        var laneRect = LaneRect(lane);
        var font = TextElement.GetFontFamily(this);
        text = new FormattedText(said, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(font, FontStyle.Normal, FontWeight.Medium, FontStretch.Normal), 9.5, Palette.TextSecondary);
        var wordRect = new Rect(laneRect.X + 7 + 5, laneRect.Y + Math.Round((laneRect.Height - text.Height - 2) / 2) + 1, text.Width + 8, text.Height + 2);
        // The words are shown only when they end more than 40 units short of the lane's right
        // edge. Otherwise they are left out.
        if(!(wordRect.Right < laneRect.Right - 40)) return null;
        return wordRect;
    }

    private void DrawLaneWords(DrawingContext context)
    {
        for(var i = 0; i < _lanes.Count; i++)
        {
            if(LaneWordsRect(i, out var formatted) is not { } wordRect || formatted == null) continue;
            var back = Dark? Color.FromRgb(12, 12, 12) : Color.FromRgb(213, 213, 213);
            context.DrawRectangle(new SolidColorBrush(back, 0.82), null, new RoundedRect(wordRect, 3));
            context.DrawText(formatted, new Point(wordRect.X + 4, wordRect.Y + 1));
        }
    }

    /// <summary>Picks the overlay (inputs, webcam or captions) under a point while trimming, by its
    /// header or its track, and tells which one and at what time.</summary>
    public (int Overlay, double At)? PickOverlayUnder(Point point)
    {
        if(!_trimming) return null;
        var head = HeadLineAt(point);
        if(head != null)
        {
            if(head == _inputsLine)
            {
                // When the playhead is on no part, the first part is picked.
                PickInputs(Math.Max(_inputsParts.IndexAt(Position, ContentEnd), 0));
                // Overlays are identified by int.MinValue plus 1, 2 or 3, which lie far below any
                // ordinary index.
                return (int.MinValue + 1, Position);
            }

            if(head == _webcamLine)
            {
                PickTheWebcam();
                return (int.MinValue + 2, Position);
            }

            if(head == _captionsLine)
            {
                PickTheCaptions();
                return (int.MinValue + 3, Position);
            }

            return null;
        }

        // The time is held between zero and the content end, and a negative content end is treated
        // as zero.
        var at = Math.Clamp(SecondsFree(point.X), 0, Math.Max(ContentEnd, 0));
        if(InputsUnder(point) is { } inputs)
        {
            PickInputs(inputs.Item2);
            return (int.MinValue + 1, at);
        }

        if(WebcamUnder(point) is { } webcam)
        {
            PickWebcam(webcam.Item2);
            return (int.MinValue + 2, at);
        }

        if(CaptionsUnder(point) is { } captions)
        {
            PressCaptions(captions.Item2, at);
            return (int.MinValue + 3, at);
        }

        return null;
    }

    private void RowsChanged()
    {
        Height = WantedHeight;
        ScrollRows(0);
        InvalidateVisual();
        Raise(() => RangeChanged?.Invoke());
    }

    internal static bool SameParts((double, double)[]? one, (double, double)[]? two)
    {
        if(one == null || two == null) return one == null && two == null;
        return one.Length == two.Length && one.Zip(two).All(pair => Near(pair.First.Item1, pair.Second.Item1) && Near(pair.First.Item2, pair.Second.Item2));
    }

    /// <summary>Two times a half-millisecond apart or less count as one.</summary>
    private static bool Near(double one, double two) => Math.Abs(one - two) < 0.0005;

    /// <summary>The shortest range: one frame, at least a millisecond.</summary>
    private double LeastRange => Math.Max(FrameSeconds, 0.001);

    // ========================== THE RANGE YOU ARE WORKING ON ====

    /// <summary>The marked range, clamped to the content, or null when none is marked or it is
    /// shorter than the least range.</summary>
    public (double From, double To)? Range
    {
        get
        {
            if(_range is not (var start, var stop)) return null;
            var end = ContentEnd;
            var from = Math.Clamp(start, 0, end);
            var to = Math.Clamp(stop, from, end);
            // The test is written as a negated greater-or-equal so that a NaN length also returns
            // null.
            if(!(to - from >= LeastRange - 1e-9)) return null;
            return (from, to);
        }
    }

    public void SetRange((double, double)? range)
    {
        // The range is stored with its start held at zero or above, but its end is not held to the
        // content. The Range getter clamps the end when it is read.
        _range = range is (var from, var to) && to - from >= LeastRange - 1e-9 ? (Math.Max(0, from), to) : null;
        InvalidateVisual();
        RangeMarked?.Invoke();
    }

    /// <summary>Starts the range at a point, keeping its end when that lies far enough after, else
    /// ending it at the content end; clears it when too short.</summary>
    public void SetRangeStart(double at)
    {
        // The old end is kept only when it lies more than one least range after the new start.
        // Otherwise the range runs to the content end.
        var to = _range is (_, var stop) && stop > at + LeastRange ? stop : ContentEnd;
        SetRange(to - at >= LeastRange ? (at, to) : null);
    }

    /// <summary>Ends the range at a point, keeping its start when that lies far enough before, else
    /// starting it at zero; clears it when too short.</summary>
    public void SetRangeEnd(double at)
    {
        // The old start is kept only when it lies more than one least range before the new end.
        // Otherwise the range starts at zero.
        var from = _range is (var start, _) && start < at - LeastRange ? start : 0;
        SetRange(at - from >= LeastRange ? (from, at) : null);
    }

    /// <summary>The span of the picked pieces, or of the piece under the truck when none is picked.</summary>
    public (double, double)? PickedSpan
    {
        get
        {
            var picked = PickedAll;
            if(picked.Count > 0) return (picked.Min(piece => piece.At), picked.Max(piece => piece.End));
            return On<(double, double)?>(ActiveLine, () =>
            {
                var index = PieceAt(_position);
                if(index < 0) return null;
                return (_pieces[index].At, _pieces[index].End);
            });
        }
    }

    public event Action? RangeMarked;
}
