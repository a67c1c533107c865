using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>The settings view's parts, its state, and how a page is shown, saved and kept up to date.</summary>
public partial class SettingsView : UserControl
{
    /// <summary>The setting the profiles are chosen by, for pages that open the settings on it.</summary>
    public const string ProfilesKey = "service.profile";

    // The named parts: the page's head and the line under it, a pinned card above (or beside) the
    // column, and the scrolling column of cards.
    readonly ScrollViewer Column;
    readonly StackPanel Rows;
    readonly ContentControl Pinned;
    readonly StackPanel PageHead;
    readonly Border HeadLine;

    readonly Dictionary<string, Grid> _rows = new(StringComparer.Ordinal);
    readonly Dictionary<string, ToggleSwitch> _toggles = new(StringComparer.Ordinal);
    readonly Dictionary<string, Border> _lines = new(StringComparer.Ordinal);
    readonly Dictionary<string, NumericUpDown> _spinners = new(StringComparer.Ordinal);
    readonly Dictionary<string, Slider> _volumes = new(StringComparer.Ordinal);
    readonly Dictionary<string, TextBlock> _details = new(StringComparer.Ordinal);
    readonly Dictionary<string, HeldNumber> _heldNumbers = new(StringComparer.Ordinal);
    readonly List<ComboBox> _devicePickers = [];
    readonly List<(object Scope, TextBlock Note)> _binNotes = [];
    readonly List<(object Scope, bool Cleanup, WrapPanel Panel)> _ownRules = [];
    readonly List<(ToggleSwitch Enabled, ToggleSwitch Sound)> _notificationRows = [];
    readonly List<(FileKind Kind, TextBox Box, Action<bool> Asking, Func<(string, bool)?> Typed)> _folders = [];
    readonly Dictionary<FileKind, (string, bool)> _typing = new();
    readonly Dictionary<string, double> _offsets = new(StringComparer.Ordinal);

    string _shownWhilePlaying = "automatic";
    AudioDevices _audioDevices = AudioDevices.None;
    IReadOnlyDictionary<string, IReadOnlyList<EncoderPreset>> _presets = new Dictionary<string, IReadOnlyList<EncoderPreset>>();
    IReadOnlyList<DisplayInfo> _displays = [];
    IReadOnlyList<DisplayInfo> _cardDisplays = [];
    UpdateStatus _updates = UpdateStatus.Unknown;
    LicenseStatus _license = LicenseStatus.Unknown;
    bool _hdrAvailable;
    IReadOnlyList<string> _tenBitCodecs = [];
    IReadOnlyList<string> _codecs = [];
    LibraryState? _library;

    // What the desktop shares as the screen to record, where the desktop picks it (a portal).
    static string ScreenSource = "";
    static string ScreenName = "";
    static string ScreenModel = "";
    static IEnumerable<string> ScreenWords => [Language.Of("Display"), Language.Of("Screen"), "display", "screen", "monitor"];
    // Windows draws each display on its own; elsewhere a screen may come from the desktop.
    static bool DrawnAsOnWindows => OperatingSystem.IsWindows();

    // The overlays page: which view of the stage shows (landscape, portrait, both) and which card is picked.
    static int OverlaysView = 2;
    static string _overlayPicked = "webcam";
    static readonly Dictionary<string, (string Place, Bitmap? Picture, string Words, bool Own)> StoodOn = new(StringComparer.Ordinal);

    static bool? _trayShown;
    Func<string, string?, Task<IReadOnlyList<string>>>? _setDesktopKey;
    Func<IReadOnlyDictionary<string, string?>, Task<bool>>? _setDesktopKeys;
    static string _overlaysLayoutWord = "";
    static bool _storesRead;
    static List<GameShelf> _installedForTest = [];

    public SettingsView()
    {
        PageHead = new StackPanel { Name = "PageHead" };
        HeadLine = new Border { Name = "HeadLine", Height = 1, Background = Palette.SurfaceEdge, VerticalAlignment = VerticalAlignment.Bottom, IsVisible = false };
        Pinned = new ContentControl { Name = "Pinned", IsVisible = false };
        Rows = new StackPanel { Name = "Rows", Margin = new Thickness(0, 8, 12, 0) };
        Column = new ScrollViewer
        {
            Name = "Column",
            Content = Rows,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            // The scroll bar stands in the page's right margin rather than over the cards.
            Margin = new Thickness(0, 0, -12, 8),
        };
        Column.ScrollChanged += OnScrolled;
        Grid.SetRow(PageHead, 0);
        Grid.SetRow(HeadLine, 0);
        Grid.SetRow(Pinned, 1);
        Grid.SetRow(Column, 2);
        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
            Margin = new Thickness(0, 0, 12, 0),
            Children = { PageHead, HeadLine, Pinned, Column },
        };
        HeldTo(900);
    }

    /// <summary>The widest the page's column and pinned card go.</summary>
    void HeldTo(double width)
    {
        Rows.MaxWidth = width;
        Pinned.MaxWidth = width;
    }

    /// <summary>Shows a page of settings. What is left out is what the last call gave.</summary>
    public void Show(SettingCategory category, SettingsModel model, AudioDevices? audioDevices = null,
        IReadOnlyDictionary<string, IReadOnlyList<EncoderPreset>>? presets = null, bool? hdrAvailable = null,
        IReadOnlyList<string>? tenBitCodecs = null, LibraryState? library = null,
        Func<string, string, Task<IReadOnlyList<string>>>? listFiles = null, (int, int)? target = null,
        IReadOnlyList<string>? codecs = null, Func<IReadOnlyDictionary<string, string>, Task<bool>>? confirmDelete = null,
        IReadOnlyList<DisplayInfo>? displays = null)
    {
        // The old page's place is kept before the new one is drawn, unless it is the same page.
        var samePage = _category is { } before && before.Id == category.Id && ReferenceEquals(_model, model);
        _model = model;
        _category = category;
        _audioDevices = audioDevices ?? _audioDevices;
        _presets = presets ?? _presets;
        _hdrAvailable = hdrAvailable ?? _hdrAvailable;
        _tenBitCodecs = tenBitCodecs ?? _tenBitCodecs;
        _library = library ?? _library;
        _listFiles = listFiles ?? _listFiles;
        _target = target ?? _target;
        _codecs = codecs ?? _codecs;
        _confirmDelete = confirmDelete ?? _confirmDelete;
        _displays = displays ?? _displays;
        var offset = Column.Offset.Y;
        Draw();
        FollowRestore();
        if (samePage)
            _restoring = offset;
        else if (_reveal is { } key)
        {
            _reveal = null;
            _revealing = key;
            _restoring = 0;
        }
        else
            _restoring = Searching(category) ? 0 : _offsets.GetValueOrDefault(category.Id);
        Restore(_restoring ?? 0);
    }

    /// <summary>Whether a row on the page speaks of what is being captured, so a new size must redraw it.</summary>
    public bool ShowsTarget => _details.Keys.Any(TargetDetail);

    /// <summary>Takes the size of what is being captured without drawing the page again.</summary>
    public void TakeTarget((int, int) target)
    {
        _target = target;
        RefreshDetails();
    }

    /// <summary>The Stream Deck plugin here, against the one that came with the app; asked once.</summary>
    public static DeckPlugin Deck
    {
        get
        {
            if (!_deckAsked)
            {
                _deckPlugin = StreamDeck.Standing;
                _deckAsked = true;
            }
            return _deckPlugin ?? DeckPlugin.NoApp;
        }
    }

    /// <summary>The plugin is on this PC, so its keys are there to dress and to switch pages.</summary>
    static bool DeckKeysHere => Deck is DeckPlugin.Current or DeckPlugin.Behind;

    /// <summary>Whether the page is a search's results rather than one of the sidebar's pages.</summary>
    static bool Searching(SettingCategory category) => category.Id == "search";

    /// <summary>The settings this system has rows for.</summary>
    IEnumerable<SettingDescriptor> AsThisSystemHasThem(IEnumerable<SettingDescriptor> settings) => Offered(settings);

    /// <summary>Why a setting can't be used here, or null.</summary>
    string? Unavailable(SettingDescriptor setting) => _model is null ? null
        : HardwareLimits.Unavailable(setting, _model, _tenBitCodecs, _hdrAvailable, _noEncoder);

    /// <summary>A warning beside a setting's name: a codec this GPU can't encode, when it is the one chosen.</summary>
    string? Warning(SettingDescriptor setting)
    {
        if (_model is null || setting.Key != "codec" || _codecs.Count == 0) return null;
        var current = _model.Value(setting.DottedKey);
        return current.Length > 0 && !_codecs.Contains(current)
            ? HardwareLimits.CannotEncode(setting.Choices?.FirstOrDefault(choice => choice.Value == current)?.Name ?? current)
            : null;
    }

    /// <summary>Settings with a line under them that follows the other settings: bitrates and replay memory.</summary>
    static bool HasDetail(SettingDescriptor setting) =>
        setting.Key is "bitrate_auto" or "bitrate_kbps" && setting.Section is "video" or "recording"
        || setting.DottedKey is "replay.duration_seconds" or "replay.max_memory_mb"
        || setting.DottedKey.StartsWith("storage.", StringComparison.Ordinal) && setting.DottedKey.EndsWith("_limit_mb", StringComparison.Ordinal);

    /// <summary>A detail that depends on the size of what is being captured.</summary>
    static bool TargetDetail(string key) => key.EndsWith(".bitrate_auto", StringComparison.Ordinal)
        || key.EndsWith(".bitrate_kbps", StringComparison.Ordinal) || key is "replay.duration_seconds" or "replay.max_memory_mb";

    /// <summary>The line under a setting, worked out from the settings as they stand.</summary>
    string? Detail(SettingDescriptor setting)
    {
        if (_model is not { } model || !HasDetail(setting)) return null;
        var key = setting.DottedKey;
        if (key.StartsWith("storage.", StringComparison.Ordinal))
            return CleanupRules.KindOf(key) is { } kind && _held.TryGetValue(kind, out var held) && held.Deleted > 0
                ? string.Format(CultureInfo.CurrentCulture, Language.Of("To be deleted: {0} ({1})."),
                    Language.Count(held.Deleted, "1 file", "{0} files").Replace("{0}", held.Deleted.ToString(CultureInfo.CurrentCulture)),
                    Estimates.Size(held.Freed / 1048576.0))
                : null;
        // The replay's own video settings, or the recordings' where they have their own.
        var section = setting.Section is "recording" && model.Value("recording.use_video_settings") != "true" ? "recording" : "video";
        var (width, height) = _target;
        var known = width > 0 && height > 0;
        var (wide, tall) = Estimates.RecordedSize(known ? width : 1920, known ? height : 1080, model.Value(section + ".resolution"));
        var fps = Number(section + ".fps", 60);
        var kbps = model.Value(section + ".bitrate_auto") == "true"
            ? Estimates.AutoBitrateKbps(model.Value(section + ".codec"), wide, tall, fps)
            : Number(section + ".bitrate_kbps", 10000);
        var variable = model.Value(section + ".rate_control") != "cbr";
        var ceiling = model.Value(section + ".bitrate_auto") == "true" ? 150 : Number(section + ".max_bitrate_percent", 150);
        if (key is "replay.duration_seconds" or "replay.max_memory_mb")
            return string.Format(CultureInfo.CurrentCulture, Language.Of("About {0} of memory at the current video settings."),
                Estimates.Range(kbps, Number("replay.duration_seconds", 60), variable, ceiling));
        var at = known ? string.Format(CultureInfo.InvariantCulture, "({0}x{1})", wide, tall)
            : Language.Of("assuming 1920x1080, since nothing is being captured yet");
        var minute = string.Format(CultureInfo.CurrentCulture, "{0}: {1}", Estimates.Length(60), Estimates.Range(kbps, 60, variable, ceiling));
        return string.Format(Language.Numbers, Language.Of("Currently {0:N0} kbps {1}. {2}"), kbps, at, minute);
    }

    /// <summary>Puts every detail line back in step with the settings.</summary>
    void RefreshDetails()
    {
        if (_category is null) return;
        foreach (var (key, help) in _details)
        {
            if (SettingCatalog.Setting(key) is not { } setting) continue;
            var text = Detail(setting) ?? "";
            help.Text = text;
            help.IsVisible = text.Length > 0;
        }
        RefreshBinNotes();
    }

    /// <summary>A whole number from the settings, or the fallback where there is none.</summary>
    int Number(string key, int fallback) =>
        _model is { } model && int.TryParse(model.Value(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : fallback;

    /// <summary>Stores a whole number typed or stepped into a spinner: rounded half away from zero, and
    /// handed to its hold where deleting may follow.</summary>
    void SaveNumber(string key, HeldNumber? held, decimal value)
    {
        var text = ((long)Math.Round(value, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture);
        if (held != null)
        {
            held.Change(text);
            return;
        }
        _ = SaveSetting(key, text);
    }

    /// <summary>A caption over one column of switches.</summary>
    static TextBlock ColumnCaption(string words, int column)
    {
        var caption = new TextBlock
        {
            Text = Language.Of(words),
            FontSize = 12,
            Foreground = Palette.TextSecondary,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(caption, column);
        return caption;
    }

    /// <summary>A panel filling a card of its own, with room around it.</summary>
    static Control Aired(Panel panel)
    {
        panel.Margin = new Thickness(0, 8, 0, 8);
        return panel;
    }

    /// <summary>Controls side by side, right-aligned in the row; the first takes the room a
    /// block width gives the row (SizeToBlock stretches a grid without a switch).</summary>
    static Grid Horizontal(params Control[] controls)
    {
        var row = new Grid { ColumnSpacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
            ColumnDefinitions = new ColumnDefinitions(string.Join(",", controls.Select((_, at) => at == 0 ? "*" : "Auto"))) };
        for (int at = 0; at < controls.Length; at++)
        {
            controls[at].VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(controls[at], at);
            row.Children.Add(controls[at]);
        }
        return row;
    }

    /// <summary>The room a hotkey row keeps at its name's right for the clash mark.</summary>
    static double HotkeyClashRoom => HotkeyBox.ClashWidth(HotkeyBox.ClashTall) + 8;

    /// <summary>Where a page's spinners are capped by another setting, the cap follows it.</summary>
    void ApplyCeilings()
    {
        if (_category is null) return;
        foreach (var setting in _category.Settings)
            if (setting.MaximumFrom.Length > 0 && _spinners.TryGetValue(setting.DottedKey, out var spin))
                spin.Maximum = Math.Max(spin.Minimum, Math.Min(setting.Maximum, Number(setting.MaximumFrom, setting.Maximum)));
    }

    #region Notifications

    /// <summary>One switch of a notification row, named for screen readers by its row and column.</summary>
    ToggleSwitch NotificationToggle(string key, string name, string column, string tip)
    {
        var toggle = new ToggleSwitch
        {
            IsChecked = _model?.Value(key).Equals("true", StringComparison.OrdinalIgnoreCase) == true,
            OnContent = "",
            OffContent = "",
            MinWidth = 0,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        SettingRow.Name(toggle, name + ", " + Language.Of(column), Language.Of(tip));
        var puttingBack = false;
        toggle.IsCheckedChanged += async (_, _) =>
        {
            if (puttingBack) return;
            if (!await SaveSetting(key, toggle.IsChecked == true ? "true" : "false"))
            {
                puttingBack = true;
                toggle.IsChecked = _model?.Value(key).Equals("true", StringComparison.OrdinalIgnoreCase) == true;
                puttingBack = false;
            }
        };
        return toggle;
    }

    bool _cascading;

    /// <summary>The master row shows on when any row is on; rows are live only while notifications are.</summary>
    void ApplyNotificationCascade()
    {
        if (_allNotifications is null) return;
        var on = _allNotifications.IsChecked == true;
        var sound = _allSound?.IsChecked == true;
        foreach (var (enabled, ring) in _notificationRows)
        {
            enabled.IsEnabled = on;
            ring.IsEnabled = on && sound && enabled.IsChecked == true;
        }
        if (_allSound is not null) _allSound.IsEnabled = on;
    }

    /// <summary>The master switch makes every notification's row reachable, or not.</summary>
    void OnAllNotificationsChanged()
    {
        if (_cascading) return;
        ApplyNotificationCascade();
        ApplyEnabledBy();
    }

    /// <summary>The master sound switch leaves each row's sound as it is, only reachable or not.</summary>
    void OnAllSoundChanged()
    {
        if (_cascading) return;
        ApplyNotificationCascade();
    }

    /// <summary>A row turned on turns the master switch on; the last row off turns it off.</summary>
    void OnNotificationRowChanged()
    {
        if (_allNotifications is null || _notificationRows.Count == 0) return;
        var any = _notificationRows.Any(row => row.Enabled.IsChecked == true);
        if ((_allNotifications.IsChecked == true) != any && any)
        {
            _cascading = true;
            _allNotifications.IsChecked = true;
            _cascading = false;
        }
        ApplyNotificationCascade();
    }

    /// <summary>The sample a placement row's Test button shows, if it has one.</summary>
    static string? SampleOf(string key) => key switch
    {
        "notifications.display" => "sample",
        "notifications.playing_display" => "sample_playing",
        _ => null,
    };

    /// <summary>The Test button's width: as wide as its word needs.</summary>
    static double SampleWidth() => Math.Max(64, Math.Ceiling(new FormattedText(Language.Of("Test"), CultureInfo.CurrentCulture,
        FlowDirection.LeftToRight, Typeface.Default, 14, Brushes.Black).Width) + 24);

    /// <summary>The corner list's width: as wide as its longest corner.</summary>
    static double CornerWidth() => Math.Clamp(Math.Ceiling(SettingCatalog.Corners.Max(corner => new FormattedText(corner.Name,
        CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, 14, Brushes.Black).Width)) + 46, 96, 210);

    /// <summary>What the saved settings hold, for a sample to be shown as it will be.</summary>
    string ReadSaved(string key) => _model?.SavedValue(key) ?? "";

    /// <summary>Shows a sample notification, placed where the saved settings put it.</summary>
    Task SampleCard(string sample, Func<string, string> saved)
    {
        var playing = sample == "sample_playing";
        var display = saved(playing ? "notifications.playing_display" : "notifications.display");
        var where = _displays.FirstOrDefault(one => one.Index.ToString(CultureInfo.InvariantCulture) == display)?.Label ?? Language.Of("Automatic");
        var corner = SettingCatalog.Corners.FirstOrDefault(one => one.Value == saved(playing ? "notifications.playing_corner" : "notifications.corner"))?.Name ?? "";
        Notice?.Invoke(new Notice
        {
            Title = Language.Of(playing ? "Show a sample notification while playing" : "Show a sample notification"),
            Detail = corner.Length > 0 ? where + " · " + corner : where,
            Tone = NoticeTone.Done,
        });
        return Task.CompletedTask;
    }

    #endregion

    #region Saving

    /// <summary>Saves one setting; false when it was turned down along the way.</summary>
    Task<bool> SaveSetting(string key, string value) => SaveSettings((key, value));

    /// <summary>Saves settings together, after asking whatever each of them needs asked: a replay that
    /// would be cleared, files that would be deleted, a folder left behind. Any no leaves them all.</summary>
    async Task<bool> SaveSettings(params (string Key, string Value)[] changes)
    {
        if (_model is not { } model) return false;
        changes = changes.Where(change => !string.Equals(model.Value(change.Key), change.Value, StringComparison.Ordinal)).ToArray();
        if (changes.Length == 0) return true;
        // While another question is open, settings that may delete are not changed, so two
        // deletion questions never stand at once.
        if (_asking > 0 && changes.Any(change => CleanupRules.KindOf(change.Key) is not null)) return false;
        foreach (var (key, value) in changes)
            if (ReplayClearing.Asks(key) && AskBeforeChanging is { } changing && !await AskAsync(() => changing(key, value)))
                return false;
        var folders = new List<(FileKind Kind, string Was)>();
        foreach (var (key, value) in changes)
        {
            if (key == "storage.recording_use_replay_settings")
            {
                if (!await ShareStorageAsync(value == "true")) return false;
            }
        }
        // A rule switched off deletes nothing, so only the changes that may delete are asked about.
        var deletes = changes.Where(change => CleanupRules.MayDelete(change.Key) && change.Key != "storage.recording_use_replay_settings"
                && change.Value != "false")
            .ToDictionary(change => change.Key, change => change.Value, StringComparer.Ordinal);
        if (deletes.Count > 0 && AskBeforeDeleting is { } deleting && !await AskAsync(() => deleting(deletes)))
            return false;
        foreach (var (key, value) in changes)
        {
            if (!key.EndsWith("_directory", StringComparison.Ordinal) || KindOf(key) is not { } kind) continue;
            var was = model.Value(key);
            if (AskAboutOldFolder is { } old)
            {
                var choice = await AskAsync(() => old(kind, was, value));
                if (choice == OldFolderCard.Choice.Cancel) return false;
                if (choice == OldFolderCard.Choice.Keep) folders.Add((kind, was));
            }
        }
        // The model may have been swapped while asking; nothing is written into another one.
        if (!ReferenceEquals(model, _model)) return false;
        foreach (var (key, value) in changes)
        {
            model.Set(key, value);
            var setting = SettingCatalog.Setting(key);
            foreach (var also in setting?.AlsoWrites ?? [])
                model.Set(also, value);
            if (key == "window.language") Language.Use(value);
            if (key == "window.date_format") Language.UseDates(value);
        }
        foreach (var (kind, was) in folders)
            KeepOldFolder?.Invoke(kind, was);
        // A codec, a language or a date order changes what the page offers and says, so it is drawn again.
        if (changes.Any(change => change.Key.EndsWith(".codec", StringComparison.Ordinal) || change.Key is "window.language" or "window.date_format")
            && _category is { } open)
        {
            Show(open, model);
            return true;
        }
        ApplyEnabledBy();
        ApplyUpdateCascade();
        ApplyCeilings();
        RefreshDetails();
        return true;
    }

    /// <summary>Asks with the view held still.</summary>
    Task<T> AskAsync<T>(Func<Task<T>> ask) => Asking(ask);

    /// <summary>Recordings taking the replays' storage rules may delete recordings by those rules, so it is asked first.</summary>
    async Task<bool> ShareStorageAsync(bool share)
    {
        if (!share || AskBeforeDeleting is not { } deleting) return true;
        return await AskAsync(() => deleting(new Dictionary<string, string>(StringComparer.Ordinal) { ["storage.recording_use_replay_settings"] = "true" }));
    }

    /// <summary>Says why a setting was not changed.</summary>
    Task ShowRefusal(SettingDescriptor setting, string reason)
    {
        Notice?.Invoke(new Notice { Title = setting.Name, Detail = reason, Tone = NoticeTone.Problem });
        return Task.CompletedTask;
    }

    /// <summary>Hotkeys the desktop holds go back to how they shipped with the rest of the page.</summary>
    async Task RestoreDesktopKeysAsync(SettingCategory category, SettingsModel shipped)
    {
        if (DesktopKeys is not { Sets: true } || _setDesktopKeys is not { } set) return;
        var keys = category.Settings.Where(setting => setting.Kind == SettingKind.Hotkey)
            .ToDictionary(setting => setting.DottedKey, setting => (string?)shipped.Value(setting.DottedKey), StringComparer.Ordinal);
        if (keys.Count > 0) await set(keys);
    }

    #endregion

    #region Folders

    /// <summary>The kind of file a storage setting belongs to.</summary>
    static FileKind? KindOf(string key) => CleanupRules.KindOf(key);

    /// <summary>A folder was settled on: the details of what is in it follow.</summary>
    void FoundFolder(string folder) => RefreshDetails();

    /// <summary>Typing in a folder box lets it be carried through a redraw.</summary>
    void OnFolderEdited(string key)
    {
        if (KindOf(key) is not { } kind) return;
        foreach (var (one, box, asking, _) in _folders)
            if (one == kind)
                asking(!string.Equals(box.Text ?? "", _model?.Value(key) ?? "", StringComparison.Ordinal));
    }

    /// <summary>Asks the desktop for a folder, starting where the box points.</summary>
    async Task<string?> PickFolder(FileKind kind, string typed, string key)
    {
        if (TopLevel.GetTopLevel(this) is not { } top) return null;
        var options = new FolderPickerOpenOptions { AllowMultiple = false, Title = Language.Of("Choose a folder") };
        options.SuggestedStartLocation = await FolderAt(top, typed.Length > 0 ? typed : FileKinds.DefaultFolder(kind));
        var picked = await top.StorageProvider.OpenFolderPickerAsync(options);
        return picked.Count > 0 && picked[0].TryGetLocalPath() is { } local ? local : null;
    }

    /// <summary>The folder to start a picker in: the nearest one that exists.</summary>
    static async Task<IStorageFolder?> FolderAt(TopLevel top, string path)
    {
        for (var at = path; !string.IsNullOrEmpty(at); at = Path.GetDirectoryName(at))
            if (Directory.Exists(at))
                return await top.StorageProvider.TryGetFolderFromPathAsync(at);
        return null;
    }

    /// <summary>Every folder box typed into but not yet saved is saved as the window closes. A kind
    /// whose files are cleaned up keeps its folder, since there is no asking about deletions now.</summary>
    public void CommitFolders()
    {
        if (_model is not { } model) return;
        foreach (var (kind, box, _, _) in _folders)
        {
            var prefix = "storage." + FileKinds.Prefix(kind);
            var key = prefix + "_directory";
            var typed = box.Text ?? "";
            if (string.Equals(typed, model.Value(key), StringComparison.Ordinal)) continue;
            if (AskBeforeDeleting != null && (model.Value(prefix + "_cleanup") == "true" || model.Value(prefix + "_age_cleanup") == "true"))
                continue;
            model.Set(key, typed);
        }
    }

    /// <summary>A text setting is kept as it is typed; a file name pattern's example follows it.</summary>
    void OnTextEdited(string key, TextBox box)
    {
        if (_model is not { } model) return;
        var text = box.Text ?? "";
        if (key.EndsWith("_filename_pattern", StringComparison.Ordinal) && text.Trim().Length == 0) return;
        model.Set(key, text);
    }

    /// <summary>A pattern box with the file name it gives written under it.</summary>
    Control WithExample(TextBox box, FileKind kind)
    {
        var example = new TextBlock { FontSize = 12, Foreground = Palette.TextSecondary, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(2, 4, 0, 0) };
        var when = DateTime.Now;
        void show() => example.Text = PatternExample(box.Text ?? "", kind, _model?.Value("screenshot.format") ?? "", when);
        show();
        box.TextChanged += (_, _) => show();
        return new StackPanel { Width = box.Width, Children = { box, example } };
    }

    /// <summary>The name a pattern gives a file made at the given time: %g the game, then strftime's
    /// %Y %m %d %H %M %S; an empty pattern gives the default one's name.</summary>
    static string PatternExample(string pattern, FileKind kind, string format, DateTime when)
    {
        if (pattern.Trim().Length == 0) pattern = FileKinds.DefaultPattern(kind);
        var extension = kind == FileKind.Screenshot ? "." + (format.Length > 0 ? format : "png") : ".mp4";
        return EditorView.Expand(pattern, when, "Game") + extension;
    }

    #endregion

    #region Storage rules

    /// <summary>The scope a storage limit row speaks for: its kind, or the limit replays and recordings share.</summary>
    static object? SizeRuleOf(string key) => key switch
    {
        "storage.shared_cleanup" => "shared",
        _ when key.StartsWith("storage.", StringComparison.Ordinal) && key.EndsWith("_cleanup", StringComparison.Ordinal)
            && !key.EndsWith("_age_cleanup", StringComparison.Ordinal) && KindOf(key) is { } kind => kind,
        _ => null,
    };

    /// <summary>The note under a limit on where deleted files go.</summary>
    static TextBlock BinNote() => new() { FontSize = 12, Foreground = Palette.TextSecondary, TextWrapping = TextWrapping.Wrap, IsVisible = false };

    /// <summary>Says where files a limit deletes go: the Recycle Bin, or gone for good.</summary>
    void RefreshBinNotes()
    {
        if (_model is not { } model) return;
        foreach (var (scope, note) in _binNotes)
        {
            var kind = scope as FileKind? ?? FileKind.Replay;
            var prefix = "storage." + FileKinds.Prefix(kind);
            var on = scope is "shared" ? model.Value("storage.shared_cleanup") == "true"
                : model.Value(prefix + "_cleanup") == "true";
            var folder = FileKinds.FolderFor(model, kind);
            note.Text = FileKinds.NoRecycleBin(folder) ? Language.Of("This drive doesn't have a Recycle Bin, so files will always be permanently deleted.")
                : model.Value(prefix + "_permanent_delete") == "true" ? Language.Of("They will be permanently deleted.")
                : Language.Of("They go to the Recycle Bin.");
            note.IsVisible = on;
        }
    }

    /// <summary>Refills every list of games with rules of their own.</summary>
    void RefreshOwnRules()
    {
        foreach (var (scope, cleanup, panel) in _ownRules)
            FillOwnRules(scope, panel, cleanup);
    }

    /// <summary>The games that keep a limit of their own in this scope, each a link to its settings.</summary>
    void FillOwnRules(object scope, WrapPanel panel, bool cleanup)
    {
        panel.Children.Clear();
        var keys = cleanup ? new[] { "storage.shared_cleanup", "storage.shared_limit_mb" }
            : scope is FileKind kind ? new[] { "_cleanup", "_limit_mb", "_age_cleanup", "_max_age_days" }.Select(rule => "storage." + FileKinds.Prefix(kind) + rule).ToArray()
            : [];
        foreach (var game in _gameList?.Games.Games ?? [])
        {
            if (!keys.Any(game.Overrides.ContainsKey)) continue;
            var folder = game.RulesFolder.Length > 0 ? game.RulesFolder : game.Value;
            var name = Path.GetFileName(folder.TrimEnd('/', '\\'));
            var link = new Button { Classes = { "bare" }, Content = string.Format(CultureInfo.CurrentCulture, Language.Of("Settings for {0}"), name.Length > 0 ? name : folder),
                FontSize = 12, Padding = new Thickness(3, 1), Margin = new Thickness(0, 0, 6, 0), MinHeight = 0 };
            link.Click += (_, _) => GameSettingsRequested?.Invoke(folder);
            panel.Children.Add(link);
        }
        panel.IsVisible = panel.Children.Count > 0;
    }

    #endregion

    #region Hotkeys

    /// <summary>A hotkey pair with the clash mark beside it; holder is what the row shows.</summary>
    Border HotkeyWarning(Grid pair, out Panel holder)
    {
        var mark = HotkeyBox.ClashMark();
        mark.IsVisible = false;
        mark.VerticalAlignment = VerticalAlignment.Center;
        mark.Margin = new Thickness(0, 0, 8, 0);
        var row = new DockPanel { HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(mark, Dock.Left);
        row.Children.Add(mark);
        row.Children.Add(pair);
        pair.Width = 320;
        holder = row;
        return mark;
    }

    /// <summary>A key given to one slot leaves every other slot that had it; the settings it left are
    /// named, with a way back, and the page is drawn again to show them empty.</summary>
    void TakeFromOthers(string key, string hotkey)
    {
        if (_model is not { } model || _category is not { } category) return;
        var before = HotkeySettings.ToDictionary(setting => setting.DottedKey, setting => model.Value(setting.DottedKey), StringComparer.Ordinal);
        var freed = TakeHotkey(key, hotkey);
        if (freed.Count == 0) return;
        HotkeysReplaced?.Invoke(freed, () =>
        {
            foreach (var (dotted, value) in before)
                if (dotted != key) model.Set(dotted, value);
            if (ReferenceEquals(_category, category)) Show(category, model);
        });
        Dispatcher.UIThread.Post(() => { if (ReferenceEquals(_category, category)) Show(category, model); });
    }

    /// <summary>Where the desktop holds the hotkeys and this window can't set them, a slot shows the
    /// desktop's key and a click leads to where it is changed: the command to bind, the system's
    /// settings, or asking the desktop again.</summary>
    void DesktopSlot(HotkeyBox box, string key, bool primary)
    {
        if (DesktopKeys is not { } keys || keys.Sets) return;
        box.Value = primary ? keys.KeyFor(key) : "";
        if (keys.None)
            box.CopiesCommand = DesktopKeys.CommandFor(key);
        else if (keys.Way == "refused")
            box.Opens = () => AskHotkeysAgainRequested?.Invoke();
        else if (keys.Configure)
            box.Opens = () => ConfigureHotkeysRequested?.Invoke();
        box.Desktop = true;
    }

    /// <summary>Marks a hotkey that another program or setting already uses.</summary>
    void ShowHotkeyClash(Border warning, string key, string first, string second, bool besideSwitch)
    {
        var others = _model is { } model ? HotkeySettings.Where(setting => setting.DottedKey != key)
            .SelectMany(setting => new[] { Slots(model.Value(setting.DottedKey)) }.SelectMany(slot => new[] { (setting, slot.Primary), (setting, slot.Secondary) }))
            .Where(one => one.Item2.Length > 0 && (string.Equals(one.Item2, first, StringComparison.OrdinalIgnoreCase) || string.Equals(one.Item2, second, StringComparison.OrdinalIgnoreCase)))
            .Select(one => string.Format(CultureInfo.CurrentCulture, Language.Of("Also used by {0}"), one.setting.Name)) : [];
        var note = HotkeyBox.RowNote([HotkeyBox.ClashNote(new[] { first, second }.Where(one => one.Length > 0).ToArray()), .. others]);
        HotkeyBox.ShowClash(warning, note);
    }

    #endregion

    #region Actions

    /// <summary>Runs what an action row's button does.</summary>
    void RunAction(SettingDescriptor setting)
    {
        if (setting.Key == "check_now")
        {
            // The service answers the check in the status the poll brings back.
            _updates = _updates with { State = "checking" };
            FillUpdateStatus();
        }
        if (setting.Key == "default_apps")
        {
            DefaultApps.Open();
            return;
        }
        if (setting.Key == "clear_picture_originals")
        {
            _ = LibraryActionRequested?.Invoke(new LibraryAction(setting.Key, setting.Kind, setting.Section, setting.Name));
            return;
        }
        ActionRequested?.Invoke(setting.Key);
    }

    /// <summary>The originals button is only live while there are originals kept.</summary>
    void ShowOriginals()
    {
        if (_originalsKey is null) return;
        _originalsKey.IsEnabled = PictureEdits.Bytes() > 0;
    }

    /// <summary>The microphone volume the threshold's live level is scaled by.</summary>
    int LiveLevel(string key) => Number(key[..(key.IndexOf('.') + 1)] + "microphone_volume", 100);

    /// <summary>Opens the page a link row leads to.</summary>
    void OpenFor(SettingDescriptor setting) => PageRequested?.Invoke(setting.Key);

    #endregion

    #region Updates and licence

    /// <summary>The status lines of the last update check.</summary>
    IEnumerable<string> StatusLines() => Updates;

    /// <summary>Moves the dots after "Checking for updates" while a check runs.</summary>
    void AnimateDots(bool on)
    {
        if (!on)
        {
            _dotTimer?.Stop();
            _dots = 0;
            return;
        }
        if (_dotTimer is null)
        {
            _dotTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            _dotTimer.Tick += (_, _) =>
            {
                _dots = (_dots + 1) % 4;
                if (_updateStatus is not null) _updateStatus.Text = string.Join("\n", StatusLines());
            };
        }
        if (!_dotTimer.IsEnabled) _dotTimer.Start();
    }

    /// <summary>Fills the Updates page's cards: what is available with its buttons, and the changelog.</summary>
    void FillUpdatePanel()
    {
        FillUpdateStatus();
        if (_updatePanel is null || _updateCard is null || _changelogPanel is null) return;
        _updatePanel.Children.Clear();
        _updateCard.IsVisible = _updates.Available || _updates.Downloading || _updates.Ready || _updates.Installing;
        if (_updateCard.IsVisible)
        {
            _updatePanel.Children.Add(new TextBlock { Text = string.Format(CultureInfo.CurrentCulture, Language.Of("GARMEZA {0} is available. You have {1}."),
                _updates.Latest, _updates.Version.Length > 0 ? _updates.Version : AppVersion.Current), TextWrapping = TextWrapping.Wrap });
            if (_updates.Downloading)
                _updatePanel.Children.Add(new ProgressBar { Minimum = 0, Maximum = 100, IsIndeterminate = _updates.Percent < 0, Value = Math.Max(0, _updates.Percent), Margin = new Thickness(0, 8, 0, 0) });
            foreach (var problem in new[] { _updates.DownloadProblem, _updates.Problem }.Where(one => one.Length > 0))
                _updatePanel.Children.Add(new TextBlock { Text = problem, Foreground = Palette.WarningText, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            if (_updates.ReplayKept)
                _updatePanel.Children.Add(new TextBlock { Text = Language.Of("GARMEZA will install it once the replay has finished saving, so the clip is not lost. Installing now loses it."),
                    FontSize = 12, Foreground = Palette.TextSecondary, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 10, 0, 0) };
            if (_updates.Ready)
            {
                var install = new Button { Content = Language.Of("Install now"), IsEnabled = !_actionPending && !_updates.Installing };
                install.Click += (_, _) => { _actionPending = true; install.IsEnabled = false; InstallRequested?.Invoke(); };
                buttons.Children.Add(install);
            }
            else if (!_updates.Downloading)
            {
                var download = new Button { Content = Language.Of("Download"), IsEnabled = !_actionPending };
                download.Click += (_, _) => { _actionPending = true; download.IsEnabled = false; DownloadRequested?.Invoke(false); };
                var both = new Button { Content = Language.Of("Download and install"), IsEnabled = !_actionPending };
                both.Click += (_, _) => { _actionPending = true; both.IsEnabled = false; DownloadRequested?.Invoke(true); };
                buttons.Children.Add(download);
                buttons.Children.Add(both);
            }
            if (buttons.Children.Count > 0) _updatePanel.Children.Add(buttons);
        }
        _changelogPanel.Children.Clear();
        var notes = _updates.Available && _updates.Notes.Count > 0 ? _updates.Notes : _updates.CurrentNotes;
        if (notes.Count == 0)
            _changelogPanel.Children.Add(new TextBlock { Text = Language.Of("GARMEZA could not reach the site, so it does not know what changed in this version."),
                Foreground = Palette.TextSecondary, FontSize = 12, TextWrapping = TextWrapping.Wrap });
        foreach (var note in notes)
            _changelogPanel.Children.Add(new TextBlock { Text = note, TextWrapping = TextWrapping.Wrap, FontSize = 13, Margin = new Thickness(0, 2, 0, 2) });
    }

    /// <summary>Fills the licence row: where the licence stands and what can be done from here.</summary>
    void FillLicensePanel()
    {
        if (_licensePanel is null) return;
        _licensePanel.Children.Clear();
        _licensePanel.Spacing = 8;
        _licensePanel.Margin = new Thickness(0, 10, 0, 10);
        var license = _license;
        var said = license.State switch
        {
            "active" or "expiring" when license.Kind == "trial" => string.Format(CultureInfo.CurrentCulture, Language.Of("Your trial is running: {0} days left."), license.DaysLeft),
            "active" or "expiring" => Language.Of("License activated."),
            "expired" when license.Kind == "trial" => Language.Of("Your trial has ended"),
            "expired" => Language.Of("Your subscription has ended"),
            _ => Language.Of("Enter your license key"),
        };
        _licensePanel.Children.Add(new TextBlock { Text = said, FontSize = 14, TextWrapping = TextWrapping.Wrap });
        if (license.Key.Length > 0)
            _licensePanel.Children.Add(new TextBlock { Text = license.Key, FontSize = 12, Foreground = Palette.TextSecondary });
        if (license.Unreachable || license.ServerTrouble)
            _licensePanel.Children.Add(new TextBlock { Text = Language.Of("GARMEZA has not been able to reach its licensing server."), FontSize = 12,
                Foreground = Palette.WarningText, TextWrapping = TextWrapping.Wrap });
        if (license.Problem.Length > 0)
            _licensePanel.Children.Add(new TextBlock { Text = license.Problem, FontSize = 12, Foreground = Palette.WarningText, TextWrapping = TextWrapping.Wrap });

        var licensed = license.State is "active" or "expiring" && license.Kind != "trial";
        var buttons = new WrapPanel { ItemSpacing = 8, LineSpacing = 8 };
        Button button(string words, Action run)
        {
            var made = new Button { Content = Language.Of(words) };
            made.Click += (_, _) => run();
            buttons.Children.Add(made);
            return made;
        }
        if (!licensed)
        {
            var key = new TextBox { Width = 280, PlaceholderText = Language.Of("Enter your license key") };
            var activate = new Button { Content = Language.Of("Activate"), IsEnabled = false };
            key.TextChanged += (_, _) => activate.IsEnabled = (key.Text ?? "").Trim().Length > 0;
            activate.Click += (_, _) => ActivateRequested?.Invoke(key.Text ?? "");
            _licensePanel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { key, activate } });
            if (license.State is "none" or "unknown" && !license.Removed)
                button("Start free trial", () => TrialRequested?.Invoke());
            button("Subscribe", () => BuyRequested?.Invoke());
        }
        if (license.CanAddDays(DateTime.Now)) button("Extend trial", () => ExtendRequested?.Invoke());
        if (license.CheckedOut || license.SamePc) button("Use here", () => UseHereRequested?.Invoke());
        if (licensed)
        {
            button("Manage subscription", () => ManageRequested?.Invoke());
            button("Remove key", () => DeactivateRequested?.Invoke());
        }
        _licensePanel.Children.Add(buttons);
    }

    #endregion

    #region Overlays

    /// <summary>The overlays page: the webcam, input overlay and captions, each a card of its settings,
    /// with colour swatches and the caption languages' picker where the page has them.</summary>
    void DrawOverlays()
    {
        if (_category is null || _model is not { } model) return;
        var follow = new List<Action>();
        var webcam = new WebcamChoices(model);
        var presses = new OverlayChoices(model);
        var talk = new CaptionsChoices(model);
        // What the page shows of the overlays follows every change of the settings.
        void followAll() => follow.ForEach(one => one());
        model.Changed += followAll;
        // The live stage: the test background with the overlays placed on it, and a card for each
        // overlay, its switch on a tab and its rows under the tabs while it is picked.
        webcam.Listen(true);
        var stage = new OverlayStage(this, model, webcam, presses, talk, follow);

        Control? editor(SettingDescriptor setting)
        {
            var key = setting.DottedKey;
            async void save(string value)
            {
                // The marks follow what was kept, whether the change was or not.
                await SaveSetting(key, value);
                follow.ForEach(one => one());
            }
            return key switch
            {
                "webcam.border_color" => Swatches(BorderColors, () => webcam.BorderColor, save, follow, false),
                "webcam.shape" => WebcamShapes(() => webcam.Shape, save, follow),
                "webcam.key" => WebcamScreens(() => webcam.Key, save, follow),
                "input_overlay.color" => OverlaySwatches(() => presses.Color, save, follow),
                "captions.color" => OverlaySwatches(() => talk.Color, save, follow),
                "captions.highlight" => OverlaySwatches(() => talk.Highlight, save, follow),
                "captions.language" => LanguagePicker(() => talk.Languages, save, follow),
                "webcam.size_percent" => stage.WebcamSizes(),
                // The input overlay's picks go through its own rules: a board or mouse shows the
                // keyboard, a named controller the pad, and a size drops a size set on the preview.
                "input_overlay.look" or "input_overlay.size" or "input_overlay.keyboard" or "input_overlay.key_shape"
                    or "input_overlay.mouse" or "input_overlay.controller" => ChoiceBox(Options(setting), () => setting.Key switch
                    {
                        "look" => presses.Look,
                        "size" => presses.Pitch is not null ? "" : presses.Size,
                        "keyboard" => presses.Keyboard,
                        "key_shape" => presses.KeyShape,
                        "mouse" => presses.Mouse,
                        _ => presses.Controller,
                    }, value => presses.Pick(setting.Key, value), follow),
                // A size picked for the captions drops a scale set on the preview.
                "captions.size" => ChoiceBox(Options(setting), () => talk.Scale > 0 ? "" : talk.Size, value => talk.Pick("size", value), follow),
                "webcam.shown_on" or "input_overlay.shown_on" or "captions.shown_on" => stage.ShownOn(key),
                _ => null,
            };
        }

        // One card per overlay; a setting of another section, such as the webcam's hotkey, stays in
        // the card it is listed in.
        var cards = new List<(string Section, List<SettingDescriptor> Settings)>();
        foreach (var setting in AsThisSystemHasThem(_category.Settings))
        {
            if (cards.Count == 0 || setting.Section is "webcam" or "input_overlay" or "captions" && setting.Section != cards[^1].Section)
                cards.Add((setting.Section, []));
            cards[^1].Settings.Add(setting);
        }
        var overlayCards = new List<OverlayCard>();
        foreach (var (section, run) in cards)
        {
            var rows = new List<Control>();
            var pairs = new List<Grid>();
            // An overlay's own switch goes on its tab.
            var enabled = run.First(setting => setting.DottedKey == section + ".enabled");
            foreach (var setting in run)
            {
                if (setting == enabled) continue;
                if (rows.Count > 0)
                {
                    var line = Separator();
                    rows.Add(line);
                    _lines[setting.DottedKey] = line;
                }
                var made = BuildRow(setting, editor(setting));
                rows.Add(made);
                if (made is Grid pair) pairs.Add(pair);
                // The webcam's framing follows the choice of camera.
                if (setting.DottedKey == "webcam.device") rows.Add(stage.Framing());
                // Captions made from your voice need your microphone recorded.
                if (setting.DottedKey == "captions.from") rows.Add(stage.MicNote());
            }
            // The captions' rows start with what making them here still needs.
            if (section == "captions") rows.Insert(0, SpeechRow(talk, follow));
            SizeFields(run, pairs);
            var body = new StackPanel { Margin = new Thickness(16, 0, 16, 4) };
            foreach (var row in rows) body.Children.Add(row);
            overlayCards.Add(stage.Card(section, Language.Of(SectionTitle(section)), SectionGlyph(section), enabled, body));
        }
        var backgroundWords = new TextBlock { Text = Language.Of("Change test background"), VerticalAlignment = VerticalAlignment.Center };
        var choose = new Button
        {
            Padding = new Thickness(10, 0, 12, 0),
            MinHeight = 30,
            Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { Icons.Ink("\uEA66", 16), backgroundWords } },
        };
        _overlaysBackground = stage.Background(backgroundWords, choose, () => _placesGame);
        var pinned = new StackPanel
        {
            Children =
            {
                new DockPanel { Margin = new Thickness(0, 0, 0, 8), Children = { stage.PlacesPicker() } },
                stage.Strip(),
                stage.Foot(choose, backgroundWords),
                _overlaysBackground.Said,
                stage.Said,
                stage.Tabs(overlayCards),
            },
        };
        _overlayDeck = stage.Deck;
        if (stage.SidewaysLaid) PinBeside(pinned);
        else Pin(pinned);
        Rows.Children.Insert(0, stage.Body());
        follow.Add(stage.FollowToggles);
        follow.Add(stage.FollowOverlays);
        follow.Add(stage.FollowCaptions);
        follow.Add(stage.Redraw);
        // A new height sizes the stages again; crossing the width where the stage goes beside the
        // cards draws the page again.
        void resized(object? sender, SizeChangedEventArgs e)
        {
            if (e.HeightChanged) stage.Row.InvalidateMeasure();
            if (stage.SidewaysLaid) FitBeside(e.NewSize.Width);
            if (stage.SidewaysLaid != Sideways(e.NewSize) && _category is { } open && _model is { } settings)
                Dispatcher.UIThread.Post(() =>
                {
                    if (ReferenceEquals(_category, open) && ReferenceEquals(_overlayDeck, stage.Deck)) Show(open, settings);
                });
        }
        SizeChanged += resized;
        _unpinned = () =>
        {
            model.Changed -= followAll;
            SizeChanged -= resized;
            stage.Leave();
        };
        _overlaysBackground.Load();
        stage.Follow();
        ApplyEnabledBy();
        ApplyCeilings();
        RefreshDetails();
    }

    /// <summary>The mark on an overlay's tab.</summary>
    static string SectionGlyph(string section) => section switch
    {
        "webcam" => "\uF519",
        "input_overlay" => "\uEAB1",
        _ => "\uE51C",
    };

    /// <summary>Whether captions can be made here, and the download that would make them possible, or
    /// better on this graphics card: a line, the download's progress and its button.</summary>
    Control SpeechRow(CaptionsChoices talk, List<Action> follow)
    {
        var line = new TextBlock { FontSize = 12, Foreground = Palette.TextSecondary, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        var bar = new ProgressBar { Minimum = 0, Maximum = 100, Width = 150, VerticalAlignment = VerticalAlignment.Center };
        var button = new Button { VerticalAlignment = VerticalAlignment.Center };
        var shell = new StackPanel { Spacing = 6, Margin = new Thickness(0, 8, 0, 8), Children = { line, Horizontal(bar, button) } };
        Garmeza.Gui.Media.Speech.Card? card = null;
        bool asked = false, askedWithLibrary = false;
        // English-only models apply only when English is on and the languages are more than English alone.
        bool englishOnly() => talk.English && talk.LanguagesWord != "en";
        button.Click += (_, _) => _ = Garmeza.Gui.Media.SpeechDownload.StartAsync(englishOnly(), true);

        void show()
        {
            if (!talk.Enabled)
            {
                shell.IsVisible = false;
                return;
            }
            var library = Garmeza.Gui.Media.SpeechEngine.Present;
            // The card is asked for once, and again once the speech library has come since.
            if (!asked || library && !askedWithLibrary)
            {
                asked = true;
                askedWithLibrary = library;
                _ = fetch();
            }
            var model = Garmeza.Gui.Media.Speech.ModelFor(card, englishOnly());
            var fetching = Garmeza.Gui.Media.SpeechDownload.Fetching;
            var unable = Garmeza.Gui.Media.Speech.Unable;
            // Without the library the model counts as missing, even when its file is there.
            var missing = !model.Present || !library;
            var wanted = Garmeza.Gui.Media.Speech.WantedFor(card, englishOnly());
            // A better model is offered only when everything works and the one wanted is still absent.
            var better = library && !missing && !wanted.Present;
            shell.IsVisible = unable || fetching != null || missing || better;
            bar.IsVisible = fetching != null;
            bar.Value = 100 * Garmeza.Gui.Media.SpeechDownload.Done;
            button.IsVisible = fetching == null && (missing || better) && !unable;
            button.Content = Language.Of(Garmeza.Gui.Media.SpeechDownload.Problem == null ? "Download" : "Try again");
            var offered = better ? wanted : model;
            // Only what is not here yet is counted: the model offered, and the packed library when it is absent.
            var bytes = (offered.Present ? 0 : offered.Bytes) + (library ? 0 : Garmeza.Gui.Media.SpeechEngine.Pinned?.Packed ?? 0);
            line.Text = unable ? Language.Of(Garmeza.Gui.Media.Speech.Refused ? "The captions library could not start on this PC." : "Captions cannot be made on this PC.")
                : fetching != null ? string.Format(CultureInfo.CurrentCulture, Language.Of("Downloading: {0} of {1}"),
                    LibraryView.Size((long)(Garmeza.Gui.Media.SpeechDownload.Done * Garmeza.Gui.Media.SpeechDownload.Bytes)), LibraryView.Size(Garmeza.Gui.Media.SpeechDownload.Bytes))
                : Garmeza.Gui.Media.SpeechDownload.Problem is { } problem ? Language.Of("The download did not finish:") + " " + problem
                : better ? string.Format(CultureInfo.CurrentCulture, Language.Of("A better model for your graphics card: a {0} download"), LibraryView.Size(bytes))
                : string.Format(CultureInfo.CurrentCulture, Language.Of("A {0} download"), LibraryView.Size(bytes));
        }

        async Task fetch()
        {
            card = await Garmeza.Gui.Media.Speech.CardAsync();
            show();
        }

        // The download is followed only while the row is on screen, so a closed page is not kept by it.
        void changed() => show();
        shell.AttachedToVisualTree += (_, _) => { Garmeza.Gui.Media.SpeechDownload.Changed += changed; show(); };
        shell.DetachedFromVisualTree += (_, _) => Garmeza.Gui.Media.SpeechDownload.Changed -= changed;
        follow.Add(show);
        show();
        return shell;
    }

    /// <summary>What an overlay section is called on its card.</summary>
    static string SectionTitle(string section) => section switch
    {
        "webcam" => "Webcam",
        "input_overlay" => "Input overlay",
        "captions" => "Captions",
        _ => section,
    };

    #endregion
}
