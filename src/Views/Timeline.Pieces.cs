/*
 * Answers questions about the timeline's ordered list of pieces and edits it: which piece or video
 * stands at a storyline time, what source time or darkness that time shows, where cuts and fades
 * sit, and how speed, crop, fade and group moves change the pieces' starts. Nearly every lookup
 * scans `_pieces` in list order with a slack of 0.0005 seconds, so the lookups assume pieces are
 * kept sorted by start. Edits return false unless `_trimming` is set. Each edit that goes through
 * calls `Changed()`, except group moves, which call `Hold()` and raise `RangeChanged`. Magnetic
 * pieces are re-laid from their leads through `Relay`; other pieces are moved with `Shift`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

using Garmeza.Gui.Media;

namespace Garmeza.Gui.Views;

public sealed partial class Timeline : Control
{
    /// <summary>
    /// Unhooks `Arrived` from the films of the old clips before replacing the list, so an old
    /// filmstrip no longer repaints this control. Then it hooks the new films and repaints once.
    /// </summary>
    public void SetClipFilms(IReadOnlyList<ClipFilm> clips)
    {
        foreach (Filmstrip film in this._clipFilms.Select(clip => clip.Film).OfType<Filmstrip>())
        {
            film.Arrived -= this.InvalidateVisual;
        }
        // Takes a copy of the caller's list, so later changes to that list do not reach the
        // timeline.
        this._clipFilms = [.. clips];
        foreach (Filmstrip film in this._clipFilms.Select(clip => clip.Film).OfType<Filmstrip>())
        {
            film.Arrived += this.InvalidateVisual;
        }
        this.InvalidateVisual();
    }

    /// <summary>
    /// Scans from the last clip back and returns the first clip whose `From` is at or before the
    /// source time, so clips are expected in rising `From` order. Example: with Froms 0, 10 and 20,
    /// source 15 gives 1 and source -1 gives -1.
    /// </summary>
    private int FilmOf(double source)
    {
        for (int index = this._clipFilms.Count - 1; index >= 0; index--)
        {
            if (source >= this._clipFilms[index].From - 0.0005)
            {
                return index;
            }
        }
        return -1;
    }
    public bool InHand => this._dragging != Dragging.None;

    /// <summary>
    /// The playhead and the two handle ranges, Fold to Track and RangeStart to RulerWait, count as
    /// being held but are not pieces.
    /// </summary>
    public bool PieceInHand
        => this._dragging is not (Dragging.None
            or Dragging.Scrub
            or >= Dragging.Fold
            and <= Dragging.Fold + 3
            or >= Dragging.RangeStart
            and <= Dragging.RangeStart + 3);

    /// <summary>
    /// A piece with no still picture counts as playing video.
    /// </summary>
    private static bool Plays(Piece piece)
        => piece.Picture == null;

    /// <summary>
    /// True only with no sound flag, full opacity (at least 0.9995), no turns and no backdrop. Any
    /// place must match the fill place. A picture may have no hidden list and no window. A video
    /// window is allowed only when no frame aspect is set and the window matches the first shape.
    /// </summary>
    private bool Plain(Piece piece)
        => !piece.Sound && piece.Opacity >= 0.9995 && piece.Turns == 0 && this.BackdropOf(piece) is null && (!piece.Place.HasValue
            || SamePlace(piece.Place.Value, this.FillPlace(piece)))
            && !(piece.Picture != null && (piece.Hidden is { Length: > 0 } || piece.Window.HasValue))
            && (piece.Window is not { } window
                || (!(this._frameAspect > 0) && this.FillsTheFrame(window)));
    /// <summary>
    /// Compares the window's width-to-height ratio with `FirstShape` within 0.01. Example:
    /// 1920x1080 gives 1.7778 against 16/9, so it fills; a zero height never does.
    /// </summary>
    private bool FillsTheFrame(PixelRect window)
        => window.Height > 0 && FirstShape > 0
        && Math.Abs(window.Width / (double)window.Height - this.FirstShape) < 0.01;

    /// <summary>
    /// Falls back from the clip shape to the film's aspect and then to 16:9.
    /// </summary>
    private double FirstShape
        => this.ClipShape > 0 ? this.ClipShape
            : this._film is { Aspect: > 0 } film ? film.Aspect
                : 16d / 9;

    /// <summary>
    /// Each edge is compared separately with the 0.0005 slack, so rounding noise does not count as
    /// a move.
    /// </summary>
    private static bool SamePlace(Rect one, Rect two)
        => Math.Abs(one.X - two.X) < 0.0005
            && Math.Abs(one.Y - two.Y) < 0.0005
            && Math.Abs(one.Width - two.Width) < 0.0005
            && Math.Abs(one.Height - two.Height) < 0.0005;

    /// <summary>
    /// On the deck means playing video that needs no extra drawing.
    /// </summary>
    private bool OnDeck(Piece piece)
        => Plays(piece) && this.Plain(piece);

    public bool IsPlain(int index)
        => index >= 0 && index < this._pieces.Count && this.Plain(this._pieces[index]);

    public bool IsVideo(int index)
        => index >= 0 && index < this._pieces.Count && this.OnDeck(this._pieces[index]);

    public IReadOnlyList<double> Keyframes => this._keyframes;

    public IReadOnlyList<double> Marks => this._marks;

    /// <summary>The video on the deck at a point on the storyline; -1 if none stands there.</summary>
    public int VideoAt(double at)
    {
        // The first on-deck piece that covers the time wins. A piece covers [At, End), and only
        // the last piece, or a piece followed by a gap, also owns its End. Example: for 0–5 then
        // 5–8, time 5 goes to the second piece; if the second started at 7, time 5 would go to the
        // first.
        for (int index = 0; index < this._pieces.Count; index++)
        {
            Piece piece = this._pieces[index];

            if (!this.OnDeck(piece))
            {
                continue;
            }

            // The neighbour test looks at the next piece in the list, whether or not that piece is
            // on the deck.
            bool last = index == this._pieces.Count - 1 || this._pieces[index + 1].At > piece.End + 0.0005;

            if (at >= piece.At - 0.0005 && (at < piece.End - 0.0005 || (last && at <= piece.End + 0.0005)))
            {
                return index;
            }
        }
        return -1;
    }

    /// <summary>
    /// In a gap it moves forward to the first on-deck piece starting at or after the time; -1 past
    /// every video.
    /// </summary>
    public int VideoFrom(double at)
    {
        int on = this.VideoAt(at);

        if (on >= 0)
        {
            return on;
        }

        for (int index = 0; index < this._pieces.Count; index++)
        {
            if (this.OnDeck(this._pieces[index]) && this._pieces[index].At >= at - 0.0005)
            {
                return index;
            }
        }
        return -1;
    }

    /// <summary>The video on the deck after the one at an index.</summary>
    public int NextVideo(int index)
    {
        // `Math.Max` lets a negative index start the search at 0.
        for (int next = Math.Max(index + 1, 0); next < this._pieces.Count; next++)
        {
            if (this.OnDeck(this._pieces[next]))
            {
                return next;
            }
        }
        return -1;
    }

    /// <summary>How loud a lane is heard under a piece.</summary>
    public double LevelOf(int piece, int lane)
    {
        // An index outside the list is heard at full level 1.
        if (piece < 0 || piece >= this._pieces.Count)
        {
            return 1;
        }
        return this._pieces[piece].LevelOf(lane);
    }

    /// <summary>
    /// A muted lane is silent whatever the piece's own level.
    /// </summary>
    private static double HeardLevel(Line line, Piece piece, int lane)
        => line.IsMuted(lane) ? 0 : piece.LevelOf(lane);

    public bool EvenLevel(int lane, out double level)
    {
        // Collects the heard level of every playing piece on every line for this lane.
        List<double> heard = this._lines.SelectMany(line => line.Pieces.Where(Plays).Select(piece => HeardLevel(line, piece, lane))).ToList();
        // With nothing heard the level is 1 and the method returns true, since `All` holds on an
        // empty list.
        level = heard.Count == 0 ? 1 : heard[0];
        double first = level;
        return heard.All(one => Math.Abs(one - first) < 0.0005);
    }

    public int PieceCount => this._pieces.Count;

    /// <summary>
    /// Each of these lists is built anew on every read, with one entry per piece in list order.
    /// </summary>
    public IReadOnlyList<double> Speeds => [.. this._pieces.Select(piece => piece.Speed)];

    public IReadOnlyList<PixelRect?> Windows => [.. this._pieces.Select(piece => piece.Window)];
    /// <summary>
    /// Entry i is how far piece i overlaps the piece before it; entry 0 is always 0.
    /// </summary>
    public IReadOnlyList<double> Fades => [.. Enumerable.Range(0, this._pieces.Count).Select(this.Overlap)];

    /// <summary>
    /// Leads of 0.0005 or less, negative leads included, are reported as 0.
    /// </summary>
    public IReadOnlyList<double> Gaps
        => [.. Enumerable.Range(0, this._pieces.Count).Select(i => this.LeadOf(i) > 0.0005 ? this.LeadOf(i) : 0)];

    public double FadeIn
    {
        get => this._pieces.Count == 0 ? 0 : this.FadeInOf(0);
    }

    public double FadeOut
    {
        get => this._pieces.Count == 0 ? 0 : this.FadeOutOf(this._pieces.Count - 1);
    }

    /// <summary>
    /// A fade-in counts only when the piece does not overlap its predecessor, because there the
    /// overlap is the transition. For the last piece `FadeOutOf` asks `Overlap(count)`, which is 0,
    /// so its fade-out always counts.
    /// </summary>
    public double FadeInOf(int index)
        => index >= 0 && index < this._pieces.Count && !(this.Overlap(index) > 0.0005) ? this._pieces[index].FadeIn : 0;

    public double FadeOutOf(int index)
        => index >= 0 && index < this._pieces.Count && !(this.Overlap(index + 1) > 0.0005) ? this._pieces[index].FadeOut : 0;

    public bool FadesToBlack
        => Enumerable.Range(0, this._pieces.Count)
            .Any(i => this.FadeInOf(i) > 0.0005 || this.FadeOutOf(i) > 0.0005);

    /// <summary>
    /// Darkness ramps linearly inside each fade, and the darker of the two wins. Example: At 10
    /// with a 2 s fade-in, time 10.5 gives 1 - 0.5/2 = 0.75; End 20 with a 4 s fade-out, time 19
    /// gives 0.75.
    /// </summary>
    public double DarknessAt(double at)
    {
        int index = this.PieceAt(at);

        if (index < 0)
        {
            return 0;
        }

        Piece piece = this._pieces[index];
        double dark = 0;

        if (this.FadeInOf(index) is { } into and > 0.0005 && at - piece.At < into)
        {
            dark = Math.Max(dark, 1 - (at - piece.At) / into);
        }

        if (this.FadeOutOf(index) is { } fadeOut and > 0.0005 && piece.End - at < fadeOut)
        {
            dark = Math.Max(dark, 1 - (piece.End - at) / fadeOut);
        }

        return Math.Clamp(dark, 0, 1);
    }

    /// <summary>
    /// How far the previous piece's end reaches past this piece's start. Example: previous End 12
    /// and this At 11 give 1; a gap gives 0.
    /// </summary>
    private double Overlap(int index)
        => index <= 0 || index >= this._pieces.Count
            ? 0
            : Math.Max(0, this._pieces[index - 1].End - this._pieces[index].At);

    private double[] Starts()
        => [.. this._pieces.Select(piece => piece.At)];

    /// <summary>Where a piece starts on the storyline; 0 past the end.</summary>
    public double StartOf(int index)
        => index < 0 || index >= this._pieces.Count ? 0 : this._pieces[index].At;

    /// <summary>Where a piece ends on the storyline; 0 past the end.</summary>
    public double EndOf(int index)
        => index < 0 || index >= this._pieces.Count ? 0 : this._pieces[index].End;

    public double ContentStart => this._pieces.Count == 0 ? 0 : this._pieces[0].At;

    /// <summary>
    /// Takes the greatest End rather than the last piece's End, because an overlapped earlier piece
    /// can reach further.
    /// </summary>
    public double StorylineEnd => this._pieces.Count == 0 ? 0 : this._pieces.Max(piece => piece.End);

    public double ContentEnd => this.AllPieces.Select(piece => piece.End).DefaultIfEmpty(0).Max();

    public double Length => this.ContentEnd;

    public double KeptSeconds => this.Length;

    /// <summary>
    /// Never below 0.001, even with an empty timeline and no extent.
    /// </summary>
    public double Room => Math.Max(Math.Max(this._extent, this.ContentEnd), 0.001);

    /// <summary>
    /// Three times the content or 30 seconds more, whichever is larger. Example: 10 s gives 40 and
    /// 20 s gives 60.
    /// </summary>
    private double MostRoom => Math.Max(this.ContentEnd * 3, this.ContentEnd + 30);

    /// <summary>
    /// Same covering rule as `VideoAt`, but any piece counts, pictures included.
    /// </summary>
    public int PieceAt(double at)
    {
        for (int index = 0; index < this._pieces.Count; index++)
        {
            Piece piece = this._pieces[index];
            bool last = index == this._pieces.Count - 1 || this._pieces[index + 1].At > piece.End + 0.0005;

            if (at >= piece.At - 0.0005 && (at < piece.End - 0.0005 || (last && at <= piece.End + 0.0005)))
            {
                return index;
            }
        }
        return -1;
    }

    public int PieceIndexAt(double at) => this.PieceAt(at);

    public int PieceFrom(double at)
    {
        int on = this.PieceAt(at);

        if (on >= 0)
        {
            return on;
        }

        for (int index = 0; index < this._pieces.Count; index++)
        {
            if (this._pieces[index].At >= at - 0.0005)
            {
                return index;
            }
        }
        return -1;
    }

    /// <summary>
    /// Maps storyline time into the piece's source: In + (at - At) × Speed, clamped to [In, Out].
    /// Example: At 10, In 30, Speed 2 and time 12 give 34. Past every video it returns the last
    /// video's Out, or 0 without video.
    /// </summary>
    public double SourceAt(double at)
    {
        int index = this.VideoFrom(at);

        if (index < 0)
        {
            int last = this._pieces.FindLastIndex(this.OnDeck);
            return last < 0 ? 0 : this._pieces[last].Out;
        }

        Piece piece = this._pieces[index];
        return Math.Clamp(piece.In + (at - piece.At) * piece.Speed, piece.In, piece.Out);
    }

    /// <summary>
    /// An index outside the list falls back to the lookup by time.
    /// </summary>
    public double SourceOf(int index, double at)
    {
        if (index < 0 || index >= this._pieces.Count)
        {
            return this.SourceAt(at);
        }

        Piece piece = this._pieces[index];
        return Math.Clamp(piece.In + (at - piece.At) * piece.Speed, piece.In, piece.Out);
    }

    public int EdgeHeld
        => this._dragging is Dragging.TrimStart or Dragging.TrimEnd ? this.HeldIndex : -1;

    /// <summary>
    /// Where a piece's source point falls on the storyline.
    /// </summary>
    public double OutputOf(int index, double source)
    {
        if (index < 0 || index >= this._pieces.Count)
        {
            return 0;
        }
        Piece piece = this._pieces[index];
        return piece.At + (source - piece.In) / piece.Speed;
    }

    /// <summary>
    /// Where a picture on the original clock sits on this timeline: in the
    /// video cut it stands at, else at the nearest stretch of it. 0 with no
    /// video on the timeline.
    /// </summary>
    public double EditTimeAt(double source)
    {
        // Finds the playing piece whose [In, Out] range is nearest the source; a source inside the
        // range is distance 0. A later piece replaces the best only when it is nearer by more than
        // 0.0005, so ties keep the earlier piece.
        int best = -1;
        double nearest = double.MaxValue;

        for (int index = 0; index < this._pieces.Count; index++)
        {
            Piece piece = this._pieces[index];

            if (!Plays(piece))
            {
                continue;
            }

            double miss = source < piece.In ? piece.In - source : source > piece.Out ? source - piece.Out : 0;

            if (miss < nearest - 0.0005)
            {
                nearest = miss;
                best = index;
            }
        }
        return best >= 0 ? this.OutputOf(best, Math.Clamp(source, this._pieces[best].In, this._pieces[best].Out)) : 0;
    }

    /// <summary>The speed of whatever the film there comes from (1 off the film).</summary>
    public double SpeedAt(double at)
    {
        // Uses the same forward lookup as `SourceAt`, so a gap reports the speed of the next
        // video.
        int index = this.VideoFrom(at);
        return index >= 0 ? this._pieces[index].Speed : 1;
    }

    /// <summary>
    /// The crop on the video at a point (the whole frame when it has none):
    /// the edited frame's own geometry to measure its edges in.
    /// </summary>
    public PixelRect? WindowAt(double at)
    {
        // While a frame aspect is set, no window is reported.
        int index = this.VideoAt(at);
        return index >= 0 && !(this._frameAspect > 0) ? this._pieces[index].Window : null;
    }

    /// <summary>
    /// True only when the pieces lay the source end to end from 0 at unit speed, each standing
    /// where the source reached. There must be no window, place, lowered opacity, fade or over, and
    /// the last Out must equal the duration. Example: In 0–5 at 0 and In 5–9 at 5 with duration 9
    /// is whole.
    /// </summary>
    public bool Whole
    {
        get
        {
            if (this.FadesToBlack || this._pieces.Count == 0 || this.Overs.Any())
            {
                return false;
            }

            double reached = 0;

            foreach (Piece piece in this._pieces)
            {
                if (Math.Abs(piece.In - reached) > 0.0005 || Math.Abs(piece.At - reached) > 0.0005
                    || Math.Abs(piece.Speed - 1) > 1e-9 || piece.Window.HasValue
                    || piece.Opacity < 0.9995 || piece.Place.HasValue)
                {
                    return false;
                }
                reached = piece.Out;
            }
            return Math.Abs(reached - this._duration) < 0.0005;
        }
    }

    /// <summary>
    /// The whole video, each piece standing at its own time.
    /// </summary>
    private bool Untouched
        => this.Whole && this._pieces.All(piece => Math.Abs(piece.At - piece.In) < 0.0005);

    public double EditPoint(double at, bool forward)
    {
        // Half a frame of slack keeps the cut under the playhead from being returned again. Every
        // start and end counts, overlaps included, and -1 means no cut that way.
        double nudge = this.FrameSeconds / 2;
        List<double> marks = [.. this._pieces.Select(piece => piece.At).Concat(this._pieces.Select(piece => piece.End)).OrderBy(point => point)];

        return forward
            ? marks.Where(point => point > at + nudge).DefaultIfEmpty(-1).First()
            : marks.Where(point => point < at - nudge).DefaultIfEmpty(-1).Last();
    }

    /// <summary>
    /// Crops the video at an index; pictures are left alone.
    /// </summary>
    public bool SetWindow(int index, PixelRect? window)
    {
        // Only video pieces take a crop, and only while trimming.
        if (!this._trimming || index < 0 || index >= this._pieces.Count || this._pieces[index].Picture != null)
        {
            return false;
        }

        this._pieces[index].Window = window;
        this.Changed();
        return true;
    }

    public bool FramesTheEdit(int index)
        => index >= 0 && index < this._pieces.Count && this.Frames(this._pieces[index]);

    /// <summary>
    /// Unlike `Plain`, this ignores opacity, backdrop and the current window, so pieces with
    /// differing crops can still share one.
    /// </summary>
    private bool Frames(Piece piece)
        => Plays(piece) && !piece.Sound && piece.Turns == 0
            && (!piece.Place.HasValue || SamePlace(piece.Place.Value, this.FillPlace(piece)));

    public IReadOnlyList<object> CroppedWith(int index)
    {
        if (index < 0 || index >= this._pieces.Count)
        {
            return [];
        }

        Piece piece = this._pieces[index];

        // The asked piece comes first, then every other framing piece with an equal window; two
        // null windows count as equal.
        return [piece, .. this._pieces.Where(one => one != piece && this.Frames(one) && one.Window == piece.Window)];
    }

    public bool CropFrame(
        IReadOnlyList<object> pieces, PixelRect? window, double aspect
    )
    {
        // Keeps only playing pieces that belong to this timeline; anything else in the list is
        // ignored.
        List<Piece> cropping
            = pieces.OfType<Piece>()
                .Where(piece => this._pieces.Contains(piece) && Plays(piece))
                .ToList();

        if (!this._trimming || cropping.Count == 0)
        {
            return false;
        }

        // The stored aspect is floored at 0, while `FrameAspect` gets the value as passed.
        this._croppedAspect = Math.Max(0, aspect);
        this.FrameAspect = aspect;

        foreach (Piece piece in cropping)
        {
            // A window with no area clears the crop. The place is reset as well.
            piece.Window = window is { Width: > 0, Height: > 0 } kept ? kept : null;
            piece.Place = null;
        }

        this.Changed();
        return true;
    }

    public bool SetSpeed(int index, double speed)
    {
        if (!this._trimming || index < 0 || index >= this._pieces.Count || this._pieces[index].Picture != null)
        {
            return false;
        }

        Piece piece = this._pieces[index];

        // A magnetic piece keeps every lead as it was, and `Relay` lays the pieces again around
        // the new length.
        if (this.Magnetic(piece))
        {
            double[] before = this.Leads();
            // Speed is held within 0.05 to 20.
            piece.Speed = Math.Clamp(speed, 0.05, 20);
            this.Relay(before);
            this.Changed();
            return true;
        }

        // Otherwise the run of pieces joined after this one moves by the change in End. Example:
        // End going from 10 to 8 pulls that run back 2 s.
        int after = this.JoinedAfter(index);
        double was = piece.End;
        piece.Speed = Math.Clamp(speed, 0.05, 20);

        this.Shift(index + 1, after, piece.End - was);

        this.Changed();
        return true;
    }

    /// <summary>Sets the transition a piece starts with (0 makes it a cut).</summary>
    public bool SetFade(int index, double seconds)
    {
        if (!this._trimming || index < 0 || index >= this._pieces.Count)
        {
            return false;
        }

        // The first piece has nothing before it, so its transition becomes a fade-in.
        if (index == 0)
        {
            return this.SetFadeIn(0, seconds);
        }

        // The overlap can't exceed what the two pieces can hold; see `MostOverlap`.
        double overlap = Math.Clamp(seconds, 0, this.MostOverlap(index));

        if (this.Magnetic(this._pieces[index]))
        {
            // Only the lead of this one changes: the others keep theirs.
            double[] before = this.Leads();
            before[index] = -overlap;
            this.Relay(before);
            this.Changed();
            return true;
        }

        // Moves this piece and its joined run so that it starts `overlap` seconds before the
        // previous End. Example: previous End 10, overlap 1 and At 10 give a shift of -1.
        this.Shift(index, this.JoinedAfter(index), this._pieces[index - 1].End - overlap - this._pieces[index].At);

        this.Changed();
        return true;
    }

    /// <summary>
    /// Returns the exclusive end of the run of pieces that each meet the one before; this is at
    /// least index + 1.
    /// </summary>
    private int JoinedAfter(int index)
    {
        int after = index + 1;
        while (after < this._pieces.Count && this.Meets(after - 1, true))
        {
            after++;
        }
        return after;
    }

    /// <summary>
    /// Moves the pieces in [from, to) by the given amount. If the moved pieces now reach past the
    /// next piece's start, that piece and every later one are pushed forward by the excess.
    /// Example: moved ends reach 12 and the next piece starts at 11, so the rest move by +1.
    /// </summary>
    private void Shift(int from, int to, double by)
    {
        for (int index = from; index < to && index < this._pieces.Count; index++)
        {
            this._pieces[index].At += by;
        }

        // This guard also keeps `Max` from running on an empty `Take(0)`, which would throw.
        if (to <= 0 || to >= this._pieces.Count)
        {
            return;
        }
        double touches = this._pieces.Take(to).Max(piece => piece.End) - this._pieces[to].At;

        for (int index = to; index < this._pieces.Count && touches > 1e-9; index++)
        {
            this._pieces[index].At += touches;
        }
    }

    /// <summary>
    /// With no pieces the index is -1, so the call is refused.
    /// </summary>
    public bool SetFadeOut(double seconds)
        => this.SetFadeOut(this._pieces.Count - 1, seconds);

    public bool SetFadeIn(int index, double seconds)
    {
        if (!this._trimming || index < 0 || index >= this._pieces.Count)
        {
            return false;
        }

        // A fade can take at most half the piece.
        this._pieces[index].FadeIn = Math.Clamp(seconds, 0, this._pieces[index].Length / 2);
        this.Changed();
        return true;
    }

    public bool SetFadeOut(int index, double seconds)
    {
        if (!this._trimming || index < 0 || index >= this._pieces.Count)
        {
            return false;
        }

        this._pieces[index].FadeOut = Math.Clamp(seconds, 0, this._pieces[index].Length / 2);
        this.Changed();
        return true;
    }

    /// <summary>
    /// Half the shorter of the two pieces, and no more than the previous piece has left after its
    /// own incoming overlap and one frame. Example: lengths 4 and 6, incoming overlap 1 and a 0.04
    /// s frame give min(2, 2.96) = 2.
    /// </summary>
    private double MostOverlap(int index)
        => index <= 0 || index >= this._pieces.Count
            ? 0
            : Math.Max(0, Math.Min(Math.Min(this._pieces[index - 1].Length, this._pieces[index].Length) / 2,
                this._pieces[index - 1].Length - this.Overlap(index - 1) - this.FrameSeconds));

    /// <summary>
    /// Whether a piece of this length would stand at a point, with the
    /// skipped piece taken out: no piece before 0 and no transition longer
    /// than the piece before it can hold.
    /// </summary>
    private bool Fits(double at, double length, Piece skip)
    {
        if (at < -0.0005 || length <= 0)
        {
            return false;
        }

        // Builds the other pieces' spans in list order and slips the candidate in before the first
        // piece that starts after it.
        List<(double s, double l)> afters = new(this._pieces.Count + 1);
        bool settled = false;

        foreach (Piece other in this._pieces)
        {
            if (other == skip)
            {
                continue;
            }
            if (!settled && other.At > at)
            {
                afters.Add((at, length));
                settled = true;
            }
            afters.Add((other.At, other.Length));
        }

        // A candidate later than every piece goes last.
        if (!settled)
        {
            afters.Add((at, length));
        }

        return this.Stands(afters);
    }

    /// <summary>
    /// Walks neighbouring spans and carries each overlap forward as `behind`. A span then can't be
    /// overlapped by more than half the shorter span, nor by more than its length minus the overlap
    /// it already takes minus a frame. A slack of 1e-6 absorbs rounding.
    /// </summary>
    private bool Stands(IReadOnlyList<(double S, double L)> spans)
    {
        double behind = 0;

        for (int index = 1; index < spans.Count; index++)
        {
            (double start, double length) = spans[index - 1];
            (double nextStart, double nextLength) = spans[index];
            double overlap = Math.Max(0, start + length - nextStart);

            if (overlap > Math.Max(0, Math.Min(Math.Min(length, nextLength) / 2, length - behind - this.FrameSeconds)) + 1e-6)
            {
                return false;
            }
            behind = overlap;
        }
        return true;
    }

    private void MoveGroup(Piece held, List<Piece> group, double at)
    {
        this._carryAt = double.NaN;

        // A group made only of magnetic pieces is reordered into a slot; any other group keeps its
        // order and slides by a checked offset.
        if (group.All(this.Magnetic))
        {
            this.ReorderGroup(held, group, Math.Max(0, at - this._grabbed));
        }
        else
        {
            double offset = this.GroupLanding(
                group, Math.Max(0, this.Snap(at - this._grabbed, held, SnapFor.Body)) - held.At);

            // A move that ends where it began only repaints, without holding or raising a range
            // change.
            if (Math.Abs(offset) < 1e-9)
            {
                this.InvalidateVisual();
                return;
            }

            foreach (Piece piece in group)
            {
                piece.At += offset;
            }
        }

        this.Hold();
        this.InvalidateVisual();
        this.Raise(() => this.RangeChanged?.Invoke());
    }

    private void ReorderGroup(Piece held, List<Piece> group, double start)
    {
        // Without a carried strip there is nothing to reorder from.
        if (this._carryFrom is not var (strip, keys, offs))
        {
            return;
        }

        // Works on copies of the carried order and offsets, then restores the strip's offsets
        // through `PutBack`.
        List<Piece> order = [.. strip];
        List<double> offsets = [.. keys];
        PutBack(strip, offs);

        // Removes group members from the back forward, so the indices still to be visited stay
        // valid.
        for (int index = order.Count - 1; index >= 0; index--)
        {
            if (group.Contains(order[index]))
            {
                TakeOutOf(order, offsets, index);
            }
        }

        this._pieces.Clear();
        this._pieces.AddRange(order);
        this.Relay(offsets);

        // The group's first member lands at the drop point minus the lengths of the members ahead
        // of the held piece. Example: lengths 3 and 2 with the second held, dropped at 10, give 7,
        // never below 0.
        double ahead = group.TakeWhile(piece => piece != held).Sum(piece => piece.Length);
        double first = Math.Max(0, start - ahead);

        // The slot nearest where the group is dropped.
        this._snappedTo = double.NaN;
        this.Into(this.Slots().OrderBy(slot => Math.Abs(slot.At - first)).First(), group);
    }

    /// <summary>Whether the group, moved by <paramref name="by"/>, stands among the other pieces
    /// with every member at 0 or later.</summary>
    private bool Lands(List<Piece> group, double by)
        => group.All(piece => piece.At + by >= -0.0005)
            && this.Stands(this._pieces.Where(piece => !group.Contains(piece)).Select(piece => (piece.At, piece.Length))
                .Concat(group.Select(piece => (piece.At + by, piece.Length)))
                .OrderBy(span => span.Item1).ToList());

    private double GroupLanding(List<Piece> group, double wanted)
    {
        // `least` is the offset that brings the earliest member to 0.
        double least = -group.Min(piece => piece.At);

        if (this.Lands(group, wanted))
        {
            return wanted;
        }

        double best = 0;
        double nearest = Math.Abs(wanted);

        // When the wanted offset does not fit, it tries bringing each member to 0, staying put and
        // `least`, and keeps the fitting one nearest the wish. If none fits, it returns 0.
        foreach (double place in group.SelectMany(piece => new[] { -piece.At, 0 }).Append(least))
        {
            if (Math.Abs(place - wanted) < nearest && this.Lands(group, place))
            {
                nearest = Math.Abs(place - wanted);
                best = place;
            }
        }
        return best;
    }

    /// <returns>
    /// The nearest cut to a point on the storyline: the index of the piece
    /// it starts, the count for the end, or -1 with no pieces.
    /// </returns>
    public int FadeNear(double at)
    {
        if (this._pieces.Count == 0)
        {
            return -1;
        }

        int nearest = 0;
        double best = Math.Abs(at - this.ContentStart);

        for (int index = 1; index < this._pieces.Count; index++)
        {
            // The cut between two pieces is taken halfway between the later start and the earlier
            // end, so an overlap is measured at its middle.
            double cut = (this._pieces[index].At + this._pieces[index - 1].End) / 2;

            if (Math.Abs(at - cut) < best)
            {
                best = Math.Abs(at - cut);
                nearest = index;
            }
        }

        // The storyline end wins only when strictly nearer. Example: pieces 0–5 and 5–10 with time
        // 8 give cut 5 at 3 s and the end at 2 s, so the result is 2, the count.
        if (Math.Abs(this.StorylineEnd - at) < best)
        {
            nearest = this._pieces.Count;
        }

        return nearest;
    }
}
