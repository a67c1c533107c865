/*
 * Lets the user give one entry its own values for the per-game settings, which are kept as strings
 * in the entry's Overrides dictionary under each setting's dotted key. Refresh rebuilds one row
 * per catalog setting under group headings. BuildRow wires each row's tick, rollback button and an
 * editor from BuildEditor. Editors report their values as strings, and a row stores them only
 * while its key is in Overrides. Each change to Overrides is followed by the changed callback.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>Per-entry settings. A tick means that entry keeps its own copy of the setting
/// and ignores the Settings window until unticked.</summary>
public sealed class GameSettingsWindow : Window
{
    /// <summary>
    /// The entry whose Overrides dictionary this window edits in place.
    /// </summary>
    private readonly GameListEntry _entry;
    /// <summary>
    /// Source of each setting's inherited value, shown while the setting is unticked.
    /// </summary>
    private readonly SettingsModel _defaults;
    /// <summary>
    /// Run after each change to Overrides.
    /// </summary>
    private readonly Action _changed;
    /// <summary>
    /// Emptied and refilled by Refresh; BuildContent places it inside the scroll viewer.
    /// </summary>
    private readonly StackPanel _rows = new() { Spacing = 2 };

    public GameSettingsWindow(GameListEntry entry, SettingsModel defaults, string title, Action changed)
    {
        _entry = entry;
        _defaults = defaults;
        _changed = changed;
        Title = "Settings for " + title;
        Width = 560;
        Height = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        var clear = new Button { Content = "Use defaults for everything" };
        var done = new Button { Content = "Done", IsDefault = true, MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
        clear.Click += (_, _) =>
        {
            // With nothing overridden there is nothing to clear, so neither the callback nor a
            // rebuild is needed.
            if (_entry.Overrides.Count == 0)
            {
                return;
            }
            _entry.Overrides.Clear();
            _changed();
            // The existing rows hold their old state in closures, so they are rebuilt to show the
            // inherited values again.
            Refresh();
        };
        done.Click += (_, _) => Close();

        Refresh();
        Content = BuildContent(clear, done);
    }

    private void Refresh()
    {
        _rows.Children.Clear();
        // A heading is added each time a setting's heading differs from the one before it, so
        // settings sharing a heading must be next to each other in the catalog to appear as one
        // group.
        var lastSource = "";
        foreach (var s in SettingCatalog.PerGameSettings)
        {
            var source = SettingCatalog.PerGameHeading(s);
            if (source != lastSource)
            {
                lastSource = source;
                _rows.Children.Add(new TextBlock
                {
                    Text = source,
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold,
                    Opacity = 0.6,
                    Margin = new Thickness(0, _rows.Children.Count == 0 ? 0 : 18, 0, 6),
                });
            }
            _rows.Children.Add(BuildRow(s));
        }
    }

    private Control BuildContent(Button clear, Button done)
    {
        // The list scrolls; the way out of it does not, and the note says what a tick is for.
        var scroll = new ScrollViewer { Content = _rows, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Padding = new Thickness(0, 0, 26, 0) };
        // The note and footer take only the height they need and the scroll viewer gets the rest,
        // so the buttons stay in view however long the list is.
        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        var note = new TextBlock
        {
            Text = "Ticked settings apply only to this entry. Everything else follows your normal settings, including any change you make to them later.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.7,
            Margin = new Thickness(0, 0, 0, 16),
        };
        Grid.SetRow(note, 0);
        layout.Children.Add(note);
        Grid.SetRow(scroll, 1);
        layout.Children.Add(scroll);

        // The star column takes the spare width, which keeps "Done" at the right edge and the
        // clear button at the left.
        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 16, 0, 0) };
        Grid.SetColumn(clear, 0);
        clear.HorizontalAlignment = HorizontalAlignment.Left;
        footer.Children.Add(clear);
        Grid.SetColumn(done, 1);
        footer.Children.Add(done);
        Grid.SetRow(footer, 2);
        layout.Children.Add(footer);

        return new Border { Padding = new Thickness(20), Child = layout };
    }

    private Control BuildRow(SettingDescriptor setting)
    {
        var key = setting.DottedKey;
        var overridden = _entry.Overrides.ContainsKey(key);
        // Read once when the row is built; the rollback button compares against this value and
        // restores it.
        var inherited = _defaults.Value(key);
        // The editor starts with the entry's own value if it has one, otherwise with the inherited
        // value.
        var value = overridden ? _entry.Overrides[key] : inherited;

        var tick = new CheckBox { IsChecked = overridden, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        ToolTip.SetTip(tick, "Give this entry its own value");

        var label = new TextBlock { Text = setting.Label, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        var (rollbackCell, rollback) = SettingRow.Rollback();

        Control editor = null!;
        editor = BuildEditor(setting, value, current =>
        {
            // Edits reach Overrides only while the key is present, that is while ticked; otherwise
            // only the rollback button's visibility is updated.
            if (_entry.Overrides.ContainsKey(key))
            {
                _entry.Overrides[key] = current;
                _changed();
            }
            // Comparison ignores case, so "True" and "true" count as equal and the button stays
            // hidden.
            rollback.IsVisible = tick.IsChecked == true && !string.Equals(current, inherited, StringComparison.OrdinalIgnoreCase);
        });
        // The editor stays disabled until the tick is set.
        editor.IsEnabled = overridden;
        rollback.IsVisible = overridden && !string.Equals(value, inherited, StringComparison.OrdinalIgnoreCase);
        // Puts the inherited value back into the editor rather than removing the override.
        rollback.Click += (_, _) => SettingRow.Write(setting, editor, inherited);

        tick.IsCheckedChanged += (_, _) =>
        {
            var on = tick.IsChecked == true;
            editor.IsEnabled = on;
            if (on)
            {
                // Ticking stores whatever the editor currently shows, so the value the user saw
                // becomes the entry's own.
                _entry.Overrides[key] = SettingRow.Read(setting, editor, value);
            }
            else
            {
                // Unticking drops the override, but the editor keeps showing its last value and is
                // not reset to the inherited one.
                _entry.Overrides.Remove(key);
            }
            rollback.IsVisible = on && !string.Equals(SettingRow.Read(setting, editor, value), inherited, StringComparison.OrdinalIgnoreCase);
            _changed();
        };

        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            Margin = new Thickness(0, 3, 0, 3),
        };
        Grid.SetColumn(tick, 0);
        row.Children.Add(tick);
        Grid.SetColumn(label, 1);
        row.Children.Add(label);
        Grid.SetColumn(rollbackCell, 2);
        row.Children.Add(rollbackCell);
        Grid.SetColumn(editor, 3);
        row.Children.Add(editor);
        return row;
    }

    private static Control BuildEditor(SettingDescriptor setting, string value, Action<string> onChanged)
    {
        switch (setting.Kind)
        {
            case SettingKind.Boolean:
            {
                // Only "true", in any case, turns the switch on. Every other string turns it off,
                // and it always reports lowercase "true" or "false". Setting IsChecked before the
                // handler is attached keeps the initial value from being reported.
                var toggle = new ToggleSwitch { IsChecked = value.Equals("true", StringComparison.OrdinalIgnoreCase), OnContent = "", OffContent = "" };
                toggle.IsCheckedChanged += (_, _) => onChanged(toggle.IsChecked == true ? "true" : "false");
                return toggle;
            }
            case SettingKind.Choice:
            {
                // Labels are shown, but the matching Value is what gets reported.
                var choices = setting.Choices ?? [];
                var combo = new ComboBox { ItemsSource = choices.Select(c => c.Label).ToList(), Width = 180 };
                var selected = SettingRow.IndexOfChoice(choices, value);
                // A stored value that matches no choice shows the first choice. The index is set
                // before the handler is attached, so this is not reported as a change.
                combo.SelectedIndex = selected >= 0 ? selected : 0;
                combo.SelectionChanged += (_, _) =>
                {
                    // Guards against SelectedIndex being -1 when the selection is cleared.
                    if (combo.SelectedIndex >= 0 && combo.SelectedIndex < choices.Count)
                    {
                        onChanged(choices[combo.SelectedIndex].Value);
                    }
                };
                return combo;
            }
            default:
            {
                var box = new NumericUpDown
                {
                    Minimum = setting.Minimum,
                    Maximum = setting.Maximum,
                    Increment = setting.Step,
                    FormatString = "0",
                    Width = 180,
                    Value = long.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : setting.Minimum,
                };
                box.ValueChanged += (_, _) =>
                {
                    // A cleared box has a null Value and reports nothing.
                    if (box.Value is { } v)
                    {
                        // The cast drops any fraction, so 2.7 is reported as "2", written with
                        // invariant culture.
                        onChanged(((long)v).ToString(System.Globalization.CultureInfo.InvariantCulture));
                    }
                };
                return box;
            }
        }
    }
}
