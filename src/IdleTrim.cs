using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Garmeza.Gui;

/// <summary>
/// Gives memory back once the program has sat idle: a blocking, compacting collection when the
/// foreground has been untouched for half a minute and the heap holds enough that is not live
/// data - once per lull, and again only after ten minutes.
/// </summary>
public static class IdleTrim
{
    /// <summary>
    /// True when a sweep is allowed.
    /// </summary>
    public static bool On { get; set; }

    public static Func<long> Now { get; } = () => Environment.TickCount64;

    /// <summary>
    /// Returns before the collection has run; a caller sees only that one was queued.
    /// </summary>
    public static Action Collect { get; } = () =>
    {
        // On a pool thread, so the tick that asked for it is not held up by the collection.
        ThreadPool.QueueUserWorkItem(_ => GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true));
    };

    /// <summary>When the foreground was last in use.</summary>
    private static long _touched = Environment.TickCount64;

    /// <summary>When the last sweep was taken.</summary>
    private static long _trimmed;

    /// <summary>True once a sweep has been taken for the current lull - so a heap that stays high
    /// is swept once, not on every tick after the first.</summary>
    private static bool _sinceTouch;

    public static void Touched()
    {
        _touched = Now();
        _sinceTouch = false;
    }

    /// <summary>True when a sweep was taken.</summary>
    public static bool Tick(bool busy, long held, long? idleMs = null)
    {
        var now = Now();

        // Input more recent than the last touch, given as milliseconds of idle time, moves the
        // touch forward to when that input was.
        if (idleMs is { } age && now - age > _touched)
        {
            _touched = now - age;
            _sinceTouch = false;
        }

        // With _sinceTouch set the wait is ten minutes from the last sweep, so a long lull may be
        // swept again every ten minutes.
        if (!On || busy || now - _touched < 30_000 || held < 32 * 1024 * 1024 || _sinceTouch && now - _trimmed < 10 * 60_000)
        {
            return false;
        }

        _sinceTouch = true;
        _trimmed = now;
        Collect();
        return true;
    }

    public static long Held()
    {
        var info = GC.GetGCMemoryInfo();
        // Committed bytes less the live heap, taking fragmentation as not live: 300 MB committed
        // over a 200 MB heap with 20 MB fragmented leaves 120 MB.
        return info.TotalCommittedBytes - (info.HeapSizeBytes - info.FragmentedBytes);
    }

    [DllImport("user32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern bool GetLastInputInfo(ref LastInput input);

    /// <summary>
    /// Milliseconds since the user last gave the session input; null when that cannot be asked.
    /// </summary>
    public static long? SinceInput()
    {
        // The API reads cbSize to know the struct's version; it has to be set before the call.
        var input = new LastInput { cbSize = (uint)Marshal.SizeOf<LastInput>() };
        if (!GetLastInputInfo(ref input))
        {
            return null;
        }

        // Both are the 32-bit tick count: the difference is taken modulo 2^32, so a wrap of
        // the timer in between still gives the elapsed milliseconds.
        return unchecked((long)(uint)(Environment.TickCount - input.dwTime));
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInput
    {
        public uint cbSize;
        public uint dwTime;
    }
}
