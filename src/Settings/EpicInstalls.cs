using System.Text.Json;
using Microsoft.Win32;

namespace Garmeza.Gui.Settings;

/// <summary>One install as Epic's launcher records it: name, folder, launch program (full path or
/// empty), catalogue coordinates, whether it is a game, whether its files are all there, and the
/// main game's coordinates when it is an add-on.</summary>
public sealed record EpicInstall(string Name, string Folder, string Program, string Namespace, string ItemId, string AppName,
    bool IsGame, bool Complete, (string Namespace, string ItemId, string AppName)? Main);

/// <summary>Epic's own install records: what <c>EpicGamesLauncher.exe</c> keeps for every title in its library.</summary>
public static class EpicInstalls
{
    private static string? _newRoot;
    private static string? _oldRoot;

    /// <summary>A set folder for the current launcher's data, if any.</summary>
    public static string? NewRoot => _newRoot;
    /// <summary>A set folder for the earlier launcher's data, if any.</summary>
    public static string? OldRoot => _oldRoot;

    /// <summary>The current launcher's data folder: the set root, the one the registry names, or the default under local application data.</summary>
    public static string NewData
    {
        get
        {
            if (NewRoot is not null) return NewRoot;
            try
            {
                if (OperatingSystem.IsWindows() && Registry.GetValue(@"HKEY_CURRENT_USER\Software\Epic Games\EpicGamesLauncher", "AppDataPath", null) is string { Length: > 0 } set && Directory.Exists(set))
                    return set;
            }
            catch (Exception) { }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "com.epicgames.eglv2");
        }
    }
    public static string OldData => OldRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic", "EpicGamesLauncher", "Data");

    /// <summary>Both launchers' records, each install listed once.</summary>
    public static IEnumerable<EpicInstall> All()
    {
        // Folders are compared without a trailing slash and ignoring case, so the same install
        // seen by both launchers is listed once; the current launcher's record wins because it
        // comes first.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var install in New().Concat(Old()))
            if (seen.Add(install.Folder.TrimEnd('\\', '/')))
                yield return install;
    }

    /// <summary>The game whose folder <paramref name="program"/> runs out of, note the longest folder wins as some installs nest in others.</summary>
    public static EpicInstall? Holding(string program)
    {
        EpicInstall? best = null;
        foreach (var install in All())
        {
            var folder = install.Folder.TrimEnd('\\', '/');
            // Only a folder strictly longer than the best so far replaces it, so of two nested
            // installs the inner one holds the program; an empty folder would match every path and
            // is skipped.
            if (folder.Length > 0 && (best is null || folder.Length > best.Folder.TrimEnd('\\', '/').Length)
                && (program.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase) || program.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase)))
                best = install;
        }
        return best;
    }

    /// <summary>The catalogue record for the game, from either launcher's catalogue.</summary>
    public static JsonElement? Item(string id) => NewItem(id) ?? OldItem(id);

    // ── the new launcher's records ─────────────────────────────────────────

    /// <summary>The current app (com.epicgames.eglv2) keeps one JSON record per installation: its folder, catalogue coordinates, and whether the files are all there.</summary>
    private static IEnumerable<EpicInstall> New()
    {
        var root = NewData;
        if (root is null) return [];
        var ledger = Path.Combine(root, "installations.jsonl");
        if (!File.Exists(ledger)) return [];
        var rows = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        var complete = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var stream = new FileStream(ledger, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var read = new StreamReader(stream))
            for (string? line; (line = read.ReadLine()) is not null;)
                try
                {
                    using var json = JsonDocument.Parse(line);
                    var row = json.RootElement;
                    if (row.ValueKind != JsonValueKind.Object) continue;
                    var id = Text(row, "installationId");
                    if (id.Length == 0) continue;
                    // A later line for the same installation replaces the earlier one but keeps
                    // its first place in the order, so the ledger reads as its last state in
                    // first-seen order.
                    if (!rows.ContainsKey(id)) order.Add(id);
                    // The row is cloned because the document it came from is disposed at the end
                    // of this iteration.
                    rows[id] = row.Clone();
                    // Completeness is judged per line, and once any line marks an installation
                    // complete it stays in the set even if a later line does not.
                    if (row.TryGetProperty("complete", out var done) && done.ValueKind == JsonValueKind.True) complete.Add(id);
                }
                catch (Exception) { }
        var installs = new List<EpicInstall>();
        foreach (var id in order)
        {
            var row = rows[id];
            var folder = Text(row, "dir");
            var place = Text(row, "namespace");
            var item = Text(row, "itemId");
            var app = Text(row, "artifactId");
            // An installation with no folder or no catalogue item is dropped, as nothing could be
            // matched or launched from it.
            if (folder.Length == 0 || item.Length == 0) continue;
            var launch = Text(row, "launchExecutable");
            JsonElement? record = null;
            // A missing or unreadable catalogue only costs the title and category, not the
            // install.
            try { record = NewItem(item); } catch (Exception) { }
            (string Namespace, string Item, string App)? parent = record is { } held && held.TryGetProperty("mainGameItem", out var parentRecord) && parentRecord.ValueKind == JsonValueKind.Object
                && Text(parentRecord, "id") is { Length: > 0 } parentItem && !parentItem.Equals(item, StringComparison.OrdinalIgnoreCase)
                ? (Text(parentRecord, "namespace") is var ns && ns.Length > 0 ? ns : place, parentItem, "")
                : null;
            // The name falls back from catalogue title to uninstall entry to the bare artifact id,
            // so it is never null.
            installs.Add(new(Title(record) ?? UninstallName(app) ?? app, folder, launch.Length > 0 ? Whole(folder, launch) : "",
                place, item, app, !app.StartsWith("UE_", StringComparison.OrdinalIgnoreCase) && parent is null && NewIsGame(record), complete.Contains(id), parent));
        }
        // An add-on's main game is launched by the app name of the main game's own install.
        return installs.Select(one => one.Main is { AppName.Length: 0 } main
            ? one with { Main = (main.Namespace, main.ItemId, installs.FirstOrDefault(other => other.ItemId.Equals(main.ItemId, StringComparison.OrdinalIgnoreCase))?.AppName ?? "") }
            : one).ToList();
    }

    private static bool NewIsGame(JsonElement? item)
    {
        if (item is { } held && held.TryGetProperty("categories", out var listed) && listed.ValueKind == JsonValueKind.Array && listed.GetArrayLength() > 0)
            return listed.EnumerateArray().Any(category => Text(category, "path").Equals("games", StringComparison.OrdinalIgnoreCase));
        // With no record or no categories the item is taken to be a game, so an unreadable
        // catalogue does not hide installs.
        return true;
    }

    private static string? Title(JsonElement? item) => item is { } held && Text(held, "title") is { Length: > 0 } title ? title : null;

    /// <summary>The display name in the Uninstall entry Epic's installer filed.</summary>
    private static string? UninstallName(string app)
    {
        // With a set root the data is not this machine's launcher, so its registry entries are not
        // consulted.
        if (NewRoot is not null || app.Length == 0 || !OperatingSystem.IsWindows()) return null;
        try { return Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Uninstall\EpicGames-" + app, "DisplayName", null) as string is { Length: > 0 } name ? name : null; }
        catch (Exception) { return null; }
    }

    private static JsonElement? NewItem(string id)
    {
        var root = NewData;
        if (root is null) return null;
        var cache = Path.Combine(root, "cache", "prod", "catalog-cache.json");
        if (!File.Exists(cache)) return null;
        // Shared read, write and delete let the launcher keep updating the cache while it is read
        // here.
        using var source = new FileStream(cache, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var json = JsonDocument.Parse(source);
        if (!json.RootElement.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Object) return null;
        foreach (var entry in items.EnumerateObject())
            if (entry.Value.ValueKind == JsonValueKind.Object && entry.Value.TryGetProperty("item", out var record) && record.ValueKind == JsonValueKind.Object
                && (entry.Name.Equals(id, StringComparison.OrdinalIgnoreCase) || Text(record, "id").Equals(id, StringComparison.OrdinalIgnoreCase)))
                return record.Clone();
        return null;
    }

    // ── the earlier launcher's records ─────────────────────────────────────

    /// <summary>The earlier launcher keeps one small JSON record per installed item: its folder, its catalogue coordinates, and its display name.</summary>
    private static IEnumerable<EpicInstall> Old() => Manifests(Path.Combine(OldData, "Manifests"));

    /// <summary>Reads every <c>.item</c> record in the <paramref name="manifests"/> folder.</summary>
    public static IEnumerable<EpicInstall> Manifests(string manifests)
    {
        if (!Directory.Exists(manifests)) yield break;
        foreach (var entry in Directory.EnumerateFiles(manifests, "*.item"))
        {
            EpicInstall? install = null;
            try
            {
                using var json = JsonDocument.Parse(File.ReadAllText(entry));
                var root = json.RootElement;
                var folder = Text(root, "InstallLocation");
                var program = Text(root, "LaunchExecutable");
                var id = Text(root, "AppName");
                var main = Text(root, "MainGameAppName");
                var parent = main is { Length: > 0 } && !main.Equals(id, StringComparison.OrdinalIgnoreCase)
                    ? (Text(root, "MainGameCatalogNamespace"), Text(root, "MainGameCatalogItemId"), main)
                    : default((string, string, string)?);
                // A record with no install folder yields nothing; any record that fails to read or
                // parse is skipped rather than ending the listing.
                if (folder.Length > 0)
                    install = new(Text(root, "DisplayName"), folder, program.Length > 0 ? Whole(folder, program) : "",
                            Text(root, "CatalogNamespace"), Text(root, "CatalogItemId"), id, OldIsGame(root), !root.TryGetProperty("bIsIncompleteInstall", out var lame) || lame.ValueKind != JsonValueKind.True, parent);
            }
            catch (Exception) { }
            if (install is not null) yield return install;
        }
    }

    /// <summary>Epic says which of its installs are games: the engines carry an "UE_4.27"-style id and the language packs sit under a game rather than standing alone.</summary>
    private static bool OldIsGame(JsonElement root)
    {
        var id = Text(root, "AppName");
        if (id.StartsWith("UE_", StringComparison.OrdinalIgnoreCase)) return false;
        var main = Text(root, "MainGameAppName");
        if (main is { Length: > 0 } && !main.Equals(id, StringComparison.OrdinalIgnoreCase)) return false;
        // A record with no category list counts as a game; with one, it must include "games".
        return !root.TryGetProperty("AppCategories", out var listed) || listed.ValueKind != JsonValueKind.Array
            || listed.EnumerateArray().Any(category => category.ValueKind == JsonValueKind.String && string.Equals(category.GetString(), "games", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The earlier launcher's cached catalogue record for <paramref name="id"/>.</summary>
    private static JsonElement? OldItem(string id)
    {
        var cached = Path.Combine(OldData, "Catalog", "catcache.bin");
        if (!File.Exists(cached)) return null;
        // The cache is the catalogue's JSON, base64-encoded.
        using var json = JsonDocument.Parse(Convert.FromBase64String(File.ReadAllText(cached).Trim()));
        // A cache that is not a JSON array yields no record; a file that is not valid base64 or
        // JSON throws to the caller.
        if (json.RootElement.ValueKind != JsonValueKind.Array) return null;
        foreach (var item in json.RootElement.EnumerateArray())
            if (Text(item, "id").Equals(id, StringComparison.OrdinalIgnoreCase)) return item.Clone();
        return null;
    }

    /// <summary>The launch program's full path, whichever slashes the record used.</summary>
    private static string Whole(string folder, string program) => Path.GetFullPath(Path.Combine(folder, program.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar)));

    /// <summary>The launcher's own copy of a catalogue image, kept under its <c>md5</c> in the
    /// current launcher's image cache; null when it has none or the file is not a JPEG.</summary>
    public static string? CachedImage(string? md5)
    {
        // Only a plain hex name is looked up, so the name cannot lead out of the cache folder.
        if (md5 is not { Length: > 0 } || !md5.All(char.IsAsciiHexDigit)) return null;
        var images = Path.Combine(NewData, "cache", "images");
        foreach (var file in new[] { Path.Combine(images, md5), Path.Combine(images, md5 + ".jpg") })
            if (File.Exists(file) && IsJpeg(file)) return file;
        return null;
    }

    /// <summary>Whether <paramref name="file"/> starts with a JPEG's signature.</summary>
    private static bool IsJpeg(string file)
    {
        try
        {
            using var read = File.OpenRead(file);
            Span<byte> start = stackalloc byte[3];
            // A file shorter than three bytes cannot carry the signature.
            if (read.Read(start) != 3) return false;
            return start[0] == 0xFF && start[1] == 0xD8 && start[2] == 0xFF;
        }
        catch (Exception) { return false; }
    }

    /// <summary>A title is a string; anything missing or written as a number reads as blank rather than as a crash.</summary>
    public static string Text(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var held) && held.ValueKind == JsonValueKind.String ? held.GetString() ?? "" : "";
}
