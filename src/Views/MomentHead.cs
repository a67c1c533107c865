using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Media;

namespace Garmeza.Gui.Views;

/// <summary>
/// The head on the seek bar. One rendering, drawn by the bar and reused by the
/// moment menu beside its words.
/// </summary>
public static class MomentHead
{
    static readonly IBrush Ink = new SolidColorBrush(Color.FromRgb(0x12, 0x12, 0x12));
    static readonly IBrush Rim = new SolidColorBrush(Color.FromArgb(0x66, 0, 0, 0));

    /// <summary>Faces and counts, outlined once and kept.</summary>
    static readonly Dictionary<int, Geometry?> Faces = [];
    static readonly Dictionary<string, Geometry> Counts = [];

    public static int Shown(IReadOnlyList<Moment> moments)
    {
        var at = 0;
        // Ties keep the earliest moment, since only a strictly lower rank moves the choice; an
        // empty list still returns zero.
        for (var i = 1; i < moments.Count; i++) if (moments[i].Rank < moments[at].Rank) at = i;
        return at;
    }

    /// <summary>
    /// A count takes ten more pixels at the base size of twenty, so a pin with a count is thirty
    /// wide.
    /// </summary>
    public static double Width(int count) => 20 + (count > 0 ? 10 : 0);

    /// <summary>
    /// The head as a pin: its ball above the bar with a tail down to the point,
    /// or flipped below it. The mark's face and any count sit in the ball, and a
    /// group of more than one gets a badge with its number. <paramref name="size"/>
    /// is the pixels across, and every other measurement scales with it off the
    /// twenty it was drawn at.
    /// </summary>
    public static void Draw(DrawingContext context, double x, double foot, double stem,
        IBrush colour, MomentMark mark, int count, FontFamily face, bool below = false,
        double size = 20, double point = 0, double overlap = 2, int group = 0)
    {
        // A pin's point is where it is: between two pixels it draws the one half
        // and leaves the other behind, and the stroke turns that edge into a seam.
        x = Math.Round(x);
        // All measurements are drawn at twenty pixels; at size 16 grow is 0.8, so a counted head
        // is 24 wide.
        var grow = size / 20;
        var wide = Width(count) * grow;
        var head = below ? new Rect(x - wide / 2, foot + stem, wide, size)
            : new Rect(x - wide / 2, foot - stem - size, wide, size);
        // Where there is no stem the tail length comes from point alone, and point zero gives a
        // ball with no tail.
        var shape = Pin(wide, size, stem > 0 ? stem + overlap : Math.Abs(point), grow);
        // Flipping about the head's bottom edge makes the tail point upward, so a pin drawn below
        // the bar, or one with a negative point, aims at the bar.
        shape.Transform = new MatrixTransform(below || stem <= 0 && point < 0
            ? Matrix.CreateScale(1, -1) * Matrix.CreateTranslation(head.X, head.Bottom)
            : Matrix.CreateTranslation(head.X, head.Y));
        context.DrawGeometry(colour, new Pen(Rim), shape);
        Put(context, Face(mark), new Point(head.Center.X - (count > 0 ? 5 * grow : 0), head.Center.Y), grow);
        if (count > 0) Put(context, Count(count, face), new Point(head.Right - 6 * grow, head.Center.Y), grow);
        if (group <= 1) return;
        var tall = 14 * grow;
        // The badge starts four units inside the head's right edge, so it overlaps the ball rather
        // than floating beside it.
        var mark_ = new Rect(head.Right - 4 * grow, head.Center.Y - tall / 2, BadgeWide(group) * grow, tall);
        context.DrawRectangle(Brushes.White, new Pen(Rim), new RoundedRect(mark_, tall / 2));
        Put(context, Count(group, face), mark_.Center, grow * 0.8);
    }

    /// <summary>
    /// Width grows six units per digit: a group of 12 is 8 + 12 = 20 wide.
    /// </summary>
    static double BadgeWide(int group) => 8 + 6 * group.ToString(CultureInfo.InvariantCulture).Length;

    /// <summary>
    /// How far a group's badge runs past the right edge of its head.
    /// </summary>
    public static double BadgeOut(int group, double size = 20) =>
        group <= 1 ? 0 : (BadgeWide(group) - 4) * size / 20;

    /// <summary>
    /// Runs of heads that overlap, counting the badge the run so far would
    /// carry, as groups of their indices.
    /// </summary>
    public static List<int[]> Groups(IReadOnlyList<(double X, int Count)> heads,
        double size = 20)
    {
        var groups = new List<int[]>();
        var run = new List<int>();
        var reach = 0.0;
        var became = 0.0;
        for (var i = 0; i < heads.Count; i++)
        {
            // Rounded just as Draw rounds the point, so grouping judges the pixels that are
            // actually drawn.
            var x = Math.Round(heads[i].X);
            var half = Width(heads[i].Count) * size / 20 / 2;
            // Overlap is judged against the run's reach plus the badge it would carry, so a badge
            // that grows as the run grows can pull in the next head.
            if (run.Count > 0 && x - half < became)
            {
                run.Add(i);
                // Reach stays that of the run's first head; only the badge allowance grows with
                // each head joined.
                became = reach + BadgeOut(run.Count, size);
                continue;
            }
            if (run.Count > 0) groups.Add([.. run]);
            run.Clear();
            run.Add(i);
            // A head that does not overlap closes the run and starts a new one at its own right
            // edge.
            became = reach = x + half;
        }
        if (run.Count > 0) groups.Add([.. run]);
        return groups;
    }

    /// <summary>
    /// The rounded ball of a pin and, where there is a tail, the tail running
    /// down from its bottom edge to a point.
    /// </summary>
    static StreamGeometry Pin(double wide, double size, double tail, double scale)
    {
        var path = new StreamGeometry();
        using var c = path.Open();
        var end = 5 * scale;
        var round = wide / 2;
        // The tail's shoulder is at most five units, and narrower where the ball leaves less room
        // beside the corner rounding.
        var run = Math.Min(5 * scale, round - end);
        c.BeginFigure(new Point(end, 0), isFilled: true);
        c.LineTo(new Point(wide - end, 0));
        c.ArcTo(new Point(wide, end), new Size(end, end), 0, isLargeArc: false, SweepDirection.Clockwise);
        c.LineTo(new Point(wide, size - end));
        c.ArcTo(new Point(wide - end, size), new Size(end, end), 0, isLargeArc: false, SweepDirection.Clockwise);
        if (tail > 0)
        {
            c.LineTo(new Point(round + run, size));
            // The control points come within 0.6 of the centre so the tail narrows to a fine point
            // instead of a sharp corner.
            c.CubicBezierTo(new Point(round + run * 0.4, size), new Point(round + 0.6, size + tail * 0.5),
                            new Point(round, size + tail));
            c.CubicBezierTo(new Point(round - 0.6, size + tail * 0.5), new Point(round - run * 0.4, size),
                            new Point(round - run, size));
        }
        c.LineTo(new Point(end, size));
        c.ArcTo(new Point(0, size - end), new Size(end, end), 0, isLargeArc: false, SweepDirection.Clockwise);
        c.LineTo(new Point(0, end));
        c.ArcTo(new Point(end, 0), new Size(end, end), 0, isLargeArc: false, SweepDirection.Clockwise);
        c.EndFigure(isClosed: true);
        return path;
    }

    /// <summary>Draws a shape centred on a point at a scale; a short dash where there is no shape.</summary>
    static void Put(DrawingContext context, Geometry? shape, Point on, double scale = 1)
    {
        if (shape is null)
        {
            context.DrawRectangle(Ink, null, new RoundedRect(new Rect(on.X - 4.5 * scale, on.Y - 1, 9 * scale, 2), 1));
            return;
        }
        var box = shape.Bounds;
        // The shape is centred on its own bounds before scaling, so shapes of any origin land
        // centred on the point.
        using (context.PushTransform(Matrix.CreateTranslation(-box.Center.X, -box.Center.Y)
            * Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(on.X, on.Y)))
            context.DrawGeometry(Ink, null, shape);
    }

    static Geometry? Face(MomentMark mark)
    {
        if (mark is MomentMark.None) return null;
        // Marks with no face are cached as null too, so their lookup is not repeated.
        if (Faces.TryGetValue((int)mark, out var known)) return known;
        Geometry? geometry = mark switch
        {
            MomentMark.Herald => FromFont("\uE883"),
            MomentMark.Voidgrubs => FromFont("\uE2F0"),
            { } m when EventIcons.Paths.TryGetValue(m, out var path) => Drawn(path),
            _ => null,
        };
        Faces[(int)mark] = geometry;
        return geometry;
    }

    static Geometry Drawn(string path)
    {
        var geometry = (Geometry)StreamGeometry.Parse(path);
        // Path icons are scaled by 0.16 to fit inside the ball.
        geometry.Transform = new MatrixTransform(Matrix.CreateScale(0.16, 0.16));
        return geometry;
    }

    static Geometry Count(int count, FontFamily? face)
    {
        // Keyed by font as well as number, since the same digits outline differently in another
        // family.
        var key = face + "|" + count;
        if (Counts.TryGetValue(key, out var known)) return known;
        Geometry geometry = new FormattedText(
            count.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, new Typeface(face!, FontStyle.Normal, FontWeight.SemiBold),
            13, Ink).BuildGeometry(new Point(0, 0))!;
        Counts[key] = geometry;
        return geometry;
    }

    static Geometry? FromFont(string glyph) => new FormattedText(
        glyph, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
        new Typeface(Icons.Font, FontStyle.Normal, FontWeight.Regular), Icons.Size(glyph, 10), Ink).BuildGeometry(new Point(0, 0))!;
}
