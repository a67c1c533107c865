using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// A text layer's words as a picture laid over the clip: one line a row, in the layer's colour, edged
/// ("outline"), on a dark plate ("box") or large ("title"), sized against the frame it goes on. The
/// same words, look and frame make the same file, so a picture drawn once is reused.
/// </summary>
public static class TextPicture
{
    public static string Folder { get; } = Path.Combine(KnownFolders.Local, "text");

    static readonly ConcurrentDictionary<string, PixelSize> Known = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>The words with their spaces tidied: each line's runs of spaces made one, empty lines dropped.</summary>
    public static string Tidy(string? words) =>
        string.Join('\n', (words ?? "").Replace("\r", "").Split('\n')
            .Select(line => string.Join(' ', line.Split(' ', '\t').Where(part => part.Length > 0)))
            .Where(line => line.Length > 0));

    /// <summary>The picture of the words for a frame: its file and its size; null when there are no words
    /// or it could not be drawn.</summary>
    public static (string Path, int Width, int Height)? Render(string words, TextStyle style, PixelSize frame)
    {
        var tidy = Tidy(words);
        int side = Math.Min(frame.Width, frame.Height);
        if (tidy.Length == 0 || side is < 16 or > 16384) return null;
        var path = Path.Combine(Folder, Name(tidy, style, side) + ".png");
        if (SizeOf(path) is { } kept) return (path, kept.Width, kept.Height);
        try
        {
            using var bitmap = Draw(tidy, style, side);
            Directory.CreateDirectory(Folder);
            var part = path + "." + Environment.ProcessId + ".part";
            bitmap.Save(part);
            File.Move(part, path, overwrite: true);
            Known[path] = bitmap.PixelSize;
            return (path, bitmap.PixelSize.Width, bitmap.PixelSize.Height);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>The size of a drawn picture, read once from its file; null when there is none.</summary>
    public static PixelSize? SizeOf(string? path)
    {
        if (path is null || !File.Exists(path)) return null;
        if (Known.TryGetValue(path, out var size)) return size;
        return CaptionPicture.Kept(path) is { } read ? Known[path] = read : null;
    }

    /// <summary>Where a picture of some pixels sits on a frame, in its fractions, centred at a point of it.</summary>
    public static Rect PlaceOf(int width, int height, PixelSize frame, Point centre)
    {
        if (frame.Width <= 0 || frame.Height <= 0) return default;
        double w = (double)width / frame.Width, h = (double)height / frame.Height;
        return new Rect(centre.X - w / 2, centre.Y - h / 2, w, h);
    }

    static string Name(string words, TextStyle style, int side) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n",
            words, style.KnownLook, style.Color.ToUpperInvariant(), side.ToString(CultureInfo.InvariantCulture)))))[..24].ToLowerInvariant();

    static RenderTargetBitmap Draw(string words, TextStyle style, int side)
    {
        var look = style.KnownLook;
        var ink = Color.TryParse(style.Color, out var parsed) ? parsed : Colors.White;
        var face = new Typeface(CaptionPicture.Face(words), weight: FontWeight.Bold);
        double size = side * (look == "title" ? 0.11 : 0.06);
        var laid = words.Split('\n').Select(line => CaptionPicture.Laid(line, face, size, new SolidColorBrush(ink))).ToList();
        double pad = look == "box" ? size * 0.45 : size * 0.12;
        double width = laid.Max(line => line.WidthIncludingTrailingWhitespace) + pad * 2;
        double height = laid.Sum(line => line.Height) + pad * 2;
        var bitmap = new RenderTargetBitmap(new PixelSize((int)Math.Ceiling(width), (int)Math.Ceiling(height)), new Vector(96, 96));
        using var context = bitmap.CreateDrawingContext();
        if (look == "box")
            context.DrawRectangle(new SolidColorBrush(Color.FromArgb(0xCC, 0, 0, 0)), null, new Rect(0, 0, width, height), size * 0.25, size * 0.25);
        // Outlined words are edged in black, or in white when the words themselves are dark.
        var edge = ink.R * 0.3 + ink.G * 0.59 + ink.B * 0.11 < 96 ? Brushes.White : Brushes.Black;
        double top = pad;
        foreach (var line in laid)
        {
            var at = new Point((width - line.WidthIncludingTrailingWhitespace) / 2, top);
            if (look != "box" && line.BuildGeometry(at) is { } shape)
                context.DrawGeometry(null, new Pen(edge, size / 8, lineJoin: PenLineJoin.Round), shape);
            context.DrawText(line, at);
            top += line.Height;
        }
        return bitmap;
    }
}
