using System.Runtime.ExceptionServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Garmeza.Gui.Media;

namespace Garmeza.Gui.Views;

/// <summary>
/// Draws the body as a continuous span of time, with its tracks laid out along it.
/// </summary>
public sealed partial class Timeline : Control
{
    /// <summary>
    ///     Where a film is placed: its origin, its in and out points, its speed and its clip.
    /// </summary>
    private sealed partial record FilmPlace;

    /// <summary>A head on the timeline: where it is drawn, the moment it stands for, and which piece and time it falls on.</summary>
    private readonly record struct Head(double X, Moment Moment, int Piece, double At);

    /// <summary>
    ///     Where the group of controls sits, how far apart its copies stand, and whether it has
    ///     been arranged at all.
    /// </summary>
    public readonly record struct PressesPlace(double Left, double Bottom, double? Pitch, bool Arranged = false);

    /// <summary>
    ///     A labelled span on a row.
    /// </summary>
    private readonly record struct Chip(double From, double To, int Row, string Label);

    /// <summary>
    ///     What was drawn for one speech row, kept so it need not be drawn again every frame.
    /// </summary>
    private sealed class ChipTiles
    {
        public readonly Dictionary<long, RenderTargetBitmap> Tiles = new();

        /// <summary>What the laid tiles were laid for.</summary>
        public double PerSecond, Scale;
        public Color Ink;
        public int Laid;

        /// <summary>How tall the ink drawn is.</summary>
        public double High;
    }

    /// <summary>
    ///     What is kept of a media span, as pieces of it.
    ///     <para>
    ///         A fresh span is one piece covering all of it. Trimming moves a piece's start or end,
    ///         splitting cuts one piece into two, and deleting removes a piece. Ends are in the span's
    ///         own seconds; the last one may stretch past the span's end.
    ///     </para>
    /// </summary>
    private sealed class OverlayParts
    {
        /// <summary>
        /// Stored ends are raw and may lie outside the span; they are clamped only when read. An
        /// infinite end means the piece runs to wherever the span ends.
        /// </summary>
        private List<(double From, double To)> _parts = [(0, double.PositiveInfinity)];

        public int Count => _parts.Count;

        /// <summary>
        /// Deleting every piece leaves the overlay deleted; only Reset or Restore brings a piece
        /// back.
        /// </summary>
        public bool Deleted => _parts.Count == 0;

        /// <summary>Where the piece at <paramref name="index"/> lies on a span that is <paramref name="end"/> long.</summary>
        public (double From, double To) Of(int index, double end)
        {
            var (from, to) = _parts[index];
            // A negative span length is treated as zero.
            from = Math.Clamp(from, 0, Math.Max(end, 0));
            // An infinite end reads as the span's end. The end never falls below the start, so a
            // piece read this way never has negative width.
            to = Math.Clamp(double.IsInfinity(to) ? end : to, from, Math.Max(end, from));
            return (from, to);
        }

        /// <summary>Each piece as it lies on a span that is <paramref name="end"/> long, skipping any too thin to notice.</summary>
        public IReadOnlyList<(double From, double To)> On(double end)
            => Enumerable.Range(0, _parts.Count)
                .Select(i => Of(i, end))
                .Where(part => part.To - part.From > 0.0005).ToList();

        /// <summary>From the start of the first piece to the end of the last, or the whole span when no piece is left.</summary>
        public (double From, double To) Extent(double end)
            => _parts.Count == 0 ? (0, end) : (Of(0, end).From, Of(_parts.Count - 1, end).To);

        /// <summary>
        ///     Which piece takes up the point <paramref name="at"/>. The end of one piece and the
        ///     start of the next are the same point; it belongs to the piece that starts there.
        /// </summary>
        /// <remarks>
        ///     The last piece reaching the span's end also takes up the span's end itself.
        /// </remarks>
        public int IndexAt(double at, double end)
        {
            for (var i = 0; i < _parts.Count; i++)
            {
                var (from, to) = Of(i, end);

                // A point at a shared boundary falls to the later piece, since it fails the
                // earlier piece's strict "at < to" test. The extra clause lets only a last piece
                // of real width claim the span's end, so seeking to the very end still finds it.
                if (at >= from - 0.0005
                    && (at < to - 0.0005 || (to > from + 0.0005 && to >= end - 0.0005 && at <= to + 0.0005)))
                    return i;
            }

            return -1;
        }

        /// <summary>Which piece, if any, lies under <paramref name="x"/> on a track the span starts on at time 0, and whether its start (-1), its end (1) or its middle (0) is under it.</summary>
        public (int Index, int Edge)? Under(double x, double end, Func<double, double> toX, double grab)
        {
            for (var i = 0; i < _parts.Count; i++)
            {
                var (from, to) = Of(i, end);

                var start = toX(from);
                var finish = toX(to);
                // Two pixels of slack either side let a click just off an edge still take the
                // piece.
                if (to - from <= 0.0005 || x < start - 2 || x > finish + 2)
                    continue;

                // The grab zone is at most a third of the piece's drawn width, so a narrow piece
                // always keeps a middle that can be taken.
                var reach = Math.Min(grab, (finish - start) / 3);
                return (i, x - start <= reach ? -1 : finish - x <= reach ? 1 : 0);
            }

            return null;
        }

        /// <summary>Moves an end of a piece to a moment, not past where the neighbouring edge is or closer than <paramref name="least"/> to the other end of it.</summary>
        public void Trim(int index, bool start, double at, double end, double least)
        {
            if (index < 0 || index >= _parts.Count)
                return;

            var (from, to) = Of(index, end);
            if (start)
            {
                // The first piece may be trimmed back to time 0 and no further.
                var bottom = index > 0 ? Of(index - 1, end).To : 0.0;
                // The stored end is kept as it was, not the clamped one, so an infinite end stays
                // infinite. The start stays between the previous piece's end and "least" short of
                // this piece's end.
                _parts[index] = (Math.Clamp(at, bottom, Math.Max(to - least, bottom)), _parts[index].To);
                return;
            }

            var last = index == _parts.Count - 1;
            var ceiling = last ? end : Of(index + 1, end).From;
            // When the gap to the next edge is smaller than "least", the ceiling wins and the
            // piece may end up thinner than "least".
            var stop = Math.Clamp(at, Math.Min(from + least, ceiling), ceiling);
            // A last piece trimmed back to within 0.0005 of the end is stored as infinity again,
            // so it keeps following the span if the span later grows.
            _parts[index] = (_parts[index].From, last && stop >= end - 0.0005 ? double.PositiveInfinity : stop);
        }

        /// <summary>Cuts the piece containing <paramref name="at"/> into two there, unless that is too close to an end of it, and returns where the second half begins.</summary>
        public int Split(double at, double end, double least)
        {
            var index = IndexAt(at, end);
            if (index < 0)
                return -1;

            var (from, to) = Of(index, end);
            // The cut is refused when either half would be shorter than "least"; -1 means nothing
            // was split.
            if (at - from < least || to - at < least)
                return -1;

            var original = _parts[index];
            // The halves keep the original raw ends, so an infinite end moves to the second half.
            _parts[index] = (original.From, at);
            _parts.Insert(index + 1, (at, original.To));
            return index + 1;
        }

        /// <summary>Deletes the piece at <paramref name="index"/>.</summary>
        public bool Delete(int index)
        {
            if (index < 0 || index >= _parts.Count)
                return false;

            _parts.RemoveAt(index);
            return true;
        }

        /// <summary>Everything is kept again.</summary>
        public void Reset() => _parts = [(0, double.PositiveInfinity)];

        /// <summary>The pieces, in a form that can be put back exactly as they were, or <c>null</c> while nothing has been changed so there is nothing worth keeping.</summary>
        public (double From, double To)[]? State()
            => _parts.Count == 1 && _parts[0].From <= 0.0005 && double.IsInfinity(_parts[0].To)
                ? null : _parts.ToArray();

        /// <summary>Puts the pieces back as <see cref="State"/> recorded them.</summary>
        public void Restore((double From, double To)[]? state)
            => _parts = state is null ? [(0, double.PositiveInfinity)] : [.. state];

        /// <summary>Clips every piece to between <paramref name="from"/> and <paramref name="to"/>, shifts it back by <paramref name="from"/>, and drops any left too thin to notice.</summary>
        public void Within(double from, double to)
            => _parts = _parts
                .Select(part =>
                    (Math.Max(part.From, from) - from,
                        double.IsInfinity(part.To) ? part.To : Math.Min(part.To, to) - from))
                .Where(part => part.Item2 - part.Item1 > 0.0005)
                .ToList();
    }

    /// <summary>
    ///     A line of what was said, with its words and the range it may settle in.
    /// </summary>
    public readonly record struct SaidLine(double From, double To, string Text,
        IReadOnlyList<SpeechWord> Words, double Earliest = 0, double Latest = double.PositiveInfinity)
    {
        public double Earliest { get; } = Earliest;

        public double Latest { get; } = Latest;

        /// <summary>
        ///     The key of the line's start.
        /// </summary>
        public long Key => KeyOf(From);

        /// <summary>The line moved by as many seconds as <paramref name="by"/>, words and all.</summary>
        public SaidLine MovedBy(double by)
            => this with
            {
                From = From + by,
                To = To + by,
                Words = Words.Select(word => word with { From = word.From + by, To = word.To + by }).ToList(),
            };
    }

    /// <summary>What is on a speech row: its id, its line, and whether it is its own.</summary>
    private readonly record struct SaidShown(long Id, SaidLine Line, bool Own);
}
