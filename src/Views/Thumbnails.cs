using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

namespace Garmeza.Gui.Views;

/// <summary>Shell-drawn picture of a file, decoded once and shared by everyone who passes it</summary>
public static partial class Thumbnails
{
	/// <summary>The size a picture is drawn at, in pixels</summary>
	public readonly record struct Box(int Wide, int Tall, bool Fill = false)
	{
		public int Wide { get; } = Wide;
		public int Tall { get; } = Tall;
		/// <summary>Cover rather than fit — the picture fills every corner, cropping what pokes out</summary>
		public bool Fill { get; } = Fill;

		public static Box Square(int size) => new(size, size);
		/// <summary>A width and a height scaled together, so the picture keeps its shape</summary>
		public static Box Of(double wide, double tall, double scale, bool fill = false)
				=> new(Math.Max(1, (int)Math.Ceiling(wide * scale - 0.01)),
						Math.Max(1, (int)Math.Ceiling(tall * scale - 0.01)), fill);

		public bool IsSquare => Wide == Tall && !Fill;
		public int Largest => Math.Max(Wide, Tall);
		public string Text => IsSquare ? Wide.ToString(CultureInfo.InvariantCulture)
				: FormattableString.Invariant($"{Wide}x{Tall}{(Fill ? "f" : "")}");
	}

	/// <summary>Display zoom for callers sizing their pictures</summary>
	public static double Scale { get; set; } = 1;

	/// <summary>Drawn pictures are few and each is a few hundred kilobytes of pixels</summary>
	private static readonly Dictionary<string, Bitmap> Cache = [];
	private static readonly object Gate = new();
	/// <summary>When each picture was last wanted, by the tick of <see cref="_clock"/></summary>
	private static readonly Dictionary<string, long> Used = [];
	private const int Cap = 160;
	private const long ByteCap = 128L << 20;

	/// <summary>Tiles currently showing each picture — several entries can share a path</summary>
	private static readonly Dictionary<string, HashSet<object>> Holders = [];
	/// <summary>What each tile is showing — the same tile is reused for another clip.</summary>
	private static readonly Dictionary<object, string> Holding = [];
	private static readonly Dictionary<string, Bitmap> Doomed = [];
	private static int _freed;
	private static int _asked;
	private static int _waiting;
	private static long _clock;

	/// <summary>The one key that names a picture — path, size and file version together</summary>
	public static string Key(string path, int size, long version) => Key(path, Box.Square(size), version);
	public static string Key(string path, Box box, long version)
			=> path + "|" + box.Text + "|" + version;

	/// <summary>A cheap stamp of the file — lets a cached picture be kept when nothing about it changed</summary>
	public static long VersionOf(FileInfo file)
	{
		try
		{
			return file.Length * 31 + file.LastWriteTimeUtc.Ticks;
		}
		catch (Exception)
		{
			return 0;
		}
	}

	/// <summary>Put the picture on the tile and record that it is being shown</summary>
	public static bool Show(Image target, string key, Bitmap picture)
	{
		if (!Hold(target, key, picture))
				return false;

		target.Source = picture;
		return true;
	}

	/// <summary>Record that a holder shows this picture — false when it is no longer the one kept under the key</summary>
	public static bool Hold(object holder, string key, Bitmap picture)
	{
		// Releasing first means a reused tile never stays counted as a holder of the clip it
		// showed before.
		Release(holder);
		lock (Gate)
		{
			// A picture kept under the key or waiting in Doomed may still be held; anything else
			// was replaced or freed, so the caller must not show it.
			if (!(Cache.TryGetValue(key, out var known) && ReferenceEquals(known, picture))
					&& !(Doomed.TryGetValue(key, out var gone) && ReferenceEquals(gone, picture)))
					return false;

			if (!Holders.TryGetValue(key, out var held))
				Holders[key] = held = [];
			held.Add(holder);
			Holding[holder] = key;
		}
		return true;
	}

	/// <summary>Let go of a tile's picture — and, where a view re-fills a tile with other pictures, of the images inside it</summary>
	public static void LetGo(Control tile)
	{
		Release(tile);
		foreach (var child in tile.GetLogicalDescendants())
				Release(child);
	}

	/// <summary>Let go of anything this tile was holding</summary>
	public static void Release(object holder)
	{
		Bitmap removed = null;
		lock (Gate)
		{
			if (!Holding.Remove(holder, out var key))
				return;

			if (Holders.TryGetValue(key, out var held))
			{
				held.Remove(holder);
				if (held.Count == 0)
				{
					Holders.Remove(key);
					// A picture dropped from the cache while still shown waits in Doomed; the last
					// holder letting go is what disposes it.
					if (Doomed.Remove(key, out var gone))
						removed = gone;
				}
			}
		}
		if (removed == null)
				return;

		// The image is cleared before disposing so it never renders a freed bitmap.
		if (holder is Image shown)
				shown.Source = null;
		removed.Dispose();
		Interlocked.Increment(ref _freed);
	}

	/// <summary>Forget a picture — held by a tile it stays alive until that tile lets go</summary>
	private static void Drop(string key, List<Bitmap> free)
	{
		Used.Remove(key);
		if (!Cache.Remove(key, out var picture) || picture == null)
				return;

		// A shown picture cannot be disposed yet, so it moves to Doomed instead of the free list.
		if (Holders.ContainsKey(key))
				Doomed[key] = picture;
		else
				free.Add(picture);
	}

	/// <summary>
	/// Four bytes a pixel, so a 320x180 picture costs 230,400 bytes against the 128 MiB cap.
	/// </summary>
	private static long BytesOf(Bitmap picture)
			=> (long)picture.PixelSize.Width * picture.PixelSize.Height * 4;

	/// <summary>Forget the least recently wanted pictures until nothing is over either cap.</summary>
	private static void Trim(List<Bitmap> free)
	{
		// Held pictures are neither counted nor evicted; both caps apply only to pictures no tile
		// shows, so total memory can run past ByteCap while many tiles are visible.
		var sizes = Cache
				.Where(entry => entry.Value != null && !Holders.ContainsKey(entry.Key))
				.Select(entry => (entry.Key, BytesOf(entry.Value)))
				.ToList();
		var count = sizes.Count;
		var bytes = sizes.Sum(entry => entry.Item2);
		if (count <= Cap && bytes <= ByteCap)
				return;

		// Keys never wanted sort first as tick 0; eviction stops as soon as both count and bytes
		// are back under their caps.
		foreach (var (key, cost) in sizes.OrderBy(entry => Used.GetValueOrDefault(entry.Item1)).ToList())
		{
			if (count <= Cap && bytes <= ByteCap)
					return;
			Drop(key, free);
			count--;
			bytes -= cost;
		}
	}

	/// <summary>Check the pictures against the caps — for places that stop watching but stay open.</summary>
	public static void Tidy()
	{
		var free = new List<Bitmap>();
		lock (Gate)
				Trim(free);
		foreach (var picture in free)
		{
			picture.Dispose();
			Interlocked.Increment(ref _freed);
		}
	}

	/// <summary>Forget the pictures of files that are neither kept nor still on disk, then check the caps</summary>
	public static void ForgetOthers(HashSet<string> keep)
	{
		lock (Gate)
		{
			var stale = new List<string>();
			foreach (var key in Cache.Keys)
			{
				// the key is `path|size|version` — the path is what comes before the last two bars
				var stem = key.LastIndexOf('|');
				stem = stem < 0 ? key.Length : key.LastIndexOf('|', stem - 1);
				var path = stem < 0 ? key : key[..stem];
				// File.Exists runs under the lock, so a slow disk holds up every other cache call
				// for the whole scan.
				if (!keep.Contains(path) && !File.Exists(path))
						stale.Add(key);
			}
			var free = new List<Bitmap>();
			foreach (var key in stale)
					Drop(key, free);
			Trim(free);
			foreach (var picture in free)
			{
				picture.Dispose();
				Interlocked.Increment(ref _freed);
			}
		}
	}

	/// <summary>Fills a buffer it asks the caller for with BGRA pixels, and reports their size</summary>
	private delegate bool PixelReader(Func<int, nint> buffer, out int width, out int height);

	/// <summary>Decode a file's picture for a size, empty when the shell has none — runs off the UI thread</summary>
	public static Task<Bitmap> GetAsync(string path, int size, long version = 0, CancellationToken cancel = default) => GetAsync(path, Box.Square(size), version, cancel);
	public static async Task<Bitmap> GetAsync(string path, Box box, long version = 0, CancellationToken cancel = default)
	{
		var key = Key(path, box, version);
		lock (Gate)
		{
			if (Cache.TryGetValue(key, out var cached))
			{
				Used[key] = ++_clock;
				return cached;
			}
		}
		Bitmap made = null;
		Task<bool> better = null;
		Interlocked.Increment(ref _asked);
		Interlocked.Increment(ref _waiting);
		try
		{
			var result = await Task.Run(() => ExtractAsync(path, box, cancel), cancel).ConfigureAwait(false);
			made = result?.Picture;
			better = result?.Better;
		}
		catch (OperationCanceledException)
		{
			return null;
		}
		catch (Exception) { /* no shell picture for this file */ }
		finally
		{
			Interlocked.Decrement(ref _waiting);
		}
		// several requests for a new file start together — keep the one already made
		var free = new List<Bitmap>();
		lock (Gate)
		{
			// Another request for the same key finished first: its picture may already be on
			// tiles, so ours is disposed and theirs returned.
			if (Cache.TryGetValue(key, out var raced))
			{
				made?.Dispose();
				return raced;
			}
			// A null result is cached too, so a file with no picture is not asked for again until
			// its version changes.
			Cache[key] = made;
			Used[key] = ++_clock;
			// Disposal happens after the lock is left, keeping the lock short.
			Trim(free);
		}
		foreach (var picture in free)
		{
			picture.Dispose();
			Interlocked.Increment(ref _freed);
		}
		// a picture of a file still being written is not worth keeping — ask again once it is done
		if (made != null && Posters.SettlesAt(path) is { } settles)
				Settle(key, path, box, settles);
		if (made != null && better != null)
				Better(key, path, box, better);
		return made;
	}

	/// <summary>Draw the picture again once a better one can be made — the first one stays otherwise</summary>
	private static async void Better(string key, string path, Box box, Task<bool> made)
	{
		try
		{
			if (!await made.ConfigureAwait(false))
					return;
			var full = await Task.Run(() => ExtractAsync(path, box, CancellationToken.None)).ConfigureAwait(false);
			if (full == null || full.Better != null)
					return;

			Dispatcher.UIThread.Post(() => Upgrade(key, full.Picture));
		}
		catch (Exception) { /* keep the poster */ }
	}

	/// <summary>Ask again once recording has let go of the file — the poster keeps the tile until then</summary>
	private static async void Settle(string key, string path, Box box, DateTime settlesUtc)
	{
		try
		{
			// Two seconds past the settle time gives recording a margin to release the file before
			// it is read again.
			var wait = settlesUtc - DateTime.UtcNow + TimeSpan.FromSeconds(2);
			if (wait > TimeSpan.Zero)
					await Task.Delay(wait).ConfigureAwait(false);
			var made = await Posters.MakeAsync(path, box).ConfigureAwait(false);
			if (made == null)
					return;

			var picture = made.Picture;
			Dispatcher.UIThread.Post(() => Upgrade(key, picture));
		}
		catch (Exception) { /* keep the poster */ }
	}

	private static void Upgrade(string key, Bitmap poster)
	{
		Bitmap old;
		List<Image> shown;
		lock (Gate)
		{
			var holders = Holders.TryGetValue(key, out var held) ? held.ToList() : [];
			// a holder other than an image cannot be patched in place — keep the old picture
			if (!Cache.TryGetValue(key, out old) || old == null || holders.Any(holder => holder is not Image))
			{
				poster.Dispose();
				return;
			}
			Cache[key] = poster;
			shown = holders.Cast<Image>().ToList();
		}
		foreach (var image in shown)
				image.Source = poster;
		// The old bitmap is freed a second later so a frame already drawing with it can finish; it
		// is not in Doomed, so Release will not free it twice.
		DispatcherTimer.RunOnce(() =>
		{
			old.Dispose();
			Interlocked.Increment(ref _freed);
		}, TimeSpan.FromSeconds(1));
	}

	private static async Task<Posters.Made> ExtractAsync(string path, Box box, CancellationToken cancel)
	{
		var made = await Posters.MakeAsync(path, box, cancel).ConfigureAwait(false);
		if (made != null)
				return made;
		if (await Posters.EarlyAsync(path, box.Largest, cancel).ConfigureAwait(false) is { } early)
				return new Posters.Made(Posters.Fit(early, box, letGo: true), null);
		// Order of tries: a made poster, then an early frame fitted to cover the box, then the
		// still that falls back to the shell.
		return await Posters.StillAsync(path, box, size => Shell(path, size), cancel).ConfigureAwait(false);
	}

	/// <summary>The shell's picture of a file, at the size it can draw itself</summary>
	private static Bitmap Shell(string path, int size)
			=> OperatingSystem.IsWindows()
				? Bgra((Func<int, nint> buffer, out int width, out int height) => TryRead(path, size, buffer, out width, out height))
				: Decoded(path, size);

	/// <summary>Where there is no shell to ask, the picture decoded here and cut down to the size</summary>
	private static Bitmap Decoded(string path, int size)
	{
		try
		{
			// A clip's frame comes from the media layer, as the shell draws one; never the recording being made.
			if (Settings.FileKinds.IsVideo(path))
				return string.Equals(Path.GetFullPath(path), LibraryView.BeingRecorded, StringComparison.OrdinalIgnoreCase)
					? null : Posters.Draw(path, size);
			using var file = File.OpenRead(path);
			return Posters.Fit(new Bitmap(file), Box.Square(size), letGo: true);
		}
		catch (Exception)
		{
			return null;
		}
	}

	/// <summary>IShellItemImageFactory::GetImage, the first method after IUnknown's three</summary>
	private static unsafe int GetImage(nint item, SIZE size, int flags, out nint bitmap)
	{
		nint made = 0;
		var call = (delegate* unmanaged[Stdcall]<nint, SIZE, int, nint*, int>)(*(nint**)item)[3];
		var result = call(item, size, flags, &made);
		bitmap = made;
		return result;
	}

	/// <summary>Forget the pictures of files that are gone or moved, and the posters kept of them</summary>
	public static void Forget(IEnumerable<string> paths)
	{
		var gone = paths.ToHashSet(StringComparer.OrdinalIgnoreCase);
		var free = new List<Bitmap>();
		lock (Gate)
		{
			foreach (var key in Cache.Keys.Where(key => gone.Contains(PathOf(key))).ToList())
					Drop(key, free);
		}
		foreach (var picture in free)
		{
			picture.Dispose();
			Interlocked.Increment(ref _freed);
		}
		Posters.Forget(gone);
	}

	/// <summary>A moved file is drawn afresh under its new name, so what was kept under the old one goes</summary>
	public static void Move(IEnumerable<(string From, string To)> moved) => Forget(moved.Select(one => one.From));

	/// <summary>Whether a file is HDR, where that is already known; null while it has not been read</summary>
	public static bool? HdrCached(FileInfo file)
			=> MediaInfo.TryKnown(file.FullName, VersionOf(file), out var details) ? details?.Hdr == true : null;

	/// <summary>The path a cache key names: what comes before its size and version</summary>
	private static string PathOf(string key)
	{
		var stem = key.LastIndexOf('|');
		stem = stem < 0 ? key.Length : key.LastIndexOf('|', stem - 1);
		return stem < 0 ? key : key[..stem];
	}

	/// <summary>Pixels already in the order Avalonia shows them in</summary>
	private static Bitmap Bgra(PixelReader read)
	{
		nint pixels = 0;
		try
		{
			if (!read(length =>
			{
				// The reader may ask more than once; each new request frees the previous buffer so
				// only the last one is live.
				if (pixels != 0)
						Marshal.FreeHGlobal(pixels);
				return pixels = Marshal.AllocHGlobal(length);
			}, out var width, out var height))
					return null;

			// 96 dpi keeps the picture at its decoded size
			return new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Unpremul,
					pixels, new PixelSize(width, height), new Vector(96, 96), width * 4);
		}
		catch (Exception)
		{
			return null;
		}
		finally
		{
			// the bitmap keeps its own copy, so the buffer goes at once
			if (pixels != 0)
					Marshal.FreeHGlobal(pixels);
		}
	}

	/// <summary>The file's picture as pixels kept by the caller — for drawing it where a `Control` is the wrong size</summary>
	public static bool TryReadPixels(string path, int size, out int width, out int height, out byte[] bgra)
	{
		GCHandle pin = default;
		byte[] bytes = null;
		try
		{
			var ok = TryRead(path, size, length =>
			{
				if (pin.IsAllocated)
						pin.Free();
				bytes = new byte[length];
				pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
				return pin.AddrOfPinnedObject();
			}, out width, out height);
			// A reader that reports success without asking for a buffer still counts as a failure,
			// and callers always get a non-null array.
			bgra = ok && bytes != null ? bytes : [];
			return ok && bytes != null;
		}
		finally
		{
			if (pin.IsAllocated)
					pin.Free();
		}
	}

	/// <summary>A PNG whose pixels are HDR (PQ) — told by a `cICP` chunk or by a colour profile that says so</summary>
	public static bool IsHdrPng(string path)
	{
		if (!path.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
				return false;
		try
		{
			using var stream = File.OpenRead(path);
			var head = new byte[8];
			// Only the first two signature bytes are checked; anything else is treated as not a
			// PNG.
			if (stream.Read(head, 0, 8) != 8 || head[0] != 0x89 || head[1] != 'P')
					return false;
			while (stream.Read(head, 0, 8) == 8)
			{
				// Each chunk header is a big-endian length then a four-letter type; the data is
				// followed by a four-byte CRC.
				var length = BinaryPrimitives.ReadInt32BigEndian(head);
				var type = Encoding.ASCII.GetString(head, 4, 4);
				if (type == "cICP")
				{
					// transfer characteristics 16 is PQ — what an HDR10 picture is stored with
					var chunk = new byte[4];
					// cICP data is primaries, transfer, matrix, range, so byte 1 is the transfer
					// characteristics.
					return stream.Read(chunk, 0, 4) == 4 && chunk[1] == 16;
				}
				// Profiles of a mebibyte or more are skipped rather than read into memory.
				if (type == "iCCP" && length > 0 && length < 1 << 20)
				{
					// a PQ picture may instead carry an ICC profile with its own `cicp` tag
					var chunk = new byte[length];
					stream.ReadExactly(chunk);
					// Skips the CRC after the profile data.
					stream.Seek(4, SeekOrigin.Current);
					if (ProfileSaysPq(chunk))
							return true;
					continue;
				}
				// Colour chunks come before image data, so reaching IDAT or IEND means none was
				// found; a negative length stops the scan.
				if (type is "IDAT" or "IEND" || length < 0)
						return false;
				stream.Seek(length + 4, SeekOrigin.Current);
			}
		}
		catch (Exception) { /* not a readable file */ }
		return false;
	}

	/// <summary>Does an `iCCP` profile hold a `cicp` tag that says PQ</summary>
	private static bool ProfileSaysPq(byte[] chunk)
	{
		static int Be32(byte[] s, int at) => (s[at] << 24) | (s[at + 1] << 16) | (s[at + 2] << 8) | s[at + 3];

		// iCCP data is a null-ended name, one compression-method byte, then the zlib stream.
		var nul = Array.IndexOf(chunk, (byte)0);
		if (nul < 0 || nul + 2 > chunk.Length)
				return false;
		byte[] profile;
		try
		{
			using var compressed = new MemoryStream(chunk, nul + 2, chunk.Length - nul - 2);
			using var zip = new ZLibStream(compressed, CompressionMode.Decompress);
			using var inflated = new MemoryStream();
			var buffer = new byte[65536];
			for (var got = zip.Read(buffer); got > 0; got = zip.Read(buffer))
			{
				// Inflation stops past 4 MiB so a small compressed chunk cannot grow without
				// bound.
				if (inflated.Length + got > 4 << 20)
						return false;
				inflated.Write(buffer, 0, got);
			}
			profile = inflated.ToArray();
		}
		catch (InvalidDataException)
		{
			return false;
		}
		if (profile.Length < 132)
				return false;
		// The ICC tag count sits at byte 128 and each 12-byte directory entry (signature, offset,
		// size) follows from byte 132; the count is capped at 1000.
		var count = Math.Min(Be32(profile, 128), 1000);
		for (var i = 0; i < count && 132 + i * 12 + 12 <= profile.Length; i++)
		{
			var entry = 132 + i * 12;
			if (profile[entry] != 'c' || profile[entry + 1] != 'i' || profile[entry + 2] != 'c' || profile[entry + 3] != 'p')
					continue;
			var tag = Be32(profile, entry + 4);
			// Byte 9 of the cicp tag body is its transfer characteristics; only the first cicp
			// entry is checked.
			return tag >= 0 && tag + 12 <= profile.Length && profile[tag] == 'c' && profile[tag + 1] == 'i'
					&& profile[tag + 9] == 16;
		}
		return false;
	}

	/// <summary>Decode an HDR picture through the media library, scaled down to fit the size</summary>
	private static bool TryReadHdr(string path, int size, Func<int, nint> buffer, out int width, out int height)
	{
		width = 0;
		height = 0;
		var error = new StringBuilder(256);
		var context = Garmeza.Gui.Media.Native.rd_open(path, error, 256);
		if (context == 0)
				return false;
		try
		{
			Garmeza.Gui.Media.Native.rd_size(context, out var sourceWidth, out var sourceHeight);
			if (sourceWidth <= 0 || sourceHeight <= 0)
					return false;
			// Scale never exceeds 1, so a picture smaller than the box is not enlarged; 3840x2160
			// into 256 gives 256x144.
			var scale = Math.Min(1.0, Math.Min((double)size / sourceWidth, (double)size / sourceHeight));
			width = Math.Max(1, (int)Math.Round(sourceWidth * scale));
			height = Math.Max(1, (int)Math.Round(sourceHeight * scale));
			var pixels = buffer(width * height * 4);
			// A frame may not be ready at once; up to 40 tries 5 ms apart allow roughly 200 ms
			// before giving up.
			for (var tries = 0; tries < 40; tries++)
			{
				var got = Garmeza.Gui.Media.Native.rd_frame(context, pixels, width, height, width * 4, again: 1, out _);
				if (got == 1)
						return true;
				if (got < 0)
						return false;
				Thread.Sleep(5);
			}
			return false;
		}
		finally
		{
			Garmeza.Gui.Media.Native.rd_close(context);
		}
	}

	private static unsafe bool TryRead(string path, int size, Func<int, nint> buffer, out int width, out int height)
	{
		width = 0;
		height = 0;
		if (!File.Exists(path))
				return false;
		// an HDR picture goes through the media library, which keeps the values the shell would clip
		if (IsHdrPng(path) && Garmeza.Gui.Media.Clips.Available)
				return TryReadHdr(path, size, buffer, out width, out height);
		if (!OperatingSystem.IsWindows())
				return false;
		var guid = ShellItemImageFactoryId;
		if (SHCreateItemFromParsingName(path, 0, ref guid, out var item) != 0 || item == 0)
				return false;
		nint bitmap = 0;
		try
		{
			var wanted = new SIZE { cx = size, cy = size };
			// Returns a GDI bitmap the caller must delete.
			if (GetImage(item, wanted, 0x00000009, out bitmap) != 0 || bitmap == 0)
					return false;
			BITMAP info = default;
			if (GetObject(bitmap, Marshal.SizeOf<BITMAP>(), ref info) == 0 || info.bmWidth <= 0 || info.bmHeight <= 0)
					return false;
			width = info.bmWidth;
			height = info.bmHeight;
			// negative height asks GDI for the rows top-down
			var header = new BITMAPINFO
			{
				bmiHeader = new BITMAPINFOHEADER
				{
					biSize = Marshal.SizeOf<BITMAPINFOHEADER>(),
					biWidth = width,
					biHeight = -height,
					biPlanes = 1,
					biBitCount = 32,
					biCompression = 0 /* BI_RGB */
				}
			};
			var stride = width * 4;
			var total = stride * height;
			var pixels = buffer(total);
			var device = GetDC(0);
			try
			{
				if (GetDIBits(device, bitmap, 0, (uint)height, pixels, ref header, 0) == 0)
				{
					width = 0;
					height = 0;
					return false;
				}
			}
			finally
			{
				ReleaseDC(0, device);
			}
			var bytes = new Span<byte>((void*)pixels, total);
			// a picture with no alpha at all would show fully transparent — make it opaque
			var translucent = false;
			// Any nonzero alpha means the shell supplied real transparency, so the channel is left
			// as is.
			for (var i = 3; i < bytes.Length; i += 4)
			{
				if (bytes[i] != 0)
				{
					translucent = true;
					break;
				}
			}
			if (!translucent)
			{
				for (var i = 3; i < bytes.Length; i += 4)
						bytes[i] = 255;
			}
			return true;
		}
		catch (Exception)
		{
			return false;
		}
		finally
		{
			if (bitmap != 0)
					DeleteObject(bitmap);
			if (item != 0)
					Marshal.Release(item);
		}
	}

	/// <summary>GDI's description of a bitmap</summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct BITMAP
	{
		public int bmType;
		public int bmWidth;
		public int bmHeight;
		public int bmWidthBytes;
		public ushort bmPlanes;
		public ushort bmBitsPixel;
		public nint bmBits;
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct BITMAPINFOHEADER
	{
		public int biSize;
		public int biWidth;
		public int biHeight;
		public ushort biPlanes;
		public ushort biBitCount;
		public uint biCompression;
		public uint biSizeImage;
		public int biXPelsPerMeter;
		public int biYPelsPerMeter;
		public uint biClrUsed;
		public uint biClrImportant;
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct BITMAPINFO
	{
		public BITMAPINFOHEADER bmiHeader;
		public uint bmiColors;
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct SIZE
	{
		public int cx;
		public int cy;
	}

	private static Guid ShellItemImageFactoryId => new("bcc18b79-ba16-442f-80c4-8a59c30c463b");

	[DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
	[SupportedOSPlatform("windows")]
	private static extern int SHCreateItemFromParsingName(string path, nint bindContext,
			ref Guid riid, out nint item);

	[DllImport("gdi32.dll")]
	[SupportedOSPlatform("windows")]
	private static extern int GetObject(nint handle, int size, ref BITMAP info);

	[DllImport("gdi32.dll")]
	[SupportedOSPlatform("windows")]
	private static extern int GetDIBits(nint dc, nint bitmap, uint start, uint lines, nint bits,
			ref BITMAPINFO info, uint usage);

	[DllImport("gdi32.dll")]
	[SupportedOSPlatform("windows")]
	private static extern bool DeleteObject(nint handle);

	[DllImport("user32.dll")]
	[SupportedOSPlatform("windows")]
	private static extern nint GetDC(nint window);

	[DllImport("user32.dll")]
	[SupportedOSPlatform("windows")]
	private static extern int ReleaseDC(nint window, nint dc);
}
