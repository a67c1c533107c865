namespace Garmeza.Gui.Media;

using Avalonia;
using System;
using System.Collections.Generic;
using System.IO;

/// <summary>A clip's captions, held open by the native host.</summary>
public sealed class ClipCaptions : IDisposable
{
	internal IntPtr Handle { get; private set; }

	private ClipCaptions(IntPtr handle) { Handle = handle; }

	/// <summary>Opens the captions of the clip at <paramref name="path"/>;
	/// null where the file is missing, the host is missing or too old for
	/// the call, or the host returns none.</summary>
	public static ClipCaptions? Open(string path)
	{
		try
		{
			if (!File.Exists(path)) { return null; }
			// Called before the host opens or draws captions, so it has a font to render with.
			InputOverlay.GiveFont();
			var handle = Native.rd_captions_open(path);
			return handle == IntPtr.Zero ? null : new ClipCaptions(handle);
		}
		catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) { return null; }
	}

	/// <summary>Draws a caption in the given look into the pixels, with
	/// <paramref name="word"/> the word being spoken; true where the host
	/// drew it.</summary>
	public static bool Draw(CaptionsLook look, int word, IntPtr pixels, int width, int height)
	{
		// Static and handle-free: drawing needs only the look and the pixels, not an open clip.
		try { InputOverlay.GiveFont(); return Native.rd_captions_draw(ref look, word, pixels, width, height) == 0; }
		catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) { return false; }
	}

	/// <summary>The rectangle the caption at <paramref name="at"/> takes up
	/// in a frame of the given size. Null where no host is there or it
	/// reports nothing drawn.</summary>
	public Rect? Extent(CaptionsLook look, double at, double x, double foot, double most, int width, int height)
	{
		if (Handle == IntPtr.Zero) { return null; }
		try
		{
			var inked = new float[4];
			// The host fills inked as left, top, right, bottom; only a return of 1 means something
			// was drawn.
			return Native.rd_captions_extent(Handle, ref look, at, (float)x, (float)foot, (float)most, width, height, inked) != 1 ? null
				: new Rect(inked[0], inked[1], Math.Max(0, inked[2] - inked[0]), Math.Max(0, inked[3] - inked[1]));
		}
		catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) { return null; }
	}

	public void Dispose()
	{
		// Handle is zeroed after closing so a second Dispose does nothing.
		if (Handle != IntPtr.Zero) { Native.rd_captions_close(Handle); Handle = IntPtr.Zero; }
	}
}

/// <summary>A caption phrase: when it shows and when it goes, its text,
/// and the words in it.</summary>
public sealed record CaptionsLine(double From, double To, string Text, IReadOnlyList<SpeechWord> Words);
