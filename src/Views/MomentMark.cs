/*
 * Lists the marks a moment can carry, from generic events to match, round and game-specific ones.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Garmeza.Gui.Media;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public enum MomentMark
{
    /// <summary>
    /// None is zero, so an unset mark reads as None.
    /// </summary>
    None,
    Kill,
    Death,
    Assist,
    Objective,
    Mvp,
    Ace,
    MatchStart,
    MatchEnd,
    Victory,
    Defeat,
    RoundStart,
    RoundEnd,
    Halftime,
    Bomb,
    Headshot,
    Pentakill,
    Dragon,
    Baron,
    Turret,
    Herald,
    Voidgrubs,
    Goal,
    Save,
    Demolition,
    Crossbar,
    Shot,
    Overtime,
    Inhibitor,
    Marker,
}
