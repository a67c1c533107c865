using System;
using System.Collections.Generic;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// The picture behind a banner, with the dimming that holds words that sit on top of it
/// instead of inside a panel.
/// </summary>
/// <remarks>
/// <para>
/// The picture is drawn ahead of time into one bitmap at the window's pixel size, and the
/// control only shows that bitmap. Scrolling moves in fixed steps and fades the layers that
/// follow the scroll.
/// </para>
/// <para>
/// The drawing runs on a worker. While the size is still changing, the last picture is
/// stretched over the control; only once the size has rested for a moment is it drawn again.
/// </para>
/// </remarks>
internal sealed class BannerGround : Control
{
    /// <summary>One picture placed in the banner, fading out from its foot downward.</summary>
    public sealed record Layer(Soft Picture, double From, double Height, double Across, double Top,
        double Dim, double Strength, double Foot, bool Fill, bool Scrolls, double Skip = 0);

    private readonly Color _page;
    private IReadOnlyList<Layer> _layers = Array.Empty<Layer>();
    private int _scrolled;

    private WriteableBitmap? _bitmap;
    private Plan? _baked;
    private Plan? _baking;

    private Size _sized;
    private long _sizedAt;
    private DispatcherTimer? _rest;

    public BannerGround(Color page)
    {
        _page = page;
        IsHitTestVisible = false;
        // The bitmap is stretched while resizing; without smoothing, the stretch stays cheap, and
        // at rest the bitmap matches the device pixels one to one.
        RenderOptions.SetBitmapInterpolationMode(this, BitmapInterpolationMode.None);
    }

    /// <summary>Replaces the picture behind the banner, which changes once when a theme arrives.</summary>
    public void Lay(IReadOnlyList<Layer> layers)
    {
        _layers = layers;
        Want();
    }

    /// <summary>Hands the point of view to the scroll, in steps of one thirty second of the way.</summary>
    public void Scrolled(double share)
    {
        // Rounding to 32 steps means a scroll only redraws when it crosses a step: 0.51 and 0.52
        // both give step 16 and redraw nothing.
        int steps = (int)Math.Round(Math.Clamp(share, 0, 1) * 32);
        if (steps == _scrolled)
        {
            return;
        }
        _scrolled = steps;
        Want();
    }

    // The banner has a height decided by what is inside it, and this is what keeps it to that
    // height instead of wanting every pixel it is given the way a scroll viewer does.
    protected override Size MeasureOverride(Size availableSize) => default;

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (finalSize != _sized)
        {
            (_sized, _sizedAt) = (finalSize, Environment.TickCount64);
        }
        Want(finalSize);
        return finalSize;
    }

    public override void Render(DrawingContext context)
    {
        if (_bitmap is { } bitmap)
        {
            // The picture is drawn in device pixels and stretched over the control's own size.
            context.DrawImage(bitmap, new Rect(bitmap.Size), new Rect(Bounds.Size));
        }
    }

    private void Want(Size? size = null)
    {
        Size box = size ?? Bounds.Size;
        if (box.Width < 2 || box.Height < 2 || _layers.Count == 0)
        {
            return;
        }
        if (TopLevel.GetTopLevel(this) is not { } top)
        {
            return;
        }

        double scale = top.RenderScaling;
        // Wide and Tall are rounded up so the bitmap always covers the control at this scale, and
        // kept at one pixel at least.
        Plan plan = new(_layers, _page, scale, _scrolled / 32d,
            Math.Max(1, (int)Math.Ceiling(box.Width * scale)),
            Math.Max(1, (int)Math.Ceiling(box.Height * scale)));
        // Plan is a record, so equality compares every field; an unchanged view, or one already
        // being drawn, costs nothing. Layers compares by reference, so a new list always counts as
        // a change.
        if (plan == _baked || plan == _baking)
        {
            return;
        }

        // With no picture yet there is nothing to stretch, so the first one is drawn at once on
        // the UI thread rather than showing an empty banner.
        if (_bitmap is null)
        {
            Show(plan, Bake(plan));
            return;
        }

        // While the size is still changing the last picture is stretched with the window:
        // only the size resting for a moment earns the drawing again.
        long rest = Math.Max(150 - (Environment.TickCount64 - _sizedAt), Motion.SlidingLeft);
        if (rest > 0)
        {
            _rest ??= new DispatcherTimer();
            _rest.Stop();
            _rest.Interval = TimeSpan.FromMilliseconds(rest);
            // Removing before adding keeps exactly one handler however many times the timer is
            // reused.
            _rest.Tick -= Rested;
            _rest.Tick += Rested;
            _rest.Start();
            return;
        }

        if (_baking is null)
        {
            Later(plan);
        }
    }

    private void Rested(object? sender, EventArgs e)
    {
        _rest?.Stop();
        Want();
    }

    private async void Later(Plan plan)
    {
        _baking = plan;
        byte[]? pixels = null;
        try
        {
            // The drawing runs on a worker so the thread that lays out the page never waits on it.
            pixels = await System.Threading.Tasks.Task.Run(() => Bake(plan));
        }
        catch (Exception)
        {
        }
        // Cleared even when drawing failed, so a later Want can start again; a failed drawing
        // leaves the old picture in place.
        _baking = null;

        if (pixels is not null)
        {
            Show(plan, pixels);
        }
        // The surface asks again: if the view changed since this began, it is drawn now
        // rather than when the next thing happens to change.
        Want();
    }

    private void Show(Plan plan, byte[] pixels)
    {
        PixelSize size = new(plan.Wide, plan.Tall);
        WriteableBitmap draft = new(size, new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        using (ILockedFramebuffer buffer = draft.Lock())
        {
            for (int y = 0; y < size.Height; y++)
            {
                // Copied row by row because the locked buffer's RowBytes may be wider than Width *
                // 4.
                Marshal.Copy(pixels, y * size.Width * 4, buffer.Address + y * buffer.RowBytes,
                    size.Width * 4);
            }
        }

        // The old bitmap is disposed only after the new one is in place and the control is
        // invalidated, so Render never sees a disposed bitmap.
        Bitmap? old = _bitmap;
        _bitmap = draft;
        _baked = plan;
        InvalidateVisual();
        old?.Dispose();
    }

    private static byte[] Bake(Plan plan)
    {
        int wide = plan.Wide, tall = plan.Tall;

        List<Placed> layers = new();
        foreach (Layer layer in plan.Layers)
        {
            if (Place(layer, plan) is { } placed)
            {
                layers.Add(placed);
            }
        }

        byte[] pixels = new byte[wide * tall * 4];
        float pageR = plan.Page.R, pageG = plan.Page.G, pageB = plan.Page.B;

        // Rows are independent, so they are spread over the cores; each worker keeps one row
        // buffer for all the rows it draws.
        Parallel.For(0, tall, () => new float[wide * 3], (y, _, row) =>
        {
            for (int x = 0; x < wide; x++)
            {
                (row[x * 3], row[x * 3 + 1], row[x * 3 + 2]) = (pageR, pageG, pageB);
            }
            foreach (Placed layer in layers)
            {
                layer.Over(y, row, plan.Scrolled);
            }
            // The cloth and the steel have a grain, or they read as a band of flat colour.
            uint line = Mix(unchecked((uint)(y * -1640531527 ^ wide * -2048144789 ^ tall * -1028477387)));
            for (int x = 0; x < wide; x++)
            {
                int offset = (y * wide + x) * 4;
                // Two uniform values subtracted give a triangular spread from -1 to 1, centred on
                // zero, so rounding to a byte bands less without shifting the colour. The row
                // holds red, green, blue; the bitmap wants blue first.
                pixels[offset] = Byte(row[x * 3 + 2] + Nudge() - Nudge());
                pixels[offset + 1] = Byte(row[x * 3 + 1] + Nudge() - Nudge());
                pixels[offset + 2] = Byte(row[x * 3] + Nudge() - Nudge());
                pixels[offset + 3] = 255;
            }
            return row;

            // Each call moves the row's noise on, so no two channels get the same dither.
            float Nudge()
            {
                uint a = line;
                a ^= a << 13;
                a ^= a >> 17;
                a ^= a << 5;
                line = a;
                // The low 24 bits divided by 2^24 give a value in [0, 1) with full float
                // precision.
                return (a & 0xFF_FFFF) / 16_777_216f;
            }
        }, _ => { });
        return pixels;
    }

    /// <summary>
    /// A layer fitted to one drawing: the picture already resampled across, with the taps that
    /// resample it down.
    /// </summary>
    private sealed class Placed
    {
        public required Layer Layer;
        public required int First;
        public required int Last;
        public required double Height;
        public required double FromPixels;

        /// <remarks>
        /// Every row of the picture resampled to the banner's width once, so a row of the banner
        /// only has to mix four of them.
        /// </remarks>
        public required float[] Widened; // source row, x, then r, g, b and coverage
        public required int[] Rows; // the four taps down, and how much of each
        public required float[] RowWeights;

        public void Over(int y, float[] row, double scrolled)
        {
            if (y < First || y > Last)
            {
                return;
            }
            // How far past the foot this row is, eased so the layer fades out smoothly.
            double level = (y + 0.5 - FromPixels) / Height;
            double along = (level - Layer.Foot) / (1 - Layer.Foot);
            // The smoothstep 3t² - 2t³ has zero slope at both ends, so the fade starts and stops
            // without a visible edge. At along 0.5 lift is 0.5; at 0.25 it is about 0.16. A Foot
            // of 1 would divide by zero here.
            double lift = along <= 0 ? 0 : along >= 1 ? 1 : along * along * (3 - 2 * along);

            float strength = (float)(Layer.Strength * (1 - lift) * (Layer.Scrolls ? 1 - scrolled : 1));
            if (strength <= 0)
            {
                return;
            }
            float pull = (float)Layer.Dim;
            int wide = row.Length / 3;
            int line = y - First;

            for (int x = 0; x < wide; x++)
            {
                float r = 0, g = 0, b = 0, count = 0;
                for (int band = 0; band < 4; band++)
                {
                    float weight = RowWeights[line * 4 + band];
                    int at = (Rows[line * 4 + band] * wide + x) * 4;
                    r += weight * Widened[at];
                    g += weight * Widened[at + 1];
                    b += weight * Widened[at + 2];
                    count += weight * Widened[at + 3];
                }
                // Coverage is clamped because the filter's negative lobes can push the sum
                // slightly outside 0 to 1.
                float mark = Math.Clamp(count, 0, 1) * strength;
                // Colour is premultiplied, so the page is cut by the coverage and the picture's
                // colour is added on top; Dim scales only the added colour, which darkens the art
                // without changing how much it hides.
                row[x * 3] = row[x * 3] * (1 - mark) + r * pull * strength;
                row[x * 3 + 1] = row[x * 3 + 1] * (1 - mark) + g * pull * strength;
                row[x * 3 + 2] = row[x * 3 + 2] * (1 - mark) + b * pull * strength;
            }
        }
    }

    /// <returns>Null when the painting falls outside the window at this size.</returns>
    private static Placed? Place(Layer layer, Plan plan)
    {
        int wide = plan.Wide;
        Soft picture = layer.Picture;
        int iw = picture.Wide, ih = picture.Tall;
        double from = layer.From * plan.Scale;
        double height = layer.Height * plan.Scale;

        int first = Math.Max(0, (int)Math.Floor(from));
        // Last is inclusive: a layer from 10.2 to 30.7 pixels covers rows 10 to 30, clipped to the
        // bitmap.
        int last = Math.Min(plan.Tall - 1, (int)Math.Ceiling(from + height) - 1);
        if (last < first || height < 1 || iw < 1 || ih < 1)
        {
            return null;
        }

        // A share of the picture's left side is skipped, so where it begins across is inset by
        // that share and its width shrinks to what is left.
        double inset = iw * layer.Skip;
        double usable = iw * (1 - layer.Skip);
        Func<int, double> sideways = x => inset + (x + .5) * usable / wide - .5;
        Func<int, double> down = y => (y + .5 - from) * ih / height - .5;

        if (!layer.Fill)
        {
            // Cover keeps the proportions: crop, never squash the picture by itself.
            double ratio = usable / ih;
            // Cover fills at least the full width; if the height needs more, the picture grows
            // wider and the sides are cropped instead.
            double drawnWide = Math.Max(wide, height * ratio);
            double drawnTall = drawnWide / ratio;
            // Across and Top place the crop: 0 keeps the left or top edge, 1 the right or bottom,
            // 0.5 centres.
            double left = -(drawnWide - wide) * layer.Across;
            double top = -(drawnTall - height) * layer.Top;
            sideways = x => inset + (x + .5 - left) / drawnWide * usable - .5;
            down = y => (y + .5 - from - top) / drawnTall * ih - .5;
        }

        (int[] across, float[] weighted) = Taps(wide, iw, sideways);
        (int[] rows, float[] rowWeights) = Taps(last - first + 1, ih, local => down(first + local));

        // Every row of the picture is resampled across once here.
        float[] widened = new float[ih * wide * 4];
        float[] pixels = picture.Pixels;
        for (int y = 0; y < ih; y++)
        {
            for (int x = 0; x < wide; x++)
            {
                for (int at = 0; at < 4; at++)
                {
                    float sum = 0;
                    for (int band = 0; band < 4; band++)
                    {
                        sum += weighted[x * 4 + band] * pixels[(y * iw + across[x * 4 + band]) * 4 + at];
                    }
                    widened[(y * wide + x) * 4 + at] = sum;
                }
            }
        }

        return new Placed
        {
            Layer = layer,
            First = first,
            Last = last,
            Height = height,
            FromPixels = from,
            Widened = widened,
            Rows = rows,
            RowWeights = rowWeights,
        };
    }

    /// <summary>Four source pixels and their filter weights for each target pixel.</summary>
    private static (int[] Index, float[] Weight) Taps(int count, int sourceCount, Func<int, double> place)
    {
        int[] index = new int[count * 4];
        float[] weight = new float[count * 4];
        for (int target = 0; target < count; target++)
        {
            double at = place(target);
            // The four taps are the two pixels on each side of the sample point, matching the
            // kernel's reach of two.
            int first = (int)Math.Floor(at) - 1;
            double sum = 0;
            for (int band = 0; band < 4; band++)
            {
                double r = Mitchell(at - (first + band));
                // Indices are clamped so edge taps repeat the border pixel instead of reading
                // outside the picture.
                index[target * 4 + band] = Math.Clamp(first + band, 0, sourceCount - 1);
                weight[target * 4 + band] = (float)r;
                sum += r;
            }
            // Dividing instead of assuming the sum is 1.
            for (int band = 0; band < 4; band++)
            {
                // Weights near the edges, or at other phases, may not add up to exactly 1;
                // normalising keeps flat colour flat.
                weight[target * 4 + band] /= (float)sum;
            }
        }
        return (index, weight);
    }

    // Mitchell-Netravali with B = C = 1/3: a little softer than Catmull-Rom, with less ringing
    // at hard edges.
    private static double Mitchell(double x)
    {
        x = Math.Abs(x);
        if (x < 1)
        {
            return (7 * x * x * x - 12 * x * x + 5.333333333333333) / 6;
        }
        return x < 2 ? (-2.3333333333333335 * x * x * x + 12 * x * x - 20 * x + 10.666666666666666) / 6 : 0;
    }

    // Seeds a row's noise; never zero, since the noise would stay at zero from there.
    private static uint Mix(uint value)
    {
        value ^= value >> 16;
        value *= 0x7FEB352D;
        value ^= value >> 15;
        value *= 0x846CA68B;
        value ^= value >> 16;
        return value == 0 ? 1 : value;
    }

    internal static byte Byte(float value) => (byte)Math.Clamp(MathF.Round(value), 0, 255);

    /// <summary>
    /// A picture as premultiplied red, green and blue with its coverage, one float each.
    /// </summary>
    /// <remarks>
    /// Transparent pixels carry no colour, so resampling does not pull a dark fringe in around
    /// the art.
    /// </remarks>
    public sealed class Soft
    {
        public float[] Pixels { get; }
        public int Wide { get; }
        public int Tall { get; }

        public Soft(Bitmap picture)
        {
            PixelSize size = picture.PixelSize;
            int stride = size.Width * 4;
            byte[] bytes = new byte[stride * size.Height];

            GCHandle pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                picture.CopyPixels(new PixelRect(size), pin.AddrOfPinnedObject(), bytes.Length, stride);
            }
            finally
            {
                pin.Free();
            }

            // A picture may come in either channel order and with straight or premultiplied
            // alpha; both are read here.
            bool bgra = picture.Format is not { } colours || colours == PixelFormat.Bgra8888;
            bool straight = picture.AlphaFormat == AlphaFormat.Unpremul;
            float[] pixels = new float[bytes.Length];
            for (int at = 0; at < bytes.Length; at += 4)
            {
                float coverage = bytes[at + 3] / 255f;
                // Straight alpha is multiplied in here; premultiplied input is kept as it stands.
                float toward = straight ? coverage : 1;
                pixels[at] = (bgra ? bytes[at + 2] : bytes[at]) * toward;
                pixels[at + 1] = bytes[at + 1] * toward;
                pixels[at + 2] = (bgra ? bytes[at] : bytes[at + 2]) * toward;
                pixels[at + 3] = coverage;
            }

            (Pixels, Wide, Tall) = (pixels, size.Width, size.Height);
        }
    }

    private sealed record Plan(IReadOnlyList<Layer> Layers, Color Page, double Scale, double Scrolled, int Wide, int Tall);
}
