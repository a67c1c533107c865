using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Garmeza.Gui.Media;

namespace Garmeza.Gui.Views;

/// <summary>
/// The crop frame laid over a live picture: the dim veil on everything
/// outside [Box], the handles around it, and the thirds guide.
///
/// The preview keeps its square, so the picture is found through the same
/// ruling as every other picture in the window and the rectangle is drawn
/// over it rather than fitted to it.
/// </summary>
public sealed class CropOverlay : Control
{
    /// <summary>Outside the kept part: dimmed.</summary>
    private static readonly IBrush Outside = new SolidColorBrush(Colors.Black, 0.6);
    internal static readonly IPen Edge = new Pen(new SolidColorBrush(Color.FromRgb(245, 245, 245)), 1);
    private static readonly IPen Thirds = new Pen(new SolidColorBrush(Color.FromArgb(77, 255, 255, 255)), 1);
    private static readonly IBrush Handle = new SolidColorBrush(Color.FromRgb(245, 245, 245));
    private static readonly IPen HandleEdge = new Pen(new SolidColorBrush(Colors.Black, 0.45), 1);

    private CropGrip _under = CropGrip.None;
    private bool _guiding;
    private (PixelSize frame, Rect box)? _over;

    /// <summary>The crop being edited, or null when there is nothing to cut.</summary>
    public CropBox? Box { get; private set; }

    /// <summary>Whether the handles answer the pointer: whenever there is a box.</summary>
    public bool Editing { get; private set; }

    /// <summary>The box moved (a drag in progress).</summary>
    public event System.Action? Changed;

    /// <summary>The drag began.</summary>
    public event System.Action? Took;

    /// <summary>While guiding, the thirds span the whole picture rather
    /// than the kept part.</summary>
    public bool Guiding
    {
        get => _guiding;
        set { if (_guiding == value) return; _guiding = value; InvalidateVisual(); }
    }

    public void Edit(CropBox? box)
    {
        Box = box;
        Editing = box is not null;
        IsHitTestVisible = Editing;
        IsVisible = box is not null;
        InvalidateVisual();
    }

    /// <summary>
    /// A picture that has already been cut: its size, and where the kept part
    /// lands as fractions of it. Null lays the box over the whole picture.
    /// </summary>
    public (PixelSize frame, Rect box)? Over
    {
        set
        {
            var prev = _over; var next = value;
            if (prev.HasValue != next.HasValue ||
                (prev.HasValue && (prev.Value.frame != next!.Value.frame ||
                                   prev.Value.box != next.Value.box)))
            {
                _over = value;
                InvalidateVisual();
            }
        }
    }

    /// <summary>Where the cut's rectangle lands on the control, in control
    /// pixels; empty when there is no picture to lay it over yet.</summary>
    public Rect Placed
    {
        get
        {
            // Placed stays empty until the control has been laid out at least one pixel each way,
            // so the mapping and drawing below all bail out on a zero-size control instead of
            // dividing by zero.
            if (Box is null || Bounds.Width < 1 || Bounds.Height < 1) return default;
            // _over holds fractions of the picture, so a kept part at (0.25, 0, 0.5, 1) on a
            // 1920x1080 frame fitted into a 960x540 control becomes the rectangle (240, 0, 480,
            // 540).
            if (_over is (PixelSize frame, Rect rect) && frame.Width > 0 && frame.Height > 0)
            {
                // Over a picture that has already been cut, the rectangle is
                // laid over the picture as it stands.
                var land = Compositing.Fit(new Size(frame.Width, frame.Height), Bounds.Size);
                double left_ = (Bounds.Width - land.Width) / 2, top_ = (Bounds.Height - land.Height) / 2;
                return new Rect(left_ + rect.X * land.Width, top_ + rect.Y * land.Height,
                                rect.Width * land.Width, rect.Height * land.Height);
            }
            // With nothing already cut, the whole picture is fitted into the control and centered,
            // leaving equal bars on the two sides that do not fill.
            var size = Compositing.Fit(new Size(Box.Picture.Width, Box.Picture.Height), Bounds.Size);
            double left = (Bounds.Width - size.Width) / 2, top = (Bounds.Height - size.Height) / 2;
            return new Rect(left, top, size.Width, size.Height);
        }
    }

    /// <summary>A cut-picture position, as it stands on the control.</summary>
    public Point ToScreen(PixelPoint at)
    {
        var land = Placed; var box = Box;
        if (box is null || land.Width < 1) return default;
        return new Point(
            land.X + at.X * land.Width / box.Picture.Width,
            land.Y + at.Y * land.Height / box.Picture.Height);
    }

    /// <summary>Where in the cut picture a control position lands.</summary>
    public PixelPoint ToPicture(Point at)
    {
        var land = Placed; var box = Box;
        if (box is null || land.Width < 1) return default;
        // Rounds to the nearest picture pixel, and does not clamp, so a pointer off the picture
        // gives negative or oversized coordinates.
        return new PixelPoint(
            (int)System.Math.Round((at.X - land.X) * box.Picture.Width / land.Width),
            (int)System.Math.Round((at.Y - land.Y) * box.Picture.Height / land.Height));
    }

    /// <summary>How close, in picture pixels, the pointer may be to an edge
    /// and still grip it: 11 control pixels, whatever the picture's size.</summary>
    private double Slack()
    {
        var land = Placed;
        if (Box is null || land.Width < 1) return 11;
        // Scales 11 control pixels into picture pixels: a 3840-wide picture shown 960 wide gets a
        // slack of 44.
        return 11 * Box.Picture.Width / land.Width;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var box = Box;
        // Only a left press starts a drag; other buttons fall through unhandled.
        if (box is null || !Editing || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        var at = ToPicture(e.GetPosition(this));
        var grip = box.At(at, Slack());
        if (grip == CropGrip.None) return;
        // Took is raised before Begin, so a handler sees the box as it stood before the drag.
        Took?.Invoke();
        box.Begin(grip, at);
        // Capturing keeps moves and the release coming here while the pointer is outside the
        // control, so a drag ends on release rather than on leaving the control.
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var box = Box;
        if (box is null || !Editing) return;
        var at = ToPicture(e.GetPosition(this));
        if (box.Holding)
        {
            box.DragTo(at, e.KeyModifiers);
            InvalidateVisual();
            Changed?.Invoke();
            e.Handled = true;
        }
        else ShowCursor(box.At(at, Slack()));
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        var box = Box;
        if (box is null || !box.Holding) return;
        box.End();
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        var box = Box;
        // Losing capture without a release, for example to another control, still ends the drag,
        // so Holding never stays set.
        if (box is { Holding: true }) { box.End(); InvalidateVisual(); }
    }

    private void ShowCursor(CropGrip grip)
    {
        // Creating a cursor on every move is avoided: the cursor is only replaced when the grip
        // under the pointer changes.
        if (_under == grip) return;
        _under = grip;
        Cursor = new Cursor(grip switch
        {
            CropGrip.Inside => StandardCursorType.SizeAll,
            CropGrip.TopLeft => StandardCursorType.TopLeftCorner,
            CropGrip.TopRight => StandardCursorType.TopRightCorner,
            CropGrip.BottomLeft => StandardCursorType.BottomLeftCorner,
            CropGrip.BottomRight => StandardCursorType.BottomRightCorner,
            CropGrip.Right or CropGrip.Left => StandardCursorType.SizeWestEast,
            CropGrip.Top or CropGrip.Bottom => StandardCursorType.SizeNorthSouth,
            _ => StandardCursorType.Arrow,
        });
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // A transparent fill across the whole control lets it receive the pointer everywhere while
        // editing, not only where something is drawn.
        if (Editing) context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        var box = Box;
        if (box is null) return;
        var land = Placed;
        if (land.Width < 1 || land.Height < 1) return;
        // The kept rectangle is built from its top-left and bottom-right corners mapped to the
        // control, so it follows whatever scaling Placed applies.
        var kept = new Rect(box.Box.X is var x ? ToScreen(new PixelPoint(x, box.Box.Y)) : default,
                            ToScreen(new PixelPoint(box.Box.Right, box.Box.Bottom)));
        // The veil and guides are clipped to the control so nothing dims beyond its bounds.
        using (context.PushClip(new Rect(Bounds.Size)))
        {
            // The veil: four rectangles around the kept one, within the picture.
            context.FillRectangle(Outside, new Rect(land.X, land.Y, land.Width, kept.Y - land.Y));
            context.FillRectangle(Outside, new Rect(land.X, kept.Bottom, land.Width, land.Bottom - kept.Bottom));
            context.FillRectangle(Outside, new Rect(land.X, kept.Y, kept.X - land.X, kept.Height));
            context.FillRectangle(Outside, new Rect(kept.Right, kept.Y, land.Right - kept.Right, kept.Height));
            // Thirds: across the whole picture while guiding, otherwise
            // inside the kept part.
            var guide = Guiding ? land : kept;
            for (int i = 1; i <= 2; i++)
            {
                double gx = guide.X + guide.Width * i / 3, gy = guide.Y + guide.Height * i / 3;
                context.DrawLine(Thirds, new Point(gx, guide.Y), new Point(gx, guide.Bottom));
                context.DrawLine(Thirds, new Point(guide.X, gy), new Point(guide.Right, gy));
            }
        }
        // The clip grows by 9 so the marks, which sit up to 4 pixels outside the rectangle, are
        // not cut off when the crop reaches the control's edge.
        using (context.PushClip(new Rect(Bounds.Size).Inflate(9)))
        {
            context.DrawRectangle(null, Edge, kept);
            // Corner brackets and side bars that show where each grip is.
            // Where the rectangle is too small for the marks, only the
            // rectangle itself is drawn.
            foreach (var part in Marks(kept))
                context.DrawRectangle(Handle, HandleEdge, part);
        }
    }

    /// <summary>The crop rectangle's marks in place: an L-bracket at each
    /// corner and a bar centered on each side, trimmed where the rectangle is
    /// too small to carry both, and none where not even the least of them
    /// would fit.</summary>
    public static IEnumerable<Rect> Marks(Rect kept)
    {
        // Arms are at most 22 and at most 45% of the shorter side, so two arms on one side never
        // meet: a 30-pixel side gives arms of 13.5.
        double arm = System.Math.Min(22, System.Math.Min(kept.Width, kept.Height) * 0.45);
        if (arm < 1) yield break;                 // too small for anything to mean more
        // The bar takes the room left between the two arms with 4 pixels of gap at each end, at
        // most 32: a 100-wide rectangle with 22 arms gets a 32 bar, a 60-wide one a bar of 8.
        double barX = System.Math.Min(32, kept.Width - 2 * arm - 8);
        double barY = System.Math.Min(32, kept.Height - 2 * arm - 8);
        // Just outside the rectangle, so they do not cover what it keeps.
        double left = kept.X - 4, right = kept.Right + 1, top = kept.Y - 4, bottom = kept.Bottom + 1;
        // Two arms at each corner; a bar at each side's middle where it fits
        // (no less than 4).
        yield return new Rect(left, top, 3, arm);
        yield return new Rect(left, top, arm, 3);
        yield return new Rect(right, top, 3, arm);
        // The horizontal arms on the right and bottom are shifted back by arm - 3 so the bracket's
        // outer corner lines up with the vertical arm's outside.
        yield return new Rect(right + 3 - arm, top, arm, 3);
        yield return new Rect(left, bottom + 3 - arm, 3, arm);
        yield return new Rect(left, bottom, arm, 3);
        yield return new Rect(right, bottom + 3 - arm, 3, arm);
        yield return new Rect(right + 3 - arm, bottom, arm, 3);
        double middleX = kept.X + kept.Width / 2, middleY = kept.Y + kept.Height / 2;
        // A bar is left out when it would be under 4 pixels.
        if (barX >= 4)
        {
            yield return new Rect(middleX - barX / 2, top, barX, 3);
            yield return new Rect(middleX - barX / 2, bottom, barX, 3);
        }
        if (barY >= 4)
        {
            yield return new Rect(left, middleY - barY / 2, 3, barY);
            yield return new Rect(right, middleY - barY / 2, 3, barY);
        }
    }
}
