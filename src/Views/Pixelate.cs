using Avalonia;

namespace Garmeza.Gui.Views;

/// <summary>
/// The regions hidden in a screenshot, in its pixels, as the picture is turned, mirrored or leaned,
/// and as they are drawn over it on screen.
/// </summary>
public static class Pixelate
{
    /// <summary>A region carried through quarter turns clockwise (negative ones anticlockwise) of a
    /// picture of the size it has before them.</summary>
    public static PixelRect Turned(PixelRect region, PixelSize picture, int quarters)
    {
        var turns = ((quarters % 4) + 4) % 4;
        for (var i = 0; i < turns; i++)
        {
            region = new PixelRect(picture.Height - (region.Y + region.Height), region.X, region.Height, region.Width);
            picture = new PixelSize(picture.Height, picture.Width);
        }
        return region;
    }

    /// <summary>A region mirrored side to side.</summary>
    public static PixelRect Mirrored(PixelRect region, PixelSize picture)
        => new(picture.Width - region.Right, region.Y, region.Width, region.Height);

    /// <summary>A region mirrored top to bottom.</summary>
    public static PixelRect MirroredDown(PixelRect region, PixelSize picture)
        => new(region.X, picture.Height - region.Bottom, region.Width, region.Height);

    /// <summary>How much a picture leaned by some degrees is grown so it still covers its own frame.</summary>
    public static double Cover(double degrees, PixelSize picture)
    {
        if (picture.Width <= 0 || picture.Height <= 0) return 1;
        double angle = Math.Abs(degrees) * Math.PI / 180, cos = Math.Cos(angle), sin = Math.Sin(angle);
        double w = picture.Width, h = picture.Height;
        return Math.Max((w * cos + h * sin) / w, (w * sin + h * cos) / h);
    }

    /// <summary>The region drawn between two points on screen, in the pixels of a picture shown at
    /// <paramref name="placed"/> after some quarter turns clockwise, kept inside the picture.</summary>
    public static PixelRect Region(Point from, Point to, Rect placed, PixelSize picture, int turns)
    {
        if (placed.Width <= 0 || placed.Height <= 0 || picture.Width <= 0 || picture.Height <= 0) return default;
        (double X, double Y) Back(Point at)
        {
            double x = (at.X - placed.X) / placed.Width, y = (at.Y - placed.Y) / placed.Height;
            return (((turns % 4) + 4) % 4) switch { 1 => (y, 1 - x), 2 => (1 - x, 1 - y), 3 => (1 - y, x), _ => (x, y) };
        }
        var (ax, ay) = Back(from);
        var (bx, by) = Back(to);
        int left = Edge(Math.Min(ax, bx), picture.Width), right = Edge(Math.Max(ax, bx), picture.Width);
        int top = Edge(Math.Min(ay, by), picture.Height), bottom = Edge(Math.Max(ay, by), picture.Height);
        return new PixelRect(left, top, right - left, bottom - top);

        static int Edge(double share, int size) => (int)Math.Round(Math.Clamp(share, 0, 1) * size);
    }
}
