using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Garmeza.Gui.Views;

// Covers and banners made from a game's key art.
//
// A tall picture makes the cover when there is one. No tall picture means the key art is laid
// at the bottom of a 2:3 cover over a copy of itself made blurry and scaled to fill, fading in
// toward the top, so the room above it still looks like the same picture.
public static class BattleNetArt
{
    // Height over width of a 2:3 cover.
    const double CoverShape = 1.5;

    // A tall picture is used as it is unless it is longer than 2:3; then it is cut to that at
    // the bottom. Key art that is too wide for the shape gets a blurred fill above it.
    public static Bitmap Cover(Bitmap keyArt, Bitmap? tall)
    {
        if (tall != null)
        {
            var wide = tall.PixelSize.Width;
            // A tall picture 1000 wide wants 1500 high; at 1500 or shorter it is returned as it
            // is.
            var high = (int)Math.Round(tall.PixelSize.Width * CoverShape);
            if (high >= tall.PixelSize.Height)
                return tall;
            // Drawn at full height from the top of a canvas only as high as 2:3 and clipped, so
            // the bottom beyond the cover is cut away.
            var picture = new Image { Source = tall, Width = wide, Height = tall.PixelSize.Height, Stretch = Stretch.Fill };
            var room = new Canvas { Width = wide, Height = high, ClipToBounds = true };
            room.Children.Add(picture);
            return Render(room, wide, high);
        }

        var width = keyArt.PixelSize.Width;
        // Key art 1920 by 1080 wants a cover 1920 by 2880, leaving 1800 rows to fill.
        var desired = (int)Math.Round(keyArt.PixelSize.Width * CoverShape);
        var existing = keyArt.PixelSize.Height;
        if (desired <= existing)
            return keyArt;

        // The mask is clear at the top edge and opaque 18% of the way down, so only the top of the
        // art fades into the blur.
        var image = new Image { Source = keyArt, Width = width, Height = existing, Stretch = Stretch.Fill, OpacityMask = Fade(new RelativePoint(0, 0, RelativeUnit.Relative), new RelativePoint(0, 0.18, RelativeUnit.Relative)) };
        // Set at the bottom, so the filled room is above it.
        Canvas.SetTop(image, desired - existing);

        var scene = new Canvas { Width = width, Height = desired, ClipToBounds = true };
        scene.Children.Add(Behind(keyArt, width, desired, 24));
        scene.Children.Add(image);
        return Render(scene, width, desired);
    }

    public static Bitmap Banner(Bitmap keyArt)
    {
        // The art takes 42% of the banner's width, 781.2 units, and its height keeps the art's own
        // shape.
        const double wide = 1860 * 0.42;
        var high = keyArt.PixelSize.Height * wide / keyArt.PixelSize.Width;

        // The mask fades in over the left 40% of the art so it meets the blur without a hard edge.
        var image = new Image { Source = keyArt, Width = wide, Height = high, Stretch = Stretch.Fill, OpacityMask = Fade(new RelativePoint(0, 0, RelativeUnit.Relative), new RelativePoint(0.4, 0, RelativeUnit.Relative)) };
        Canvas.SetLeft(image, 1860 - wide);
        // Raised by a twelfth of its height, so the top of the art sits above the banner.
        Canvas.SetTop(image, -high / 12);

        var scene = new Canvas { Width = 1860, Height = 600, ClipToBounds = true };
        scene.Children.Add(Behind(keyArt, 1860, 600, 40));
        scene.Children.Add(image);
        return Render(scene, 1860, 600);
    }

    // The picture, made blurry and a little larger so its soft edges fall outside the room.
    static Image Behind(Bitmap picture, int wide, int high, double blur)
    {
        // Grown by twice the blur on every side and shifted back by as much, so the soft, thinned
        // edges of the blur lie outside the clipped room.
        var image = new Image { Source = picture, Width = wide + blur * 4, Height = high + blur * 4, Stretch = Stretch.UniformToFill, Effect = new BlurEffect { Radius = blur } };
        Canvas.SetLeft(image, -blur * 2);
        Canvas.SetTop(image, -blur * 2);
        return image;
    }

    // Empty at one end, opaque at the other, for the picture to come through cleanly.
    static LinearGradientBrush Fade(RelativePoint from, RelativePoint to)
    {
        var brush = new LinearGradientBrush { StartPoint = from, EndPoint = to };
        brush.GradientStops.Add(new GradientStop(Colors.Transparent, 0));
        brush.GradientStops.Add(new GradientStop(Colors.Black, 1));
        return brush;
    }

    // Lays a scene out off screen and draws it into a bitmap of the given size.
    static Bitmap Render(Control scene, int wide, int high)
    {
        // A control that is never shown has no layout, so it is measured and arranged here before
        // it is drawn, or it would render empty.
        scene.Measure(new Size(wide, high));
        scene.Arrange(new Rect(0, 0, wide, high));

        var bitmap = new RenderTargetBitmap(new PixelSize(wide, high));
        bitmap.Render(scene);
        return bitmap;
    }
}
