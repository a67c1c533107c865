using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Garmeza.Gui.Views;

public static partial class GameArt
{
    /// <summary>
    /// EA Desktop's own splash art for a game it installed: the folder SplashArtwork keeps under the
    /// SHA-256 of the game's slug, beside that slug's <c>.alias</c> file. The backdrop is its
    /// background picture, the logo its logo; null when the program is no EA install or nothing is
    /// cached.
    /// </summary>
    static string? EaArt(string program, Kind kind)
    {
        // The install root is the folder EA marked with __Installer, the program's or one above it.
        string? root = Path.GetDirectoryName(program);
        for (int up = 0; root is not null && up < 5 && !File.Exists(Path.Combine(root, "__Installer", "installerdata.xml")); up++)
            root = Path.GetDirectoryName(root);
        if (root is null || !File.Exists(Path.Combine(root, "__Installer", "installerdata.xml")))
            return null;
        if (EaStoreArt.SlugOf(Plain(Path.GetFileName(root))) is not { } slug)
            return null;
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(slug))).ToLowerInvariant();
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Electronic Arts", "EA Desktop", "SplashArtwork", hash);
        return Picture(folder, kind == Kind.Logo ? ["logo"] : ["background", "splash"]);
    }

    /// <summary>The newest picture in a launcher's folder whose name holds one of the words.</summary>
    internal static string? Picture(string folder, string[] words)
    {
        if (!Directory.Exists(folder))
            return null;
        return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Where(file => Path.GetExtension(file).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".webp")
            .Where(file => words.Any(word => Path.GetFileName(file).Contains(word, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
    }
}

/// <summary>
/// HoYoPlay, HoYoverse's launcher: the backgrounds and logos it keeps for the games it installs,
/// in its data folder under each game's id. Local files only.
/// </summary>
static class HoYoPlayArt
{
    /// <summary>The launcher's game ids by the game's program.</summary>
    static readonly (string Program, string[] Ids)[] Games =
    [
        ("GenshinImpact.exe", ["hk4e_global", "hk4e_cn"]),
        ("YuanShen.exe", ["hk4e_cn"]),
        ("StarRail.exe", ["hkrpg_global", "hkrpg_cn"]),
        ("ZenlessZoneZero.exe", ["nap_global", "nap_cn"]),
        ("BH3.exe", ["bh3_global", "bh3_cn"]),
    ];

    public static Task<string?> FileAsync(string program, GameArt.Kind kind)
    {
        string name = Path.GetFileName(program);
        var game = Games.FirstOrDefault(one => one.Program.Equals(name, StringComparison.OrdinalIgnoreCase));
        // Covers are not something the launcher keeps, and other programs are not its games.
        if (game.Ids is null || kind == GameArt.Kind.Cover)
            return Task.FromResult<string?>(null);
        return Task.Run(() =>
        {
            try
            {
                string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string[] words = kind == GameArt.Kind.Logo ? ["logo", "icon"] : ["background", "bg"];
                foreach (string data in new[] { Path.Combine(roaming, "Cognosphere", "HYP"), Path.Combine(roaming, "miHoYo", "HYP") })
                {
                    if (!Directory.Exists(data))
                        continue;
                    foreach (string folder in Directory.EnumerateDirectories(data, "*", SearchOption.AllDirectories))
                        if (game.Ids.Contains(Path.GetFileName(folder), StringComparer.OrdinalIgnoreCase)
                            && GameArt.Picture(folder, words) is { } found)
                            return found;
                }
            }
            catch (Exception)
            {
            }
            return (string?)null;
        });
    }
}
