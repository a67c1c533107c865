using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Settings;

using Language = Garmeza.Gui.Settings.Language;

namespace Garmeza.Gui.Views;

// A game's own settings card: each setting reads the game's override and falls
// back to the default.
public sealed class GameSettingsCard : ModalCard
{
    readonly GameListEntry? _entry;
    // The overrides this card edits: the entry's own for a game on the list,
    // the game's own settings otherwise.
    readonly Dictionary<string, string> _overrides;
    // Where the game stores its files. Null for a list entry.
    readonly string? _storageFolder;
    readonly SettingsModel _defaults;
    readonly Action _changed;
    readonly Dictionary<string, (SettingDescriptor Setting, Control Editor)> _built = new(StringComparer.OrdinalIgnoreCase);
    readonly AudioDevices _devices;
    readonly DockPanel _body;
    readonly IReadOnlyList<DisplayInfo>? _displays;
    readonly TargetKind _openedKind;
    readonly string _openedValue;
    readonly TextBlock _ruleNote = new()
    {
        Text = Language.Of("Type the window's title first."),
        Foreground = Palette.WarningText,
        FontSize = 12,
        Margin = new Thickness(0, 8, 0, 0),
        IsVisible = false,
    };
    readonly EncoderLimits _limits;
    string _captioned = "";

    public GameSettingsCard(GameListEntry entry, SettingsModel defaults, string title,
        Action changed, AudioDevices? devices = null,
        IReadOnlyList<DisplayInfo>? displays = null, EncoderLimits? limits = null)
        : this(entry, entry.Overrides, null, defaults, title, changed, devices, displays, limits) { }

    public GameSettingsCard(GameOwnSettings game, SettingsModel defaults, string title,
        Action changed, AudioDevices? devices = null, EncoderLimits? limits = null)
        : this(null, game.Overrides, game.RulesFolder, defaults, title, changed, devices, null, limits) { }

    GameSettingsCard(GameListEntry? entry, Dictionary<string, string> overrides, string? storageFolder,
        SettingsModel defaults, string title, Action changed, AudioDevices? devices,
        IReadOnlyList<DisplayInfo>? displays, EncoderLimits? limits)
    {
        SettingRow.KeepColumn(this);
        _entry = entry;
        _overrides = overrides;
        _storageFolder = storageFolder;
        _defaults = defaults;
        _changed = changed;
        _devices = devices ?? AudioDevices.None;
        _displays = displays;
        // Limits may be null here; they are passed on to SettingRow and ChoiceItems as is.
        _limits = limits!;

        Width = 620;
        FitToContent(320);

        var restoreAll = new Button { Content = Language.Of("Restore everything to default settings") };
        restoreAll.Click += async (_, _) =>
        {
            // Nothing to restore means no confirmation is asked.
            if (_overrides.Count == 0) return;
            if (!await GameListView.ConfirmAsync(this,
                Language.Of("Restore every setting?"),
                Language.Of("Every setting on this card goes back to the default."),
                Language.Of("Restore everything"))) return;
            // The dictionary is shared with the entry or game, so clearing it clears the stored
            // overrides, and Rebuild redraws every row from defaults.
            _overrides.Clear();
            _changed();
            Rebuild();
        };
        var done = Primary(Language.Of("Done", "dismiss"), isDefault: true);
        done.Click += (_, _) =>
        {
            // Done is refused while a title-based entry has an empty title, since such an entry
            // would match no window.
            if (EmptyTitle) { _ruleNote.IsVisible = true; return; }
            Close();
        };

        // What to restore on Cancel.
        if (entry is not null)
        {
            // The opening rule is captured before any editing so Cancel can put it back.
            var (kind, value) = (entry.Kind, entry.Value);
            _openedKind = kind;
            _openedValue = value;
        }
        else
        {
            // A game's own settings have no rule to restore; these values are never used, since
            // EmptyTitle needs an entry.
            _openedKind = TargetKind.ExecutablePath;
            _openedValue = "";
        }

        _body = new DockPanel();
        Rebuild();
        Build(string.Format(CultureInfo.CurrentCulture, Language.Of("Settings for {0}"), title),
            _body, null, restoreAll, done);
    }

    // An entry recognized by its window title has nothing to recognize it by
    // while that title is empty.
    bool EmptyTitle => _displays is not null
        && _entry is { Kind: TargetKind.WindowExact or TargetKind.WindowSubstring }
        && string.IsNullOrWhiteSpace(_entry.Value);

    // Cancel also takes back the rule the card put on the entry.
    public override void Cancel()
    {
        // Only an entry left with an empty title is rolled back to its opening rule; other rule
        // edits stay when the card is cancelled.
        if (EmptyTitle && _entry is not null)
        {
            (_entry.Kind, _entry.Value) = (_openedKind, _openedValue);
            _changed();
        }
        base.Cancel();
    }

    void Rebuild()
    {
        _body.Children.Clear();
        _built.Clear();
        _captioned = "";
        if (_displays is not null && _entry is not null)
        {
            var rule = RuleBlock(_entry);
            DockPanel.SetDock(rule, Dock.Top);
            _body.Children.Add(rule);
        }
        var rows = SettingRow.Tabbed(
            setting => setting.Section == "storage" ? BuildStorageRow(setting) : BuildRow(setting),
            more: _storageFolder is null ? null
                : SettingCatalog.PerGameStorage.Where(setting => SettingGate.Shows(setting, _defaults.Value)));
        // Must run after Tabbed builds the panels, since it looks for TabPages among the returned
        // DockPanel's children.
        Loosen(rows);
        _body.Children.Add(rows);
        // Runs last so every row of this build is in _built before limits are applied.
        Restrict();
    }

    // The card scrolls by itself, so unlike Settings' tabs its tabs run on
    // instead of scrolling.
    static void Loosen(Control tabbed)
    {
        if (tabbed is not DockPanel panels)
            return;
        foreach (var tabs in panels.Children.OfType<TabPages>())
            tabs.Loose = true;
    }

    // The rules the entry is recognized by, with the note shown when the
    // window's title is still missing.
    Control RuleBlock(GameListEntry entry)
    {
        var listed = new TextBlock
        {
            Text = Language.Of("Recognized by"),
            FontWeight = FontWeight.Normal,
            Margin = new Thickness(0, 0, 0, 8),
        };
        var rules = GameListView.RuleEditor(entry, _displays!, this,
            () =>
            {
                _changed();
                // The note is hidden only once the title is filled in; it is never shown from
                // here, only by Done.
                if (!EmptyTitle)
                    _ruleNote.IsVisible = false;
            });

        // The note may still sit in the block of an earlier build, and one
        // panel holds a control once.
        var dock = _ruleNote.Parent as Panel;
        dock?.Children.Remove(_ruleNote);

        var block = new Border
        {
            Background = Palette.Filled,
            BorderBrush = Palette.Edge,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(14, 10, 17, 12),
            Margin = new Thickness(0, 0, 0, 14),
        };
        var stack = new StackPanel();
        stack.Children.Add(listed);
        stack.Children.Add(rules);
        stack.Children.Add(_ruleNote);
        block.Child = stack;
        return block;
    }

    // Holds each editor to what encoding can encode, as far as this card's
    // own overrides say it is.
    void Restrict()
    {
        foreach (var (setting, editor) in _built.Values)
            SettingRow.Restrict(setting, editor, Effective, _limits);
    }

    // What a setting amounts to: this card's own override, then what it
    // inherits.
    string Effective(string key) => _overrides.TryGetValue(key, out var value) ? value : Inherited(key);

    // What a setting amounts to when this card has not said otherwise. While
    // recording follows the video settings, a recording setting follows this
    // card's video setting.
    string Inherited(string key) =>
        _defaults.Value("recording.use_video_settings") == "false"
            || !key.StartsWith("recording.", StringComparison.Ordinal)
            ? _defaults.Value(key)
            : key == "recording.use_video_settings"
                ? _overrides.Keys.Any(own => own.StartsWith("recording.", StringComparison.Ordinal)
                    && own != "recording.use_video_settings")
                    ? "false"
                    : _defaults.Value(key)
                : Effective("video." + key["recording.".Length..]);

    // The dot a row wears when this card set its setting itself. It keeps its
    // column either way, so every row's columns stay the width they had.
    static Border OwnMark(bool own) => new()
    {
        Width = 6,
        Height = 6,
        CornerRadius = new CornerRadius(3),
        Background = Palette.Accent,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 8, 0),
        Opacity = own ? 1 : 0,
        Classes = { "own-mark" },
    };

    // mark, name, reset, value: the Settings page's row with the card's own mark.
    Control BuildRow(SettingDescriptor setting)
    {
        var key = setting.DottedKey;
        var own = _overrides.TryGetValue(key, out var set);
        var current = own ? set! : Inherited(key);
        var mark = OwnMark(own);

        var label = new TextBlock
        {
            Text = setting.Name,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };

        // The button holds its column whether or not this card has set
        // anything, so every row's columns stay the same width.
        var (column, reset) = SettingRow.Rollback();
        reset.IsVisible = own;

        // A reset writes the editor back, and that write must not be taken
        // for a change of the user's.
        var following = false;
        // The null placeholder lets the reset handler below capture the variable; the handler only
        // runs after the editor has been assigned.
        Control editor = null!;   // the controls below refer to it before it is built

        editor = BuildEditor(setting, current, current =>
        {
            if (following) return;
            _overrides[key] = current;
            mark.Opacity = 1;
            reset.IsVisible = true;
            _changed();
            // Limits are recomputed across every built row because one setting's value can narrow
            // what another editor may offer.
            Restrict();
        });
        SettingRow.Name(editor, setting.Name, setting.Description.Length > 0 ? setting.Explains : "");

        reset.Click += (_, _) =>
        {
            // The override is removed before Inherited is read, since Inherited itself consults
            // this card's overrides for recording keys.
            _overrides.Remove(key);
            // Set before the write and cleared in finally, so the editor's change callback sees
            // the write as following the inherited value and does not store it back as an
            // override, even if the write throws.
            following = true;
            try { SettingRow.Write(setting, editor, Inherited(key)); }
            finally { following = false; }
            mark.Opacity = 0;
            reset.IsVisible = false;
            _changed();
            Restrict();
        };

        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            Margin = SettingRow.RowMargin,
        };
        Grid.SetColumn(mark, 0);
        row.Children.Add(mark);
        var named = SettingRow.Named(label);
        Grid.SetColumn(named, 1);
        row.Children.Add(named);
        Grid.SetColumn(column, 2);
        row.Children.Add(column);
        Grid.SetColumn(editor, 3);
        row.Children.Add(editor);

        // Keyed case-insensitively, so a later row with the same key replaces the earlier one for
        // Restrict.
        _built[key] = (setting, row);
        return row;
    }

    // The per-game storage rows, grouped under a caption for each kind of file.
    Control BuildStorageRow(SettingDescriptor setting)
    {
        var (mark, label, column, reset, editor) = StorageRule(setting);
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            Margin = SettingRow.RowMargin,
        };
        Grid.SetColumn(mark, 0);
        row.Children.Add(mark);
        Grid.SetColumn(label, 1);
        row.Children.Add(label);
        Grid.SetColumn(column, 2);
        row.Children.Add(column);
        Grid.SetColumn(editor, 3);
        row.Children.Add(editor);

        Unknown(row);

        // Keys starting "replay" or "shared" share one caption, worded for both kinds when files
        // are pooled; other "recording" keys get their own, and everything else counts as
        // screenshots.
        var caption = setting.Key.StartsWith("replay", StringComparison.Ordinal)
            || setting.Key.StartsWith("shared", StringComparison.Ordinal)
                ? FileKinds.Pooled(_defaults.Value) ? "Replays and recordings" : "Replays"
            : setting.Key.StartsWith("recording", StringComparison.Ordinal) ? "Recordings" : "Screenshots";
        // Rows come in catalog order, so a caption is emitted only when it differs from the
        // previous row's; Rebuild resets _captioned so a rebuild starts captions afresh.
        if (caption == _captioned)
            return row;
        // Only the first group carries the storage note, so it appears once above all storage
        // rows.
        var first = _captioned.Length == 0;
        _captioned = caption;
        var group = new StackPanel();
        if (first)
            group.Children.Add(StorageNote());
        group.Children.Add(new TextBlock
        {
            Text = Language.Of(caption),
            FontSize = 12,
            FontWeight = FontWeight.Normal,
            Opacity = 0.7,
            Margin = new Thickness(0, first ? 0 : 10, 0, 2),
        });
        group.Children.Add(row);
        return group;
    }

    // The note above the storage limits: a game without a folder of its own
    // cannot have them yet.
    TextBlock StorageNote() => new()
    {
        Text = string.IsNullOrEmpty(_storageFolder)
            ? Language.Of("Available once this game has saved a file.")
            : Language.Of("A game with its own storage limit is measured on its own and left out of the folder's limit."),
        FontSize = 12,
        Foreground = Palette.TextSecondary,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 10),
    };

    // A pair of rows with no folder of its own is known only once there is one,
    // so until then it cannot be changed either.
    void Unknown(Control rules)
    {
        // Rows stay disabled and faded until the game has a storage folder, matching the note
        // shown above them.
        if (string.IsNullOrEmpty(_storageFolder))
        {
            rules.IsEnabled = false;
            rules.Opacity = 0.45;
        }
    }

    // A folder's own limits: a switch with the amount beside it, one mark and
    // one reset for both.
    (Border Mark, TextBlock Label, Control Column, Button Reset, Control Editor) StorageRule(SettingDescriptor setting)
    {
        var key = setting.DottedKey;
        var amountKey = setting.InlineKey;
        var amountSetting = SettingCatalog.Setting(amountKey)!;
        string Current(string dotted) =>
            _overrides.TryGetValue(dotted, out var value) ? value : _defaults.Value(dotted);
        var own = _overrides.ContainsKey(key) || _overrides.ContainsKey(amountKey);
        var mark = OwnMark(own);
        var label = new TextBlock
        {
            Text = setting.Name,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        var (column, reset) = SettingRow.Rollback();
        reset.IsVisible = own;

        // A reset writes the editors back, and those writes must not be taken
        // for a change of the user's.
        var following = false;
        NumericUpDown amount = null!;
        ToggleSwitch toggle = null!;   // the controls below refer to it before it is built
        // Both keys are stored together whichever control changed, so the switch and its amount
        // are always overridden as a pair and one mark and one reset cover both.
        void Remember()
        {
            _overrides[key] = SettingRow.Read(setting, toggle, Current(key));
            _overrides[amountKey] = SettingRow.Read(amountSetting, amount, Current(amountKey));
            mark.Opacity = 1;
            reset.IsVisible = true;
            _changed();
        }
        amount = SettingRow.Number(amountSetting, Current(amountKey), current =>
        {
            if (!following)
                Remember();
        });
        toggle = SettingRow.Switch(Current(key), current =>
        {
            amount.IsEnabled = current == "true";
            amount.Opacity = amount.IsEnabled ? 1 : 0.4;
            if (!following)
                Remember();
        });
        // The amount is enabled only while the switch reads "true", here compared ignoring case,
        // matching the switch callback afterwards.
        amount.IsEnabled = Current(key).Equals("true", StringComparison.OrdinalIgnoreCase);
        amount.Opacity = amount.IsEnabled ? 1 : 0.4;
        amount.Width = 150;
        amount.Margin = new Thickness(8, 0, 0, 0);
        toggle.MinWidth = 0;
        SettingRow.Name(toggle, setting.Name,
            setting.Description.Length > 0 ? setting.Explains : "");
        SettingRow.Name(amount, amountSetting.Name, "");

        reset.Click += (_, _) =>
        {
            // One click, both settings back.
            _overrides.Remove(key);
            _overrides.Remove(amountKey);
            // As in the single-setting reset, the flag keeps these writes from calling Remember
            // and re-creating the overrides just removed.
            following = true;
            try
            {
                // Storage resets go straight to the defaults rather than Inherited, because the
                // recording-follows-video rule does not apply to storage keys.
                SettingRow.Write(amountSetting, amount, _defaults.Value(amountKey));
                SettingRow.Write(setting, toggle, _defaults.Value(key));
            }
            finally { following = false; }
            mark.Opacity = 0;
            reset.IsVisible = false;
            _changed();
        };

        var stack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(toggle);
        stack.Children.Add(amount);
        return (mark, label, column, reset, stack);
    }

    Control BuildEditor(SettingDescriptor setting, string value, Action<string> onChanged)
    {
        switch (setting.Kind)
        {
            case SettingKind.AudioInput:
            case SettingKind.AudioOutput:
            case SettingKind.Webcam:
                return SettingRow.AudioDevice(_devices.For(setting.Kind), value, onChanged,
                    setting.Kind == SettingKind.AudioOutput, setting.Kind == SettingKind.Webcam);
            case SettingKind.AudioApps:
                return SettingRow.AppList(value, onChanged);
            case SettingKind.Boolean:
                return SettingRow.Switch(value, onChanged);
            case SettingKind.Volume:
                return SettingRow.Volume(value, onChanged);
            case SettingKind.Choice:
                var choices = setting.Choices ?? Array.Empty<SettingChoice>();
                // The items are built against the encoder's limits.
                var combo = new ComboBox { ItemsSource = SettingRow.ChoiceItems(setting, value, _limits), Width = 150 };
                var chosen = SettingRow.IndexOfChoice(choices, value);
                // A value not among the choices falls back to the first one on display without
                // writing it as an override.
                combo.SelectedIndex = chosen >= 0 ? chosen : 0;
                combo.SelectionChanged += (_, _) =>
                {
                    // Guards against an index of -1 while the selection is cleared and against
                    // items beyond the choice list.
                    if (combo.SelectedIndex >= 0 && combo.SelectedIndex < choices.Count)
                        onChanged(choices[combo.SelectedIndex].Value);
                };
                return combo;
            default:
                return SettingRow.Number(setting, value, onChanged);
        }
    }
}
