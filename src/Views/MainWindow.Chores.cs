using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Linux;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

// Notices, the settings' hold on the window, the recorder's state the window follows, and the
// chores that run beside it all.
public partial class MainWindow
{
    private readonly TaskbarButtons _taskbarButtons = null!;
    private readonly DeckEditor _deck = null!;
    private DeckPlugin _deckStands;
    /// <summary>The welcome tour, while it is open: it shows how the desktop binds the keys. Nothing in
    /// this code opens one, so it stays null.</summary>
    private IShowsDesktopKeys? _welcome;
    private Task? _binding;
    private bool? _busySaid;
    private bool _gameFollowed;
    private bool _exiting;
    private bool _askingExit;
    private bool _closingWhenExported;

    // ---- Notices ----

    /// <summary>Shows a notice of the window's own.</summary>
    private void Say(Notice notice) => Notices.Show(notice);

    /// <summary>A tick of the notice clock: the time runs off, and the clock stops once nothing waits.</summary>
    private void TickNotices()
    {
        Notices.Tick();
        if (!Notices.Ticking) _noticeClock.Stop();
    }

    /// <summary>The clock runs while a notice is waiting to go.</summary>
    private void WindNoticeClock()
    {
        if (Notices.Ticking && !_noticeClock.IsEnabled)
        {
            _noticeWatch.Restart();
            _noticeClock.Start();
        }
    }

    /// <summary>Notices stand over the bottom bar of the page in front, not on it.</summary>
    private void KeepNoticesPlaced()
    {
        var lift = PageHost.Content is IBottomBar { BottomBar: { IsVisible: true } bar } ? bar.Bounds.Height : 0;
        if (Math.Abs(lift - _noticeLift) < 0.5) return;
        _noticeLift = lift;
        Notices.Margin = new Thickness(0, 0, 0, lift);
    }

    /// <summary>A notice's time runs only while the window shows.</summary>
    private void ShowNoticesWhetherShown()
        => Notices.WindowShown = IsVisible && WindowState != WindowState.Minimized;

    // ---- Settings that hold the whole window ----

    private void ApplyTheme()
    {
        if (Application.Current is not { } app) return;
        app.RequestedThemeVariant = _settings.Value("window.theme") switch
        {
            "light" => ThemeVariant.Light,
            "dark" => ThemeVariant.Dark,
            _ => ThemeVariant.Default,
        };
    }

    private void ApplyAlwaysOnTop() => Topmost = _settings.Value("window.always_on_top") == "true";

    private void ApplyLanguage()
    {
        var language = _settings.Value("window.language");
        if (language.Length > 0 || _settingsLoaded) Language.Use(language);
    }

    private void ApplyMeters() => WatchMeters();

    /// <summary>The microphone's level is read while the window shows it: shown, not minimised, and heard.</summary>
    private void WatchMeters()
    {
        bool wanted = _shown && _connected && IsVisible && WindowState != WindowState.Minimized && !_unheard;
        if (wanted == _levels.IsEnabled) return;
        if (wanted) _levels.Start();
        else _levels.Stop();
    }

    /// <summary>Reads the microphone's level, while something shows it.</summary>
    private async Task RefreshLevelsAsync()
    {
        if (!MicrophoneLevels.Watched || !_connected) return;
        var reply = await AskAsync("LEVELS");
        if (!reply.Ok) return;
        double level = 0;
        bool open = true;
        foreach (var line in reply.Lines())
        {
            if (line.StartsWith("level=", StringComparison.Ordinal))
                double.TryParse(line[6..], NumberStyles.Float, CultureInfo.InvariantCulture, out level);
            else if (line.StartsWith("open=", StringComparison.Ordinal)) open = line[5..] == "1";
        }
        MicrophoneLevels.Publish(level, open);
    }

    /// <summary>The Discord button of the editor and player follows its setting.</summary>
    private void ShowDiscordMark()
    {
        _editorView.Wake();
        _playerView.Wake();
    }

    /// <summary>The window settings, as the first read of the settings gives them.</summary>
    private async Task ApplyWindowSettingsAsync()
    {
        ApplyTheme();
        ApplyAlwaysOnTop();
        ApplyLanguage();
        Motion.Use(_settings.Value("window.animations"));
        HoverPreview.Use(_settings.Value("window.hover_preview"));
        ApplyPictureOriginals();
        WatchMeters();
        _landingSetting = _settings.Value("window.landing_page") is { Length: > 0 } landing ? landing : "home";
        // The page to open on is taken only while nothing else was opened yet.
        if (_backStack.Count == 0 && _landingSetting != _landing) await LandAsync(_landingSetting);
    }

    /// <summary>How long the originals of edited pictures are kept, as the settings say.</summary>
    private void ApplyPictureOriginals() => PictureEdits.KeepDays = PictureEdits.DaysFor(_settings.Value("storage.picture_originals"));

    /// <summary>
    /// Before a storage setting changes: a folder another kind already uses is refused, and a change
    /// that would delete files is asked about first.
    /// </summary>
    private async Task<bool> MayChangeAsync(string key, string value)
    {
        if (!key.StartsWith("storage.", StringComparison.Ordinal)) return true;
        var changes = new Dictionary<string, string> { [key] = value };
        foreach (var kind in FileKinds.All)
        {
            if (key != "storage." + FileKinds.Prefix(kind) + "_directory") continue;
            // The folder as it would be (a blank one is the kind's default), against every other kind's.
            var now = string.IsNullOrWhiteSpace(value) ? FileKinds.DefaultFolder(kind) : value.Trim();
            var full = LibraryFolders.Normalise(now);
            var pooled = FileKinds.Pooled(_settings.Value);
            foreach (var each in FileKinds.All)
            {
                // Pooled, replays and recordings share their folder: that is no clash.
                if (each == kind || pooled && each != FileKind.Screenshot && kind != FileKind.Screenshot) continue;
                if (!string.Equals(LibraryFolders.Normalise(FileKinds.FolderFor(_settings, each)), full, StringComparison.OrdinalIgnoreCase)) continue;
                Say(new Notice
                {
                    Title = string.Format(CultureInfo.CurrentCulture, Language.Of("That folder already holds the {0}. Pick another one."),
                        Language.Of(FileKinds.Prefix(each) + "s")),
                    Tone = NoticeTone.Problem,
                    Key = "storage",
                });
                return false;
            }
        }
        return await MayDeleteAsync(changes, restoring: false);
    }

    /// <summary>
    /// The service previews what the storage settings would clean up, as they are and as they would
    /// be; where the changes would delete more of a kind than now, the person is asked first.
    /// </summary>
    private async Task<bool> MayDeleteAsync(IReadOnlyDictionary<string, string> changes, bool restoring)
    {
        // A pending change wins over the stored setting, so the preview is of the settings as they would be.
        string Value(string key) => changes.TryGetValue(key, out var changed) ? changed : _settings.Value(key);
        bool IsOn(string key) => string.Equals(Value(key), "true", StringComparison.OrdinalIgnoreCase);
        string Key(FileKind kind, string rule) => FileKinds.StorageKey(Value, kind, rule);
        bool Cleans(FileKind kind) => IsOn(Key(kind, "cleanup")) || IsOn(Key(kind, "age_cleanup"));
        if (!FileKinds.All.Any(Cleans)) return true;
        var pooled = FileKinds.Pooled(Value);
        var pooledNow = FileKinds.Pooled(_settings.Value);
        // A kind whose folder or naming moves has nothing "already deleted": every file the new
        // settings would clean counts. Pooling flipped moves everything but the screenshots.
        bool Moved(FileKind kind) =>
            changes.ContainsKey("storage." + FileKinds.Prefix(kind) + "_directory")
            || changes.ContainsKey("storage." + FileKinds.Prefix(kind) + "_filename_pattern")
            || (pooled != pooledNow && kind != FileKind.Screenshot);

        var now = await AskAsync("CLEANUP_PREVIEW");
        var then = await AskAsync("CLEANUP_PREVIEW", string.Join('\n', changes.Select(change => change.Key + "=" + change.Value)));
        if (!now.Ok || !then.Ok) return true;
        var before = CleanupPreview.Parse(now.Lines());
        var after = CleanupPreview.Parse(then.Lines());
        long AlreadyDeleted(FileKind kind) => Moved(kind) || !before.TryGetValue(kind, out var preview) ? 0 : preview.Deleted;
        // Pooled, recordings are counted with the replays ("videos"), not on their own.
        var more = FileKinds.All
            .Where(kind => (!pooled || kind != FileKind.Recording)
                && after.TryGetValue(kind, out var preview) && preview.Deleted > AlreadyDeleted(kind))
            .ToList();
        if (more.Count == 0) return true;
        string Count(FileKind kind) => kind switch
        {
            FileKind.Replay when pooled => PlayRows.Counted(after[kind].Deleted, "1 video", "{0} videos"),
            FileKind.Recording => PlayRows.Counted(after[kind].Deleted, "1 recording", "{0} recordings"),
            FileKind.Screenshot => PlayRows.Counted(after[kind].Deleted, "1 screenshot", "{0} screenshots"),
            _ => PlayRows.Counted(after[kind].Deleted, "1 replay", "{0} replays"),
        };
        // Gone for good when the kind says so, or when its folder (the default for a blank one) has no recycle bin.
        bool Permanent(FileKind kind) => IsOn(Key(kind, "permanent_delete"))
            || FileKinds.NoRecycleBin(string.IsNullOrWhiteSpace(Value(Key(kind, "directory")))
                ? FileKinds.DefaultFolder(kind) : Value(Key(kind, "directory")).Trim());
        var freed = more.Sum(kind => after[kind].Freed);
        var card = new ConfirmCard(
            restoring ? Language.Of("Restoring these settings deletes files") : Language.Of("This change deletes files"),
            string.Format(CultureInfo.CurrentCulture,
                more.Any(Permanent) ? Language.Of("{0} ({1}) will be deleted for good.") : Language.Of("{0} ({1}) will be moved to the recycle bin."),
                string.Join(", ", more.Select(Count)), PictureSave.Megabytes(freed)),
            Language.Of("Delete"));
        await Modals.ShowAsync(card);
        return card.Result;
    }

    /// <summary>A kind's folder moves: what is in the old one stays listed, or is left, as the person says.</summary>
    private async Task<OldFolderCard.Choice> KeepOldFolderAsync(FileKind kind, string was, string now)
    {
        var card = new OldFolderCard(kind, was, now);
        await Modals.ShowAsync(card);
        return card.Result;
    }

    /// <summary>The folder a kind was kept in: the default one when none was set.</summary>
    private static string OldFolder(FileKind kind, string was)
        => string.IsNullOrWhiteSpace(was) ? FileKinds.DefaultFolder(kind) : was.Trim();

    /// <summary>A storage folder may have moved to another drive: the drives are measured again.</summary>
    private void FollowTheDrives()
    {
        _drivesMeasured = DateTime.MinValue;
        RefreshDrivesOccasionally();
    }

    /// <summary>How full the drives the files go to are, once a minute at most.</summary>
    private async void RefreshDrivesOccasionally()
    {
        if (!_connected || DateTime.UtcNow - _drivesMeasured < TimeSpan.FromMinutes(1)) return;
        _drivesMeasured = DateTime.UtcNow;
        var reply = await AskAsync("DRIVES");
        if (!reply.Ok) return;
        var drives = new List<DriveUsage>();
        foreach (var line in reply.Lines())
        {
            var parts = line.Split('\t');
            if (parts.Length >= 3 && long.TryParse(parts[1], CultureInfo.InvariantCulture, out var free)
                && long.TryParse(parts[2], CultureInfo.InvariantCulture, out var total))
                drives.Add(new DriveUsage(parts[0], free, total));
        }
        _drives = drives;
    }

    /// <summary>Asks the desktop to bind the hotkeys, then follows the answer.</summary>
    private async Task ConfigureHotkeysAsync()
    {
        await SendAsync("CONFIGURE_HOTKEYS");
        if (HotkeysWaiting) return;
        _binding = BindHotkeysAsync();
        await _binding;
    }

    /// <summary>Asks the desktop again for keys it refused before.</summary>
    private async Task AskHotkeysAgainAsync()
    {
        await SendAsync("ASK_HOTKEYS_AGAIN");
        if (HotkeysWaiting) return;
        _binding = BindHotkeysAsync();
        await _binding;
    }

    /// <summary>Whether the window is still waiting for the desktop to bind the keys.</summary>
    private bool HotkeysWaiting => _binding is { IsCompleted: false };

    private async Task<IReadOnlyList<string>> SetDesktopKeyAsync(string key, string? native)
    {
        var reply = await AskAsync("SET_DESKTOP_KEY", key + "=" + (native ?? ""));
        await ReadDesktopKeysAsync();
        return reply.Ok ? reply.Lines().ToList() : [];
    }

    private async Task<bool> SetDesktopKeysAsync(IReadOnlyDictionary<string, string?> layers)
    {
        var reply = await AskAsync("SET_DESKTOP_KEYS", string.Join('\n', layers.Select(layer => layer.Key + "=" + (layer.Value ?? ""))));
        await ReadDesktopKeysAsync();
        return reply.Ok;
    }

    /// <summary>The input devices the service sees now, for a hotkey box learning a pad's button.</summary>
    private async Task<string> AskDevicesAsync()
    {
        var reply = await AskAsync("DEVICES");
        return reply.Ok ? reply.Payload : "";
    }

    /// <summary>The key the service heard last, for a hotkey box learning a key.</summary>
    private async Task<string> AskKeyHeardAsync()
    {
        var reply = await AskAsync("KEY_HEARD");
        return reply.Ok ? reply.Payload : "";
    }

    /// <summary>The Stream Deck plugin's state is read again when the window comes back.</summary>
    private void FollowDeckKeys()
    {
        var now = SettingsView.Deck;
        if (now == _deckStands) return;
        _deckStands = now;
        RefreshFrontPage();
    }

    /// <summary>On Linux, the desktop was asked to let the service use the cameras.</summary>
    private async Task CamerasAllowedAsync() => await SendAsync("CAMERAS_ALLOWED");

    /// <summary>The names of the games installed, for the service to name what it records.</summary>
    private async Task SendProgramNamesAsync()
    {
        if (!_connected) return;
        var games = InstalledGames.Recent();
        await AskAsync("PROGRAM_NAMES", string.Join('\n', games.Select(game => game.Path + "\t" + game.Name)));
    }

    // ---- The recorder's state the window follows ----

    /// <summary>The displays this PC has: for the desktop rule, the game picker and the service's own cards.</summary>
    private async Task LoadCardDisplaysAsync()
    {
        var reply = await AskAsync("DISPLAYS");
        if (!reply.Ok) return;
        var displays = new List<DisplayInfo>();
        foreach (var line in reply.Lines())
        {
            var parts = line.Split('\t');
            if (parts.Length >= 7
                && uint.TryParse(parts[0], CultureInfo.InvariantCulture, out var index)
                && uint.TryParse(parts[1], CultureInfo.InvariantCulture, out var width)
                && uint.TryParse(parts[2], CultureInfo.InvariantCulture, out var height))
                displays.Add(new DisplayInfo(index, width, height, parts[3] == "1", parts[4], parts[5] == "1", parts[6]));
        }
        _displays = displays;
        RefreshFrontPage();
    }

    /// <summary>Runs a profile or preset action of the Library page and shows what the service has after it.</summary>
    private async Task RunLibraryActionAsync(LibraryAction action)
    {
        var reply = await AskAsync(action.Verb);
        if (!reply.Ok)
        {
            Say(new Notice { Title = Language.Of(reply.ErrorMessage), Tone = NoticeTone.Problem, Copyable = true });
            return;
        }
        await LoadLibraryAsync();
        await LoadSettingsAsync();
        RefreshFrontPage();
    }

    /// <summary>The settings' backup: export to a file, import from one, restore the defaults, or copy diagnostics;
    /// and the action rows beside it: the Stream Deck plugin, the update check.</summary>
    private async Task RunBackupActionAsync(string key)
    {
        switch (key)
        {
            case "streamdeck": await InstallStreamDeck(false); break;
            // The check's answer is the status; read now, not only by the poll of the updates page.
            case "check_now": await LoadUpdateStatusAsync(); break;
            case "export":
            {
                var reply = await AskAsync("GET_CONFIG");
                if (!reply.Ok) break;
                var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = Language.Of("Export settings"),
                    SuggestedFileName = "GARMEZA settings.ini",
                });
                if (file is null) break;
                // The whole of the PC's settings in one text: the config, the game list, the games' own settings and the library's lists.
                var (gameList, games) = (await AskAsync("GET_GAMELIST"), await AskAsync("GET_GAMES"));
                var bundle = SettingsBundle.Build(reply.Payload, gameList.Payload, "", _libraryView.Folders.ListText, _libraryView.Folders.TabsText, games.Ok ? games.Payload : null);
                await using (var stream = await file.OpenWriteAsync())
                await using (var writer = new StreamWriter(stream))
                    await writer.WriteAsync(bundle);
                Say(new Notice { Title = Language.Of("Settings exported."), Tone = NoticeTone.Done });
                break;
            }
            case "import":
            {
                var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = Language.Of("Import settings") });
                if (files.Count == 0) break;
                string text;
                await using (var stream = await files[0].OpenReadAsync())
                using (var reader = new StreamReader(stream))
                    text = await reader.ReadToEndAsync();
                // Each part of the bundle goes back where it came from; a plain config.ini is its config part alone.
                var parts = SettingsBundle.Parse(text);
                var reply = await AskAsync("SET_CONFIG", parts.GetValueOrDefault("config.ini", ""));
                if (reply.Ok && parts.TryGetValue("gamelist.ini", out var gameList)) reply = await AskAsync("SET_GAMELIST", gameList);
                if (reply.Ok && parts.TryGetValue("games.ini", out var games)) reply = await AskAsync("SET_GAMES", games);
                if (!reply.Ok)
                {
                    Say(new Notice { Title = Language.Of(reply.ErrorMessage), Tone = NoticeTone.Problem, Copyable = true });
                    break;
                }
                if (parts.TryGetValue("library-folders.txt", out var folders))
                    _libraryView.RestoreFolders(SettingsBundle.LinesOf(folders), SettingsBundle.LinesOf(parts.GetValueOrDefault("library-tabs.txt", "")));
                await LoadSettingsAsync();
                await ReloadGameListAsync();
                RefreshFrontPage();
                Say(new Notice { Title = Language.Of("Settings imported."), Tone = NoticeTone.Done });
                break;
            }
            case "reset":
            {
                var defaults = await AskAsync("GET_DEFAULTS");
                if (!defaults.Ok || !await ConfirmAsync(Language.Of("Restore all settings"),
                        Language.Of("Every setting goes back to how GARMEZA came."), Language.Of("Restore")))
                    break;
                var reply = await AskAsync("SET_CONFIG", defaults.Payload);
                if (reply.Ok)
                {
                    await LoadSettingsAsync();
                    // Every setting goes back, not only those the shipped file names: as a page's restore, one it leaves out to nothing.
                    var shipped = new SettingsModel();
                    shipped.Load(defaults.Payload);
                    var every = SettingCatalog.Categories.SelectMany(category => category.Settings)
                        .Where(setting => setting.Kind is not (SettingKind.Action or SettingKind.Actions or SettingKind.License or SettingKind.Page)).ToList();
                    foreach (var setting in every) _settings.Set(setting.DottedKey, shipped.Value(setting.DottedKey));
                    await SaveAsync();
                    if (_settingsView.DesktopKeys is { Sets: true })
                        await SetDesktopKeysAsync(every.Where(setting => setting.Kind == SettingKind.Hotkey).DistinctBy(setting => setting.DottedKey)
                            .ToDictionary(setting => setting.DottedKey, setting => (string?)shipped.Value(setting.DottedKey)));
                }
                RefreshFrontPage();
                break;
            }
            case "diagnostics":
            {
                var card = new DiagnosticsCard();
                await Modals.ShowAsync(card);
                if (card.Result == DiagnosticsCard.Choice.None) break;
                var said = (await AskAsync("DIAGNOSTICS")).Payload;
                if (card.Result == DiagnosticsCard.Choice.Copy && Clipboard is { } clipboard)
                {
                    await clipboard.SetTextAsync(said);
                    break;
                }
                // A first start may have no Downloads folder yet.
                Directory.CreateDirectory(SupportFile.Folder);
                var path = SupportFile.NewPath(SupportFile.Folder, DateTime.Now);
                await using (var output = File.Create(path)) SupportFile.Write(output, said);
                Chrome.ShowInExplorer(path);
                break;
            }
        }
    }

    /// <summary>The options window the service asked for, before a recording or replay with options.</summary>
    private async Task RunCustomAsync(bool recording, bool asked)
    {
        var card = new SessionSettingsCard(_settings, recording, _audioDevices);
        await Modals.ShowAsync(card);
        // Cancelled, the card has no result; Run with nothing changed still starts the run.
        if (card.Result is not { } chosen) return;
        // The recording (or replay) starts with the settings picked, as key=value lines.
        var reply = await AskAsync(recording ? "RECORD_CUSTOM" : "REPLAY_CUSTOM", string.Join('\n', chosen.Select(one => one.Key + "=" + one.Value)));
        if (!reply.Ok && reply.ErrorCode != "NotRunning")
            Say(new Notice { Title = Language.Of(reply.ErrorMessage), Tone = NoticeTone.Problem, Copyable = true });
    }

    /// <summary>A clip starred by the hotkey: the star shows in the lists and the views.</summary>
    private void TakeTheStar(string path)
    {
        var stars = _libraryView.Stars;
        if (!stars.Contains(path)) stars.Toggle(path);
        RefreshTheFiles();
        _editorView.ShowStarAgain();
        _playerView.ShowStarAgain();
    }

    /// <summary>Stars set or cleared by a list can be undone (Ctrl+Z) and done again.</summary>
    private void OnStarred(FileActions files, IReadOnlyList<string> starred, IReadOnlyList<string> unstarred)
    {
        var paths = starred.Concat(unstarred).ToList();
        var were = unstarred.ToList();
        var made = starred.ToList();
        Task<bool> Put(IReadOnlyList<string> marked)
        {
            files.Stars.Put(paths, marked);
            RefreshTheFiles();
            _editorView.ShowStarAgain();
            _playerView.ShowStarAgain();
            return Task.FromResult(true);
        }
        UndoSteps.Done(new UndoStep { Back = () => Put(were), Forward = () => Put(made) });
    }

    /// <summary>The engine's last trouble stands as a notice until it clears.</summary>
    private void FollowEngine(string trouble)
    {
        if (trouble == _engineTrouble) return;
        _engineTrouble = trouble;
        if (trouble.Length == 0) Notices.Clear("engine");
        else Say(new Notice { Title = Language.Of(trouble), Tone = NoticeTone.Problem, Key = "engine", Standing = true, Copyable = true });
    }

    /// <summary>What the window does when a game it records comes to the front, and when it goes.</summary>
    private void FollowTheGame(bool targetIsWindow)
    {
        if (targetIsWindow == _gameFollowed) return;
        _gameFollowed = targetIsWindow;
        var move = targetIsWindow
            ? _settings.Value("window.on_game_found") switch { "taskbar" => GameMove.Minimize, "tray" => GameMove.CloseToTray, _ => GameMove.Nothing }
            : _settings.Value("window.on_game_gone") switch { "minimized" => GameMove.ReopenMinimized, "open" => GameMove.Reopen, _ => GameMove.Nothing };
        switch (move)
        {
            case GameMove.Minimize when IsVisible: WindowState = WindowState.Minimized; break;
            case GameMove.CloseToTray: Hide(); break;
            case GameMove.ReopenMinimized when !IsVisible:
                Show();
                WindowState = WindowState.Minimized;
                break;
            case GameMove.Reopen:
                Show();
                if (WindowState == WindowState.Minimized) WindowState = _restoreState;
                break;
        }
    }

    /// <summary>No encoder: what needs one says so.</summary>
    private void ApplyNoEncoder(bool none)
    {
        _noEncoder = none;
        _editorView.CanEncode = _playerView.CanEncode = _libraryView.CanEncode = !none;
        _homeView.Configure(_codecs, _tenBitCodecs, _hdrAvailable, _noEncoder);
        RefreshFrontPage();
    }

    /// <summary>The window is hidden, minimised, or behind a game in front: nobody sees it now.</summary>
    private bool Unseen => !IsVisible || WindowState == WindowState.Minimized || (_gameInFront && !IsActive);

    /// <summary>Tells the service whether the window is in the middle of something a restart would lose.</summary>
    private void TellServiceIfBusy()
    {
        if (!_connected) return;
        bool busy = ExportCard.Running is not null || _editorView.HoldsWork;
        if (_busySaid == busy) return;
        _busySaid = busy;
        _ = AskAsync("WINDOW_BUSY " + (busy ? "1" : "0"));
    }

    /// <summary>
    /// What the service kept for the window while it was not open (a clip to play, a page to show),
    /// taken once the window shows.
    /// </summary>
    private async Task HandOverWindowAsync()
    {
        if (!_connected) await RefreshAsync();
        var reply = await AskAsync("HAND_OVER");
        if (!reply.Ok) return;
        foreach (var line in reply.Lines())
        {
            var eq = line.IndexOf('=');
            if (eq <= 0) continue;
            var (what, value) = (line[..eq], line[(eq + 1)..]);
            if (line == _handoffTaken) continue;
            _handoffTaken = line;
            switch (what)
            {
                case "play": ShowPlayer(value); break;
                case "edit": ShowEditor(value); break;
                case "reveal": RevealInLibrary(value); break;
                case "page": await GoToPageAsync(value); break;
            }
            _handoffDone = line;
        }
    }

    // ---- Chores ----

    /// <summary>Deletes the share's temporary files older than a day, but none a view or an export holds.</summary>
    private async Task SweepTemporaryAsync()
    {
        if (!ExportCard.AnyTemporaryDue()) return;
        var inUse = _editorView.FilesOpen.Concat(_playerView.FilesOpen).ToList();
        await Task.Run(() => ExportCard.SweepTemporary(null, inUse));
    }

    /// <summary>Every five seconds: a window left alone a while gives its spare memory back.</summary>
    private void TrimTick()
    {
        bool busy = ExportCard.Running is not null || !Unseen && PageHost.Content is EditorView;
        IdleTrim.Tick(busy, IdleTrim.Held(), OperatingSystem.IsWindows() ? IdleTrim.SinceInput() : null);
    }

    /// <summary>A second start of the program: this window comes to the front instead.</summary>
    private void OnActivationRequested()
        => Dispatcher.UIThread.Post(() =>
        {
            if (_closed) return;
            if (!IsVisible) Show();
            if (WindowState == WindowState.Minimized) WindowState = _restoreState;
            _closingWhenExported = false;
            Activate();
        });

    /// <summary>A taskbar thumbnail button pressed: its verb goes to the service.</summary>
    private void OnTaskbarButton(TaskbarCommand command) => _ = SendAsync(TaskbarActions.VerbFor(command));

    // ---- What is recorded ----

    /// <summary>Picks a program, a window or a display to record, and puts it on the list.</summary>
    private async Task AddGameAsync()
    {
        var open = await RunningAppsAsync();
        var card = new GamePicker(open, _displays, _settings, _gameList.Entries, _audioDevices,
            taken: value => _gameList.Entries.Any(entry => string.Equals(entry.Value, value, StringComparison.OrdinalIgnoreCase)));
        await Modals.ShowAsync(card);
        if (card.Result is not { } entry) return;
        _gameList.AddAboveAnyGame(entry);
        ScheduleSave();
        RefreshFrontPage();
    }

    /// <summary>The settings of one row of the list of what is recorded.</summary>
    private async Task RowSettingsAsync(GameListEntry entry)
    {
        var card = new GameSettingsCard(entry, _settings, GameListView.Describe(entry, _displays, true), () => _gameList.Touch(), _audioDevices, _displays);
        await Modals.ShowAsync(card);
    }

    /// <summary>The settings one game records with, beside the ones every game does.</summary>
    private async Task GameSettingsAsync(string game)
    {
        var own = _gameList.Games.For(game, "", _gameList.EntryFor(game));
        var card = new GameSettingsCard(own, _settings, game, () =>
        {
            _gameList.Games.Keep(own);
            _gameList.Touch();
        }, _audioDevices);
        await Modals.ShowAsync(card);
    }

    /// <summary>What shows how the desktop binds the keys while the window waits for it.</summary>
    private interface IShowsDesktopKeys
    {
        void ShowDesktopKeys(DesktopKeys? keys);
    }

    /// <summary>Asks for a yes or a no in a card.</summary>
    private async Task<bool> ConfirmAsync(string title, string message, string confirm)
    {
        var card = new ConfirmCard(title, message, confirm, null);
        await Modals.ShowAsync(card);
        return card.Result;
    }

    /// <summary>Asks for a name (a rename, a new folder) in a card.</summary>
    private async Task<string?> AskForNameAsync(string title, string prompt, string initial)
    {
        var card = new NameCard(title, prompt, initial);
        await Modals.ShowAsync(card);
        return card.Result;
    }
}
