using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Linux;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public partial class MainWindow : Window
{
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
                LoadCardDisplaysAsync();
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
