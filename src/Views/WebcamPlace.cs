using System;
using Avalonia;

namespace Garmeza.Gui.Views;

/// <summary>Where your webcam's window goes in a picture, from a placement setting — and, with
/// <see cref="SpotOf"/>, back from a window to the setting.</summary>
public static class WebcamPlace
{
    /// <summary>Where a setting puts your webcam's window, as fractions of the picture, together with
    /// the crop it shows.</summary>
    public static WebcamPlaced Of(
        WebcamSpot spot, Rect crop, string shape,
        double pictureWidth, double pictureHeight, double cameraWidth, double cameraHeight,
        int largest = 50)
    {
        // With nothing to measure against there's no window; the crop is passed back untouched so
        // the caller still has it.
        if (pictureWidth <= 0 || pictureHeight <= 0 || cameraWidth <= 0 || cameraHeight <= 0)
            return new(new Rect(), crop);
        // A circle needs a square cutting first, or its window comes out an ellipse and the shape
        // passed to Box is wrong.
        if (shape == "circle")
            crop = Square(crop, cameraWidth, cameraHeight);

        // Crop fractions times the camera's size give pixels, so width / height is the shape on
        // screen: a full 1280×720 crop gives 16:9.
        double width = crop.Width * cameraWidth;
        double height = crop.Height * cameraHeight;
        var box = Box(spot, width / height, pictureWidth, pictureHeight, largest,
                      ShareOf(crop, shape == "circle"));
        return new(box, crop);
    }

    /// <summary>How much of your camera's picture the window shows, on the side its size is measured on.
    /// <para>A circle's crop is measured on its <i>long</i> side. Where there's nothing to measure,
    /// you're using all of it.</para></summary>
    public static double ShareOf(Rect crop, bool circle)
    {
        // A circle's size is set by its long side, so a tall crop still counts its full height.
        double usable = circle ? Math.Max(crop.Width, crop.Height) : crop.Width;
        return usable > 0 ? usable : 1;
    }

    /// <summary>Where your webcam's window goes in a picture that size, as fractions — and how big it comes out.</summary>
    public static Rect Box(WebcamSpot spot, double shape, double pictureWidth, double pictureHeight,
        int largest = 50, double share = 1)
    {
        if (pictureWidth <= 0 || pictureHeight <= 0 || !(shape > 0)) return new();

        // Size is a percentage of the picture's width, clamped to 10 to largest, then shrunk by
        // the share shown and by the wide-picture scale. At 25%, full share, 16:9 it's a quarter
        // of the width.
        double fraction = Math.Clamp(spot.SizePercent, 10, largest) / 100.0 * Shown(share) * SizeScale(pictureWidth, pictureHeight);
        // Height turns width into pixels, divides by the shape and comes back to a fraction of the
        // height: 0.25 of a 1920×1080 picture at 16:9 is 0.25 high.
        double width = fraction, height = fraction * pictureWidth / shape / pictureHeight;
        if (height > 0.9)
        {   // never taller than nine tenths of the picture, keeping its shape
            width *= 0.9 / height;
            height = 0.9;
        }
        // The default margin is 2% of the height on both axes, so it is the same number of pixels
        // either way.
        double gap = 0.02 * pictureHeight;
        // An X or Y set as a fraction spans the room left beside the window, so 0 sits against the
        // edge and 1 against the far edge. Without one, the window keeps the gap, but never more
        // than the room left.
        double horizontal = spot.X is { } x ? Math.Min(x, 1) * (1 - width) : Math.Min(gap / pictureWidth, Math.Max(0, 1 - width));
        double vertical = spot.Y is { } y ? Math.Min(y, 1) * (1 - height) : Math.Min(gap / pictureHeight, Math.Max(0, 1 - height));
        bool leftColumn = spot.Corner is "top_left" or "bottom_left";
        bool topRow = spot.Corner is "top_left" or "top_right";
        // Offsets are measured from the corner's own edges, so right and bottom corners count back
        // from 1 less the window.
        return new(
            leftColumn ? horizontal : 1 - horizontal - width,
            topRow ? vertical : 1 - vertical - height,
            width, height);
    }

    /// <summary>The share of the picture that's shown, or all of it where the share is out of range.</summary>
    private static double Shown(double share) => (share is > 0 and <= 1) ? share : 1;

    /// <summary>Shrinks the window in pictures wider than 16:9, so it keeps its size against the picture's height.</summary>
    public static double SizeScale(double pictureWidth, double pictureHeight) =>
        (pictureWidth > 0 && pictureHeight > 0) ? Math.Min(1, 16.0 / 9 / (pictureWidth / pictureHeight)) : 1;

    /// <summary>The same as <see cref="Box"/>, from a place and its proportions — for a caller that has
    /// those rather than the camera's size.</summary>
    public static (double X, double Y, double Width, double Height) AtSpot(
        WebcamSpot spot, (double X, double Y, double Width, double Height) place,
        double pictureWidth, double pictureHeight, double share = 1)
    {
        if (pictureWidth <= 0 || pictureHeight <= 0 || place.Width <= 0 || place.Height <= 0)
            return place;
        // The place's fractions are changed back to pixels before dividing, so the result is a
        // true width-to-height shape.
        double atSpot = place.Width * pictureWidth /* pixels */ / (place.Height * pictureHeight);
        var box = Box(spot, atSpot, pictureWidth, pictureHeight, 50, share);
        return box.Width > 0 ? (box.X, box.Y, box.Width, box.Height) : place;
    }

    /// <summary>Where a webcam's window is in a picture that size, back to the setting's four numbers.</summary>
    public static WebcamSpot SpotOf(Rect box, double pictureWidth, double pictureHeight,
        int largest = 50, double share = 1)
    {
        double left = box.X * pictureWidth; double top = box.Y * pictureHeight;
        double width = box.Width * pictureWidth; double height = box.Height * pictureHeight;
        double gap = 0.02 * pictureHeight;
        // The corner is the quadrant holding the window's centre.
        bool leftColumn = left + width / 2 < pictureWidth / 2.0;
        bool topRow = top + height / 2 < pictureHeight / 2.0;
        double rightGap = pictureWidth - width, bottomGap = pictureHeight - height;
        double fromSide = leftColumn ? left : rightGap - left, fromTopBottom = topRow ? top : bottomGap - top;
        // Within half a pixel of the default gap, the value reads as unset (null), so the corner's
        // margin comes back as it was. Otherwise the offset becomes a fraction of the room left, 0
        // where there's none.
        double? x = Math.Abs(fromSide - gap) < 0.5 ? null : (rightGap <= 0 ? 0 : Math.Clamp(fromSide / rightGap, 0, 1));
        double? y = Math.Abs(fromTopBottom - gap) < 0.5 ? null : (bottomGap <= 0 ? 0 : Math.Clamp(fromTopBottom / bottomGap, 0, 1));
        // This undoes Box's scaling, and rounds and clamps to the same 10 to largest range, so Box
        // and SpotOf round-trip.
        int size = Math.Clamp((int)Math.Round(box.Width / Shown(share) / SizeScale(pictureWidth, pictureHeight) * 100), 10, largest);
        return new WebcamSpot((topRow ? "top_" : "bottom_") + (leftColumn ? "left" : "right"), x, y, size);
    }

    /// <summary>The centre's most square cutting of a crop, in the picture's own terms — so a circle's
    /// window isn't an ellipse.</summary>
    public static Rect Square(Rect crop, double cameraWidth, double cameraHeight)
    {
        double width = crop.Width * cameraWidth, height = crop.Height * cameraHeight;
        // The longer side is trimmed to match the shorter one in pixels, centred. Then it is
        // turned back into a fraction of that axis.
        if (width > height)
        {
            double keep = height / cameraWidth;
            return new(crop.X + (crop.Width - keep) / 2, crop.Y, keep, crop.Height);
        }
        if (height > width)
        {
            double keep = width / cameraHeight;
            return new(crop.X, crop.Y + (crop.Height - keep) / 2, crop.Width, keep);
        }
        return crop;
    }
}
