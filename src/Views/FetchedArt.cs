using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Garmeza.Gui.Views;

/// Pictures that don't ship with the program. Each one is fetched the first
/// time it is asked for and then kept on disk, under `Root`, by store and
/// name. A picture that can't be had right now gives null, so the caller
/// falls back to its own. A failure is remembered for a few minutes, so a
/// page full of misses doesn't ask again each time it is drawn.
public static class FetchedArt
{
    /// The folder the pictures are kept in, one subfolder per store.
    public static string Root { get; } = KnownFolders.Local;

    /// Shared by every fetch, rather than one client per download.
    public static readonly HttpClient Web = new()
    {
        Timeout = TimeSpan.FromSeconds(30),

        // No picture is expected to come near this.
        MaxResponseContentBufferSize = 32 * 1024 * 1024,
    };

    /// One download per picture, and everyone who wants it waits on that one.
    static readonly ConcurrentDictionary<string, System.Lazy<Task>> Fetching = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Each failed key maps to the time before which it is not fetched again.
    /// </summary>
    static readonly ConcurrentDictionary<string, DateTime> Failed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A failure at 12:00 holds that picture back until 12:05.
    /// </summary>
    static readonly TimeSpan Patience = TimeSpan.FromMinutes(5);

    /// The kinds of file a kept picture may be, in the order they are looked for.
    static readonly string[] Endings = [".png", ".jpg", ".webp", ".ico"];

    /// Whether pictures may be fetched at all.
    public static bool Allowed => LeaguePictures.Allowed;

    /// <summary>
    /// The first existing file in the order of `Endings` wins, so a kept .png shadows a .jpg of the
    /// same name.
    /// </summary>
    public static string? Kept(string store, string name) =>
        Endings.Select(ending => Path.Combine(Root, store, name + ending)).FirstOrDefault(File.Exists);

    /// The most recently written picture in the store whose name begins with `prefix`.
    public static string? Newest(string store, string prefix)
    {
        var folder = Path.Combine(Root, store);

        // The prefix goes into a search pattern, so wildcard characters in it widen the match.
        return !Directory.Exists(folder) ? null
            : Directory.EnumerateFiles(folder, prefix + "*").Where(file => Endings.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
                       .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
    }

    /// The picture's path, either one already kept or one just fetched, or
    /// null when neither is there. This is safe to ask many times over and
    /// all at once. Nothing is fetched when fetching isn't allowed or when
    /// the last try failed within `Patience`.
    public static async Task<string?> GetAsync(string store, string name, string address)
    {
        var done = Kept(store, name);

        if (done is not null)
        {
            return done;
        }

        if (!Allowed)
        {
            return null;
        }

        // The same name in two stores makes two keys; case is ignored, as in the dictionaries.
        var key = store + "/" + name;

        // An entry whose time has passed stays in the map, and the next failure overwrites it.
        if (Failed.TryGetValue(key, out var until) && DateTime.UtcNow < until)
        {
            return null;
        }

        try
        {
            // Lazy makes sure that when two callers race in GetOrAdd, only one factory's download
            // actually starts.
            await Fetching.GetOrAdd(key, _ => new(() => Task.Run(() => Download(address, store, name)))).Value;
        }
        catch (Exception) { Failed[key] = DateTime.UtcNow + Patience; }
        finally { Fetching.TryRemove(key, out _); }

        // Checked again on disk rather than trusted from the task, so a failed or refused download
        // gives null here.
        return Kept(store, name);
    }

    /// The picture at a catalogue address, kept in the "xbox" store under the
    /// address's own last name; null when it can't be had.
    public static Task<string?> FileAsync(string address)
    {
        var name = Path.GetFileName(new Uri(address).AbsolutePath);
        return name.Length == 0 || name.Any(Garmeza.Gui.Settings.FileKinds.Refused) ? Task.FromResult<string?>(null) : GetAsync("xbox", name, address);
    }

    // The kind is taken from what the bytes say they are, not from the
    // address or from what the server claims.
    internal static string? EndingOf(byte[] bytes) => bytes switch
    {
        { Length: < 12 } => null,

        [0x89, 0x50, 0x4E, 0x47, ..] => ".png",

        [0xFF, 0xD8, 0xFF, ..] => ".jpg",

        [0x52, 0x49, 0x46, 0x46, _, _, _, _, 0x57, 0x45, 0x42, 0x50, ..] => ".webp",

        // An icon's header, holding at least one image.
        [0, 0, 1, 0, var low, var high, ..] when low + high > 0 => ".ico",

        _ => null,
    };

    static async Task Download(string address, string store, string name)
    {
        using var response = await Web.GetAsync(address);
        // A non-success status throws and so counts as a failure for `Patience`.
        response.EnsureSuccessStatusCode();

        var bytes = await response.Content.ReadAsByteArrayAsync();
        // Bytes that match no known header are never written.
        var ending = EndingOf(bytes) ?? throw new InvalidDataException("not a picture");

        var folder = Path.Combine(Root, store);
        Directory.CreateDirectory(folder);

        var file = Path.Combine(folder, name + ending);

        // Written under another name first, so `Kept` never sees a half-written file.
        var partial = file + ".part";
        await File.WriteAllBytesAsync(partial, bytes);

        // The move replaces any earlier copy with the same ending in one step.
        File.Move(partial, file, overwrite: true);
    }
}
