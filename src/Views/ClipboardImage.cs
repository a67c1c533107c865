using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Avalonia;
using Avalonia.Media.Imaging;

namespace Garmeza.Gui.Views;

/// <summary>Put a picture on Windows's own clipboard - DIB plus PNG plus CF_HDROP of the same file -
/// from the GUI itself.</summary>
[SupportedOSPlatform("windows")]
public static class ClipboardImage
{
    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public uint Size;
        /// <summary>
        /// Positive Height means bottom-up rows, which Dib relies on when it flips the rows.
        /// </summary>
        public int Width, Height;
        public ushort Planes, BitCount;
        public uint Compression, SizeImage;
        public int XPelsPerMeter, YPelsPerMeter;
        public uint ColoursUsed, ColoursImportant;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(IntPtr owner);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetClipboardData(uint format, IntPtr handle);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint RegisterClipboardFormatW([MarshalAs(UnmanagedType.LPWStr)] string name);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalAlloc(uint flags, nuint bytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalLock(IntPtr block);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalUnlock(IntPtr block);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalFree(IntPtr block);

    /// <summary>Takes the clipboard for <c>owner</c>, the window's handle, and puts the picture on it
    /// as a DIB, as PNG too when the file is one, and the file at <c>path</c> as CF_HDROP. False when
    /// the picture cannot be read, the clipboard cannot be opened or emptied, or the DIB is refused.</summary>
    public static bool Put(IntPtr owner, string path, string picture)
    {
        // Only Windows has this clipboard; elsewhere the file copy is what the caller falls back to.
        if (!OperatingSystem.IsWindows()) return false;
        byte[] dib;
        try
        {
            dib = Dib(picture);
            // A picture with no pixels or one too large for a single array is refused before the
            // clipboard is touched.
            if (dib is null) return false;
        }
        catch (Exception) { return false; }

        byte[] png = null;
        // PNG bytes are added only when the extension says .png; a failed read just drops the PNG
        // format while the DIB is still offered.
        if (Path.GetExtension(picture).Equals(".png", StringComparison.OrdinalIgnoreCase))
        {
            try { png = File.ReadAllBytes(picture); }
            catch (Exception) { png = null; }
        }

        try
        {
            if (!OpenClipboard(owner)) return false;
        }
        catch (Exception) { return false; }

        try
        {
            // Emptying also makes owner the clipboard owner; SetClipboardData needs that, and it
            // must come after OpenClipboard.
            if (!EmptyClipboard()) return false;
            bool given = Hand(8, dib);                                     // CF_DIB
            if (png is not null)
            {
                uint format = RegisterClipboardFormatW("PNG");
                // A zero id means registration failed, and the PNG format is then skipped.
                if (format != 0) Hand(format, png);
            }
            // The result of the CF_HDROP hand-off is ignored; only the DIB decides the return
            // value.
            Hand(15, Drop(path));                                          // CF_HDROP
            return given;
        }
        catch (Exception) { return false; }
        finally { CloseClipboard(); }
    }

    /// <summary>A standard DIB: 40-byte header then bottom-up BGRA rows; null when the picture has
    /// no pixels or is too large.</summary>
    private static byte[] Dib(string path)
    {
        using Bitmap image = new(path);
        var size = image.PixelSize;
        if (size.Width <= 0 || size.Height <= 0) return null;
        int stride = size.Width * 4;
        // The product is checked in long first: 20000 x 30000 pixels gives 2.4e9 bytes, past
        // int.MaxValue, so the size becomes 0 and null is returned.
        var pixels = new byte[(long)stride * size.Height > int.MaxValue ? 0 : stride * size.Height];
        if (pixels.Length == 0) return null;
        // Pinned so the GC cannot move the array while CopyPixels writes through the raw address.
        var pinned = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try { image.CopyPixels(new PixelRect(0, 0, size.Width, size.Height), pinned.AddrOfPinnedObject(), pixels.Length, stride); }
        finally { pinned.Free(); }

        BitmapInfoHeader header = new()
        {
            Size = (uint)Marshal.SizeOf<BitmapInfoHeader>(), Width = size.Width, Height = size.Height,
            Planes = 1, BitCount = 32, Compression = 0, SizeImage = (uint)pixels.Length
        };
        // With the 40-byte header, a 2x2 picture takes 40 + 16 = 56 bytes.
        var bytes = new byte[(int)header.Size + pixels.Length];
        MemoryMarshal.Write(bytes, in header);
        // CopyPixels gives top-down rows; a DIB handle stores them bottom-up.
        for (int row = 0; row < size.Height; row++)
            Array.Copy(pixels, row * stride, bytes, (int)header.Size + (size.Height - 1 - row) * stride, stride);
        // Every pixel is made fully opaque.
        for (int i = (int)header.Size + 3; i < bytes.Length; i += 4) bytes[i] = 255;
        return bytes;
    }

    /// <summary>DROPFILES: 20-byte header (offset, point, flags), then the path list double-null
    /// terminated - wide, because the flag says so.</summary>
    private static byte[] Drop(string path)
    {
        byte[] files = Encoding.Unicode.GetBytes(path + "\0\0");
        byte[] bytes = new byte[20 + files.Length];
        BitConverter.GetBytes(20).CopyTo(bytes, 0);          // pFiles
        // Offset 16 is fWide; bytes 4 to 15 stay zero, giving pt (0,0) and fNC 0.
        BitConverter.GetBytes(1).CopyTo(bytes, 16);          // fWide 1; pt (0,0), fNC 0
        files.CopyTo(bytes, 20);
        return bytes;
    }

    /// <summary>A GLOBAL handle holding BYTES is what the clipboard takes.</summary>
    private static bool Hand(uint format, byte[] bytes)
    {
        // The clipboard needs a moveable global block; a fixed one or managed memory cannot be
        // handed to it.
        IntPtr block = GlobalAlloc(0x0002 /* GMEM_MOVEABLE */, (nuint)bytes.Length);
        if (block == IntPtr.Zero) return false;
        IntPtr view = GlobalLock(block);
        if (view == IntPtr.Zero) { GlobalFree(block); return false; }
        Marshal.Copy(bytes, 0, view, bytes.Length);
        GlobalUnlock(block);
        // On success the system owns the block and it must not be freed; only a refused block is
        // freed here.
        if (SetClipboardData(format, block) != IntPtr.Zero) return true;
        GlobalFree(block);
        return false;
    }
}
