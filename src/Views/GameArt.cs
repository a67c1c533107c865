/*
 * Finds, caches and shapes game artwork. LoadAsync keeps one entry per game and kind in a shared
 * dictionary, and Find tries each source in a fixed order: a bundled Riot logo, an iRacing SVG,
 * Steam's cached files, GOG Galaxy, EA, a Riot store poster, the other launchers, an EA store
 * cover, then Battle.net. Sources that draw through Avalonia controls hand back a function that
 * runs on the UI thread. A missing cover can be composed from the backdrop and logo. Trimmed crops
 * logos to their visible pixels, and Faded crops, scales and fades art into a slot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Microsoft.Win32;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>Game art: Steam's library cache, GOG Galaxy's web cache, and the EA, Epic, HoYoPlay, Ubisoft, Xbox and Battle.net launchers.</summary>
public static partial class GameArt
{
    /// <summary>
    /// Shared by every caller of LoadAsync, keyed by game and kind, so the Cover and Logo of one
    /// game keep separate entries.
    /// </summary>
    static readonly ConcurrentDictionary<(string Game, Kind What), Held> Read = new();

    /// <summary>The file waited for before what is drawn instead; the work goes on behind to fill the cache.</summary>
    static readonly TimeSpan FetchWait = TimeSpan.FromSeconds(4);

    /// <summary>The Microsoft Store page of the launchers Xbox does not keep a pack for - their art only shows on it.</summary>
    static readonly Dictionary<string, string> RiotPosters = new(StringComparer.Ordinal)
    {
        ["league-of-legends"] = "9PB301R051CQ",
        ["valorant"] = "9NKCCHCFTHV2",
        ["teamfight-tactics"] = "9N464X6CT772",
        ["legends-of-runeterra"] = "9P9XGNFNF11R",
        ["2xko"] = "9PNWBQ5561CK",
    };

    /// <summary>The marks of the Riot games whose art is stored as a logo.</summary>
    static readonly string[] RiotLogos = ["league-of-legends", "valorant", "teamfight-tactics"];

    /// <summary>The page's art; nothing when no source has it, remembered until a game is installed or the list changes.</summary>
    sealed class Held
    {
        /// <summary>
        /// The lookup in flight, so callers asking while it runs share one task instead of starting
        /// another.
        /// </summary>
        public Task<Bitmap?>? Reading;
        /// <summary>
        /// Held weakly, so a bitmap nothing else uses can be collected, and the next request then
        /// looks it up again.
        /// </summary>
        public WeakReference<Bitmap>? Art;
        /// <summary>
        /// The InstalledGames.Changes count under which no art was found. The empty answer stands
        /// only while that count is unchanged.
        /// </summary>
        public int? NoneUnder;
    }

    /// <summary>
    /// Which picture is wanted: the tall cover, the wide backdrop, or the logo. Each source below
    /// maps these to its own files.
    /// </summary>
    public enum Kind
    {
        Cover,
        Backdrop,
        Logo,
    }

    /// <summary>The game's art, the launcher's cached files read where the game is known.</summary>
    public static Task<Bitmap?> LoadAsync(string game, Kind kind)
    {
        // An empty game name answers nothing at once and adds no cache entry.
        if (game.Length == 0)
            return Task.FromResult<Bitmap?>(null);
        var held = Read.GetOrAdd((game, kind), _ => new());
        // The lock on the entry makes the check-then-start steps below atomic, so two callers
        // can't both start a lookup.
        lock (held)
        {
            // Read before the lookup starts, so a change made while it runs makes a remembered
            // empty answer stale straight away.
            int stores = InstalledGames.Changes;
            if (held.NoneUnder == stores)
                return Task.FromResult<Bitmap?>(null);
            if (held.Art?.TryGetTarget(out var bitmap) == true)
                return Task.FromResult<Bitmap?>(bitmap);
            if (held.Reading is { } reading)
                return reading;
            var load = Find(game, kind);
            held.Reading = load;
            // The continuation takes the same lock, so it can't clear Reading or record a result
            // until this method has released it.
            load.ContinueWith(done =>
                                  {
                                      lock (held)
                                      {
                                          held.Reading = null;
                                          // A found bitmap clears any earlier empty mark. A null
                                          // marks the entry empty under the count taken when the
                                          // request began.
                                          if (done.Result is { } found)
                                          {
                                              held.Art = new(found);
                                              held.NoneUnder = null;
                                          }
                                          else
                                              held.NoneUnder = stores;
                                      }
                                  }, TaskScheduler.Default);
            return load;
        }
    }

    /// <summary>The game's art from the first source that has it, or nothing.</summary>
    static async Task<Bitmap?> Find(string game, Kind kind)
    {
        try
        {
            // A Steam id of 0 means the game isn't known to Steam. Only then is the installed
            // program looked up, so Steam games skip every launcher source that needs a program
            // path.
            uint appId = await AppIdOf(game);
            string? program = appId == 0 ? (await LibraryView.GameOf(game))?.Item1 : null;
            string title = Plain(PlayRows.GameTitle(game));
            // The work runs off the caller's thread. It returns either a finished bitmap or a
            // function to run on the UI thread, for art drawn through controls and render targets.
            var (found, file) = await Task.Run<(Bitmap? Found, Func<Bitmap?>? File)>(async () =>
                                               {
                                                   // The bundled Riot logo is tried first and needs no
                                                   // program path. Its cached name only decides which
                                                   // game it is.
                                                   if (kind == Kind.Logo)
                                                       if (RiotLogo(game, title, program) is { } mark)
                                                           return (mark, null);
                                                   if (kind == Kind.Logo && program is not null)
                                                   {
                                                       string? svg = IracingLogo(program);
                                                       if (svg is not null)
                                                           return (null, () => Drawn(svg));
                                                   }
                                                   if (appId > 0)
                                                   {
                                                       // Covers try the 600x900 picture and then the
                                                       // capsule. Each name is tried in turn, and a file
                                                       // that fails to decode falls through to the next
                                                       // one.
                                                       string[] pictures = kind switch
                                                                           {
                                                                               Kind.Cover => ["library_600x900.jpg", "library_capsule.jpg"],
                                                                               Kind.Backdrop => ["library_hero.jpg"],
                                                                               _ => ["logo.png"],
                                                                           };
                                                       foreach (string picture in pictures)
                                                           if (InstalledGames.SteamArt(appId, picture) is { } steam)
                                                           {
                                                               try
                                                               {
                                                                   var stored = new Bitmap(steam);
                                                                   // Logos are cut to their visible pixels, so logos
                                                                   // from different sources line up the same way when
                                                                   // drawn.
                                                                   return (kind == Kind.Logo ? Trimmed(stored) : stored, null);
                                                               }
                                                               catch (Exception)
                                                               {
                                                               }
                                                           }
                                                   }
                                                   // GOG is not asked for logos, because GogArt only
                                                   // knows cover and backdrop file endings. Its
                                                   // registry lookup needs Windows.
                                                   if (kind != Kind.Logo && OperatingSystem.IsWindows() && GogId(title, program) is { } gog && GogArt(gog, kind) is { } galaxy)
                                                       return (new Bitmap(galaxy), null);
                                                   // EA is asked only for backdrops and logos. Its
                                                   // covers come later from EaStoreArt, after the
                                                   // launchers.
                                                   if (kind != Kind.Cover && program is not null && EaArt(program, kind) is { } eaArt)
                                                   {
                                                       var stored = new Bitmap(eaArt);
                                                       return (kind == Kind.Logo ? Trimmed(stored) : stored, null);
                                                   }
                                                   if (kind == Kind.Cover && RiotGame(game, title, program) is { } riot
                                                       && RiotPosters.TryGetValue(riot, out string? poster))
                                                   {
                                                       var wait = XboxArt.OfProductAsync(poster, kind);
                                                       // Whichever finishes first wins. If the delay wins,
                                                       // the poster is treated as missing and the search
                                                       // moves on while the fetch keeps running.
                                                       string? stored = await Task.WhenAny(wait, Task.Delay(FetchWait)) == wait ? await wait : null;
                                                       if (stored is not null)
                                                           return (new Bitmap(stored), null);
                                                   }
                                                   // Without a program path there is nothing to match
                                                   // launchers against, so this list is empty and the
                                                   // loop does nothing.
                                                   Func<Task<string?>>[] launchers = program is null ? [] :
                                                   [
                                                       () => LinuxStoreFile(program, kind),
                                                       () => EpicArt.FileAsync(program, kind),
                                                       () => HoYoPlayArt.FileAsync(program, kind),
                                                       () => UbisoftArt.FileAsync(program, kind),
                                                       () => XboxArt.FileAsync(program, kind),
                                                   ];
                                                   // Launchers are tried in order, each given up to
                                                   // FetchWait. A slow launcher costs at most that long
                                                   // before the next one is asked.
                                                   foreach (var from in launchers)
                                                   {
                                                       var wait = from();
                                                       var finished = await Task.WhenAny(wait, Task.Delay(FetchWait));
                                                       string? found = finished == wait ? await wait : null;
                                                       if (found is null)
                                                           continue;
                                                       var stored = new Bitmap(found);
                                                       return (kind == Kind.Logo ? Trimmed(stored) : stored, null);
                                                   }
                                                   if (kind == Kind.Cover && program is not null)
                                                   {
                                                       var wait = EaStoreArt.CoverAsync(program, title);
                                                       string? stored = await Task.WhenAny(wait, Task.Delay(FetchWait)) == wait ? await wait : null;
                                                       if (stored is not null)
                                                           return (new Bitmap(stored), null);
                                                   }
                                                   // Battle.net is the last source. It needs the
                                                   // program to map to a product uid and then to a
                                                   // product with pictures.
                                                   string? uid = program is not null ? BattleNet.UidOf(program) : null;
                                                   BattleNet.Product? product = uid is not null ? BattleNet.ProductOf(uid) : null;
                                                   if (product is null)
                                                       return (null, null);
                                                   // Reads one named picture from the product. A name
                                                   // the product lacks gives null.
                                                   Bitmap? Picture(string name) => product.Pictures.TryGetValue(name, out string? stored) ? new Bitmap(stored) : null;
                                                   if (kind == Kind.Logo)
                                                   {
                                                       var logo = Picture("logo");
                                                       return (logo is not null ? Trimmed(logo) : null, null);
                                                   }
                                                   // Both backdrop and cover are built from the key
                                                   // art, so without it Battle.net has nothing for
                                                   // either.
                                                   if (Picture("key_art") is not { } keyArt)
                                                       return (null, null);
                                                   if (kind == Kind.Backdrop)
                                                       return (null, () => BattleNetArt.Banner(keyArt));
                                                   var tall = Picture("install_background");
                                                   // The cover uses the install background as its tall
                                                   // picture when the product has one, and the key art
                                                   // either way.
                                                   return (null, () => BattleNetArt.Cover(keyArt, tall));
                                               });
            // Drawing functions run on the UI thread, and their bitmap is returned as is.
            if (file is not null)
                return await Dispatcher.UIThread.InvokeAsync(file);
            // When no source has a cover, the backdrop and logo are loaded through LoadAsync, so
            // both land in the cache too. The cover is composed from them only when both exist.
            if (found is null && kind == Kind.Cover && await LoadAsync(game, Kind.Backdrop) is { } wide && await LoadAsync(game, Kind.Logo) is { } logo)
                return await Dispatcher.UIThread.InvokeAsync(() => BannerCover.Draw(wide, logo));
            return found;
        }
        catch (Exception)
        {
            // Any failure along the way counts as no art, and LoadAsync remembers that until the
            // installed games change.
            return null;
        }
    }

    static Task<string?> LinuxStoreFile(string program, Kind kind) => Task.FromResult<string?>(null);

    /// <summary>The Riot game the page is for, known by its name or its program.</summary>
    static string? RiotGame(string game, string title, string? program)
    {
        // Named matches a part of the game name or title. Called needs the whole of one to match,
        // so "TFT" alone counts but a title merely containing it doesn't.
        bool Named(string part) => game.Contains(part, StringComparison.OrdinalIgnoreCase) || title.Contains(part, StringComparison.OrdinalIgnoreCase);
        bool Called(string name) => game.Equals(name, StringComparison.OrdinalIgnoreCase) || title.Equals(name, StringComparison.OrdinalIgnoreCase);
        string executable = program is null ? "" : Path.GetFileName(program);
        // Teamfight Tactics is checked first. A League of Legends.exe inside a Teamfight Tactics
        // folder therefore maps to Teamfight Tactics, not League of Legends.
        if (Named("Teamfight Tactics") || Called("TFT") || (program?.Contains(@"\Teamfight Tactics\", StringComparison.OrdinalIgnoreCase) == true))
            return "teamfight-tactics";
        // Legends of Runeterra is checked after this, and its name doesn't contain "League of
        // Legends", so it isn't caught here.
        if (Named("League of Legends") || executable.Equals("League of Legends.exe", StringComparison.OrdinalIgnoreCase))
            return "league-of-legends";
        if (Named("VALORANT") || executable.StartsWith("VALORANT", StringComparison.OrdinalIgnoreCase))
            return "valorant";
        if (Named("Legends of Runeterra"))
            return "legends-of-runeterra";
        if (Named("2XKO"))
            return "2xko";
        return null;
    }

    /// <summary>The Riot game's logo, from the program's own assets.</summary>
    static Bitmap? RiotLogo(string game, string title, string? program)
    {
        string? name = RiotGame(game, title, program);
        // Only the three marks in RiotLogos have a bundled asset. The other Riot games return null
        // here, and Find goes on to its other sources.
        if (name is null || !RiotLogos.Contains(name))
            return null;
        try
        {
            // The asset is read from the application's own resources, one PNG per mark. A missing
            // or unreadable asset gives null.
            using var stream = AssetLoader.Open(new Uri($"avares://GARMEZA GUI/Assets/Riot/{name}.png"));
            return new(stream);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The name without the trademark and copyright signs.</summary>
    public static string Plain(string name) =>
        name.Replace("™", "", StringComparison.Ordinal).Replace("®", "", StringComparison.Ordinal).Replace("©", "", StringComparison.Ordinal)
            .Trim();

    /// <summary>The GOG game the program belongs to - the installed game whose folder holds it or whose name is the title.</summary>
    [SupportedOSPlatform("windows")]
    static string? GogId(string title, string? program)
    {
        // The 32-bit registry view is searched before the native one. The first matching entry
        // wins.
        foreach (string path in new[] { @"SOFTWARE\WOW6432Node\GOG.com\Games", @"SOFTWARE\GOG.com\Games" })
        {
            using var games = Registry.LocalMachine.OpenSubKey(path);
            if (games is null)
                continue;
            foreach (string id in games.GetSubKeyNames())
            {
                using var entry = games.OpenSubKey(id);
                // An entry with a non-empty dependsOn value is passed over, so only entries
                // depending on nothing are matched.
                if (entry is null || (entry.GetValue("dependsOn") as string)?.Length > 0)
                    continue;
                // Trailing backslashes are trimmed and one is added back before the comparison. A
                // game at C:\Games\Foo then matches C:\Games\Foo\bin\x.exe but not
                // C:\Games\FooBar\x.exe.
                string folder = (entry.GetValue("path") as string ?? "").TrimEnd('\\');
                string name = entry.GetValue("gameName") as string ?? "";
                // A match on either the folder holding the program or the plain game name against
                // the title is enough.
                if ((program is not null && folder.Length > 0 && program.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase))
                    || (name.Length > 0 && Plain(name).Equals(title, StringComparison.OrdinalIgnoreCase)))
                    return id;
            }
        }
        return null;
    }

    /// <summary>The GOG game's picture in Galaxy's web cache, the newest among its users' folders.</summary>
    static string? GogArt(string id, Kind kind)
    {
        // Any kind other than Cover looks for the background file.
        string ending = kind == Kind.Cover ? "_glx_vertical_cover.webp" : "_glx_bg_top_padding_7.webp";
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GOG.com", "Galaxy", "webcache");
        if (!Directory.Exists(root))
            return null;
        try
        {
            // Looks in each user folder's gog subfolder for the id, collects the files with the
            // wanted ending, and takes the most recently written one. It gives null when none
            // exists.
            return (from user in Directory.EnumerateDirectories(root)
                    select Path.Combine(user, "gog", id) into product
                    where Directory.Exists(product)
                    from file in Directory.EnumerateFiles(product, "*" + ending)
                    orderby File.GetLastWriteTimeUtc(file) descending
                    select file).FirstOrDefault();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>iRacing's logo, the SVG the launcher keeps in its app.asar pack.</summary>
    static string? IracingLogo(string program)
    {
        string? folder = Path.GetDirectoryName(program);
        // Only programs whose file name starts with iRacing are looked at. The pack sits under
        // ui\resources beside the program.
        if (folder is null || !Path.GetFileName(program).StartsWith("iRacing", StringComparison.OrdinalIgnoreCase))
            return null;
        string asar = Path.Combine(folder, "ui", "resources", "app.asar");
        if (!File.Exists(asar))
            return null;
        // The pack keeps its own index - 8 bytes a size, the index's length, 8 more, the index, then every stored file at its offset after it.
        try
        {
            // Opened with read, write and delete sharing, so a running launcher holding the pack
            // doesn't stop the read.
            using var stream = new FileStream(asar, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var reader = new BinaryReader(stream);
            reader.ReadUInt32();
            uint header = reader.ReadUInt32();
            reader.ReadUInt32();
            // The index length is checked before allocating. Anything not positive, or over 64
            // MiB, is refused.
            int length = reader.ReadInt32();
            if (length <= 0 || length > 64 * 1024 * 1024)
                return null;
            using var index = JsonDocument.Parse(reader.ReadBytes(length));
            // The logo is looked for under files, then assets, then files in the pack's index.
            // Without that nesting, null is returned.
            if (!index.RootElement.TryGetProperty("files", out var files)
                || !files.TryGetProperty("assets", out var assets) || !assets.TryGetProperty("files", out var kept))
                return null;
            // An SVG logo among the assets, the white one first.
            var entry = kept.EnumerateObject().Where(one => one.Name.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) && one.Name.Contains("logo", StringComparison.OrdinalIgnoreCase))
                            .OrderByDescending(one => one.Name.Equals("iRacing-Logo-White-Transparent-R.svg", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            // When no asset matches, FirstOrDefault yields a default property whose value kind is
            // Undefined, and this check catches it.
            if (entry.Value.ValueKind != JsonValueKind.Object)
                return null;
            var logo = entry.Value;
            // A file marked unpacked is stored beside the pack in the app.asar.unpacked folder,
            // under the same assets path, rather than inside it.
            if (logo.TryGetProperty("unpacked", out var spilled) && spilled.ValueKind == JsonValueKind.True)
            {
                string spare = Path.Combine(asar + ".unpacked", "assets", entry.Name);
                return File.Exists(spare) ? File.ReadAllText(spare) : null;
            }
            // The index stores the offset as a decimal string, parsed with NumberStyles.None, so a
            // sign, spaces or separators fail the parse.
            if (!logo.TryGetProperty("offset", out var at) || !logo.TryGetProperty("size", out var size)
                || !long.TryParse(at.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out long inside))
                return null;
            // Only a size of at least 1 byte and under 1 MiB is read.
            int count = size.GetInt32();
            if (count <= 0 || count >= 1024 * 1024)
                return null;
            // The file's offset counts from the end of the index. The index starts after 8 bytes
            // and is header bytes long, as the second number read above.
            stream.Seek(8 + header + inside, SeekOrigin.Begin);
            return System.Text.Encoding.UTF8.GetString(reader.ReadBytes(count));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>An SVG's paths and polygons filled white, 1600 pixels wide, or nothing for one that isn't simple shapes.</summary>
    static Bitmap? Drawn(string svg)
    {
        try
        {
            var geometry = new GeometryGroup { FillRule = FillRule.NonZero };
            // Only double-quoted points attributes are matched. Each polygon becomes path markup,
            // and its number pairs become move and line commands.
            foreach (Match polygon in Regex.Matches(svg, @"<polygon\b[^>]*\bpoints=""([^""]+)"""))
            {
                var numbers = Regex.Matches(polygon.Groups[1].Value, @"-?\d*\.?\d+").Select(one => one.Value).ToList();
                // A polygon with fewer than 6 numbers, which is under three points, rejects the
                // whole SVG rather than just that shape.
                if (numbers.Count < 6)
                    return null;
                var path = new System.Text.StringBuilder();
                // An odd count drops the last number, because the loop stops when no pair is left.
                // For example, 1,2 3,4 5,6 becomes "M 1,2 L 3,4 L 5,6 Z".
                for (int index = 0; index + 1 < numbers.Count; index += 2)
                    path.Append(index == 0 ? "M " : " L ").Append(numbers[index]).Append(',').Append(numbers[index + 1]);
                geometry.Children.Add(StreamGeometry.Parse(path.Append(" Z").ToString()));
            }
            // Path data is handed straight to Avalonia's path markup parser. Markup it can't read
            // throws, and the whole drawing becomes null.
            foreach (Match path in Regex.Matches(svg, @"<path\b[^>]*\bd=""([^""]+)"""))
                geometry.Children.Add(StreamGeometry.Parse(path.Groups[1].Value));
            var bounds = geometry.Bounds;
            // No shapes, or bounds with no width or height, give null rather than an empty image.
            if (geometry.Children.Count == 0 || bounds.Width <= 0 || bounds.Height <= 0)
                return null;
            const int pixels = 1600;
            // The height keeps the shapes' proportions. Bounds 200 by 50 give 1600 × 50 / 200 =
            // 400 pixels.
            int height = Math.Max(1, (int)Math.Ceiling(pixels * bounds.Height / bounds.Width));
            var drawing = new Avalonia.Controls.Shapes.Path
            {
                Data = geometry,
                Fill = Brushes.White,
                Stretch = Stretch.Uniform,
                Width = pixels,
                Height = height,
            };
            // The path is measured and arranged by hand because it is never added to a window.
            // Without this it would render at no size.
            drawing.Measure(new(pixels, height));
            drawing.Arrange(new(0, 0, pixels, height));
            var target = new RenderTargetBitmap(new(pixels, height));
            target.Render(drawing);
            return target;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The bitmap cut to the space its pixels actually cover.</summary>
    internal static Bitmap Trimmed(Bitmap picture)
    {
        var size = picture.PixelSize;
        // Four bytes a pixel are assumed, with alpha as the fourth byte in both BGRA and RGBA
        // order.
        int stride = size.Width * 4;
        var pixels = new byte[stride * size.Height];
        // The array is pinned so CopyPixels can write into it through a raw address. The pin is
        // freed even if the copy throws.
        var pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            picture.CopyPixels(new(size), pin.AddrOfPinnedObject(), pixels.Length, stride);
        }
        finally
        {
            pin.Free();
        }
        int left = size.Width, right = -1, top = size.Height, bottom = -1;
        for (int y = 0; y < size.Height; y++)
            for (int x = 0; x < size.Width; x++)
                if (pixels[y * stride + x * 4 + 3] > 24)
                {
                    left = Math.Min(left, x);
                    right = Math.Max(right, x);
                    top = Math.Min(top, y);
                    bottom = Math.Max(bottom, y);
                }
        // A picture with no pixel above the threshold is returned uncut.
        if (right < left || bottom < top)
            return picture;
        // Bounds are inclusive. Opaque columns 10 through 89 give a width of 80.
        int width = right - left + 1, height = bottom - top + 1;
        // The result is always BGRA, keeping the source's DPI, whichever order the source used.
        var result = new WriteableBitmap(new PixelSize(width, height), picture.Dpi, PixelFormat.Bgra8888, AlphaFormat.Premul);
        using var locked = result.Lock();
        bool swap = picture.Format == PixelFormat.Rgba8888;
        var row = new byte[width * 4];
        for (int y = 0; y < height; y++)
        {
            Array.Copy(pixels, (top + y) * stride + left * 4, row, 0, row.Length);
            // An RGBA source has red and blue swapped in each pixel to match the BGRA result.
            if (swap)
                for (int index = 0; index < row.Length; index += 4)
                    (row[index], row[index + 2]) = (row[index + 2], row[index]);
            // Rows go one at a time because the locked buffer's RowBytes can be larger than the
            // packed row width.
            Marshal.Copy(row, 0, locked.Address + y * locked.RowBytes, row.Length);
        }
        return result;
    }

    /// <summary>The game's Steam id - from the event catalog, the library's installed folder, or the names Steam lists.</summary>
    static async Task<uint> AppIdOf(string game)
    {
        uint installed = 0;
        string title = PlayRows.GameTitle(game);
        // The event catalog wins when one of its entries with a Steam id carries the game's name
        // or its title.
        var known = GameEventCatalog.Games.FirstOrDefault(one => one.SteamAppId > 0
                                                                 && (one.Name.Equals(game, StringComparison.OrdinalIgnoreCase)
                                                                     || one.Name.Equals(title, StringComparison.OrdinalIgnoreCase)));
        if (known is not null)
            return known.SteamAppId;
        var library = await LibraryView.GameOf(game);
        // The installed program's Steam id is looked up off the calling thread.
        if (library is { } found)
            installed = await Task.Run(() => InstalledGames.SteamAppIdOf(found.Item1));
        if (installed != 0)
            return installed;
        // The last try passes the title, the game and the plain forms of each. A result of 0 tells
        // Find the game isn't on Steam.
        return await Task.Run(() => InstalledGames.SteamAppIdByNames([title, game, Plain(title), Plain(game)]));
    }

    /// <summary>The art cropped into a slot of that size, fading in across its width from clear to solid and out below foot, dimmed by dim.</summary>
    public static WriteableBitmap? Faded(Bitmap art, int width, int height, double clear, double solid, double foot,
                                         double dim = 1, double focus = 0.5, double top = 0, double skip = 0, bool stretch = false, double zoom = 1)
    {
        // This is a smoothstep clamped to 0 through 1. For example, 0.25 gives 0.0625 × 2.5 =
        // 0.15625, and 0.5 gives 0.5.
        double Smooth(double id) => Math.Clamp(id, 0, 1) is <= 0 ? 0 : id is >= 1 ? 1 : id * id * (3 - 2 * id);
        try
        {
            var size = art.PixelSize;
            // Skip cuts up to 80 percent of the art's width off its left side before fitting.
            // Stretch ignores it.
            double skipped = stretch ? 0 : size.Width * Math.Clamp(skip, 0, 0.8);
            // The scale is the larger of the width and height ratios, so the art covers the slot,
            // and zoom can only enlarge it. A 1920 by 1080 picture in a 960 by 400 slot scales by
            // max(0.5, 0.37) = 0.5, drawing at 960 by 540.
            double scale = Math.Max((double)width / (size.Width - skipped), (double)height / size.Height) * Math.Max(1, zoom);
            double widthOn, heightOn;
            if (stretch)
                (widthOn, heightOn) = (width, height);
            else
                (widthOn, heightOn) = (size.Width * scale, size.Height * scale);
            var picture = new Image { Source = art, Width = widthOn, Height = heightOn, Stretch = Stretch.Fill };
            RenderOptions.SetBitmapInterpolationMode(picture, BitmapInterpolationMode.HighQuality);
            // The skipped part is pushed out to the left, and focus places the rest. With skip
            // 0.25 on that picture, 480 pixels are skipped, the scale becomes 960/1440, and the
            // left edge sits at -320.
            double left = stretch ? 0 : -skipped * scale - ((size.Width - skipped) * scale - width) * focus;
            // The top value picks the vertical crop. With 540 drawn into 400, 0 keeps the top and
            // 1 shifts the image up by 140 to show the bottom.
            double from = stretch ? 0 : -(heightOn - height) * top;
            var slot = new Canvas { Width = width, Height = height, ClipToBounds = true, Children = { picture } };
            Canvas.SetLeft(picture, left);
            Canvas.SetTop(picture, from);
            slot.Measure(new(width, height));
            slot.Arrange(new(0, 0, width, height));
            // The render target is disposed at the end, because its pixels are copied out into the
            // managed array first.
            using var target = new RenderTargetBitmap(new(width, height));
            target.Render(slot);
            int stride = width * 4;
            var pixels = new byte[stride * height];
            var pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                target.CopyPixels(new(0, 0, width, height), pin.AddrOfPinnedObject(), pixels.Length, stride);
            }
            finally
            {
                pin.Free();
            }
            if (target.Format == PixelFormat.Rgba8888)
                for (int index = 0; index < pixels.Length; index += 4)
                    (pixels[index], pixels[index + 2]) = (pixels[index + 2], pixels[index]); // RGBA into the BGRA the framebuffer is.
            var noise = new Random(width * 7919 + height); // Seeded by the size, so a slot of the same shape grains the same way.
            for (int y = 0; y < height; y++)
            {
                // Rows above foot stay at full strength, and rows below it fade smoothly to none
                // at the bottom. A foot of 1 or more turns this fade off.
                double lowered = foot >= 1 ? 1.0 : 1 - Smooth(((double)y / height - foot) / (1 - foot));
                for (int x = 0; x < width; x++)
                {
                    // Across the width, mix rises from 0 at clear to 1 at solid. With clear 0.1
                    // and solid 0.5, a column at 0.3 gets 0.5. The 0.001 floor keeps equal clear
                    // and solid from dividing by zero.
                    double mix = Smooth(((double)x / width - clear) / Math.Max(0.001, solid - clear)) * lowered;
                    // Grain of up to about one level either way is added before clamping.
                    mix = Math.Clamp(mix + (noise.NextDouble() - 0.5) / 255 * 2, 0, 1);
                    int at = y * stride + x * 4;
                    double sourceAlpha = pixels[at + 3] / 255.0;
                    // Colors are scaled by mix together with alpha, and dim darkens the colors
                    // alone. Fully clear pixels go to zero.
                    double scaled = sourceAlpha > 0 ? mix * dim : 0;
                    pixels[at] = (byte)Math.Clamp(pixels[at] * scaled, 0, 255);
                    pixels[at + 1] = (byte)Math.Clamp(pixels[at + 1] * scaled, 0, 255);
                    pixels[at + 2] = (byte)Math.Clamp(pixels[at + 2] * scaled, 0, 255);
                    pixels[at + 3] = (byte)Math.Clamp(sourceAlpha * mix * 255, 0, 255);
                }
            }
            // The faded pixels are written into a new 96 DPI BGRA bitmap, row by row, since
            // RowBytes may exceed the packed stride.
            var faded = new WriteableBitmap(new(width, height), new(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
            using var locked = faded.Lock();
            for (int y = 0; y < height; y++)
                Marshal.Copy(pixels, y * stride, locked.Address + y * locked.RowBytes, stride);
            return faded;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
