namespace Garmeza.Gui.Media;

using Avalonia;
using Avalonia.Media.Imaging;
using Garmeza.Gui.Settings;
using Garmeza.Gui.Views;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

/// <summary>A still of the webcam picture, read from one of the newest
/// clips in the library, with the clip's name and time.</summary>
public sealed record WebcamStill(Bitmap Picture, string From, DateTime When);

public static class WebcamStills
{
	/// <summary>The newest clips of both kinds, searched newest first; the
	/// first that has a still of the webcam wins. Null where the host is
	/// missing or no clip has one.</summary>
	public static async Task<WebcamStill?> FindAsync(SettingsModel settings)
	{
		// Folders and the clip being recorded are read here on the calling thread, before the
		// search moves to the pool.
		var replays = FileKinds.FolderFor(settings, FileKind.Replay);
		var recordings = FileKinds.FolderFor(settings, FileKind.Recording);
		var recording = LibraryView.BeingRecorded;
		// Counts searches in flight for the whole run, raised before the task starts and lowered
		// even when it throws.
		Interlocked.Increment(ref _waiting);
		try
		{
			// ConfigureAwait(true) returns the result on the caller's context.
			return await Task.Run(() => Find(replays, recordings, recording)).ConfigureAwait(true);
		}
		finally { Interlocked.Decrement(ref _waiting); }
	}

	private static WebcamStill? Find(string replays, string recordings, string recording)
	{
		if (!Clips.Available) { return null; }
		// A folder that holds both kinds is walked only once.
		var roots = Full(replays).Equals(Full(recordings), StringComparison.OrdinalIgnoreCase)
			? Newest(replays, recording)
			: Newest(replays, recording).Concat(Newest(recordings, recording));
		// At most 24 clips are asked of in all, newest first, even when two folders each gave 24.
		foreach (var clip in roots.OrderBy(file => file, Comparer<FileInfo>.Create(FileOrder.Newer)).Take(24))
		{
			var still = Read(clip);
			if (still is not null) { return still; }
		}
		return null;
	}

	private static string Full(string folder)
	{
		// Trailing separators are trimmed so "a/clips/" and "a/clips" count as the same folder; a
		// path that cannot be resolved is compared as given.
		try { return Path.GetFullPath(folder).TrimEnd('\\', '/'); }
		catch (Exception) { return folder; }
	}

	private static IEnumerable<FileInfo> Newest(string root, string recording)
	{
		try
		{
			if (!Directory.Exists(root)) { return Array.Empty<FileInfo>(); }
			var files = new DirectoryInfo(root).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
				.Where(file => FileKinds.IsVideo(file.Name) && !string.Equals(file.FullName, recording, StringComparison.OrdinalIgnoreCase));
			// Listed eagerly so enumeration errors are caught here rather than later in Find.
			return files.OrderBy(file => file, Comparer<FileInfo>.Create(FileOrder.Newer)).Take(24).ToList();
		}
		catch (Exception) { return Array.Empty<FileInfo>(); }
	}

	private static readonly object Gate = new();
	/// <summary>Clips not to ask of again this run: ones nothing could be
	/// read out of.</summary>
	private static readonly HashSet<string> Without = new(StringComparer.OrdinalIgnoreCase);
	private static (string, WebcamStill)? _last;
	private static int _waiting;

	private static WebcamStill? Read(FileInfo clip)
	{
		// Name, write time and length together, so a clip rewritten in place gets a new key and is
		// read again.
		var key = $"{clip.FullName}|{clip.LastWriteTimeUtc.Ticks}|{clip.Length}";
		lock (Gate)
		{
			// Only the single last still found is kept, enough for repeated searches that settle
			// on the same clip.
			if (_last is { } cached && cached.Item1 == key) { return cached.Item2; }
			if (Without.Contains(key)) { return null; }
		}
		// Sized for the largest still asked for, 960 by 540 at four bytes a pixel; the row stride
		// stays 960 * 4 whatever width comes back.
		var buffer = Marshal.AllocHGlobal(960 * 540 * 4);
		try
		{
			if (Native.rd_webcam_still(clip.FullName, -1, 960, 540, buffer, 960 * 4, out var width, out var height) != 0 || width <= 0 || height <= 0)
			{
				// The set is emptied once past 1024 keys so it cannot grow without bound over a
				// long run.
				lock (Gate) { if (Without.Count > 1024) { Without.Clear(); } Without.Add(key); }
				return null;
			}
			// The Bitmap is built from the buffer before it is freed in finally, so the still must
			// not depend on that memory.
			var picture = new WebcamStill(new Bitmap(Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Opaque, buffer, new PixelSize(width, height), new Vector(96, 96), 960 * 4),
				clip.Name, clip.LastWriteTime);
			lock (Gate) { _last = (key, picture); }
			return picture;
		}
		catch (EntryPointNotFoundException) { return null; }
		finally { Marshal.FreeHGlobal(buffer); }
	}
}
