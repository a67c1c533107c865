/*
 * Builds the editing control for one setting, chosen by the setting's Kind, and wires the
 * control's change events back to SaveSetting, whose awaited boolean result tells whether the new
 * value was taken. Each editor starts from the model's current string for the dotted key, and many
 * are also recorded in per-key dictionaries or lists (_spinners, _toggles, _folders,
 * _devicePickers and others) so the rest of the view can reach them after building. Several
 * editors put themselves back to the stored value when a save is refused, using a local guard flag
 * so that the revert does not trigger another save. A switch that names an InlineKey builds that
 * companion's editor recursively, with _besideSwitch set only for the length of that nested call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public partial class SettingsView : UserControl
{
    /// <summary>The control for one setting.</summary>
    private Control BuildEditor(SettingDescriptor setting)
    {
        // Every case starts from this stored string; a missing or unparsed value is handled per
        // kind below rather than here.
        string key = setting.DottedKey;
        string current = _model.Value(key);
        switch (setting.Kind)
        {
            case SettingKind.Integer:
            {
                decimal number;
                // A stored value that is not an invariant-culture integer, empty included, starts
                // the spinner at the setting's minimum, so "abc" with a minimum of 5 shows 5.
                if (!decimal.TryParse(current, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                    number = (decimal)setting.Minimum;
                // Only for this key, a value below the minimum is replaced by what Number reads
                // for replay.duration_seconds, with 60 passed as its second argument; with a
                // minimum of 10 and a stored 5, the replay duration is shown instead.
                if (key == "service.save_seconds" && number < (decimal)setting.Minimum)
                    number = (decimal)Number("replay.duration_seconds", 60);

                var spin = SettingRow.Spinner((decimal)setting.Minimum, (decimal)setting.Maximum,
                    (decimal)setting.Step, number, setting.Unit, 210);
                // When SettingRow.NoLimit treats the stored value as unlimited, the spinner is
                // cleared to null, so it shows no number instead of the one computed above.
                if (SettingRow.NoLimit(setting, current))
                    spin.Value = null;
                // Indexed by key, so building the same key again replaces the earlier spinner.
                _spinners[key] = spin;

                HeldNumber? held = null;
                // A held number exists only for keys CleanupRules.MayDelete accepts and only while
                // an AskBeforeDeleting handler is set; it asks with a one-entry dictionary of key
                // to new text through AskAsync, and on acceptance writes the text to the model and
                // refreshes the details.
                if (CleanupRules.MayDelete(key) && AskBeforeDeleting is { } deleting)
                    held = new HeldNumber(spin, text => AskAsync(() => deleting(new Dictionary<string, string> { [key] = text })),
                        text => { _model.Set(key, text); RefreshDetails(); });
                if (held != null) _heldNumbers[key] = held;

                // Captured once, after the no-limit check, so the lambda below returns the
                // build-time value (possibly null) and not the spinner's live value.
                decimal? shown = spin.Value;
                // Saving goes through SaveNumber with held, which is null for keys that need no
                // deletion check.
                SettingRow.SaveOnLeave(spin,
                    () => shown,
                    (amount) => SaveNumber(key, held, amount));
                return spin;
            }

            case SettingKind.Boolean:
            {
                // Only "true", in any letter case, turns the switch on; empty or any other text
                // leaves it off. The empty On and Off contents hide the switch's labels.
                var toggle = new ToggleSwitch
                {
                    IsChecked = current.Equals("true", StringComparison.OrdinalIgnoreCase),
                    OnContent = "",
                    OffContent = "",
                };

                // Setting IsChecked during a revert raises IsCheckedChanged again; this flag makes
                // that nested call return at once, so the restored state is not saved a second
                // time.
                bool puttingBack = false;
                toggle.IsCheckedChanged += async (_, _) =>
                {
                    if (puttingBack) return;

                    string value = toggle.IsChecked == true ? "true" : "false";
                    if (!await SaveSetting(key, value))
                    {
                        puttingBack = true;
                        // The revert reads the model instead of simply flipping the switch back,
                        // so the switch ends up matching whatever the model holds after the
                        // refused save.
                        toggle.IsChecked = _model.Value(key).Equals("true", StringComparison.OrdinalIgnoreCase);
                        puttingBack = false;
                    }
                };
                _toggles[key] = toggle;

                // The setting this switch names as its InlineKey is built inline beside the switch
                // and is only enabled while the switch is on.
                var companion = SettingCatalog.Categories
                    .SelectMany(c => c.Settings)
                    .FirstOrDefault(x => x.DottedKey == setting.InlineKey);
                if (companion is not null)
                {
                    Control beside;
                    // The flag is on only during the nested build, which is how a hotkey editor
                    // built here learns it sits beside a switch; the finally block clears it even
                    // if the build throws.
                    _besideSwitch = true;
                    try
                    {
                        beside = BuildEditor(companion);
                    }
                    finally
                    {
                        _besideSwitch = false;
                    }
                    // The inline editor gets the companion's own name and explanation through
                    // SettingRow.Name.
                    SettingRow.Name(beside, companion.Name, companion.Explains);
                    if (beside is NumericUpDown) beside.Width = 150;

                    // Run once now for the starting state and again on every change; because a
                    // refused save flips IsChecked back, this handler also runs after the revert,
                    // so the companion's enabled state follows the restored value.
                    void followSwitch() => beside.IsEnabled = toggle.IsChecked == true;

                    followSwitch();
                    toggle.IsCheckedChanged += (_, _) => followSwitch();
                    // The switch's minimum width is cleared so it sits closely beside the
                    // companion editor.
                    toggle.MinWidth = 0;
                    return Horizontal(toggle, beside);
                }
                return Horizontal(toggle);
            }

            case SettingKind.Choice:
            case SettingKind.LandingPage:
            {
                // Landing pages take their list from the catalog; every other choice setting uses
                // its own descriptor's choices.
                var choices = setting.Kind == SettingKind.LandingPage
                    ? SettingCatalog.LandingPages() : setting.Choices;
                var combo = new ComboBox
                {
                    ItemsSource = choices.Select(c => new ComboBoxItem { Content = c.Name, Tag = c.Value }).ToList(),
                    Width = 210,
                };
                combo.SelectedIndex = SettingRow.ChoiceShown(choices, key, current, setting.Fallback);
                // Any value other than "card" is mirrored as "automatic" in _shownWhilePlaying.
                if (key == "notifications.while_playing")
                    _shownWhilePlaying = current == "card" ? "card" : "automatic";
                // chosen holds the last index the model accepted, so a refused save can restore
                // it.
                int chosen = combo.SelectedIndex;
                bool goingBack = false;
                combo.SelectionChanged += async (_, _) =>
                {
                    // A cleared selection (index -1) is ignored, and goingBack stops the restore
                    // below from saving again.
                    if (goingBack || combo.SelectedIndex < 0) return;
                    var picked = choices[combo.SelectedIndex].Value;
                    if (!await SaveSetting(key, picked))
                    {
                        goingBack = true;
                        combo.SelectedIndex = chosen;
                        goingBack = false;
                        return;
                    }
                    // The remembered index moves only after a successful save.
                    chosen = combo.SelectedIndex;
                    if (key == "notifications.while_playing")
                        _shownWhilePlaying = picked == "card" ? "card" : "automatic";
                };
                return combo;
            }

            case SettingKind.Directory:
            {
                // KindOf returns a nullable kind; a key without one falls back to the kind's
                // default value.
                var folder = KindOf(key).GetValueOrDefault();
                var box = new TextBox
                {
                    Text = current,
                    Width = 210,
                    PlaceholderText = FileKinds.DefaultFolder(folder),
                };
                var model = _model;
                // saved is the last text the model accepted and is what a refused edit reverts to.
                string saved = current;
                bool carried = false;
                bool asking = false;

                // Text left behind when an earlier box for this folder was detached while asking
                // is restored; if that box had focus, the caret is moved to the end once the new
                // box has loaded.
                if (_typing.Remove(folder, out var typing))
                {
                    box.Text = typing.Item1;
                    if (typing.Item2) Dispatcher.UIThread.Post(() => box.CaretIndex = box.Text?.Length ?? 0, DispatcherPriority.Loaded);
                }

                // The _folders entry lets other code switch asking on or off and read the box's
                // text and focus, which it gets only while asking is on, otherwise null.
                _folders.Add((folder, box, (allowed) => asking = allowed,
                    () => asking ? (box.Text ?? "", box.IsFocused) : ((string, bool)?)null));
                box.LostFocus += async (_, _) =>
                {
                    if (carried) return;

                    // On success the box shows the model's stored value, which is what the next
                    // refusal reverts to.
                    if (await SaveSetting(key, box.Text ?? ""))
                    {
                        saved = model.Value(key);
                        box.Text = saved;
                    }
                    else if (!asking)
                        box.Text = saved;
                    // FoundFolder is told the final text whether the save was taken or not.
                    FoundFolder(box.Text ?? "");
                };
                // While asking, the typed text and focus are kept in _typing, keyed by folder, so
                // a rebuilt box for the same folder can pick them up.
                box.DetachedFromVisualTree += (_, _) =>
                {
                    if (asking)
                        _typing[folder] = (box.Text ?? "", box.IsFocused);
                };
                box.TextChanged += (_, _) => OnFolderEdited(key);
                Chrome.LeaveFieldOnEnterOrEscape(box);

                var open = Chrome.PathButton(Language.Of("Open"));
                open.Click += (_, _) =>
                {
                    var typed = box.Text ?? "";
                    // Blank or whitespace text opens the default folder for this kind; if showing
                    // the folder fails, a refusal is shown without being awaited.
                    if (!Chrome.ShowInExplorer(typed.Trim().Length > 0 ? typed : FileKinds.DefaultFolder(folder)))
                        _ = ShowRefusal(setting, Language.Of("It may have been moved, renamed or deleted."));
                };
                var change = Chrome.PathButton(Language.Of("Change..."));
                change.Click += async (_, _) =>
                {
                    var where = await PickFolder(folder, box.Text ?? "", key);
                    // A null result means no folder was picked, and nothing changes.
                    if (where is null) return;
                    box.Text = where;
                    // The save result is not checked: the box is reset from the model either way,
                    // so a refused pick shows the previously stored path again.
                    await SaveSetting(key, where);
                    saved = model.Value(key);
                    box.Text = saved;
                    FoundFolder(saved);
                };

                return Horizontal(box, change, open);
            }

            case SettingKind.Hotkey:
            {
                // The stored value is split into two key slots by Slots; Join recombines them on
                // each commit.
                var (firstKeys, secondKeys) = Slots(current);

                HotkeyBox Slot(string text, bool primary)
                {
                    var box = new HotkeyBox { Value = text, Tag = key, PollDevices = PollDevices, PollKeys = PollKeys };
                    box.CapturingChanged += capturing => HotkeyCapturing?.Invoke(capturing);
                    DesktopSlot(box, key, primary);
                    return box;
                }

                HotkeyBox first = Slot(firstKeys, true);
                HotkeyBox second = Slot(secondKeys, false);
                // The second slot goes in column 2, past the 8-pixel gap column.
                Grid.SetColumn(second, 2);

                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*") };
                grid.Children.Add(first);
                grid.Children.Add(second);

                // HotkeyWarning wraps the grid and hands back, as holder, the control this case
                // returns.
                var warning = HotkeyWarning(grid, out var holder);
                // Copied now because the field is reset as soon as the nested build returns, while
                // the clash checks run later from the event handlers.
                bool besideSwitch = _besideSwitch;

                void checkClash() => ShowHotkeyClash(warning, key, first.Value, second.Value, besideSwitch);

                // A commit in either slot first takes the hotkey away from other settings, then
                // saves both slots joined, without awaiting the result, and then checks for
                // clashes again.
                first.Committed += (hotkey) =>
                {
                    TakeFromOthers(key, hotkey);
                    _ = SaveSetting(key, Join(hotkey, second.Value));
                    checkClash();
                };
                second.Committed += (hotkey) =>
                {
                    TakeFromOthers(key, hotkey);
                    _ = SaveSetting(key, Join(first.Value, hotkey));
                    checkClash();
                };
                // The first clash check runs at build time, against the stored values.
                checkClash();

                return holder;
            }

            case SettingKind.Webcam:
            case SettingKind.AudioInput:
            case SettingKind.AudioOutput:
            {
                // One device list per kind; webcams and audio devices share the AudioInput item
                // template.
                var inputs = _audioDevices.For(setting.Kind);
                var combo = new ComboBox
                {
                    ItemsSource = inputs,
                    Width = DevicePickerWidth(),
                    PlaceholderText = DevicePlaceholder(setting.Kind, inputs),
                    ItemTemplate = new FuncDataTemplate<AudioInput>((input, _) => SettingRow.DeviceRow(input)),
                };
                combo.SelectedIndex = DevicePick(setting.Kind, inputs, current);
                combo.SelectionChanged += async (_, _) =>
                    await SaveSetting(key, combo.SelectedItem is AudioInput input ? input.Id : "");
                _devicePickers.Add(combo);
                SettingRow.HoldOnUse(this);
                DropDowns.Hang(combo, true);
                return combo;
            }

            case SettingKind.AudioApps:
            {
                var button = new AppListButton(current, () => _model.Value(key))
                {
                    MaxWidth = DevicePickerWidth(),
                };
                button.Changed += (name) => _ = SaveSetting(key, name);
                return button;
            }

            case SettingKind.Display:
            {
                // The list is "Automatic" at index 0, then "Inherited" at index 1 only for
                // notifications.playing_display, then one entry per display; first is where the
                // displays start.
                var displays = PlacementDisplays;
                var choices = new List<string> { Language.Of("Automatic") };

                bool usual = key == "notifications.playing_display";
                if (usual) choices.Add(Language.Of("Inherited"));

                int first = choices.Count;
                choices.AddRange(displays.Select(m => m.Label));

                var combo = new ComboBox
                {
                    ItemsSource = choices,
                    Width = 210,
                };

                // The stored value is matched against each display's Index written as invariant
                // text.
                int shown = -1;
                var index = 0;
                for (; index < displays.Count; index++)
                    if (displays[index].Index.ToString(CultureInfo.InvariantCulture) == current) { shown = index; break; }

                // With no matching display, the playing-display row shows "Inherited" when the
                // while-playing style is "card", and "Automatic" in every other case. With two
                // leading entries and a match at display 1, the combo shows index 3.
                combo.SelectedIndex = shown < 0
                    ? (usual && _model.Value("notifications.while_playing") == "card" ? 1 : 0)
                    : shown + first;
                ComboBox? cornerOf = null;

                // The corner picker is disabled while the playing-display row is set to
                // "Inherited".
                void showCorner()
                {
                    if (cornerOf is not null)
                        cornerOf.IsEnabled = !(usual && combo.SelectedIndex == 1);
                }

                combo.SelectionChanged += async (_, _) =>
                {
                    // Both leading entries give off below zero and save an empty string; for
                    // example, with first at 2, index 3 saves displays[1].Index.
                    var off = combo.SelectedIndex - first;
                    await SaveSetting(key,
                        off < 0 || off >= displays.Count ? "" : displays[off].Index.ToString(CultureInfo.InvariantCulture));
                    showCorner();
                };

                // Without a corner key the plain combo is returned; cornerOf stays null, so
                // showCorner does nothing.
                if (setting.CornerKey.Length == 0) return combo;

                var cornerKey = setting.CornerKey;
                var corners = SettingCatalog.Corners;
                var corner = new ComboBox
                {
                    ItemsSource = corners.Select(c => c.Name).ToList(),
                    Width = CornerWidth(),
                };
                var stored = _model.Value(cornerKey);
                // A stored corner not in the list shows the first corner.
                var here = corners.ToList().FindIndex(c => c.Value == stored);
                corner.SelectedIndex = Math.Max(here, 0);
                corner.SelectionChanged += async (_, _) =>
                {
                    if (corner.SelectedIndex < 0) return;
                    var picked = corners[corner.SelectedIndex].Value;
                    // stored follows only accepted saves, so a refused pick goes back to the last
                    // accepted corner, or to the first if that one is not listed.
                    if (await SaveSetting(cornerKey, picked))
                        stored = picked;
                    else
                        corner.SelectedIndex = Math.Max(corners.ToList().FindIndex(c => c.Value == stored), 0);
                };
                // Assigned only after the corner's handler is wired, and showCorner then applies
                // the starting enabled state.
                cornerOf = corner;
                showCorner();

                // Width is reset to NaN so the display combo stretches across its star column
                // instead of keeping 210.
                combo.Width = double.NaN;
                combo.HorizontalAlignment = HorizontalAlignment.Stretch;
                combo.IsVisible = true;
                combo.ItemTemplate = new FuncDataTemplate<string>((text, _) => new TextBlock { Text = text });

                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,Auto") };
                Grid.SetColumn(combo, 0);
                Grid.SetColumn(corner, 2);
                grid.Children.Add(combo);
                grid.Children.Add(corner);
                grid.Tag = "placement";

                // When there is a sample, two more columns (an 8-pixel gap and an Auto column)
                // hold a Test button in column 4.
                var sample = SampleOf(key);
                if (sample != null)
                {
                    grid.ColumnDefinitions.Add(new ColumnDefinition(8, GridUnitType.Pixel));
                    grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                    var test = new Button
                    {
                        Content = Language.Of("Test"),
                        Width = SampleWidth(),
                        HorizontalContentAlignment = HorizontalAlignment.Center,
                    };
                    // The accessible name depends on which sample is shown.
                    AutomationProperties.SetName(test, Language.Of(sample == "sample_playing"
                        ? "Show a sample notification while playing" : "Show a sample notification"));
                    // The sample is started without being awaited, with ReadSaved passed along.
                    test.Click += (_, _) => _ = SampleCard(sample, ReadSaved);
                    Grid.SetColumn(test, 4);
                    grid.Children.Add(test);
                }

                return grid;
            }

            case SettingKind.EncoderPreset:
            {
                // An empty codec is treated as "h264"; for section "video" and codec "hevc", the
                // preset key is "video.preset_hevc".
                var codec = _model.Value(setting.Section + ".codec");
                if (codec.Length == 0) codec = "h264";
                var presetKey = setting.Section + ".preset_" + codec;
                // A codec with no known presets gets an empty list, which leaves the combo empty
                // with nothing selected.
                IReadOnlyList<EncoderPreset> presets = _presets.TryGetValue(codec, out var known)
                    ? known : Array.Empty<EncoderPreset>();
                var combo = new ComboBox
                {
                    ItemsSource = presets,
                    Width = 210,
                    ItemTemplate = new FuncDataTemplate<EncoderPreset>((preset, _) =>
                        new TextBlock { Text = preset?.Name }),
                };
                var token = _model.Value(presetKey);
                for (int index = 0; index < presets.Count; index++)
                {
                    if (presets[index].Token == token)
                    {
                        combo.SelectedIndex = index;
                        break;
                    }
                }
                // If the stored token matches no preset, the one with token "default" is used,
                // otherwise the first preset; the default tuple from FirstOrDefault has a null
                // preset, which is what the check below tests.
                if (combo.SelectedIndex < 0 && presets.Count > 0)
                {
                    var fallback = presets.Select((preset, index) => (preset, index))
                        .FirstOrDefault(pair => pair.preset.Token == "default");
                    combo.SelectedIndex = fallback.preset is not null ? fallback.index : 0;
                    // This choice is written straight to the model without SaveSetting, and
                    // because it happens before the handler below is attached, the selection made
                    // at build time saves nothing.
                    _model.Set(presetKey, presets[combo.SelectedIndex].Token);
                }
                combo.SelectionChanged += async (_, _) =>
                {
                    if (combo.SelectedItem is EncoderPreset preset)
                        await SaveSetting(presetKey, preset.Token);
                };
                return combo;
            }

            case SettingKind.Notification:
            {
                // An empty Key makes the master row, which uses section.enabled and section.sound;
                // a Key of "x" gives section.x_enabled and section.x_sound.
                var prefix = setting.Key.Length > 0 ? setting.Key + "_" : "";
                var section = setting.Section + "." + prefix;
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("62,62") };
                var enabled = NotificationToggle(section + "enabled", setting.Name, "Enabled", "Show this notification");
                var sound = NotificationToggle(section + "sound", setting.Name, "Sound", "Play a sound with it");
                Grid.SetColumn(enabled, 0);
                Grid.SetColumn(sound, 1);
                grid.Children.Add(enabled);
                grid.Children.Add(sound);
                // The master toggles are kept in _allNotifications and _allSound with their own
                // handlers; per-row toggles go into _notificationRows, and only their enabled
                // switch reports changes.
                if (setting.Key.Length == 0)
                {
                    _allNotifications = enabled;
                    _allSound = sound;
                    enabled.IsCheckedChanged += (_, _) => OnAllNotificationsChanged();
                    sound.IsCheckedChanged += (_, _) => OnAllSoundChanged();
                    return grid;
                }
                enabled.IsCheckedChanged += (_, _) => OnNotificationRowChanged();
                _notificationRows.Add((enabled, sound));
                return grid;
            }

            case SettingKind.ShownIn:
            {
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("62,62") };
                // The sidebar toggle always exists; the tray toggle in column 1 is added only when
                // a PairKey is set. Both are indexed by their own keys in _toggles.
                var sidebar = NotificationToggle(setting.DottedKey, setting.Name, "Sidebar", "Show this row in the sidebar");
                _toggles[setting.DottedKey] = sidebar;
                grid.Children.Add(sidebar);
                if (setting.PairKey.Length > 0)
                {
                    var tray = NotificationToggle(setting.PairKey, setting.Name, "Tray", "Show this row on the card over the tray icon");
                    _toggles[setting.PairKey] = tray;
                    Grid.SetColumn(tray, 1);
                    grid.Children.Add(tray);
                }
                return grid;
            }

            case SettingKind.Action:
            {
                // This key builds its own row instead of a button.
                if (setting.Key == "streamdeck")
                    return DeckPluginRow(setting);

                // Known keys get a fixed label and any other key shows the setting name, while the
                // accessible name is always the setting name.
                var button = new Button
                {
                    Content = setting.Key switch
                    {
                        "check_now" => Language.Of("Check now"),
                        "export" => Language.Of("Export..."),
                        "import" => Language.Of("Import..."),
                        "reset" => Language.Of("Restore..."),
                        "default_apps" => Language.Of("Open"),
                        _ => setting.Name,
                    },
                    MinWidth = 210,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                };
                AutomationProperties.SetName(button, setting.Name);
                button.Click += (_, _) => RunAction(setting);
                // This button is kept in _originalsKey and ShowOriginals runs at once to set its
                // starting state.
                if (setting.Key == "clear_picture_originals")
                {
                    _originalsKey = button;
                    ShowOriginals();
                }
                return button;
            }

            case SettingKind.Actions:
            {
                var row = new WrapPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    ItemSpacing = 8,
                    LineSpacing = 8,
                };

                // A null Choices list gives an empty row. Each button only raises ActionRequested
                // with its choice's value and saves nothing here.
                foreach (var choice in setting.Choices ?? Array.Empty<SettingChoice>())
                {
                    var chosen = choice;
                    var button = new Button { Content = chosen.Name, HorizontalContentAlignment = HorizontalAlignment.Center };
                    button.Click += (_, _) => ActionRequested?.Invoke(chosen.Value);
                    row.Children.Add(button);
                }

                return row;
            }

            case SettingKind.UpdateSchedule:
            {
                var on = new ToggleSwitch
                {
                    IsChecked = current.Equals("true", StringComparison.OrdinalIgnoreCase),
                    OnContent = "", OffContent = "",
                    MinWidth = 0, VerticalAlignment = VerticalAlignment.Center,
                };
                // The switch saves under this setting's key, while the frequency combo always
                // saves under "updates.frequency".
                var choices = setting.Choices ?? Array.Empty<SettingChoice>();
                var every = new ComboBox
                {
                    ItemsSource = choices.Select(choice => choice.Name).ToList(),
                    Width = 210,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                var stored = _model.Value("updates.frequency");
                var matching = choices.ToList().FindIndex(choice => choice.Value.Equals(stored, StringComparison.OrdinalIgnoreCase));
                // An unknown stored frequency falls back to "daily", or to the first choice if
                // "daily" is not listed.
                every.SelectedIndex = matching < 0 ? Math.Max(0, choices.ToList().FindIndex(
                    choice => choice.Value == "daily")) : matching;
                every.SelectionChanged += async (_, _) =>
                {
                    // The bounds check skips a cleared selection (index -1).
                    if (every.SelectedIndex >= 0 && every.SelectedIndex < choices.Count)
                        await SaveSetting("updates.frequency", choices[every.SelectedIndex].Value);
                };

                _updateFrequency = every;
                _toggles[key] = on;
                on.IsCheckedChanged += async (_, _) =>
                    await SaveSetting(key, on.IsChecked == true ? "true" : "false");

                return Horizontal(on, every);
            }

            case SettingKind.Volume:
            {
                // Each slider change is saved without being awaited, and the slider is kept in
                // _volumes by key.
                var volume = new VolumeRow(current, value => _ = SaveSetting(key, value), 150);
                _volumes[key] = volume.Slider;
                return volume;
            }

            case SettingKind.Multiplier:
            case SettingKind.Gigabytes:
            {
                HeldNumber? held = null;
                // The callback reads held when it runs rather than when it is created, so the
                // HeldNumber assigned below still takes effect; with no held number, the value is
                // saved directly.
                var field = SettingRow.Number(setting, current, value =>
                {
                    if (held is not null) held.Change(value);
                    else _ = SaveSetting(key, value);
                });
                if (CleanupRules.MayDelete(key) && AskBeforeDeleting is { } deleting)
                {
                    held = new HeldNumber(field, text => AskAsync(() => deleting(new Dictionary<string, string> { [key] = text })),
                        text => { _model.Set(key, text); RefreshDetails(); });
                    _heldNumbers[key] = held;
                }
                field.Width = 210;
                _spinners[key] = field;
                return field;
            }

            case SettingKind.Threshold:
            {
                // The meter and readout together fill 194 plus the 8 spacing, so the row is always
                // 202 wide whatever ReadoutWidth returns.
                var readoutWidth = ThresholdMeter.ReadoutWidth(44);
                var meter = new ThresholdMeter
                {
                    Width = 194 - readoutWidth,
                    VerticalAlignment = VerticalAlignment.Center,
                    Value = int.TryParse(current, NumberStyles.Integer, CultureInfo.InvariantCulture, out var level)
                        ? level : -40,
                    Volume = () => LiveLevel(key),
                };
                var readout = new TextBlock
                {
                    Width = readoutWidth,
                    TextAlignment = TextAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    Text = ThresholdMeter.Said(meter.Value),
                };
                // Each change updates the readout and saves at once, without awaiting the result.
                meter.ValueChanged += value =>
                {
                    readout.Text = ThresholdMeter.Said(value);
                    _ = SaveSetting(key, value.ToString(CultureInfo.InvariantCulture));
                };
                var row = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                };
                row.Children.Add(meter);
                row.Children.Add(readout);
                return row;
            }

            case SettingKind.Page:
            {
                var open = new Button
                {
                    Content = Language.Of("Open"),
                    MinWidth = 210,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                };
                open.Click += (_, _) => OpenFor(setting);
                return open;
            }

            case SettingKind.Text:
            default:
            {
                var box = new TextBox { Text = current, Width = 210 };
                var fileKind = KindOf(key);
                // The sample pattern placeholder appears only for filename-pattern keys that also
                // have a file kind; other text boxes have no placeholder.
                box.PlaceholderText = fileKind.HasValue && key.EndsWith("_filename_pattern", StringComparison.Ordinal) ? "%g %Y-%m-%d %H-%M-%S" : "";
                // FileNameGuard is attached to every filename-pattern key, whether or not it has a
                // file kind.
                if (key.EndsWith("_filename_pattern", StringComparison.Ordinal)) FileNameGuard.Attach(box);
                box.TextChanged += (_, _) => OnTextEdited(key, box);
                Chrome.LeaveFieldOnEnterOrEscape(box);

                // Only filename patterns with a known file kind get WithExample's wrapper;
                // everything else returns the bare box.
                if (KindOf(key) is { } kind && key.EndsWith("_filename_pattern", StringComparison.Ordinal))
                    return WithExample(box, kind);

                return box;
            }
        }
    }
}
