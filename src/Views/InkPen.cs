using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;

namespace Garmeza.Gui.Views;

/// <summary>
/// Draws ink and frames the share that holds it: the one truth behind the floor mark and the
/// standing picture, so a remark is the same thing wherever it is drawn.
/// </summary>
public static class InkPen
{
    public static IReadOnlyList<(string Color, string Name)> Colors { get; } = new[]
    {
        ("#FF6000", "GARMEZA orange"),
        ("#E13C3C", "Red"),
        ("#FFC400", "Yellow"),
        ("#40BE60", "Green"),
        ("#2F80FF", "Blue"),
        ("#FFFFFF", "White"),
    };

    public static IReadOnlyList<(double Size, string Name)> Sizes { get; } = new[]
    {
        (0.004, "Thin"), (0.008, "Medium"), (0.015, "Thick"),
    };

    /// <summary>How far a stroke stands off its own line, in share: half its width plus its dark mark.</summary>
    public static double Reach(InkStroke stroke) =>
        stroke.Size / 2 + (stroke.Outline ? Math.Max(stroke.Size * 0.28, 0.002) : 0) + 0.002;

    /// <param name="frame">The canvas rectangle the shares fill.</param>
    public static void Draw(DrawingContext context, IEnumerable<InkStroke> strokes, Rect frame)
    {
        // A board that is not wider than zero, or is NaN, draws nothing; the negated test also
        // turns NaN away.
        var side = Math.Min(frame.Width, frame.Height);
        if (!(side > 0)) return;
        var shapes = strokes.Where(stroke => stroke.Points.Count > 0)
            .Select(stroke => (stroke, shape: ShapeOf(stroke, frame, side))).ToList();

        // Every outline is laid down before any ink, so no stroke's dark mark ever covers another
        // stroke's colour.
        foreach (var (stroke, shape) in shapes.Where(one => one.stroke.Outline))
        {
            // Sizes are shares of the shorter side, never thinner than one pixel; Medium on a
            // 500-pixel board is 4 pixels.
            var width = Math.Max(stroke.Size * side, 1);
            var outline = Math.Max(width * 0.28, 1);
            // The outline pen is the ink width plus 0.28 of it on each side, at least one pixel,
            // so it shows as a rim around the ink.
            Put(context, shape, new Pen(OutlineOf(stroke.Ink), width + 2 * outline,
                lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round, miterLimit: 10));
        }
        foreach (var (stroke, shape) in shapes)
            Put(context, shape, new Pen(new SolidColorBrush(stroke.Ink),
                Math.Max(stroke.Size * side, 1), lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round,
                miterLimit: 10));
    }

    private static void Put(DrawingContext context, (Geometry? Spine, Point? Dot) shape, Pen pen)
    {
        if (shape.Spine is { } spine)
        {
            context.DrawGeometry(null, pen, spine);
            return;
        }
        if (shape.Dot is { } dot)
            context.DrawEllipse(pen.Brush, null, dot, pen.Thickness / 2, pen.Thickness / 2);
    }

    /// <summary>White over a dark mark, near-black over a light one. One rule, everywhere a mark is drawn.</summary>
    public static IBrush OutlineOf(Color ink) =>
        new SolidColorBrush(Dark(ink) ? Avalonia.Media.Colors.White : Avalonia.Media.Colors.Black, Dark(ink) ? 0.7 : 0.55);

    /// <summary>
    /// Rec. 709 luma weights; below 76.5, under a third of full brightness, the ink counts as dark.
    /// </summary>
    private static bool Dark(Color color) => 0.2126 * color.R + 0.7152 * color.G + 0.0722 * color.B < 76.5;

    /// <summary>
    /// The spine a stroke lies along, in canvas pixels, corners rounded off rather than sharp, or
    /// its dot where there is no line to ride.
    /// </summary>
    private static (Geometry? Spine, Point? Dot) ShapeOf(InkStroke stroke, Rect frame, double side)
    {
        var points = stroke.Points.Select(share => new Point(frame.X + share.X * frame.Width, frame.Y + share.Y * frame.Height)).ToList();
        // A stroke whose points all sit within half a pixel of the first is drawn as a dot, since
        // a zero-length line would show nothing.
        if (!points.Skip(1).Any(point => Distance(point, points[0]) >= 0.5)) return (null, points[0]);
        var spine = new StreamGeometry();
        using var fill = spine.Open();
        if (stroke.Arrow)
        {
            // An arrow is the stem from the first point to the last, with the head sitting on its tip.
            var tail = points[0];
            var tip = points[^1];
            var across = Distance(tail, tip);
            // The head is 4.2 stroke widths, at least 2.2% of the side, and never more than 0.6 of
            // the stem, so a short arrow keeps a visible stem.
            var head = Math.Min(Math.Max(stroke.Size * side * 4.2, 0.022 * side), across * 0.6);
            // Unit direction from tail to tip; across cannot be zero here, because a stroke that
            // short became a dot.
            var ax = (tip.X - tail.X) / across;
            var ay = (tip.Y - tail.Y) / across;
            const double span = 0.5;
            var cos = Math.Cos(span);
            var sin = Math.Sin(span);
            // Each wing turns the backward direction by 0.5 radian, about 29 degrees, to one side
            // or the other.
            Point Wing(double turn) => new(tip.X - head * (ax * cos - turn * ay * sin),
                tip.Y - head * (ay * cos + turn * ax * sin));
            fill.BeginFigure(tail, false);
            fill.LineTo(tip);
            fill.EndFigure(false);
            fill.BeginFigure(Wing(1), false);
            fill.LineTo(tip);
            fill.LineTo(Wing(-1));
            fill.EndFigure(false);
            return (spine, null);
        }
        fill.BeginFigure(points[0], false);
        if (points.Count == 2)
            fill.LineTo(points[1]);
        else
        {
            // Each point serves as a control point, and the curve passes through the midpoints
            // between neighbours, which rounds the corners.
            for (var index = 1; index < points.Count - 1; index++)
            {
                var middle = new Point((points[index].X + points[index + 1].X) / 2,
                    (points[index].Y + points[index + 1].Y) / 2);
                fill.QuadraticBezierTo(points[index], middle);
            }
            fill.LineTo(points[^1]);
        }
        fill.EndFigure(false);
        return (spine, null);
    }

    private static double Distance(Point a, Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>
    /// The rectangle holding every stroke on the board, as shares of the board, a board of
    /// <paramref name="frame"/> pixels. Null where there is no ink to hold.
    /// </summary>
    public static Rect? Bounds(IReadOnlyList<InkStroke> strokes, PixelSize frame)
    {
        if (strokes.Count == 0 || frame.Width <= 0 || frame.Height <= 0) return null;
        var side = Math.Min(frame.Width, frame.Height);
        var left = double.MaxValue; var top = double.MaxValue; var right = double.MinValue; var bottom = double.MinValue;
        foreach (var stroke in strokes)
        {
            // What it reaches past its own line, the dark mark included, and an arrow's point with it.
            var reach = Reach(stroke) + (stroke.Arrow ? Math.Max(stroke.Size * 4.2, 0.022) / 2 : 0);
            // Reach is a share of the shorter side, turned into a share of each axis; on a 200x100
            // board, dx is half of dy.
            var dx = reach * side / frame.Width; var dy = reach * side / frame.Height;
            foreach (var point in stroke.Points)
            {
                left = Math.Min(left, point.X - dx); top = Math.Min(top, point.Y - dy);
                right = Math.Max(right, point.X + dx); bottom = Math.Max(bottom, point.Y + dy);
            }
        }
        // The box is clamped to the board, and one left with under a ten-thousandth of width or
        // height holds no ink.
        left = Math.Max(left, 0); top = Math.Max(top, 0); right = Math.Min(right, 1); bottom = Math.Min(bottom, 1);
        return right - left > 0.0001 && bottom - top > 0.0001 ? new Rect(left, top, right - left, bottom - top) : null;
    }
}
