using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Garmeza.Gui.Settings;

/// <summary>
/// What is learned about programs and kept from one run to the next: names and paths filed under
/// keys, whole lists of installed programs, and the places program icons are drawn to.
/// </summary>
/// <remarks>
/// Names and lists live in one small file, <c>programs.json</c> under <see cref="KnownFolders.Local"/>,
/// written again whenever something new is kept. The icons are PNG files beside it.
/// </remarks>
public static class ProgramCache
{
    private static readonly object Gate = new();
    private static Dictionary<string, string>? _names;
    private static Dictionary<string, IReadOnlyList<InstalledGame>>? _lists;

    /// <summary>Where the names and lists are kept.</summary>
    public static string Place { get; set; } = Path.Combine(KnownFolders.Local, "programs.json");

    /// <summary>Where program icons are drawn to.</summary>
    public static string Icons => Path.Combine(Path.GetDirectoryName(Place)!, "icons");

    /// <summary>The key a program's file is filed under: its file name, lower-cased, so every copy
    /// of the same file name shares one.</summary>
    public static string FileKey(string path) => "file:" + Path.GetFileName(path).ToLowerInvariant();

    /// <summary>What is kept under the key, or null when nothing is.</summary>
    public static string? Name(string key)
    {
        lock (Gate)
        {
            Read();
            return _names!.GetValueOrDefault(key);
        }
    }

    /// <summary>Keeps a value under the key; the file is written only when it changes.</summary>
    public static void Remember(string key, string value)
    {
        lock (Gate)
        {
            Read();
            if (_names!.TryGetValue(key, out var was) && was == value) return;
            _names[key] = value;
            Write();
        }
    }

    /// <summary>The list last kept under the name, or null when none was.</summary>
    public static IReadOnlyList<InstalledGame>? List(string name)
    {
        lock (Gate)
        {
            Read();
            return _lists!.GetValueOrDefault(name);
        }
    }

    /// <summary>Keeps a list under the name, in place of the one before.</summary>
    public static void Keep(string name, IReadOnlyList<InstalledGame> list)
    {
        lock (Gate)
        {
            Read();
            if (_lists!.TryGetValue(name, out var was) && Same(was, list)) return;
            _lists[name] = list.ToList();
            Write();
        }
    }

    /// <summary>Whether two lists hold the same programs in the same order; a missing list is never
    /// the same as another.</summary>
    public static bool Same(IReadOnlyList<InstalledGame>? a, IReadOnlyList<InstalledGame>? b) =>
        a != null && b != null && a.SequenceEqual(b);

    /// <summary>Where the icon of the program at <paramref name="path"/> is drawn at the size, or null
    /// when the program is not on disk. The program's write time is part of the name, so an updated
    /// program is drawn again.</summary>
    public static string? IconPath(string path, int size)
    {
        try
        {
            var file = new FileInfo(path);
            if (!file.Exists) return null;
            return Path.Combine(Icons, $"{Hash(file.FullName + "|" + file.LastWriteTimeUtc.Ticks)}-{size}.png");
        }
        catch (Exception)
        {
            // A path that cannot be a file's has no icon on disk.
            return null;
        }
    }

    /// <summary>Where the icon kept for a game is, at the size.</summary>
    public static string KeptIconPath(string game, int size) =>
        Path.Combine(Icons, "kept", $"{Hash(game.ToLowerInvariant())}-{size}.png");

    private static string Hash(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)), 0, 12).ToLowerInvariant();

    private static void Read()
    {
        if (_names != null) return;
        _names = new Dictionary<string, string>(StringComparer.Ordinal);
        _lists = new Dictionary<string, IReadOnlyList<InstalledGame>>(StringComparer.Ordinal);
        try
        {
            if (!File.Exists(Place)) return;
            if (JsonNode.Parse(File.ReadAllText(Place)) is not JsonObject root) return;
            if (root["names"] is JsonObject names)
                foreach (var (key, value) in names)
                    if (value?.GetValueKind() == System.Text.Json.JsonValueKind.String)
                        _names[key] = value.GetValue<string>();
            if (root["lists"] is JsonObject lists)
                foreach (var (key, value) in lists)
                    if (value is JsonArray list)
                        _lists[key] = list.OfType<JsonObject>().Select(one => new InstalledGame(
                            Text(one, "name"), Text(one, "path"), Text(one, "store"), Text(one, "id"))).ToList();
        }
        catch (Exception)
        {
            // A damaged file is only a cache: what it held is learned again.
        }
    }

    private static string Text(JsonObject one, string name) =>
        one[name] is JsonValue value && value.TryGetValue(out string? text) ? text : "";

    private static void Write()
    {
        var names = new JsonObject();
        foreach (var (key, value) in _names!) names[key] = value;
        var lists = new JsonObject();
        foreach (var (key, list) in _lists!)
            lists[key] = new JsonArray(list.Select(one => (JsonNode)new JsonObject
            {
                ["name"] = one.Name, ["path"] = one.Path, ["store"] = one.Store, ["id"] = one.Id,
            }).ToArray());
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Place)!);
            var partial = $"{Place}.{Environment.CurrentManagedThreadId}.part";
            File.WriteAllText(partial, new JsonObject { ["names"] = names, ["lists"] = lists }.ToJsonString());
            File.Move(partial, Place, overwrite: true);
        }
        catch (Exception)
        {
            // A drive that cannot be written: what is learned serves this run only.
        }
    }
}
