using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed partial class Timeline
{
    /// <summary>The line whose tag is under <paramref name="point"/>, or null</summary>
    private Line? TagAt(Point point)
    {
        // Out of reach while the head lane is shown
        if (_headerWidth > 0) return null;

        // A tag with no measured box yet is taken as 60 wide from where its rect starts, so it can
        // still be grabbed before its first draw.
        Rect BoxOf(Rect tag, string text) =>
            _tagBoxes.TryGetValue((text, tag.Y), out var box) ? box
                : new Rect(tag.X, tag.Y, 60, tag.Height);

        // The overlay, webcam and captions tags are tried before the track tags, so where boxes
        // overlap those rows win.
        if (HasInputs)
        {
            var overlays = BoxOf(TagRect(_inputsLine), InputsName).Inflate(1);
            if (overlays.Contains(point)) return _inputsLine;
        }
        if (HasWebcamRow)
        {
            var camera = BoxOf(TagRect(_webcamLine), WebcamName).Inflate(1);
            if (camera.Contains(point)) return _webcamLine;
        }
        if (HasCaptionsRow)
        {
            var said = BoxOf(TagRect(_captionsLine), CaptionsName).Inflate(1);
            if (said.Contains(point)) return _captionsLine;
        }

        for (var i = 0; i < _lines.Count; i++)
        {
            var line = _lines[i];
            // Single and unnamed means no tag is drawn, so none to grab
            if (!line.Folded && _lines.Count <= 1 && !HasInputs) continue;

            // Each box is grown by a pixel on every side, so a press on a tag's edge still lands
            // on it.
            var box = BoxOf(TagRect(line), NameOf(line, i)).Inflate(1);
            if (box.Contains(point)) return line;
        }
        return null;
    }

    /// <summary>The width the head lane is stretched to.</summary>
    public double HeaderWidth
    {
        set
        {
            // Changes of a tenth of a pixel or less are dropped, so layout jitter doesn't cause a
            // redraw on every pass.
            if (Math.Abs(_headerWidth - value) <= 0.1) return;
            // A negative width is stored as zero, which counts as no head lane everywhere else.
            _headerWidth = Math.Max(0, value);
            InvalidateVisual();
        }
    }

    /// <summary>Where the rows and the playhead start — just right of the head lane.</summary>
    private double RowsLeft => _headerWidth;

    /// <summary>The rows' width once the head lane holds its share</summary>
    private double RowsWidth => Math.Max(Right - _headerWidth, 1);

    /// <summary>The centre of the head keys — where every key icon lines up</summary>
    private double KeysX => _headerWidth - 13;

    public event Action? MutesChanged;

    /// <summary>Whether the line over a track is hidden.</summary>
    public bool IsHidden(int track) => OverLine(track)?.Hidden ?? false;

    /// <summary>Shows or hides a line; its place and its length stay the same</summary>
    private void HideLine(Line line, bool hidden)
    {
        // Setting the state a line already has raises no events and rebuilds no layers.
        if (line.Hidden == hidden) return;

        line.Hidden = hidden;
        LayersChanged();
        Raise(() => EyesChanged?.Invoke());
    }

    public event Action? EyesChanged;

    /// <summary>Whether the storyline's eye is shut.</summary>
    public bool StorylineHidden => Bottom.Hidden;

    #region Head keys
    /// <summary>The keys in the head lane: each with its line, its audio lane (-1 where it has none) and its square.</summary>
    private IEnumerable<(HeadKey Key, Line Line, int Lane, Rect Rect)> HeadKeys()
    {
        if (_headerWidth <= 0 || !_trimming) yield break; // no head lane, no keys
        var x = KeysX;
        if (HasInputs)
        {
            var presses = InputsRect;
            // Keys are only given for rows that overlap the visible band, which starts 22 below
            // the top and runs RowsShown down.
            if (presses.Bottom >= 22 && presses.Y <= 22 + RowsShown)
            {
                yield return (HeadKey.Hide, _inputsLine, -1,
                    new Rect(x - 8, presses.Y + (presses.Height - 16) / 2, 16, 16));
                // The gear sits at the lane's left edge, 4 in, while the eye lines up with every
                // other key at KeysX.
                yield return (HeadKey.Gear, _inputsLine, -1,
                    new Rect(4, presses.Y + (presses.Height - 16) / 2, 16, 16));
            }
        }
        if (HasWebcamRow)
        {
            var camera = WebcamRect;
            if (camera.Bottom >= 22 && camera.Y <= 22 + RowsShown)
            {
                yield return (HeadKey.Hide, _webcamLine, -1,
                    new Rect(x - 8, camera.Y + (camera.Height - 16) / 2, 16, 16));
                yield return (HeadKey.Gear, _webcamLine, -1,
                    new Rect(4, camera.Y + (camera.Height - 16) / 2, 16, 16));
            }
        }
        if (HasCaptionsRow)
        {
            var said = CaptionsRect;
            if (said.Bottom >= 22 && said.Y <= 22 + RowsShown)
            {
                yield return (HeadKey.Hide, _captionsLine, -1,
                    new Rect(x - 8, said.Y + (said.Height - 16) / 2, 16, 16));
                yield return (HeadKey.Gear, _captionsLine, -1,
                    new Rect(4, said.Y + (said.Height - 16) / 2, 16, 16));
            }
        }
        foreach (var line in _lines)
        {
            var row = RowRect(line);
            if (row.Bottom < 22 || row.Y > 22 + RowsShown) continue;
            if (line.Folded)
            {
                // A folded line has only its fold key, 12 high so it fits the short row, and no
                // eye or mute keys.
                yield return (HeadKey.Fold, line, -1, new Rect(x - 8, row.Y + (row.Height - 12) / 2, 16, 12));
                continue;
            }
            if (Slim(line))
            {
                // A slim line gets only its eye.
                yield return (HeadKey.Hide, line, -1, new Rect(x - 8, row.Y + (row.Height - 16) / 2, 16, 16));
                continue;
            }

            // A lone storyline with no other rows gets no eye or fold key, unless it is hidden
            if (!ReferenceEquals(line, Bottom) || _lines.Count > 1 || HasInputs || HasWebcamRow || HasCaptionsRow || line.Hidden)
            {
                yield return (HeadKey.Hide, line, -1, new Rect(x - 8, row.Y + 5, 16, 16));
                // The fold key sits 21 above the film row's bottom edge; the eye is 5 below the
                // row's top.
                yield return (HeadKey.Fold, line, -1, new Rect(x - 8, row.Y + FilmRow - 21, 16, 16));
            }
            // Mute keys are only given for lanes this line's pieces are heard on, so a row has no
            // key for a lane it never uses.
            var heard = LanesHeardOn(line);
            for (var lane = 0; lane < _lanes.Count; lane++)
            {
                if (!heard.Contains(lane)) continue;
                // Lane keys stack 20 apart below the film row; lane 2, for example, puts its key
                // at FilmRow + 40 + 2 below the row's top.
                var y = row.Y + FilmRow + lane * 20;
                yield return (HeadKey.Mute, line, lane, new Rect(x - 8, y + 2, 16, 16));
                // Where a line is heard on more than one lane, each lane's solo key sits at the head's left edge, as a gear does.
                if (heard.Count > 1) yield return (HeadKey.Solo, line, lane, new Rect(4, y + 2, 16, 16));
            }
        }
    }

    /// <summary>The lanes a line plays on — the same answer drawing's mute keys use, so a key sits where its lane is</summary>
    private HashSet<int> LanesHeardOn(Line line) =>
        line.Pieces.SelectMany(HeardLanesOf).ToHashSet();

    /// <summary>Whether the lane is the only one heard of those the line plays on: its solo is on.</summary>
    private bool Alone(Line line, int lane) =>
        LanesHeardOn(line).All(other => line.IsMuted(other) == (other != lane));

    private (HeadKey Key, Line? Line, int Lane) HeadKeyAt(Point point)
    {
        foreach (var (key, line, lane, rect) in HeadKeys())
        {
            // Each square is grown by 2 for the hit test, but a point outside the visible row band
            // never matches, even where a square runs past it.
            if (!rect.Inflate(2).Contains(point) ||
                point.Y < 22 || point.Y > 22 + RowsShown) continue;
            // HeadKeys yields in a fixed order, so where grown squares overlap, the first one
            // yielded wins.
            return (key, line, lane);
        }
        return (HeadKey.None, null, -1);
    }

    private string HeadTip(HeadKey key, Line? line, int lane) => key switch
    {
        HeadKey.Fold => line!.Folded ? Language.Of("Open this track") : Language.Of("Fold this track"),
        HeadKey.Hide => ReferenceEquals(line, _inputsLine)
            ? (line!.Hidden ? Language.Of("Show the input overlay") : Language.Of("Hide the input overlay"))
            : ReferenceEquals(line, _webcamLine)
                ? (line!.Hidden ? Language.Of("Show the webcam") : Language.Of("Hide the webcam"))
                : ReferenceEquals(line, _captionsLine)
                    ? (line!.Hidden ? Language.Of("Show captions") : Language.Of("Hide captions"))
                    : (line!.Hidden ? Language.Of("Show this track") : Language.Of("Hide this track")),
        HeadKey.Mute => $"{(LaneSaid(lane) is { } said ? said + " · " : "")}{(line!.IsMuted(lane) ? Language.Of("Hear this track") : Language.Of("Mute this track"))}",
        HeadKey.Solo => $"{(LaneSaid(lane) is { } alone ? alone + " · " : "")}{(Alone(line!, lane) ? Language.Of("Hear every track") : Language.Of("Hear only this track"))}",
        HeadKey.Gear => GearTip(line!),
        _ => "",
    };

    /// <summary>Runs a head key and redraws</summary>
    private void PressHead(HeadKey key, Line line, int lane)
    {
        switch (key)
        {
            case HeadKey.Fold:
                FoldLine(line, !line.Folded);
                break;
            case HeadKey.Hide:
                // The overlay, webcam and captions eyes only raise an event; their hidden state is
                // left to whoever handles it.
                if (ReferenceEquals(line, _inputsLine)) Raise(() => InputsEyePressed?.Invoke());
                else if (ReferenceEquals(line, _webcamLine)) Raise(() => WebcamEyePressed?.Invoke());
                else if (ReferenceEquals(line, _captionsLine)) Raise(() => CaptionsEyePressed?.Invoke());
                else HideLine(line, !line.Hidden);
                break;
            // A mute key with no lane is ignored, and no MutesChanged is raised for it.
            case HeadKey.Mute when lane >= 0:
                line.Mute(lane, !line.IsMuted(lane));
                Raise(() => MutesChanged?.Invoke());
                break;
            // A solo mutes the line's other lanes and hears this one; pressed again, every lane is heard.
            case HeadKey.Solo when lane >= 0:
                bool alone = Alone(line, lane);
                foreach (var other in LanesHeardOn(line)) line.Mute(other, !alone && other != lane);
                Raise(() => MutesChanged?.Invoke());
                break;
            case HeadKey.Gear:
                PressGear(line);
                break;
        }
        // The redraw runs for every key, including one that changed nothing.
        InvalidateVisual();
    }

    /// <summary>The lane whose mute key is under the point; -1 otherwise</summary>
    public int HeadLaneAt(Point point)
    {
        var (key, line, lane) = HeadKeyAt(point);
        return key == HeadKey.Mute && line is not null ? lane : -1;
    }

    public void RenameLane(int lane, string name)
    {
        if (lane < 0 || lane >= _lanes.Count) return;
        _lanes[lane].Name = name;
        // The cached spans are cleared so Measure lays the label out again from the new name.
        _lanes[lane].Spans.Clear(); // The label's width goes with its words
        _lanes[lane].Measure();
        InvalidateVisual();
    }

    /// <summary>THE ADD KEY — at the top of the head lane; <c>null</c> where there's no head lane to draw it in.</summary>
    private Rect? AddKey => _headerWidth > 0 && _trimming
        ? new Rect((_headerWidth - 1) / 2 - 8, 2, 16, 16) : null;

    /// <summary>Adds an empty line at a track's place and commits it</summary>
    public void AddTrack(int track)
    {
        // It starts with the storyline's mute lanes
        var line = new Line { Added = true, Muted = Bottom.Muted.ToArray() };

        // The place is clamped, so a track index past either end adds the line first or last.
        _lines.Insert(Math.Clamp(track, 0, _lines.Count), line);
        // While _deep is zero the current line goes back to the storyline, which stays in the list
        // whatever order the lines are in.
        if (_deep == 0) _line = Bottom;
        Settle();
        Height = WantedHeight;
        InvalidateVisual();
        Raise(() => RangeChanged?.Invoke());
        Raise(() => Committed?.Invoke());
    }

    /// <summary>Whether this line may be dropped — at least one line remains; an empty line may always go, a used one only
    /// while another line still holds pieces.</summary>
    public bool CanRemoveTrack(int track)
    {
        if (track < 0 || track >= _lines.Count || _lines.Count <= 1) return false;
        // A used line may go only if another line has pieces; with three lines where only the
        // second has pieces, the second can't be removed but the others can.
        return _lines[track].Pieces.Count == 0 ||
               !_lines.Where((_, i) => i != track).All(line => line.Pieces.Count == 0);
    }

    /// <summary>Drops a line with what is on it, where <see cref="CanRemoveTrack"/> allows, and commits it.</summary>
    public bool RemoveTrack(int track)
    {
        if (!CanRemoveTrack(track)) return false;
        var gone = _lines[track];
        // Sounds tied to pictures on the line go with them.
        TakeOutTheirSound(gone.Pieces.ToList());
        if (gone.Pieces.Contains(_picked!) || gone.Pieces.Contains(_gapPicked!)) Pick(null);
        _alsoPieces.ExceptWith(gone.Pieces);
        _lines.Remove(gone);
        if (_deep == 0) _line = Bottom;
        Settle();
        Height = WantedHeight;
        InvalidateVisual();
        Raise(() => RangeChanged?.Invoke());
        Raise(() => Committed?.Invoke());
        return true;
    }
    #endregion

    #region Track reordering
    /// <summary>Which line's row a point is on in the head lane — clamped to the nearest row, so a drag can carry a row past either end; -1
    /// where there are no rows, no head lane, or the nearest row is not a track.</summary>
    public int HeadTrackAt(Point point)
    {
        var line = HeadLineAt(point);
        return line is null ? -1 : _lines.IndexOf(line);
    }

    private Line? HeadLineAt(Point point)
    {
        if (_headerWidth <= 0 || point.X < 0 || point.X >= _headerWidth ||
            point.Y < 22 || point.Y > 22 + RowsShown) return null;

        IEnumerable<Line> all = _lines;
        // Captions, overlay and webcam rows are searched too, so a point nearest one of them
        // yields a line IndexOf finds at -1.
        if (HasCaptionsRow) all = all.Append(_captionsLine);
        if (HasInputs) all = all.Append(_inputsLine);
        if (HasWebcamRow) all = all.Append(_webcamLine);
        Line? best = null;
        var near = double.PositiveInfinity;
        foreach (var line in all)
        {
            var top = RowTop(line);
            // The distance is zero anywhere inside a row and grows past its top or bottom edge;
            // the first row at the smallest distance is kept.
            var miss = Math.Max(0, Math.Max(top - point.Y, point.Y - (top + RowHeight(line))));
            if (miss < near) { near = miss; best = line; }
        }

        return best;
    }

    /// <summary>Where the held track lands — counted from the rows whose centres lie below the pointer</summary>
    private int TrackSlotAt(Line held, double y) =>
        _lines.Count(line => !ReferenceEquals(line, held) && RowTop(line) + RowHeight(line) / 2 > y);

    /// <summary>Carries a held track with the pointer once it has travelled a few pixels. Before that nothing changes, so a click that never budges changes nothing at all.</summary>
    private void CarryTrack(Point point)
    {
        var line = _trackHeld;
        // Below 4 pixels of travel from the press nothing is set; once moved, any later small move
        // still updates the target slot.
        if (line is null || !_lines.Contains(line)
            || (!_trackMoved && Math.Abs(point.Y - _trackPressY) < 4)) return;

        _trackMoved = true;
        _trackTo = TrackSlotAt(line, point.Y);
        Cursor = new Cursor(StandardCursorType.SizeNorthSouth);
        InvalidateVisual();
    }

    /// <summary>
    /// Moves a track to another place in the order and commits it, so one undo takes it back whole.
    /// </summary>
    public bool MoveTrack(int track, int to)
    {
        // Both indices must be inside the list and differ, and moves are refused while not
        // trimming.
        if (track < 0 || track >= _lines.Count || to < 0 || to >= _lines.Count || to == track ||
            !_trimming) return false;

        var line = _lines[track];
        // Removing before inserting means `to` is a place in the list as it stands after the
        // removal.
        _lines.RemoveAt(track);
        _lines.Insert(to, line);
        if (_deep == 0) _line = Bottom;
        Settle();

        Height = WantedHeight;
        ScrollRows(0);
        LayersChanged(); // Every layer is rebuilt under the new order
        Raise(() => Committed?.Invoke());
        return true;
    }

    /// <summary>Whether a drag left a track somewhere new, which is only decided once it has travelled: a press in place changes nothing.</summary>
    private bool PutTrack()
    {
        var line = _trackHeld;
        var to = _trackTo;
        var carried = _trackMoved;
        // The drag state is reset before the move, so it is cleared whether or not the move is
        // accepted.
        _trackHeld = null;
        _trackTo = -1;
        _trackMoved = false;

        return carried && line is not null && _lines.Contains(line)
            && MoveTrack(_lines.IndexOf(line), to);
    }

    /// <summary>THE CARRIED TRACK — a shaded, outlined box over the held track's row while it is dragged.</summary>
    private void DrawTrackCarried(DrawingContext context)
    {
        if (_dragging != Dragging.Track || !_trackMoved || _trackHeld is not { } line || !_lines.Contains(line)) return;

        var row = RowRect(line);
        context.DrawRectangle(
            new SolidColorBrush(Colors.Black, 0.25),
            new Pen(Palette.Accent, 2),
            new RoundedRect(new Rect(1, row.Y + 1, Math.Max(Right - 2, 1), Math.Max(row.Height - 2, 1)), 4));
    }

    /// <summary>THE LANDING MARK — a line across the rows where the held track will land, with an arrow head at its left end.</summary>
    private void DrawTrackLanding(DrawingContext context)
    {
        if (_dragging != Dragging.Track || !_trackMoved || _trackHeld is not { } held || !_lines.Contains(held)) return;

        var kept = _lines.Where(line => !ReferenceEquals(line, held)).ToList();
        if (kept.Count == 0 || _trackTo < 0 || _trackTo == _lines.IndexOf(held)) return;

        // A slot inside the kept rows puts the mark just below that row's bottom; the slot past
        // the last puts it just above the last kept row's top.
        var y = _trackTo < kept.Count
            ? RowTop(kept[_trackTo]) + RowHeight(kept[_trackTo]) + 1
            : RowTop(kept[^1]) - 1;
        // The mark is clamped to one pixel outside the visible band on each side and rounded to a
        // whole pixel.
        y = Math.Round(Math.Clamp(y, 22 - 1, 22 + RowsShown + 1));
        context.DrawLine(new Pen(Palette.Accent, 3), new Point(0, y), new Point(Right, y));
        var arrow = new StreamGeometry();
        using (var geometry = arrow.Open())
        {
            geometry.BeginFigure(new Point(0, y - 6), isFilled: true);
            geometry.LineTo(new Point(8, y));
            geometry.LineTo(new Point(0, y + 6));
            geometry.EndFigure(true);
        }
        context.DrawGeometry(Palette.Accent, null, arrow);
    }

    /// <summary>THE HEAD KEYS — each line's number where there are several lines, and every key's icon in its square, the hovered one on a faint backing and at full strength</summary>
    private void DrawHeads(DrawingContext context)
    {
        if (_headerWidth <= 0 || !_trimming) return; // The keys went away with the rest of the lane
        // Numbers are drawn only when there is more than one line, since a lone line needs none.
        if (_lines.Count > 1)
            for (var i = 0; i < _lines.Count; i++)
            {
                var row = RowRect(_lines[i]);
                DrawHeadNumber(context, row, i + 1, _lines[i].Hidden);
            }

        var typeface = new Typeface(Icons.Font);
        foreach (var (key, line, lane, rect) in HeadKeys())
        {
            var active = _headKeyHover == (key, line, lane);
            if (active)
                context.DrawRectangle(new SolidColorBrush(Ink, 0.1), null, new RoundedRect(rect.Inflate(2), 3));

            var glyph = key switch
            {
                HeadKey.Hide => "\uE883",
                HeadKey.Mute => line.IsMuted(lane) ? "\uF113" : "\uF109",
                HeadKey.Solo => "\uE9FF",
                HeadKey.Fold => line.Folded ? "\uE48E" : "\uE488",
                HeadKey.Gear => active ? "\uF00F" : KindGlyph(line),
                _ => "",
            };
            // Hidden and muted keys are drawn at 0.28 whatever the hover; otherwise hovered keys
            // and a solo that is on are full, the gear 0.62 and the rest 0.5.
            var present = key == HeadKey.Hide && line.Hidden
                || key == HeadKey.Mute && line.IsMuted(lane)
                || key == HeadKey.Gear && line.Hidden ? 0.28 : active || key == HeadKey.Solo && Alone(line, lane) ? 1.0 : key == HeadKey.Gear ? 0.62 : 0.5;
            // The glyph size is capped at the square's height, so the 12-high fold key gets a 12
            // glyph.
            var size = Math.Min(rect.Height, key == HeadKey.Gear ? 15 : 14);
            var text = new FormattedText(glyph, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, typeface, size, new SolidColorBrush(Ink, present));

            // The gear is centred by its ink, the other keys by the text's height
            var inkTop = key == HeadKey.Gear
                ? rect.Center.Y - Icons.InkAt(glyph, size).Center.Y
                : rect.Y + (rect.Height - text.Height) / 2;
            context.DrawText(text, new Point(rect.X + (rect.Width - text.Width) / 2, inkTop));
            // A hidden line's eye gets a stroke from its bottom left to its top right.
            if (key == HeadKey.Hide && line.Hidden)
                context.DrawLine(new Pen(new SolidColorBrush(Ink, 0.7), 1.3, lineCap: PenLineCap.Round),
                    new Point(rect.X + 2, rect.Bottom - 2), new Point(rect.Right - 2, rect.Y + 2));
        }
    }

    /// <summary>THE TAG'S GLYPH — the symbol for the kind of line</summary>
    private string KindGlyph(Line line) => ReferenceEquals(line, _inputsLine) ? "\uEAB1"
        : ReferenceEquals(line, _webcamLine) ? "\uF519" : "\uE51C";

    /// <summary>A small number at the head's left, faint when the line is hidden</summary>
    private void DrawHeadNumber(DrawingContext context, Rect row, int number, bool dim)
    {
        var text = new FormattedText(number.ToString(System.Globalization.CultureInfo.InvariantCulture),
            System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(TextElement.GetFontFamily(this), weight: FontWeight.SemiBold), 11, new SolidColorBrush(Ink, dim ? 0.25 : 0.5));

        // A short row centres the number; a taller one keeps it near its top
        var shown = row.Height < 30 ? row.Y + (row.Height - text.Height) / 2 : row.Y + 6;
        // The number is centred about x = 12 and rounded to whole pixels.
        context.DrawText(text, new Point(Math.Round(12 - text.Width / 2), Math.Round(shown)));
    }

    /// <summary>THE ADD KEY — at the top of the head lane, brighter under the pointer</summary>
    private void DrawAddKey(DrawingContext context)
    {
        if (AddKey is not { } key) return;

        if (_addHover)
            context.DrawRectangle(new SolidColorBrush(Colors.White, 0.12), null,
                new RoundedRect(key.Inflate(1), 3));

        var text = new FormattedText("\uE00D", System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, new Typeface(Icons.Font), 12, new SolidColorBrush(Ink, _addHover ? 1 : 0.7));
        context.DrawText(text, new Point(key.X + (key.Width - text.Width) / 2, key.Y + (key.Height - text.Height) / 2));
    }
    #endregion
}
