namespace Garmeza.Gui.Views;

// Playback and editing state of the deck editor, compared by value.
public readonly record struct DeckEditorState(
    string View, bool Playing, double Speed, bool Muted, bool Fullscreen, bool Undo, bool Redo, bool Moments, double Volume = 1)
{
    // View "none", stopped, normal speed, nothing available, full volume.
    public static readonly DeckEditorState None = new("none", false, 1, false, false, false, false, false, 1);

    // The state as key=value lines, numbers formatted with the invariant culture.
    public string Payload() =>
        $"view={View}\nplaying={Said(Playing)}\nspeed={Speed.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}\n" +
        $"muted={Said(Muted)}\nfullscreen={Said(Fullscreen)}\nundo={Said(Undo)}\nredo={Said(Redo)}\n" +
        $"moments={Said(Moments)}\nvolume={Math.Round(Volume, 2).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}";

    // Lower-case true or false.
    private static string Said(bool value) => value ? "true" : "false";
}
