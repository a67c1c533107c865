using System.Runtime.InteropServices;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using static Garmeza.Gui.Media.Native;

namespace Garmeza.Gui.Media;

/// <summary>
/// One stretch of a source's inputs, from..to in seconds from the clip's start, on a row, with a label.
/// </summary>
public readonly record struct InputStretch(double From, double To, int Row, string Label)
{
    public int Row { get; } = Row;
    public string Label { get; } = Label;
}

/// <summary>
/// How and where the input overlay is drawn over a clip.
/// </summary>
public readonly record struct OverlaySettings(OverlayLook Look, bool AutoShape, int Controller, int Size,
    double Left, double Bottom, double? Pitch = null)
{
    public OverlayLook Look { get; } = Look;
    public bool AutoShape { get; } = AutoShape;
    public int Controller { get; } = Controller;
    public int Size { get; } = Size;
}

/// <summary>
/// The inputs recorded with a clip, read through the native core.
/// </summary>
public sealed class ClipPresses : IDisposable
{
    IntPtr _handle;

    internal IntPtr Handle => _handle;

    /// <summary>The clip's width and height.</summary>
    public int Width { get; }
    public int Height { get; }

    ClipPresses(IntPtr handle, int width, int height) { _handle = handle; Width = width; Height = height; }

    /// <summary>The inputs of a clip that has none: no handle, nothing to close.</summary>
    public static ClipPresses NoPresses { get; } = new(IntPtr.Zero, 0, 0);

    /// <summary>
    /// Opens the inputs of the clip at <paramref name="path" />, or null where there are none to read;
    /// <paramref name="found" /> says which.
    /// </summary>
    public static ClipPresses? Open(string path, out Found found)
    {
        found = Found.Unreadable;
        try
        {
            InputOverlay.GiveFont();
            var handle = rd_inputs_open(path, out var state_found, out var width, out var height);
            // The core's found code is mapped onto Found; any code it does not name is taken as
            // unreadable.
            found = state_found switch
            {
                1 => Found.Ready,
                0 => Found.None,
                -1 => Found.Elsewhere,
                _ => Found.Unreadable,
            };
            // found can say Ready or Elsewhere while the handle is still zero; callers get null
            // and read found for why.
            return handle == IntPtr.Zero ? null : new ClipPresses(handle, width, height);
        }
        catch (Exception x) when (x is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            return null;  // the native core is missing or does not match
        }
    }

    /// <summary>The look last worked out, and the settings it was worked out for.</summary>
    OverlayLook _looked;
    OverlaySettings? _lookedFor;

    /// <summary>The look the core makes of <paramref name="settings" /> for this clip, remembered for the
    /// settings last asked.</summary>
    public OverlayLook LookOf(OverlaySettings settings)
    {
        // Only the last settings are remembered, so switching between two settings works the look
        // out anew each time.
        if (_lookedFor is { } looked_for && looked_for.Equals(settings))
            return _looked;

        var look = settings.Look;

        // The core may change look in place, filling in what AutoShape and the controller decide.
        try { rd_inputs_look(_handle, ref look, settings.AutoShape ? 1 : 0, settings.Controller); }
        // without the core the settings' own look is used
        catch (Exception x) when (x is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) { }

        _lookedFor = settings;
        _looked = look;
        return look;
    }

    /// <summary>The stretches of one source, <paramref name="device" />, in seconds from the clip's start.
    /// </summary>
    public IReadOnlyList<InputStretch> Stretches(int device)
    {
        try
        {
            // Called first with no array to learn the count, then again to fill it.
            var count = rd_inputs_stretches(_handle, device, null, 0);
            if (count <= 0) return Array.Empty<InputStretch>();

            var raw = new RdInputsStretch[count];
            // The second call may return fewer than the first, if the stretches changed between
            // calls, so the smaller count is used.
            count = Math.Min(count, rd_inputs_stretches(_handle, device, raw, raw.Length));
            var stretches = new InputStretch[count];
            for (var i = 0; i < count; i++)
                stretches[i] = new InputStretch(raw[i].From / 1e9, raw[i].To / 1e9, raw[i].Row, raw[i].Label);

            return stretches;
        }
        catch (Exception x) when (x is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            return Array.Empty<InputStretch>();
        }
    }

    /// <summary>Where the overlay sits over the clip's own frame, as fractions of its width and height.
    /// </summary>
    public (double X, double Y, double Width, double Height)? PlaceOf(OverlaySettings settings) =>
        PlaceOn(settings, Width, Height, Height);

    /// <summary>
    /// Where the overlay sits over a frame of <paramref name="width" />&#215;<paramref name="height" />,
    /// as fractions of it; null where it has no size.
    /// </summary>
    /// <param name="side">The size the overlay is measured against.</param>
    public (double X, double Y, double Width, double Height)? PlaceOn(OverlaySettings settings,
        double width, double height, double side)
    {
        if (width <= 0 || height <= 0 || side <= 0) return null;

        var (left, top, wide, tall, _) = InputOverlay.Place(
            LookOf(settings), settings.Size, settings.Left, settings.Bottom, width, height,
            settings.Pitch, side);
        // Written with negation so that a NaN width or height also gives null.
        if (!(wide > 0) || !(tall > 0)) return null;

        // A 192 wide overlay at left 96 over a 1920 frame gives X 0.05 and Width 0.1.
        return (left / width, top / height, wide / width, tall / height);
    }

    /// <summary>What opening a clip's inputs found.</summary>
    public enum Found { Elsewhere = -1, Unreadable = -2, None = 0, Ready = 1 }

    public void Dispose()
    {
        if (_handle == IntPtr.Zero) return;
        try { rd_inputs_close(_handle); }
        catch (Exception x) when (x is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) { }
        // Zeroed after closing, so a second Dispose returns at the check above instead of closing
        // the handle twice.
        _handle = IntPtr.Zero;
    }
}

/// One stretch as the native core hands it over.
[StructLayout(LayoutKind.Sequential)]
struct RdInputsStretch
{
    public long From;          // nanoseconds from the clip's start
    public long To;
    public int Row;
    /// <summary>
    /// The size must match the core's struct, or every stretch after the first is read from the
    /// wrong place.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 120)]
    public byte[] LabelBytes;  // UTF-8, ended by a zero byte

    public readonly string Label
    {
        get
        {
            if (LabelBytes is null) return "";
            var end = Array.IndexOf(LabelBytes, (byte)0);
            // A label filling all 120 bytes with no zero byte is read whole.
            return System.Text.Encoding.UTF8.GetString(LabelBytes, 0, end < 0 ? LabelBytes.Length : end);
        }
    }
}
