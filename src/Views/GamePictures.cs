using System.Collections.Concurrent;
using System.Runtime.Versioning;
using Avalonia.Media.Imaging;
using Microsoft.Win32;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>The pictures of a game: its store art, its icon and a champion's cover.</summary>
public static class GamePictures
{
    /// <summary>
    /// Holds the icon task per game, so the Galaxy lookup runs once for each game even when it
    /// finds nothing.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<Bitmap?>> Icons = new(StringComparer.Ordinal);

    /// <summary>Which picture of a game is asked for.</summary>
    public enum Kind { Cover, Hero, Logo, Icon }

    /// <summary>A game's art of the given kind; the icon is looked up in GOG Galaxy once per game, the rest is
    ///  loaded as game art.</summary>
    public static Task<Bitmap?> StoreAsync(string game, Kind kind) => game is not { Length: > 0 } or "Monitor"
        ? Task.FromResult<Bitmap?>(null)
        : kind == Kind.Icon ? Icons.GetOrAdd(game, GogIcon)
        : GameArt.LoadAsync(game, kind switch
        {
            Kind.Cover => GameArt.Kind.Cover,
            Kind.Hero => GameArt.Kind.Backdrop,
            _ => GameArt.Kind.Logo,
        });

    public static async Task<Bitmap?> ChampionCoverAsync(GameShelf shelf)
        => shelf.Champion is { } champion
            ? await LeaguePictures.LoadAsync(LeaguePictures.Art.Loading, champion)
            : null;

    /// <summary>A game's icon: the program's own, else GOG's, else Steam's; nothing when none is found or a
    ///  lookup fails.</summary>
    public static async Task<Bitmap?> IconAsync(string game)
    {
        if (game.Length == 0 || game == "Monitor") return null;
        try
        {
            // Each source is tried only when the one before gave nothing, so Steam is reached only
            // without a program or GOG icon.
            return await LibraryView.GameIcon(game)
                ?? await StoreAsync(game, Kind.Icon) ?? await SteamIcon(game);
        }
        catch (Exception)
        {
            // Any failure in a lookup ends in no icon instead of trying the next source.
            return null;
        }
    }

    /// <summary>A game's Steam art, found by its title.</summary>
    private static Task<Bitmap?> SteamIcon(string game)
    {
        var title = PlayRows.GameTitle(game);
        // The registry and file reads for Steam run off the calling thread.
        return Task.Run<Bitmap?>(() => SteamIconOf(title));
    }

    private static Bitmap? SteamIconOf(string title)
    {
        try
        {
            var appId = InstalledGames.SteamAppIdByNames(title, GameArt.Plain(title));
            return appId is > 0 && InstalledGames.SteamArt(appId) is { } art ? new Bitmap(art) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>A GOG game's square icon from the Galaxy web cache; nothing when the game or the file is not
    ///  found.</summary>
    private static async Task<Bitmap?> GogIcon(string game)
    {
        try
        {
            var title = GameArt.Plain(PlayRows.GameTitle(game));
            var named = await LibraryView.GameOf(game);
            var program = named?.Item1;
            return await Task.Run<Bitmap?>(() =>
            {
                // Both the id and the cached file must be found; the registry and disk work runs
                // on a worker thread.
                if (!OperatingSystem.IsWindows() || GogId(title, program) is not { } id || GogFile(id, "_glx_square_icon_v2.webp") is not { } art) return null;
                return new Bitmap(art);
            });
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The product id GOG registered a game under: a game that depends on no other, whose folder
    ///  holds the program or whose name matches the title.</summary>
    [SupportedOSPlatform("windows")]
    private static string? GogId(string title, string? program)
    {
        // Both registry views are read, the 32-bit one first, and the first match in either wins.
        foreach (var root in new[] { @"SOFTWARE\WOW6432Node\GOG.com\Games", @"SOFTWARE\GOG.com\Games" })
        {
            using var games = Registry.LocalMachine.OpenSubKey(root);
            if (games is null) continue;
            foreach (var id in games.GetSubKeyNames())
            {
                using var owners = games.OpenSubKey(id);
                // Entries that depend on another product are skipped so an add-on's id is never
                // taken for the game.
                if (owners is null || owners.GetValue("dependsOn") is string { Length: > 0 }) continue;
                var folder = (owners.GetValue("path") as string ?? "").TrimEnd('\\');
                var named = owners.GetValue("gameName") as string ?? "";
                // The folder must be followed by a separator, so a folder of "Game" does not claim
                // a program under "Game2"; failing that, the plain name is matched ignoring case.
                if ((program is not null && folder.Length > 0 && program.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase))
                    || (named.Length > 0 && GameArt.Plain(named).Equals(title, StringComparison.OrdinalIgnoreCase))) return id;
            }
        }
        return null;
    }

    /// <summary>The newest file with the given ending that the Galaxy web cache keeps for a product, across
    ///  all its user folders.</summary>
    private static string? GogFile(string id, string ending)
    {
        var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "GOG.com", "Galaxy", "webcache");
        // Without the Galaxy web cache there is nothing to search.
        if (!Directory.Exists(cache)) return null;
        try
        {
            // Each user folder may keep its own copy; the most recently written file wins.
            return Directory.EnumerateDirectories(cache)
                .Select(user => Path.Combine(user, "gog", id))
                .Where(Directory.Exists)
                .SelectMany(product => Directory.EnumerateFiles(product, "*" + ending))
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
        }
        catch (Exception)
        {
            return null;
        }
    }
}
