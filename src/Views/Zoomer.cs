using Avalonia;
using System;

namespace Garmeza.Gui.Views;

/// <summary>
/// The geometry of how a replay still is shown at more than its own size: how much it is scaled,
/// which part of the still is framed, and how that part is moved about.
///
/// The still is shown by Avalonia's own Stretch.Uniform, which fits it and no more, so its size
/// within the scaled picture is already known to layout. This holds everything else as plain
/// numbers, which is what lets layout, the wheel, the drag, the keys and the buttons agree without
/// asking each other.
/// </summary>
public sealed class Zoomer
{
    /// How far the frame can be scaled inwards. 1 is the whole still, and is the floor: there is
    /// nothing beyond it to move the frame over.
    public const double Minimum = 1.0;

    /// How far the frame can be scaled inwards at most.
    public const double Maximum = 8.0;

    /// Where the still's edge sits in the control's own pixels.
    public Rect Fitted { get; private set; }

    /// How large the captured frame is, which is the still's real resolution: scaling acts on what
    /// was captured, not on what happens to be on screen.
    public PixelSize Picture { get; private set; }

    /// How far the frame is scaled in. 1 is the whole still.
    public double Zoom { get; private set; } = Minimum;

    /// Where the scaled frame sits, as its centre measured back from the fitted centre in the same
    /// pixels. Held so that the scaled frame always covers the fitted area.
    public Vector Pan { get; private set; }

    /// Whether there is anything this may change.
    public bool Zoomed => Zoom > Minimum + 1e-6;

    /// The frame itself, in the control's own pixels: the fitted area scaled about its centre.
    public Rect Shown
    {
        get
        {
            // Pan is the offset of the frame's centre from the fitted centre; at zoom 2 on a
            // 400-wide fit the frame is 800 wide.
            var centre = Fitted.Center + Pan;
            var width = Fitted.Width * Zoom;
            var height = Fitted.Height * Zoom;
            return new Rect(centre.X - width / 2, centre.Y - height / 2, width, height);
        }
    }

    /// The still laid out afresh: a new size, or a new place to be. Where zoomed, the frame is
    /// brought back in over the still rather than left over air.
    public void Fit(Rect fitted, PixelSize picture)
    {
        Fitted = fitted;
        Picture = picture;
        Hold();
    }

    /// Back to the whole still. Nothing to change when there is nothing zoomed.
    public bool Reset()
    {
        // The pan is checked too, so a stray pan left at zoom 1 is still cleared.
        if (!Zoomed && Pan == default)
        {
            return false;
        }

        Zoom = Minimum;
        Pan = default;
        return true;
    }

    /// Scales by a factor about a point in the control's own pixels, keeping that point under the
    /// same part of the still. What the wheel does with wherever it rests, and a click with the
    /// centre of the frame.
    public bool ZoomAbout(Point at, double factor)
    {
        var to = Math.Clamp(Zoom * factor, Minimum, Maximum);
        // A clamped zoom already at its limit changes nothing and reports so, letting the caller
        // skip a redraw.
        if (Math.Abs(to - Zoom) < Epsilon)
        {
            return false;
        }

        var rate = to / Zoom;

        // The point scales about the centre, and its offset from there scales by the same, so what
        // sits under `at` stays under it.
        var shown = Shown.Center;
        // With rate 2, a point 100 pixels left of the centre keeps the picture under it while the
        // centre moves to 200 pixels right of that point.
        var centre = new Point(
            at.X + (shown.X - at.X) * rate,
            at.Y + (shown.Y - at.Y) * rate);

        Zoom = to;
        Pan = centre - Fitted.Center;
        // The zoom is set before Hold, since the pan bounds depend on the new zoom.
        Hold();
        return true;
    }

    /// Moves the frame by a drag, where the still is zoomed at all.
    public bool PanBy(Vector by)
    {
        if (!Zoomed)
        {
            return false;
        }

        var was = Pan;
        Pan += by;
        Hold();
        // A drag pushing against an edge is clamped back, so this reports false when the frame did
        // not actually move.
        return Pan != was;
    }

    /// Puts the frame where something decided it should be, given by the zoom and the centre of
    /// the scaled picture in its own pixels. What going back and forth between still and motion
    /// does with the place: the same part wants the same part.
    public void PutAt(double zoom, Vector pan)
    {
        Zoom = Math.Clamp(zoom, Minimum, Maximum);
        Pan = pan;
        Hold();
    }

    /// Keeps the pan within what lets the scaled frame still cover the whole fitted area.
    private void Hold()
    {
        // At zoom 3 on a 400-wide fit the frame is 1200 wide and can move 400 either way before
        // its edge comes inside the fit; at zoom 1 there is no room and the pan is zero.
        var room = Math.Max(0, Fitted.Width * (Zoom - 1) / 2);
        var gap = Math.Max(0, Fitted.Height * (Zoom - 1) / 2);
        Pan = new Vector(Math.Clamp(Pan.X, -room, room), Math.Clamp(Pan.Y, -gap, gap));
    }

    private const double Epsilon = 1e-9;

    /// The read-out of a zoom, rounded to a whole percent.
    public static string Percent(double zoom) => Math.Round(zoom * 100).ToString("0", System.Globalization.CultureInfo.CurrentCulture) + "%";
}
