/*
 * Builds a modal card of settings for one readable game, and each control writes its own setting
 * the moment it changes. The constructor reads the current values through On and Value, then lays
 * out a master switch above one row per event kind, built by Row. The master switch saves the
 * game's enabled key and also enables or dims the whole panel of rows. Each row pairs a timeline
 * checkbox with an action drop-down, both keyed by the event kind's id.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garmeza.Gui.Settings;

using Language = Garmeza.Gui.Settings.Language;

namespace Garmeza.Gui.Views;

/// <summary>
/// One readable game's events: whether its events are read at all, and for each kind of moment
/// whether it is marked on the timeline (<c>game_events.&lt;id&gt;</c>) and what it does
/// (<c>game_event_actions.&lt;id&gt;</c>). Every change goes straight to the settings.
/// </summary>
public sealed class GameEventsCard : ModalCard
{
    private readonly ReadableGame _game;
    private readonly SettingsModel _settings;
    private readonly StackPanel _events = new() { Spacing = 4 };

    public GameEventsCard(ReadableGame game, SettingsModel settings)
    {
        _game = game;
        _settings = settings;
        Width = 560;

        // IsChecked is set in the initializer before the handler below is attached, so building
        // the card writes nothing back to the settings.
        var read = new ToggleSwitch { IsChecked = On(game.EnabledKey), OnContent = "", OffContent = "", MinWidth = 0 };
        AutomationProperties.SetName(read, Language.Of("Read this game's events"));
        read.IsCheckedChanged += (_, _) =>
        {
            _settings.Set(game.EnabledKey, read.IsChecked == true ? "true" : "false");
            // The rows stay editable only while the game is read, and 0.45 opacity shows that they
            // are inactive.
            _events.IsEnabled = read.IsChecked == true;
            _events.Opacity = _events.IsEnabled ? 1 : 0.45;
        };
        var readRow = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(read, Dock.Right);
        readRow.Children.Add(read);
        readRow.Children.Add(new TextBlock { Text = Language.Of("Read this game's events"), VerticalAlignment = VerticalAlignment.Center });

        foreach (var kind in game.Events)
            _events.Children.Add(Row(kind));
        // The handler runs only on later changes, so the panel's starting state is applied here
        // once the rows exist.
        _events.IsEnabled = read.IsChecked == true;
        _events.Opacity = _events.IsEnabled ? 1 : 0.45;

        var done = Primary(Language.Of("Done", "dismiss"), true);
        done.Click += (_, _) => Close();
        Build(game.Name, Scrolling(new StackPanel { Children = { readRow, _events } }), done, null, done);
    }

    /// <summary>One kind of moment: marked or not, its action, and its note under its name.</summary>
    private Control Row(GameEventType kind)
    {
        var marked = new CheckBox { IsChecked = On("game_events." + kind.Id), VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(marked, Language.Of(kind.Label));
        marked.IsCheckedChanged += (_, _) => _settings.Set("game_events." + kind.Id, marked.IsChecked == true ? "true" : "false");

        // The drop-down's items and its SelectedIndex share this list's order, so an index maps
        // straight back to an action id.
        var actions = GameEventCatalog.Actions;
        var chosen = _settings.Value("game_event_actions." + kind.Id);
        // An unknown stored id gives FindIndex -1, which Math.Max lifts to 0.
        var action = new ComboBox
        {
            ItemsSource = actions.Select(one => Language.Of(one.Label)).ToList(),
            // An unset or unknown action reads as none, the first.
            SelectedIndex = Math.Max(0, actions.ToList().FindIndex(one => one.Id.Equals(chosen, StringComparison.OrdinalIgnoreCase))),
            MinWidth = 170,
            VerticalAlignment = VerticalAlignment.Center,
        };
        action.SelectionChanged += (_, _) =>
        {
            // When the selection is cleared the index is -1, and nothing is written.
            if (action.SelectedIndex >= 0)
                _settings.Set("game_event_actions." + kind.Id, actions[action.SelectedIndex].Id);
        };

        var words = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0) };
        words.Children.Add(new TextBlock { Text = Language.Of(kind.Label) });
        // An event kind with an empty note shows only its label.
        if (kind.Note.Length > 0)
            words.Children.Add(new TextBlock { Text = Language.Of(kind.Note), FontSize = 12, Foreground = Palette.TextSecondary, TextWrapping = TextWrapping.Wrap });

        var row = new DockPanel { Margin = new Thickness(0, 2) };
        DockPanel.SetDock(marked, Dock.Left);
        DockPanel.SetDock(action, Dock.Right);
        // Both docked controls are added before the words, so the last child, the words, fills the
        // space between them.
        row.Children.Add(marked);
        row.Children.Add(action);
        row.Children.Add(words);
        return row;
    }

    /// <summary>Any value other than "true", in any case, reads as off.</summary>
    private bool On(string key) => _settings.Value(key).Equals("true", StringComparison.OrdinalIgnoreCase);
}
