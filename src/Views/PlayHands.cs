using Avalonia.Controls;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>The ways a play row, tile or card answers: play a file in its order, edit it, reveal it on
/// disk, the stars, the settings its written names are read with, the shared file menu with what it
/// acts on, the picks, and opening a row in the side pane (null where the page has no pane).</summary>
public sealed class PlayHands
{
    public PlayHands(Action<SavedFile, IReadOnlyList<SavedFile>> play, Action<SavedFile> edit, Action<string> reveal,
        Favorites stars, SettingsModel? settings, ContextMenu? openMenu,
        Action<SavedFile, IReadOnlyList<SavedFile>>? otherDay, FilePicks? picks, Action<PlayEntry>? open = null)
    {
        Play = play;
        Edit = edit;
        Reveal = reveal;
        Stars = stars;
        Names = settings;
        Menu = openMenu;
        Picking = otherDay;
        Picks = picks;
        Open = open;
    }

    public Action<SavedFile, IReadOnlyList<SavedFile>> Play { get; }
    public Action<SavedFile> Edit { get; }
    public Action<string> Reveal { get; }
    public Favorites Stars { get; }
    /// <summary>The settings that name the files (their written names are read with it).</summary>
    public SettingsModel? Names { get; }
    /// <summary>The shared file menu; shown together with <see cref="Picking"/>, which tells it the file.</summary>
    public ContextMenu? Menu { get; }
    public Action<SavedFile, IReadOnlyList<SavedFile>>? Picking { get; }
    public FilePicks? Picks { get; }
    public Action<PlayEntry>? Open { get; }
}
