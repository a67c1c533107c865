/*
 * Supplies game pictures by kind and name, looking first in memory, then in a folder on disk, then
 * downloading them when Allowed. LoadAsync and FileAsync each share one in-flight task per key, so
 * callers asking at once wait on one load. Get turns the file or the fresh bytes into a bitmap and
 * remembers it. Download looks up the newest version, builds the address, checks the image
 * signature and writes the file through a ".part" rename. Failures park the key in Failed for five
 * minutes, and a 404 parks it for good.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Garmeza.Gui.Views;

// League's own art, kept on this PC, downloaded once behind a switch that can be turned off.
public static class LeaguePictures
{
	/// <summary>
	/// The kind picks the folder (Kind), the extension (Jpeg) and the address (Address); Splash and
	/// Loading are ".jpg" and every other kind is ".png".
	/// </summary>
	public enum Art { Champion, Item, Spell, Rune, Splash, Loading }

	const string Ddragon = "https://ddragon.leagueoflegends.com";

	/// <summary>
	/// Allowed needs both Chosen and Fetch; when it is false no download starts, and Obtainable
	/// then answers only from files already on disk.
	/// </summary>
	public static bool Chosen { get; set; } = true;
	private static string folder = Path.Combine(KnownFolders.Local, "league");
	private static bool fetch = true;
	public static string Folder => folder;
	public static bool Fetch => fetch;
	public static bool Allowed => Fetch && Chosen;

	/// <summary>
	/// Every load in LoadAsync runs through this, which by default is a thread-pool task.
	/// </summary>
	private static Func<Func<Task<Bitmap>>, Task<Bitmap>> start = ask => Task.Run(ask);
	public static Func<Func<Task<Bitmap>>, Task<Bitmap>> Start => start;

	/// <summary>
	/// How long a failed key is left alone before another download is tried.
	/// </summary>
	static readonly TimeSpan Patience = TimeSpan.FromMinutes(5);
	/// <summary>
	/// Icons are held here for the whole run, while the large ".jpg" pictures sit in KeptWeakly
	/// only as long as something else holds them; keys ignore case.
	/// </summary>
	static readonly ConcurrentDictionary<string, Bitmap> KeptSmall = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// One Lazy per key while a load is under way; if GetOrAdd builds two Lazy objects in a race,
	/// only the stored one's Value ever runs.
	/// </summary>
	static readonly ConcurrentDictionary<string, Lazy<Task<Bitmap>>> Asked = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Key to the UTC time before which no download is tried; DateTime.MaxValue means never.
	/// </summary>
	static readonly ConcurrentDictionary<string, DateTime> Failed = new(StringComparer.OrdinalIgnoreCase);
	static readonly ConcurrentDictionary<string, WeakReference<Bitmap>> KeptWeakly = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Ten seconds per request; 8 &lt;&lt; 20 limits a response to 8 MiB.
	/// </summary>
	static readonly HttpClient Web = new() { Timeout = TimeSpan.FromSeconds(10), MaxResponseContentBufferSize = 8 << 20 };
	static readonly ConcurrentDictionary<string, Lazy<Task>> Fetching = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// These cached tasks are shared by all downloads and set back to null on failure, so the next
	/// download asks again.
	/// </summary>
	static Task<string>? _version;
	static Task<Dictionary<string, string>>? _spells;
	static Task<Dictionary<string, string>>? _runes;

	/// <summary>
	/// Answers from memory only, never from disk.
	/// </summary>
	public static Bitmap? Ready(Art art, string name) => Kept(Key(art, name));
	public static bool Obtainable(Art art, string name)
		=> Chosen || (name.Length > 0 && File.Exists(Path.Combine(Folder, Kind(art), name + (Jpeg(art) ? ".jpg" : ".png"))));

	/// <summary>
	/// The strong cache comes first, then the weak one, whose picture may already have been
	/// collected.
	/// </summary>
	private static Bitmap? Kept(string key) { return KeptSmall.TryGetValue(key, out var p) ? p : KeptWeakly.TryGetValue(key, out var w) && w.TryGetTarget(out var q) ? q : null; }

	// Where the picture is, wherever it has to come from first: `null` is the answer that means
	// blank.
	public static async Task<string?> FileAsync(Art art, string name)
	{
		var key = Key(art, name);
		var file = Path.Combine(Folder, Kind(art), name + (Jpeg(art) ? ".jpg" : ".png"));
		// A download is tried only when the file is missing, downloads are Allowed and the key has
		// no unexpired failure.
		if (!File.Exists(file) && Allowed && !(Failed.TryGetValue(key, out var when) && DateTime.UtcNow < when))
		{
			// Removal uses the key and value pair, so a newer entry put in after this one is left
			// in place.
			var fetching = Fetching.GetOrAdd(key, _ => new Lazy<Task>(() => Task.Run(() => Download(art, name, key, file))));
			// Unlike Get, a failure here is recorded and then rethrown to the caller.
			try { await fetching.Value; }
			catch (Exception) { Failed[key] = DateTime.UtcNow + Patience; throw; }
			finally { Fetching.TryRemove(new KeyValuePair<string, Lazy<Task>>(key, fetching)); }
		}
		// Bytes that fail the checks are never written, so the answer is then null.
		return File.Exists(file) ? file : null;
	}
	// The picture itself: the one in memory, else read or fetched once however many ask at once.
	public static Task<Bitmap?> LoadAsync(Art art, string name)
	{
		var key = Key(art, name);
		// An empty name gives null at once, and nothing is cached or recorded.
		if (name.Length == 0) return Task.FromResult<Bitmap?>(null);
		if (Kept(key) is { } ready) return Task.FromResult<Bitmap?>(ready);
		// Every caller gets the same task until Get's finally removes the entry; later callers are
		// then answered by Kept.
		return Asked.GetOrAdd(key, _ => new Lazy<Task<Bitmap>>(() => Start(async () => await Get(art, name, key)))).Value!;
	}
	/// <summary>
	/// Any kind not listed, so Item, falls back to "item".
	/// </summary>
	static string Kind(Art art) => art switch { Art.Champion => "champion", Art.Spell => "spell", Art.Rune => "rune", Art.Splash => "splash", Art.Loading => "loading", _ => "item" };
	static bool Jpeg(Art art) => art is Art.Splash or Art.Loading;
	static string Key(Art art, string name) => Kind(art) + "/" + name;

	// Where the picture is kept; places it there the first time it is asked for.
	private static async Task<Bitmap?> Get(Art art, string name, string key)
	{
		try
		{
			var file = Path.Combine(Folder, Kind(art), name + (Jpeg(art) ? ".jpg" : ".png"));
			// The bytes are kept so the bitmap can still be built in memory if writing the file
			// failed.
			byte[]? download = null;
			if (!File.Exists(file) && Allowed && !(Failed.TryGetValue(key, out var when) && DateTime.UtcNow < when))
				download = await Download(art, name, key, file);
			Bitmap? result;
			if (File.Exists(file))
				try { result = new Bitmap(file); } catch (Exception) { File.Delete(file); throw; }
			else if (download != null)
				using (var in_memory = new MemoryStream(download)) result = new Bitmap(in_memory);
			else
				return null;
			if (art == Art.Rune) result = Trimmed(result);
			if (Jpeg(art)) KeptWeakly[key] = new WeakReference<Bitmap>(result); // The backgrounds and drawings: remembered only while in use.
			else KeptSmall[key] = result;
			return result;
		}
		catch (Exception)
		{
			// Any failure, including a bad decode, marks the key for Patience and returns null
			// instead of throwing.
			Failed[key] = DateTime.UtcNow + Patience;
			return null;
		}
		finally { Asked.TryRemove(key, out _); }
	}

	// Fetches the picture and puts it away at its file.
	private static async Task<byte[]> Download(Art art, string name, string key, string file)
	{
		// The first download starts the version lookup, and later ones await that same task.
		_version ??= Newest();
		var version = await _version;
		if (version == null) { _version = null; Failed[key] = DateTime.UtcNow + Patience; return null!; }
		var address = await Address(art, name, version);
		if (address == null) { Failed[key] = DateTime.UtcNow + Patience; return null!; }
		using var response = await Web.GetAsync(address);
		// A 404 means there is no such picture, so it is never asked for again during the run.
		if ((int)response.StatusCode == 404) { Failed[key] = DateTime.MaxValue; return null!; }
		response.EnsureSuccessStatusCode();
		var bytes = await response.Content.ReadAsByteArrayAsync();
		// JPEG data must start FF D8 FF and PNG data 0x89 'P' 'N' 'G'; anything else, such as an
		// error page, is turned away.
		if (Jpeg(art) ? bytes.Length < 4 || bytes[0] != 0xFF || bytes[1] != 0xD8 || bytes[2] != 0xFF
			: bytes.Length < 8 || bytes[0] != 0x89 || bytes[1] != 'P' || bytes[2] != 'N' || bytes[3] != 'G')
		{ Failed[key] = DateTime.UtcNow + Patience; return null!; }
		try
		{
			// Disk errors are swallowed and the bytes are still returned, so Get can decode them
			// from memory.
			Directory.CreateDirectory(Path.GetDirectoryName(file)!);
			// Writing to ".part" and then moving it means the real name never holds a half-written
			// file.
			var partial = file + ".part";
			await File.WriteAllBytesAsync(partial, bytes);
			File.Move(partial, file, overwrite: true); // Complete or not kept at all.
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
		return bytes;
	}

	// The picture trimmed square around its visible pixels.
	private static Bitmap Trimmed(Bitmap picture)
	{
		var size = picture.PixelSize;
		// Only 32-bit pixels at least 4×4 are trimmed; byte 3 of each 4-byte pixel is read as its
		// alpha.
		if (picture.Format is not { BitsPerPixel: 32 } || size.Width < 4 || size.Height < 4)
			return picture;
		var stride = size.Width * 4;
		var pixels = new byte[stride * size.Height];
		// The array is pinned so CopyPixels can write into it by address.
		var kept = GCHandle.Alloc(pixels, GCHandleType.Pinned);
		try { picture.CopyPixels(new PixelRect(size), kept.AddrOfPinnedObject(), pixels.Length, stride); }
		finally { kept.Free(); }
		// The bounds start inverted, so the first visible pixel sets all four.
		var left = size.Width; var right = -1; var top = size.Height; var bottom = -1;
		// A pixel counts as visible when its byte 3 is above 64.
		for (var y = 0; y < size.Height; y++)
		for (var x = 0; x < size.Width; x++)
			if (pixels[y * stride + x * 4 + 3] > 64)
			{
				left = Math.Min(left, x); right = Math.Max(right, x);
				top = Math.Min(top, y); bottom = Math.Max(bottom, y);
			}
		if (right < left || bottom < top) return picture; // Nothing visible: kept as it is.
		// For example, a visible box 20 wide and 30 tall gives side 30, across (30−20)/2 = 5 and
		// down 0.
		var side = Math.Max(right - left + 1, bottom - top + 1); // Trimmed and square, the middle kept middle.
		var trimmed = new WriteableBitmap(new(side, side), picture.Dpi, picture.Format, picture.AlphaFormat);
		using (var out_memory = trimmed.Lock())
		{
			// Every row is first set to zero bytes, so whatever lies outside the copied box is
			// zeros.
			var blank = new byte[out_memory.RowBytes];
			for (var y = 0; y < side; y++)
				Marshal.Copy(blank, 0, out_memory.Address + y * out_memory.RowBytes, blank.Length);
			// Rows are copied one at a time because the source stride and the destination RowBytes
			// can differ.
			var across = (side - (right - left + 1)) / 2; var down = (side - (bottom - top + 1)) / 2;
			for (var y = top; y <= bottom; y++)
				Marshal.Copy(pixels, y * stride + left * 4,
					out_memory.Address + (y - top + down) * out_memory.RowBytes + across * 4, (right - left + 1) * 4);
		}
		// The original is disposed, so callers hold only the trimmed copy.
		picture.Dispose();
		return trimmed;
	}

	// Where it is, for the given version: `null` when the picture has no address.
	private static async Task<string?> Address(Art art, string name, string version)
	{
		// Spell and rune names are numeric keys, which the fetched lists map to a file name or
		// icon path.
		if (art is Art.Spell or Art.Rune)
		{
			// Both lists are started together, even when only one is needed, and each is kept for
			// the run.
			_spells ??= List(version, "summoner.json", Spells);
			_runes ??= List(version, "runesReforged.json", Runes);
			var found = await (art == Art.Spell ? _spells : _runes);
			if (found == null || !found.TryGetValue(name, out var file)) return null;
			// A rune icon path is relative to "/cdn/img" and carries no version.
			return art == Art.Spell ? $"{Ddragon}/cdn/{version}/img/spell/{file}.png" : $"{Ddragon}/cdn/img/{file}";
		}
		// Champion and item names go straight into the path; splash and loading pictures take skin
		// 0 and no version.
		return art switch
		{
			Art.Champion => $"{Ddragon}/cdn/{version}/img/champion/{name}.png",
			Art.Item => $"{Ddragon}/cdn/{version}/img/item/{name}.png",
			Art.Splash => $"{Ddragon}/cdn/img/champion/splash/{name}_0.jpg",
			Art.Loading => $"{Ddragon}/cdn/img/champion/loading/{name}_0.jpg",
			_ => null,
		};
	}

	/// <summary>
	/// Fetches one data file for the version and fills a dictionary through read; on any error it
	/// clears its own cached task by file name and returns null, which makes Address return null.
	/// </summary>
	private static async Task<Dictionary<string, string>?> List(string version, string file, Action<JsonElement, Dictionary<string, string>> read)
	{
		try
		{
			using var json = JsonDocument.Parse(await Web.GetStringAsync(Ddragon + "/cdn/" + version + "/data/en_US/" + file));
			var found = new Dictionary<string, string>(StringComparer.Ordinal);
			read(json.RootElement, found);
			return found;
		}
		catch (Exception)
		{
			if (file == "summoner.json") _spells = null; else _runes = null; // Try next time.
			return null;
		}
	}

	// Summoner spells by their numeric key, for the id their picture is filed under.
	private static void Spells(JsonElement root, Dictionary<string, string> found)
	{
		// Only ids made of letters, digits and '_' are kept, so an id can be placed in the address
		// unchanged.
		if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object) return;
		foreach (var one in data.EnumerateObject())
			if (one.Value.TryGetProperty("key", out var key) && key.ValueKind == JsonValueKind.String
				&& one.Value.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String
				&& id.GetString() is { Length: > 0 } name && name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'))
				found[key.GetString()!] = name;
	}
	/// <summary>
	/// Maps each tree's and rune's id, as invariant text, to its icon path; characters are limited
	/// and ".." is refused.
	/// </summary>
	private static void Runes(JsonElement root, Dictionary<string, string> found)
	{
		if (root.ValueKind != JsonValueKind.Array) return;
		void one(JsonElement element)
		{
			if (element.TryGetProperty("id", out var id) && id.TryGetInt32(out var number)
				&& element.TryGetProperty("icon", out var icon) && icon.GetString() is { Length: > 0 } file
				&& file.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-' or '.' or '/') && !file.Contains("..")) found[number.ToString(System.Globalization.CultureInfo.InvariantCulture)] = file;
		}
		foreach (var tree in root.EnumerateArray())
		{
			one(tree); // The tree itself has an icon too.
			if (tree.TryGetProperty("slots", out var slots) && slots.ValueKind == JsonValueKind.Array)
				foreach (var slot in slots.EnumerateArray())
					if (slot.TryGetProperty("runes", out var runes) && runes.ValueKind == JsonValueKind.Array)
						foreach (var rune in runes.EnumerateArray()) one(rune);
		}
	}

	/// <summary>
	/// Takes the first entry of the versions list and accepts it only if it is made of digits and
	/// dots; any error gives null.
	/// </summary>
	private static async Task<string?> Newest()
	{
		try
		{
			using var versions = JsonDocument.Parse(await Web.GetStringAsync(Ddragon + "/api/versions.json"));
			var first = versions.RootElement.ValueKind == JsonValueKind.Array ? versions.RootElement.EnumerateArray().FirstOrDefault() : default;
			var version = first.ValueKind == JsonValueKind.String ? first.GetString() : null;
			return version is { Length: > 0 } && version.All(c => char.IsAsciiDigit(c) || c == '.') ? version : null;
		}
		catch (Exception) { return null; }
	}
}
