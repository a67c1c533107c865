using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Media.Imaging;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// The small picture beside a game's name and beside its program in settings — the game's
/// own icon where it has one, the file's icon where it has none, and otherwise nothing.
/// </summary>
public static partial class AppIcons
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    [SupportedOSPlatform("windows")]
    private static extern nint SHGetFileInfoW(string path, uint attributes, ref ShFileInfo info, uint size, uint flags);

    [DllImport("user32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern bool DestroyIcon(nint icon);

    [DllImport("user32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern nint GetDC(nint window);

    [DllImport("user32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern int ReleaseDC(nint window, nint dc);

    [DllImport("gdi32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern nint CreateCompatibleDC(nint dc);

    [DllImport("gdi32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern bool DeleteDC(nint dc);

    [DllImport("gdi32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern nint SelectObject(nint dc, nint handle);

    [DllImport("gdi32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern bool DeleteObject(nint handle);

    [DllImport("gdi32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern nint CreateDIBSection(nint dc, ref BitmapInfoHeader header, uint usage, out nint bits, nint section, uint offset);

    [DllImport("user32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern bool DrawIconEx(nint dc, int x, int y, nint icon, int width, int height, uint step, nint brush, uint flags);

    [DllImport("ole32.dll")]
    [SupportedOSPlatform("windows")]

    private static extern int CoInitializeEx(nint reserved, uint model);

    [DllImport("ole32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern void CoUninitialize();

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    [SupportedOSPlatform("windows")]
    private static extern int SHDefExtractIconW(string file, int index, uint flags, out nint large, out nint small, uint sizes);

    /// <summary>SHGFI_ICON, the large one being the default.</summary>
    private const uint SHGetFileInfoLargeIcon = 0x100;

    /// <summary>The size the shell's large icon is drawn at.</summary>
    private const int SystemIconSize = 32;

    /// <summary>DI_NORMAL: image and mask together.</summary>
    private const uint DiNormal = 3;

    /// <summary>DI_MASK: the mask alone.</summary>
    private const uint DiMask = 1;

    /// <summary>The icons already drawn this run.</summary>
    private static readonly ConcurrentDictionary<string, Bitmap> Kept = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Which games have already had their icon written, so each is written only once.</summary>
    private static readonly ConcurrentDictionary<string, bool> KeptThisRun = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The logos a package manifest may name, largest first.</summary>
    private static readonly string[] Logos =
        ["Square480x480Logo", "Square310x310Logo", "Square150x150Logo", "StoreLogo", "Logo", "Square44x44Logo"];

    /// <summary>
    /// The bitmap drawn for <paramref name="path"/>, or null when there is none. The drawing is
    /// kept in its cache, which is also on disk, the bitmap being made from the cached file
    /// when the drawing is already there.
    /// </summary>
    public static Bitmap? Load(string path, int size = 48)
    {
        // An empty path has nothing to draw and is never cached, so it returns before any lookup.
        if (path.Length == 0) return null;

        // The size is part of the key, so one file drawn at 32 and at 48 is cached twice. Paths
        // compare without regard to case.
        var key = Key(path, size);
        // Memory is checked first, then disk. FromDisk also stores into Kept, so the next call for
        // the same key is answered from memory.
        if (Kept.TryGetValue(key, out var bitmap) || (bitmap = FromDisk(path, size)) is not null) return bitmap;
        try
        {
            // Drawing happens only on a full miss. A throw returns null and caches nothing, so a
            // file that fails is tried again on every call.
            var drawn = Draw(path, size);
            if (drawn is not null)
            {
                Kept[key] = drawn;
                // The disk copy is written only after the bitmap is in memory, so this run never
                // reads back what it just wrote.
                ToDisk(path, size, drawn);
            }
            return drawn;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// <see cref="Load"/>, not delayed behind the files being drawn: when what the file draws is
    /// already kept, the bitmap is made and given back then and there.
    /// </summary>
    public static Task<Bitmap?> LoadAsync(string path, int size = 48)
    {
        Bitmap? hit;
        // The same lookup as Load, made on the caller's thread, including the disk read. Only a
        // full miss goes to the thread pool.
        if (path.Length > 0 && (Kept.TryGetValue(Key(path, size), out hit) || (hit = FromDisk(path, size)) is not null))
            return Task.FromResult<Bitmap?>(hit);

        return Task.Run(() => Load(path, size));
    }

    /// <summary>The bitmap behind <paramref name="path"/>, once the drawing was saved; otherwise null.</summary>
    private static Bitmap? FromDisk(string path, int size)
    {
        var png = ProgramCache.IconPath(path, size);
        // IconPath may give no place on disk; that counts as nothing saved.
        if (png is null || !File.Exists(png)) return null;

        try
        {
            // An unreadable file gives null here, and Load then draws the icon again and
            // overwrites it.
            var bitmap = new Bitmap(png);
            Kept[Key(path, size)] = bitmap;
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Saves what the file draws as the image of <paramref name="path"/>.</summary>
    private static void ToDisk(string path, int size, Bitmap bitmap)
    {
        var png = ProgramCache.IconPath(path, size);
        if (png is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(png)!);
            // The PNG is written under a temporary name tied to the thread and then moved into
            // place. A reader never sees a half-written file, and two threads drawing the same
            // icon never share a temporary file.
            var partial = $"{png}.{Environment.CurrentManagedThreadId}.part";
            bitmap.Save(partial, PngBitmapEncoderOptions.Default);
            File.Move(partial, png, overwrite: true);
        }
        catch
        {
            // A drive that cannot be written — the settings still run.
        }
    }

    /// <summary>A key for the path and size of an image.</summary>
    private static string Key(string path, int size) => $"{size}|{path}";

    /// <summary>Keeps <paramref name="program"/>'s image as the icon of <paramref name="game"/>.</summary>
    /// <remarks>
    /// The program's saved drawing is copied once a run, so showing the game later loads an
    /// ordinary image rather than drawing its program's file again.
    /// </remarks>
    public static void KeepFor(string game, string program, int size = 48)
    {
        // The game is marked before the copy runs, so a failed or skipped copy is not tried again
        // this run. The mark is per game and size.
        if (game.Length == 0 || !KeptThisRun.TryAdd(Key(game, size), true)) return;

        Task.Run(() =>
        {
            try
            {
                var png = ProgramCache.IconPath(program, size);
                // Nothing is copied until the program's drawing has been saved. Because of the
                // mark above, a later call this run will not copy it either.
                if (png is null || !File.Exists(png)) return;

                var kept = ProgramCache.KeptIconPath(game, size);
                var drawn = File.ReadAllBytes(png);
                // A game's capture watches its program for minutes at a time, and writing the
                // same picture again and again would be for nothing.
                if (File.Exists(kept) && drawn.AsSpan().SequenceEqual(File.ReadAllBytes(kept))) return;

                Directory.CreateDirectory(Path.GetDirectoryName(kept)!);
                // Same temporary name and move as in ToDisk, so a reader of the kept file never
                // sees it half written.
                var partial = $"{kept}.{Environment.CurrentManagedThreadId}.part";
                File.WriteAllBytes(partial, drawn);
                File.Move(partial, kept, overwrite: true);
            }
            catch
            {
                // A drive that cannot be written — the game simply has no icon in the settings.
            }
        });
    }

    /// <summary>
    /// The largest logo a packaged program's manifest (AppxManifest.xml beside it) names, as a
    /// file that exists: the named one, or its largest scaled variant ("Logo.scale-200.png").
    /// Null for a program that is not packaged.
    /// </summary>
    private static string? PackageLogo(string path)
    {
        var folder = Path.GetDirectoryName(path);
        if (folder is null) return null;
        var manifest = Path.Combine(folder, "AppxManifest.xml");
        if (!File.Exists(manifest)) return null;
        var xml = System.Xml.Linq.XDocument.Load(manifest);
        foreach (var name in Logos)
        {
            // A logo is named as an element (Properties/Logo) or as an attribute (VisualElements).
            var named = xml.Descendants()
                .Select(one => one.Name.LocalName == name && !one.HasElements ? one.Value : one.Attribute(name)?.Value)
                .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
            if (named is null) continue;
            var file = Path.Combine(folder, named.Trim().Replace('\\', Path.DirectorySeparatorChar));
            if (File.Exists(file)) return file;
            var where = Path.GetDirectoryName(file);
            if (where is null || !Directory.Exists(where)) continue;
            var scaled = Directory.EnumerateFiles(where, Path.GetFileNameWithoutExtension(file) + ".*" + Path.GetExtension(file))
                .OrderByDescending(one => new FileInfo(one).Length)
                .FirstOrDefault();
            if (scaled is not null) return scaled;
        }
        return null;
    }

    /// <summary>The icon kept for <paramref name="game"/>, or null when it has none.</summary>
    public static Bitmap? KeptFor(string game, int size = 48)
    {
        if (game.Length == 0) return null;

        // The "kept|" prefix keeps a game's key apart from Load's key for a program at the same
        // path.
        var key = Key("kept|" + game, size);
        if (Kept.TryGetValue(key, out var bitmap)) return bitmap;

        try
        {
            var path = ProgramCache.KeptIconPath(game, size);
            if (!File.Exists(path)) return null;

            var drawn = new Bitmap(path);
            Kept[key] = drawn;
            return drawn;
        }
        catch
        {
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    private static Bitmap? Draw(string path, int size)
    {
        // The shell's icon helpers want COM set up on the thread that calls them; it is
        // released again only when this call took it.
        var com = CoInitializeEx(0, 0x2);
        try
        {
            // The file's own icon, at the size asked for.
            if (SHDefExtractIconW(path, 0, 0, out var large, out var small, (uint)(size << 16 | size)) == 0
                && large != 0)
            {
                // Only the large icon is used. The small handle is destroyed here so it does not
                // leak, and DrawIcon destroys the large one.
                if (small != 0) DestroyIcon(small);
                return DrawIcon(large, size);
            }

            // A packaged program's manifest names its logo.
            try
            {
                if (PackageLogo(path) is { } logo)
                {
                    using var image = new Bitmap(logo);
                    // The logo is scaled to a square of the asked size whatever its own shape.
                    return image.CreateScaledBitmap(new PixelSize(size, size), BitmapInterpolationMode.HighQuality);
                }
            }
            catch
            {
                // A package whose manifest will not read falls through to the file's icon.
            }

            // The shell's own icon, drawn the size it has — Explorer's jumbo one for a file with
            // no image of its own is a blurry enlargement of the file's icon, and would come up
            // worse than that icon drawn at true size.
            var info = default(ShFileInfo);
            SHGetFileInfoW(path, 0, ref info, (uint)Marshal.SizeOf<ShFileInfo>(), SHGetFileInfoLargeIcon);
            // The shell icon is always drawn at 32, not at the asked size, though it is still
            // cached under the asked size's key.
            return info.Icon == 0 ? null : DrawIcon(info.Icon, SystemIconSize);
        }
        finally
        {
            if (com >= 0) CoUninitialize();
        }
    }

    [SupportedOSPlatform("windows")]
    private static unsafe Bitmap? DrawIcon(nint icon, int Size)
    {
        // DrawIcon takes ownership of the icon handle and destroys it in its finally block, on
        // every path.
        var info = new ShFileInfo { Icon = icon };
        var dc = GetDC(0);
        var memory = CreateCompatibleDC(dc);
        var header = new BitmapInfoHeader
        {
            Size = (uint)Marshal.SizeOf<BitmapInfoHeader>(),
            Width = Size,
            Height = -Size, // Los volteados de arriba abajo, como una imagen del programa
            Planes = 1,
            BitCount = 32,
        };
        // bits is valid only while the section lives, so every pixel is copied out before
        // DeleteObject.
        var bitmap = CreateDIBSection(memory, ref header, 0, out var bits, 0, 0);
        try
        {
            if (bitmap == 0) return null;

            var previous = SelectObject(memory, bitmap);
            // Cleared so that pixels the icon does not touch stay fully transparent. 32 by 32 is
            // 4096 bytes.
            new Span<byte>((void*)bits, Size * Size * 4).Clear();
            DrawIconEx(memory, 0, 0, info.Icon, Size, Size, 0, 0, DiNormal);
            SelectObject(memory, previous);

            var points = new Span<byte>((void*)bits, Size * Size * 4);

            // A DIB of another depth keeps no transparency, and a cursor before mouse pictures
            // carried none in its color plane at all — the mask is what is left to read it from.
            var empty = false;
            // Byte 3 of each BGRA pixel is alpha. Any nonzero alpha means the icon carries its own
            // transparency, and the mask pass is skipped.
            for (var point = 3; point < points.Length; point += 4)
            {
                if (points[point] != 0)
                {
                    empty = true;
                    break;
                }
            }
            if (!empty)
            {
                // The colors are copied before the mask pass overwrites the same buffer.
                var color = points.ToArray();
                SelectObject(memory, bitmap);
                // The buffer is filled with white so the mask draw leaves opaque pixels black and
                // transparent ones white.
                points.Fill(0xFF);
                DrawIconEx(memory, 0, 0, info.Icon, Size, Size, 0, 0, DiMask);
                SelectObject(memory, previous);

                for (var point = 0; point < points.Length; point += 4)
                {
                    // Black in the mask means visible. Visible pixels become fully opaque; the
                    // rest become all zero, which is also valid premultiplied BGRA.
                    var visible = points[point] == 0 && points[point + 1] == 0 && points[point + 2] == 0;
                    points[point] = visible ? color[point] : (byte)0;
                    points[point + 1] = visible ? color[point + 1] : (byte)0;
                    points[point + 2] = visible ? color[point + 2] : (byte)0;
                    points[point + 3] = visible ? (byte)0xFF : (byte)0;
                }
            }

            var image = new WriteableBitmap(new(Size, Size), new(96, 96),
                Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Premul);
            // Copied row by row because RowBytes may be wider than Size * 4.
            using (var framebuffer = image.Lock())
                for (var row = 0; row < Size; row++)
                    points.Slice(row * Size * 4, Size * 4)
                        .CopyTo(new Span<byte>((void*)(framebuffer.Address + row * framebuffer.RowBytes), Size * 4));
            return image;
        }
        finally
        {
            if (bitmap != 0) DeleteObject(bitmap);
            DeleteDC(memory);
            ReleaseDC(0, dc);
            DestroyIcon(info.Icon);
        }
    }

    private struct BitmapInfoHeader
    {
        public uint Size;
        public int Width, Height;
        public ushort Planes, BitCount;
        public uint Compression, SizeImage;
        public int XPelsPerMeter, YPelsPerMeter;
        public uint ClrUsed, ClrImportant;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private unsafe struct ShFileInfo
    {
        public nint Icon;
        public int IconIndex;
        public uint Attributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string DisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string TypeName;
    }
}
