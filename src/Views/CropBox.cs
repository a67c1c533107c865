using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Input;

namespace Garmeza.Gui.Views;

/// <summary>The crop overlay's geometry, without the window around it: a rectangle inside the shot, held to whole pixels and a size the preview can always grab.</summary>
/// <remarks>
/// Aspect is width over height, 0 for free form. Changing the aspect keeps the centre, while
/// changing a size keeps the corner opposite the one being dragged.
/// </remarks>
public sealed class CropBox
{
    private CropGrip _held;
    private PixelRect _from;
    private PixelPoint _grabbed;

    public int SmallestWidth { get; init; } = 16;
    public int SmallestHeight { get; init; } = 16;

    public CropBox(PixelSize picture)
    {
        // Every later clamp relies on the picture being at least 16 pixels each way.
        Picture = Held(picture);
        Box = new PixelRect(0, 0, Picture.Width, Picture.Height);
    }

    /// <summary>The picture is held to at least 16 pixels each way.</summary>
    private static PixelSize Held(PixelSize picture) => new(Math.Max(16, picture.Width), Math.Max(16, picture.Height));

    public PixelSize Picture { get; private set; }

    /// <summary>
    /// The floors never exceed the picture, so a clamp's lower bound never passes its upper.
    /// </summary>
    private int FloorX => Math.Min(SmallestWidth, Picture.Width);
    private int FloorY => Math.Min(SmallestHeight, Picture.Height);

    public PixelRect Box { get; private set; }
    public double Aspect { get; private set; }

    /// <summary>No crop at all: the rectangle is the whole picture.</summary>
    public bool Whole => Box.X == 0 && Box.Y == 0 && Box.Width == Picture.Width && Box.Height == Picture.Height;

    public bool Holding => _held != CropGrip.None;

    /// <summary>A rectangle from the sidebar's numbers, clamped and held to the aspect; an unset one is the whole picture.</summary>
    public void Use(PixelRect box, double aspect)
    {
        Aspect = aspect > 0 ? aspect : 0;
        if (box == default) box = new PixelRect(Picture);
        // Size is clamped first so the position clamp has a non-negative range.
        var width = Math.Clamp(box.Width, FloorX, Picture.Width);
        var height = Math.Clamp(box.Height, FloorY, Picture.Height);
        Box = new PixelRect(Math.Clamp(box.X, 0, Picture.Width - width),
            Math.Clamp(box.Y, 0, Picture.Height - height), width, height);
    }

    /// <summary>The largest rectangle of the aspect this picture holds at all, centred.</summary>
    public void Fit(double aspect)
    {
        Aspect = aspect > 0 ? aspect : 0;
        if (Aspect <= 0)
            return;

        // Fill the width first; if the height would overflow, fill the height instead. A 1920×1080
        // picture at aspect 1 gives 1080×1080 at x 420.
        var height = Picture.Width / Aspect;
        double width = Picture.Width;
        if (height > Picture.Height)
        {
            height = Picture.Height;
            width = height * Aspect;
        }

        var w = Math.Clamp((int)Math.Round(width), FloorX, Picture.Width);
        var h = Math.Clamp((int)Math.Round(height), FloorY, Picture.Height);
        Box = new PixelRect((Picture.Width - w) / 2, (Picture.Height - h) / 2, w, h);
    }

    /// <summary>The same regions on a new aspect, around the same centre.</summary>
    public void Reshape(double aspect)
    {
        if (aspect <= 0)
        {
            Aspect = 0;
            return;
        }

        Aspect = aspect;
        var centreX = Box.X + Box.Width / 2.0;
        var centreY = Box.Y + Box.Height / 2.0;
        // The largest size that keeps the centre inside the picture is twice the distance to the
        // nearer edge.
        var maxWidth = 2 * Math.Min(centreX, Picture.Width - centreX);
        var maxHeight = 2 * Math.Min(centreY, Picture.Height - centreY);

        var wide = (double)Box.Width;
        var tall = wide / Aspect;
        // Keep the width when the new aspect allows; otherwise keep the height.
        if (tall > maxHeight)
        {
            tall = Box.Height;
            wide = tall * Aspect;
        }

        // Shrink to fit around the centre first, then grow to the floor; growing wins when the two
        // disagree, and the final clamp keeps it inside.
        Scale(ref wide, ref tall, Math.Min(maxWidth / Math.Max(wide, 1e-6), maxHeight / Math.Max(tall, 1e-6)), false);
        Scale(ref wide, ref tall, Math.Max(FloorX / Math.Max(wide, 1e-6), FloorY / Math.Max(tall, 1e-6)), true);

        var width = Math.Clamp((int)Math.Round(wide), FloorX, Picture.Width);
        var height = Math.Clamp((int)Math.Round(tall), FloorY, Picture.Height);
        Box = new PixelRect(
            Math.Clamp((int)Math.Round(centreX - width / 2.0), 0, Picture.Width - width),
            Math.Clamp((int)Math.Round(centreY - height / 2.0), 0, Picture.Height - height),
            width, height);
    }

    /// <summary>A 90° turn remaps the pictures and keeps the rectangle on what it held.</summary>
    public void Turn(int quarters, PixelSize turned)
    {
        // Negative turns are normalised, so -1 becomes 3 clockwise quarters.
        var turns = ((quarters % 4) + 4) % 4;
        var picture = Picture;
        var box = Box;
        for (var i = 0; i < turns; i++)
        {
            // Each clockwise quarter moves the box's left edge to the distance of its bottom from
            // the bottom of the picture, and swaps width and height.
            box = new PixelRect(picture.Height - (box.Y + box.Height), box.X, box.Height, box.Width);
            picture = new PixelSize(picture.Height, picture.Width);
        }

        Picture = Held(turned);
        // An odd number of turns inverts the aspect, so 16/9 becomes 9/16.
        Use(box, turns % 2 == 1 && Aspect > 0 ? 1 / Aspect : Aspect);
    }

    /// <summary>The region maps back onto this frame under its preview's mirror, aspect and all.</summary>
    public void Mirror() => Use(new PixelRect(Picture.Width - Box.Right, Box.Y, Box.Width, Box.Height), Aspect);

    /// <summary>The region maps back onto this frame under its preview's flip, aspect and all.</summary>
    public void MirrorDown() => Use(new PixelRect(Box.X, Picture.Height - Box.Bottom, Box.Width, Box.Height), Aspect);

    /// <summary>Keeps the same middle point and either grows or shrinks the region by a factor.</summary>
    public void Scale(double by)
    {
        // Zero, negative, NaN and infinite factors are ignored.
        if (!(by > 0) || double.IsInfinity(by))
            return;

        var centreX = Box.X + Box.Width / 2.0;
        var centreY = Box.Y + Box.Height / 2.0;
        // In free form the box's current ratio still keeps the shape while scaling.
        var ratio = Aspect > 0 ? Aspect
            : Box.Height > 0 ? Box.Width / (double)Box.Height : 0;

        var wide = Box.Width * by;
        var tall = ratio > 0 ? wide / ratio : Box.Height * by;

        if (Aspect > 0)
        {
            // With an aspect, both sides shrink together so the ratio holds; in free form each
            // side is capped on its own.
            Scale(ref wide, ref tall, Math.Min(Picture.Width / Math.Max(wide, 1e-6), Picture.Height / Math.Max(tall, 1e-6)), false);
        }
        else
        {
            wide = Math.Min(wide, Picture.Width);
            tall = Math.Min(tall, Picture.Height);
        }

        Scale(ref wide, ref tall, Math.Max(FloorX / Math.Max(wide, 1e-6), FloorY / Math.Max(tall, 1e-6)), true);

        var width = Math.Clamp((int)Math.Round(wide), FloorX, Picture.Width);
        var height = Math.Clamp((int)Math.Round(tall), FloorY, Picture.Height);
        Box = new PixelRect(
            Math.Clamp((int)Math.Round(centreX - width / 2.0), 0, Picture.Width - width),
            Math.Clamp((int)Math.Round(centreY - height / 2.0), 0, Picture.Height - height),
            width, height);
    }

    /// <summary>Scales both by a factor, only upwards when <paramref name="least"/> is set and only downwards otherwise.</summary>
    private static void Scale(ref double wide, ref double tall, double by, bool least)
    {
        // Upward mode ignores factors at or below 1; downward mode ignores those at or above 1.
        if (least ? by <= 1 : by >= 1)
            return;

        wide *= by;
        tall *= by;
    }

    /// <summary>The eight grips, corners first, in a fixed order so focus can walk them.</summary>
    public static readonly IReadOnlyList<CropGrip> Grips =
    [
        CropGrip.TopLeft, CropGrip.Top, CropGrip.TopRight, CropGrip.Right,
        CropGrip.BottomRight, CropGrip.Bottom, CropGrip.BottomLeft, CropGrip.Left,
    ];

    /// <summary>Where a grip sits, in pixel space.</summary>
    public PixelPoint Grip(CropGrip grip)
    {
        // Middles use integer division, so an odd width puts the middle grip half a pixel left.
        var middleX = Box.X + Box.Width / 2;
        var middleY = Box.Y + Box.Height / 2;
        return grip switch
        {
            CropGrip.TopLeft => new PixelPoint(Box.X, Box.Y),
            CropGrip.Top => new PixelPoint(middleX, Box.Y),
            CropGrip.TopRight => new PixelPoint(Box.Right, Box.Y),
            CropGrip.Right => new PixelPoint(Box.Right, middleY),
            CropGrip.BottomRight => new PixelPoint(Box.Right, Box.Bottom),
            CropGrip.Bottom => new PixelPoint(middleX, Box.Bottom),
            CropGrip.BottomLeft => new PixelPoint(Box.X, Box.Bottom),
            CropGrip.Left => new PixelPoint(Box.X, middleY),
            _ => new PixelPoint(middleX, middleY),
        };
    }

    /// <summary>What is under a pixel: the nearest grip within the slack, else the middle if the shape's there, else nothing.</summary>
    /// <remarks>
    /// A square of half-width <c>slack</c>, not a circle.
    /// </remarks>
    public CropGrip At(PixelPoint at, double slack)
    {
        var grip = CropGrip.None;
        var reach = slack;
        foreach (var candidate in Grips)
        {
            var spot = Grip(candidate);
            var distance = Math.Max(Math.Abs(spot.X - at.X), Math.Abs(spot.Y - at.Y));
            // Ties go to the later grip in the list, since the reach shrinks to the equal
            // distance.
            if (distance <= reach)
            {
                reach = distance;
                grip = candidate;
            }
        }

        if (grip != CropGrip.None)
            return grip;

        // The right and bottom edges count as inside.
        return at.X >= Box.X && at.X <= Box.Right && at.Y >= Box.Y && at.Y <= Box.Bottom
            ? CropGrip.Inside
            : CropGrip.None;
    }

    public void Begin(CropGrip grip, PixelPoint at)
    {
        _held = grip;
        // Drags measure from the box and pointer at the start, so rounding does not build up
        // across moves.
        _from = Box;
        _grabbed = at;
    }

    /// <summary>Inside slides without reshaping; the grips pull the box.</summary>
    public void DragTo(PixelPoint at, KeyModifiers keys = KeyModifiers.None)
    {
        switch (_held)
        {
            case CropGrip.None:
                return;

            case CropGrip.Inside:
                Slide(at);
                return;

            default:
                // Holding Control keeps the starting shape when no aspect is set.
                Pull(at, keys.HasFlag(KeyModifiers.Control));
                return;
        }
    }

    public void End() => _held = CropGrip.None;

    /// <remarks>
    /// Slides, on the size it was.
    /// </remarks>
    private void Slide(PixelPoint at)
    {
        // The size comes from the start of the drag, so sliding into an edge stops the box there
        // without shrinking it.
        var x = Math.Clamp(_from.X + (at.X - _grabbed.X), 0, Picture.Width - _from.Width);
        var y = Math.Clamp(_from.Y + (at.Y - _grabbed.Y), 0, Picture.Height - _from.Height);
        Box = new PixelRect(x, y, _from.Width, _from.Height);
    }

    /// <summary>Pulls the box size toward a pointer coordinate, holding the original corner.</summary>
    private void Pull(PixelPoint at, bool keep)
    {
        var drawsLeft = _held is CropGrip.TopLeft or CropGrip.Left or CropGrip.BottomLeft;
        var drawsRight = _held is CropGrip.TopRight or CropGrip.Right or CropGrip.BottomRight;
        var drawsUp = _held is CropGrip.TopLeft or CropGrip.Top or CropGrip.TopRight;
        var drawsDown = _held is CropGrip.BottomLeft or CropGrip.Bottom or CropGrip.BottomRight;

        var aspect = Aspect > 0 ? Aspect
            : keep && _from.Height > 0 ? _from.Width / (double)_from.Height : 0;

        if (aspect <= 0)
        {
            // Each edge where a grip draws it, the opposite one fixed.
            var left = (double)_from.X;
            var top = (double)_from.Y;
            var right = (double)_from.Right;
            var bottom = (double)_from.Bottom;
            if (drawsLeft)
                left = Math.Clamp(at.X, 0, Math.Max(0, right - FloorX));
            if (drawsRight)
                right = Math.Clamp(at.X, Math.Min(left + FloorX, Picture.Width), Picture.Width);
            if (drawsUp)
                top = Math.Clamp(at.Y, 0, Math.Max(0, bottom - FloorY));
            if (drawsDown)
                bottom = Math.Clamp(at.Y, Math.Min(top + FloorY, Picture.Height), Picture.Height);

            Box = new PixelRect((int)left, (int)top, (int)(right - left), (int)(bottom - top));
            return;
        }

        // The anchor is the opposite edge, or the middle on an axis the grip doesn't draw.
        var anchorX = drawsRight ? _from.X : drawsLeft ? _from.Right : _from.X + _from.Width / 2.0;
        var anchorY = drawsDown ? _from.Y : drawsUp ? _from.Bottom : _from.Y + _from.Height / 2.0;
        double distance;
        // A corner follows whichever axis the pointer has pulled further, with height measured in
        // width units.
        if ((drawsLeft || drawsRight) && (drawsUp || drawsDown))
            distance = Math.Max(Math.Abs(at.X - anchorX), Math.Abs(at.Y - anchorY) * aspect);
        else
            distance = drawsLeft || drawsRight ? Math.Abs(at.X - anchorX) : Math.Abs(at.Y - anchorY) * aspect;

        // At least one pixel keeps the height division and later scales meaningful.
        distance = Math.Max(distance, 1);
        var height = distance / aspect;

        // An edge grip is centred on the other axis, so it may grow to twice the room on the
        // nearer side.
        var maxWide = drawsRight ? Picture.Width - anchorX : drawsLeft ? anchorX : 2 * Math.Min(anchorX, Picture.Width - anchorX);
        var maxTall = drawsDown ? Picture.Height - anchorY : drawsUp ? anchorY : 2 * Math.Min(anchorY, Picture.Height - anchorY);
        // The floor is applied before the picture limit, so the limit has the last word; the
        // clamps below hold the floor anyway.
        Scale(ref distance, ref height, Math.Max(FloorX / Math.Max(distance, 1e-6), FloorY / Math.Max(height, 1e-6)), true);
        Scale(ref distance, ref height, Math.Min(maxWide / Math.Max(distance, 1e-6), maxTall / Math.Max(height, 1e-6)), false);

        var boxLeft = drawsRight ? anchorX : drawsLeft ? anchorX - distance : anchorX - distance / 2;
        var boxTop = drawsDown ? anchorY : drawsUp ? anchorY - height : anchorY - height / 2;
        var width = Math.Clamp((int)Math.Round(distance), FloorX, Picture.Width);
        var tall = Math.Clamp((int)Math.Round(height), FloorY, Picture.Height);
        Box = new PixelRect(
            Math.Clamp((int)Math.Round(boxLeft), 0, Picture.Width - width),
            Math.Clamp((int)Math.Round(boxTop), 0, Picture.Height - tall),
            width, tall);
    }
}

/// <summary>Which gesture a pointer began: one corner or edge, everything inside it, or nothing at all.</summary>
public enum CropGrip
{
    None,
    Inside,
    TopLeft,
    Top,
    TopRight,
    Right,
    BottomRight,
    Bottom,
    BottomLeft,
    Left,
}
