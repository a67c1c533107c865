using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;

namespace Garmeza.Gui.Views;

/// <summary>
/// Draws the taskbar's icons: the thumbnail buttons' glyphs, white in the app's icon face as the
/// taskbar's own are, and the badge over the window's button (red while recording, the accent
/// while capture runs). Each is handed over as an icon handle the caller destroys.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class TaskbarPainter
{
    /// <summary>A thumbnail button's glyph at <paramref name="size"/> pixels square.</summary>
    public static IntPtr Draw(TaskbarIcon shape, int size)
    {
        var glyph = RailActions.Glyph(shape);
        return Paint(size, context =>
        {
            var text = new FormattedText(glyph, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface(Icons.Font), size * 0.8, Brushes.White);
            context.DrawText(text, new Point((size - text.Width) / 2, (size - text.Height) / 2));
        });
    }

    /// <summary>The badge: a dot with a dark ring, so it reads on any taskbar.</summary>
    public static IntPtr DrawMark(int size, bool capturing)
    {
        var fill = capturing ? new ImmutableSolidColorBrush(0xFFFF6000) : new ImmutableSolidColorBrush(0xFFE5484D);
        return Paint(size, context =>
        {
            var centre = new Point(size / 2.0, size / 2.0);
            var radius = size * 0.36;
            context.DrawEllipse(fill, new Pen(new ImmutableSolidColorBrush(0xC0000000), Math.Max(1, size / 12.0)), centre, radius, radius);
        });
    }

    /// <summary>Renders a drawing at the size asked and makes an icon of it, its own alpha being the mask.</summary>
    private static unsafe IntPtr Paint(int size, Action<DrawingContext> draw)
    {
        using var picture = new RenderTargetBitmap(new PixelSize(size, size), new Vector(96, 96));
        using (var context = picture.CreateDrawingContext()) draw(context);
        var pixels = new byte[size * size * 4];
        fixed (byte* start = pixels)
            picture.CopyPixels(new PixelRect(0, 0, size, size), (IntPtr)start, pixels.Length, size * 4);

        // Drawn premultiplied; an icon's colours are kept straight.
        for (var at = 0; at < pixels.Length; at += 4)
        {
            var alpha = pixels[at + 3];
            if (alpha is 0 or 255) continue;
            for (var channel = 0; channel < 3; channel++)
                pixels[at + channel] = (byte)Math.Min(255, pixels[at + channel] * 255 / alpha);
        }

        var header = new BitmapInfoHeader
        {
            Size = (uint)Marshal.SizeOf<BitmapInfoHeader>(),
            Width = size,
            // Negative: rows run top down, as the pixels do.
            Height = -size,
            Planes = 1,
            BitCount = 32,
        };
        var screen = GetDC(IntPtr.Zero);
        var colour = CreateDIBSection(screen, ref header, 0, out var bits, IntPtr.Zero, 0);
        ReleaseDC(IntPtr.Zero, screen);
        if (colour == IntPtr.Zero) return IntPtr.Zero;
        Marshal.Copy(pixels, 0, bits, pixels.Length);
        var mask = CreateBitmap(size, size, 1, 1, IntPtr.Zero);
        var info = new IconInfo { IsIcon = true, Mask = mask, Colour = colour };
        var icon = CreateIconIndirect(ref info);
        DeleteObject(mask);
        DeleteObject(colour);
        return icon;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public uint Size;
        public int Width;
        public int Height;
        public ushort Planes;
        public ushort BitCount;
        public uint Compression;
        public uint SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public uint ClrUsed;
        public uint ClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IconInfo
    {
        [MarshalAs(UnmanagedType.Bool)] public bool IsIcon;
        public uint HotspotX;
        public uint HotspotY;
        public IntPtr Mask;
        public IntPtr Colour;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr window);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr window, IntPtr dc);

    [DllImport("user32.dll")]
    private static extern IntPtr CreateIconIndirect(ref IconInfo info);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateDIBSection(IntPtr dc, ref BitmapInfoHeader header, uint usage, out IntPtr bits, IntPtr section, uint offset);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateBitmap(int width, int height, uint planes, uint bitCount, IntPtr bits);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr handle);
}
