using System;

namespace Garmeza.Gui.Linux;

/// <summary>
/// A trace of what the window and the window manager do to each other (placement, states, the band,
/// folds), for finding out why a desktop places the window where it does. On when the environment
/// has GARMEZA_WINDOW_TRACE=1; each line goes to standard error with the time it was said.
/// </summary>
public static class WindowTrace
{
    public static bool On { get; set; } = Environment.GetEnvironmentVariable("GARMEZA_WINDOW_TRACE") == "1";

    /// <summary>Says a line when the trace is on; nothing otherwise.</summary>
    public static void Say(string line)
    {
        if (!On) return;
        Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {line}");
    }
}
