using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Media;

// One event inside a clip, as the game's own capture reported it.
public readonly record struct GameEvent(
    double Seconds,
    EventKind Kind,
    string Id,          // the game's own identifier, kept as given
    string Detail,
    EventSide Side = EventSide.Unknown,
    string Who = "",    // whom the event involves - "" when nobody was named
    int Round = 0)      // the round the event belongs to
{
    /// <summary>
    /// These are declared again so that the default "" and 0 stay with the properties.
    /// </summary>
    public string Who { get; } = Who;
    public int Round { get; } = Round;
}
