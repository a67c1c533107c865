using System.Text.Json;
using Garmeza.Gui.Settings;
namespace Garmeza.Gui.Views;

/// <summary>
/// Poster, hero and logo art for an Epic game, taken from the catalog item's <c>keyImages</c>:
/// <c>DieselGameBoxTall</c> is the portrait box, <c>DieselGameBox</c> the wide hero,
/// <c>DieselGameBoxLogo</c> the logo. Images come from the launcher's local cache when it holds
/// the cover, otherwise from Epic’s content host, downloaded once like all cached art.
/// </summary>
public static partial class EpicArt
{
    /// <summary>
    /// Returns a local path for the requested art kind, or null when the program has no catalog id,
    /// no matching image, or any step throws.
    /// </summary>
    public static async Task<string?> FileAsync(string program, GameArt.Kind kind)
    {
        try
        {
            if (CatalogIdOf(program) is not { } id)
                return null;
            // Every kind other than cover and backdrop is treated as the logo.
            string name = id + kind switch { GameArt.Kind.Cover => "-cover",
                GameArt.Kind.Backdrop => "-backdrop", _ => "-logo" };
            // Kept files are checked first so a previously downloaded image is reused without
            // rereading the catalog.
            if (FetchedArt.Kept("epic", name) is { } kept)
                return kept;
            if (ImageOf(id, kind) is not { } image)
                return null;
            var (source, cached) = image;
            // Only covers are taken from the launcher's own cache, matched by the image's md5;
            // heroes and logos always come from the kept file or a download.
            if (kind == GameArt.Kind.Cover && EpicInstalls.CachedImage(cached) is { } local)
                return local;
            return FetchedArt.Allowed && source is { } ? await FetchedArt.GetAsync("epic", name, source)
                : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>The remote source (an https URL on Epic's host, or <c>null</c>) and the image's
    /// <c>md5</c>, from the catalog item's <c>keyImages</c>.</summary>
    static (string? Remote, string? Cached)? ImageOf(string id, GameArt.Kind kind)
    {
        if (EpicInstalls.Item(id) is not { } catalog
            || !catalog.TryGetProperty("keyImages", out var images) || images.ValueKind != JsonValueKind.Array)
            return null;
        string type = kind switch { GameArt.Kind.Cover => "DieselGameBoxTall",
            GameArt.Kind.Backdrop => "DieselGameBox", _ => "DieselGameBoxLogo" };
        // The first image of the wanted type wins; later duplicates are ignored.
        foreach (var image in images.EnumerateArray())
            if (Text(image, "type").Equals(type, StringComparison.Ordinal))
            {
                string hash = Text(image, "md5");
                if (!Uri.TryCreate(Text(image, "url"), UriKind.Absolute, out var url)
                    || url.Scheme != Uri.UriSchemeHttps || !url.Host.EndsWith(".epicgames.com", StringComparison.OrdinalIgnoreCase))
                    return (null, hash);
                // Wider covers and heroes are asked for scaled down to this width, keeping their proportions.
                int limit = kind switch { GameArt.Kind.Cover => 600, GameArt.Kind.Backdrop => 1920, _ => 0 };
                int wide = Number(image, "width"), high = Number(image, "height");
                // A known height keeps proportions: a 1200×1600 cover at limit 600 asks for h=800.
                // Logos, small images, unknown heights and URLs that already carry a query are
                // used unchanged.
                return limit == 0 || wide <= limit || high <= 0 || url.Query.Length > 0
                    ? (url.AbsoluteUri, hash)
                    : ($"{url.AbsoluteUri}?resize=1&w={limit}&h={(int)Math.Round(limit * (double)high / wide)}", hash);
            }
        return null;
    }

    static string Text(JsonElement element, string name) => EpicInstalls.Text(element, name);

    /// <summary>The catalogue item of the Epic install whose folder holds the program.</summary>
    static string? CatalogIdOf(string program) => EpicInstalls.Holding(program)?.ItemId is { Length: > 0 } id ? id : null;

    /// <summary>
    /// Absent, non-numeric or out-of-range values read as 0, which skips resizing.
    /// </summary>
    static int Number(JsonElement element, string name) =>
        element.TryGetProperty(name, out var node) && node.ValueKind == JsonValueKind.Number
            && node.TryGetInt32(out int value) ? value : 0;

}
