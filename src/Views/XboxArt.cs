using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;

namespace Garmeza.Gui.Views
{
    /// <summary>
    /// Xbox's own box art for an app, or null when there isn't one.
    ///
    /// Most things are simply not someone's Xbox game - a minigame, a Steam game, Notepad - and
    /// for those the question is answered by not asking: they take Steam's art instead. No
    /// lookup is made without an identity, which everything that is a game does have.
    ///
    /// Microsoft's end of GameArt: identity to a Store page, page to artwork, artwork to disk,
    /// which is the same part FetchedArt has. No API key, and what comes back is what Xbox and
    /// Game Pass show.
    /// </summary>
    internal static partial class XboxArt
    {
        /// <summary>
        /// What Microsoft's catalogue holds for an id: image purpose to Address-checked URL.
        /// Cached, and a failure is cached as nothing: a product the catalogue doesn't hold now
        /// will not hold it next minute.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Task<Dictionary<string, string>?>> Products =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The picture for a program when that program is an Xbox game, or null.
        /// Everything this throws is the answer that there isn't one.
        /// </summary>
        public static async Task<string?> FileAsync(string program, GameArt.Kind kind)
        {
            // Everything below, including a failed lookup or download, comes back as null, so a
            // caller never sees an exception from here.
            try
            {
                // The logo is never looked up here.
                if (kind == GameArt.Kind.Logo)
                {
                    return null;
                }

                // A Store id is tried before a package family name; only when neither gives one is
                // the program taken as not an Xbox game.
                var id = StoreIdOf(program) ?? PackageOf(program);
                if (id is null)
                {
                    return null;
                }

                return await OfProductAsync(id, kind);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The picture for one product in one kind, or null.
        /// An id holding an underscore is a package family name and is looked up as one; any
        /// other is a Store product id.
        /// </summary>
        public static async Task<string?> OfProductAsync(string id, GameArt.Kind kind)
        {
            try
            {
                // Kinds other than these three have no catalogue purpose; the throw is caught
                // below and becomes null.
                var wanted = kind switch
                {
                    GameArt.Kind.Cover => "Poster",
                    GameArt.Kind.Backdrop => "Screenshot",
                    _ => throw new InvalidOperationException(),
                };

                // The cached value is the task rather than its result, so callers asking for one
                // id at once share a single request. A null or empty result stays cached for the
                // life of the process, and only a differently spelled id, since case is ignored,
                // would ask again.
                var images = await Products.GetOrAdd(id, static key => ProductAsync(string.Format(
                    key.Contains('_')
                        ? "https://displaycatalog.mp.microsoft.com/v7.0/products/lookup?alternateId=PackageFamilyName&value={0}&market=US&languages=en-us&fieldsTemplate=details"
                        : "https://displaycatalog.mp.microsoft.com/v7.0/products?bigIds={0}&market=US&languages=en-us",
                    key)));
                // An id the catalogue answered with nothing has an empty map here, and one whose
                // request failed has null; both end the same way.
                if (images is null || !images.TryGetValue(wanted, out var address))
                {
                    return null;
                }

                // Only an address that passed Address is ever handed on to be downloaded.
                return await FetchedArt.FileAsync(address);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Asks the catalogue one query and gathers every image it lists, by purpose. The first
        /// image found for a purpose is kept. Null when the request fails.
        /// </summary>
        private static async Task<Dictionary<string, string>?> ProductAsync(string query)
        {
            try
            {
                using var response = await FetchedArt.Web.GetAsync(query);
                // A non-success status throws into the catch, so a failed request caches as null
                // rather than as an empty map.
                response.EnsureSuccessStatusCode();
                using var json = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync());

                var images = new Dictionary<string, string>(StringComparer.Ordinal);
                if (!json.RootElement.TryGetProperty("Products", out var products) || products.ValueKind != JsonValueKind.Array)
                {
                    // A body without a Products array is still an answer, just one with no images,
                    // and caches as empty.
                    return images;
                }

                foreach (var product in products.EnumerateArray())
                {
                    if (!product.TryGetProperty("LocalizedProperties", out var properties) || properties.ValueKind != JsonValueKind.Array)
                    {
                        continue;
                    }

                    foreach (var published in properties.EnumerateArray())
                    {
                        if (!published.TryGetProperty("Images", out var listed) || listed.ValueKind != JsonValueKind.Array)
                        {
                            continue;
                        }

                        foreach (var image in listed.EnumerateArray())
                        {
                            var purpose = Text(image, "ImagePurpose");
                            // What the first thing along wrote under each purpose wins.
                            if (purpose is not [] && !images.ContainsKey(purpose)
                                && Address(Text(image, "Uri")) is { } found)
                            {
                                images[purpose] = found;
                            }
                        }
                    }
                }

                return images;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// What the catalogue calls this address: its own host, https, with nothing on it but its
        /// own name for the picture. A protocol-relative address is taken as https.
        /// </summary>
        private static string? Address(string written)
        {
            var scheme = written.StartsWith("//", StringComparison.Ordinal) ? "https:" + written : written;
            // Anything not https, not on the catalogue's image host, or carrying any query string
            // is dropped, so nothing but the host's own path is ever fetched.
            if (!Uri.TryCreate(scheme, UriKind.Absolute, out var uri)
                || uri.Scheme != Uri.UriSchemeHttps
                || !uri.Host.Equals("store-images.s-microsoft.com", StringComparison.OrdinalIgnoreCase)
                || uri.Query.Length != 0)
            {
                return null;
            }

            return uri.AbsoluteUri;
        }

        /// <summary>
        /// Deletes other versions of one kind of picture for one entry: every file in
        /// <c>kept</c>'s folder that starts with the prefix, except <c>kept</c> itself and
        /// downloads still in progress.
        /// </summary>
        private static void Forget(string prefix, string? kept)
        {
            if (kept is null || Path.GetDirectoryName(kept) is not { } folder)
            {
                return;
            }

            try
            {
                // Files ending in .part are downloads still being written and are left alone; the
                // kept file is compared without regard to case.
                foreach (var version in Directory.EnumerateFiles(folder, prefix + "*")
                    .Where(file => !file.Equals(kept, StringComparison.OrdinalIgnoreCase) && !file.EndsWith(".part", StringComparison.OrdinalIgnoreCase)))
                {
                    File.Delete(version);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The Store id an Xbox PC game declares in the <c>MicrosoftGame.Config</c> beside it or in a
        /// folder above it, or null.
        /// </summary>
        private static string? StoreIdOf(string program)
        {
            for (var folder = Path.GetDirectoryName(program); folder is { Length: > 0 }; folder = Path.GetDirectoryName(folder))
            {
                var config = Path.Combine(folder, "MicrosoftGame.Config");
                if (!File.Exists(config))
                {
                    continue;
                }

                var found = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(config), @"<StoreId>\s*([0-9A-Za-z]{12})\s*</StoreId>");
                return found.Success ? found.Groups[1].Value : null;
            }

            return null;
        }

        /// <summary>
        /// The package family name of a program that runs out of a Store package folder
        /// (<c>WindowsApps\Name_Version_Arch_Resource_Publisher</c>): its name and publisher id joined.
        /// </summary>
        private static string? PackageOf(string program)
        {
            for (var folder = Path.GetDirectoryName(program); folder is { Length: > 0 }; folder = Path.GetDirectoryName(folder))
            {
                if (!string.Equals(Path.GetFileName(Path.GetDirectoryName(folder)), "WindowsApps", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var parts = Path.GetFileName(folder).Split('_');
                return parts.Length >= 5 && parts[0].Length > 0 && parts[^1].Length > 0 ? parts[0] + "_" + parts[^1] : null;
            }

            return null;
        }

        private static string Text(JsonElement element, string name)
        {
            // Anything but a string property, including a missing one or a JSON null, reads as
            // empty, which callers treat as absent.
            return element.ValueKind == JsonValueKind.Object
                && element.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? ""
                : "";
        }
    }
}
