using System;

namespace Garmeza.Gui.Media;

/// <summary>
/// Pictures of a clip at one size, read through the player library's filmstrip calls without
/// a player — the timeline's strip, posters and previews. Synchronous: use it off the UI thread.
/// </summary>
public sealed class StillReader : IDisposable
{
    IntPtr _film;

    /// <summary>The size every picture comes in: four bytes a pixel, BGRA.</summary>
    public int Width { get; }
    public int Height { get; }

    /// <summary>Whether the clip is HDR, as given to <see cref="Open"/> or asked of the library.</summary>
    public bool Hdr { get; }

    StillReader(IntPtr film, int width, int height, bool hdr)
    {
        _film = film; Width = width; Height = height; Hdr = hdr;
    }

    /// <summary>
    /// Opens the clip at <paramref name="path"/> for pictures of <paramref name="width"/> by
    /// <paramref name="height"/>; null where it does not open, has no picture, or there is no
    /// library. <paramref name="hdr"/>, when known, spares asking the library again.
    /// </summary>
    public static StillReader? Open(string path, int width, int height, bool? hdr = null)
    {
        try
        {
            var film = Native.rd_film_open(path, width, height);
            if (film == IntPtr.Zero) return null;
            return new StillReader(film, width, height, hdr ?? Native.rd_film_hdr(film, out _, out _) != 0);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) { return null; }
    }

    /// <summary>Whether the clip at <paramref name="path"/> is HDR; false where it cannot be told.</summary>
    public static bool IsHdr(string path)
    {
        // The smallest film there is: only its facts are read.
        using var reader = Open(path, 2, 2);
        return reader?.Hdr ?? false;
    }

    /// <summary>
    /// Writes the picture at <paramref name="seconds"/> into <paramref name="pixels"/>, rows
    /// <paramref name="stride"/> bytes apart. The time of the picture got, below 0 where it failed.
    /// </summary>
    public double Frame(double seconds, IntPtr pixels, int stride)
    {
        if (_film == IntPtr.Zero) return -1;
        return Native.rd_film_frame(_film, seconds, pixels, stride);
    }

    public void Dispose()
    {
        // Zeroed after closing, so a second Dispose does nothing.
        if (_film == IntPtr.Zero) return;
        Native.rd_film_close(_film);
        _film = IntPtr.Zero;
    }
}
