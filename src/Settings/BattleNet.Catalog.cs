using System.Text.Json;

namespace Garmeza.Gui.Settings;

public static partial class BattleNet
{
    /// <summary>
    /// The launcher's product catalog in its cache folder, by UID. <c>Cache.db</c> lists each
    /// artwork hash with the file it was downloaded to (<c>hash</c>, <c>file</c>);
    /// <c>ProductCatalog.db</c> lists the product lines (<c>uid</c>, <c>code</c>, the artwork roles
    /// as hashes, and <c>base</c> naming the line whose pictures one inherits). Both are JSON: one
    /// array, or one object a line. Empty when either is missing or unreadable.
    /// </summary>
    public static IReadOnlyDictionary<string, Product> Read(string cache)
    {
        var byUid = new Dictionary<string, Product>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var table = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (JsonElement line in Lines(Path.Combine(cache, "Cache.db")))
            {
                // A file hash too short for the cache's two folder levels cannot be placed.
                if (Field(line, "hash") is { } hash && Field(line, "file") is { Length: >= 4 } file)
                {
                    table[hash] = CachedFile(file, cache);
                }
            }

            var lines = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            foreach (JsonElement line in Lines(Path.Combine(cache, "ProductCatalog.db")))
            {
                IReadOnlyDictionary<string, string>? under =
                    Field(line, "base") is { } parent && lines.TryGetValue(parent, out var inherited) ? inherited : null;
                var pictures = Pictures(line, under, ref table);
                if (Field(line, "id") is { } id)
                {
                    lines[id] = pictures;
                }

                if (Field(line, "uid") is { } uid && Field(line, "code") is { } code)
                {
                    Offer(uid, new Product(code, pictures), ref byUid);
                }
            }
        }
        catch (Exception)
        {
            // An unreadable catalog is no catalog.
        }

        return byUid;
    }

    /// <summary>The JSON objects in a file: the items of one array, or one object a line.</summary>
    private static List<JsonElement> Lines(string file)
    {
        var lines = new List<JsonElement>();
        if (!File.Exists(file))
        {
            return lines;
        }

        string text = File.ReadAllText(file).TrimStart();
        IEnumerable<string> parts = text.StartsWith('[') ? [text] : text.Split('\n');
        foreach (string part in parts.Where(part => part.Trim().Length > 0))
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(part);
                JsonElement root = document.RootElement;
                lines.AddRange(root.ValueKind == JsonValueKind.Array
                    ? root.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object).Select(item => item.Clone())
                    : root.ValueKind == JsonValueKind.Object ? [root.Clone()] : []);
            }
            catch (JsonException)
            {
                // A broken line is skipped; the rest still count.
            }
        }

        return lines;
    }
}
