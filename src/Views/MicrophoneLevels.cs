namespace Garmeza.Gui.Views;

/// <summary>
/// The running host's live microphone level, shared with every page that
/// shows one.
/// </summary>
public static class MicrophoneLevels
{
    /// <summary>
    /// A plain counter with no locking; Watch and Unwatch are expected on one thread, and Unwatch
    /// never goes below zero.
    /// </summary>
    private static int _watchers;
    private static bool Open { set; get; } = true;

    /// <summary>Whether anything is currently watching.</summary>
    public static bool Watched => _watchers > 0;
    /// <summary>The latest published level.</summary>
    public static double Level { get; private set; }
    public static event Action? Changed;

    public static void Watch() => _watchers++;
    public static void Unwatch() => _watchers = Math.Max(0, _watchers - 1);

    /// <summary>Stores the latest level and raises Changed.</summary>
    public static void Publish(double level, bool open)
    {
        // Level and Open are set before Changed is raised, so handlers read the new values.
        Level = level;
        Open = open;
        Changed?.Invoke();
    }

    /// <summary>The widget's scale: level relative to the set volume, in
    /// decibels. Null when the volume or the level is zero or below.</summary>
    public static double? Decibels(double level, int volume)
    {
        // Volume is clamped to 0–100 and read as a gain; a level above the gain is capped at 1.0,
        // so the result is at most 0 dB. Example: level 0.25 at volume 50 gives 20·log10(0.5),
        // about -6.0 dB.
        double gain = Math.Clamp(volume, 0, 100) / 100.0;
        return gain <= 0 || level <= 0 ? null : 20.0 * Math.Log10(Math.Min(level / gain, 1.0));
    }
}
