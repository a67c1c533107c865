using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System.Runtime.InteropServices;

namespace Garmeza.Gui.Media;

/// <summary>
/// One key for the background editor and for compositing, recorded or live: the key colour and
/// its similarity, in the same terms as when the picker reads the colour of an image.
/// </summary>
/// <param name="Rgb">Only its hue is measured; the rest of the bits are ignored.</param>
/// <param name="Smoothness">How gradually, as a share of a unit of distance, what is kept fades.</param>
/// <param name="Spill">How much of the colour the subject's own edges give off is taken away.</param>
public readonly record struct ChromaKey(uint Rgb, double Similarity,
    double Smoothness = 0.08, double Spill = 0.1)
{
    /// <summary>
    /// The screen preset for a strength. The similarity runs from 60% of how far the screen's
    /// colour reaches, at the lowest strength, to all of it at the highest.
    /// </summary>
    public static ChromaKey? Of(string screen, int strength) => screen switch
    {
        "green" => new ChromaKey(GreenRgb, Reaching(GreenRgb) * (0.6 + 0.4 * Math.Clamp(strength, 1, 100) / 100)),
        "blue" => new ChromaKey(BlueRgb, Reaching(BlueRgb) * (0.6 + 0.4 * Math.Clamp(strength, 1, 100) / 100)),
        _ => null,
    };

    /// <summary>
    /// How far a colour's chroma is from neutral (128,128). Brightness is left out, so the reach
    /// is the same in light and in shade.
    /// </summary>
    public static double Reach(uint rgb)
    {
        // 0.501961 is 128/255, the neutral chroma.
        var (Cr, Cb) = Chroma(rgb);
        // For pure green, 0x00FF00, Cr is about 0.095 and Cb about 0.165, giving a reach of about
        // 0.53.
        return Math.Sqrt((Cr - 0.501961) * (Cr - 0.501961) + (Cb - 0.501961) * (Cb - 0.501961));
    }

    /// <summary>
    /// How far a colour reaches as a key: its reach less a margin, with a small floor so that even
    /// a colour close to neutral still keys something.
    /// </summary>
    public static double Reaching(uint rgb) => Math.Max(Reach(rgb) - ZoneFloor, 0.01);

    /// <summary>
    /// Taken off the reach so the similarity stops short of the screen colour itself.
    /// </summary>
    private const double ZoneFloor = 0.04;

    private const uint GreenRgb = 0x00FF00;

    private const uint BlueRgb = 0x0040FF;

    /// <summary>
    /// The colour read off an image, named after whichever of the two screens it is nearer to,
    /// for the background picker. Judged on the same chroma plane the software removes, so that
    /// the picker and the remover agree.
    /// </summary>
    public string Word
    {
        get
        {
            // A colour equal to the blue preset is named blue outright; otherwise a tie in
            // distance goes to green.
            if ((Rgb & 0xFFFFFFu) != BlueRgb && Distance(Rgb, Chroma(BlueRgb)) >= Distance(Rgb, Chroma(GreenRgb)))
                return "green";
            return "blue";
        }
    }

    /// <summary>
    /// The strength that puts <see cref="Similarity"/> where it is, between the floor and
    /// <see cref="Reaching"/> - the same formula as the screen presets, read back for the slider.
    /// </summary>
    public int Strength => (int)Math.Clamp(Math.Round((Similarity / Reaching(Rgb) - 0.6) / 0.4 * 100), 1, 100);

    /// <summary>
    /// BT.601 studio-range chroma for a colour in 0..1 - the median is 128, so Cr and Cb are 0.5
    /// at neutral. Shared with the removal engine so the colour the picker reads is the colour it
    /// removes.
    /// </summary>
    public static (double Cr, double Cb) Chroma(double r, double g, double b) => (
        0.439216 * r - 0.398942 * g - 0.040274 * b + 0.501961,
        -0.100644 * r - 0.338572 * g + 0.439216 * b + 0.501961);

    /// <summary>
    /// The chroma of a colour packed as 0xRRGGBB, read off its low three bytes.
    /// </summary>
    public static (double Cr, double Cb) Chroma(uint rgb) => Chroma(
        (rgb >> 16 & 0xFF) / 255.0, (rgb >> 8 & 0xFF) / 255.0, (rgb & 0xFF) / 255.0);

    private static double Distance(uint rgb, (double Cr, double Cb) to)
    {
        var (Cr, Cb) = Chroma(rgb);
        return Math.Sqrt((Cr - to.Cr) * (Cr - to.Cr) + (Cb - to.Cb) * (Cb - to.Cb));
    }

    /// <summary>
    /// How much of a pixel is kept and how much of its own colour survives the despill, for its
    /// distance from the key after the averaging: the eased run from similarity to
    /// similarity + smoothness for the first, and from similarity to similarity + spill for the
    /// second.
    /// </summary>
    public (double Alpha, double Despill) Keeps(double distance)
    {
        // An eased rise from 0 to 1, v to the power 1.5, so the fade starts gently and ends
        // steeply; at v = 0.25 it gives 0.125.
        double Rise(double v) => v <= 0 ? 0 : v >= 1 ? 1 : v * Math.Sqrt(v);
        // Negative inside the key, so anything at or below the similarity is dropped entirely and
        // keeps none of its own colour.
        var r = distance - Similarity;
        // The floor of 0.001 keeps a zero smoothness or spill from dividing by zero; it turns the
        // fade into a near step.
        return (Rise(r / Math.Max(Smoothness, 0.001)), Rise(r / Math.Max(Spill, 0.001)));
    }

    /// <summary>
    /// The picture keyed on the CPU into a writeable bitmap of its size, reusing the one given
    /// where the size matches and replacing it otherwise - for the tools that show the key on a
    /// still picture before committing to it.
    /// </summary>
    public void Apply(Bitmap from, ref WriteableBitmap? into)
    {
        var size = from.PixelSize;
        // An empty picture leaves the target as it was, including null.
        if (size.Width < 1 || size.Height < 1) return;
        if (into is null || into.PixelSize != size)
        {
            // The old bitmap is disposed before being replaced, since the caller's reference now
            // points at the new one.
            into?.Dispose();
            into = new WriteableBitmap(size, new Avalonia.Vector(96, 96),
                PixelFormat.Bgra8888, AlphaFormat.Premul);
        }
        // The source is read out before the target is locked, so the same writeable bitmap may be
        // passed as both.
        var pixels = Bgra(from);
        Key(pixels, size.Width, size.Height);
        using var target = into.Lock();
        Copy(pixels, size.Width, size.Height, target);
    }

    /// <summary>
    /// A bitmap's pixels in 8-bit BGRA, whichever way round its channels were; a writeable one
    /// reads straight off its locked buffer.
    /// </summary>
    public static byte[] Bgra(Bitmap from)
    {
        var size = from.PixelSize;
        // Rows are packed tightly at four bytes a pixel; the source's own row stride is handled in
        // the copy below.
        var stride = size.Width * 4;
        var pixels = new byte[stride * size.Height];
        bool rgba;
        if (from is WriteableBitmap writeable)
        {
            using (var locked = writeable.Lock())
            {
                for (var y = 0; y < size.Height; y++)
                    Marshal.Copy(locked.Address + y * locked.RowBytes, pixels, y * stride, stride);
                rgba = locked.Format == PixelFormat.Rgba8888;
            }
        }
        else
        {
            // Pinned so CopyPixels can write through a raw address without the array moving.
            var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try { from.CopyPixels(new PixelRect(size), handle.AddrOfPinnedObject(), pixels.Length, stride); }
            finally { handle.Free(); }
            rgba = from.Format == PixelFormat.Rgba8888;
        }
        // Only Rgba8888 is swapped; every other format is taken as BGRA already.
        if (rgba) Turn(pixels);
        return pixels;
    }

    private static void Copy(byte[] pixels, int width, int height, ILockedFramebuffer into)
    {
        // This turns the caller's array in place, so the pixels must not be reused after the copy.
        if (into.Format == PixelFormat.Rgba8888) Turn(pixels);
        var stride = width * 4;
        for (var y = 0; y < height; y++)
            Marshal.Copy(pixels, y * stride, into.Address + y * into.RowBytes, stride);
    }

    /// <summary>Swaps red and blue in place—a bitmap is either way round and the other is the same bytes turned.</summary>
    private static void Turn(byte[] pixels)
    {
        // Assumes the length is a multiple of four, as every array built here is.
        for (var i = 0; i < pixels.Length; i += 4)
            (pixels[i], pixels[i + 2]) = (pixels[i + 2], pixels[i]);
    }

    /// <summary>
    /// The removal computed on the CPU for BGRA pixels, in place: how far each pixel's chroma is
    /// from the key, averaged over the three-by-three around it so that a hair that has the colour
    /// in its middle does not drop whole, then kept and despilled by <see cref="Keeps"/>. The
    /// despill pulls each channel towards the pixel's luminance, and the result is premultiplied
    /// by what is kept.
    /// </summary>
    public void Key(byte[] pixels, int width, int height)
    {
        var (keyCr, keyCb) = Chroma(Rgb);
        // Distances are all worked out first, so the averaging pass reads neighbours that are
        // never rewritten under it.
        var distance = new float[width * height];
        // Every row is independent of every other here, so the rows are worked in parallel.
        System.Threading.Tasks.Parallel.For(0, height, row =>
        {
            for (var x = 0; x < width; x++)
            {
                var o = (row * width + x) * 4;
                var (Cr, Cb) = Chroma(pixels[o + 2] / 255.0, pixels[o + 1] / 255.0, pixels[o] / 255.0);
                distance[row * width + x] = (float)Math.Sqrt((Cr - keyCr) * (Cr - keyCr) + (Cb - keyCb) * (Cb - keyCb));
            }
        });
        // Only the second pass writes pixels, and each row writes only its own bytes, so the rows
        // cannot clash.
        var self = this;
        System.Threading.Tasks.Parallel.For(0, height, row =>
        {
            for (var x = 0; x < width; x++)
            {
                double total = 0;
                for (var dy = -1; dy <= 1; dy++)
                {
                    // Edge pixels repeat their nearest row and column rather than reading outside
                    // the picture, so the average is always over nine.
                    var y = Math.Clamp(row + dy, 0, height - 1);
                    for (var dx = -1; dx <= 1; dx++)
                        total += distance[y * width + Math.Clamp(x + dx, 0, width - 1)];
                }
                var (alpha, despill) = self.Keeps(total / 9);
                var i = (row * width + x) * 4;
                var b = pixels[i] / 255.0;
                var g = pixels[i + 1] / 255.0;
                var r = pixels[i + 2] / 255.0;
                // BT.709 luminance; the despill pulls each channel towards it.
                var luma = 0.2126 * r + 0.7152 * g + 0.0722 * b;
                // With despill 0 a channel becomes the luminance, grey; with 1 it keeps its
                // colour. Multiplying by alpha premultiplies for the Premul target.
                pixels[i] = Byte((luma + (b - luma) * despill) * alpha);
                pixels[i + 1] = Byte((luma + (g - luma) * despill) * alpha);
                pixels[i + 2] = Byte((luma + (r - luma) * despill) * alpha);
                pixels[i + 3] = Byte(alpha);
            }
        });
    }

    private static byte Byte(double v) => (byte)Math.Clamp(Math.Round(v * 255), 0, 255);
}
