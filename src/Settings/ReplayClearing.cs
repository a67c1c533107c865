namespace Garmeza.Gui.Settings;

/// <summary>
/// The settings whose change clears what the replay holds: the replay's own video (the encoder
/// starts again with it) and where the replay is kept (memory or disk). Changing one of them is
/// asked about first, so the replay can be saved before it goes.
/// </summary>
public static class ReplayClearing
{
    public static bool Asks(string dottedKey) =>
        dottedKey.StartsWith("video.", System.StringComparison.Ordinal) || dottedKey == "replay.storage";
}
