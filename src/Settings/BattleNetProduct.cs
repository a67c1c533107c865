using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Garmeza.Gui.Settings;

/// <summary>
/// What the launcher knows about a Battle.net product: the cover shown instead of the generic
/// controller icon in the Launch drop-down. The golden rule applies — these are the launcher's
/// own files, read and redistributed nowhere, so the app never bundles game artwork.
/// </summary>
/// <remarks>
/// Cover artwork: <c>ProductCatalog.db</c> maps artwork role to a cached image, and
/// <c>Cache.db</c> maps each role hash to the file Battle.net downloaded,
/// in <c>Cache/&lt;h[0:2]&gt;/&lt;h[2:4]&gt;/&lt;h&gt;</c>.
/// </remarks>
public static partial class BattleNet
{
    /// <summary>
    /// The client's own account for the running program, from its install:
    /// <c>.flavor.info</c> or <c>.product.db</c>, either next to it or a few folders up
    /// — commercial installs keep the executable in a subfolder. Null when nothing Battle.net
    /// shaped is there.
    /// </summary>
    public static string? UidOf(string program)
    {
        try
        {
            string? folder = Path.GetDirectoryName(program);
            // Four levels cover the executable's own folder and three above it; an empty directory
            // name at a drive root ends the walk early.
            for (int level = 0; level < 4 && !string.IsNullOrEmpty(folder);
                 level++, folder = Path.GetDirectoryName(folder))
            {
                string info = Path.Combine(folder, ".flavor.info");
                if (File.Exists(info))
                {
                    // The first line is skipped and the second line's first pipe-separated field
                    // is taken as the UID; a file with one line yields null and falls through to
                    // .product.db.
                    var fields = File.ReadLines(info).Skip(1).FirstOrDefault()?.Split('|');
                    string? uid = fields?[0].Trim();
                    if (!string.IsNullOrEmpty(uid)) return uid;
                }

                string database = Path.Combine(folder, ".product.db");
                if (File.Exists(database))
                {
                    // Hand-read protobuf: field 1 (tag 0x0A) is the UID, and the UIDs are plain
                    // ASCII. A length that does not fit is a file this parser does not know.
                    byte[] bytes = File.ReadAllBytes(database);
                    // Only a one-byte length is accepted: a length byte of 0x80 or more would be a
                    // multi-byte varint, which this check rejects rather than misreading.
                    return bytes.Length > 2 && bytes[0] == 0x0A && bytes[1] is > 0 and < 0x80 &&
                        2 + bytes[1] <= bytes.Length
                        ? Encoding.UTF8.GetString(bytes, 2, bytes[1]) : null;
                }
            }
        }
        catch (Exception)
        {
            // Unreadable install: act like no Battle.net account here.
        }

        return null;
    }

    /// <summary>The catalog entry for a UID, or null when the launcher has none cached.</summary>
    public static Product? ProductOf(string uid) =>
        Catalog.Value.TryGetValue(uid, out Product? product) ? product : null;

    /// <summary>The installs the Battle.net agent records in its machine-wide database.</summary>
    public static IReadOnlyList<Install> Installs() =>
        Installs(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Battle.net", "Agent", "product.db"));

    /// <summary>The installs in an agent database file; none when it is missing or unreadable.</summary>
    public static IReadOnlyList<Install> Installs(string database)
    {
        try
        {
            // A missing file gives an empty list rather than an exception, so callers can always
            // enumerate the result.
            return File.Exists(database)
                ? Installs(File.ReadAllBytes(database))
                : Array.Empty<Install>();
        }
        catch (Exception)
        {
            return Array.Empty<Install>();
        }
    }

    /// <summary>
    /// The installs in an agent database's bytes: each top-level field 1 is one install, its
    /// field 1 the UID and its field 3 the settings, holding the folder (1) and flavor (13).
    /// The agent and the launcher itself are not games and are left out.
    /// </summary>
    public static IReadOnlyList<Install> Installs(byte[] database)
    {
        // Shared by every install below; each range comes from Strings, which has already checked
        // that it fits inside the array.
        string Text(int start, int length) => Encoding.UTF8.GetString(database, start, length);

        var installs = new List<Install>();
        // Each top-level field 1 is one install record; fields with other numbers are ignored.
        foreach ((int start, int length) in Fields(database, 0, database.Length, 1))
        {
            string? uid = null;
            string? folder = null;
            string? flavor = null;
            // If a record repeats field 1 or field 3, the last value read wins.
            foreach ((int field, int at, int size) in Strings(database, start, length))
            {
                if (field == 1)
                {
                    uid = Text(at, size);
                }
                else if (field == 3)
                {
                    // Field 3's bytes are parsed again as a nested message, bounded to that
                    // field's own range.
                    foreach ((int inner, int innerAt, int innerSize) in Strings(database, at, size))
                    {
                        if (inner == 1)
                        {
                            folder = Text(innerAt, innerSize);
                        }
                        else if (inner == 13)
                        {
                            flavor = Text(innerAt, innerSize);
                        }
                    }
                }
            }

            // Without a UID or a folder an install cannot be matched or shown, so it is dropped
            // rather than given a blank value.
            if (!string.IsNullOrEmpty(uid) && !string.IsNullOrEmpty(folder) &&
                !uid.Equals("agent", StringComparison.OrdinalIgnoreCase) &&
                !uid.Equals("battle.net", StringComparison.OrdinalIgnoreCase))
            {
                installs.Add(new Install(
                    uid,
                    folder.Replace('/', Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar),
                    flavor ?? ""));
            }
        }

        return installs;
    }

    /// <summary>The length-delimited fields numbered <paramref name="wanted"/> in a protobuf range.</summary>
    private static IEnumerable<(int Start, int Length)> Fields(byte[] bytes, int start, int length, int wanted) =>
        Strings(bytes, start, length)
            .Where(field => field.Field == wanted)
            .Select(field => (field.Start, field.Length));

    /// <summary>
    /// Every length-delimited field in a protobuf range, skipping the fixed-size and varint
    /// ones; stops at the first field it cannot read.
    /// </summary>
    private static List<(int Field, int Start, int Length)> Strings(byte[] bytes, int start, int length)
    {
        var strings = new List<(int Field, int Start, int Length)>();
        int at = start;
        int end = start + length;
        while (at < end)
        {
            // A truncated tag ends the scan, but the fields already collected are still returned.
            if (Varint(bytes, ref at, end) is not { } tag) break;
            // The field number is the tag's upper bits and the wire type its low three bits; for
            // example, tag 0x1A is field 3, wire type 2.
            int field = (int)(tag >> 3);
            switch (tag & 7)
            {
                case 0:
                    if (Varint(bytes, ref at, end) is null) return strings;
                    break;
                case 1:
                    // A fixed 64-bit value is skipped without a bounds check; the loop condition
                    // then ends the scan if this steps past the end.
                    at += 8;
                    break;
                case 5:
                    at += 4;
                    break;
                case 2:
                    // The size is compared as a ulong against the bytes left, so a huge varint
                    // cannot overflow the int cast below.
                    if (Varint(bytes, ref at, end) is not { } size || size > (ulong)(end - at))
                    {
                        return strings;
                    }

                    strings.Add((field, at, (int)size));
                    at += (int)size;
                    break;
                default:
                    // Wire types 3 and 4 (groups) and unknown types cannot be skipped safely, so
                    // parsing stops there.
                    return strings;
            }
        }

        return strings;
    }

    /// <summary>One protobuf varint, or null when it runs past the end or is too long.</summary>
    private static ulong? Varint(byte[] bytes, ref int at, int end)
    {
        ulong value = 0;
        // A 64-bit value needs at most ten 7-bit groups; longer input is rejected rather than
        // shifting bits away.
        for (int shift = 0; shift < 70 && at < end; shift += 7)
        {
            byte next = bytes[at++];
            value |= (ulong)(next & 0x7F) << shift;
            // A clear high bit marks the last byte, and at is left just past it.
            if ((next & 0x80) == 0) return value;
        }

        return null;
    }

    /// <summary>
    /// The launcher's executable, from the <c>battlenet:</c> protocol handler it registers;
    /// null when that is missing or does not name an existing .exe.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static string? Client()
    {
        try
        {
            using RegistryKey? key = Registry.ClassesRoot.OpenSubKey(@"battlenet\shell\open\command");
            // Only a quoted path is handled: the handler command is expected to start with the
            // executable in quotes, followed by its arguments.
            if (key?.GetValue(null) is string command && command.Length > 2 && command[0] == '"')
            {
                int close = command.IndexOf('"', 1);
                if (close > 1)
                {
                    string path = command.Substring(1, close - 1);
                    // A relative or non-.exe path is rejected even when the file exists, so only a
                    // rooted executable is ever returned.
                    return Path.IsPathRooted(path) && File.Exists(path) &&
                        Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase)
                        ? path : null;
                }
            }
        }
        catch (Exception)
        {
            // No readable handler: no client to offer.
        }

        return null;
    }

    /// <summary>The launcher's product catalog, read once per process.</summary>
    private static readonly Lazy<IReadOnlyDictionary<string, Product>> Catalog =
        new(() => Read(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Battle.net", "Cache")));

    /// <summary>The artwork roles, best first.</summary>
    private static readonly string[] PictureFields =
        ["key_art", "logo", "background", "install_background", "icon_medium"];

    /// <summary>Where the launcher caches the file with the given hash.</summary>
    private static string CachedFile(string hash, string cache) =>
        Path.Combine(cache, hash.Substring(0, 2), hash.Substring(2, 2), hash);

    /// <summary>
    /// How well a product's artwork serves a card: key art first, then whether any
    /// picture is on disk at all. Only the order matters, not the absolute numbers.
    /// </summary>
    internal static int Richness(Product product) =>
        (product.Pictures.ContainsKey("key_art") ? 2 : 0) +
        (product.Pictures.Count > 0 ? 1 : 0);

    /// <summary>
    /// Keeps, per UID, the product that would show the most art: a redundant row
    /// must never blank a product whose pictures are on disk.
    /// </summary>
    private static void Offer(string uid, Product product, ref Dictionary<string, Product> byUid)
    {
        // Ties keep the incumbent, so only strictly richer art replaces a row that was already
        // kept.
        if (!byUid.TryGetValue(uid, out Product? incumbent) ||
            Richness(incumbent) < Richness(product))
        {
            byUid[uid] = product;
        }
    }

    /// <summary>
    /// The pictures a line can show, as cached file paths by artwork role, on top of
    /// <paramref name="under"/> when given.
    /// </summary>
    private static Dictionary<string, string> Pictures(
        JsonElement line, IReadOnlyDictionary<string, string>? under, ref Dictionary<string, string> table)
    {
        // The pictures from under are copied, so adding this line's pictures never changes the
        // dictionary they came from.
        var pictures = under is null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : new Dictionary<string, string>(under, StringComparer.Ordinal);
        foreach (string field in PictureFields)
        {
            // A role counts only when its hash resolves in the table and the cached file is still
            // on disk; otherwise any inherited picture for that role stays.
            if (line.TryGetProperty(field, out JsonElement reference) &&
                reference.ValueKind == JsonValueKind.String &&
                reference.GetString() is { } hash && table.TryGetValue(hash, out string? cached) &&
                File.Exists(cached))
            {
                pictures[field] = cached;
            }
        }

        return pictures;
    }

    /// <summary>One string property of a line, when there is one to read.</summary>
    internal static string? Field(JsonElement line, string property) =>
        line.TryGetProperty(property, out JsonElement field) &&
            field.ValueKind == JsonValueKind.String && field.GetString() is { Length: > 0 } text
        ? text : null;

    /// <summary>When the file last changed, or the oldest possible time.</summary>
    internal static DateTime WrittenAt(string file)
    {
        try
        {
            return File.GetLastWriteTimeUtc(file);
        }
        catch (Exception)
        {
            // DateTime.MinValue sorts an unreadable file as the oldest.
            return DateTime.MinValue;
        }
    }

    /// <summary>A catalog product: its code and its cached pictures by artwork role.</summary>
    public sealed record Product(string Code, IReadOnlyDictionary<string, string> Pictures);

    /// <summary>An installed game as the agent records it.</summary>
    public sealed record Install(string Uid, string Folder, string Flavor);
}
