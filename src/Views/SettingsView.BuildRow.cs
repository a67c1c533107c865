/*
 * Builds the row for one setting as a two-column grid, with a label stack on the left and the
 * editor on the right, and stores it in _rows under its dotted key. License settings, and action
 * settings while the current category is being searched, return their own layouts instead. The
 * label stack holds the name, a warning or reason for unavailability, an info mark carrying the
 * explanation tooltip, optional detail text and, for size-rule settings, a bin note with rule
 * controls. References to these parts are kept in _details, _binNotes, _ownRules and
 * _updateStatus.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public partial class SettingsView : UserControl
{
    Control BuildRow(SettingDescriptor setting, Control? given = null)
    {
        // A license row replaces _licensePanel with a fresh panel on every call and never enters
        // _rows.
        if (setting.Kind == SettingKind.License)
        {
            _licensePanel = new StackPanel { Name = "LicenseBlock" };
            FillLicensePanel();
            return _licensePanel;
        }

        // While searching, an action editor is returned on its own with vertical margin only, so
        // it has no name line and is not recorded in _rows.
        if (setting.Kind == SettingKind.Actions && _category is not null && Searching(_category))
        {
            var bare = BuildEditor(setting);
            bare.Margin = new Thickness(0, 10, 0, 10);
            return bare;
        }

        // Hotkey rows reserve HotkeyClashRoom of extra right margin beyond the usual 16.
        var stack = new StackPanel { Spacing = 4, Margin = new Thickness(0, 10, setting.Kind == SettingKind.Hotkey ? 16 + HotkeyClashRoom : 16, 10), VerticalAlignment = VerticalAlignment.Center };
        var note = Unavailable(setting);
        // A NoEncoder note still disables the row, but it shows no reason text. In that case, why
        // is null, so the warning falls back to Warning(setting).
        var why = note == HardwareLimits.NoEncoder ? null : note;

        var name = new TextBlock { Text = setting.Name, FontSize = 14, FontWeight = FontWeight.Normal, TextWrapping = TextWrapping.Wrap };
        TextBlock? warn = null;
        var warning = why ?? Warning(setting);
        if (warning is not null)
        {
            // Only an unavailability reason is named "WhyNot". Ordinary warnings stay unnamed.
            warn = new TextBlock { Name = why is null ? null : "WhyNot", Text = warning, TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Palette.WarningText, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(8, 0, 0, 1) };
        }

        Border? mark = null;
        if (setting.Explains.Length > 0)
        {
            ToolTip.SetTip(name, setting.Explains);
            var info = Icons.Ink("\uEA88", 12);
            info.Foreground = Palette.QuietMark;
            info.Classes.Add("info");
            mark = new Border { Height = 18, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(7, 0, 0, 0), Background = Brushes.Transparent, Child = info };
            ToolTip.SetTip(mark, setting.Explains);
        }
        stack.Children.Add(new NameLine(name, warn, mark));

        var explanation = Detail(setting) ?? "";
        var updateRow = setting.DottedKey == "updates.check_now";
        // When HasDetail is true, the help block is created even with empty text and stays hidden.
        // The update row is always visible and is kept as _updateStatus.
        if (explanation.Length > 0 || updateRow || HasDetail(setting))
        {
            var help = new TextBlock { Text = explanation, IsVisible = explanation.Length > 0 || updateRow, TextWrapping = TextWrapping.Wrap, Foreground = Palette.TextSecondary, FontSize = 12 };
            stack.Children.Add(help);
            if (updateRow) _updateStatus = help;
            if (HasDetail(setting)) _details[setting.DottedKey] = help;
        }

        if (SizeRuleOf(setting.DottedKey) is { } scope)
        {
            var binNote = BinNote();
            stack.Children.Add(binNote);
            _binNotes.Add((scope, binNote));

            var controls = new WrapPanel { Name = "OwnRules", Margin = new Thickness(0, 2, 0, 0) };
            stack.Children.Add(controls);
            var cleanup = setting.DottedKey == "storage.shared_cleanup";
            _ownRules.Add((scope, cleanup, controls));
            FillOwnRules(scope, controls, cleanup);
        }

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(stack, 0);
        grid.Children.Add(stack);

        var editor = given ?? BuildEditor(setting);
        editor.VerticalAlignment = VerticalAlignment.Center;
        SettingRow.Name(editor, setting.Name, setting.Explains);
        // Prepend adds the editor itself to the walk, so a ComboBox passed directly as the editor
        // also gets wheel and dropdown handling.
        foreach (var control in editor.GetLogicalDescendants().OfType<Control>().Prepend(editor))
        {
            if (control is ComboBox or NumericUpDown or Slider) Chrome.IgnoreWheel(control);
            if (control is ComboBox combo) Chrome.KeepDropDownInWindow(combo);
        }
        // Any note, including NoEncoder, disables the editor and fades the whole grid to 0.4
        // opacity.
        if (note is not null) editor.IsEnabled = false;
        if (setting.Compact) editor.Tag = "compact";
        Grid.SetColumn(editor, 1);
        grid.Children.Add(editor);
        if (note is not null) Fade(grid, 0.4);

        // Building the same key again overwrites the earlier grid.
        _rows[setting.DottedKey] = grid;
        return grid;
    }
}
