/*
 * Fetches a hero's portrait and standing render through FetchedArt and composes them into tall or
 * wide card bitmaps. Faces shares one loading task per hero, and a failed load removes its entry.
 * BothAsync awaits the face, then loads the render on the thread pool and measures its silhouette
 * once per hero into Figures. Stand uses that silhouette to place the render. Composed draws the
 * dark base, the blurred portrait, a shade and the render off-screen into a bitmap. Tall cards are
 * cached in TallCards, while wide cards are composed again on every call.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Garmeza.Gui.Settings;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace Garmeza.Gui.Views;

/// <summary>
/// One fetch path for a hero's two game pictures: the portrait and the
/// transparent-background standing render, both from the Steam CDN. When both are
/// held, they are composed into a tall or a wide card: the portrait blurred behind,
/// a shade over it, and the render standing on top.
/// </summary>
public static class DotaPictures
{
    /// <summary>Shared face task per hero key.</summary>
    private static readonly ConcurrentDictionary<string, Lazy<Task<Bitmap?>>> Faces = new(StringComparer.Ordinal);

    public static Task<string?> PortraitAsync(string key) =>
        !DotaHeroes.Fits(key) ? Task.FromResult<string?>(null) : FetchedArt.GetAsync("dota", key, "https://cdn.cloudflare.steamstatic.com/apps/dota2/images/dota_react/heroes/" + key + ".png");

    /// <summary>
    /// Unless LeaguePictures.Chosen is set, the portrait must already be kept, and a tall card also
    /// needs the kept render.
    /// </summary>
    public static bool Obtainable(string key, bool tall) =>
        LeaguePictures.Chosen || (FetchedArt.Kept("dota", key) is not null && (!tall || FetchedArt.Kept("dota", key + "-render") is not null));

    public static Bitmap? Ready(string key) => Faces.TryGetValue(key, out var task) && task.Value is { IsCompletedSuccessfully: true, Result: { } face } ? face : null;

    public static Task<Bitmap?> FaceAsync(string key)
    {
        if (!DotaHeroes.Fits(key)) return Task.FromResult<Bitmap?>(null);
        // Lazy defers Task.Run until Value is read, so only the stored entry starts a load, even
        // if GetOrAdd runs the factory twice in a race.
        return Faces.GetOrAdd(key, wanted => new(() => Task.Run(async () =>
        {
            try
            {
                if (await PortraitAsync(key) is { } path) return new Bitmap(path);
            }
            catch (Exception) { }
            // Dropping the entry on a missing file or a decode error lets the next call try again
            // instead of reusing the null result.
            Faces.TryRemove(wanted, out _);
            return null;
        }))).Value;
    }

    public static Task<string?> RenderAsync(string key) =>
        !DotaHeroes.Fits(key) ? Task.FromResult<string?>(null) : FetchedArt.GetAsync("dota", key + "-render", "https://cdn.cloudflare.steamstatic.com/apps/dota2/videos/dota_react/heroes/renders/" + key + ".png");

    public static async Task<Bitmap?> TallAsync(string key)
    {
        // A cached card is returned at once, without fetching either picture.
        if (TallCards.TryGetValue(key, out Bitmap? held)) return held;
        (Bitmap? render, Bitmap? face, Figure? figure) = await BothAsync(key);
        if (render is null) return null;
        double Size = 1232;
        // The card is 616 by 1120. Without a figure, the 1232 square sits at left -308 and top
        // -73.92, so it overhangs each side by 308.
        Bitmap card = Composed(face, render, 616, 1120, Stand(figure, 616, Size, 308, -Size * 0.06, 61.6), false);
        TallCards[key] = card;
        return card;
    }

    public static async Task<Bitmap?> WideAsync(string key)
    {
        (Bitmap? render, Bitmap? face, Figure? figure) = await BothAsync(key);
        if (render is null) return null;
        double Size = 864;
        // On a 1280 by 720 card the art centres at 1280 - 207.36 = 1072.64. Without a figure, its
        // left edge is 640.64.
        return Composed(face, render, 1280, 720, Stand(figure, 1280, Size, 1280 - Size * 0.24, -21.599999999999998, 28.8), true);
    }

    private static async Task<(Bitmap? Render, Bitmap? Face, Figure? Figure)> BothAsync(string key)
    {
        if (!DotaHeroes.Fits(key)) return (null, null, null);
        Bitmap? face = await FaceAsync(key);
        (Bitmap? render, Figure? figure) = await Task.Run(async () =>
        {
            try
            {
                if (await RenderAsync(key) is not { } path) return ((Bitmap?)null, (Figure?)null);
                Bitmap source = new(path);
                // A figure is measured only when none is cached; a null measurement is not stored,
                // so it is tried again next time.
                if (!Figures.TryGetValue(key, out Figure? id))
                {
                    Figure? measured = Measured(source);
                    if (measured is not null) id = Figures[key] = measured;
                }
                return (source, id);
            }
            catch (Exception) { return ((Bitmap?)null, (Figure?)null); }
        });
        return (render, face, figure);
    }

    /// <summary>
    /// Places the standing art centered on <paramref name="middle"/>; with a measured
    /// figure, the art is lowered until the topmost opaque pixel among the columns inside
    /// the card sits at <paramref name="room"/>, never above <paramref name="high"/>.
    /// </summary>
    private static Rect Stand(Figure? figure, double across, double size, double middle, double high, double room)
    {
        if (figure is null) return new(middle - size / 2, high, size, size);
        // Scale maps source pixel columns to card units. For a 1000-pixel-wide render drawn at
        // 1232, it is 1.232.
        double scale = size / figure.Tops.Length, left = middle - figure.Middle * scale;
        // Start and end bound the source columns whose scaled position falls between 0 and across.
        int start = Math.Clamp((int)Math.Ceiling(-left / scale), 0, figure.Tops.Length);
        int end = Math.Clamp((int)Math.Floor((across - left) / scale), start, figure.Tops.Length);
        int band = int.MaxValue;
        for (int i = start; i < end; i++) band = Math.Min(band, figure.Tops[i]);
        // For example, band 100 at scale 1.232 with room 61.6 gives -61.6, which beats high
        // -73.92. A band of 0 or 1, or no opaque column, keeps high.
        double top = band is > 1 and < int.MaxValue ? Math.Max(high, room - band * scale) : high;
        return new(left, top, size, size);
    }

    /// <summary>
    /// The standing art's silhouette: each column's topmost pixel with alpha above 24
    /// (<see cref="int.MaxValue"/> where a column has none) and the alpha-weighted
    /// mean column of those pixels.
    /// </summary>
    private static Figure? Measured(Bitmap hero)
    {
        PixelSize size = hero.PixelSize;
        // Measurement needs 32-bit pixels and at least 4 by 4; otherwise Stand falls back to plain
        // centring.
        if (hero.Format is not { BitsPerPixel: 32 } || size.Width < 4 || size.Height < 4) return null;
        int stride = size.Width * 4;
        byte[] pixels = new byte[stride * size.Height];
        // The array is pinned so CopyPixels writes through a fixed address.
        GCHandle pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try { hero.CopyPixels(new(size), pin.AddrOfPinnedObject(), pixels.Length, stride); }
        finally { pin.Free(); }
        int[] tops = new int[size.Width];
        Array.Fill(tops, int.MaxValue);
        double weight = 0, sum = 0;
        for (int y = 0; y < size.Height; y++)
        {
            int row = y * stride;
            for (int x = 0; x < size.Width; x++)
            {
                // The fourth byte of each four-byte pixel is read as alpha.
                byte alpha = pixels[row + x * 4 + 3];
                if (alpha <= 24) continue;
                // Rows run top to bottom, so the first hit in a column is its topmost pixel.
                if (tops[x] == int.MaxValue) tops[x] = y;
                weight += alpha;
                sum += (double)alpha * x;
            }
        }
        // A fully transparent render has no figure.
        if (weight == 0) return null;
        return new(tops, sum / weight);
    }

    private sealed record Figure(int[] Tops, double Middle);

    private static readonly ConcurrentDictionary<string, Bitmap> TallCards = new(StringComparer.Ordinal);

    private static readonly ConcurrentDictionary<string, Figure> Figures = new(StringComparer.Ordinal);

    private static Bitmap Composed(Bitmap? face, Bitmap hero, int across, int tall, Rect stand, bool shade)
    {
        // The canvas is never attached to a window, so Measure and Arrange below must run before
        // Render for the children to get their positions.
        Canvas root = new() { Width = across, Height = tall, ClipToBounds = true, Background = new SolidColorBrush(Color.FromRgb(16, 16, 20)) };
        // Without a portrait, only the dark background lies behind the shade.
        Bitmap? blurred = face is null ? null : PlayRows.Blurred(face, across, tall);
        if (blurred is not null)
        {
            root.Children.Add(new Image { Source = blurred, Width = across, Height = tall, Stretch = Stretch.UniformToFill });
        }
        root.Children.Add(new Border
        {
            Width = across,
            Height = tall,
            Background = shade ? new LinearGradientBrush { StartPoint = new(0.3, 0, RelativeUnit.Relative), EndPoint = new(1, 0, RelativeUnit.Relative),
                    GradientStops = { new(Color.FromArgb(0, 0, 0, 0), 0), new(Color.FromArgb(150, 0, 0, 0), 1) } }
                : new SolidColorBrush(Color.FromArgb(70, 0, 0, 0))
        });
        // The render keeps its proportions inside the stand rectangle and may extend past the
        // clipped card edges.
        root.Children.Add(new Image { Source = hero, Width = stand.Width, Height = stand.Height, Stretch = Stretch.Uniform, [Canvas.LeftProperty] = stand.X, [Canvas.TopProperty] = stand.Y });
        root.Measure(new(across, tall));
        root.Arrange(new(0, 0, across, tall));
        RenderTargetBitmap target = new(new(across, tall));
        target.Render(root);
        return target;
    }
}
