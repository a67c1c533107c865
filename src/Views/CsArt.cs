/*
 * Finds the game's pak01_dir.vpk by way of the registry and the library folders list, then parses
 * its directory tree once into a table holding only the wanted entries. MapAsync turns map
 * screenshots into bitmaps, and IconAsync turns UI icons into white vector drawings. Both first
 * call Fresh, which may drop all kept state when the archive file has changed, and then go through
 * Kept so that concurrent callers share one background read per name. A read gets the parsed
 * archive from Open, pulls the entry's bytes with Bytes, and cuts either a PNG or the svg text out
 * of the compiled resource. _pak, _read, _looked and the Maps cache share the Maps lock, while the
 * Icons cache has its own lock.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Microsoft.Win32;

namespace Garmeza.Gui.Views;

/// The game's own map thumbnails and Panorama icons, read out of pak01_dir.vpk in the
/// local install. A map or icon the archive does not hold comes back as null.
public static class CsArt
{
    /// <summary>
    /// The one shared parse of the directory file. It is null until first needed, or after Fresh or
    /// a fault drops it; its result is null when no install is found.
    /// </summary>
    static Task<Pak?>? _pak;

    /// <summary>
    /// Size and last write time of the archive seen at the last check, or null when none was found;
    /// Fresh compares against it to spot a changed install.
    /// </summary>
    static (long, DateTime)? _read;

    /// <summary>
    /// UTC time of Fresh's last look, used to space out file lookups.
    /// </summary>
    static DateTime _looked;

    /// <summary>
    /// Bitmap reads per map, keyed case-insensitively so names that differ only in case share one
    /// read; this dictionary also serves as the lock for the archive state.
    /// </summary>
    static readonly Dictionary<string, Task<Bitmap?>> Maps = new(StringComparer.OrdinalIgnoreCase);

    static readonly Dictionary<string, Task<string?>> Icons = new(StringComparer.OrdinalIgnoreCase);

    /// Looks at the archive at most every 30 seconds; when its size or write time has
    /// changed, the opened archive and every kept image and icon are dropped and reread.
    static void Fresh()
    {
        (long, DateTime)? now;

        // The throttle check and the stamp happen under one lock, so only one caller per 30
        // seconds goes on to touch the file system.
        lock (Maps)
            if (DateTime.UtcNow - _looked < TimeSpan.FromSeconds(30))
                return;
            else
                _looked = DateTime.UtcNow;

        // Any failure while locating the file or reading its info leaves the kept state as it is
        // until the next check.
        try
        {
            var cs = Find();
            var file = cs is null ? null : new FileInfo(cs);
            // A missing install gives null, so an install that appears or disappears also counts
            // as a change.
            now = file is { Exists: true } ? (file.Length, file.LastWriteTimeUtc) : null;
        }
        catch (Exception)
        {
            return;
        }

        lock (Maps)
        {
            // Nullable tuple equality: an unchanged size and time keep everything, and so does
            // null against null while there is still no install.
            if (now == _read)
                return;
            _read = now;

            // Dropping the task makes the next Open parse the directory again; reads already
            // running keep their own reference.
            _pak = null;
            Maps.Clear();

            // Icons is taken inside Maps here, and no code takes the two locks in the other order.
            lock (Icons)
                Icons.Clear();
        }
    }

    /// The bitmap for map, the same one the game puts on every loading screen, or null
    /// when the install has none for it.
    public static Task<Bitmap?> MapAsync(string map)
    {
        // An empty name returns at once, without touching the archive or the cache.
        if (map.Length == 0)
            return Task.FromResult<Bitmap?>(null);

        Fresh();

        return Kept(Maps, map, () => ReadMap(map));
    }

    /// One read per key, shared by every caller. A read that faults drops its slot, so
    /// the next call tries again; any other result stays kept.
    static Task<T> Kept<T>(Dictionary<string, Task<T>> kept, string key, Func<Task<T>> read)
    {
        lock (kept)
        {
            // A task that is running, finished, or finished with null is returned as is, so a
            // missing map stays null until Fresh clears the cache.
            if (kept.TryGetValue(key, out var already))
                return already;

            var work = Task.Run(read);

            // The slot is stored under the lock before the fault continuation can take that same
            // lock, so the continuation always sees this store.
            kept[key] = work;

            work.ContinueWith(
                done =>
                {
                    // The slot is removed only if it still holds this task, since Fresh may have
                    // cleared it and a newer read taken its place.
                    lock (kept)
                        if (kept.TryGetValue(key, out var mine) && mine == done)
                            kept.Remove(key);
                },
                TaskContinuationOptions.OnlyOnFaulted);

            return work;
        }
    }

    /// A panorama/images/icons/ui icon as a drawing, its shapes drawn white; symbols,
    /// defs, clip paths and masks are left off. Null when the icon is missing or cannot
    /// be read.
    public static async Task<DrawingGroup?> IconAsync(string name)
    {
        string? svg;

        // Faults from the archive or the read become null here instead of reaching the caller.
        try
        {
            Fresh();

            svg = await Kept(Icons, name, () => ReadIcon(name));
        }
        catch (Exception)
        {
            return null;
        }

        if (svg is null)
            return null;

        try
        {
            using var text = new StringReader(svg);
            // DTD declarations are ignored instead of raising an error, which XmlReader would do
            // by default.
            using var reader = XmlReader.Create(
                text,
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore });

            // Malformed XML, a short viewBox or an unparseable number throws, and the catch below
            // turns it into null.
            return Shapes(XDocument.Load(reader).Root!);
        }
        catch (Exception)
        {
            return null;
        }
    }

    static async Task<Bitmap?> ReadMap(string map)
    {
        // A faulting Open becomes a fault of this read, which Kept then drops so a later call
        // retries.
        var pak = await Open().ConfigureAwait(false);

        if (pak is null)
            return null;

        // 720p first, then the smaller and the larger screenshot.
        foreach (var variant in new[] { "720p/" + map + "_1_png", "720p/" + map + "_png", "360p/" + map + "_png", "1080p/" + map + "_1_png" })
        {
            var bytes = Bytes(pak, "panorama/images/map_icons/screenshots/" + variant + ".vtex_c");

            if (bytes is null)
                continue;

            // The PNG is found by scanning the compiled resource for its eight-byte signature.
            var signature = IndexOf(bytes, [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);

            // Cutting at the end of IEND hands the decoder exactly one PNG, with no trailing
            // resource bytes.
            if (signature < 0 || PngEnd(bytes, signature) is not { } ended)
                continue;

            try
            {
                using var png = new MemoryStream(bytes, signature, ended - signature);

                // Decoded scaled to 960 pixels wide; a decode failure falls through to the next
                // variant.
                return Bitmap.DecodeToWidth(png, 960);
            }
            catch (Exception)
            {
            }
        }

        return null;
    }

    static async Task<string?> ReadIcon(string name)
    {
        var pak = await Open().ConfigureAwait(false);

        if (pak is null || Bytes(pak, "panorama/images/icons/ui/" + name + ".vsvg_c") is not { } resource)
            return null;

        var svg = Encoding.UTF8.GetString(resource);
        var open = svg.IndexOf("<svg", StringComparison.Ordinal);
        var close = svg.LastIndexOf("</svg>", StringComparison.Ordinal);

        // The text runs from the first "<svg" to the end of the last "</svg>", whose length is 6;
        // a resource without both markers gives null.
        return open < 0 || close < open ? null : svg[open..(close + 6)];
    }

    static DrawingGroup? Shapes(XElement svg)
    {
        // A missing viewBox defaults to 0 0 32 32, with spaces or commas as separators; fewer than
        // four numbers throws at the rectangle below.
        var viewBox = (svg.Attribute("viewBox")?.Value ?? "0 0 32 32").Split([' ', ','], StringSplitOptions.RemoveEmptyEntries).Select(
            one => double.Parse(one, CultureInfo.InvariantCulture)).ToArray();

        var group = new DrawingGroup();

        // A transparent rectangle covering the viewBox makes the drawing span the whole icon area,
        // not just the extent of its shapes.
        group.Children.Add(
            new GeometryDrawing
            {
                Brush = Brushes.Transparent,
                Geometry = new RectangleGeometry(new(viewBox[0], viewBox[1], viewBox[2], viewBox[3]))
            });

        Walk(svg, Matrix.Identity);

        // A count of 1 means only the background rectangle was added, so an icon with no drawable
        // shapes gives null.
        return group.Children.Count > 1 ? group : null;

        void Walk(XElement element, Matrix around)
        {
            foreach (var child in element.Elements())
            {
                var name = child.Name.LocalName;

                if (name is "symbol" or "defs" or "clipPath" or "mask")
                    continue;

                // The child's own transform is applied first and the parent's after it: with
                // Avalonia's row-vector matrices, child times parent maps local points outward.
                var at = Transform(child.Attribute("transform")?.Value) * around;

                // Only the transform passes down into a group; fill and stroke set on a group are
                // not inherited by its children.
                if (name == "g")
                    Walk(child, at);

                else if (name switch
                {
                    "path" => Geometry.Parse(child.Attribute("d")?.Value ?? ""),
                    "polygon" or "polyline" => Polygon(child.Attribute("points")?.Value ?? "", name == "polygon"),
                    "rect" => new RectangleGeometry(new(Number(child, "x"), Number(child, "y"), Number(child, "width"), Number(child, "height"))),
                    "circle" => new EllipseGeometry(new(Number(child, "cx") - Number(child, "r"), Number(child, "cy") - Number(child, "r"), 2 * Number(child, "r"), 2 * Number(child, "r"))),
                    _ => null
                } is { } geometry)
                {
                    geometry.Transform = new MatrixTransform(at);

                    // Only fill="none" leaves a shape unfilled; a stroked shape gets its
                    // pen and no fill.
                    var filled = child.Attribute("fill")?.Value != "none";
                    var stroke = child.Attribute("stroke")?.Value;
                    // Any stroke value other than "none" counts, whatever its colour, since every
                    // shape is drawn white.
                    var ruled = stroke is not null and not "none";

                    // For example, no fill and stroke="#000" give a pen of width 1 and no brush;
                    // no fill and no stroke give a white fill.
                    group.Children.Add(
                        new GeometryDrawing
                        {
                            Geometry = geometry,
                            Brush = filled && !ruled ? Brushes.White : null,
                            Pen = !ruled
                                ? null
                                : new Pen(Brushes.White, child.Attribute("stroke-width") is { } width ? double.Parse(width.Value, CultureInfo.InvariantCulture) : 1)
                        });
                }
            }
        }
    }

    /// <summary>
    /// Reads a length attribute with any "px" removed, so width="12px" gives 12; a missing or
    /// unparseable value gives 0.
    /// </summary>
    static double Number(XElement element, string name) =>
        double.TryParse(
            element.Attribute(name)?.Value?.Replace("px", ""),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var value)
                ? value
                : 0;

    static Geometry Polygon(string points, bool closed)
    {
        // Points are flattened into plain numbers: "0,0 10,0 10,10" gives six values, which make
        // three points.
        var pair = points.Split([' ', ',', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries).Select(
            one => double.Parse(one, CultureInfo.InvariantCulture)).ToArray();

        var geometry = new StreamGeometry();

        using var context = geometry.Open();

        // A trailing odd number is ignored, since each step needs a full pair.
        for (var at = 0; at + 1 < pair.Length; at += 2)
            if (at == 0)
                context.BeginFigure(new(pair[0], pair[1]), true);

            else
                context.LineTo(new(pair[at], pair[at + 1]), true);

        // With no points no figure is begun, so none is ended and the geometry stays empty.
        if (pair.Length >= 2)
            context.EndFigure(closed);

        return geometry;
    }

    static Matrix Transform(string? said)
    {
        if (said is null)
            return Matrix.Identity;

        // Only the first function in the attribute is read; for example, "translate(5,3)" becomes
        // a shift of 5 along x and 3 along y.
        var open = said.IndexOf('(');
        var close = said.IndexOf(')');

        if (open < 0 || close < open)
            return Matrix.Identity;

        // A non-numeric argument throws, and IconAsync turns that into null.
        var pair = said[(open + 1)..close].Split([' ', ','], StringSplitOptions.RemoveEmptyEntries).Select(
            one => double.Parse(one, CultureInfo.InvariantCulture)).ToArray();

        // A matrix with six numbers maps in order onto M11, M12, M21, M22, M31 and M32. A
        // translate with one number moves along x only, and anything else gives identity.
        if (!said.StartsWith("matrix", StringComparison.Ordinal) || pair.Length != 6)
            return said.StartsWith("translate", StringComparison.Ordinal) && pair.Length >= 1
                ? Matrix.CreateTranslation(pair[0], pair.Length > 1 ? pair[1] : 0)
                : Matrix.Identity;

        return new(pair[0], pair[1], pair[2], pair[3], pair[4], pair[5]);
    }

    /// Where a PNG beginning at start ends, walked chunk by chunk up to its IEND chunk;
    /// null when a chunk runs past the bytes or no IEND is found.
    static int? PngEnd(byte[] bytes, int start)
    {
        // Each chunk is a 4-byte big-endian length, a 4-byte type, the data and a 4-byte CRC,
        // hence 12 plus the length. The uint cast and the long position keep a large length from
        // going negative. For example, an IEND chunk at 1000 with length 0 ends at 1012.
        for (long at = start + 8; at + 12 <= bytes.Length; at = at + 12 + (uint)(bytes[at] << 24 | bytes[at + 1] << 16 | bytes[at + 2] << 8 | bytes[at + 3]))
            if (at + 12 + (uint)(bytes[at] << 24 | bytes[at + 1] << 16 | bytes[at + 2] << 8 | bytes[at + 3]) > bytes.Length)
                return null;

            else if (bytes[at + 4] == 'I' && bytes[at + 5] == 'E' && bytes[at + 6] == 'N' && bytes[at + 7] == 'D')
                return (int)(at + 12 + (uint)(bytes[at] << 24 | bytes[at + 1] << 16 | bytes[at + 2] << 8 | bytes[at + 3]));

        return null;
    }

    /// <summary>
    /// A plain byte search starting at from; it returns -1 when the pattern is absent or longer
    /// than the bytes.
    /// </summary>
    static int IndexOf(byte[] bytes, byte[] what, int from = 0)
    {
        for (var at = from; at <= bytes.Length - what.Length; at++)
        {
            var finger = 0;

            while (finger < what.Length && bytes[at + finger] == what[finger])
                finger++;

            if (finger == what.Length)
                return at;
        }

        return -1;
    }

    static byte[]? Bytes(Pak pak, string path)
    {
        // Entries over 32 MiB are refused rather than allocated.
        if (!pak.Entries.TryGetValue(path, out var entry) || entry.Length > 32 << 20)
            return null;

        // Archive 0x7FFF means the data sits in the directory file itself, after the
        // tree; any other entry lives in a numbered archive beside it.
        var filePath = entry.Archive == 0x7FFF ? pak.Dir : pak.Dir.Replace("_dir.vpk", $"_{entry.Archive:000}.vpk", StringComparison.Ordinal);
        // Offsets into numbered archives are absolute, while offsets into the directory file count
        // from DataStart, the end of the tree.
        var offset = entry.Archive == 0x7FFF ? pak.DataStart + entry.Offset : entry.Offset;

        using var disc = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

        // An entry that runs past the end of the file counts as missing.
        if (offset + entry.Length > disc.Length)
            return null;

        // The preload bytes stored in the tree come first and the archive bytes follow; together
        // they make the whole resource.
        var bytes = new byte[entry.Preload.Length + entry.Length];

        entry.Preload.CopyTo(bytes, 0);
        disc.Position = offset;
        disc.ReadExactly(bytes, entry.Preload.Length, (int)entry.Length);

        return bytes;
    }

    static Task<Pak?> Open()
    {
        lock (Maps)
        {
            // A faulted parse is forgotten so that the next call retries; a null result stays
            // until Fresh clears it.
            if (_pak is { IsFaulted: true })
                _pak = null;

            return _pak ??= Task.Run(Read);
        }
    }

    static Pak? Read()
    {
        var path = Find();

        if (path is null)
            return null;

        using var disc = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var reader = new BinaryReader(new BufferedStream(disc, 1 << 16));

        // Reads a NUL-terminated UTF-8 string; an empty string ends the current level of the tree.
        string Text()
        {
            var bytes = new List<byte>();
            var one = reader.ReadByte();

            while (one != 0)
            {
                bytes.Add(one);
                one = reader.ReadByte();
            }

            return Encoding.UTF8.GetString([.. bytes]);
        }

        if (reader.ReadUInt32() != 0x55AA1234)
            return null;

        var version = reader.ReadUInt32();
        // The byte size of the directory tree that follows the header.
        var tree = reader.ReadUInt32();
        // Version 2 adds four section sizes to the header: 28 bytes against 12.
        var start = version == 2 ? 28 : 12;

        if (version == 2)
            reader.ReadBytes(16);

        var entries = new Dictionary<string, Entry>(StringComparer.Ordinal);

        // The tree nests extensions, then folders under each extension, then files under each
        // folder, and each list ends with an empty string.
        for (var extension = Text(); extension.Length > 0; extension = Text())
            for (var folder = Text(); folder.Length > 0; folder = Text())
            {
                // Only map screenshots and UI icons are kept; every other entry is skipped.
                var wanted = folder.StartsWith("panorama/images/map_icons/screenshots", StringComparison.Ordinal) ||
                    folder == "panorama/images/icons/ui";

                for (var file = Text(); file.Length > 0; file = Text())
                {
                    // Each file record holds a skipped 32-bit field, the preload size, the archive
                    // index, the offset, the length and a skipped 16-bit field.
                    reader.ReadUInt32();

                    var preload = reader.ReadUInt16();
                    var archive = reader.ReadUInt16();
                    var offset = reader.ReadUInt32();
                    var length = reader.ReadUInt32();

                    reader.ReadUInt16();

                    // Preload bytes are read even for unwanted entries so that the reader stays
                    // aligned on the next record.
                    var bytes = preload > 0 ? reader.ReadBytes(preload) : [];

                    if (wanted)
                        entries[folder + "/" + file + "." + extension] = new(archive, offset, length, bytes);
                }
            }

        // Embedded data starts right after the header and the tree, for example at 28 plus the
        // tree size in version 2.
        return new(path, start + tree, entries);
    }

    static string? Find()
    {
        // Works only on Windows, starting from the install path stored under the current user's
        // registry key.
        if (!OperatingSystem.IsWindows() || Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) is not string steam)
            return null;

        var libraries = new List<string> { steam };
        var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");

        // A line adds a library when its quoted tokens are exactly "path" and a value; the doubled
        // backslashes in the file are unescaped.
        if (File.Exists(vdf))
            foreach (var line in File.ReadLines(vdf))
                if (line.Split('"', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) is ["path", var path])
                    libraries.Add(path.Replace(@"\\", @"\"));

        // The first library that holds the archive wins, starting with the main install path.
        return libraries.Select(Pak01).FirstOrDefault(File.Exists);
    }

    static string Pak01(string library) => Path.Combine(library, "steamapps", "common", "Counter-Strike Global Offensive", "game", "csgo", "pak01_dir.vpk");

    /// <summary>
    /// The archive index, offset, length and preload bytes for one file, as read from the tree.
    /// </summary>
    sealed record Entry(ushort Archive, uint Offset, uint Length, byte[] Preload);

    /// <summary>
    /// Dir is the path of the directory file, and DataStart is where the data embedded in it
    /// begins.
    /// </summary>
    sealed record Pak(string Dir, long DataStart, Dictionary<string, Entry> Entries);
}
