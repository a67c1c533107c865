/*
 * Builds the rows of the settings page, one method per kind of setting; each returns a grid with
 * the caption in a stretching left column and the editor in a right column sized to fit. Each
 * editor reads its start value from _model and writes every accepted change back with _model.Set,
 * then refreshes dependent rows (ApplyEnabledBy, RefreshDetails, Draw or Show). Changes that may
 * delete files or clear replays first await a confirmation callback; on refusal the control is put
 * back, with a local flag set during the put-back so the handler ignores its own change. PathRow
 * also works with _typingCarriers and _carriedTyping so text not yet committed survives a redraw
 * of the page.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Picks the editor by shape: hotkeys get HotkeyField, settings with more than one choice get a
    /// combo box, and a setting with a single choice shows that choice as grey text that cannot be
    /// edited.
    /// </summary>
    Control KeyRow(SettingDescriptor setting)
    {
        var choices = ChoicesFor(setting);
        var label = new TextBlock { Text = Caption(setting.Key), VerticalAlignment = VerticalAlignment.Center };
        Control field;

        if (setting.Type == SettingType.Hotkey)
        {
            field = HotkeyField(setting);
        }
        else if (choices.Count > 1)
        {
            var combo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Right };
            var stored = _model.Value(setting.DottedKey);
            // Stays 0 when the stored value matches no choice, so the first choice is shown; if
            // several choices match case-insensitively, the last one wins.
            var chosen = 0;
            // Set only while the handler moves the selection back itself, so that put-back is not
            // treated as a new user choice.
            var goingBack = false;

            for (var index = 0; index < choices.Count; index++)
            {
                combo.Items.Add(choices[index].Display);

                if (string.Equals(choices[index].Value, stored, StringComparison.OrdinalIgnoreCase))
                {
                    chosen = index;
                }
            }

            combo.SelectedIndex = chosen;

            combo.SelectionChanged += async (_, _) =>
            {
                if (combo.SelectedIndex < 0 || goingBack)
                {
                    return;
                }

                // Confirmation is asked only for keys ReplayClearing.Asks accepts and only when a
                // callback is attached; a refusal restores the last accepted index.
                if (ReplayClearing.Asks(setting.DottedKey) && AskBeforeChanging is { } asking &&
                    !await asking(setting.DottedKey, choices[combo.SelectedIndex].Value))
                {
                    goingBack = true;
                    combo.SelectedIndex = chosen;
                    goingBack = false;

                    return;
                }

                // Updated only after acceptance, so a later refusal returns to this choice rather
                // than the one first loaded.
                chosen = combo.SelectedIndex;
                // The while_playing key is passed through WhilePlayingWritten before storing, but
                // AlsoWrites keys below always get the raw choice value.
                _model.Set(
                    setting.DottedKey,
                    setting.DottedKey == "notifications.while_playing"
                        ? WhilePlayingWritten(choices[combo.SelectedIndex].Value) : choices[combo.SelectedIndex].Value);

                foreach (var alsoKey in setting.AlsoWrites ?? [])
                {
                    _model.Set(alsoKey, choices[combo.SelectedIndex].Value);
                }

                // A codec change rebuilds the whole open category with Show instead of the lighter
                // refresh below; the return skips that refresh because the rows it would touch
                // have just been replaced.
                if (setting.DottedKey.EndsWith(".codec", StringComparison.Ordinal) && _category is { } open)
                {
                    Show(open, _model);

                    return;
                }

                ApplyEnabledBy();
                RefreshDetails();
            };

            field = combo;
        }
        else
        {
            field = new TextBlock
            {
                Text = choices[0].Display,
                Foreground = Brush.Parse("#888"),
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        AddTip(label, setting);

        var row = new Grid
        {
            Margin = new(0, 6),
            ColumnDefinitions =
            {
                new(new GridLength(1, GridUnitType.Star)),
                new(new GridLength(1, GridUnitType.Auto))
            }
        };

        row.Children.Add(label);
        Grid.SetColumn(field, 1);
        row.Children.Add(field);

        return row;
    }

    /// <summary>
    /// Action settings store nothing; each choice becomes a button that raises ActionRequested with
    /// that choice's value.
    /// </summary>
    Control ActionRow(SettingDescriptor setting)
    {
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right };

        foreach (var choice in ChoicesFor(setting))
        {
            var button = new Button { Content = choice.Display };
            // The lambda captures the loop variable, which is new on each pass of a foreach, so
            // each button sends its own value.
            button.Click += (_, _) => ActionRequested?.Invoke(choice.Value);
            buttons.Children.Add(button);
        }

        var row = PairRow(setting.Key, false);
        Grid.SetColumn(buttons, 1);
        row.Children.Add(buttons);

        return row;
    }

    /// <summary>
    /// Lists only presets whose SettingKey equals generalKey, but stores the picked preset's token
    /// under presetKey, so the list and the stored value can live under different keys.
    /// </summary>
    Control PresetRow(string label, string presetKey, string generalKey)
    {
        var presets = _presets.Where(preset => preset.SettingKey == generalKey).ToList();
        var text = new TextBlock { Text = Language.Of(label), VerticalAlignment = VerticalAlignment.Center };
        var stored = _model.PresetToken(presetKey);

        var combo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Right };

        foreach (var preset in presets)
        {
            combo.Items.Add(preset);
        }

        // FindIndex returns -1 when the stored token is not among the listed presets, which leaves
        // the combo with nothing selected.
        combo.SelectedIndex = presets.FindIndex(preset => preset.Token == stored);

        combo.SelectionChanged += (_, _) =>
        {
            // The type check also skips the case where the selection is cleared and SelectedItem
            // is null.
            if (combo.SelectedItem is EncoderPreset preset)
            {
                _model.Set(presetKey, preset.Token);
            }
        };

        var row = new Grid
        {
            Margin = new(0, 6),
            ColumnDefinitions =
            {
                new(new GridLength(1, GridUnitType.Star)),
                new(new GridLength(1, GridUnitType.Auto))
            }
        };

        row.Children.Add(text);
        Grid.SetColumn(combo, 1);
        row.Children.Add(combo);

        return row;
    }

    /// <summary>
    /// usual marks the tray notification screen setting and stays marks the vertical output screen;
    /// both change how the first entries of the list behave.
    /// </summary>
    Control ScreenRow(SettingDescriptor setting)
    {
        var usual = setting.DottedKey == SettingsKeys.Notifications.TraySwitchScreenKey;
        var stays = setting.DottedKey == SettingsKeys.Capture.VerticalOutputScreen;
        var displays = _displays;
        var stored = _model.Value(setting.DottedKey);
        ComboBox? cornerOf = null;

        var combo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Right };
        // Customize adds the leading non-display entries and returns how many it added; display
        // entries follow from that offset.
        var first = ScreenPick.Customize(combo.Items, setting.DottedKey, displays);
        combo.SelectedIndex = ScreenPick.Select(displays, stored, first);

        // Enables the corner picker unless the tray setting has entry 1 selected or the vertical
        // output setting has entry 0 selected; it does nothing until cornerOf has been set.
        void ChangeChrome()
        {
            if (cornerOf != null)
            {
                cornerOf.IsEnabled = (!usual || combo.SelectedIndex != 1) && (!stays || combo.SelectedIndex != 0);
            }
        }

        combo.SelectionChanged += (_, _) =>
        {
            // Turns the combo index into a display position: with first = 2, index 3 gives
            // displays[1], whose own Index number is stored; any leading entry stores "automatic".
            var index = combo.SelectedIndex - first;
            _model.Set(setting.DottedKey, index >= 0 && index < displays.Count ? displays[index].Index.ToString(CultureInfo.InvariantCulture) : "automatic");

            // On the tray setting the first two entries also set while_playing: entry 1 writes
            // "card" and entry 0 writes "automatic", and _shownWhilePlaying keeps the same value.
            if (usual && combo.SelectedIndex is 0 or 1)
            {
                _shownWhilePlaying = combo.SelectedIndex == 1 ? "card" : "automatic";
                _model.Set("notifications.while_playing", _shownWhilePlaying);
            }

            ChangeChrome();
        };

        var label = new TextBlock { Text = Caption(setting.Key), VerticalAlignment = VerticalAlignment.Center };
        Control field = combo;

        // Only the tray setting gets the extra corner picker and the audition button next to its
        // screen list.
        if (usual)
        {
            var cornerKey = SettingsKeys.Notifications.ChromeCornerKey;
            var corners = ChoicesFor(cornerKey);
            var corner = new ComboBox { VerticalAlignment = VerticalAlignment.Center };

            foreach (var choice in corners)
            {
                corner.Items.Add(choice.Display);
            }

            stored = _model.Value(cornerKey);
            // -1 when the stored corner matches no choice, leaving the corner picker empty.
            corner.SelectedIndex = corners.ToList().FindIndex(choice => string.Equals(choice.Value, stored, StringComparison.OrdinalIgnoreCase));

            corner.SelectionChanged += (_, _) =>
            {
                if (corner.SelectedIndex >= 0)
                {
                    _model.Set(cornerKey, corners[corner.SelectedIndex].Value);
                }
            };

            // The audition button sends this fixed value through ActionRequested, the same event
            // the ActionRow buttons raise.
            var sample = "§";

            var audition = new Button
            {
                Content = LooksLike.Auditions,
                Classes = { "ghost" },
                VerticalAlignment = VerticalAlignment.Center
            };

            audition.Click += (_, _) => ActionRequested?.Invoke(sample);

            // cornerOf is set only now, so the call below gives the corner picker its first
            // enabled state from the current screen selection.
            cornerOf = corner;
            ChangeChrome();

            field = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                HorizontalAlignment = HorizontalAlignment.Right,
                Children = { combo, corner, audition }
            };
        }

        var row = new Grid
        {
            Margin = new(0, 6),
            VerticalAlignment = VerticalAlignment.Center,
            ColumnDefinitions =
            {
                new(new GridLength(1, GridUnitType.Star)),
                new(new GridLength(1, GridUnitType.Auto))
            }
        };

        row.Children.Add(label);
        Grid.SetColumn(field, 1);
        row.Children.Add(field);

        return row;
    }

    /// <summary>
    /// Microphone settings list _microphones; every other device setting lists _sounds.
    /// </summary>
    Control DeviceRow(SettingDescriptor setting)
    {
        var combo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Right };
        var wanted = setting.Key == SettingsKeys.MicDeviceId ? _microphones : _sounds;

        foreach (var input in wanted)
        {
            combo.Items.Add(input);
        }

        var at = wanted.FindIndex(input => input.Id == _model.Value(setting.DottedKey));
        // Falls back to showing the first device when the stored id is not found; this is not
        // written to the model because the handler is attached afterwards.
        combo.SelectedIndex = at >= 0 ? at : 0;

        combo.SelectionChanged += (_, _) =>
        {
            if (combo.SelectedItem is AudioInput input)
            {
                _model.Set(setting.DottedKey, input.Id);
            }

            // SizeDevices runs after every change, including one that leaves nothing selected.
            SizeDevices();
        };

        var row = PairRow(setting.Key, setting.Class != SettingClass.Primary);
        Grid.SetColumn(combo, 1);
        row.Children.Add(combo);

        return row;
    }

    /// <summary>
    /// Two hotkey boxes edit one setting whose value is the pair joined together; each edit stores
    /// the pair, may take the key away from other hotkey settings, and then resizes the row to fit
    /// any clash warning.
    /// </summary>
    void WireHotkeys(SettingDescriptor setting, HotkeyBox first, HotkeyBox second, Border warning, bool besideSwitch, Grid pair, Panel holder)
    {
        void Store(bool onSecond, string value)
        {
            var other = onSecond ? first.Value : second.Value;

            // If the other box already holds the same key, ignoring case, it is emptied so the
            // pair never holds one key twice.
            if (value.Length > 0 && string.Equals(other, value, StringComparison.OrdinalIgnoreCase))
            {
                other = "";
            }

            // The model is captured so the undo action writes to the model in use when the key was
            // taken, even if _model has since been replaced.
            var model = _model;
            // Snapshot of every hotkey setting before TakeHotkey removes this key from other
            // settings; it is what the undo action restores.
            var before = HotkeySettings.ToDictionary(hotkey => hotkey.DottedKey, hotkey => model.Value(hotkey.DottedKey));
            var taken = TakeHotkey(setting.DottedKey, value);

            _model.Set(setting.DottedKey, onSecond ? Join(other, value) : Join(value, other));

            // A redraw is needed when another setting lost its key or the other box of this pair
            // was emptied, because those boxes still show the old values.
            if (taken.Count > 0 || other != (onSecond ? first.Value : second.Value))
            {
                Draw();
            }

            if (taken.Count > 0)
            {
                // The undo action puts back only the values that differ from the snapshot, and
                // redraws only while the view still shows that same model.
                HotkeysReplaced?.Invoke(taken, () =>
                {
                    foreach (var (key, was) in before)
                    {
                        if (model.Value(key) != was)
                        {
                            model.Set(key, was);
                        }
                    }

                    if (ReferenceEquals(_model, model))
                    {
                        Draw();
                    }
                });
            }
        }

        void Fit()
        {
            // WarnOfHotkey returns extra width needed for the warning, and StandPair reports
            // whether the two boxes are stacked.
            var extra = WarnOfHotkey(warning, besideSwitch, pair, new[] { HotkeyBox.ClashNote(new[] { first.Value, second.Value }) });
            var stacked = StandPair(first, second, besideSwitch);

            if (besideSwitch)
            {
                // Next to a switch the holder is 320 wide when stacked or 156 side by side, plus
                // the warning's extra width.
                holder.Width = (stacked ? 320 : 156) + extra;
            }
        }

        first.Changed += value =>
        {
            // Store runs before Fit so the clash warning is worked out from the values just saved.
            Store(false, value);
            Fit();
        };

        second.Changed += value =>
        {
            Store(true, value);
            Fit();
        };
    }

    Control ToggleRow(SettingDescriptor setting)
    {
        var toggle = new ToggleSwitch
        {
            IsChecked = _model.Value(setting.DottedKey).Equals("true", StringComparison.OrdinalIgnoreCase),
            TabIndex = 1
        };

        // True only while Flip puts the switch back itself, so that change is ignored.
        var puttingBack = false;

        // Runs on Click, which follows a user click rather than any change of IsChecked; an await
        // can hold the change while a confirmation is open.
        async void Flip()
        {
            if (puttingBack)
            {
                return;
            }

            var value = toggle.IsChecked == true;

            // While another confirmation is open (_asking above zero), switches for keys with a
            // cleanup kind are put back at once instead of asking again.
            if (_asking > 0 && CleanupRules.KindOf(setting.DottedKey) is not null)
            {
                puttingBack = true;
                toggle.IsChecked = !value;
                puttingBack = false;

                return;
            }

            Func<string, string, Task<bool>>? asking = null;

            if (ReplayClearing.Asks(setting.DottedKey))
            {
                asking = AskBeforeChanging;
            }

            if (asking != null && !await asking(setting.DottedKey, value ? "true" : "false"))
            {
                puttingBack = true;
                toggle.IsChecked = !value;
                puttingBack = false;

                return;
            }

            // This key goes through ShareStorageAsync and is put back if that returns false; other
            // keys are asked about deletion only when they are being turned on.
            if (setting.DottedKey == "storage.recording_use_replay_settings")
            {
                if (!await ShareStorageAsync(value))
                {
                    puttingBack = true;
                    toggle.IsChecked = !value;
                    puttingBack = false;

                    return;
                }
            }
            else if (value && CleanupRules.MayDelete(setting.DottedKey) && AskBeforeDeleting is { } deleting &&
                !await AskAsync(() => deleting(new Dictionary<string, string> { [setting.DottedKey] = "true" })))
            {
                puttingBack = true;
                toggle.IsChecked = false;
                puttingBack = false;

                return;
            }

            // The setting and each AlsoWrites key get the same "true" or "false", then every
            // dependent view is refreshed.
            _model.Set(setting.DottedKey, value ? "true" : "false");

            foreach (var alsoKey in setting.AlsoWrites ?? [])
            {
                _model.Set(alsoKey, value ? "true" : "false");
            }

            ApplyEnabledBy();
            ApplyUpdateCascade();
            RefreshDetails();
            RefreshBinNotes();
        }

        toggle.Click += (_, _) => Flip();

        var row = PairRow(setting.Key, setting.Class != SettingClass.Primary);

        Grid.SetColumn(toggle, 1);
        row.Children.Add(toggle);

        // This switch also enables the control registered as Tray.has_finished.Start and dims it
        // to 0.4 opacity while off; Follow runs once now and again on each click.
        if (setting.Key == "replay.history.are_replays_tracked")
        {
            var beside = (Control)_controls["Tray.has_finished.Start"];

            void Follow()
            {
                var on = toggle.IsChecked == true;
                beside.IsEnabled = on;
                beside.Opacity = on ? 1 : 0.4;
            }

            Follow();
            toggle.Click += (_, _) => Follow();
        }

        return row;
    }

    Control ThresholdRow(SettingDescriptor setting)
    {
        var settings = setting.Range;
        // The range bounds are rounded to whole numbers for the meter.
        var from = (int)Math.Round((double)settings.Minimum);
        var to = (int)Math.Round((double)settings.Maximum);
        // A stored value that does not parse as an invariant integer falls back to the rounded
        // default, for example "abc" with default 12.6 gives 13.
        var value = int.TryParse(_model.Value(setting.DottedKey), NumberStyles.Integer, CultureInfo.InvariantCulture, out var stored)
            ? stored : (int)Math.Round((double)settings.Default);

        var meter = new ThresholdMeter(from, to, value);
        var readout = new TextBlock { Text = ThresholdMeter.Said(meter.Selected), VerticalAlignment = VerticalAlignment.Center };

        meter.Changed += said =>
        {
            readout.Text = ThresholdMeter.Said(said);
            _model.Set(setting.DottedKey, said.ToString(CultureInfo.InvariantCulture));
        };

        // Three columns: a fixed 140-pixel caption, the meter taking the spare width, and an
        // 80-pixel readout.
        var row = new Grid
        {
            Margin = new(0, 10),
            VerticalAlignment = VerticalAlignment.Center,
            ColumnDefinitions =
            {
                new(new GridLength(140, GridUnitType.Pixel)),
                new(new GridLength(2, GridUnitType.Star)),
                new(new GridLength(80, GridUnitType.Pixel)),
            }
        };

        var words = new TextBlock { Text = Caption(setting.Key), Classes = { "secondary" }, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(words);

        Grid.SetColumn(meter, 1);
        row.Children.Add(meter);
        Grid.SetColumn(readout, 2);
        row.Children.Add(readout);

        return row;
    }

    Control PathRow(SettingDescriptor setting)
    {
        var kind = FileKinds.KindOf(setting);
        var model = _model;
        // baseline holds the last committed path; carried is set once typing is handed to a
        // carrier, and asking while a confirmation is open, and both stop CommitMaybe.
        var baseline = model.Value(setting.DottedKey);
        var carried = false;
        var asking = false;
        (string, bool) typing = default;

        var text = new TextBlock { Text = Caption(setting.Key), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap };
        AddTip(text, setting);

        var box = new TextBox { Text = baseline, MinWidth = 320, TabIndex = 4 };

        // Commits the box text only when it differs from baseline; with confirmation callbacks
        // attached and closing false, the commit goes through Ask instead.
        void CommitMaybe(bool closing)
        {
            var value = box.Text ?? "";

            if (carried || asking || value == baseline)
            {
                return;
            }

            if (closing && AskBeforeDeleting != null)
            {
                // Builds keys such as storage.<prefix>_cleanup and storage.<prefix>_age_cleanup
                // for this kind of file.
                var popped = "storage." + FileKinds.Prefix(kind);

                // When closing with either cleanup switched on, the typed path is thrown away and
                // the box shows baseline again instead of committing without a question.
                if (model.Value(popped + "_cleanup").Equals("true", StringComparison.OrdinalIgnoreCase) ||
                    model.Value(popped + "_age_cleanup").Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    box.Text = baseline;

                    return;
                }
            }

            if (!closing && (AskBeforeDeleting != null || AskAboutOldFolder != null))
            {
                // Ask runs without being awaited; asking stops further commits until it finishes.
                _ = Ask(value);

                return;
            }

            baseline = value;
            model.Set(setting.DottedKey, value);
        }

        // Redraws only when the view still shows the same model and the open category still holds
        // this setting, so a stale row does not redraw an unrelated page.
        void FoundEmpty()
        {
            if (ReferenceEquals(_model, model) && _category is { } cat && cat.Settings.Any(item => item.DottedKey == setting.DottedKey))
            {
                Draw();
            }
        }

        async Task Ask(string typed)
        {
            asking = true;
            var was = baseline;
            var old = OldFolderCard.Choice.Leave;

            try
            {
                // Deletion is asked first; the old-folder card is shown only if that was not
                // refused, and choosing Cancel there also cancels.
                var cancel = AskBeforeDeleting is { } deleting &&
                    !await AskAsync(() => deleting(new Dictionary<string, string> { [setting.DottedKey] = typed }));

                if (!cancel && AskAboutOldFolder is { } card)
                {
                    old = await AskAsync(() => card(kind, was, typed));
                    cancel = old == OldFolderCard.Choice.Cancel;
                }

                if (cancel)
                {
                    box.Text = was;

                    return;
                }

                baseline = typed;
                model.Set(setting.DottedKey, typed);

                // Keep hands the previous folder to KeepOldFolder after the new path is stored.
                if (old == OldFolderCard.Choice.Keep)
                {
                    KeepOldFolder?.Invoke(kind, was);
                }
            }
            finally
            {
                asking = false;

                // If the page was rebuilt while the question was open, this box is gone, so a
                // redraw is posted to show the result in the new row.
                if (!box.IsAttachedToVisualTree())
                {
                    Dispatcher.UIThread.Post(FoundEmpty);
                }
            }
        }

        // Lets a redraw take text the user has not committed: returns null when nothing is
        // pending, otherwise marks it carried so this row never commits it, and returns the text
        // and whether the box had focus.
        _typingCarriers[setting.DottedKey] = () =>
        {
            var value = box.Text ?? "";

            if (asking || value == baseline)
            {
                return null;
            }

            carried = true;

            return (value, box.IsFocused);
        };

        // Restores text carried from the row this one replaces; since it differs from baseline, it
        // is committed on the next focus loss.
        if (_carriedTyping.Remove(setting.DottedKey, out typing))
        {
            box.Text = typing.Item1;

            if (typing.Item2)
            {
                // Focus is posted because the box is not yet in the visual tree; the caret goes to
                // the end of the restored text.
                Dispatcher.UIThread.Post(() =>
                {
                    box.Focus();
                    box.CaretIndex = typing.Item1.Length;
                });
            }
        }

        box.LostFocus += (_, _) => CommitMaybe(false);
        // Leaving the visual tree commits like losing focus, unless the text was already carried
        // to a new row.
        box.DetachedFromVisualTree += (_, _) => CommitMaybe(false);

        var openFolder = new Button { Content = LooksLike.Folder, Classes = { "ghost" }, TabIndex = 5 };

        openFolder.Click += (_, _) =>
        {
            CommitMaybe(false);
            // An empty or blank path opens the default folder for this kind of file.
            Chrome.ShowInExplorer(string.IsNullOrWhiteSpace(box.Text) ? FileKinds.DefaultFolder(kind) : box.Text);
        };

        var browse = new Button { Content = "...", Classes = { "ghost" }, TabIndex = 6 };

        browse.Click += async (_, _) =>
        {
            var top = TopLevel.GetTopLevel(this);

            if (top == null)
            {
                return;
            }

            var options = new FolderPickerOpenOptions { AllowMultiple = false, Title = Language.Of("Choose a folder") };
            options.SuggestedStartLocation = await FolderAt(top, box.Text ?? "");

            var picked = await top.StorageProvider.OpenFolderPickerAsync(options);

            // Only a picked folder with a local path is used, and it is committed straight away
            // like a typed path.
            if (picked.Count > 0 && picked[0].TryGetLocalPath() is { } local)
            {
                box.Text = local;
                CommitMaybe(false);
            }
        };

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { openFolder, browse } };
        DockPanel.SetDock(buttons, Dock.Right);

        // The DockPanel gives its last child the remaining space, so the text box fills what the
        // buttons leave.
        var field = new DockPanel { VerticalAlignment = VerticalAlignment.Center, Children = { buttons, box } };

        var row = new Grid
        {
            Margin = new(0, 6),
            ColumnDefinitions =
            {
                new(new GridLength(1, GridUnitType.Star)),
                new(new GridLength(1, GridUnitType.Auto))
            }
        };

        row.Children.Add(text);
        Grid.SetColumn(field, 1);
        row.Children.Add(field);

        return row;
    }

    /// <summary>
    /// Plain text settings write every keystroke to the model with no confirmation; the initial
    /// text is set before the handler is attached, so loading writes nothing.
    /// </summary>
    Control TextRow(SettingDescriptor setting)
    {
        var box = new TextBox { Text = _model.Value(setting.DottedKey), MinWidth = 320, TabIndex = 4 };

        box.TextChanged += (_, _) => _model.Set(setting.DottedKey, box.Text ?? "");

        var row = PairRow(setting.Key, false);
        Grid.SetColumn(box, 1);
        row.Children.Add(box);

        return row;
    }
}
