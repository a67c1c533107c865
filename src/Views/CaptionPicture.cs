using System.Buffers.Binary;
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

// A short spoken line as a picture for the VIEWER: bold white
// letters edged in black, side as requested, no background.
public static partial class CaptionPicture
{
    private static readonly IBrush Fill = Brushes.White;
    private static readonly IBrush Outline = Brushes.Black;

    public static string Folder { get; } = Path.Combine(KnownFolders.Local, "captions");

    // Same text and side make the same file name, so a caption drawn
    // once is reused. A picture kept by an earlier run is reused through its header.
    public static (string Path, int Width, int Height)? Render(string text, int shorterSide)
    {
        var words = Tidy(text);
        // Whitespace-only or null text gives no words. The side must be 16 to 16384, both
        // included.
        if (words.Length == 0 || shorterSide is < 16 or > 16384)
            return null;

        var path = Path.Combine(Folder, Name(words, shorterSide) + ".png");
        if (Kept(path) is { } size)
            return (path, size.Width, size.Height);

        // The process id keeps two processes drawing the same caption from writing into the same
        // temporary file.
        var part = path + "." + Environment.ProcessId + ".part";
        try
        {
            using var bitmap = Draw(words, shorterSide);
            if (bitmap is null)
                return null;
            Directory.CreateDirectory(Folder);
            bitmap.Save(part, PngBitmapEncoderOptions.Default);
            // One judgement of size so the PNG and the remembered
            // size cannot disagree about which picture won.
            File.Move(part, path, overwrite: true);
            Known[path] = bitmap.PixelSize;
            return (path, bitmap.PixelSize.Width, bitmap.PixelSize.Height);
        }
        catch (Exception)
        {
            // Another process may have moved its own copy into place meanwhile, so a finished file
            // at the path is still taken.
            try { File.Delete(part); } catch (Exception) { /* may be still written */ }
            if (Kept(path) is { } kept)
                return (path, kept.Width, kept.Height);
            return null;
        }
    }

    /// <summary>
    /// A null separator splits on any whitespace and drops the empties, so "  a\tb " becomes "a b".
    /// </summary>
    private static string Tidy(string text) =>
        string.Join(' ', (text ?? "").Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));

    // Names the file for every input that changes the pixels: the words,
    // the side, the version of the drawing rules, and the face picked for
    // the words. New rules mean a new version number and a fresh render.
    private static string Name(string words, int side) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            words + "\n" + side.ToString(CultureInfo.InvariantCulture) + "\n" + 1.ToString(CultureInfo.InvariantCulture)
                + "\n" + FaceOf(words, Language.Current))))[..24].ToLowerInvariant();

    // A file missing is a caption not drawn yet. A size already known is
    // taken as it is, the rest is read once from the file's header.
    internal static PixelSize? Kept(string path)
    {
        if (!File.Exists(path))
        {
            // Forgets a size whose file has gone, so a deleted picture is drawn again rather than
            // reported.
            Known.TryRemove(path, out _);
            return null;
        }
        if (Known.TryGetValue(path, out var size))
            return size;
        if (HeaderSize(path) is { } made)
        {
            Known[path] = made;
            return made;
        }
        return null;
    }

    private static PixelSize? HeaderSize(string path)
    {
        try
        {
            var head = new byte[24];
            using (var stream = File.OpenRead(path))
                stream.ReadExactly(head, 0, head.Length);
            // PNG layout: an 8-byte signature, a 4-byte chunk length, then "IHDR", then width and
            // height as big-endian ints at offsets 16 and 20. A file shorter than 24 bytes throws
            // in ReadExactly and gives null.
            return head.AsSpan(0, 8).SequenceEqual(Signature) && head.AsSpan(12, 4).SequenceEqual("IHDR"u8)
                ? BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(16, 4)) is { } wide and > 0
                    && BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(20, 4)) is { } tall and > 0
                    ? new PixelSize(wide, tall)
                    : null
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static ReadOnlySpan<byte> Signature => [137, 80, 78, 71, 13, 10, 26, 10];

    // Pixel sizes of the pictures on disk, keyed by path.
    private static readonly ConcurrentDictionary<string, PixelSize> Known =
        new(StringComparer.OrdinalIgnoreCase);

    private static RenderTargetBitmap? Draw(string words, int side)
    {
        var face = new Typeface(Face(words), weight: FontWeight.Bold, stretch: FontStretch.Normal);
        // For side 1000: lines up to 850 wide, letters 55 high, then 49.5, 44 and 38.5 on the
        // three retries.
        var widest = side * 0.85;
        var size = side * 0.055;

        var lines = Lines(words, face, size, widest);
        // Three smaller sizes are tried before the last line is cut.
        for (var step = 1; lines.Count > 3 && step <= 3; step++)
        {
            size = side * 0.055 * (1 - 0.1 * step);
            lines = Lines(words, face, size, widest);
        }
        if (lines.Count > 3)
            lines = Cut(lines, face, size, widest);

        var laid = lines.Select(line => Laid(line, face, size)).ToList();
        var width = laid.Max(text => text.Width);
        var height = laid.Sum(text => text.Height);
        var bounds = new Rect(0, 0, width, height);
        var picture = new List<Geometry>();
        var top = 0.0;
        foreach (var text in laid)
        {
            var line = text.BuildGeometry(new Point((width - text.Width) / 2, top));
            if (line is not null)
            {
                picture.Add(line);
                // Glyph outlines can reach past the layout box, so the box grows to hold them.
                bounds = bounds.Union(line.Bounds);
            }
            top += text.Height;
        }
        if (picture.Count == 0)
            return null;

        var edge = size * (1.0 / 9);
        // The pen is centred on the outline, so half its width lies outside. For size 55, edge is
        // about 6.1 and the box grows by about 4.06 on each side.
        bounds = bounds.Inflate(edge / 2 + 1);
        var bitmap = new RenderTargetBitmap(
            new PixelSize((int)Math.Ceiling(bounds.Width), (int)Math.Ceiling(bounds.Height)),
            new Vector(96, 96));
        var edging = new Pen(Outline, edge, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
        using (var context = bitmap.CreateDrawingContext())
        using (context.PushTransform(Matrix.CreateTranslation(-bounds.X, -bounds.Y)))
        {
            // All outlines are drawn before any fill, so the fill covers the inner half of the
            // stroke and no line's edge overlaps a neighbour's letters.
            foreach (var line in picture)
                context.DrawGeometry(null, edging, line);
            foreach (var line in picture)
                context.DrawGeometry(Fill, null, line);
        }
        return bitmap;
    }

    // The face the words' own letters want: Hangul the Korean one, kana the Japanese one, Han the
    // shown language's when it writes Han and else the simplified Chinese one; other words the
    // shown language's own face, and Arial where it has none.
    private static string FaceOf(string words, string language)
    {
        // Hangul is checked first and kana before Han, so Japanese text that mixes kana and kanji
        // gets the Japanese face.
        string code = words.Any(c => c is >= '\uAC00' and <= '\uD7AF') ? "ko"
            : words.Any(c => c is >= '\u3040' and <= '\u30FF') ? "ja"
            : words.Any(c => c is >= '\u4E00' and <= '\u9FFF') ? (language is "ja" or "ko" or "zh-Hant" ? language : "zh-Hans")
            : language;
        var face = Language.Languages.FirstOrDefault(offer => offer.Code == code)?.Face ?? "";
        return face.Length > 0 ? face : "Arial";
    }

    // The face has to be one the machine owns: a name it does not
    // know falls back to the default font family.
    internal static FontFamily Face(string words)
    {
        var family = new FontFamily(FaceOf(words, Language.Current));
        try
        {
            if (FontManager.Current.TryGetGlyphTypeface(
                new Typeface(family, weight: FontWeight.Bold, stretch: FontStretch.Normal),
                out _))
                return family;
        }
        catch (Exception)
        {
            // it knows only the fonts the OS ships
        }
        return FontFamily.Default;
    }

    // Kana ranges, and Hangul syllables together with the jamo.
    private static bool Kana(char c) => c is >= '\u3040' and <= '\u30FF' or >= '\u31F0' and <= '\u31FF' or >= '\uFF66' and <= '\uFF9F';

    private static bool Hangul(char c) => c is >= '\uAC00' and <= '\uD7AF' or >= '\u1100' and <= '\u11FF' or >= '\u3130' and <= '\u318F';

    internal static FormattedText Laid(string text, Typeface face, double size, IBrush? fill = null) =>
        new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, size, fill ?? Fill);

    // Fewest lines, then the narrowest box which gives that many, so a
    // four-word joke settles for two narrow lines.
    internal static List<string> Lines(string words, Typeface face, double size, double widest)
    {
        var pieces = Pieces(words, face, size, widest);
        var space = Laid(" ", face, size).WidthIncludingTrailingWhitespace;
        // Wrap never breaks an empty line, so a piece wider than the limit still gets a line of
        // its own.
        var lines = Wrap(pieces, space, widest);
        if (lines.Count < 2)
            return lines;

        // Narrower than the widest piece never fits.
        var low = pieces.Max(piece => piece.Width);
        var high = widest;
        // Stops once the two bounds are within half a pixel.
        for (var step = 0; step < 12 && high - low > 0.5; step++)
        {
            var mid = (low + high) / 2;
            if (Wrap(pieces, space, mid).Count <= lines.Count)
                high = mid;
            else
                low = mid;
        }
        return Wrap(pieces, space, high);
    }

    // A word broader than the frame splits between letters, since splitting
    // is the only way left to keep the picture inside its frame. Its letters
    // are joined, so such a word gains no spaces of its own.
    private static List<Piece> Pieces(string words, Typeface face, double size, double widest)
    {
        var result = new List<Piece>();
        foreach (var word in words.Split(' '))
        {
            var width = Laid(word, face, size).WidthIncludingTrailingWhitespace;
            if (width <= widest)
            {
                result.Add(new(word, width, Joined: false));
                continue;
            }

            var first = true;
            // Splits by text element, so a surrogate pair or a letter with its marks stays whole.
            var letters = StringInfo.GetTextElementEnumerator(word);
            while (letters.MoveNext())
            {
                var letter = letters.GetTextElement();
                // Only the first letter may be preceded by a space.
                result.Add(new(letter, Laid(letter, face, size).WidthIncludingTrailingWhitespace, !first));
                first = false;
            }
        }
        return result;
    }

    private readonly record struct Piece(string Text, double Width, bool Joined);

    private static List<string> Wrap(IReadOnlyList<Piece> pieces, double space, double width)
    {
        var lines = new List<string>();
        var line = new StringBuilder();
        var length = 0.0;
        foreach (var piece in pieces)
        {
            // A space only after something on the line and before a piece not joined to it.
            var gap = line.Length > 0 && !piece.Joined ? space : 0;
            // The 0.01 allowance absorbs rounding, so a line measured exactly at the limit is not
            // broken.
            if (line.Length > 0 && length + gap + piece.Width > width + 0.01)
            {
                lines.Add(line.ToString());
                line.Clear();
                length = 0;
                gap = 0;
            }
            if (gap > 0)
                line.Append(' ');
            line.Append(piece.Text);
            length += gap + piece.Width;
        }
        if (line.Length > 0)
            lines.Add(line.ToString());
        return lines;
    }

    // Loses the end of the last words instead of an entire final line.
    internal static List<string> Cut(List<string> lines, Typeface face, double size, double widest, int most = 3)
    {
        // Needs at least most lines. Lines past most are dropped.
        var last = lines[most - 1];
        while (last.Length > 0 && Laid(last + "…", face, size).Width > widest)
        {
            var chars = new StringInfo(last);
            // Drops one text element and any trailing spaces at a time. If nothing fits, the line
            // is only "…".
            last = chars.LengthInTextElements > 1
                ? chars.SubstringByTextElements(0, chars.LengthInTextElements - 1).TrimEnd()
                : "";
        }
        return [.. lines.Take(most - 1), last + "…"];
    }
}
