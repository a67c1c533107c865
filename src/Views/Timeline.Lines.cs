/*
 * Holds several lines of clips and treats one of them as the bottom line: the first line with a
 * clip that is not only sound, or else the first line. Most members read the line being worked on
 * through _line, which is the bottom line except while On runs an action on another line. On can
 * nest. When the outermost call returns, it does any tidy that was put off and fires the events
 * that Raise queued while another line was current. Clips, picking, PicturesAt and the
 * waiting-caption shading use the current line, while PicturePaths, PicturesBetween and AllPieces
 * read every line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;

namespace Garmeza.Gui.Views;

/// <summary>A strip of the take: a bottom track with lanes of clips and sound above it.</summary>
public sealed partial class Timeline : Control
{
    /// <summary>The strip's height were the film row this tall.</summary>
    public double HeightWithFilmRow(double row)
    {
        // WantedHeight is derived from _filmRow, so the field is swapped briefly to measure
        // another row height and then put back, without relayout or repaint.
        double was = _filmRow;
        _filmRow = row;
        double height = WantedHeight;
        _filmRow = was;
        return height;
    }

    /// <summary>Height of a row of film, whole pixels between 46 and 90.</summary>
    public double FilmRow
    {
        get => _filmRow;
        set
        {
            // The value is floored, then clamped to 46–90. For example, 95.7 floors to 95 and
            // clamps to 90, while 30 becomes 46.
            double row = Math.Clamp(Math.Floor(value), 46, 90);
            // Both heights are whole numbers, so a difference under half a pixel means they are
            // equal, and nothing is laid out again.
            if (Math.Abs(row - _filmRow) < .5) return;
            _filmRow = row;
            Height = WantedHeight;
            ScrollRows(0);
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Follows the current line: 22 when it is folded, 28 when Slim says so, otherwise the film row
    /// height.
    /// </summary>
    private double PictureBand => _line.Folded ? 22 : Slim(_line) ? 28 : FilmRow;

    /// <summary>Whether the drag moves an edge of a clip.</summary>
    private bool OnAnEdge => _dragging is Dragging.TrimStart or Dragging.TrimEnd
        or Dragging.StretchStart or Dragging.StretchEnd;

    /// <summary>Whether the drag moves the end edge of a clip.</summary>
    private bool AtTheEnd => _dragging is Dragging.TrimEnd or Dragging.StretchEnd;

    /// <summary>Where the words of a read caption wait, and the words to show there; none without spans.</summary>
    public void SetCaptionsWaiting(IReadOnlyList<(double From, double To)> spans, string words, bool moving)
    {
        // A null list is treated as no spans, so clearing and an empty list lead to the same
        // state.
        var unchanged = spans ?? Array.Empty<(double, double)>();
        // Spans are compared with a 0.05 tolerance (see SameSpans), so small drifts in the
        // reported times do not cause a repaint.
        if (SameSpans(unchanged, _saidWaiting) && words == _saidWaitingWords && moving == _saidWaitingMoves) return;   // nothing changed

        _saidWaiting = unchanged;
        // Words and movement are only kept while there is at least one span, so an empty span list
        // always clears both.
        _saidWaitingWords = unchanged.Count == 0 ? null : words;
        _saidWaitingMoves = moving && unchanged.Count > 0;

        // While words wait, the part they wait on is there moving for as long as playback does.
        if (_saidWaitingMoves)
        {
            if (_saidWaitingBeat == null)
            {
                // The timer is created once and reused. Its 40 ms beat matches the hatch offset in
                // DrawCaptionsWaiting, which moves one pixel every 40 ms.
                _saidWaitingBeat = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
                // Ticks repaint only while the captions row exists and the control is visible, so
                // a hidden strip does no drawing work.
                _saidWaitingBeat.Tick += (_, _) => { if (HasCaptionsRow && IsEffectivelyVisible) InvalidateVisual(); };
            }
            _saidWaitingBeat.Start();
        }
        else
        {
            _saidWaitingBeat?.Stop();
        }

        InvalidateVisual();
    }

    private static bool SameSpans(IReadOnlyList<(double From, double To)> one, IReadOnlyList<(double From, double To)> two)
    {
        if (one.Count != two.Count) return false;
        for (int i = 0; i < one.Count; i++)
            if (Math.Abs(one[i].From - two[i].From) > .05 || Math.Abs(one[i].To - two[i].To) > .05) return false;
        return true;
    }

    /// <summary>Where the waiting spans fall on the strip within each press, sorted.</summary>
    private List<(double From, double To)> WaitingOnStrip((double Left, double Right)[] drawn)
    {
        var waiting = new List<(double, double)>();
        // The loop stops at once when no spans wait, and it returns an empty list.
        for (int i = 0; i < _pieces.Count && _saidWaiting.Count > 0; i++)
        {
            var piece = _pieces[i];
            if (!Pressing(piece)) continue;
            double head = drawn[i].Left;
            // Bounds from PressesSpanOf clip the mapped span, so a span never reaches outside the
            // part of the strip that this press keeps.
            var (keepLeft, keepRight) = PressesSpanOf(i, drawn);
            foreach (var (from, to) in _saidWaiting)
            {
                if (to <= piece.In || from >= piece.Out) continue;            // does not touch this press

                // Source seconds are mapped to strip time by dividing the distance from In by
                // Speed. For example, with In 10, Out 20, Speed 2 and a head at 100, the span (12,
                // 30) becomes (101, 105), because its end is first cut to Out.
                double left = Math.Max(head + (from - piece.In) / piece.Speed, keepLeft);
                double right = Math.Min(head + (Math.Min(to, piece.Out) - piece.In) / piece.Speed, keepRight);
                if (right > left) waiting.Add((left, right));
            }
        }
        // Tuples sort by From and then To, so the spans come out from left to right.
        waiting.Sort();
        return waiting;
    }

    /// <summary>What the words for later wait behind, as the strip draws them, for the tests.</summary>
    public (int Chips, string? Words, bool Moves) CaptionsWaitingForTest =>
        (_saidWaiting.Count, _saidWaitingWords, _saidWaitingMoves);

    /// <summary>Shades and hatches the waiting spans, the hatching moving while playback does; with words, draws
    /// them once in a chip past the gear.</summary>
    private void DrawCaptionsWaiting(DrawingContext context, Rect block, Rect row,
        List<(double From, double To)> spans, bool words, ref bool said)
    {
        var pen = new Pen(new SolidColorBrush(CaptionsColour, .32), 3, lineCap: PenLineCap.Flat, lineJoin: PenLineJoin.Miter);
        // The hatch phase advances one pixel per 40 ms and wraps every 10 pixels, which is the
        // hatch spacing, so the stripes appear to slide continuously.
        var start = _saidWaitingMoves ? Environment.TickCount64 / 40.0 % 10 : 0;
        foreach (var (a, b) in spans)
        {
            // Span ends are converted to pixels and cut to the block. Spans under a pixel wide, or
            // wholly outside the visible row, are skipped.
            double left = Math.Max(X(a), block.X), right = Math.Min(X(b), block.Right);
            if (right - left < 1 || right < row.X || left > row.Right) continue;

            if (!words)
            {
                var part = new Rect(left, block.Y, right - left, block.Height);
                context.DrawRectangle(new SolidColorBrush(Colors.Black, .18), null, part);
                // The first stripe starts one block height, rounded down to the 10-pixel grid,
                // left of the visible edge, so diagonals starting outside still cross into the
                // part. For example, a left edge of 123 with height 28 starts at 90 plus the
                // phase.
                using (context.PushClip(part))                                             // the band never steps outside its row
                    for (double x = Math.Floor((Math.Max(left, row.X) - block.Height) / 10) * 10 + start; x < Math.Min(right, row.Right); x += 10)
                        context.DrawLine(pen, new Point(x, block.Bottom), new Point(x + block.Height, block.Y));
                // While playback moves, a 2-pixel bar marks the span's left edge, but only when
                // that edge lies inside both the block and the row.
                if (_saidWaitingMoves && left > block.X + 1 && left >= row.X)
                    context.DrawRectangle(new SolidColorBrush(CaptionsColour, .9), null, new Rect(Math.Round(left) - 1, block.Y + 2, 2, block.Height - 4));
            }
            else if (!said && _saidWaitingWords is { Length: > 0 } line)
            {
                var typeface = new Typeface(TextElement.GetFontFamily(this), weight: FontWeight.Medium);
                double chip = Math.Max(left, row.X) + 6;
                // If the gear icon overlaps the span horizontally, the chip starts 6 pixels past
                // the gear instead of 6 pixels into the span.
                if (_captionsGear is { } gear && gear.Right + 6 > chip && gear.X < right) chip = gear.Right + 6;
                double room = Math.Min(right, row.Right) - chip - 6;                     // the part's room left for them
                // Spans with less than 40 pixels of room are passed over, so the words may land in
                // a later, wider span.
                if (room < 40) continue;

                // The text is kept to one line and trimmed with an ellipsis to the room minus the
                // chip's 8 pixels of padding.
                var text = new FormattedText(line, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    typeface, 10, Brushes.White) { MaxTextWidth = room - 8, MaxLineCount = 1,
                    Trimming = TextTrimming.CharacterEllipsis };
                double height = Math.Ceiling(text.Height) + 2;
                // The chip is centred vertically in the block and rounded to whole pixels. It is 8
                // pixels wider and 2 pixels taller than the text, which sits 4 pixels in and 1
                // pixel down.
                var paint = new Rect(Math.Round(chip), Math.Round(block.Y + (block.Height - height) / 2),
                    Math.Ceiling(text.Width) + 8, height);
                context.DrawRectangle(new SolidColorBrush(Colors.Black, .65), null, new RoundedRect(paint, 3));
                context.DrawText(text, new Point(paint.X + 4, paint.Y + 1));
                said = true;
            }
        }
    }

    /// <summary>The read captions' chips on the bottom line, for the tests.</summary>
    public IReadOnlyList<(double Left, double Right, string Text)> CaptionChipsForTest => On(Bottom, () =>
    {
        // Runs inside On(Bottom, …) so the chips are laid out against the bottom line.
        LaySaidChips(Drawn());
        return _saidChips.Select(chip => (chip.From, chip.To, chip.Text)).ToList();
    });

    /// <summary>The line worked on: the bottom one unless inside <see cref="On{T}"/>.</summary>
    private Line _line
    {
        // Outside On the depth is zero, so reads always return the bottom line, and a write only
        // takes effect once On raises the depth.
        get => _deep <= 0 ? Bottom : _working;
        set => _working = value;
    }

    /// <summary>
    /// The bottom line is worked out once and cached. Settle recomputes it when lines change.
    /// </summary>
    private Line Bottom => _main ??= MainLine();

    /// <summary>The first line holding a clip that is not only sound; else the first line.</summary>
    private Line MainLine()
    {
        foreach (var line in _lines)
            foreach (var piece in line.Pieces)
                if (!piece.Sound) return line;
        // Falls back to the first line, so at least one line must exist. Tidy never removes the
        // last one.
        return _lines[0];
    }

    private void Settle()
    {
        var main = MainLine();
        // Nothing happens unless the main line is a different object from the cached one.
        if (ReferenceEquals(main, _main)) return;
        bool had = _main != null;
        _main = main;
        if (_deep == 0) _line = main;
        // A seek at the current position is announced again only when the main line changes, not
        // when it is found for the first time.
        if (had) SaySeek(_position, false);
    }

    private int BaseIndex => _lines.IndexOf(Bottom);

    private List<Piece> _pieces => _line.Pieces;

    private IEnumerable<Piece> AllPieces => _lines.SelectMany(line => line.Pieces);

    private List<Line> Others
    {
        get
        {
            var main = Bottom;
            // Lines are compared by reference, so the bottom line is left out even if another line
            // equals it.
            return _lines.Where(line => !ReferenceEquals(line, main)).ToList();
        }
    }

    private IEnumerable<Piece> Overs => Others.SelectMany(line => line.Pieces);

    private Line? LineOf(Piece? piece) =>
        piece == null ? null : _lines.FirstOrDefault(line => line.Pieces.Contains(piece));

    /// <summary>Runs on another line; what it says is held until the bottom line is back.</summary>
    private T On<T>(Line line, Func<T> act)
    {
        var was = _line;
        _line = line;
        _deep++;
        try
        {
            // The action runs with _line set to the given line. The finally block restores state
            // even if the action throws.
            return act();
        }
        finally
        {
            _deep--;
            // When nested, the outer call's line is restored if it still exists. Otherwise, and
            // always at the outermost level, the bottom line is used.
            _line = _deep > 0 && _lines.Contains(was) ? was : Bottom;
            if (_deep == 0)
            {
                // At the outermost level, a tidy that was put off runs first, and then queued
                // events fire, so listeners see the tidied lines.
                if (_untidy) Tidy();
                Say();
            }
        }
    }

    private void On(Line line, Action act) => On(line, () =>
    {
        act();
        return true;
    });

    private void Raise(Action say)
    {
        // Events raised while the bottom line is current fire at once. Others are queued until On
        // returns to the bottom line.
        if (ReferenceEquals(_line, Bottom))
        {
            say();
            return;
        }
        _held.Add(say);
    }

    private void SaySeek(double at, bool scrubbing) => Raise(() => SeekRequested?.Invoke(at, scrubbing));

    private void SayScrubbing(bool on) => Raise(() => Scrubbing?.Invoke(on));

    private void SayLane(int lane) => Raise(() => LaneChanged?.Invoke(lane));

    private void Say()
    {
        if (_deep > 0 || _held.Count == 0 || !ReferenceEquals(_line, Bottom)) return;
        // The queue is copied and cleared before invoking, so handlers that raise again do not
        // change the list being looped over.
        var held = _held.ToArray();
        _held.Clear();
        foreach (var say in held) say();
    }

    public T OnPicked<T>(Func<T> act) => On(ActiveLine, act);

    public void OnPicked(Action act) => On(ActiveLine, act);

    /// <summary>The line of the picked clip or gap, else the line last pressed, else the bottom one.</summary>
    private Line ActiveLine =>
        LineOf(_picked) ?? LineOf(_gapPicked)
        ?? (_pressedLine is { } pressed && _lines.Contains(pressed) ? pressed : Bottom);

    public bool ActiveIsMain => ReferenceEquals(ActiveLine, Bottom);

    public int MainTrack => BaseIndex;

    public int PieceCountOnEveryTrack => AllPieces.Count();

    /// <summary>Drops empty lines that were not added on purpose; waits while on another line or dragging.</summary>
    private void Tidy()
    {
        // Removing lines while nested or mid-drag would change the lines in use, so the tidy is
        // only marked as pending.
        if (_deep > 0 || _dragging != Dragging.None)
        {
            _untidy = true;
            return;
        }
        _untidy = false;
        // Goes from the end so that removals do not shift indices not yet visited, and always
        // keeps at least one line. Lines marked Added stay even when empty.
        for (int i = _lines.Count - 1; i >= 0 && _lines.Count > 1; i--)
            if (_lines[i].Pieces.Count == 0 && !_lines[i].Added) _lines.RemoveAt(i);
        // Removing lines can change which line is main, so the cache is refreshed before the
        // current line is reset.
        Settle();
        _line = Bottom;
        Height = WantedHeight;
        InvalidateVisual();
    }

    /// <summary>
    /// Gives -1 outside trimming, and also when the picked piece is on another line, because the
    /// index comes from the current line only.
    /// </summary>
    public int SelectedPiece => _picked == null || !_trimming ? -1 : _pieces.IndexOf(_picked);

    public void PickAt(double at)
    {
        int index = PieceAt(at);
        // When trimming, a click on a piece that is already one of several picked keeps the whole
        // selection.
        if (_trimming && index >= 0 && IsPicked(_pieces[index]) && PickedCount > 1) return;
        // Pieces can only be picked while trimming. Otherwise the click clears the pick.
        Pick(_trimming && index >= 0 ? _pieces[index] : null);
    }

    /// <summary>Picks what is under the point; the moment it points at, snapped to a mark nearby.</summary>
    public double PickUnder(Point point)
    {
        // The special rows (inputs, webcam, captions) belong to the bottom line. A point over no
        // line falls back to the active line.
        var line = LineAtY(point.Y)
                   ?? (OnInputsRow(point.Y) || OnWebcamRow(point.Y) || OnCaptionsRow(point.Y) ? Bottom : ActiveLine);
        _pressedLine = line;
        double raw = Seconds(point.X);
        // Picking runs on the pressed line, so PieceAt and Pick see that line's pieces, and
        // LayerPicked is held until the bottom line is current again.
        On(line, () => PickAt(raw));
        var (mark, at) = NearestOf(_marks, point.X, point.Y);
        // NearestOf returns a negative index when no mark is close enough, and the unsnapped time
        // is returned in that case.
        return mark < 0 ? raw : at;
    }

    private void Pick(Piece? piece)
    {
        var was = _picked;
        bool hadAlso = _alsoPieces.Count > 0;
        bool hadRow = _inputsPicked || _webcamPicked || _captionsPicked;
        _picked = piece;
        _gapPicked = null;
        _alsoPieces.Clear();
        _inputsPicked = false;
        _webcamPicked = false;
        _captionsPicked = false;
        InvalidateVisual();
        // LayerPicked fires only when something changed: a different piece by reference, or extra
        // picks or a row pick that were just cleared.
        if (!ReferenceEquals(was, piece) || hadAlso || hadRow) Raise(() => LayerPicked?.Invoke());
    }

    public bool Snapping { get; set; } = true;

    private bool SnapsNow => Snapping && !_unsnapped;

    public bool Blade
    {
        set
        {
            _blade = value;
            Cursor = new Cursor(value ? StandardCursorType.Cross : StandardCursorType.Hand);
            InvalidateVisual();
        }
    }

    public event Action? Committed;

    public IReadOnlyList<Clip> Clips => Enumerable.Range(0, _pieces.Count).Select(ClipOf).ToList();

    private Clip ClipOf(int index)
    {
        var piece = _pieces[index];
        // The current line's piece is copied into a Clip. The overlap comes from Overlap(index),
        // the levels are sized to the lane count, and a missing link is written as id 0.
        return new Clip(piece.In, piece.Out, piece.Speed, piece.Window, Overlap(index), piece.At,
            piece.HeardLevels(_lanes.Count), piece.FadeIn, piece.FadeOut, piece.Picture, piece.Opacity, piece.Place,
            piece.Hidden?.ToArray(), piece.Sound, piece.Silent, piece.Lane, piece.Id, piece.Link?.Id ?? 0, piece.Turns,
            piece.Shaped?.Select(pair => (pair.Key, pair.Value)).ToArray(), piece.Backdrop, piece.Words,
            piece.Backdrops?.Select(pair => (pair.Key, pair.Value)).ToArray(), piece.Text, piece.Ink);
    }

    private static Piece PieceOf(Clip clip)
    {
        // Clip values are normalised on the way in: negative starts become 0, a speed that is not
        // positive becomes 1, negative fades become 0, and opacity is clamped to 0–1.
        var piece = new Piece { At = Math.Max(0, clip.At), In = clip.In, Out = clip.Out };
        piece.Speed = clip.Speed > 0 ? clip.Speed : 1;
        piece.Window = clip.Window;
        piece.Levels = clip.Levels?.ToArray();
        piece.FadeIn = Math.Max(0, clip.FadeIn);
        piece.FadeOut = Math.Max(0, clip.FadeOut);
        piece.Picture = clip.Picture;
        piece.Opacity = Math.Clamp(clip.Opacity, 0, 1);
        piece.Place = clip.Place;
        piece.Hidden = clip.Hidden != null && clip.Hidden.Length > 0 ? clip.Hidden.ToArray() : null;
        // Sound, Silent and a lane other than -1 only apply to clips without a picture, and Silent
        // never applies to a sound clip. Lanes below -1 are raised to -1.
        piece.Sound = clip.Sound && clip.Picture == null;
        piece.Silent = clip.Silent && !clip.Sound && clip.Picture == null;
        piece.Lane = clip.Sound && clip.Picture == null ? Math.Max(clip.Lane, -1) : -1;
        // Any whole number is brought into 0–3. For example, -1 gives (-1 + 4) % 4 = 3 and 5 gives
        // 1. Sound clips always get 0.
        piece.Turns = clip.Sound ? 0 : (clip.Turns % 4 + 4) % 4;
        piece.Shaped = clip.Shaped != null && clip.Shaped.Length > 0
            ? clip.Shaped.GroupBy(pair => pair.Item1).ToDictionary(group => group.Key, group => group.Last().Item2)
            : null;
        piece.Backdrop = clip.Backdrop && !clip.Sound;
        piece.Backdrops = clip.Backdrops != null && clip.Backdrops.Length > 0 && !clip.Sound
            ? clip.Backdrops.GroupBy(pair => pair.Item1).ToDictionary(group => group.Key, group => group.Last().Item2)
            : null;
        piece.Words = clip.Picture == null ? null : clip.Words;
        // Words and ink only apply to picture clips, and text also requires words.
        piece.Text = clip.Picture != null && clip.Words != null ? clip.Text : null;
        piece.Ink = clip.Picture == null ? null : clip.Ink;
        return piece;
    }

    /// <summary>A still picture shown for the given seconds.</summary>
    public static Clip PictureClip(string path, double seconds = 10) =>
        new Clip(3600, 3600 + seconds, 1, null, 0, 0, null, 0, 0, path, 1, null, null, false, false, -1, 0, 0, 0,
            null, false, null, null, null, null);

    public bool IsPicture(int index) => index >= 0 && index < _pieces.Count && _pieces[index].Picture != null;

    public bool HasPictures => AllPieces.Any(piece => piece.Picture != null);

    /// <summary>Every picture used, the bottom line's first, then the others' by start.</summary>
    public IReadOnlyList<string> PicturePaths =>
        Bottom.Pieces.Select(piece => piece.Picture).OfType<string>()
            .Concat(Overs.OrderBy(piece => piece.At).Select(piece => piece.Picture).OfType<string>())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    public IReadOnlyList<string> PicturesBetween(double from, double to) =>
        AllPieces.Where(piece => piece.Picture != null && piece.End > from && piece.At < to)
            .OrderBy(piece => piece.At)
            .Select(piece => piece.Picture!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    public bool HasLaidPieces => LaidPieces().Any(one => Plays(one.Item2));

    public Func<string, IImage?>? PictureThumb { get; set; }

    /// <summary>The pictures showing at a moment, each with how far it has faded in or out.</summary>
    public IReadOnlyList<(string Path, double Opacity)> PicturesAt(double at)
    {
        var shown = new List<(string Path, double Opacity)>();
        for (int i = 0; i < _pieces.Count; i++)
        {
            var piece = _pieces[i];
            if (piece.Picture == null || !Plain(piece)) continue;
            // A piece is last when no piece follows it, or when the next one starts more than half
            // a millisecond after it ends.
            bool last = i == _pieces.Count - 1 || _pieces[i + 1].At > piece.End + .0005;
            if (at < piece.At - .0005 || at > piece.End + .0005) continue;
            // Exactly at a boundary with a following adjacent piece, only the next piece is shown.
            // A last piece stays shown up to its end.
            if (at >= piece.End - .0005 && !last) continue;

            double opacity = 1;
            double overlap = Overlap(i);
            // Fades in over its overlap. For example, with an overlap of 1 and At of 5, the moment
            // 5.25 gives an opacity of 0.25.
            if (overlap > .0005 && at < piece.At + overlap)
                opacity *= Math.Max(0, at - piece.At) / overlap;
            // The fade-out is only applied when the next piece is not a picture. A following
            // picture is listed with its own fade-in, while this one stays at full opacity.
            if (i + 1 < _pieces.Count && _pieces[i + 1].Picture == null)
            {
                double next = Overlap(i + 1);
                if (next > .0005 && at > _pieces[i + 1].At)
                    opacity *= 1 - Math.Min(at - _pieces[i + 1].At, next) / next;
            }
            shown.Add((piece.Picture, Math.Clamp(opacity, 0, 1)));
        }
        return shown;
    }
}
