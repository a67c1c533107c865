using System;
using Avalonia;
using Avalonia.Media;

namespace Garmeza.Gui.Views;

/// <summary>Draws your webcam's window: the picture cut to its shape, cropped, flipped and bordered.</summary>
public static class WebcamDrawing
{
    /// <summary>What's drawn where there's no picture — a stand-in figure, so it isn't pretending to be yours.</summary>
    private static readonly IBrush Blank = new SolidColorBrush(Color.FromRgb(0x3A, 0x3D, 0x42));
    private static readonly IBrush Figure = new SolidColorBrush(Color.FromRgb(0x5E, 0x62, 0x6A));

    public static void Draw(DrawingContext context, IImage? camera, Rect box,
        Rect crop, bool flipHorizontal, bool flipVertical, string shape, double border, Color colour,
        double rounding = 0.18, bool waiting = false)
    {
        // Under a pixel there's nothing to draw. This also keeps the radius and border from
        // working on a zero size.
        if (box.Width < 1 || box.Height < 1) return;
        double small = Math.Min(box.Width, box.Height);
        // Rounding is a fraction of the short side, capped at half, where the corners meet in a
        // stadium shape.
        double radius = shape == "rounded"
            ? Math.Clamp(rounding, 0, 0.5) * small : 0;

        // Everything, the border too, is drawn inside the clip, so a border can't spill past the
        // shape.
        using (Cut(context, box, shape, radius))
        {
            if (camera is { Size.Width: > 0, Size.Height: > 0 })
            {
                var frame = camera.Size;
                // The crop is a fraction of the frame, so it is worked out again for each frame's
                // own size.
                var source = new Rect(crop.X * frame.Width, crop.Y * frame.Height,
                    crop.Width * frame.Width, crop.Height * frame.Height);
                var middle = box.Center;
                // The scale is mirrored about the box's centre. A bare −1 scale would throw the
                // picture to the far side of the origin.
                var flip = Matrix.CreateTranslation(-middle.X, -middle.Y)
                     * Matrix.CreateScale(flipHorizontal ? -1 : 1, flipVertical ? -1 : 1)
                     * Matrix.CreateTranslation(middle.X, middle.Y);
                using (context.PushTransform(flip))
                    context.DrawImage(camera, source, box);
            }
            else if (waiting)
            {
                // A plain black fill while the camera opens, so the figure doesn't flash up before
                // the first frame.
                context.FillRectangle(Brushes.Black, box);
            }
            else
            {
                // A head and shoulders, standing in for a picture there isn't.
                context.FillRectangle(Blank, box);
                double head = small * 0.17;
                context.DrawEllipse(Figure, null, new Point(box.Center.X, box.Y + box.Height * 0.42), head, head);
                context.DrawEllipse(Figure, null, new Point(box.Center.X, box.Bottom + box.Height * 0.08),
                    box.Width * 0.30, box.Height * 0.36);
            }
            if (border > 0)
            {
                // Inset by half its thickness, so the whole stroke lies inside the box.
                double thickness = border * small;
                var middle = box.Deflate(thickness / 2);
                var pen = new Pen(new SolidColorBrush(colour), thickness, lineCap: PenLineCap.Flat);
                switch (shape)
                {
                    case "circle":
                        context.DrawEllipse(null, pen, middle.Center, middle.Width / 2, middle.Height / 2);
                        break;
                    case "rounded":
                        // The stroke's inside edge follows the clip's corner, so the radius
                        // shrinks by the same half thickness as the rectangle.
                        double r = Math.Max(0, radius - thickness / 2);
                        context.DrawRectangle(null, pen, middle, r, r);
                        break;
                    default:
                        context.DrawRectangle(null, pen, middle);
                        break;
                }
            }
        }
    }

    /// <summary>Clips to the window's shape, so the preview is what a window <i>of this shape</i> looks like.</summary>
    private static IDisposable Cut(DrawingContext context, Rect box, string shape, double radius) =>
        shape switch
        {
            "circle" => context.PushGeometryClip(new EllipseGeometry(box)),
            "rounded" => context.PushClip(new RoundedRect(box, radius)),
            _ => context.PushClip(box),
        };
}
