using System;
using System.IO;
using Avalonia.Platform;

namespace Garmeza.Gui.Media;

// A managed handle on the native input overlay engine. Every call into the native library
// tolerates the library or its entry points being absent and falls back to an empty result.
public sealed class InputOverlay : IDisposable
{
    private nint _handle;
    private static bool _fontGiven;

    private InputOverlay(nint handle) => _handle = handle;

    /// <summary>One overlay engine, or null when the native library isn't present.</summary>
    public static InputOverlay Open()
    {
        try
        {
            // The font goes in before the first engine opens, so the engine has it from its first
            // frame.
            GiveFont();
            // 0 means the engine couldn't start; no wrapper is made then, so callers get null just
            // as when the library is missing.
            nint handle = Native.rd_overlay_open();
            return handle == 0 ? null : new InputOverlay(handle);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) { return null; }
    }

    /// <summary>Hands the bundled font to the engine, once per process.</summary>
    internal static void GiveFont()
    {
        if (_fontGiven) return;
        // Set before the attempt, so a missing asset or a failing native call is never retried in
        // this process.
        _fontGiven = true;
        try
        {
            using var stream = AssetLoader.Open(new Uri("avares://GARMEZA GUI/Assets/Fonts/InterVariable.ttf"));
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            byte[] bytes = memory.ToArray();
            Native.rd_overlay_font(bytes, bytes.Length);
        }
        catch (Exception) { }
    }

    /// <summary>The size of the box one look fills, as rd_overlay_extent reports it.</summary>
    public static (double Width, double Height) Extent(OverlayLook look)
    {
        try
        {
            Native.rd_overlay_extent(ref look, out var width, out var height);
            return (width, height);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) { return (0d, 0d); }
    }

    /// <summary>The pitch one look draws at for the given size.</summary>
    public static double Pitch(OverlayLook look, int size)
    {
        try { return Native.rd_overlay_pitch(ref look, size); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) { return 0d; }
    }

    /// <summary>Where a tile of this look lands inside a width x height area when parked at the
    /// given left/bottom fractions, kept inside the area, with its size and the scale it draws at.</summary>
    public static (double X, double Y, double Width, double Height, double Pitch) Place(
        OverlayLook look, int size, double left, double bottom,
        double width, double height, double? pitch = null, double? side = null)
    {
        // The pitch is a fraction of the side, which defaults to the area height. For example,
        // pitch 0.05 on a 1080-high area gives 54.
        double pit = (pitch ?? Pitch(look, size)) * (side ?? height);
        var (w, h) = Extent(look);
        double boxW = w * pit, boxH = h * pit;
        // Math.Max keeps the upper bound from going below 0 when the box is wider than the area,
        // since Math.Clamp throws if max < min. An oversized box is pinned to the left edge.
        double x = Math.Clamp(left * width, 0, Math.Max(0, width - boxW));
        // The bottom fraction counts up from the lower edge, while y counts down from the top. For
        // example, with height 1000, bottom 0.1 and boxH 50, y is 1000 - 100 - 50 = 850.
        double y = Math.Clamp(height - bottom * height - boxH, 0, Math.Max(0, height - boxH));
        return (x, y, boxW, boxH, pit);
    }

    public static bool Iso()
    {
        try { return Native.rd_overlay_iso() != 0; }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) { return false; }
    }

    /// <summary>Draws one demo frame of this look into the given pixel buffer.</summary>
    public bool Demo(OverlayLook look, double t, double dt, nint pixels, int width, int height, int stride,
        double x, double y, double pitch, bool late = false)
    {
        // After Dispose the handle is 0, so a late draw returns false and doesn't reach the native
        // library.
        if (_handle == 0) return false;
        try { return Native.rd_overlay_demo(_handle, ref look, t, dt, pixels, width, height, stride, (float)x, (float)y, (float)pitch, late ? 1 : 0) == 0; }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) { return false; }
    }

    public void Dispose()
    {
        if (_handle == 0) return;
        try { Native.rd_overlay_close(_handle); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) { }
        // The handle is cleared even if the close call failed, so a second Dispose is a no-op.
        _handle = 0;
    }
}
