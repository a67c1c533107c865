using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.VisualTree;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>Builds the settings rows and their editors, and reads and writes their values.</summary>
public static class SettingRow
{
    private static readonly ConditionalWeakTable<Control, StrongBox<double>> Columns = new();

    public static readonly Thickness RowMargin = new(0, 3, 0, 3);

    public static string Said(object? item) => item switch
    {
        string text => text,
        ContentControl { Content: string text } => text,
        ContentControl { Content: TextBlock called } => called.Text ?? "",
        TextBlock shown => shown.Text ?? "",
        AudioInput input when input.Detail.Length > 0 => input.Name + "  " + input.Detail,
        AudioInput input => input.Name,
        _ => "",
    };

    /// <summary>
    /// The width a field needs to show the given choices, less a little, held between
    /// <paramref name="least"/> and 420.
    /// </summary>
    public static double WidthOf(IEnumerable<string> chosen, double least) =>
        Math.Clamp(Chrome.WidthFor(chosen, 0, 420) - 12, least, 420);

    /// <summary>
    /// Sizes a list to the words of its choice, again on every change of choice and each time
    /// the list is shown.
    /// </summary>
    public static void CutToChosen(ComboBox list, double least)
    {
        // Sizes to the single chosen string, held between least and 420 as WidthOf rules.
        void fit() => list.Width = WidthOf(new[] { Chosen(list) }, least);
        list.SelectionChanged += (_, _) => fit();
        list.AttachedToVisualTree += (_, _) =>
        {
            // On the settings page the lists keep the words they showed once one of them is used.
            if (list.FindAncestorOfType<SettingsView>() is { } page)
                HoldOnUse(page);
            fit();
        };
        fit();
        DropDowns.Hang(list, true);
    }

    /// <summary>
    /// The words a list is sized to: the words held for it, else what it shows now.
    /// </summary>
    public static string Chosen(ComboBox list) =>
        Held.TryGetValue(list, out var said) ? said : Shows(list);

    /// <summary>The words a list shows: its choice, or its placeholder when nothing holds.</summary>
    private static string Shows(ComboBox list) =>
        list.SelectedItem is null ? list.PlaceholderText ?? "" : Said(list.SelectedItem);

    private static readonly ConditionalWeakTable<ComboBox, string> Held = new();
    private static readonly ConditionalWeakTable<Control, object> Holding = new();

    /// <summary>
    /// Once a list within <paramref name="scope"/> gets the focus, holds the words shown by every
    /// list in it that has a choice, and by the focused list, so their widths stop following
    /// later changes of what they show.
    /// </summary>
    public static void HoldOnUse(Control scope)
    {
        // One focus handler per scope; repeated calls would otherwise add the same handler again.
        if (Holding.TryGetValue(scope, out _))
            return;
        Holding.Add(scope, new object());
        // The final true argument also receives focus events that were already handled, so lists
        // whose template marks them handled still trigger the hold.
        scope.AddHandler(InputElement.GotFocusEvent, (_, e) =>
        {
            if (e.Source is not Visual from || from.FindAncestorOfType<ComboBox>(true) is not { } reached)
                return;
            foreach (var list in scope.GetLogicalDescendants().OfType<ComboBox>())
                if (!Held.TryGetValue(list, out var _) && (list.SelectedItem is not null || list == reached))
                    Held.Add(list, Shows(list));
        }, RoutingStrategies.Bubble, true);
    }

    /// <summary>
    /// Gives a card's fields one shared column width, refitted on every layout pass.
    /// </summary>
    public static void KeepColumn(Control card)
    {
        if (Columns.TryGetValue(card, out _))
            return;
        Columns.Add(card, new StrongBox<double>(150));
        HoldOnUse(card);
        // Runs on every layout pass; the half-pixel checks in FitColumn stop it from setting
        // widths it already set.
        card.LayoutUpdated += (_, _) => FitColumn(card);
        FitColumn(card);
    }

    private static void FitColumn(Control card)
    {
        if (!Columns.TryGetValue(card, out var last))
            return;
        var now = last.Value;
        // Only fields still at the column's last width or at the starting 150 follow the column;
        // a field sized otherwise keeps its own width.
        var fields = card.GetLogicalDescendants().OfType<Control>().Where(field => field is ComboBox or NumericUpDown or VolumeRow or AppListButton).ToList();
        // Device lists are left out of the measure, so long device names do not widen the whole
        // column.
        var shown = fields.OfType<ComboBox>().Where(list => fit(list.Width) && list.ItemsSource is not IEnumerable<AudioInput>);
        var width = WidthOf(shown.Select(Chosen), 150);
        foreach (var field in fields)
            if (field is VolumeRow volume)
            {
                // The volume row's total is taken as the slider width plus 8 and 44 for the rest
                // of the row; the slider is set so that total matches the column, for example a
                // column of 200 gives a slider of 148.
                var shaped = volume.Slider.Width + 8 + 44;
                // Skips changes under half a pixel so LayoutUpdated, which calls this, does not
                // set widths again and again.
                if (fit(shaped) && Math.Abs(shaped - width) >= 0.5)
                    volume.Slider.Width = width - 8 - 44;
            }
            else if (field is AppListButton game)
            {
                if (fit(game.MaxWidth) && Math.Abs(game.MaxWidth - width) >= 0.5)
                    game.MaxWidth = width;
            }
            else if (fit(field.Width) && Math.Abs(field.Width - width) >= 0.5)
                field.Width = width;
        // Saves the width so the next pass knows which fields are still following the column.
        last.Value = width;

        // Tolerance of half a pixel: a field within 0.5 of the column's last width or of 150
        // counts as following the column.
        bool fit(double width) => Math.Abs(width - now) < 0.5 || Math.Abs(width - 150) < 0.5;
    }

    public static decimal Scale(SettingKind kind) => kind switch
    {
        SettingKind.Multiplier => 100,
        SettingKind.Gigabytes => 1024,
        _ => 1,
    };

    /// <summary>
    /// The pending settle of each spinner, so an automated change can close a typed edit first.
    /// </summary>
    private static readonly ConditionalWeakTable<NumericUpDown, Action> Settles = new();

    public static NumericUpDown Number(SettingDescriptor setting, string value, Action<string> onChanged)
    {
        // Stored values are whole numbers; a multiplier is stored times 100 and shown as 0.0, and
        // gigabytes are stored times 1024, so 2048 shows as 2.
        var scale = Scale(setting.Kind);
        var box = Spinner(
            setting.Minimum / scale, setting.Maximum / scale, setting.Step / scale,
            (long.TryParse(value, CultureInfo.InvariantCulture, out var v) ? v : setting.Minimum) / scale,
            setting.Kind == SettingKind.Multiplier ? "×" : setting.Unit, 150);
        // Set after Spinner, because AsField forces the format back to "0".
        box.FormatString = setting.Kind == SettingKind.Multiplier ? "0.0" : "0";
        // A zero on a setting that reads zero as no limit shows an empty box rather than 0.
        if (NoLimit(setting, value))
            box.Value = null;
        var shown = box.Value;
        // The stored value for an emptied box is the last one committed, not the one the box was
        // built with, so clearing the text after a save puts back the saved number.
        SaveOnLeave(box, () => shown,
            current =>
            {
                shown = current;
                // Rounds the shown value back to stored units, halves away from zero: at scale 100
                // a shown 1.25 is saved as "125", and at 1024 a shown 2.5 is saved as "2560".
                onChanged(((long)decimal.Round(current * scale, MidpointRounding.AwayFromZero))
                    .ToString(CultureInfo.InvariantCulture));
            });
        return box;
    }

    /// <summary>
    /// A spinner the user types into. Typed text is committed only once the box is left or
    /// taken off the screen: empty text puts back the stored value, text that reads as a number
    /// is held to the box's range, and other text keeps the box's value.
    ///
    /// A value change while the box holds no keyboard focus is committed at once; one made while
    /// it holds the focus waits for the box to be left.
    /// </summary>
    public static void SaveOnLeave(NumericUpDown box, Func<decimal?> stored, Action<decimal> commit)
    {
        string? typed = null;
        var settling = false;
        box.PropertyChanged += (_, e) =>
        {
            // Text is recorded only while the user has the keyboard here and no settle is running,
            // so text the box formats for itself is not taken for typing.
            if (e.Property == NumericUpDown.TextProperty && !settling && box.IsKeyboardFocusWithin)
                typed = box.Text ?? "";
        };
        void commitValueChange(object? _, NumericUpDownValueChangedEventArgs __)
        {
            if (settling)
                return;
            // A change while the box has the keyboard waits for the box to be left.
            if (box.IsKeyboardFocusWithin)
                typed ??= box.Text ?? "";
            else if (box.Value is { } current) commit(current);
        }

        box.ValueChanged += commitValueChange;
        void settle()
        {
            // Nothing typed since the last settle means nothing to commit; a second leave or a
            // detach after a leave does no work.
            if (typed is not { } said) return;
            typed = null;

            said = said.Trim();
            var current = said.Length == 0 ? stored()
                : decimal.TryParse(said, NumberStyles.Number,
                    box.NumberFormat, out var number) ? Math.Clamp(number, box.Minimum, box.Maximum)
                : box.Value ?? stored();
            // Setting the value raises ValueChanged; the flag keeps that change from being
            // committed twice or read back as typing.
            settling = true;
            try
            {
                box.Value = current;
            }
            finally
            {
                settling = false;
            }

            // An emptied box puts back the stored value without committing it, so clearing the
            // text never saves a change.
            if (said.Length > 0 && current is { } value)
                commit(value);
        }
        // AddOrUpdate lets a box set up twice keep only its latest settle, which Settle then
        // calls.
        Settles.AddOrUpdate(box, settle);
        box.AddHandler(InputElement.LostFocusEvent,
            (_, _) => { if (!box.IsKeyboardFocusWithin) settle(); },
            RoutingStrategies.Bubble, true);
        // A box removed while still focused is settled here, so an edit in progress is not lost
        // when the page changes.
        box.DetachedFromVisualTree += (_, _) => settle();
    }

    /// <summary>Closes any pending edit on a box, ahead of an automated change to its value.</summary>
    public static void Settle(NumericUpDown box)
    {
        if (Settles.TryGetValue(box, out var settle))
            settle();
    }

    /// <summary>
    /// Whether the setting reads zero as no limit and the value is zero; the box then shows nothing.
    /// </summary>
    public static bool NoLimit(SettingDescriptor setting, string value) =>
        setting.ZeroIsNoLimit && long.TryParse(value, CultureInfo.InvariantCulture, out var none) && none == 0;

    public static NumericUpDown Spinner(decimal minimum, decimal maximum, decimal step, decimal value, string unit = "", double width = 150)
    {
        var box = new NumericUpDown
        {
            Minimum = minimum,
            Maximum = maximum,
            Increment = step,
            Value = Math.Clamp(value, minimum, maximum),
        };
        AsField(box, UnitSaid(unit, box.Value), width);
        // A day count says 'day' or 'days' by its value; other units stay as they are.
        if (unit == "days" && box.InnerRightContent is TextBlock said)
            box.ValueChanged += (_, _) => said.Text = UnitSaid(unit, box.Value);
        return box;
    }

    /// <summary>A spinner's unit in words: 'day' or 'days' by the value, a file size by its
    /// symbol, anything else as given.</summary>
    public static string UnitSaid(string unit, decimal? value) =>
        unit == "days" ? Language.Of(value == 1 ? "day" : "days") :
        FileSizes.Named(unit) is var sized && sized.HasValue ? FileSizes.Symbol(sized.Value) : unit;

    public static NumericUpDown AsField(NumericUpDown box, string unit = "", double width = 150)
    {
        box.FormatString = "0";
        box.Width = width;
        box.MinHeight = 32;
        box.VerticalAlignment = VerticalAlignment.Center;
        box.VerticalContentAlignment = VerticalAlignment.Center;
        box.InnerRightContent = unit.Length > 0 ? Unit(unit) : null;
        Chrome.LeaveFieldOnEnterOrEscape(box);
        Chrome.KeepSelectionOnSpin(box);
        return box;
    }

    /// <summary>A spinner's trailing unit.</summary>
    public static TextBlock Unit(string text) => new()
    {
        Text = text,
        FontSize = 12,
        Foreground = Palette.TextSecondary,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 4, 0),
    };

    public static ToggleSwitch Switch(string value, Action<string> onChanged)
    {
        var toggle = new ToggleSwitch
        {
            IsChecked = value.Equals("true", StringComparison.OrdinalIgnoreCase),
            OnContent = "", OffContent = "",
            Margin = new Thickness(0, 0, -12, 0),
        };
        toggle.IsCheckedChanged += (_, _) => onChanged(toggle.IsChecked == true ? "true" : "false");
        return toggle;
    }

    public static VolumeRow Volume(string value, Action<string> onChanged) =>
        new(value, onChanged, 98);

    /// <summary>A captioned line for a control outside the settings catalogue: the title and
    /// caption on the left, the control on the right, in a bordered box.</summary>
    public static Control Lead(string title, string caption, Control control)
    {
        var words = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
        words.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.Normal, TextWrapping = TextWrapping.Wrap });
        words.Children.Add(new TextBlock { Text = caption, FontSize = 12, Foreground = Palette.TextSecondary, TextWrapping = TextWrapping.Wrap });
        control.VerticalAlignment = VerticalAlignment.Center;
        Name(control, title, caption);
        var line = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        line.Children.Add(words);
        Grid.SetColumn(control, 1);
        line.Children.Add(control);
        return new Border
        {
            Background = Palette.Filled,
            BorderBrush = Palette.Edge,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(14, 10, 17, 10),
            Margin = new Thickness(0, 0, 0, 14),
            Child = line,
        };
    }

    /// <summary>
    /// A boxed switch: the setting's name, its caption, and the switch at the box's right edge.
    /// </summary>
    public static Border BoxedSwitch(string name, string explains, bool on, Action<bool> changed)
    {
        var toggle = new ToggleSwitch
        {
            IsChecked = on,
            OnContent = "", OffContent = "",
            Margin = new Thickness(0, 0, -8, 0),
        };
        toggle.IsCheckedChanged += (_, _) => changed(toggle.IsChecked == true);
        return Boxed(name, explains, toggle);
    }

    /// <summary>
    /// Exposes a row's controls to the accessibility tree under the setting's own name. The
    /// captions next to them carry that information, but only for the eye; without this a
    /// screen reader announces an unlabelled control. Applied here, when the row is built, so
    /// every creation path is covered. Composite controls are named through their editors; a
    /// spinner's inner text box is named too.
    /// </summary>
    public static void Name(Control editor, string name, string help)
    {
        void inside(Control control)
        {
            AutomationProperties.SetName(control, name);
            if (help.Length > 0)
                AutomationProperties.SetHelpText(control, help);
        }

        // A control that already has a name keeps it, so an editor named once is not renamed by a
        // later row.
        if (AutomationProperties.GetName(editor) is { Length: > 0 })
            return;
        if (editor is ToggleSwitch or ComboBox or NumericUpDown or Slider or TextBox or HotkeyBox or AppListButton)
        {
            inside(editor);
            if (editor is NumericUpDown spinner)
                spinner.TemplateApplied += (_, e) =>
                {
                    // The inner text box exists only after the template is applied, so it is named
                    // then.
                    if (e.NameScope.Find<TextBox>("PART_TextBox") is { } written)
                        inside(written);
                };
        }
        else
            foreach (var child in editor.GetLogicalChildren().OfType<Control>())
                Name(child, name, help);
    }

    public static Border Boxed(string name, string explains, Control editor)
    {
        var words = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(new TextBlock { Text = name, FontWeight = FontWeight.Normal });
        if (explains.Length > 0)
            words.Children.Add(new TextBlock
            {
                Text = explains,
                FontSize = 12,
                Foreground = Palette.TextSecondary,
                TextWrapping = TextWrapping.Wrap,
            });

        var line = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        line.Children.Add(words);
        Name(editor, name, explains);
        editor.VerticalAlignment = VerticalAlignment.Center;
        // Keeps the editor's own right margin, such as a switch's negative one, and sets only the
        // gap on its left.
        editor.Margin = new Thickness(16, 0, editor.Margin.Right, 0);
        Grid.SetColumn(editor, 1);
        line.Children.Add(editor);

        return new Border
        {
            Background = Palette.Filled,
            BorderBrush = Palette.Edge,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(14, 8, 14, 8),
            Child = line,
        };
    }

    /// <summary>
    /// The mark on the button that puts a setting back to its default.
    /// </summary>
    public static Control ResetMark() => Icons.Ink("\uE13F", 14, null);

    /// <summary>
    /// The reset button in a strip of fixed width, so the row keeps its layout whether the
    /// button is shown or hidden. The button starts hidden.
    /// </summary>
    public static (Panel Mount, Button Button) Rollback()
    {
        var reset = new Button
        {
            Content = ResetMark(),
            MinWidth = 0,
            Padding = new Thickness(0),
            Width = 26,
            Height = 26,

            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,

            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false,
        };
        ToolTip.SetTip(reset, Language.Of("Back to the default"));
        AutomationProperties.SetName(reset, Language.Of("Back to the default"));
        var strip = new Panel { Width = 26, Margin = new Thickness(0, 0, 8, 0) };
        strip.Children.Add(reset);
        return (strip, reset);
    }

    /// <summary>
    /// A combo box of one device kind: microphones, speakers, or cameras. Each row shows the
    /// device's name and detail; a placeholder says when no device is found.
    /// </summary>
    public static ComboBox AudioDevice(IReadOnlyList<AudioInput> inputs, string current, Action<string> onChanged,
        bool output = false, bool camera = false)
    {
        var combo = new ComboBox
        {
            ItemsSource = inputs,
            Width = 150,
            PlaceholderText = camera ? Language.Of("No webcam found") : output ? Language.Of("No output device found") : Language.Of("No input device found"),
            ItemTemplate = new FuncDataTemplate<AudioInput>((input, _) => DeviceRow(input)),
        };

        if (camera)
            SelectCamera(combo, inputs, current);
        else
            SelectDevice(combo, inputs, current);
        // Only a selected device is saved; clearing the selection does not call onChanged.
        combo.SelectionChanged += (_, _) =>
        {
            if (combo.SelectedItem is AudioInput input)
                onChanged(input.Id);
        };
        return combo;
    }

    /// <summary>Name first, then the driver's detail; a sender with none shows the name alone.</summary>
    public static Control DeviceRow(AudioInput? input) => NameAndDetail(input?.Name, input?.Detail);

    /// <summary>
    /// A name, then its detail in a lighter tone beside it; nothing at all without a name.
    /// </summary>
    public static Control NameAndDetail(string? name, string? detail)
    {
        var row = new DockPanel();
        if (name is null)
            return row;
        var main = new TextBlock { Text = name, TextTrimming = TextTrimming.CharacterEllipsis };
        DockPanel.SetDock(main, Dock.Left);
        row.Children.Add(main);
        if (!string.IsNullOrEmpty(detail))
            row.Children.Add(new TextBlock
            {
                Text = detail,
                Foreground = Palette.TextSecondary,
                Margin = new Thickness(6, 0, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        return row;
    }

    /// <summary>
    /// A box choosing an app; see <see cref="AppListButton"/>.
    /// </summary>
    public static AppListButton AppList(string current, Action<string> onChanged)
    {
        var combo = new AppListButton(current, null) { MaxWidth = 150 };
        combo.Changed += onChanged;
        return combo;
    }

    private static void SelectCamera(ComboBox combo, IReadOnlyList<AudioInput> inputs, string id)
    {
        combo.SelectedIndex = WebcamPick.Index(inputs, id);
        // A remembered camera not in a non-empty list shows "Not found" rather than an empty box;
        // with no cameras the "No webcam found" text stays.
        if (combo.SelectedIndex < 0 && inputs.Count > 0)
            combo.PlaceholderText = Language.Of("Not found");
    }

    private static void SelectDevice(ComboBox combo, IReadOnlyList<AudioInput> inputs, string id)
    {
        for (var index = 0; index < inputs.Count; index++)
            if (inputs[index].Id == id)
            {
                combo.SelectedIndex = index;
                return;
            }
        // An unknown input or output device falls back to the first one listed, or to none when
        // the list is empty.
        combo.SelectedIndex = inputs.Count > 0 ? 0 : -1;
    }

    public static string Read(SettingDescriptor setting, Control editor, string fallback) => editor switch
    {
        ToggleSwitch toggle => toggle.IsChecked == true ? "true" : "false",
        AppListButton games => games.Value,
        VolumeRow volume => volume.Value,
        // An empty device box keeps the fallback rather than resetting the setting.
        ComboBox combo when setting.Kind is SettingKind.AudioInput or SettingKind.AudioOutput or SettingKind.Webcam
            => combo.SelectedItem is AudioInput hardware ? hardware.Id : fallback,
        ComboBox combo when setting.Choices is { } choices
            && combo.SelectedIndex >= 0 && combo.SelectedIndex < choices.Count => choices[combo.SelectedIndex].Value,
        NumericUpDown { Value: { } number } => ((long)decimal.Round(number * Scale(setting.Kind))).ToString(CultureInfo.InvariantCulture),
        _ => fallback,
    };

    public static void Write(SettingDescriptor setting, Control editor, string value)
    {
        switch (editor)
        {
            case ToggleSwitch toggle:
                toggle.IsChecked = value.Equals("true", StringComparison.OrdinalIgnoreCase);
                break;
            case AppListButton games:
                games.Value = value;
                break;
            // Volume text that is not a whole number leaves the slider as it is; a number outside
            // 0 to 100 is held to that range.
            case VolumeRow volume when int.TryParse(value, CultureInfo.InvariantCulture, out var volumePercent):
                volume.Slider.Value = Math.Clamp(volumePercent, 0, 100);
                break;
            case ComboBox combo
                when setting.Kind == SettingKind.Webcam && combo.ItemsSource is IReadOnlyList<AudioInput> cameras:
                SelectCamera(combo, cameras, value);
                break;
            case ComboBox combo
                when setting.Kind is SettingKind.AudioInput or SettingKind.AudioOutput
                && combo.ItemsSource is IReadOnlyList<AudioInput> devices:
                SelectDevice(combo, devices, value);
                break;
            // A value that matches no choice leaves the list's selection unchanged.
            case ComboBox combo when setting.Choices is { } choices && IndexOfChoice(choices, value) is var index && index >= 0:
                combo.SelectedIndex = index;
                break;
            // Text that is not a whole number leaves the box as it is, and this writes the value
            // without closing a typed edit; call Settle first.
            case NumericUpDown box when long.TryParse(value, CultureInfo.InvariantCulture, out var number):
                box.Value = NoLimit(setting, value) ? (decimal?)null : number / Scale(setting.Kind);
                break;
        }
    }

    /// <summary>
    /// Groups the per-game settings under one tab per heading, in the catalogue's own order: the
    /// names are what <c>SettingCatalog.PerGameHeading</c> reports, and a heading left without
    /// settings gets no tab. The first tab's page shows at the start.
    ///
    /// <paramref name="more"/> appends settings the catalogue does not hold.
    ///
    /// <paramref name="include"/> keeps only the settings whose heading it accepts;
    /// <paramref name="skip"/> leaves a setting out of the tabs altogether.
    /// </summary>
    public static Control Tabbed(
        Func<SettingDescriptor, Control> row,
        Func<string, bool>? include = null,
        Func<SettingDescriptor, bool>? skip = null,
        IEnumerable<SettingDescriptor>? more = null)
    {
        var tabs = new TabStrip(true) { Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(tabs, Dock.Top);

        var pages = new TabPages();

        var settings = SettingCatalog.PerGameSettings
            .Concat(more ?? Array.Empty<SettingDescriptor>())
            .Where(setting => include is null || include(SettingCatalog.PerGameHeading(setting)))
            .Where(setting => skip is null || !skip(setting))
            .ToList();

        var tabEntries = new List<(ToggleButton Button, Control Page)>();
        var current = "";
        StackPanel? panel = null;
        foreach (var setting in settings)
        {
            var heading = SettingCatalog.PerGameHeading(setting);
            // A new tab starts each time the heading changes, so a heading that shows up again
            // further down gets a second tab.
            if (heading != current || panel is null)
            {
                current = heading;
                panel = new StackPanel { Spacing = 2 };
                var pageScroll = new ScrollViewer
                {
                    Content = panel,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    // Clear the scrollbar the page gains once content overflows, so the last
                    // field's border never sits under it.
                    Padding = new Thickness(0, 0, 18, 0),
                    IsVisible = tabEntries.Count == 0,
                };
                var tab = tabs.Add(Language.Of(heading), () =>
                {
                    // Every page checks its own button, so whichever tab is checked decides which
                    // page is shown.
                    foreach (var entry in tabEntries)
                        entry.Page.IsVisible = entry.Button.IsChecked == true;
                });
                tabEntries.Add((tab, pageScroll));
                pages.Children.Add(pageScroll);
            }
            panel!.Children.Add(row(setting));
        }

        return new DockPanel
        {
            Children = { tabs, pages },
        };
    }

    /// <summary>
    /// The choices a combo box offers, each carrying the refusal <see cref="HardwareLimits"/>
    /// has to say about the machine's encoders; a refused one stays offered, disabled, with the
    /// refusal as its tip, so the user learns why.
    /// </summary>
    public static List<ComboBoxItem> ChoiceItems(SettingDescriptor setting, string current, EncoderLimits limits)
    {
        // With no limits given, the list of codecs is empty.
        IReadOnlyCollection<string> codecs = limits?.Codecs ?? Array.Empty<string>();
        return (setting.Choices ?? Array.Empty<SettingChoice>()).Select(choice =>
        {
            var refusal = HardwareLimits.Refusal(setting, choice, current, codecs);
            var item = new ComboBoxItem { Content = choice.Name, IsEnabled = refusal is null };
            if (refusal is not null)
            {
                ToolTip.SetTip(item, refusal);

                // A disabled item shows no tip unless told to.
                ToolTip.SetShowOnDisabled(item, true);
            }
            return item;
        }).ToList();
    }

    /// <summary>
    /// Holds a row's control to what the other settings and the machine's encoders allow. A
    /// refusal from <paramref name="limits"/> is shown in the row's caption line, when it has
    /// one, and dims the rest of the row; a row without that line is dimmed as a whole while held.
    /// </summary>
    public static void Restrict(SettingDescriptor setting, Control row, Func<string, string?> value, EncoderLimits? limits)
    {
        // Without encoder limits only SettingGate can hold the row back.
        var refusal = limits is null ? null : HardwareLimits.Unavailable(setting, value, limits.TenBitCodecs, limits.HdrAvailable, limits.None);
        var free = SettingGate.Allows(setting, value) && refusal is null;
        row.IsEnabled = free;

        // A refusal for want of any encoder gets no caption.
        var shown = refusal == HardwareLimits.NoEncoder ? null : refusal;
        if (row is not Panel panel
            || panel.Children.OfType<NameLine>().FirstOrDefault() is not { } line
            || line.Children.OfType<TextBlock>().FirstOrDefault(one => one.Name == "WhyNot") is not { } why)
        {
            // Rows without the WhyNot line are dimmed only when held back.
            row.Opacity = free ? 1 : 0.45;
            return;
        }

        why.Text = shown ?? "";
        why.IsVisible = shown is not null;

        var gone = shown is not null;
        // Opacity is set again only when there is a refusal to show or one was shown before, so
        // switching it off restores the parts it dimmed.
        if (gone || line.Stepped)
        {
            // Parts marked "own-mark" keep full opacity while the rest of the row is dimmed.
            foreach (var one in panel.Children.Where(one => one != line && !one.Classes.Contains("own-mark")))
                one.Opacity = gone ? 0.45 : 1;
            line.Children[0].Opacity = gone ? 0.45 : 1;
            line.Stepped = gone;
        }

        // While a refusal is shown the row stays at full opacity and its parts carry the dimming,
        // so the caption is not dimmed as well.
        row.Opacity = gone || free ? 1 : 0.45;
    }

    /// <summary>
    /// A setting's label beside a hidden caption line for the words saying why it is refused.
    /// </summary>
    public static Control Named(TextBlock label)
    {
        var line = new TextBlock
        {
            Name = "WhyNot",
            IsVisible = false,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = Palette.WarningText,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(8, 0, 0, 1),
        };
        return new NameLine(label, line, null) { VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>
    /// The index of the choice whose value matches, ignoring case; -1 when none does.
    /// </summary>
    public static int IndexOfChoice(IReadOnlyList<SettingChoice> choices, string value)
    {
        for (var i = 0; i < choices.Count; i++)
            if (string.Equals(choices[i].Value, value, StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }

    /// <summary>
    /// A choice list's shown selection: the saved value's row, else <paramref name="fallback"/>'s
    /// row, else the first row, else nothing at all when the list is empty.
    /// </summary>
    public static int ChoiceShown(IReadOnlyList<SettingChoice> choices, string key, string value, string fallback = "")
    {
        var index = IndexOfChoice(choices, value);
        // For the interface language a saved value that names no row is shown as the language
        // in use.
        if (index < 0 && key == "window.language")
            index = IndexOfChoice(choices, Language.Current);
        if (index < 0 && fallback.Length > 0)
            index = IndexOfChoice(choices, fallback);
        // Only an empty list gives -1.
        return index < 0 && choices.Count > 0 ? 0 : index;
    }
}
