using Garmeza.Gui.Media;

namespace Garmeza.Gui.Settings;

/// <summary>What comes after matching a game.</summary>
public enum GameRecorded
{
    /// <summary>
    /// OwnEntry is zero, the value an unset GameRecorded field holds.
    /// </summary>
    OwnEntry,
    AnyGame,
    Excluded,
    Off,
}
