using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace Garmeza.Gui.Views;

/// <summary>
/// EA: tall poster art for a title installed by EA's own store, which stamps its install folders
/// with <c>__Installer</c>. The game name becomes the store's lowercase, hyphenated slug. The slug
/// is used only when EA Desktop has a <c>.alias</c> file for it under
/// ProgramData\Electronic Arts\EA Desktop\SplashArtwork. That file is named by the SHA-256 of the
/// slug. The poster is then looked up through the GraphQL API the store itself uses, and only
/// https images on EA's image host are taken.
/// </summary>
internal static class EaStoreArt
{
    /// <summary>
    /// Returns a local poster path, or null when the title is not an EA install, has no slug with
    /// cached splash art, is not kept and downloads are off, or any step throws.
    /// </summary>
    public static async Task<string?> CoverAsync(string program, string title)
    {
        try
        {
            if (!InstalledByEa(program) || SlugOf(title) is not { } slug)
                return null;
            string name = $"{slug}-cover";
            // A poster kept from an earlier run is returned before the download setting is
            // checked, so cached art still shows when fetching is disallowed.
            if (FetchedArt.Kept("ea", name) is { } kept)
                return kept;
            if (!FetchedArt.Allowed)
                return null;
            // The persisted query hash names a query the server already knows, so only the
            // variables travel; the slug and locale are escaped as JSON inside the query string.
            string url = "https://service-aggregation-layer.juno.ea.com/graphql?operationName=GameImages" +
                         "&variables=" + Uri.EscapeDataString("{\"gameSlug\":\"" + slug + "\",\"locale\":\"en\"}") +
                         "&extensions=" + Uri.EscapeDataString(
                             "{\"persistedQuery\":{\"version\":1,\"sha256Hash\":\"" +
                             "e642b1024fc8034d6c3d626cd274942b2364bb4648a29a19f5008e860725ba09\"}}");
            using var response = await FetchedArt.Web.GetAsync(url);
            response.EnsureSuccessStatusCode();
            byte[] body = await response.Content.ReadAsByteArrayAsync();
            using var document = JsonDocument.Parse(body);
            // Each level is checked for kind because the service can answer with a null game or
            // missing pack art for an unknown slug.
            if (!document.RootElement.TryGetProperty("data", out var data)
                || !data.TryGetProperty("game", out var gameData) || gameData.ValueKind != JsonValueKind.Object
                || !gameData.TryGetProperty("packArt", out var art) || art.ValueKind != JsonValueKind.Object
                || !art.TryGetProperty("aspect9x16Image", out var image) || image.ValueKind != JsonValueKind.Object
                || !image.TryGetProperty("path", out var pathElement))
                return null;
            string? path = pathElement.GetString();
            // Only an absolute https address on the store's image host is fetched, whatever the
            // response names.
            if (path is null || !Uri.TryCreate(path, UriKind.Absolute, out var source)
                || source.Scheme != Uri.UriSchemeHttps
                || !source.Host.Equals("app-images.ea.com", StringComparison.OrdinalIgnoreCase))
                return null;
            return await FetchedArt.GetAsync("ea", name, source.AbsoluteUri);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// EA puts an <c>__Installer</c> folder under the titles it installs. It is looked for in the
    /// program's folder and its four nearest parents, because a game may live in a subfolder
    /// (<c>Data</c>, <c>game</c>) of its install root.
    /// </summary>
    static bool InstalledByEa(string program)
    {
        string? directory = Path.GetDirectoryName(program);
        // Checks at most five folders: the program's own and four parents; stops early at a drive
        // root, where the parent is null.
        for (int up = 0; directory is not null && up < 5; up++, directory = Path.GetDirectoryName(directory))
            if (File.Exists(Path.Combine(directory, "__Installer", "installerdata.xml")))
                return true;
        return false;
    }

    /// <summary>
    /// Lowercase, hyphenated — the store’s own SEO name (“Tom Clancy’s Rainbow Six® Siege” →
    /// <c>tom-clancys-rainbow-six-siege</c>, trademark marks and runs of punctuation dropped) —
    /// returned only when EA Desktop has cached art under that name (the hashed alias file next
    /// to it).
    /// </summary>
    internal static string? SlugOf(string title)
    {
        var slug = new StringBuilder();
        foreach (char character in title.ToLowerInvariant())
        {
            // Only ASCII letters and digits survive, so accented letters and marks like ® become
            // separators rather than characters.
            if (char.IsAsciiLetterOrDigit(character)) slug.Append(character);
            else if (slug.Length > 0 && slug[^1] != '-'
                     && character is not '\'' and not '\u2019') slug.Append('-');
        }
        // A trailing separator from closing punctuation is trimmed; a title with no ASCII letters
        // or digits yields no slug.
        string name = slug.ToString().Trim('-');
        if (name.Length == 0) return null;
        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Electronic Arts", "EA Desktop", "SplashArtwork");
        // Lowercase hex of the UTF-8 slug's SHA-256 matches the alias file name; uppercase would
        // miss it on case-sensitive comparisons.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name))).ToLowerInvariant();
        return File.Exists(Path.Combine(folder, hash + ".alias")) ? name : null;
    }
}
