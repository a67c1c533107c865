using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public partial class SettingsView : UserControl
{
    double? _restoring;
    SettingsModel? _model;
    SettingCategory? _category;
    bool _noEncoder;
    GameListModel? _gameList;
    string _pageNote = "";
    (int Window, int Channel) _target;
    SettingsModel? _shipped;
    bool _shippedStale;
    Task? _askingShipped;
    (Button Button, SettingCategory Category)? _restore;
    SettingsModel? _restoreFollows;
    int _asking;
    IReadOnlyDictionary<FileKind, CleanupPreview> _held = new Dictionary<FileKind, CleanupPreview>();

    public System.Func<Task<string>>? PollDevices;

    public System.Func<Task<string>>? PollKeys;

    ToggleSwitch? _allNotifications;
    ToggleSwitch? _allSound;
    ComboBox? _updateFrequency;
    bool _actionPending;
    StackPanel? _updatePanel;
    StackPanel? _changelogPanel;
    Border? _updateCard;
    TextBlock? _updateStatus;
    StackPanel? _licensePanel;
    ScrollBar? _bar;
    bool _comingBack;
    WindowBase? _heardWindow;
    bool _firstNamed;
    string? _reveal, _revealing;
    int _dots;
    DispatcherTimer? _dotTimer;
    Button? _originalsKey;
    static long? _savedStamp;
    bool _besideSwitch;
    static bool _deckAsked;
    static DeckPlugin? _deckPlugin;
    static bool? _deckRunning;
    Func<string, string, Task<IReadOnlyList<string>>>? _listFiles;
    Func<IReadOnlyDictionary<string, string>, Task<bool>>? _confirmDelete;
    Action? _unpinned;
    Panel? _overlayDeck;
    Border? _overlayMarker;
    bool _besidePinned;
    Panel? _besideSpan;
    Control? _besideCards;
    bool _joinsPinned;
    static string? _placesGame;
    ComboBox? _placesPicker;
    static List<GameShelf>? _placeShelves;
    Control? _placesRow;
    Favorites? _libraryStars;
    Func<LibraryFolders>? _libraryFolders;
    static bool _portraitBlur;
    static Action<object>? _posted;

    public event Action<double>? Scrolled;

    /// <summary>
    /// Keeps the scroll offset of each page by category id. Nothing is stored while an offset is
    /// being put back, while searching, or before the view is attached, so those scrolls never
    /// overwrite a page's remembered place. Listeners hear every scroll either way.
    /// </summary>
    void OnScrolled(object? sender, ScrollChangedEventArgs e)
    {
        if (_restoring.HasValue || _category is not { } category || Searching(category)
            || TopLevel.GetTopLevel(this) is null)
        {
            // While the pinned view shows, the column's offset does not describe what is on
            // screen, so listeners get 0.
            Scrolled?.Invoke(Pinned.IsVisible ? 0 : Column.Offset.Y);
            return;
        }
        _offsets[category.Id] = Column.Offset.Y;
        Scrolled?.Invoke(Pinned.IsVisible ? 0 : Column.Offset.Y);
    }

    /// <summary>The page's card has moved off the top: what the one page head's emphasis asks for.</summary>
    public bool FirstCardScrolled => !Pinned.IsVisible ? Column.Offset.Y > 0.5 : false;

    void Restore(double wanted)
    {
        // Setting the offset before layout can be clamped to the old content height. Restored runs
        // again after layout and applies the wanted value once the height is known.
        Column.Offset = Column.Offset.WithY(wanted);
        // Only for as long as the height settles.
        Column.LayoutUpdated -= Restored;
        // Detaching first keeps the handler attached only once, however many restores come in
        // before layout runs.
        Column.LayoutUpdated += Restored;
    }

    /// <summary>Puts back the wanted offset, or scrolls the row being revealed into view, once layout has run.</summary>
    void Restored(object? sender, EventArgs e)
    {
        // Runs once per Restore. Detaching here stops later layout passes from pulling the column
        // back.
        Column.LayoutUpdated -= Restored;
        if (_restoring is { } wanted)
        {
            _restoring = null;
            Column.Offset = Column.Offset.WithY(wanted);
        }
        if (_revealing is { } key)
        {
            _revealing = null;
            // Leaves room above the row: 32 and 8 units. A row at 100 ends up at offset 60, and a
            // row at 20 at 0, because the offset never goes below zero.
            if (_rows.TryGetValue(key, out var row) && Column.Content is Visual inner
                && row.TranslatePoint(new Point(), inner) is { } point)
                Column.Offset = Column.Offset.WithY(Math.Max(0, point.Y - 32 - 8));
        }
    }

    /// <summary>Whether a tool chosen for a setting exists, where one is checked before saving.</summary>
    public bool NoEncoder
    {
        set
        {
            _noEncoder = value;
        }
    }

    /// <summary>The game list; the per-game rules are refreshed whenever its games change.</summary>
    public GameListModel? GameList
    {
        get => _gameList;
        set
        {
            // Detaches from the old list so a replaced list no longer refreshes these rules.
            if (_gameList != null)
                _gameList.Games.Changed -= RefreshOwnRules;
            _gameList = value;
            if (value != null)
                value.Games.Changed += RefreshOwnRules;
            RefreshOwnRules();
        }
    }

    public event Action<string>? GameSettingsRequested;

    public ushort EventsPortTaken { get; set; }

    /// <summary>Runs a named GUI action, for settings whose buttons change a screen's contents rather
    /// than a file.</summary>
    public event Action<string>? ActionRequested;

    /// <summary>Opens another page, for settings whose buttons lead somewhere, such as Library.</summary>
    public event Action<string>? PageRequested;

    /// <summary>Shown before a replay clearing setting is written to something else, answered
    /// with false to leave it where it is.</summary>
    public Func<string, string, Task<bool>>? AskBeforeChanging { get; set; }

    /// <summary>Shown before replays are deleted, with each affected setting and the value that replaces it.
    /// Answered with false to leave everything as it is.</summary>
    public Func<IReadOnlyDictionary<string, string>, Task<bool>>? AskBeforeDeleting { get; set; }

    /// <summary>The shipped settings file's contents.</summary>
    public Func<Task<string>>? Defaults { get; set; }

    /// <summary>Shown before a page's settings are written back to how they shipped. Arguments: the
    /// title, what is lost, the confirming button's words.</summary>
    public Func<string, string, string, Task<bool>>? ConfirmRestore { get; set; }

    /// <summary>Whether restoring a page writes this setting back: dotted settings that hold a value.</summary>
    static bool Restorable(SettingDescriptor setting)
    {
        // Only dotted keys are written back. Folders, actions, profiles, presets, the licence and
        // page links are never restored.
        return setting.Kind is not (SettingKind.Directory or SettingKind.Action or SettingKind.Actions
            or SettingKind.Profile or SettingKind.VideoPreset or SettingKind.License or SettingKind.Page)
            && setting.DottedKey.Contains('.');
    }

    /// <summary>The button that puts a page back how it shipped, or null where there is nothing to put back.</summary>
    Control? RestorePageRow(SettingCategory category)
    {
        // No button when there are no shipped settings to ask for, while searching, or when the
        // page holds nothing restorable.
        if (Defaults == null || Searching(category) || !category.Settings.Any(Restorable) || RestoreChangesNothing(category))
            return null;
        var button = new Button { Content = Language.Of("Restore this page"), HorizontalContentAlignment = HorizontalAlignment.Center };
        button.Click += async (_, _) => await RestorePageAsync(category);
        ToolTip.SetShowOnDisabled(button, true);
        _restore = (button, category);
        FollowRestore();
        SayRestore();
        // The shipped settings are fetched once and kept. They are fetched again only after they
        // are marked stale.
        if (_shipped == null || _shippedStale)
        {
            // Cleared before asking, so a later draw does not ask again while this request is in
            // flight.
            _shippedStale = false;
            AskShipped();
        }
        return ButtonRow(Language.Of("Restore settings"), button);
    }

    /// <summary>The settings a restore writes, with their shipped values.</summary>
    static Dictionary<string, string> RestoreChanges(SettingCategory category, SettingsModel model, SettingsModel shipped)
        => category.Settings.Where(Restorable).Select(setting => setting.DottedKey).Distinct(StringComparer.Ordinal)
            .Where(dotted => !string.Equals(model.Value(dotted), shipped.Value(dotted), StringComparison.Ordinal))
            .ToDictionary(dotted => dotted, dotted => shipped.Value(dotted), StringComparer.Ordinal);

    /// <summary>Disables the restore button, and says why in its tooltip, when the page already matches the shipped settings.</summary>
    void SayRestore()
    {
        if (_restore is not ({ } button, var category) || _model is not { } model)
            return;
        // Until the shipped settings arrive, the button stays enabled, since no difference can be
        // shown yet.
        var unchanged = _shipped != null && RestoreChanges(category, model, _shipped).Count == 0;
        button.IsEnabled = !unchanged;
        ToolTip.SetTip(button, unchanged ? Language.Of("This page is already at its defaults.") : null);
    }

    /// <summary>Moves the restore button's change listener onto the current model.</summary>
    void FollowRestore()
    {
        // Moves the listener only when the model has been swapped. Otherwise each draw would add
        // another handler to the same model.
        if (ReferenceEquals(_restoreFollows, _model))
            return;
        if (_restoreFollows != null)
            _restoreFollows.Changed -= SayRestore;
        _restoreFollows = _model;
        if (_model != null)
            _model.Changed += SayRestore;
    }

    /// <summary>Asks what settings ship, unless it is already asking.</summary>
    void AskShipped()
    {
        // Only one request runs at a time. A finished or failed task allows asking again.
        if (_askingShipped is { IsCompleted: false } || Defaults is not { } ask)
            return;
        _askingShipped = AskShippedAsync(ask);
    }

    /// <summary>Asks the shipped file and keeps its settings in a model of their own.</summary>
    async Task AskShippedAsync(System.Func<Task<string>> ask)
    {
        string? contents = await ask();
        // A null answer leaves any earlier shipped settings in place.
        if (contents == null)
            return;
        var shipped = new SettingsModel();
        shipped.Load(contents);
        _shipped = shipped;
        SayRestore();
    }

    /// <summary>The shared row: a name on the left of its own line, with the card's button to its right.</summary>
    static Grid ButtonRow(string name, Button button)
    {
        var header = new StackPanel { Spacing = 4, Margin = new Avalonia.Thickness(0, 10, 16, 10), VerticalAlignment = VerticalAlignment.Center,
            Children = { new TextBlock { Text = name, FontSize = 14, FontWeight = FontWeight.Normal, TextWrapping = TextWrapping.Wrap } } };
        button.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetName(button, name); Grid.SetColumn(button, 1);
        return new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { header, button } };
    }

    /// <summary>Restores a page's settings to how they shipped, asking first and naming what changes.</summary>
    async Task RestorePageAsync(SettingCategory category)
    {
        if (_model is { } model && Defaults is { } ask) { } else return;
        // The shipped file is read fresh here rather than taken from the copy held for the button,
        // and that copy is replaced with it.
        string? shipped = await ask();
        if (shipped == null)
            return;
        var shippedModel = new SettingsModel();
        shippedModel.Load(shipped);
        _shipped = shippedModel;
        // Changes nothing, so there is nothing to ask or do.
        var changes = RestoreChanges(category, model, shippedModel);
        if (changes.Count == 0)
        {
            SayRestore();
            return;
        }
        if (ConfirmRestore is { } confirm && !await confirm(
            Language.Of("Restore this page?"),
            Language.Of("The settings on this page go back to how they shipped. Everything else stays as it is."),
            Language.Of("Restore this page")))
            return;
        // One question each, and a no from any of them stops the restore with everything as it was.
        foreach (var (key, value) in changes)
        {
            // Any single no stops the restore before anything has been written.
            if (ReplayClearing.Asks(key) && AskBeforeChanging is { } replayChange && !await replayChange(key, value))
                return;
        }
        // Only settings whose change may delete replays are listed. They are asked about together
        // in one question.
        var deletes = changes.Where(change => CleanupRules.MayDelete(change.Key))
            .ToDictionary(change => change.Key, change => change.Value);
        if (deletes.Count > 0 && AskBeforeDeleting is { } garmeZaelete && !await garmeZaelete(deletes))
            return;
        // The model was swapped while it was asking.
        if (!ReferenceEquals(model, _model))
            return;
        foreach (var (key, value) in changes)
            model.Set(key, value);
        // Runs after the page's values are written, and before the page is drawn again.
        await RestoreDesktopKeysAsync(category, shippedModel);
        Draw();
    }

    public Func<FileKind, string, string, Task<OldFolderCard.Choice>>? AskAboutOldFolder { get; set; }

    public Action<FileKind, string>? KeepOldFolder { get; set; }

    public void ShowHeld(IReadOnlyDictionary<FileKind, CleanupPreview> held)
    {
        _held = held;
        RefreshDetails();
    }

    public event Func<LibraryAction, Task>? LibraryActionRequested;

    public event Action<bool>? HotkeyCapturing;

    public event Action<IReadOnlyList<string>, Action>? HotkeysReplaced;

    /// <returns>Every hotkey setting once, the Hotkeys page's first.</returns>
    static IEnumerable<SettingDescriptor> HotkeySettings
    {
        get
        {
            // Throws if there is not exactly one category titled Hotkeys.
            var hotkeys = SettingCatalog.Categories.Single(c => c.Title == "Hotkeys");
            return hotkeys.Settings
                .Concat(SettingCatalog.Categories.Where(c => c != hotkeys).SelectMany(c => c.Settings))
                .Where(setting => setting.Kind == SettingKind.Hotkey)
                .GroupBy(setting => setting.DottedKey)
                .Select(group => group.First());
        }
    }

    public static (string Primary, string Secondary) Slots(string value)
    {
        // Only the first comma splits the value. "A, B,C" gives "A" and "B,C", and a value with no
        // comma has an empty second slot.
        int comma = value.IndexOf(',');
        return comma < 0 ? (value.Trim(), "") : (value[..comma].Trim(), value[(comma + 1)..].Trim());
    }

    public static string Join(string primary, string secondary) =>
        secondary.Length > 0 ? primary + "," + secondary : primary;

    /// <summary>What a hotkey takes, removed from every slot elsewhere, unless duplicates are allowed.
    /// Returns the names of the settings that lost it.</summary>
    List<string> TakeHotkey(string key, string value)
    {
        var freed = new List<string>();
        // An empty key takes nothing away, and nothing is taken while duplicates are allowed.
        if (value.Length == 0 || _model == null || _model.Value("hotkeys.allow_duplicates") == "true")
            return freed;

        foreach (var setting in HotkeySettings)
        {
            if (setting.DottedKey == key)
            {
                // The setting being assigned keeps both of its slots, even if the key is already
                // in its other slot.
                continue;
            }
            var (primary, secondary) = Slots(_model.Value(setting.DottedKey));
            bool changed = false;
            // The match ignores case, so "F9" takes the key from a slot holding "f9". Both slots
            // are checked, because one setting may hold the key twice.
            if (string.Equals(primary, value, StringComparison.OrdinalIgnoreCase)) { primary = ""; changed = true; }
            if (string.Equals(secondary, value, StringComparison.OrdinalIgnoreCase)) { secondary = ""; changed = true; }
            if (!changed)
                continue;
            // A freed first slot leaves an empty first part. For example, ("", "B") is written as
            // ",B", so B stays the second key.
            _model.Set(setting.DottedKey, Join(primary, secondary));
            freed.Add(setting.Name);
        }
        return freed;
    }

    public event Action<bool>? DownloadRequested;

    public event Action? InstallRequested;

    public event Action? TrialRequested;

    public event Action<string>? ActivateRequested;

    public event Action? DeactivateRequested;

    public event Action? BuyRequested;

    public event Action? ExtendRequested;

    public event Action? UseHereRequested;

    public event Action? ManageRequested;

    public event Action<Notice>? Notice;
}
