using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Avalonia;
using Avalonia.Media.Imaging;

namespace Garmeza.Gui.Views;

/// <summary>
/// Standing ink as the picture it reads as, and the file that keeps it: the board
/// once again, flattened, cropped to where it sits, and written beside the standing figures.
/// The file is derived from the drawing, so one content is one picture, named for what it is; it
/// is written once and never again.
/// </summary>
public static class InkPicture
{
    /// <summary>Where the pictures live, beside the standing figures.</summary>
    public static string Folder { get; } = Path.Combine(KnownFolders.Local, "ink");

    /// <summary>A stand-in for the drawing: where set, its answer is returned in place of a
    /// rendered picture; unset it does nothing.</summary>
    public static Func<InkDrawing, (string Path, int Width, int Height)?>? Stand { get; }

    public static InkDrawing? Of(IReadOnlyList<InkStroke> strokes, PixelSize frame)
    {
        if (InkPen.Bounds(strokes, frame) is not { } home) return null; // Nothing to picture.
        return new InkDrawing(frame.Width, frame.Height, home, strokes.ToArray());
    }

    /// <summary>
    /// Where the picture is, at what pixel size, null where it could not be made, which is the
    /// fallback speaking and not an error. Written once: a stored path that still
    /// reads is the answer, so a pen lifted twice over the same content meets what the first
    /// pass kept.
    /// </summary>
    public static (string Path, int Width, int Height)? Render(InkDrawing drawing)
    {
        // Each side of the board must be from 16 to 16384 pixels, and a board outside that range
        // never gets a picture.
        if (drawing.Width is < 16 or > 16384 || drawing.Height is < 16 or > 16384
            || drawing.Strokes.Count == 0 || drawing.Home.Width <= 0 || drawing.Home.Height <= 0)
            return null; // Nothing to draw, or one no readable image could come out of.
        if (Stand is { } make) return make(drawing);
        var path = Path.Combine(Folder, Name(drawing) + ".png");
        // A readable file at the content name is returned as it is, so a given content is rendered
        // at most once.
        if (CaptionPicture.Kept(path) is { } kept) return (path, kept.Width, kept.Height);
        // The name is the content, so two racing passes would write the same bytes to the same
        // file; a private part sidesteps the sharing, and the move is atomic where the file is new.
        var temp = path + "." + Environment.ProcessId + ".part";
        try
        {
            using var bitmap = Draw(drawing);
            Directory.CreateDirectory(Folder);
            bitmap.Save(temp, PngBitmapEncoderOptions.Default);
            // Overwriting is harmless, since any file already at this name holds the same content.
            File.Move(temp, path, overwrite: true);
            return (path, bitmap.PixelSize.Width, bitmap.PixelSize.Height);
        }
        catch (Exception)
        {
            // After a failure, a file written by another pass is still accepted as the answer.
            try { File.Delete(temp); } catch (Exception) { /* Another pass finished first. */ }
            return CaptionPicture.Kept(path) is { } done ? (path, done.Width, done.Height) : null;
        }
    }

    private static RenderTargetBitmap Draw(InkDrawing drawing)
    {
        // The crop is snapped outward to whole pixels, so a stroke's edge is never cut at the box.
        var left = Math.Floor(drawing.Home.X * drawing.Width);
        var top = Math.Floor(drawing.Home.Y * drawing.Height);
        var width = Math.Max(1, (int)Math.Ceiling(drawing.Home.Right * drawing.Width - left));
        var height = Math.Max(1, (int)Math.Ceiling(drawing.Home.Bottom * drawing.Height - top));
        var bitmap = new RenderTargetBitmap(new PixelSize(width, height), new Vector(96, 96));
        using var context = bitmap.CreateDrawingContext();
        // InkPen draws shares of its own canvas; the whole board is drawn shifted, so what lands
        // in the picture is the board as it was seen, and the crop is only what was asked of it.
        InkPen.Draw(context, drawing.Strokes,
            new Rect(-left, -top, drawing.Width, drawing.Height));
        return bitmap;
    }

    /// <summary>
    /// A name taken from all the picture is drawn from, so the same content always names the
    /// same file. Every number is given exactly, so a stroke can never round into another's name.
    /// </summary>
    private static string Name(InkDrawing drawing)
    {
        static string N(double value) => value.ToString("R", CultureInfo.InvariantCulture);
        var body = new StringBuilder();
        // The leading 1 marks the layout of this text; changing the layout without changing it
        // would match old names to different content.
        body.Append(1).Append('\n')
            .Append(drawing.Width).Append('x').Append(drawing.Height).Append('\n')
            .Append(N(drawing.Home.X)).Append(',').Append(N(drawing.Home.Y)).Append(',')
            .Append(N(drawing.Home.Width)).Append(',').Append(N(drawing.Home.Height)).Append('\n');
        foreach (var stroke in drawing.Strokes)
        {
            // Colour is upper-cased so "#ff6000" and "#FF6000" give one name, and the stroke order
            // is part of the name.
            body.Append(stroke.Color.ToUpperInvariant()).Append(' ').Append(N(stroke.Size))
                .Append(' ').Append(stroke.Arrow ? 'a' : 'p').Append(stroke.Outline ? 'o' : 'n');
            foreach (var point in stroke.Points)
                body.Append(' ').Append(N(point.X)).Append(',').Append(N(point.Y));
            body.Append('\n');
        }
        // The first 24 hex digits, 96 bits of the SHA-256, in lower case.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body.ToString())))[..24].ToLowerInvariant();
    }
}
