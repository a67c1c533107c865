/*
 * Connects the child views, timers, keyboard and window events to window-level work, and most
 * handlers only forward to a method defined elsewhere on MainWindow. Navigation requests go to
 * GoToPageAsync or to the _backStack/_forwardStack history. File events are relayed to both the
 * editor and player views. Setting, license and service events go to the async apply and send
 * helpers, and timer ticks run the matching refresh or save routine. Handlers share window state
 * with the rest of the class, such as _readAgainOnceUp, which defers a page reload until the
 * window is restored, and _webcamKept/_webcamFloor, which drive sidebar placement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Linux;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public partial class MainWindow : Window
{
private void OnCombineFromLibrary(IReadOnlyList<string> paths, bool fades)
{
                CombineAsync(paths, fades);
}

private bool EncoderAvailable()
{
                // The encoder counts as present unless _noEncoder has been set.
                return !_noEncoder;
}

private IReadOnlyList<string> AvailableCodecs()
{
                // An empty codec list is reported as null rather than as an empty list. A
                // non-empty one is copied with ToList, so the caller never gets _codecs itself.
                return _codecs.Count > 0 ? _codecs.ToList() : null;
}

private void OnFilesDeleted(IReadOnlyList<string> paths)
{
                // Both views are told about every deleted path. Neither view is skipped, whichever
                // one raised the deletion.
                foreach (string path in paths)
                {
                        _editorView.FileGone(path);
                        _playerView.FileGone(path);
                }
}

private Task OnFilesDeletedAsync(IReadOnlyList<string> paths)
{
                foreach (string path in paths)
                {
                        _editorView.FileGone(path);
                        _playerView.FileGone(path);
                }
                // The same relay as OnFilesDeleted, but it returns the editor's Keeping task so
                // the caller can wait on it.
                return _editorView.Keeping;
}

private void OnShowHistory(string game, DateTime? start)
{
                ShowHistory(game, start);
}

private void OnHomeGoTo(string token)
{
                // The navigation task is discarded, so this handler and the four identical ones
                // below return before the page has changed.
                _ = GoToPageAsync(token);
}

private void OnLibraryGoTo(string token)
{
                _ = GoToPageAsync(token);
}

private void OnGamesGoTo(string token)
{
                _ = GoToPageAsync(token);
}

private void OnEditorGoTo(string token)
{
                _ = GoToPageAsync(token);
}

private void OnPlayerGoTo(string token)
{
                _ = GoToPageAsync(token);
}

private IEnumerable<Avalonia.Controls.Control> DrawnNotices()
{
                return Notices.Drawn;
}

private void OnEditorBackToLibrary()
{
                // Switching to the library is done by checking its nav row, not by calling
                // navigation directly. If _navRows has no "library" entry, nothing happens.
                if (_navRows.TryGetValue("library", out RadioButton row)) row.IsChecked = true;
}

private void OnEditorSaved(string path)
{
                // The saved path is not used. Any editor save refreshes the whole library file
                // list.
                _libraryView.RefreshFiles();
}

private void OnPlayerBackToLibrary()
{
                if (_navRows.TryGetValue("library", out RadioButton row)) row.IsChecked = true;
}

private void OnPlayerSaved(string path)
{
                _libraryView.RefreshFiles();
}

private void OnFileMoving(string path)
{
                // Only a case-insensitive match with the editor's open file suspends it.
                // OnFileDeleting instead asks the editor through Holds.
                if (string.Equals(_editorView.FilePath, path, StringComparison.OrdinalIgnoreCase)) _editorView.Suspend();
}

private void OnFileDeleting(string path)
{
                if (_editorView.Holds(path)) _editorView.Suspend();
}

private void OnFileMoved(string from, string to)
{
                // Only the old path is reported to the editor as gone; the new path is not handed
                // to it.
                _editorView.FileGone(from);
}

private Task EditorKeeping()
{
                return _editorView.Keeping;
}

private void OnWakeViews()
{
                _editorView.Wake();
                _playerView.Wake();
}

private void OnVisibilityChanged(object sender, AvaloniaPropertyChangedEventArgs change)
{
                // Only IsVisible changes wake the views; every other property change is ignored.
                if (change.Property == Visual.IsVisibleProperty)
                {
                        _editorView.Wake();
                        _playerView.Wake();
                }
}

private bool EditorHoldsWorkOn(string path)
{
                // Both checks must pass. The editor holding the path without pending work returns
                // false, and so does pending work on another file.
                return _editorView.HoldsWork && _editorView.Holds(path);
}

private void OnPlayerClosed()
{
                // The player leaves fill-screen before the page changes. After that it goes back
                // through history if there is any, otherwise it falls back to the library row.
                FillScreen(_playerView, false);
                if (_backStack.Count > 0)
                        GoBack();
                else if (_navRows.TryGetValue("library", out RadioButton row))
                        row.IsChecked = true;
}

private void OnPlayerFillToggled()
{
                FillScreen(_playerView, !_playerView.Filling);
}

private bool OnPlayerBackRequested()
{
                // Returns false when there is no history or the player is not the displayed page,
                // leaving the back request to the caller.
                if (_backStack.Count == 0 || PageHost.Content != _playerView)
                        return false;
                GoBack();
                return true;
}

private void OnEditorFillToggled()
{
                FillScreen(_editorView, !_editorView.Filling);
}

private void OnOpenInEditor(Opening opening)
{
                HandTo(_editorView, "editor", opening);
}

private void OnOpenInPlayer(Opening opening)
{
                HandTo(_playerView, "player", opening);
}

/// <summary>
/// All three folder getters return the same LibraryFolders instance, owned by the library view.
/// </summary>
private LibraryFolders FoldersForEditor()
{
                return _libraryView.Folders;
}

private LibraryFolders FoldersForPlayer()
{
                return _libraryView.Folders;
}

private LibraryFolders FoldersForSettings()
{
                return _libraryView.Folders;
}

private void OnPlayerFitClip()
{
                // FitClip gets false here, while OnEditorFitClipToSelection passes true.
                FitClip(_playerView, false);
}

private void OnPlayerWiden(double more)
{
                Widen(_playerView, more);
}

private void OnPlayerWidenLogged(double more)
{
                // The logged variants go through WidenAs with true, where the plain ones call
                // Widen.
                WidenAs(_playerView, more, true);
}

private void OnEditorFitClip()
{
                FitClip(_editorView, false);
}

private void OnEditorWiden(double more)
{
                Widen(_editorView, more);
}

private void OnEditorWidenLogged(double more)
{
                WidenAs(_editorView, more, true);
}

private void OnEditorFitClipToSelection()
{
                FitClip(_editorView, true);
}

private void OnEditorShare(string path, string place)
{
                _ = ShareAsync(path, place);
}

private void OnPlayerShare(string path, string place)
{
                _ = ShareAsync(path, place);
}

private void OnCombineFromEditor(IReadOnlyList<string> paths, bool fades)
{
                CombineAsync(paths, fades);
}

private void OnCombineFromPlayer(IReadOnlyList<string> paths, bool fades)
{
                CombineAsync(paths, fades);
}

private async void OnSweepTimerTick(object sender, EventArgs e)
{
                await SweepTemporaryAsync();
}

private void OnReadAgain(object sender, EventArgs e)
{
        // While minimized, and if ReadsAgainOnceUp allows it, the reload is only recorded. For
        // example, a minimized window sets _readAgainOnceUp; restoring it makes
        // OnWindowPropertyChanged post one ReadPageAgain and clear the flag.
        if (WindowState == WindowState.Minimized && ReadsAgainOnceUp)
        {
                _readAgainOnceUp = true;
                return;
        }
        // Clearing the flag here stops a deferred reload from running again after this immediate
        // one.
        _readAgainOnceUp = false;
        ReadPageAgain();
}

private void OnGamesChanged()
{
                // Only the "games" and "game" pages reload. Unlike OnReadAgain, a minimized window
                // just skips the reload and never defers it.
                if (_currentPage is "games" or "game" && WindowState != WindowState.Minimized) ReadPageAgain();
}

private void OnInstalledGamesChanged()
{
                // Posted to the UI thread, so SendProgramNamesAsync runs there whichever thread
                // raised the change.
                Avalonia.Threading.Dispatcher.UIThread.Post(() => _ = SendProgramNamesAsync());
}

private void OnClosedStopWatchingGames(object sender, EventArgs e)
{
                // Unsubscribing on close stops the installed-games event from calling into a
                // closed window.
                InstalledGames.Changed -= OnInstalledGamesChanged;
}

private void OnSidebarInfoChanged()
{
                // Ignored until settings are loaded, since the checks below read _settings.
                if (!_settingsLoaded) return;
                // Once true, kept stays true, because _webcamKept is one of its terms. For
                // example, with webcam.enabled "false" and window.webcam_rows_kept "false", an
                // already kept row remains kept.
                bool kept = _webcamKept || _settings.Value("webcam.enabled") == "true" || _settings.Value("window.webcam_rows_kept") == "true";
                if (kept != _webcamKept)
                {
                        _webcamKept = kept;
                        SidebarInfo.WebcamRowKept = kept;
                        SavePlacement();
                }
                // A change in whether the webcam row is up moves the floor and is saved. Unchanged
                // values skip both the move and the save.
                if (WebcamRowUp != _webcamFloor)
                {
                        _webcamFloor = WebcamRowUp;
                        BackUpToTheFloor();
                        SavePlacement();
                }
                // FollowTheDrives runs on every call after settings load, posted at Background
                // priority so it runs after the pending UI work.
                Avalonia.Threading.Dispatcher.UIThread.Post(FollowTheDrives, Avalonia.Threading.DispatcherPriority.Background);
}

private async void OnRailSend(string verb)
{
                await SendAsync(verb);
}

private void OnRestartSteam()
{
                _ = SendAsync("RESTART_STEAM");
}

private void OnOpenGameList()
{
                _ = NavigateToAsync("gamelist", SelectGameListAsync);
}

private async void OnNoEncoder()
{
                await Modals.ShowAsync(new NoEncoderCard());
}

private async void OnSettingsGoTo(string id)
{
                await GoToPageAsync(id);
}

private async void OnSettingsSend(string verb)
{
                await SendAsync(verb);
}

private async void OnSettingChanged(string key, string value, bool continuing)
{
                await ApplySettingAsync(key, value, continuing);
                // The front page is refreshed only after the setting has been applied.
                RefreshFrontPage();
}

private async void OnHomeSettingChanged(string key, string value, bool continuing)
{
                await ApplySettingAsync(key, value, continuing);
                // The home view refreshes only while it is the displayed page.
                if (PageHost.Content == _homeView) _homeView.Refresh(_settings);
}

private async void OnCategorySelected(SettingCategory category)
{
                await SelectCategoryAsync(category);
}

private void OnCategoryLeaving(SettingCategory category)
{
                // Moving between two settings categories is a step that can be taken back.
                if (_currentPage == "settings" && _category is not null && !_category.Id.Equals(category.Id, StringComparison.OrdinalIgnoreCase))
                {
                        // The current place is pushed before the category changes, and forward
                        // history is dropped because a new step replaces it. Reselecting the same
                        // category, compared case-insensitively by Id, adds nothing.
                        _backStack.Push(Here());
                        _forwardStack.Clear();
                }
}

private async void OnSettingsSearch(string text)
{
                await SearchSettingsAsync(text);
}

private void OnSearchAndMouseKeys(object sender, KeyEventArgs e)
{
                if (e.Key == Key.F && e.KeyModifiers == KeyModifiers.Control && PageHost.Content == _settingsPage
                        && !Modals.IsOpen)
                {
                        // While a HotkeyBox is capturing, Ctrl+F is left for the binding. The
                        // later Ctrl+F checks need the library or games page, so on settings the
                        // key goes unhandled.
                        if (FocusManager?.GetFocusedElement() is not HotkeyBox binding || !binding.IsCapturing) { _settingsPage.Search.Focus(); e.Handled = true; return; }
                }
                if (e.Key is Key.BrowserBack or Key.BrowserForward && e.KeyModifiers == KeyModifiers.None)
                {
                        ModalCard card = Modals.Top;
                        // With a modal card on top, BrowserBack steps the card back and
                        // BrowserForward does nothing, yet both are marked handled so the page
                        // history stays untouched.
                        if (card is not null) { if (e.Key == Key.BrowserBack) card.StepBack(); }
                        else if (e.Key == Key.BrowserBack) GoBack(); else GoForward();
                        e.Handled = true;
                        return;
                }
                if (e.Key == Key.F && e.KeyModifiers == KeyModifiers.Control && PageHost.Content == _libraryView
                        && !Modals.IsOpen)
                {
                        _libraryView.FocusSearch();
                        e.Handled = true;
                        return;
                }
                if (e.Key == Key.F && e.KeyModifiers == KeyModifiers.Control && PageHost.Content == _gamesView
                        && !Modals.IsOpen)
                {
                        _gamesView.FocusSearch();
                        e.Handled = true;
                }
}

private void OnBackspaceKey(object sender, KeyEventArgs e)
{
                // Only an unmodified, unhandled Backspace with no modal counts. It also must not
                // come from a focused TextBox or HotkeyBox, so editing text never navigates.
                bool plain = e.Key == Key.Back && e.KeyModifiers == KeyModifiers.None && !e.Handled
                        && Modals.Top is null && !Modals.IsOpen
                        && FocusManager?.GetFocusedElement() is not TextBox and not HotkeyBox;
                // The editor page is excluded, so Backspace there never navigates away.
                if (plain && PageHost.Content != _editorView) { GoBack(); e.Handled = true; }
}

private void OnUndoKeys(object sender, KeyEventArgs e)
{
                bool inContent = !e.Handled && Modals.Top is null && !Modals.IsOpen && !PopupUp()
                        && FocusManager?.GetFocusedElement() is not TextBox and not HotkeyBox;
                // The editor and settings pages are skipped here. Outside them, the undo keys also
                // need no modal, no open popup and no focused text or hotkey field.
                if (!inContent || PageHost.Content == _editorView || PageHost.Content == _settingsPage) return;
                // Handled takes the result of UndoSteps.Back, so when it returns false the key
                // keeps routing.
                if (e.Key == Key.Z && e.KeyModifiers == KeyModifiers.Control) { e.Handled = UndoSteps.Back(); return; }
                // Ctrl+Y and Ctrl+Shift+Z both redo.
                if (e.Key == Key.Y && e.KeyModifiers == KeyModifiers.Control
                        || e.Key == Key.Z && e.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Shift))
                        e.Handled = UndoSteps.Forward();
}

private void OnEscapeKey(object sender, KeyEventArgs e)
{
                // Escape goes back only when there is history to go back to. An open popup,
                // checked by PopupUp below, keeps the page in place.
                bool plain = e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None && !e.Handled
                        && Modals.Top is null && !Modals.IsOpen && _backStack.Count > 0
                        && FocusManager?.GetFocusedElement() is not TextBox and not HotkeyBox;
                if (plain && !PopupUp()) { GoBack(); e.Handled = true; }
}

private Task<bool> MayDeleteFolders(IReadOnlyDictionary<string, string> changes)
{
                // MayDeleteAsync is called with false for folder changes.
                return MayDeleteAsync(changes, false);
}

private async Task<string> GetDefaultsAsync()
{
                GarmezaResponse response = await AskAsync("GET_DEFAULTS", null);
                // A failed request yields null instead of a payload.
                return response.Ok ? response.Payload : null;
}

// ConfirmAsync, the one handler here that other code calls, moved to MainWindow.Chores.cs.

private void OnFolderChanged(FileKind kind, string was)
{
                // The library keeps the folder that OldFolder derives from the kind and the
                // previous value.
                _libraryView.KeepFolder(OldFolder(kind, was), _settings);
}

private async void OnBackupAction(string key)
{
                await RunBackupActionAsync(key);
}

private void OnOpenSetting(string id)
{
                _settingsPage.Open(id);
}

private void OnConfigureHotkeys()
{
                _ = ConfigureHotkeysAsync();
}

private void OnAskHotkeysAgain()
{
                _ = AskHotkeysAgainAsync();
}

private void OnGameSettings(string game)
{
                _ = GameSettingsAsync(game);
}

private async void OnDownloadUpdate(bool install)
{
                // Asking to install appends the word "install" to the same DOWNLOAD_UPDATE verb.
                await SendAsync(install ? "DOWNLOAD_UPDATE install" : "DOWNLOAD_UPDATE");
}

private async void OnInstallUpdate()
{
                await SendAsync("INSTALL_UPDATE");
}

private async void OnStartTrial()
{
                await LicenseActionAsync("LICENSE_TRIAL", Language.Of("The trial has started."), Language.Of("The trial did not start."), null);
}

private async void OnActivateKey(string key)
{
                // The key is trimmed before sending. The third message covers a key that has
                // ended, which the trial call does not supply.
                await LicenseActionAsync("LICENSE_ACTIVATE " + key.Trim(), Language.Of("License activated."), Language.Of("That key did not activate."),
                        Language.Of("That key has ended."));
}

private async void OnRemoveKey()
{
                // The card's notices are routed to Say before it is shown. The key is deactivated
                // only if the card ends confirmed.
                var card = new RemoveKeyCard(_license); card.Notice += Say;
                await Modals.ShowAsync(card);
                if (card.Confirmed)
                        await LicenseActionAsync("LICENSE_DEACTIVATE", Language.Of("The key is free for another device."), Language.Of("Could not remove the key."), null);
}

private async void OnBuy()
{
                await BuyAsync();
}

private async void OnAddDays()
{
                string reason = await AddDaysAsync();
                // A null reason from AddDaysAsync means nothing needs reporting; any other reason
                // is shown as a problem notice under the "license" key.
                if (reason is not null) Say(new Notice { Title = Language.Of("The days were not added."), Detail = NoticeStack.Reason(reason), Tone = NoticeTone.Problem, Key = "license" });
}

private async void OnUseHere()
{
                await UseHereAsync();
}

private async void OnManage()
{
                await ManageAsync();
}

private async void OnPortalClosed(object sender, EventArgs e)
{
                await RecheckAfterPortalAsync();
}

private void OnDeckKeysChanged(object sender, EventArgs e)
{
                FollowDeckKeys();
}

private async void OnCapturingChanged(bool capturing)
{
                await SendAsync(capturing ? "SUSPEND_HOTKEYS on" : "SUSPEND_HOTKEYS off");
}

private void OnCamerasAllowed()
{
                _ = CamerasAllowedAsync();
}

private void OnAddGame()
{
                _ = AddGameAsync();
}

private void OnRowSettings(GameListEntry entry)
{
                _ = RowSettingsAsync(entry);
}

private void OnChooseScreen()
{
                _ = AskAsync("CHOOSE_SCREEN", null);
}

private void OnAddGameFromList()
{
                _ = AddGameAsync();
}

private IReadOnlyList<string> EnabledGamePrograms()
{
                // Only enabled executable-path entries with a non-empty value count.
                // AllGamePrograms also includes disabled entries and the programs from
                // TitlePrograms.
                return _gameList.Entries.Where(entry => entry.Kind == TargetKind.ExecutablePath
                        && entry.Enabled && entry.Value.Length > 0).Select(entry => entry.Value).ToList();
}

private void OnBindingsReplaced(IReadOnlyList<string> replaced, Action undo)
{
                // The singular text uses only {0}, the joined names. The plural uses {1} for the
                // count, so ["A","B"] gives "Cleared 2 bindings that used the same keys: A, B."
                // Undo also schedules a save; with no undo, the notice has no actions.
                Say(new Notice
                {
                        Title = string.Format(CultureInfo.CurrentCulture, Language.Of(replaced.Count == 1
                                ? "Cleared the binding on {0}, which used the same keys."
                                : "Cleared {1} bindings that used the same keys: {0}."),
                                string.Join(", ", replaced), replaced.Count),
                        Tone = NoticeTone.Problem,
                        Actions = undo is null ? Array.Empty<NoticeAction>()
                                : new[] { new NoticeAction(Language.Of("Undo"), () => { undo(); ScheduleSave(); }, true, false) }
                });
}

private async void OnSaveTick(object sender, EventArgs e)
{
                // The timer is stopped before saving, so it does not tick again until something
                // restarts it.
                _save.Stop(); await SaveAsync();
}

private async void OnPollTick(object sender, EventArgs e)
{
        // The pending stats request is read once. A refresh starts only when there is none or it
        // has finished, so slow requests do not stack, while both TellService calls still run on
        // every tick.
        Task asked = _statsAsked;
        if (asked is null || asked.IsCompleted) await RefreshAsync();
        TellServiceIfBusy(); TellServiceIfAway();
}

private IReadOnlyList<string> AllGamePrograms()
{
                return _gameList.Entries.Where(entry => entry.Kind == TargetKind.ExecutablePath
                                && entry.Value.Length > 0).Select(entry => entry.Value)
                        .Concat(TitlePrograms.All(_gameList.Entries)).ToList();
}

private async void OnLevelsTick(object sender, EventArgs e)
{
                await RefreshLevelsAsync();
}

private void OnNoticeClockTick(object sender, EventArgs e)
{
                TickNotices();
}

private void OnWindowActivated(object sender, EventArgs e)
{
                Notices.WindowActive = true;
}

private void OnWindowDeactivated(object sender, EventArgs e)
{
                Notices.WindowActive = false;
}

private void OnCheckNotices(object sender, EventArgs e)
{
                ShowNoticesWhetherShown();
}

private async void OnHandOverWindow(object sender, EventArgs e)
{
                await HandOverWindowAsync();
}

private void OnWindowHidden(object sender, EventArgs e)
{
                Notices.WindowShown = false;
        // Hiding the window also stops the notice clock.
        _noticeClock.Stop();
}

private void OnKeepNoticesPlaced(object sender, EventArgs e)
{
        KeepNoticesPlaced();
}

private void OnShadeSides(object sender, EventArgs e)
{
        ShadeSides();
}

private bool IsLandingCategory(SettingCategory category)
{
                return category.Id.Equals(_landing, StringComparison.OrdinalIgnoreCase);
}

private void OnWindowShown(object sender, EventArgs e)
{
                // Polling starts only once the window has been shown.
                _shown = true;
                _poll.Start();
                WatchMeters();
}

private void OnTrimTick(object sender, EventArgs e)
{
                TrimTick();
}

private void OnWindowPropertyChanged(object sender, AvaloniaPropertyChangedEventArgs e)
{
                if (WindowTrace.On) TraceWindow(e);
                if (e.Property == WindowStateProperty)
                {
                        TellServiceWhereToNotify();
                        WatchMeters();
                        // Only non-minimized states are remembered, so _restoreState holds the
                        // state to return to after a minimize.
                        if (WindowState != WindowState.Minimized) _restoreState = WindowState;
                        if (_readAgainOnceUp && WindowState != WindowState.Minimized)
                        {
                                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                                {
                                        // The flag is checked again inside the post because
                                        // another reload may have cleared it before this callback
                                        // ran.
                                        if (_readAgainOnceUp) { _readAgainOnceUp = false; ReadPageAgain(); }
                                });
                        }
                        RememberPlacement();
                        PutTheClipDown();
                }
                if (e.Property == WindowStateProperty || e.Property == IsVisibleProperty)
                {
                        ShowNoticesWhetherShown();
                        // The hover preview is put away whenever the window is minimized or
                        // hidden.
                        if (WindowState == WindowState.Minimized || !IsVisible) HoverPreview.PutAway();
                }
                if (e.Property == IsVisibleProperty)
                {
                        TellServiceWhereToNotify();
                        PutTheClipDown();
                        // Becoming visible resets _closingWhenExported unless an exit question is
                        // in progress.
                        if (IsVisible && !_askingExit) _closingWhenExported = false;
                }
}

private void OnPlacementTick(object sender, EventArgs e)
{
                // Stopping first means one save per timer run, even if placement keeps changing.
                _placement.Stop();
                SavePlacement();
}

private void OnClosedStopWatchingPlaces(object sender, EventArgs e)
{
                // Unsubscribing on close stops placement changes from reaching a closed window.
                EditorView.PlacesChanged -= SavePlacement;
}

private void OnFrameLookChanged(Timeline.FrameLook look)
{
                Timeline.LookToStart = look;
                // Portrait blur is on only for the FitOverBlur look, and both values are saved
                // with the placement.
                SettingsView.PortraitBlur = look == Timeline.FrameLook.FitOverBlur;
                SavePlacement();
}

private void OnPortraitChanged(bool portrait)
{
                EditorView.OpensOnPortrait = portrait;
                SavePlacement();
}

private void OnShowExportAway(object sender, Avalonia.Interactivity.RoutedEventArgs e)
{
                _ = ShowExportAwayAsync();
}
}
