using System.Globalization;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Garmeza.Gui;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>The heavy timeline: rulers, media rows, stacked inputs, markers, trim band, playhead.</summary>
public sealed partial class Timeline : Control
{
    /// <summary>Runs <paramref name="work"/> as if the timeline were only <paramref name="from"/>–<paramref name="to"/> long.</summary>
    public T OnRange<T>(double from, double to, Func<T> work)
    {
        // The piece lists and each piece's timing fields are snapshotted here, because the trim
        // below edits them in place. The finally block puts them back even if work() throws.
        List<(Line Line, List<Piece> Pieces)> sets = _lines.Select(line => (line, line.Pieces.ToList())).ToList();
        List<(Piece Piece, double At, double In, double Out, double FadeIn, double FadeOut)> pieces =
            AllPieces.Select(piece => (piece, piece.At, piece.In, piece.Out, piece.FadeIn, piece.FadeOut)).ToList();
        (var inputs, var webcam, var captions) = (_inputsParts.State(), _webcamParts.State(), _captionsParts.State());
        Line held = _line;
        // These counters are raised before the try and lowered in finally, so they stay balanced
        // around work().
        _deep++;
        _borrowed++;
        _line = held;
        try
        {
            foreach (Line line in _lines)
            {
                // Pieces lying wholly outside the range, within half a millisecond, are dropped so
                // that no zero-length sliver survives the trim.
                line.Pieces.RemoveAll(piece => piece.End <= from + 0.0005 || piece.At >= to - 0.0005);
                foreach (Piece piece in line.Pieces)
                {
                    if (piece.At < from)
                    {
                        double cut = from - piece.At;
                        // Source time moves at Speed times timeline time, so trimming one timeline
                        // second off the front skips Speed seconds of source. The fade-in shrinks
                        // by the part cut away and never drops below zero.
                        piece.In += cut * piece.Speed;
                        piece.FadeIn = Math.Max(0, piece.FadeIn - cut);
                        piece.At = from;
                    }
                    if (piece.End > to)
                    {
                        double cut = piece.End - to;
                        piece.Out -= cut * piece.Speed;
                        piece.FadeOut = Math.Max(0, piece.FadeOut - cut);
                    }
                    // Piece positions are shifted so the range starts at zero, and work() sees the
                    // range as a whole timeline.
                    piece.At -= from;
                }
            }
            _inputsParts.Within(from, to);
            _webcamParts.Within(from, to);
            _captionsParts.Within(from, to);
            return work();
        }
        finally
        {
            // Membership is restored first and the field values after it. Pieces the trim removed
            // also get their timings back from the snapshot.
            foreach ((Line line, List<Piece> members) in sets)
            {
                line.Pieces.Clear();
                line.Pieces.AddRange(members);
            }
            foreach ((Piece piece, double at, double @in, double @out, double fadeIn, double fadeOut) in pieces)
            {
                piece.At = at;
                piece.In = @in;
                piece.Out = @out;
                piece.FadeIn = fadeIn;
                piece.FadeOut = fadeOut;
            }
            _inputsParts.Restore(inputs);
            _webcamParts.Restore(webcam);
            _captionsParts.Restore(captions);
            _deep--;
            _borrowed--;
            _line = held;
        }
    }

    /// <summary>The kept range as a band over the rows behind: the dropped ends dim, the edges marked.</summary>
    void DrawRangeBand(DrawingContext context)
    {
        if (!_trimming || Range is not (double from, double to)) return;
        double left = X(from), right = X(to), bandLeft = RowsLeft, bandRight = RowsLeft + RowsWidth;
        if (right < bandLeft || left > bandRight) return;
        Color accent = (Palette.Accent as ISolidColorBrush)?.Color ?? Color.FromRgb(255, 96, 0);
        using (context.PushClip(new Rect(bandLeft, 0, RowsWidth, 20)))
        {
            context.DrawRectangle(new SolidColorBrush(accent, 0.08), null,
                new Rect(left, 0.5, Math.Max(right - left, 1), 19));
            context.DrawRectangle(Palette.Accent, null, new Rect(left, 18, Math.Max(right - left, 1), 2));
            // Two flags hanging off the ruler, like the marker the head wears: the line alone did
            // not show where the range began or ended, and only a hover told you which was which.
            foreach ((double edge, bool atStart) in new[] { (left, true), (right, false) })
            {
                bool editing = _dragging == (atStart ? Dragging.RangeStart : Dragging.RangeEnd)
                    || _rangeHover == (atStart ? Dragging.RangeStart : Dragging.RangeEnd);
                var flag = new StreamGeometry();
                using (StreamGeometryContext draw = flag.Open())
                {
                    double reach = atStart ? 5 : -5, low = 0.5, high = 19.5;
                    double notch = editing ? 3.0 : 2;
                    double inward = atStart ? notch : -notch;
                    draw.BeginFigure(new Point(edge, low), true);
                    draw.LineTo(new Point(edge + reach, low));
                    draw.LineTo(new Point(edge + reach, low + notch));
                    draw.LineTo(new Point(edge + inward, low + notch));
                    draw.LineTo(new Point(edge + inward, high - notch));
                    draw.LineTo(new Point(edge + reach, high - notch));
                    draw.LineTo(new Point(edge + reach, high));
                    draw.LineTo(new Point(edge, high));
                    draw.EndFigure(true);
                }
                context.DrawGeometry(Palette.Accent, null, flag);
            }
        }
    }

    /// <summary>The dropped ends above the media rows, drawn over them the way the underline is.</summary>
    void DrawRangeShade(DrawingContext context)
    {
        if (!_trimming || Range is not (double from, double to)) return;
        const double top = 22;
        double head = RowsLeft, tail = RowsLeft + RowsWidth;
        double bottom = top + RowsShown;
        double boundaryLeft = Math.Clamp(X(from), head, tail), boundaryRight = Math.Clamp(X(to), head, tail);
        IBrush shade = ActualThemeVariant == ThemeVariant.Light
            ? new SolidColorBrush(Colors.White, 0.6)
            : new SolidColorBrush(Colors.Black, 0.45);
        if (boundaryLeft > head) context.DrawRectangle(shade, null, new Rect(head, top, boundaryLeft - head, bottom - top));
        if (boundaryRight < tail) context.DrawRectangle(shade, null, new Rect(boundaryRight, top, tail - boundaryRight, bottom - top));
        // A line where the cut falls; dragging gives the handle the accent, the line only a hint.
        var mark = new Pen(new SolidColorBrush(Palette.Accent is ISolidColorBrush accent ? accent.Color : Color.FromRgb(255, 96, 0), 0.55));
        foreach (double edge in new[] { from, to })
        {
            if (!InView(edge)) continue;
            double at = Math.Round(X(edge)) + 0.5;
            context.DrawLine(mark, new Point(at, 20), new Point(at, bottom));
        }
    }

    /// <summary>The kept range's own length, floating in the band while it is dragged out like Select's words.</summary>
    void DrawRangeWords(DrawingContext context)
    {
        if (_dragging is not (Dragging.RangeStart or Dragging.RangeEnd or Dragging.RangeDraw)
            || Range is not (double from, double to)) return;
        DrawFloating(context, X((from + to) / 2), Clock(to - from), false);
    }

    /// <summary>Parent's tooltips go unshown while ours live, so the ruler hint lands on the timeline itself.</summary>
    void TipTheRange()
    {
        if (_rangeHover == _rangeTipped) return;
        _rangeTipped = _rangeHover;
        ToolTip.SetTip(this, _rangeHover != Dragging.None && Range is not null
            ? Language.Of("Drag to change the export range. Double-click the ruler to clear it.")
            : null);
    }

    /// <summary>The ruler's whole-range finger. Wide grab zone, and at the edge either finger still
    /// becomes a new selection: otherwise there is no gesture here that Zoom has not, and you have to
    /// zoom in first, just to mark a piece turned out two clicks wrong.</summary>
    Hit? RangeHit(Point point, KeyModifiers keys)
    {
        if (!_trimming || point.Y is < 0 or > 22 || point.X < RowsLeft - 7 || point.X > RowsLeft + RowsWidth + 7)
            return null;
        double near = InView(_position) ? Math.Abs(point.X - X(_position)) : double.MaxValue;
        if (Range is (double from, double to))
        {
            double headDistance = Math.Abs(point.X - X(from)), tailDistance = Math.Abs(point.X - X(to));
            double distance = Math.Min(headDistance, tailDistance);
            bool atStart = headDistance <= tailDistance;
            // Fuzzier when near the other finger, so you can still grab the playhead above them,
            // and only when it reads as the cut rather than a boundary between words.
            double across = atStart ? point.X - X(from) : X(to) - point.X;
            // An edge is grabbed within 7px when it is nearer than the playhead, or when the
            // pointer is at least 3px inside the range. Otherwise the press is left for the
            // playhead.
            if (distance <= 7 && (distance < near || across >= 3))
                return new Hit(atStart ? Dragging.RangeStart : Dragging.RangeEnd);
        }
        // With Shift held, a press away from either edge starts a new range.
        return keys.HasFlag(KeyModifiers.Shift) ? new Hit(Dragging.RangeDraw) : null;
    }

    void PressRange(Dragging what, Point point)
    {
        // The end is clamped at zero or more, so an empty timeline cannot produce an inverted
        // clamp range.
        double clicked = Math.Clamp(SecondsFree(point.X), 0, Math.Max(ContentEnd, 0));
        // An empty range that is redrawn to nothing is a click, not a selection: where it landed
        // counts as a seek, whichever ruler the click was taken from.
        _rangeClickSeek = Range is null && what != Dragging.RangeDraw ? SeekFrom(point.X, point.Y) : double.NaN;
        if (what == Dragging.RangeDraw)
        {
            _rangeAnchor = RangeSnap(clicked);
            _range = (_rangeAnchor, _rangeAnchor);
        }
        else
        {
            // With no range set, an edge drag begins from the whole content, and the opposite end
            // is held as the anchor.
            var current = Range ?? (0, ContentEnd);
            _rangeAnchor = what == Dragging.RangeStart ? current.To : current.From;
            _range = current;
        }
        _dragging = what;
        InvalidateVisual();
    }

    void DragRange(Point point)
    {
        double clicked = RangeSnap(Math.Clamp(SecondsFree(point.X), 0, Math.Max(ContentEnd, 0)));
        // Dragging past the anchor swaps which edge is moving, so From never exceeds To.
        _range = clicked < _rangeAnchor ? (clicked, _rangeAnchor) : (_rangeAnchor, clicked);
        _dragging = clicked < _rangeAnchor ? Dragging.RangeStart : Dragging.RangeEnd;
        InvalidateVisual();
    }

    void LetRange()
    {
        // A range that still covers the whole content, within half a frame at either end, was a
        // click rather than a selection: it is dropped, and the click seeks instead.
        bool click = _range is (double from, double to)
            && from <= FrameSeconds / 2 && to >= ContentEnd - FrameSeconds / 2;
        SetRange(click ? null : _range);
        if (click && !double.IsNaN(_rangeClickSeek))
        {
            // There are no words under the ruler, so the gesture is allowed to move the playhead:
            // it used to leave the click nowhere, which read as a dead control.
            Position = _rangeClickSeek;
            SaySeek(_rangeClickSeek, scrubbing: false);
        }
    }

    /// <summary>The blade's snap, in ruler seconds; it measures against where the rows start.</summary>
    double RangeSnap(double at) => Math.Clamp(BladeAt(at), 0, Math.Max(ContentEnd, 0));

    bool PressRuler(Point point, int clicks)
    {
        if (!_trimming || Range is not (double, double) || point.Y is < 0 or > 22 || point.X < RowsLeft || point.X > RowsLeft + RowsWidth)
            return false;
        _rulerWait?.Stop();
        // A double click clears the range. Any seek still pending from the first click is stopped
        // just above.
        if (clicks >= 2) { SetRange(null); return true; } // two clicks give the whole range back
        _pressX = point.X;
        _rulerSeek = SeekFrom(point.X, point.Y);
        _dragging = Dragging.RulerWait;
        return true;
    }

    void ScrubFromTheRuler(Point point)
    {
        // Up to 4px of movement still counts as a click, which is left to the double-tap wait.
        if (Math.Abs(point.X - _pressX) <= 4) return;
        // Once the finger has moved past a few pixels the press is a scrub, not a click.
        _dragging = Dragging.Scrub;
        SayScrubbing(true);
        Position = Seconds(point.X);
        SaySeek(Seconds(point.X), scrubbing: true);
        InvalidateVisual();
    }

    /// <summary>Waits the system's double-tap time to be sure the click is not the first of a pair.</summary>
    void WaitForASecondClick()
    {
        // When no platform setting is available, 500ms is used.
        TimeSpan wait = Application.Current?.PlatformSettings?.GetDoubleTapTime(PointerType.Mouse) ?? TimeSpan.FromMilliseconds(500);
        _rulerWait ??= new DispatcherTimer();
        // Stopping first restarts the full interval. Removing the handler before adding it keeps
        // the timer from ever firing it twice.
        _rulerWait.Stop(); // a tap replaced by a pan has to wait anew, measured from the new finger up
        _rulerWait.Interval = wait;
        _rulerWait.Tick -= SeekAfterWaiting;
        _rulerWait.Tick += SeekAfterWaiting;
        _rulerWait.Start();
    }

    void SeekAfterWaiting(object? sender, EventArgs e)
    {
        _rulerWait?.Stop();
        Position = _rulerSeek;
        SaySeek(_rulerSeek, scrubbing: false); // a click on an element is just a seek
        InvalidateVisual();
    }

    /// <summary>A saved Said's identity: its start, rounded to whole milliseconds.</summary>
    public static long KeyOf(double from) => (long)Math.Round(from * 1000);

    /// <summary>
    /// Maps key 0 to -1, key 5 to -6. Own ids are assumed to be non-negative.
    /// </summary>
    static long HeardId(SaidLine line) => -line.Key - 1; // a negative id can never collide with our own

    public bool SaidOwned => _saidOwn != null;

    /// <summary>Every phrase the row draws, oldest first: ours and the file's alike, tagged by name.</summary>
    IReadOnlyList<SaidShown> ShownSaid()
    {
        // The list is cached until SaidChanged clears it.
        if (_saidShown != null) return _saidShown;
        var shown = new List<SaidShown>();
        if (_saidOwn != null)
            shown.AddRange(_saidOwn.Select(one => new SaidShown(one.Id, one.Line, true)));
        foreach (SaidLine line in _saidLines ?? [])
        {
            if (_saidTaken.Contains(line.Key)) continue;
            // Ours wins the timespan: Repair raises the threshold past a noisy take and leaves
            // the same lines above it, so the original and the cleaned pass meet at the same
            // edges at slightly different confidences rather than holding different words.
            if (_saidOwn?.Any(one => Math.Min(one.Line.To, line.To) - Math.Max(one.Line.From, line.From) > 0.05) == true) continue;
            shown.Add(new SaidShown(HeardId(line), line, false));
        }
        shown.Sort((a, b) => a.Line.From.CompareTo(b.Line.From));
        return _saidShown = shown;
    }

    /// <summary>Every phrase the row draws, oldest first, keyed by the id a click would hand back:
    /// ours under their own and the file's under theirs named, so the Log names a file phrase by
    /// the same id the row colours and edits it by.</summary>
    public IReadOnlyList<(long Id, SaidLine Line)> SaidShownLines => ShownSaid().Select(one => (one.Id, one.Line)).ToList();

    public int SaidVersion { get; private set; }

    void SaidChanged()
    {
        SaidVersion++;
        _saidShown = null;
        // Clearing the cache and bumping the version lets readers notice that the phrase set
        // changed.
        _saidChipsFor = 0;
        InvalidateVisual();
    }

    /// <summary>Everything shown becomes ours the moment anything of it changes: the file itself
    /// is never written, so the cut phrases are re-labelled from scratch on every open.</summary>
    long TakeSaid(long id)
    {
        long picked = id;
        _saidOwn ??= [];
        // The list is copied with ToList because the loop changes _saidTaken and _saidOwn, which
        // ShownSaid reads.
        foreach (SaidShown one in ShownSaid().Where(one => !one.Own).ToList())
        {
            long take = _saidNextId++;
            _saidOwn.Add((take, one.Line));
            // The file's row and ours must not both show the same phrase: present once, ours.
            _saidTaken.Add(one.Line.Key);
            if (one.Id == id)
                picked = take;
        }
        // A selected file phrase is given its new own id. If no copy matches, the selection
        // becomes null.
        if (_saidPicked is long among && among < 0) // the file's, answered for by its copy with the same words
            _saidPicked = among == id ? picked
                : _saidOwn.Where(one => HeardId(one.Line) == among).Select(one => (long?)one.Id).FirstOrDefault();
        SaidChanged();
        return picked;
    }

    void SetSaid(long id, SaidLine line)
    {
        int index = _saidOwn?.FindIndex(one => one.Id == id) ?? -1;
        if (index < 0) return;
        // The list is sorted again because an edit can move From.
        _saidOwn![index] = (id, line);
        _saidOwn.Sort((a, b) => a.Line.From.CompareTo(b.Line.From));
        SaidChanged();
    }

    SaidShown? SaidById(long id) => ShownSaid().Where(one => one.Id == id).Select(one => (SaidShown?)one).FirstOrDefault();

    /// <summary>One part of <paramref name="line"/>: the phrase between two edges of it, the words
    /// with a little slack to each side. The part that carried the click (Blade, Split) or is
    /// pasted after another (Insert).</summary>
    public static SaidLine SaidPart(SaidLine line, double from, double to)
    {
        if (line.Words.Count == 0)
        {
            // A take an engine saves without words (its confidences persisted, its timings not)
            // divides by where it stands in the take instead: a part spanning half the take keeps
            // half its characters, one end always keeps the very first and the other the very last,
            // and the parted text is exactly what the whole one read.
            double span = line.To > line.From ? line.To - line.From : 1;
            // Without word timings the text is cut by proportion of time: a part covering 2s to 4s
            // of a 0s to 8s line over 40 characters maps to indices 10 and 20. Each index is then
            // moved to a cluster boundary. When To is not after From the span counts as 1 so
            // nothing is divided by zero.
            int begin = LetterBoundary(line.Text, (int)Math.Round(Math.Clamp((from - line.From) / span, 0, 1) * line.Text.Length));
            // The end is never allowed before the start, so the slice is never reversed and can at
            // worst be empty.
            int finish = Math.Max(begin, LetterBoundary(line.Text, (int)Math.Round(Math.Clamp((to - line.From) / span, 0, 1) * line.Text.Length)));
            return line with { From = from, To = to, Text = line.Text[begin..finish].Trim() };
        }
        // Whisper's word tokens carry the spaces; Deepgram's don't, and take its text verbatim.
        // A part wholly inside a takeless word keeps the smaller half of it, the same rule the
        // ends above use (one edge per takeless word); the earlier half when they tie.
        double low = from <= line.From ? double.NegativeInfinity : from, high = to >= line.To ? double.PositiveInfinity : to;
        // Words are split at both edges first, so the midpoint test below can keep part of a word
        // that straddles an edge. A word is kept when its midpoint is at or after low and before
        // high, so two neighbouring parts never both take it.
        List<SpeechWord> kept = CutUnspaced(CutUnspaced(line.Words, line.Text, low), line.Text, high)
            .Where(word => (word.From + word.To) / 2 >= low && (word.From + word.To) / 2 < high).ToList();
        // A part that holds no word's midpoint gets empty text and no words, not a guessed slice.
        if (kept.Count == 0) return line with { From = from, To = to, Text = "", Words = [] };
        // Word offsets are clamped to the text, so out-of-range Start or Length values cannot make
        // the slice throw. The kept words are then re-based so their offsets count from the new
        // text's start.
        int start = Math.Clamp(kept[0].Start, 0, line.Text.Length), end = Math.Clamp(kept[^1].Start + kept[^1].Length, start, line.Text.Length);
        return line with { From = from, To = to, Text = line.Text[start..end],
            Words = kept.Select(word => word with { Start = word.Start - start }).ToList() };
    }

    /// <summary>The word covering <paramref name="at"/>, split in two where the caret sits, when that
    /// word is a run no card's spacing separates — a Log word that spans CJK characters. All
    /// consumers see is two words: the halves carry the same renderer flags, media identifiers and
    /// source byte ranges, joined by exactly the byte gap the original kept between its characters
    /// (none), and the boundary gets the same clock every later word shifts back to. Words that
    /// have spaces around them and words away from the caret are returned untouched.</summary>
    static IReadOnlyList<SpeechWord> CutUnspaced(IReadOnlyList<SpeechWord> words, string text, double at)
    {
        if (double.IsInfinity(at)) return words;
        for (int index = 0; index < words.Count; index++)
        {
            SpeechWord word = words[index];
            // Only a word strictly straddling the cut with at least two code units inside the text
            // is split. A word that merely touches the cut is already whole on one side.
            if (word.From >= at || word.To <= at || word.Start < 0 || word.Length < 2 || word.Start + word.Length > text.Length) continue;
            string span = text[word.Start..(word.Start + word.Length)];
            // The first word found to straddle the cut decides the result, and a spaced word is
            // left untouched.
            if (!Unspaced(span)) return words;
            int[] elements = StringInfo.ParseCombiningCharacters(span); // character counts: never a broken surrogate pair
            if (elements.Length < 2) return words;
            // The position within the word is mapped to a character count and clamped to 1 through
            // count-1, so each half keeps at least one character. For example, at 0.3 of a
            // four-character word, Round(1.2) gives 1.
            int local = Math.Clamp((int)Math.Round((at - word.From) / (word.To - word.From) * elements.Length), 1, elements.Length - 1);
            // ParseCombiningCharacters returns each element's starting index, so this is the
            // UTF-16 offset where the second half begins.
            int inside = elements[local];
            List<SpeechWord> again = [.. words];
            again[index] = new SpeechWord(word.From, at, word.Start, inside);
            again.Insert(index + 1, new SpeechWord(at, word.To, word.Start + inside, word.Length - inside));
            return again;
        }
        return words;
    }

    /// <summary>Whether a Log word is written without spaces between its words: CJK ideographs and
    /// their kana, Thai, Lao, Myanmar and Khmer.</summary>
    static bool Unspaced(string word)
    {
        foreach (Rune rune in word.EnumerateRunes())
        {
            int value = rune.Value;
            if (value is (>= 0x4E00 and <= 0x9FFF) or (>= 0x3400 and <= 0x4DBF)
                or (>= 0x20000 and <= 0x3134F) or (>= 0xF900 and <= 0xFAFF) or (>= 0xFF66 and <= 0xFF9F)
                or (>= 0x3040 and <= 0x30FF) or (>= 0x0E00 and <= 0x0EFF) or (>= 0x1000 and <= 0x109F)
                or (>= 0x1780 and <= 0x17FF)) return true;
        }
        return false;
    }

    /// <summary>The spot nearest <paramref name="at"/> where a break leaves whole letters: inside a
    /// grapheme cluster (a letter followed by its tones) no tool's cut is, and it shows as a tofu.
    /// The ends of the text are the only spots outside it.</summary>
    static int LetterBoundary(string text, int at)
    {
        // Offsets at or past either end are clamped and returned as they are, since the ends
        // always count as boundaries.
        if (at <= 0 || at >= text.Length) return Math.Clamp(at, 0, text.Length);
        int nearest = text.Length;
        foreach (int boundary in StringInfo.ParseCombiningCharacters(text).Append(text.Length))
            if (Math.Abs(boundary - at) < Math.Abs(nearest - at)) nearest = boundary;
        return nearest;
    }
}
