using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Garmeza.Gui.Media;

/// <summary>
/// Reads a clip's pictures and sound without playing it — the timeline's waveform and the
/// export's per-codec check. Video still reaches the player's window; nothing here has one.
/// The heavy calls are synchronous: call them from a background thread.
/// </summary>
public static class Clips
{
    public static string LibraryFile { get; } = OperatingSystem.IsWindows() ? "garmeza_media.dll" : "libgarmeza_media.so";

    /// Whether the clip player was reachable, with the library's own word for why not when
    /// there is one. A library that does not exist is missing; a library that exists but
    /// predates one of its entries is out of date; one that is beside the app but cannot be
    /// opened is neither.
    public static PlayerTrouble Trouble(out string detail)
    {
        detail = "";
        try
        {
            // One touch apiece, so a library that predates any of it calls itself out of date
            // — pointers read as null and sizes read as zero, so none of these open anything.
            Native.rd_scene_layer_release(IntPtr.Zero);
            Native.rd_scene_hand_over(IntPtr.Zero, 0);
            Native.rd_scene_take(IntPtr.Zero);
            Native.rd_scene_fade_in(IntPtr.Zero, 0);
            Native.rd_scene_fade_out(IntPtr.Zero, 0, 0);
            Native.rd_camera_close(IntPtr.Zero);
            Native.rd_picture_read(IntPtr.Zero, null);
            var look = default(OverlayLook);
            Native.rd_clip_inputs(IntPtr.Zero, 0, IntPtr.Zero, ref look, 0, 0, 0, 0, 0);
            Native.rd_clip_open(IntPtr.Zero, 0, out _, null, 0);
            Native.rd_set_display_area(IntPtr.Zero, 0, 0, 0, 0);
            Native.rd_device_lost(IntPtr.Zero);
            return PlayerTrouble.None;
        }
        catch (DllNotFoundException error)
        {
            detail = error.Message;
            // When the file sits beside the app but would not load, the library is reported as
            // present but unopenable rather than missing.
            return Beside() ? PlayerTrouble.WillNotLoad : PlayerTrouble.Absent;
        }
        catch (EntryPointNotFoundException error)
        {
            detail = error.Message;
            return PlayerTrouble.OutOfDate;
        }
    }

    /// Whether the clip player was reachable. Synchronous.
    public static bool Available => Trouble(out _) == PlayerTrouble.None;

    private static bool Beside()
    {
        // Any failure while looking for the file counts as not there, which reports Missing.
        try { return File.Exists(Path.Combine(AppContext.BaseDirectory, LibraryFile)); }
        catch (Exception) { return false; }
    }

    public static ClipInfo? Probe(string path, out string error, out bool unfinished)
    {
        error = "";
        unfinished = false;
        try
        {
            // The native side writes its reason into this buffer, up to its 256-character
            // capacity.
            var reason = new StringBuilder(256);
            var code = Native.rd_probe(path, out var info, reason, reason.Capacity);
            if (code != 0)
            {
                error = reason.ToString();
                // A code of -2 marks the clip as unfinished rather than simply unreadable.
                unfinished = code == -2;
                return null;
            }
            return info;
        }
        catch (DllNotFoundException) { error = "player missing"; return null; }
    }

    /// Where the file's video picks up without reading every byte before them, in seconds.
    public static double[] Keyframes(string path)
    {
        try
        {
            // Two-call pattern: the first call, with no buffer, returns the count. The second may
            // report fewer entries, so the result is trimmed to the smaller of the two.
            var count = Native.rd_keyframes(path, null, 0);
            if (count <= 0) return Array.Empty<double>();
            var ns = new long[count];
            count = Native.rd_keyframes(path, ns, count);
            var seconds = new double[Math.Min(count, ns.Length)];
            // The native times are in nanoseconds: 1_500_000_000 becomes 1.5 seconds.
            for (var i = 0; i < seconds.Length; i++) seconds[i] = ns[i] / 1_000_000_000.0;
            return seconds;
        }
        catch (DllNotFoundException) { return Array.Empty<double>(); }
    }

    /// The marks the file carries, in seconds. Empty where it carries none.
    public static double[] Marks(string path)
    {
        try
        {
            var count = Native.rd_marks(path, null, 0);
            if (count <= 0) return Array.Empty<double>();
            var ns = new long[count];
            count = Native.rd_marks(path, ns, count);
            var seconds = new double[Math.Min(count, ns.Length)];
            for (var i = 0; i < seconds.Length; i++) seconds[i] = ns[i] / 1_000_000_000.0;
            return seconds;
        }
        catch (DllNotFoundException) { return Array.Empty<double>(); }
    }

    /// The captions carried in the file itself, as text. Null where they cannot be read.
    public static string CarriedCaptions(string path)
    {
        try
        {
            var size = Native.rd_carried_captions(path, null, 0);
            // A negative size means unreadable and gives null; a size of zero gives an empty
            // string, not null.
            if (size < 0) return null;
            var text = new byte[size];
            size = Native.rd_carried_captions(path, text, text.Length);
            // The clamp keeps a second answer larger than the first, or a negative one, inside the
            // buffer.
            return Encoding.UTF8.GetString(text, 0, Math.Clamp(size, 0, text.Length));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return null; }
    }

    /// What each of the file's audio tracks says of itself, in stream order. Empty where it
    /// says nothing.
    public static IReadOnlyList<AudioTrackSaid> AudioNames(string path)
    {
        try
        {
            var size = Native.rd_audio_names(path, null, 0);
            if (size <= 0) return Array.Empty<AudioTrackSaid>();
            var text = new byte[size];
            size = Native.rd_audio_names(path, text, text.Length);
            // Each line reads "name\tdescription\tflag". A missing description becomes "", and the
            // flag is false only when it is exactly "0". So "Mic\tvoice\t0" gives false, while
            // "Mic" alone gives true.
            return Encoding.UTF8.GetString(text, 0, Math.Clamp(size, 0, text.Length))
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split('\t'))
                .Select(parts => new AudioTrackSaid(parts[0], parts.Length > 1 ? parts[1] : "", parts.Length < 3 || parts[2] != "0"))
                .ToArray();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return Array.Empty<AudioTrackSaid>(); }
    }

    private static unsafe string Utf8(byte* text, int room)
    {
        // The text ends at the first zero byte, or at room bytes when no zero byte comes first.
        var length = 0;
        while (length < room && text[length] != 0) length++;
        return length == 0 ? "" : Encoding.UTF8.GetString(text, length);
    }

    /// The game events the file carries, in its own order, at seconds from its start. Empty
    /// where it carries none.
    public static IReadOnlyList<GameEvent> Events(string path)
    {
        try
        {
            var count = Native.rd_events(path, null, 0);
            if (count <= 0) return Array.Empty<GameEvent>();
            var raw = new RdEvent[count];
            count = Math.Min(count, Native.rd_events(path, raw, raw.Length));
            var events = new GameEvent[Math.Max(0, count)];
            for (var i = 0; i < events.Length; i++)
            {
                unsafe
                {
                    fixed (RdEvent* one = &raw[i])
                        events[i] = new GameEvent(one->WhenNs / 1_000_000_000.0, (EventKind)one->Kind,
                            Utf8(one->Id, 32), Utf8(one->Detail, 24), (EventSide)one->Side, Utf8(one->Who, 160), one->Round);
                }
            }
            return events;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return Array.Empty<GameEvent>(); }
    }

    /// One audio track's level over the clip, one peak per fraction of it.
    public static float[] Waveform(string path, int track, long durationNs, int buckets)
    {
        try
        {
            // Only a complete answer is kept; any other count gives an empty array. A negative
            // bucket count throws while allocating, and that exception is not caught here.
            var peaks = new float[buckets];
            return Native.rd_waveform(path, track, durationNs, peaks, buckets) == buckets ? peaks : Array.Empty<float>();
        }
        catch (DllNotFoundException) { return Array.Empty<float>(); }
    }

    /// Whether the system can decode this codec.
    public static bool CanDecode(int codec)
    {
        try { return Native.rd_can_decode(codec) != 0; }
        catch (DllNotFoundException) { return false; }
    }

    /// Whether these files can be joined into one.
    public static bool CanJoin(IReadOnlyList<string> paths)
    {
        try { return Native.rd_can_join(paths.ToArray(), paths.Count) != 0; }
        catch (DllNotFoundException) { return false; }
    }
}

/// Counts the calls still inside the object behind a gate, and holds its closing until the
/// last of them has answered. A call already inside may keep using the object — the close
/// waits for it rather than freeing under it. A call arriving once closing has been asked is
/// refused before it runs, and the close runs once the count is back at none.
public sealed class CloseGate
{
    private readonly object _lock = new();
    private Action _close;
    /// <summary>
    /// The context Close was asked from, captured so the close runs back on that thread rather than
    /// on a worker.
    /// </summary>
    private SynchronizationContext _closeOn;
    private int _inside;
    private bool _closing;

    public CloseGate(Action close)
    {
        _close = close;
    }

    /// Counts a call in, and says the close has not begun. False once it has: the call has
    /// not been counted, and must not touch the object.
    public bool TryEnter()
    {
        lock (_lock)
        {
            if (_closing) return false;
            _inside++;
            return true;
        }
    }

    /// Counts a call out. The last call out after closing was asked runs the close: here when
    /// it leaves on the context the close was asked from, or when none was, and posted to that
    /// context otherwise.
    public void Leave()
    {
        Action close = null;
        SynchronizationContext onto;
        lock (_lock)
        {
            if (--_inside == 0 && _closing)
            {
                close = _close;
                _close = null;
            }
            onto = _closeOn;
        }
        if (close == null) return;
        if (onto == null || onto == SynchronizationContext.Current)
        {
            close();
            return;
        }
        // Posted rather than waited on.
        onto.Post(_ => close(), null);
    }

    /// Stops the calls arriving, and closes once the last one inside has left it — at once
    /// when there is none, on the last one leaving when there are. Not waited on.
    public void Close()
    {
        Action closeNow = null;
        lock (_lock)
        {
            // A second Close is ignored, so the context captured by the first stands.
            if (_closing) return;
            _closing = true;
            _closeOn = SynchronizationContext.Current;
            if (_inside == 0)
            {
                closeNow = _close;
                _close = null;
            }
        }
        // Invoked after the lock is released, for the same reason as in Leave.
        closeNow?.Invoke();
    }
}

/// How a webcam picture is shown: its flips, its crop, its shape and corners, its border, and
/// its chroma key. Compared by its numbers, so an unchanged look is recognized.
public struct WebcamLook : IEquatable<WebcamLook>
{
    public int Flips;
    public float CropX, CropY, CropWidth, CropHeight;
    public int Shape;
    public float Radius;
    public float Border;
    public uint BorderRgb;
    public int Key;
    public uint KeyRgb;
    public float KeySimilarity, KeySmoothness, KeySpill;

    /// Nothing done to it — shown as it was taken, uncropped, with a white border colour and no key.
    public static WebcamLook AsItCame => new() { CropWidth = 1, CropHeight = 1, BorderRgb = 0xFFFFFF };

    /// <summary>
    /// Passing null clears every key field, not just Key. Two unkeyed looks therefore compare equal
    /// whatever key values they once held.
    /// </summary>
    public readonly WebcamLook Keyed(ChromaKey? key) => key is { } w ? this with
    {
        Key = 1, KeyRgb = w.Rgb, KeySimilarity = (float)w.Similarity,
        KeySmoothness = (float)w.Smoothness, KeySpill = (float)w.Spill
    } : this with { Key = 0, KeyRgb = 0, KeySimilarity = 0, KeySmoothness = 0, KeySpill = 0 };

    /// <summary>
    /// A Key of 0 means no chroma key, whatever the other key fields hold.
    /// </summary>
    public readonly ChromaKey? Screen => Key == 0 ? null : new ChromaKey(KeyRgb, KeySimilarity, KeySmoothness, KeySpill);

    /// How much of the picture the crop keeps — the larger side for shape 2 — or all of it
    /// where none is set.
    public readonly double Share
    {
        get
        {
            // With shape 2 the larger crop side counts: a crop of 0.5 by 0.8 gives 0.8. A crop of
            // zero or less counts as the whole picture, 1.
            var crop = Shape == 2 ? Math.Max(CropWidth, CropHeight) : CropWidth;
            return crop > 0 ? crop : 1;
        }
    }

    public readonly bool Equals(WebcamLook other) =>
        Flips == other.Flips && CropX.Equals(other.CropX) && CropY.Equals(other.CropY) &&
        CropWidth.Equals(other.CropWidth) && CropHeight.Equals(other.CropHeight) &&
        Shape == other.Shape && Radius.Equals(other.Radius) && Border.Equals(other.Border) &&
        BorderRgb == other.BorderRgb && Key == other.Key && KeyRgb == other.KeyRgb &&
        KeySimilarity.Equals(other.KeySimilarity) && KeySmoothness.Equals(other.KeySmoothness) &&
        KeySpill.Equals(other.KeySpill);

    public override readonly bool Equals(object obj) => obj is WebcamLook other && Equals(other);
    /// <summary>
    /// HashCode.Combine takes at most eight values, so the fourteen fields are hashed in nested
    /// groups.
    /// </summary>
    public override readonly int GetHashCode() =>
        HashCode.Combine(HashCode.Combine(Flips, CropX, CropY, CropWidth, CropHeight), Shape, Radius, Border,
            BorderRgb, HashCode.Combine(Key, KeyRgb, KeySimilarity, KeySmoothness, KeySpill));
    public static bool operator ==(WebcamLook left, WebcamLook right) => left.Equals(right);
    public static bool operator !=(WebcamLook left, WebcamLook right) => !left.Equals(right);
}

/// Owns a native handle to a still's edits, freed once on disposal.
public sealed class StillEdits : IDisposable
{
    private nint _handle;

    internal StillEdits(nint handle)
    {
        _handle = handle;
    }

    internal nint Handle => _handle;

    public void Dispose()
    {
        // The exchange lets only one caller see the live handle, so the handle is freed once even
        // when Dispose runs on two threads at the same time.
        var handle = Interlocked.Exchange(ref _handle, IntPtr.Zero);
        if (handle != IntPtr.Zero) Native.rd_still_edits_free(handle);
    }
}
