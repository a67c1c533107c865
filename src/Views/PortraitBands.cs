using Avalonia;

namespace Garmeza.Gui.Views;

/// <summary>
/// A whole picture in a portrait frame: the picture fitted across the frame's width, the free band
/// under it where the webcam goes, and the key presses kept clear of both.
/// </summary>
public static class PortraitBands
{
    /// <summary>The webcam's band and the picture's part of the frame, for a picture of one shape in a
    /// frame of another (width over height both); null where the picture is not wider than the frame,
    /// so it leaves no band.</summary>
    public static (Rect Webcam, Rect Stream)? Of(double picture, double frame)
    {
        if (picture <= 0 || frame <= 0 || picture <= frame) return null;
        // The picture across the frame's whole width, in the middle of its height.
        var stream = new Rect(0, (1 - frame / picture) / 2, 1, frame / picture);
        return Under(stream) is { } webcam ? (webcam, stream) : null;
    }

    /// <summary>The band of the frame under a piece, or null when the piece reaches the bottom.</summary>
    public static Rect? Under(Rect piece)
        => piece.Bottom < 0.999 ? new Rect(0, piece.Bottom, 1, 1 - piece.Bottom) : null;

    /// <summary>A box of the given shape (width over height, in pixels) as large as fits in a share of the
    /// band, centred in it; frame is the frame's own shape, since the band is given in its fractions.</summary>
    public static Rect Fit(Rect band, double shape, double frame, double share)
    {
        if (band.Width <= 0 || band.Height <= 0 || shape <= 0 || frame <= 0) return default;
        double width = Math.Min(band.Width * share, band.Height * share * shape / frame);
        double height = width * frame / shape;
        return new Rect(band.Center.X - width / 2, band.Center.Y - height / 2, width, height);
    }

    /// <summary>The key presses' place (left, distance up from the bottom, width; frame fractions) moved
    /// clear of the picture and the webcam: into the band above the picture when the webcam stands low,
    /// else into the band under it, centred there and no wider than fits. Without bands it stays.</summary>
    public static (double Left, double Bottom, double Width) Presses((double Left, double Bottom, double Width) place,
        double wide, double tall, double frame, (Rect Webcam, Rect Stream)? room, bool webcamLow)
    {
        if (room is not { Stream: var stream } || wide <= 0 || tall <= 0 || frame <= 0) return place;
        var (top, bottom) = webcamLow ? (0d, stream.Y) : (stream.Bottom, 1d);
        double band = bottom - top;
        if (band <= 0) return place;
        // The strip's height as a frame fraction for each unit of its width.
        double high = frame * tall / wide;
        double width = Math.Min(place.Width, band * 0.8 / high);
        double middle = (top + bottom) / 2;
        double left = Math.Clamp(place.Left, 0, Math.Max(0, 1 - width));
        return (left, 1 - middle - width * high / 2, width);
    }
}
