/*
 * Lets the user change per-game settings for a single recording or replay run without touching the
 * saved defaults. Refresh rebuilds one row per catalog setting, grouped under headings. Each row's
 * editor reports edits into a shared overrides dictionary, which keeps only values that differ
 * from the inherited default. Run exposes that dictionary as Result, and Cancel sets Result to
 * null, so a caller can tell a cancelled dialog from a run with no overrides.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed class SessionSettingsWindow : Window
{
    private readonly SettingsModel _defaults;
    /// <summary>
    /// Keyed by dotted setting key with ordinal comparison, and holds only values that differ
    /// case-insensitively from the default, so an empty dictionary means every setting follows the
    /// defaults.
    /// </summary>
    private readonly Dictionary<string, string> _overrides = new(StringComparer.Ordinal);
    /// <summary>
    /// BuildContent wraps this same instance in the scroller, so Refresh can swap its children
    /// without rebuilding the rest of the window.
    /// </summary>
    private readonly StackPanel _rows = new() { Spacing = 2 };

    public SessionSettingsWindow(SettingsModel defaults, bool forRecording)
    {
        _defaults = defaults;
        Title = forRecording ? "Record with options" : "Start replay with options";
        Width = 560;
        Height = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        var useDefaults = new Button { Content = "Use defaults for everything" };
        useDefaults.Click += (_, _) =>
        {
            // With nothing overridden every row already shows its default, so the rebuild is
            // skipped.
            if (_overrides.Count == 0) return;
            _overrides.Clear();
            // Rebuilding recreates each editor from the now-empty overrides, so every row shows
            // its inherited value and hides its rollback button.
            Refresh();
        };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 90 };
        cancel.Click += (_, _) =>
        {
            Result = null;
            Close();
        };
        var run = new Button { Content = "Run", IsDefault = true, MinWidth = 90 };
        run.Click += (_, _) =>
        {
            // Result is the live dictionary itself, not a copy.
            Result = _overrides;
            Close();
        };

        Refresh();
        Content = BuildContent(useDefaults, cancel, run, forRecording);
    }

    /// <summary>
    /// Stays null until Run is clicked, so closing the window by any other route reads as a cancel.
    /// </summary>
    public IReadOnlyDictionary<string, string>? Result { get; private set; }

    private void Refresh()
    {
        _rows.Children.Clear();
        var section = "";
        foreach (var setting in SettingCatalog.PerGameSettings)
        {
            var heading = SettingCatalog.PerGameHeading(setting);
            // A heading is added whenever it differs from the previous setting's, so settings
            // sharing a heading must be adjacent in the catalog or that heading appears twice.
            if (heading != section)
            {
                section = heading;
                // The first heading gets no top margin and later ones get 18 to separate the
                // groups.
                _rows.Children.Add(new TextBlock
                {
                    Text = heading,
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold,
                    Opacity = 0.6,
                    Margin = new Thickness(0, _rows.Children.Count == 0 ? 0 : 18, 0, 6),
                });
            }

            _rows.Children.Add(BuildRow(setting));
        }
    }

    private Control BuildContent(Button clear, Button cancel, Button run, bool forRecording)
    {
        var scroller = new ScrollViewer
        {
            Content = _rows,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Padding = new Thickness(0, 0, 26, 0),
        };

        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        var note = new TextBlock
        {
            Text = "Anything you change here applies to this " +
                (forRecording ? "recording" : "run of the replay") +
                " only, and is forgotten when it ends. Everything you leave alone follows your normal settings.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.7,
            Margin = new Thickness(0, 0, 0, 16),
        };
        Grid.SetRow(note, 0);
        layout.Children.Add(note);

        Grid.SetRow(scroller, 1);
        layout.Children.Add(scroller);

        var buttons = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Margin = new Thickness(0, 16, 0, 0),
        };
        clear.HorizontalAlignment = HorizontalAlignment.Left;
        Grid.SetColumn(clear, 0);
        buttons.Children.Add(clear);
        cancel.Margin = new Thickness(0, 0, 8, 0);
        Grid.SetColumn(cancel, 1);
        buttons.Children.Add(cancel);
        Grid.SetColumn(run, 2);
        buttons.Children.Add(run);
        Grid.SetRow(buttons, 2);
        layout.Children.Add(buttons);

        return new Border { Padding = new Thickness(20), Child = layout };
    }

    private Control BuildRow(SettingDescriptor setting)
    {
        var key = setting.DottedKey;
        var inherited = _defaults.Value(key);
        // The override wins if present, otherwise the inherited default; after a reset this is
        // always the default.
        var current = _overrides.GetValueOrDefault(key, inherited);

        var label = new TextBlock { Text = setting.Label, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        var (rollback, rollbackButton) = SettingRow.Rollback();

        Control? editor = null;
        // Declared before assignment so the rollback click handler can capture it. Typing a value
        // equal to the default, even in different case such as "TRUE" for "true", removes the
        // override instead of storing it.
        editor = BuildEditor(setting, current, value =>
        {
            if (string.Equals(value, inherited, StringComparison.OrdinalIgnoreCase))
            {
                _overrides.Remove(key);
                rollbackButton.IsVisible = false;
            }
            else
            {
                _overrides[key] = value;
                rollbackButton.IsVisible = true;
            }
        });
        // Set from the dictionary rather than the callback because the editors above report no
        // change while being built.
        rollbackButton.IsVisible = _overrides.ContainsKey(key);
        // Writes the inherited value into the editor rather than editing the dictionary directly.
        rollbackButton.Click += (_, _) => SettingRow.Write(setting, editor!, inherited);

        // The label takes the remaining width, while the rollback button and editor size to their
        // content.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Margin = new Thickness(0, 4, 0, 4),
        };
        Grid.SetColumn(label, 0);
        row.Children.Add(label);
        Grid.SetColumn(rollback, 1);
        row.Children.Add(rollback);
        Grid.SetColumn(editor!, 2);
        row.Children.Add(editor!);
        return row;
    }

    private Control BuildEditor(SettingDescriptor setting, string current, Action<string> changed)
    {
        switch (setting.Kind)
        {
            case SettingKind.Boolean:
            {
                // Any string other than "true" in any case, including an empty one, shows as off.
                // The empty contents hide the on and off captions.
                var toggle = new ToggleSwitch
                {
                    IsChecked = current.Equals("true", StringComparison.OrdinalIgnoreCase),
                    OnContent = "",
                    OffContent = "",
                };
                toggle.IsCheckedChanged += (_, _) =>
                    changed(toggle.IsChecked == true ? "true" : "false");
                return toggle;
            }
            case SettingKind.Choice:
            {
                var choices = setting.Choices;
                var combo = new ComboBox
                {
                    ItemsSource = choices.Select(choice => choice.Label).ToList(),
                    Width = 180,
                };
                // If current matches no choice value, the combo keeps its default index of -1 and
                // shows no selection.
                for (var index = 0; index < choices.Count; index++)
                {
                    if (string.Equals(choices[index].Value, current, StringComparison.OrdinalIgnoreCase))
                    {
                        combo.SelectedIndex = index;
                        break;
                    }
                }
                combo.SelectionChanged += (_, _) =>
                {
                    // Skips the -1 index a cleared selection produces, which would otherwise index
                    // outside the choices list.
                    if (combo.SelectedIndex >= 0)
                        changed(choices[combo.SelectedIndex].Value);
                };
                return combo;
            }
            default:
            {
                // Integer-only parsing means "abc" or "2.5" both fall back to Minimum.
                var spinner = new NumericUpDown
                {
                    Minimum = (decimal)setting.Minimum,
                    Maximum = (decimal)setting.Maximum,
                    Increment = (decimal)setting.Step,
                    FormatString = "0",
                    Width = 180,
                    Value = decimal.TryParse(current, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : (decimal)setting.Minimum,
                };
                // The value is truncated to an int, so 7.9 is reported as "7".
                spinner.ValueChanged += (_, _) =>
                {
                    // An empty field has no value, and that state is not reported as a value.
                    if (spinner.Value is decimal value)
                        changed(((int)value).ToString(CultureInfo.InvariantCulture));
                };
                Chrome.LeaveFieldOnEnterOrEscape(spinner);
                return spinner;
            }
        }
    }
}
