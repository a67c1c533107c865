using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Animation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Garmeza.Gui.Settings;
using Garmeza.Gui.Ipc;

namespace Garmeza.Gui.Views;

public partial class SettingsView : UserControl
{
    /// <summary>The width the device pickers need for what they show, measured from the category's
    /// device settings.</summary>
    double DevicePickerWidth()
    {
        List<string> measured = [];
        foreach (SettingDescriptor descriptor in _category?.Settings ?? [])
            if (descriptor.Kind is SettingKind.AudioInput or SettingKind.AudioOutput or SettingKind.Webcam)
            {
                IReadOnlyList<AudioInput> devices = _audioDevices.For(descriptor.Kind);
                // A missing model or value counts as no current device. Only the webcam rule
                // decides what that matches.
                int at = DevicePick(descriptor.Kind, devices, _model?.Value(descriptor.DottedKey) ?? "");
                // With no device to show (-1), the row is measured by the placeholder text it
                // displays instead.
                measured.Add(at >= 0 ? SettingRow.Said(devices[at]) : DevicePlaceholder(descriptor.Kind, devices));
            }

        return DeviceWidthFor(measured);
    }

    /// <summary>Same length, same width — the pickers share a block and its one column, so equal lengths are what
    /// keep each control out on its own; a width bound instead of set, the list would widen still.</summary>
    void SizeDevices()
    {
        // Every picker takes the width of the widest chosen entry, so the device pickers line up
        // in their shared column.
        double width = DeviceWidthFor(_devicePickers.Select(SettingRow.Chosen));
        foreach (ComboBox picker in _devicePickers)
            if (Math.Abs(picker.Width - width) >= 0.5)
                picker.Width = width;
    }

    /// <summary>
    /// Adds 46 for the drop-down arrow and padding, rounds up, then clamps to 96–460. For example,
    /// text 120 wide gives 166, and no text at all gives 46, which is raised to 96.
    /// </summary>
    double DeviceWidthFor(IEnumerable<string> shown) =>
        Math.Clamp(Math.Ceiling(shown.Select(TextWidth).DefaultIfEmpty().Max() + 46), 96, 460);

    /// <summary>A device’s words measured in the typeface its combo box draws them in.</summary>
    double TextWidth(string words) => new Avalonia.Media.FormattedText(words,
        System.Globalization.CultureInfo.CurrentCulture, Avalonia.Media.FlowDirection.LeftToRight,
        new Avalonia.Media.Typeface(FontFamily), 13, Avalonia.Media.Brushes.Black).WidthIncludingTrailingWhitespace;

    /// <summary>The device the picker shows: webcams by their own rule, everything else by its id, and the
    /// first device when none matches.</summary>
    static int DevicePick(SettingKind kind, IReadOnlyList<AudioInput> devices, string current)
    {
        if (kind == SettingKind.Webcam)
            return WebcamPick.Index(devices, current);
        for (int at = 0; at < devices.Count; at++)
            if (devices[at].Id == current) return at;
        // Falls back to the first device, or -1 when the list is empty, which the caller measures
        // as a placeholder.
        return devices.Count > 0 ? 0 : -1;
    }

    static string DevicePlaceholder(SettingKind kind, IReadOnlyList<AudioInput> devices) => kind switch
    {
        SettingKind.Webcam => devices.Count > 0 ? Language.Of("Not found") : Language.Of("No webcam found"),
        SettingKind.AudioOutput => Language.Of("No output device found"),
        _ => Language.Of("No input device found"),
    };

    // Each row is made live again, then greyed out when it is unavailable on this system or when
    // the settings it depends on do not allow it.
    void ApplyEnabledBy()
    {
        if (_category is null)
            return;
        foreach (SettingDescriptor descriptor in AsThisSystemHasThem(_category.Settings))
        {
            if (!_rows.TryGetValue(descriptor.DottedKey, out var row))
                continue;
            // Live resets the row first because Available can only grey out, never restore. Each
            // later check can only narrow what this sets.
            Live(row);
            if (Unavailable(descriptor) is not null)
                Available(row, false);
            if (_model is not null)
                Available(row, SettingGate.Allows(descriptor, _model.Value));
            if (descriptor.DottedKey == "notifications.playing_display")
            {
                // There is only a placement once there is a display to put it on.
                bool hasPlacement = PlacementDisplays.Count >= 2;
                // While searching, the row stays visible even without a second display, but it is
                // still greyed out below.
                bool visible = hasPlacement || Searching(_category);
                row.IsVisible = visible;
                if (_lines.TryGetValue(descriptor.DottedKey, out var above))
                    above.IsVisible = visible;
                if (!hasPlacement)
                    Available(row, false);
            }
            if (descriptor.DottedKey == "notifications.display")
                TestAlone(row, _model is not null
                    && !SettingGate.Allows(descriptor, _model.Value)
                    && SettingGate.Allows(descriptor with { EnabledWhen = "" }, _model.Value)
                    && Unavailable(descriptor) is null);
            if (descriptor.ShownWhen.Length > 0
                && _model is not null)
            {
                // Searching a category shows everything, like the rest of those rules.
                bool shows = Searching(_category) || SettingGate.Shows(descriptor, _model.Value);
                row.IsVisible = shows;
                // The line above comes and goes with its row.
                if (_lines.TryGetValue(descriptor.DottedKey, out var above))
                    above.IsVisible = shows;
            }
        }
    }

    void SizeFields(IReadOnlyList<SettingDescriptor> section, IReadOnlyList<Grid> rows)
    {
        // Sizes once now and again after every selection change, since the widest chosen entry
        // sets the block width.
        SizeToBlock(section, rows);
        SettingRow.HoldOnUse(this);
        foreach ((Grid _, ComboBox list) in Lists(rows))
        {
            list.SelectionChanged += (_, _) => SizeToBlock(section, rows);
            DropDowns.Hang(list, true);
        }
    }

    // The lists of a block: a row's own stretching combo box, or the combo boxes of a pane that
    // also holds an action button.
    static List<(Grid Row, ComboBox List)> Lists(IReadOnlyList<Grid> rows)
    {
        List<(Grid Row, ComboBox List)> found = [];
        foreach (Grid row in rows)
        {
            // Only paired rows count: at least two columns, with the editor as the second child.
            if (row.ColumnDefinitions.Count < 2 || row.Children is not [_, var editor, ..])
                continue;
            if (editor is ComboBox list && StretchesToBlock(list))
                found.Add((row, list));
            else if (editor is Grid pane && pane.Tag as string != "placement"
                && pane.Children.Any(child => child is Button and not ToggleButton))
                found.AddRange(pane.Children.OfType<ComboBox>().Select(one => (row, one)));
        }
        return found;
    }

    // Gives the editors of a block one shared width: the widest chosen list, or the floor the
    // kinds of setting in it ask for.
    void SizeToBlock(IReadOnlyList<SettingDescriptor> section, IReadOnlyList<Grid> rows)
    {
        List<(Grid Row, ComboBox List)> lists = Lists(rows);
        HashSet<Grid> listed = lists.Select(one => one.Row).ToHashSet();
        double chosen = lists.Count > 0 ? SettingRow.WidthOf(lists.Select(one => SettingRow.Chosen(one.List)), 0) : 0;
        double floor = rows.Any(row => row.ColumnDefinitions.Count >= 2 && row.Children is [_, var editor, ..]
            && !listed.Contains(row) && StretchesToBlock(editor)) ? 150 : 96;
        // widest includes the per-kind minimums. listWidth ignores them, so lists are not widened
        // to fit directory or hotkey fields.
        double widest = Math.Max(floor, chosen);
        foreach (SettingDescriptor descriptor in section)
            widest = descriptor.Kind switch
            {
                SettingKind.Directory => Math.Max(widest, 400),
                SettingKind.Hotkey => Math.Max(widest, 320),
                SettingKind.Text => Math.Max(widest, 210),
                _ => widest,
            };
        double listWidth = Math.Max(floor, chosen);

        foreach (Grid row in rows)
        {
            if (row.ColumnDefinitions.Count < 2 || row.Children is not [_, var editor, ..])
                continue;
            if (editor is Grid placement && placement.Tag as string == "placement")
            {
                // Each button past column 0 adds its width plus an 8 gap. For example, two 32-wide
                // buttons add 80.
                double buttons = placement.Children.Where(child => Grid.GetColumn(child) > 0).Sum(child => child.Width + 8);
                row.ColumnDefinitions[1].Width = new GridLength(listWidth + buttons);
                placement.HorizontalAlignment = HorizontalAlignment.Stretch;
                placement.Width = double.NaN;
                continue;
            }
            if (editor is Grid pane && pane.Children.OfType<ComboBox>().Any()
                && pane.Children.Any(child => child is Button and not ToggleButton))
            {
                foreach (ComboBox list in pane.Children.OfType<ComboBox>())
                    list.Width = listWidth;
                continue;
            }
            if (!StretchesToBlock(editor))
                continue;
            // Compact editors, number boxes and listed rows follow the lists when there are any.
            // Otherwise they take widest, capped to 150 once it passes 210. For example, widest
            // 400 gives 150, and widest 210 stays 210.
            double width = editor is NumericUpDown || ReferenceEquals(editor.Tag, "compact") || listed.Contains(row)
                ? lists.Count > 0 ? listWidth : widest > 210 ? 150 : widest
                : widest;
            row.ColumnDefinitions[1].Width = new GridLength(width);
            editor.HorizontalAlignment = HorizontalAlignment.Stretch;
            // The width set here is dropped so the editor fills the column just sized, and inner
            // text boxes do the same.
            editor.Width = double.NaN;
            foreach (TextBox box in editor.GetLogicalDescendants().OfType<TextBox>())
            {
                box.Width = double.NaN;
                box.HorizontalAlignment = HorizontalAlignment.Stretch;
            }
        }
    }

    static bool StretchesToBlock(Control editor) => editor switch
    {
        ComboBox list => list.ItemsSource is not IEnumerable<AudioInput>,
        Grid grid => !grid.Children.OfType<ToggleSwitch>().Any(),
        StackPanel stack => stack.Children.All(child => child is not (Slider or ThresholdMeter)),
        ToggleSwitch or Button or WrapPanel => false,
        _ => true,
    };

    // Automatic checking enables the two settings below it, and installing on its own needs
    // downloading on its own as well.
    void ApplyUpdateCascade()
    {
        if (!_toggles.TryGetValue("updates.check_automatically", out var check))
            return;
        // An unset toggle counts as off.
        bool on = check.IsChecked ?? false;
        if (_updateFrequency is not null)
            _updateFrequency.IsEnabled = on;
        bool downloading = false;
        if (_rows.TryGetValue("updates.download_automatically", out var automatically))
        {
            Live(automatically);
            Available(automatically, on);
            // Installing automatically is allowed only when checking is on and downloading is also
            // checked.
            downloading = on && (_toggles["updates.download_automatically"].IsChecked ?? false);
        }
        if (_rows.TryGetValue("updates.install_automatically", out var install))
        {
            Live(install);
            Available(install, downloading);
        }
    }

    // A placement pane blocked only by its own rule keeps its buttons live while the rest of the
    // row greys out.
    static void TestAlone(Control row, bool alone)
    {
        // Only a placement pane holding buttons is affected. Any other row is left as
        // ApplyEnabledBy set it.
        if (row is not Grid outer || outer.Children is not [_, Grid pane, ..]
            || pane.Tag as string != "placement" || !pane.Children.OfType<Button>().Any())
            return;
        foreach (Control test in pane.Children)
        {
            // When alone, only the buttons stay usable. Every other child of the pane is disabled
            // and faded to 0.4.
            bool ghosted = alone && test is not Button;
            test.IsEnabled = !ghosted;
            test.Opacity = ghosted ? 0.4 : 1;
        }

        if (alone)
        {
            // Re-enables the pane and undoes the row fade that Available applied, so the buttons
            // can still be reached.
            pane.IsEnabled = true;
            row.Opacity = 1;
        }
        // The rest of the row fades with it, the pane itself excepted.
        foreach (Control test in outer.Children)
            if (!ReferenceEquals(test, pane))
                test.Opacity = alone ? 0.4 : 1;
    }

    /// <summary>Written back, "automatic" becomes the value shown while playing.</summary>
    string WhilePlayingWritten(string value) => value == "automatic" ? _shownWhilePlaying : value;

    static void Available(Control row, bool available)
    {
        // Only disables. Enabling again is left to Live, so several checks can each veto a row.
        if (!available)
        {
            Editor(row).IsEnabled = false;
            Fade(row, 0.4);
        }
    }

    static void Live(Control row)
    {
        Editor(row).IsEnabled = true;
        Fade(row, 1);
    }

    static void Fade(Control row, double opacity)
    {
        // A why-not that names an action is a live link, and this kind of row has no other — so the
        // row keeps its weight in the band whose links work, like the main window's do.
        var why = row.GetLogicalDescendants().OfType<TextBlock>().FirstOrDefault(one => one.Name == "WhyNot");
        // Without a why-not link, the whole row fades together.
        if (why is null)
        {
            row.Opacity = opacity;
            return;
        }
        row.Opacity = 1;
        // Walks up from the why-not text to the row and keeps that path fully opaque. Each sibling
        // along the way takes the requested opacity, so only the link keeps its weight.
        for (Control? keep = why; keep is not null && !ReferenceEquals(keep, row); keep = keep.Parent as Control)
        {
            keep.Opacity = 1;
            if (keep.Parent is Panel keeping)
                foreach (Control sibling in keeping.Children)
                    if (!ReferenceEquals(sibling, keep))
                        sibling.Opacity = opacity;
        }
    }

    // What takes the input once the row is reachable: the editing part of a paired row, not its
    // caption or the slot that holds the pair, and the row itself where there is no caption at all.
    static Control Editor(Control row) =>
        row is not Grid grid || grid.Children is not [_, var editor, ..] ? row : editor;

    /// <summary>Sync a single control to the current config.ini value — called when the Storage view
    /// may have changed the underlying file (folder picker in Storage, clean up empty temp files) while
    /// this settings view is already open.</summary>
    public void Sync(string key, string value)
    {
        // Only volume sliders are synced here. A value that is not a whole number leaves the
        // slider as it is, and other numbers are clamped to 0–100.
        if (_volumes.TryGetValue(key, out var slider) && int.TryParse(value, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var number))
            slider.Value = Math.Clamp(number, 0, 100);
    }

    /// <summary>
    /// Takes a new update status and redraws the update panel, or the status line when no panel is open.
    /// </summary>
    public void ShowUpdates(UpdateStatus updates)
    {
        // An unchanged status returns early and leaves any pending action flag set.
        if (_updates.SameAs(updates))
            return;
        _updates = updates;
        // A fresh status ends any pending action, so its controls can act again.
        _actionPending = false;
        // No pane yet: the stored answer is what the pane renders from when it opens.
        if (_updatePanel is null)
            FillUpdateStatus();
        else
            FillUpdatePanel();
    }

    /// <summary>Writes the update status lines, animating the dots while a check is running.</summary>
    void FillUpdateStatus()
    {
        if (_updateStatus is null)
        {
            // Nothing to show it in: stop the dots.
            AnimateDots(false);
            return;
        }
        // The dots run only while the state is "checking" and stop on any other state.
        AnimateDots(_updates.State == "checking");
        _updateStatus.Text = string.Join("\n", StatusLines());
        _updateStatus.IsVisible = true;
    }

    /// <summary>Takes a new license status and refills the license panel when it is open.</summary>
    public void ShowLicense(LicenseStatus license)
    {
        // The panel is refilled only when the license status changes.
        if (_license == license)
            return;
        _license = license;
        if (_licensePanel is not null)
            FillLicensePanel();
    }
}
