using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Media;

namespace Garmeza.Gui.Views;

/// <summary>
/// What the app keeps to draw back on a snapshot: its strokes in image pixels and where the snapshot
/// first stood.
/// </summary>
public sealed record InkDrawing(int Width, int Height, Rect Home, IReadOnlyList<InkStroke> Strokes)
{
    /// <summary>
    /// Whether two drawings are the same work: the same image size, the same home, and the same strokes
    /// in the same order.
    /// </summary>
    public bool SameAs(InkDrawing? other) =>
        other is not null && Width == other.Width && Height == other.Height
        && Home == other.Home
        && Strokes.Count == other.Strokes.Count
        && Strokes.Zip(other.Strokes).All(pair => pair.First.SameAs(pair.Second));

    /// <summary>
    /// Where a drawn place belongs in another frame: it is carried by its position relative to the home
    /// it was drawn on, scaled by its size against the home's. A frame equal to the home keeps the place
    /// exactly where it was.
    /// </summary>
    public static Rect Retarget(Rect place, Rect home, Rect other)
    {
        // A zero, negative or NaN home size would make the scale divide by zero or yield NaN; the
        // negated tests also catch NaN, and the place comes back unchanged.
        if (!(home.Width > 0) || !(home.Height > 0)) return place;
        // The scale is the place's size against the home's: a 200×100 place on a 400×200 home
        // gives 0.5 × 0.5, so a 1000×600 frame gets a 500×300 place.
        var width = place.Width / home.Width;
        var height = place.Height / home.Height;
        // The place moves by the frame's offset from the home, scaled the same way: with a home at
        // (0,0), a frame at (40,20) and scale 0.5 shift the place by (20,10).
        return new Rect(place.X + (other.X - home.X) * width, place.Y + (other.Y - home.Y) * height,
            other.Width * width, other.Height * height);
    }
}

/// <summary>One stroke of ink, kept as drawn: color, width, and the points it passed through.</summary>
public sealed record InkStroke(string Color, double Size, bool Arrow, IReadOnlyList<Point> Points,
    bool Outline = true)
{
    /// <summary>The ink's color, or the orange the strokes are drawn in by default.</summary>
    public Avalonia.Media.Color Ink =>
        Avalonia.Media.Color.TryParse(this.Color, out var color) ? color : Avalonia.Media.Color.FromRgb(0xFF, 0x60, 0x00);

    /// <summary>Whether two strokes are the same stroke: the color, width, and points it was drawn over.</summary>
    public bool SameAs(InkStroke other) =>
        string.Equals(this.Color, other.Color, StringComparison.OrdinalIgnoreCase)
        && Size.Equals(other.Size) && Arrow == other.Arrow && Outline == other.Outline
        && Points.SequenceEqual(other.Points);
}
