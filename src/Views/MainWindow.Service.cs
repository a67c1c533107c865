using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Linux;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public partial class MainWindow : Window
{
    // The service link. _connected is true from a connect until the link breaks (ServiceGone);
    // _closed once the window is closed, when nothing is sent any more.
    private bool _connected;
    private bool _closed;
    private bool _shown;
    /// <summary>A connect is under way; the poll does not start another.</summary>
    private bool _connecting;
    /// <summary>The service beside the window is started once, at the first connect that finds
    /// nothing; after that the window only waits for it to be back.</summary>
    private bool _launchTried;
    /// <summary>What the standing "service" notice says, so a repeat of it is not shown again.</summary>
    private GarmezaConnectResult? _connectSaid;
    private DispatcherTimer _poll = null!;
    private DispatcherTimer _save = null!;
    private DispatcherTimer _levels = null!;
    private Task<GarmezaResponse>? _statsAsked;
    private bool _statsRefused;
    private EngineStats _lastStats = new();
    private long _lastWritten;
    private long _lastStar;
    private long _lastLicenseSeq;
    private int _licensePolls;
    /// <summary>The last notice fetched; the first reading after a connect is only recorded.</summary>
    private long _noticeSeq;
    private bool _noticesSeen;
    private bool _gameInFront;
    private bool _unheard;
    private (int, int) _target;
    private bool _hdrAvailable;
    private bool _noEncoder;
    private bool _encoderPolled;
    private ushort _eventsPortTaken;
    private bool _watchingAudio;
    private bool _customDialogOpen;
    private bool _settingsLoaded;
    private bool _gameListLoaded;
    /// <summary>The games file could not be read, so it is never written back over.</summary>
    private bool _gamesUnread;
    // The stamps of the service's files as last seen (SettingsStamp).
    private long _settingsWritten;
    private long _gameListWritten;
    private long _gamesWritten;
    /// <summary>Whether the service was last told the window is away; null when not told.</summary>
    private bool? _awaySaid;

    /// Connect when not connected, then read the service's stats.
    private async Task RefreshAsync()
    {
        if (_closed || _connecting) return;
        if (!_connected)
        {
            _connecting = true;
            try
            {
                if (!await ConnectAsync()) return;
            }
            finally { _connecting = false; }
        }
        await FetchStatsAsync();
    }

    /// Connects, starting the service beside the window the first time it is not running, and
    /// reads what the window shows from it. A connect refused says why, once.
    private async Task<bool> ConnectAsync()
    {
        var result = await _client.ConnectAsync();
        if (result == GarmezaConnectResult.NotRunning && !_launchTried)
        {
            _launchTried = true;
            var problem = ServiceLauncher.Start();
            if (problem is not null)
            {
                _connectSaid = result;
                Notices.Show(new Notice
                {
                    Title = problem == "missing"
                        ? Language.Of("GARMEZA is not running.")
                        : string.Format(CultureInfo.CurrentCulture,
                            Language.Of("The GARMEZA service (garmeza) would not start ({0}). Reinstall GARMEZA and open it again."), problem),
                    Detail = Language.Of("This window stays open and connects again as soon as GARMEZA is back."),
                    Tone = NoticeTone.Problem,
                    Key = "service",
                    Standing = true,
                    Copyable = true,
                });
                return false;
            }
            // A service just started takes a moment to listen.
            for (int tries = 0; tries < 50 && result == GarmezaConnectResult.NotRunning && !_closed; tries++)
            {
                await Task.Delay(100);
                result = await _client.ConnectAsync();
            }
        }
        TargetRow.NotConnected = result != GarmezaConnectResult.Connected;
        if (result != GarmezaConnectResult.Connected)
        {
            if (_connectSaid != result)
            {
                _connectSaid = result;
                Notices.Show(new Notice
                {
                    Title = result switch
                    {
                        GarmezaConnectResult.NotOurs => Language.Of("A program that is not GARMEZA is answering in its place, so this window will not connect to it."),
                        GarmezaConnectResult.Untrusted => Language.Of("Something run by another account on this PC is answering in GARMEZA's place, so this window will not connect to it."),
                        GarmezaConnectResult.Elevated => Language.Of("GARMEZA is running as administrator, so this window cannot connect to it. Close this window and open GARMEZA from its tray icon."),
                        GarmezaConnectResult.VersionMismatch => Language.Of("This window and the running GARMEZA came from different builds, so they cannot talk to each other. Exit GARMEZA from its tray icon, then open it again."),
                        GarmezaConnectResult.Busy => Language.Of("GARMEZA is not responding right now"),
                        _ => Language.Of("GARMEZA is not running."),
                    },
                    Detail = Language.Of("This window stays open and connects again as soon as GARMEZA is back."),
                    Tone = NoticeTone.Problem,
                    Key = "service",
                    Standing = true,
                    Copyable = true,
                });
            }
            return false;
        }
        if (_closed)
        {
            await _client.DisconnectAsync();
            return false;
        }
        _connected = true;
        _connectSaid = null;
        Notices.Clear("service");
        WindowTrace.Say($"service: connected to process {_client.ServerProcessId}");
        await LoadSettingsAsync();
        await ReloadGameListAsync();
        await LoadAudioDevicesAsync(false);
        await LoadLicenseStatusAsync();
        await LoadUpdateStatusAsync();
        await LoadEncoderPresetsAsync();
        await LoadCodecsAsync();
        await LoadCardDisplaysAsync();
        TellServiceWhereToNotify();
        // Edits made while the service was away are sent now.
        if (_settings.IsDirty || _gameList.IsDirty) ScheduleSave();
        return _connected;
    }

    /// The link broke: everything waits until the next poll connects again.
    private void ServiceGone()
    {
        if (!_connected) return;
        _connected = false;
        _noticesSeen = false;
        _awaySaid = null;
        _ = _client.DisconnectAsync();
        WindowTrace.Say("service: the link broke");
        if (_closed) return;
        // The rail stands as before the first stats, and says the window is not connected.
        TargetRow.NotConnected = true;
        TargetRow.Update(null);
        Actions.Update(null);
        SidebarInfo.Show(null);
        // While it is away, "not running" is what this notice already says.
        _connectSaid = GarmezaConnectResult.NotRunning;
        Notices.Show(new Notice
        {
            Title = Language.Of("GARMEZA is not responding right now"),
            Detail = Language.Of("This window stays open and connects again as soon as GARMEZA is back."),
            Tone = NoticeTone.Problem,
            Key = "service",
            Standing = true,
        });
    }

    /// Whether a counter of the service's (files written, stars) moved since it was last seen.
    private static bool FilesWritten(long seen, long now) => now != seen;

    /// The notices the service raised since the last one fetched, shown as the window's own.
    private async Task FetchNoticesAsync(long seq)
    {
        if (!_noticesSeen)
        {
            // What was said before this window connected is not said again.
            _noticesSeen = true;
            _noticeSeq = seq;
            return;
        }
        if (seq == _noticeSeq) return;
        // A service that started again counts from the beginning.
        long after = seq < _noticeSeq ? 0 : _noticeSeq;
        _noticeSeq = seq;
        var reply = await AskAsync("NOTICES " + after.ToString(CultureInfo.InvariantCulture));
        if (!reply.Ok) return;
        var hands = NoticeHandsOfTheWindow();
        foreach (var notice in ParseNotices(reply.Lines()))
            ServiceNotices.Take(Notices, notice, hands, UpdatesOnScreen);
    }

    /// The NOTICES reply: each notice starts with its "seq=" line, then its key=value lines.
    private static List<ServiceNotice> ParseNotices(IEnumerable<string> lines)
    {
        var notices = new List<ServiceNotice>();
        ServiceNotice? notice = null;
        foreach (var line in lines)
        {
            int eq = line.IndexOf('=');
            if (eq < 0) continue;
            string key = line[..eq], value = line[(eq + 1)..];
            if (key == "seq")
            {
                if (notice is not null) notices.Add(notice);
                notice = new ServiceNotice();
                continue;
            }
            if (notice is null) continue;
            notice = key switch
            {
                "kind" => notice with { Kind = value },
                "key" => notice with { Key = value },
                "title" => notice with { Title = value },
                "detail" => notice with { Detail = value },
                "path" => notice with { Path = value },
                "update" => notice with { Update = value },
                "fix" => notice with { Fix = value },
                "program" => notice with { Program = value },
                "click" => notice with { Click = value },
                "warning" => notice with { Warning = value == "1" },
                "progress" => notice with { Progress = value == "1" },
                _ => notice,
            };
        }
        if (notice is not null) notices.Add(notice);
        return notices;
    }

    /// What a service notice's buttons and click do in this window.
    private NoticeHands NoticeHandsOfTheWindow() => new(
        Play: ShowPlayer,
        Reveal: RevealInLibrary,
        ShowInFolder: path => Chrome.ShowInExplorer(path),
        OpenFile: path => OpensIn.Launch(path),
        OpenLibrary: kind => _ = GoToPageAsync("library"),
        OpenFolder: kind => Chrome.ShowInExplorer(FileKinds.FolderFor(_settings, kind)),
        UpdateNow: () => _ = SendAsync("DOWNLOAD_UPDATE install"),
        ShowUpdates: () => _ = GoToPageAsync("updates"),
        ShowLicense: () => _ = GoToPageAsync("license"),
        ShowPage: id => _ = GoToPageAsync(id),
        Edit: ShowEditor,
        RestartSteam: () => _ = SendAsync("RESTART_STEAM"),
        ChooseScreen: () => _ = AskAsync("CHOOSE_SCREEN"));

    /// Whether the Updates page is the one in front, which shows what update notices would say.
    private bool UpdatesOnScreen =>
        ReferenceEquals(PageHost.Content, _settingsPage) && SettingsShown?.Id == "updates";

    /// Tells the service whether the window is away (hidden, minimized, or behind the game in front),
    /// when that changed.
    private void TellServiceIfAway()
    {
        if (!_connected) return;
        bool away = !IsVisible || WindowState == WindowState.Minimized || (_gameInFront && !IsActive);
        if (_awaySaid == away) return;
        _awaySaid = away;
        SendAway(away);
    }

    /// Tells the service whether its notices show in this window or on the desktop.
    private void TellServiceWhereToNotify()
    {
        if (!_connected) return;
        _ = AskAsync(IsVisible && WindowState != WindowState.Minimized ? "NOTIFY_IN window" : "NOTIFY_IN desktop");
    }

    /// Read the service's stats and bring the window up to date with them.
    private async Task FetchStatsAsync()
    {
        if (!_connected) return;
        try
        {
            var task = _client.SendAsync("STATS");
            _statsAsked = task;
            // The pending request is kept in _statsAsked before awaiting, so other code can see
            // that a STATS read is already in flight.
            var response = await task;
            if (!response.Ok)
            {
                // The refusal is remembered so the standing "stats" notice is cleared on the next
                // successful reply and not on every reply.
                _statsRefused = true;
                Notices.Show(new Notice
                {
                    Title = Language.Of(response.ErrorMessage),
                    Tone = NoticeTone.Problem,
                    Key = "stats",
                    Standing = true,
                    Copyable = true,
                });
                return;
            }
            if (_statsRefused)
            {
                _statsRefused = false;
                Notices.Clear("stats");
            }
            var stats = EngineStats.Parse(response.Lines());
            _lastStats = stats;
            SettingsView.TrayShown = stats.TrayShown;
            _settingsView.SayScreenshotCursor(stats.ScreenshotCursor);
            if (_settingsView.SayOwnCards(stats.OwnCards, stats.CardsOverGames)
                && stats.OwnCards && !stats.CardsOverGames)
            {
                _ = LoadCardDisplaysAsync();
            }
            _settingsView.SaySteamGameMode(stats.GameMode);
            if (_settingsView.SayScreen(stats.ScreenSource, stats.ScreenName, stats.ScreenModel))
            {
                _gameListView.ScreenChanged();
            }
            foreach (var place in stats.SavedElsewhere)
            {
                if (_savedElsewhere.Add(place)) _libraryView.KeepFolder(place, _settings);
            }
            _taskbarButtons.Show(stats);

            bool unheard = SidebarStats.Unheard(stats);
            if (stats.GameInFront != _gameInFront || unheard != _unheard)
            {
                _gameInFront = stats.GameInFront;
                _unheard = unheard;
                WatchMeters();
            }
            WebcamSource.GameInFront = stats.GameInFront;
            CaptionsStore.Held = stats.GameInFront;
            FollowTheGame(stats.TargetIsWindow);

            FetchNoticesAsync(stats.NoticeSeq);

            if (FilesWritten(_lastWritten, stats.WrittenSeq)) RefreshTheFiles();
            // The counter is stored after the comparison, so each change triggers exactly one
            // refresh.
            _lastWritten = stats.WrittenSeq;

            if (FilesWritten(_lastStar, stats.StarSeq) && stats.StarPath.Length > 0) TakeTheStar(stats.StarPath);
            _lastStar = stats.StarSeq;

            // What is being recorded right now; the file list is refreshed when it changes.
            string recording = stats.Recording && stats.RecordingPath.Length > 0
                ? Path.GetFullPath(stats.RecordingPath) : "";
            // Paths are compared without regard to case, so a change in letter case alone does not
            // refresh the file list.
            if (!string.Equals(recording, LibraryView.BeingRecorded, StringComparison.OrdinalIgnoreCase))
            {
                LibraryView.BeingRecorded = recording;
                RefreshTheFiles();
            }

            if (UpdatesOnScreen)
            {
                await LoadUpdateStatusAsync();
            }

            // The license is read again when its counter moves...
            if (stats.LicenseSeq != _lastLicenseSeq)
            {
                _lastLicenseSeq = stats.LicenseSeq;
                // Resetting the poll count here means the periodic check runs sixty polls after
                // the last read, not on a fixed schedule.
                _licensePolls = 0;
                await LoadLicenseStatusAsync();
            }
            // ...and once every sixty polls otherwise.
            else if (++_licensePolls >= 60)
            {
                _licensePolls = 0;
                await LoadLicenseStatusAsync();
            }

            // The service asks for the custom options window; it is opened once at a time.
            if (stats.CustomRequest.Length > 0 && !_customDialogOpen && _shown)
            {
                _customDialogOpen = true;
                bool customRecording = stats.CustomRequest == "recording";
                // The service is told the request was taken before the dialog runs; otherwise the
                // same CustomRequest would still be present on the next poll.
                await SendAsync("TAKE_CUSTOM");
                try
                {
                    Activate();
                    await RunCustomAsync(customRecording, true);
                }
                catch (Exception exception)
                {
                    Say(new Notice
                    {
                        Title = Language.Of("Could not open the options window."),
                        Tone = NoticeTone.Problem,
                        Copyable = true,
                        Copied = exception.Message,
                    });
                }
                finally
                {
                    // The flag is cleared even when the dialog throws, or no later request could
                    // ever open the window again.
                    _customDialogOpen = false;
                }
                // The rest of this poll is skipped while the dialog ran, since the stats read
                // before it may be stale by now.
                return;
            }

            var target = ((int)stats.Width, (int)stats.Height);
            // The audio devices are read again while the settings page is watching them.
            bool devicesMoved = _watchingAudio && ReferenceEquals(PageHost.Content, _settingsPage)
                && !Unseen && !stats.GameInFront;
            // The devices count as moved only if the reload reports that they actually differ.
            if (devicesMoved) devicesMoved = await LoadAudioDevicesAsync(true);
            if (SettingsStamp.Moved(stats.SettingsWritten, _settingsWritten, _settings.IsDirty))
            {
                // A stored stamp of zero means no reading has been seen yet, so that reading only
                // records the counter and reloads nothing.
                bool first = _settingsWritten == 0;
                WindowTrace.Say($"settings: the file's stamp moved {_settingsWritten} -> {stats.SettingsWritten}{
                    (first ? ", the first" : ", read again and the page in front drawn again")}");
                _settingsWritten = stats.SettingsWritten;
                // The first reading is only the counter's own starting value.
                if (!first)
                {
                    await LoadSettingsAsync();
                    if (ReferenceEquals(PageHost.Content, _settingsPage))
                    {
                        await LoadLibraryAsync();
                    }
                    RefreshFrontPage();
                }
            }

            bool gamesSaid = SettingsStamp.Moved(stats.GamesWritten, _gamesWritten, _gameList.IsDirty);
            if (SettingsStamp.Moved(stats.GameListWritten, _gameListWritten, _gameList.IsDirty) || gamesSaid)
            {
                // Either counter seen for the first time counts as a first reading, so startup
                // does not reload the game list.
                bool first = _gameListWritten == 0 || (gamesSaid && _gamesWritten == 0);
                _gameListWritten = stats.GameListWritten;
                _gamesWritten = stats.GamesWritten;
                if (!first) await ReloadGameListAsync();
            }
            bool gamescope = stats.ScreenSource == "gamescope";
            bool hdrMoved =
                stats.HdrAvailable != _hdrAvailable
                || stats.HdrPossible != HardwareLimits.LinuxHdrPossible
                || gamescope != HardwareLimits.LinuxGameModePicture;
            // A change in the capture size alone reconfigures the window, without counting as an
            // HDR change.
            bool situationMoved = hdrMoved || target != _target;
            if (situationMoved || devicesMoved)
            {
                _hdrAvailable = stats.HdrAvailable;
                HardwareLimits.LinuxHdrPossible = stats.HdrPossible;
                // The shared HardwareLimits values are written only here, so the comparison above
                // sees the values from the last reconfigure.
                HardwareLimits.LinuxGameModePicture = gamescope;
                _target = target;
                ConfigureCorner();
                _homeView.Configure(_codecs, _tenBitCodecs, _hdrAvailable, _noEncoder);
                if (ReferenceEquals(PageHost.Content, _homeView)) _homeView.Show(_settings);
                var category = SettingsShown;
                if (category is not null && ReferenceEquals(PageHost.Content, _settingsPage))
                {
                    // The whole page is drawn again only when HDR, devices or a target display on
                    // the page changed; otherwise only the target is passed on.
                    if (hdrMoved || devicesMoved || _settingsView.ShowsTarget)
                    {
                        WindowTrace.Say($"settings: the poll draws the page again: HDR moved {hdrMoved}, devices moved {devicesMoved}, "
                            + $"says the target {_settingsView.ShowsTarget}");

                        _settingsView.Show(category, _settings, _audioDevices,
                            _presets, _hdrAvailable, _tenBitCodecs, _library,
                            target: _target, codecs: _codecs, displays: _displays);
                    }
                    else _settingsView.TakeTarget(_target);
                }
            }

            _encoderPolled = true;
            if (stats.NoEncoder != _noEncoder) ApplyNoEncoder(stats.NoEncoder);
            SteamLaunchStatus.Take(stats.LaunchOptionDota, stats.LaunchOptionDeadlock,
                stats.SteamRestarting, stats.SteamClosedByHand);

            if (stats.EventsPortTaken != _eventsPortTaken)
            {
                _eventsPortTaken = stats.EventsPortTaken;
                _settingsView.EventsPortTaken = stats.EventsPortTaken;

                // The game events page is redrawn only when it is the page in front.
                if (ReferenceEquals(SettingsShown, SettingCatalog.GameEvents)) RefreshFrontPage();
            }

            SidebarInfo.Show(stats);
            Actions.Update(stats);
            TargetRow.Update(stats);
            _homeView.Following(stats is { Running: true, NoTarget: false, Capturing: true } ? stats.TargetPath : "");
            _homeView.Status(stats);
            if (_gameListLoaded && stats is { Running: true, NoTarget: false, Capturing: true }
                && stats.TargetIsWindow
                && TitlePrograms.Learn(_gameList.Entries,
                    stats.TargetDescription, stats.TargetPath,
                    LibraryView.Foldered(stats.TargetDescription)))
            {
                RememberPlacement();
            }
            _gamePage.Following(stats is { Running: true, NoTarget: false, Capturing: true } ? stats.TargetPath : "");
            RefreshDrivesOccasionally();
            // The last error is hidden while no encoder is reported, so it is not shown alongside
            // the no-encoder state.
            FollowEngine(stats.NoEncoder ? "" : stats.LastError);
        }
        catch (IOException)
        {
            // The service went away while we were reading.
            ServiceGone();
        }
    }
}
