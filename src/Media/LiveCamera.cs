namespace Garmeza.Gui.Media;

using Avalonia;
using Avalonia.Media.Imaging;
using System;

/// <summary>A live camera feed decoded by the native host.</summary>
public sealed class LiveCamera : IDisposable
{
	/// <summary>
	/// Zero once closed; Take treats a zero handle as a broken feed and Dispose uses it to close
	/// only once.
	/// </summary>
	private IntPtr _handle;
	/// <summary>
	/// Passed by reference on every frame call so the host can track which frame was last handed
	/// over.
	/// </summary>
	private ulong _serial;

	/// <summary>Set when the host reported that the device was denied.</summary>
	public bool Denied { get; private set; }

	private LiveCamera(IntPtr handle) { _handle = handle; }

	/// <summary>The camera opened at 960 by 540, or null where it cannot be:
	/// no host is there, the host lacks the call, or the device did not
	/// open.</summary>
	public static LiveCamera? Open(string device)
	{
		if (!Clips.Available) { return null; }
		IntPtr handle;
		try { handle = Native.rd_camera_open(device, 960, 540); }
		catch (EntryPointNotFoundException) { return null; }
		return handle == IntPtr.Zero ? null : new LiveCamera(handle);
	}

	/// <summary>Writes the next frame into the picture, remaking it where
	/// the picture does not match the frame's shape. True where there was
	/// one to show; <paramref name="broken"/> says the decode is gone, so
	/// the caller can build it again rather than staring at a frozen
	/// image.</summary>
	public bool Take(ref WriteableBitmap? picture, out bool broken)
	{
		broken = false;
		if (_handle == IntPtr.Zero) { broken = true; return false; }
		// Two passes: the first may only learn the frame's shape and remake the picture, the
		// second fills it.
		for (var attempt = 0; attempt < 2; attempt++)
		{
			var want = picture?.PixelSize.Width ?? 0;
			var height = picture?.PixelSize.Height ?? 0;
			int status;
			// With no picture yet the host gets a null buffer and zero row bytes, so it can only
			// report the size it wants.
			if (picture is null) { status = Native.rd_camera_frame(_handle, IntPtr.Zero, 0, ref want, ref height, ref _serial); }
			else { using var lock_ = picture.Lock(); status = Native.rd_camera_frame(_handle, lock_.Address, lock_.RowBytes, ref want, ref height, ref _serial); }
			switch (status)
			{
				case 1: return true;
				// Status 2 means the picture's shape is wrong; want and height now hold the
				// frame's size.
				case 2:
					// A zero or negative size would make no usable bitmap, so the frame is
					// skipped.
					if (want <= 0 || height <= 0) { return false; }
					picture?.Dispose();
					picture = new WriteableBitmap(new PixelSize(want, height), new Vector(96, 96), Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Opaque);
					continue;
				// Any negative status ends the feed; -2 alone marks the device as denied.
				case < 0:
					broken = true;
					Denied = status == -2;
					return false;
				default:
					return false;
			}
		}
		return false;
	}

	public void Dispose()
	{
		if (_handle != IntPtr.Zero) { Native.rd_camera_close(_handle); _handle = IntPtr.Zero; }
	}
}
