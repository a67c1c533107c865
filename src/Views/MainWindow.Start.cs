/*
 * Builds the main window's constructor, which connects the pages it owns (home, library, history,
 * games, settings, game list, editor and player) to the service client, the settings model,
 * navigation and the notice system. One FileActions bundle of callbacks goes to the library, home
 * and history pages, the games wiring, and the editor and player through UseLibrary. The requests
 * those pages raise are routed to navigation, sharing, combining and editor/player hand-offs.
 * Settings changes fan out to saving, theme, language and other appliers. Timers drive a 700 ms
 * debounced save, a one-second service poll, 50 ms level meters, 100 ms notice ticks, placement
 * saves and a six-hourly temporary sweep. Closing flushes pending edits to the service with
 * bounded waits, and the Closed handler then disposes the client.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using System.ComponentModel;
using Avalonia.Threading;
using Avalonia;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Single connection for every send in this window; the Closed handler clears _connected and
    /// stops the timers before disposing it.
    /// </summary>
    private readonly GarmezaClient _client = new();
    private readonly SettingsModel _settings = new();
    private readonly GameListModel _gameList = new();
    private readonly SettingsView _settingsView = new();
    private readonly SettingsPage _settingsPage = new();
    private readonly GameListView _gameListView = new();
    private readonly HomeView _homeView = new();
    private readonly LibraryView _libraryView = new();
    private readonly HistoryView _historyView = new();
    /// <summary>
    /// The same view type serves both roles, and the boolean picks the player (true) or the editor
    /// (false). The two instances are wired to each other below so that deletes, renames and moves
    /// in one reach the other.
    /// </summary>
    private readonly EditorView _editorView = new(false);
    private readonly EditorView _playerView = new(true);
    /// <summary>
    /// Advances notices through TickNotices every 100 ms; the Closed handler stops it.
    /// </summary>
    private readonly DispatcherTimer _noticeClock = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private readonly System.Diagnostics.Stopwatch _noticeWatch = new();
    /// <summary>
    /// One-shot: its Tick handler stops the timer before calling SavePlacement, so each start
    /// produces at most one save a second later.
    /// </summary>
    private readonly DispatcherTimer _placement = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Repeats SweepTemporaryAsync every six hours, after the unawaited first run the constructor
    /// starts.
    /// </summary>
    private readonly DispatcherTimer _sweep = new() { Interval = TimeSpan.FromHours(6) };
    private LibraryState _library = LibraryState.Empty;
    private UpdateStatus _updates = UpdateStatus.Unknown;
    private LicenseStatus _license = LicenseStatus.Unknown;
    private string _engineTrouble = "";
    private AudioDevices _audioDevices = AudioDevices.None;
    private IReadOnlyDictionary<string, IReadOnlyList<EncoderPreset>> _presets
        = new Dictionary<string, IReadOnlyList<EncoderPreset>>();
    /// <summary>
    /// Matched case-insensitively against settings category ids before the fixed page ids when the
    /// launch title is chosen further down.
    /// </summary>
    private string _landing = "home";
    private string _landingSetting = "home";
    private string _currentPage = "library";
    /// <summary>
    /// Keyed ordinally by page id. Checking the "library" row is how several handlers return to the
    /// library; if no such row exists, they do nothing.
    /// </summary>
    private readonly Dictionary<string, RadioButton> _navRows = new(StringComparer.Ordinal);
    private CategorySearch? _categorySearch;
    private readonly HashSet<string> _savedElsewhere = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Browser-style history: moving to a new place pushes Here() onto the back stack and clears
    /// the forward stack.
    /// </summary>
    private readonly Stack<Place> _backStack = new();
    private readonly Stack<Place> _forwardStack = new();
    private TopEdge _chrome = Frame.Chrome;
    private readonly List<(RadioButton Row, Func<bool> Changed, Action Pick)> _pressedAgain = new();
    private double _noticeLift;
    private bool _noReadingSlide;

    private bool _notADrop;
    public bool MoveOnDrag { get; set; } = false;
    /// <summary>
    /// Halved so that TickCount64 minus this value cannot wrap. With long.MinValue, an unchecked
    /// subtraction from a positive tick count would wrap to a negative number, fall under the 1500
    /// ms trace window and log a spurious position.
    /// </summary>
    private long _tracedStateAt = long.MinValue / 2;
    private HashSet<EditorView> _titled = new();
    private CancellationTokenSource _arriving = new();
    private IReadOnlyList<DisplayInfo> _displays = new List<DisplayInfo>();
    private IReadOnlyList<string> _tenBitCodecs = Array.Empty<string>();
    /// <summary>
    /// While this is empty, the Encodable callback reports null rather than an empty list.
    /// </summary>
    private IReadOnlyList<string> _codecs = Array.Empty<string>();
    private DateTime _drivesMeasured = DateTime.MinValue;
    private DateTime _memoryMeasured = DateTime.MinValue;
    private IReadOnlyList<DriveUsage> _drives = Array.Empty<DriveUsage>();
    private string _lastSettingsPage = "";
    private string _licensePutOff = "";
    private string _licensePutOffTitle = "";
    private string _linkTaking = "";
    private string _handoffTaken = "";
    private string _handoffDone = "";
    private GamesView _gamesView = new();
    private GamePage _gamePage = new();

    /// <summary>
    /// Runs once per window. Opened, Closed, Activated and Settings.Changed each collect several
    /// handlers, and these run in the order they are subscribed here.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        Frame.Adopt(this);
        ApplyChrome();
        TitleToTop();
        // Handlers for the drag band use the tunnel phase. Moved, released and capture-lost pass
        // handledEventsToo, so a band drag still ends when a child control has handled the pointer
        // event.
        AddHandler(PointerPressedEvent, OnBandPressed, RoutingStrategies.Tunnel);
        AddHandler(PointerMovedEvent, OnBandDragged, RoutingStrategies.Tunnel, true);
        AddHandler(PointerReleasedEvent, (_, _) => LetGoOfBand("released"), RoutingStrategies.Tunnel, true);
        AddHandler(PointerCaptureLostEvent, (_, _) => LetGoOfBand("capture lost"), RoutingStrategies.Tunnel, true);
        // Whenever the page in front changes, ShowHeader receives both the new content and the
        // previous content.
        PageHost.PropertyChanged += (_, e) =>
        {
            if (e.Property == ContentControl.ContentProperty)
                ShowHeader(PageHost.Content, e.OldValue);
        };
        // The size floors start from the MinWidth and MinHeight declared for the window.
        _floorWidth = MinWidth;
        _wideFloorWidth = MinWidth;
        _floorHeight = MinHeight;
        // TheWayToTheList runs after every layout pass of the scroller only when NavPanel sits
        // directly inside a ScrollViewer; otherwise nothing is hooked.
        var menu = NavPanel.Parent as ScrollViewer;
        if (menu != null) menu.LayoutUpdated += (_, _) => TheWayToTheList();

        _taskbarButtons = new TaskbarButtons(OnTaskbarButton);
        // Each editor state line goes to the service as an EDITOR_STATE request.
        _deck = new DeckEditor(
            DeckPage,
            line => _client.SendAsync("EDITOR_STATE", line));

        Opened += (_, _) => OnlyWhileDragging();

        // Posted at Background priority so BackUpToTheFloor runs after the dispatcher's
        // higher-priority work. This happens on open and again whenever the display scale changes.
        Opened += (_, _) => Dispatcher.UIThread.Post(BackUpToTheFloor, DispatcherPriority.Background);
        ScalingChanged += (_, _) => Dispatcher.UIThread.Post(BackUpToTheFloor, DispatcherPriority.Background);
        Opened += (_, _) => Chrome.FitScrollThumb(this);
        ScalingChanged += (_, _) => Chrome.FitScrollThumb(this);

        // The scale is set now and refreshed on open and on every scaling change, because
        // RenderScaling follows the screen the window is on.
        Thumbnails.Scale = RenderScaling;
        Opened += (_, _) => Thumbnails.Scale = RenderScaling;
        ScalingChanged += (_, _) => Thumbnails.Scale = RenderScaling;

        // Taskbar buttons attach only once the window exists on screen and are disposed when it
        // closes.
        Opened += (_, _) => _taskbarButtons.Attach(this);
        Closed += (_, _) => _taskbarButtons.Dispose();
        Display.Face<CapsText>(PageTitle, Display.Kind.Heading);
        Display.OnMiddle(PageTitle);
        TryKnobs.Attach(Shell);
        RestorePlacement();
        Scrolling.Smooth(this);

        BuildNavigation();
        ApplySidebar();
        // Unsubscribed in Closed so Relabel stops running for a window that has closed.
        Language.Changed += Relabel;
        Closed += (_, _) => Language.Changed -= Relabel;
        ReachTheEdges();
        PlaceKeys();

        // One callback bundle shared by the list pages, the games wiring and the editor and
        // player. Share and Combine start their work without awaiting it.
        var files = new FileActions
        {
            Notice = Say,
            Confirm = ConfirmAsync,
            AskForName = AskForNameAsync,
            Stars = _homeView.Stars,
            Play = video => OpenFromList(video),
            Edit = ShowEditor,
            EditTogether = ShowEditorTogether,
            AddToEdit = AddToEditor,
            EditHasClip = () => _editorView.HasClipForAdding,
            Share = (path, place) => _ = ShareAsync(path, place),
            Combine = (paths, fades) => _ = CombineAsync(paths, fades),
            CanEncode = () => !_noEncoder,
            Encodable = () => _codecs.Count == 0 ? null : _codecs.ToList(),
            Send = AskAsync,
            Gone = paths =>
            {
                foreach (var path in paths)
                {
                    _editorView.FileGone(path);
                    _playerView.FileGone(path);
                }
            },
            MovedAway = paths =>
            {
                foreach (var path in paths)
                {
                    _editorView.FileGone(path);
                    _playerView.FileGone(path);
                }
                return _editorView.Keeping;
            },
        };
        // Star changes are handled together with the same bundle, so OnStarred can reach the other
        // file actions.
        files.Stars.Starred += (starred, unstarred) => OnStarred(files, starred, unstarred);

        _libraryView.Use(files);
        _homeView.Use(files);
        _historyView.Use(files);
        WireGames(files);
        // Page requests from every view go to GoToPageAsync as fire-and-forget calls.
        _homeView.HistoryRequested += (game, from) => ShowHistory(game, from);
        _libraryView.PageRequested += token => _ = GoToPageAsync(token);
        _homeView.PageRequested += token => _ = GoToPageAsync(token);
        _homeView.RevealRequested += RevealInLibrary;
        _homeView.GrowWindow = (from, day, back) => GrowForHistory(from, day, back);
        _homeView.PageBack = HistoryPageBack;
        _historyView.RevealRequested += RevealInLibrary;
        _historyView.PageRequested += token => _ = GoToPageAsync(token);
        _playerView.PageRequested += token => _ = GoToPageAsync(token);
        _editorView.PageRequested += token => _ = GoToPageAsync(token);
        _historyView.GrowWindow = (from, day, back) => GrowForHistory(from, day, back);
        _historyView.PageBack = HistoryPageBack;
        _libraryView.TabLeft += TabLeft;
        HoverPreview.SoundChanged += RememberPlacement;
        HoverPreview.PeekKey(this);
        _libraryView.Folders = LibraryFolders.Load();
        _editorView.Notice += Say;
        // The editor and player both read the notice layer's drawn state through this one lambda.
        _editorView.Over = _playerView.Over = () => Notices.Drawn;
        // Leaving the editor returns to the library by checking its navigation row.
        _editorView.BackRequested += () =>
        {
            if (_navRows.TryGetValue("library", out var library)) library.IsChecked = true;
        };
        _editorView.Exported += _ => _libraryView.RefreshFiles();
        _editorView.RevealRequested += RevealInLibrary;
        _editorView.PlayRequested += ShowPlayer;
        _editorView.EditRequested += ShowEditor;
        _editorView.Send = AskAsync;

        _playerView.Notice += Say;
        _playerView.BackRequested += () =>
        {
            if (_navRows.TryGetValue("library", out var library)) library.IsChecked = true;
        };
        _playerView.RevealRequested += RevealInLibrary;
        _playerView.Exported += _ => _libraryView.RefreshFiles();
        // The editor suspends before the player deletes a file when its FilePath matches
        // case-insensitively; afterwards FileGone drops it. Renames use Holds instead of a direct
        // path comparison.
        _playerView.Deleting += path =>
        {
            if (string.Equals(_editorView.FilePath, path, StringComparison.OrdinalIgnoreCase))
                _editorView.Suspend();
        };
        _playerView.Deleted += _editorView.FileGone;
        _playerView.Renaming += path =>
        {
            if (_editorView.Holds(path)) _editorView.Suspend();
        };
        _playerView.Renamed += (from, _) => _editorView.FileGone(from);
        _playerView.BeforeMoveTold = () => _editorView.Keeping;
        // Both editing views wake whenever the notice stack changes or the modal layer shows or
        // hides.
        Notices.Changed += () =>
        {
            _editorView.Wake();
            _playerView.Wake();
        };
        Modals.PropertyChanged += (_, change) =>
        {
            if (change.Property == IsVisibleProperty)
            {
                _editorView.Wake();
                _playerView.Wake();
            }
        };
        // The player hands a path over only when the editor both holds unsaved work and holds that
        // same path.
        _playerView.TakesWorkWith = path => _editorView.HoldsWork && _editorView.Holds(path);
        // When playback runs out, fullscreen is left first, then the window steps back through
        // history, or falls back to the library if there is no history.
        _playerView.RanOut += () =>
        {
            FillScreen(_playerView, false);
            if (_backStack.Count > 0) GoBack();
            else if (_navRows.TryGetValue("library", out var library)) library.IsChecked = true;
        };
        _playerView.PlayRequested += ShowPlayer;
        _playerView.EditRequested += ShowEditor;
        _playerView.EditTogetherRequested += ShowEditorTogether;
        _playerView.Send = AskAsync;
        // Until the service says there is no encoder, the pages may encode (ApplyNoEncoder).
        _editorView.CanEncode = _playerView.CanEncode = _libraryView.CanEncode = !_noEncoder;
        _playerView.FullscreenRequested += () => FillScreen(_playerView, !_playerView.Filling);
        // Returns false, so the player can handle the step itself, unless history exists and the
        // player is the page in front.
        _playerView.GoBack = () =>
        {
            if (_backStack.Count == 0 || PageHost.Content != _playerView) return false;
            GoBack();
            return true;
        };

        _editorView.FullscreenRequested += () => FillScreen(_editorView, !_editorView.Filling);
        // The title strip follows a file opened or closed in front; the file's name keeps clear of the page's.
        foreach (var view in new[] { _editorView, _playerView })
        {
            view.HeaderTitleChanged += () => { if (ReferenceEquals(PageHost.Content, view)) ShowHeader(view, null); };
            view.HeaderNameEnd = () => PageTitle.IsVisible ? PageTitle.Bounds.Right : 0;
        }

        // Hand-offs run both ways; each side names the page id of the other view.
        _playerView.OtherPageRequested += opening => HandTo(_editorView, "editor", opening);
        _editorView.OtherPageRequested += opening => HandTo(_playerView, "player", opening);

        // The filter is loaded once and the result is assigned to both views.
        _playerView.Filter = _editorView.Filter = TimelineFilter.Load();

        // Folders are passed as a getter, so later changes to the library's folder list reach
        // these views without rewiring.
        _playerView.UseLibrary(_settings, files, () => _libraryView.Folders);
        _editorView.UseLibrary(_settings, files, () => _libraryView.Folders);
        _settingsView.UseLibrary(files.Stars, () => _libraryView.Folders);
        _playerView.PictureShaped += () => FitClip(_playerView);
        _playerView.SideMoved += more => Widen(_playerView, more);
        _playerView.SideSliding += more => WidenAs(_playerView, more, slide: true);
        _editorView.PictureShaped += () => FitClip(_editorView);
        _editorView.SideMoved += more => Widen(_editorView, more);
        _editorView.SideSliding += more => WidenAs(_editorView, more, slide: true);
        _editorView.ViewPicked += () => FitClip(_editorView, toPick: true);
        _playerView.ShareRequested += (path, place) => _ = ShareAsync(path, place);
        _editorView.ShareRequested += (path, place) => _ = ShareAsync(path, place);
        _playerView.CombineRequested += (paths, fades) => _ = CombineAsync(paths, fades);
        _editorView.CombineRequested += (paths, fades) => _ = CombineAsync(paths, fades);

        // The first sweep starts at once and is not awaited; the timer repeats it.
        _ = SweepTemporaryAsync();
        _sweep.Tick += async (_, _) => await SweepTemporaryAsync();
        _sweep.Start();
        // While minimized with ReadsAgainOnceUp set, activation only raises _readAgainOnceUp, and
        // the WindowState handler reads the page once the window is restored. Otherwise the flag
        // is cleared and the page is read right away.
        Activated += (_, _) =>
        {
            if (WindowState == WindowState.Minimized && ReadsAgainOnceUp)
            {
                _readAgainOnceUp = true;
                return;
            }
            _readAgainOnceUp = false;
            ReadPageAgain();
        };
        // The midnight refresh touches only the games and game pages, and skips it while
        // minimized.
        PlayRows.EveryMidnight(() =>
        {
            if ((_currentPage == "games" || _currentPage == "game") && WindowState != WindowState.Minimized)
                ReadPageAgain();
        });

        _settings.Changed += ScheduleSave;
        _settings.Changed += ApplyTheme;
        _settings.Changed += ApplyAlwaysOnTop;
        _settings.Changed += ApplyLanguage;
        _settings.Changed += ApplyMeters;
        _settings.Changed += () => HoverPreview.Use(_settings.Value("window.hover_preview"));
        _settings.Changed += ShowDiscordMark;
        InstalledGames.Changed += GamesChanged;
        Closed += (_, _) => InstalledGames.Changed -= GamesChanged;
        _settings.Changed += RedrawCorner;
        // Ignored until the settings have loaded. Once kept, the webcam row stays kept: for
        // example, webcam.enabled set to true and later back to false still leaves _webcamKept
        // true. Placement is saved only when the kept flag or the webcam floor actually changes.
        // FollowTheDrives is posted on every change.
        _settings.Changed += () =>
        {
            if (!_settingsLoaded) return;
            var kept = _webcamKept
                || _settings.Value("webcam.enabled") == "true"
                || _settings.Value("window.webcam_rows_kept") == "true";
            if (kept != _webcamKept)
            {
                _webcamKept = kept;
                SidebarInfo.WebcamRowKept = kept;
                SavePlacement();
            }
            if (WebcamRowUp != _webcamFloor)
            {
                _webcamFloor = WebcamRowUp;
                BackUpToTheFloor();
                SavePlacement();
            }
            Dispatcher.UIThread.Post(FollowTheDrives, DispatcherPriority.Background);
        };

        Actions.RequestVerb += async verb => await SendAsync(verb);
        SteamLaunchStatus.Restart = () => { _ = SendAsync("RESTART_STEAM"); };
        TargetRow.RequestGameList += () => _ = NavigateToAsync("gamelist", SelectGameListAsync);
        TargetRow.RequestNoEncoder += async () => await Modals.ShowAsync(new NoEncoderCard());

        SidebarInfo.RequestPage += async id => await GoToPageAsync(id);
        SidebarInfo.RequestVerb += async verb => await SendAsync(verb);
        // After a setting is applied from the sidebar, the front page is redrawn; the home page
        // refreshes itself only while it is in front.
        SidebarInfo.RequestSetting += async (key, value, continuing) =>
        {
            await ApplySettingAsync(key, value, continuing);
            RefreshFrontPage();
        };
        _homeView.RequestSetting += async (key, value, continuing) =>
        {
            await ApplySettingAsync(key, value, continuing);
            if (PageHost.Content == _homeView) _homeView.Refresh(_settings);
        };
        _settingsPage.CategoryRequested += async category =>
            await SelectCategoryAsync(category);
        // History gains an entry only when the settings page is showing and the picked category id
        // differs case-insensitively from the current one; re-picking the same category leaves
        // history alone.
        _settingsPage.CategoryPicked += category =>
        {
            if (_currentPage == "settings" && _category is { } from
                && !from.Id.Equals(category.Id, StringComparison.OrdinalIgnoreCase))
            {
                _backStack.Push(Here());
                _forwardStack.Clear();
            }
        };
        _settingsPage.SearchChanged += async text => await SearchSettingsAsync(text);
        // Ctrl+F focuses the settings search only on the settings page, with no modal open, and
        // not while a hotkey box is capturing, so that Ctrl+F can still be recorded as a binding.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.F && e.KeyModifiers == KeyModifiers.Control
                && PageHost.Content == _settingsPage && !Modals.IsOpen
                && (FocusManager?.GetFocusedElement() as HotkeyBox) is not { IsCapturing: true })
            {
                _settingsPage.Search.Focus();
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
        // With a modal on top, Back steps the card back and Forward is swallowed; both keys are
        // marked handled either way, so the page behind never moves.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if ((e.Key == Key.BrowserBack || e.Key == Key.BrowserForward) && e.KeyModifiers == KeyModifiers.None)
            {
                if (Modals.Top is { } card)
                {
                    if (e.Key == Key.BrowserBack) card.StepBack();
                }
                else if (e.Key == Key.BrowserBack) GoBack();
                else GoForward();
                e.Handled = true;
            }
            else if (e.Key == Key.F && e.KeyModifiers == KeyModifiers.Control
                     && PageHost.Content == _libraryView && !Modals.IsOpen)
            {
                _libraryView.FocusSearch();
                e.Handled = true;
            }
            else if (e.Key == Key.F && e.KeyModifiers == KeyModifiers.Control
                     && PageHost.Content == _gamesView && !Modals.IsOpen)
            {
                _gamesView.FocusSearch();
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);

        // Bubble phase, so focused controls see Backspace first. Backspace does nothing in text or
        // hotkey boxes or on the editor page.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Back || e.KeyModifiers != KeyModifiers.None
                || e.Handled || Modals.Top is not null || Modals.IsOpen)
                return;
            var owner = FocusManager?.GetFocusedElement();
            if (owner is TextBox or HotkeyBox) return;
            if (PageHost.Content == _editorView) return;
            GoBack();
            e.Handled = true;
        }, RoutingStrategies.Bubble);

        // Ctrl+Z undoes; Ctrl+Y or Ctrl+Shift+Z redoes. Handled is set only when UndoSteps reports
        // a step, so unmatched keys keep routing. The editor and settings pages are left to handle
        // these keys themselves.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Handled || Modals.Top is not null || Modals.IsOpen || PopupUp()) return;
            var owner = FocusManager?.GetFocusedElement();
            if (owner is TextBox or HotkeyBox) return;
            if (PageHost.Content == _editorView || PageHost.Content == _settingsPage) return;
            if (e.Key == Key.Z && e.KeyModifiers == KeyModifiers.Control)
            {
                e.Handled = UndoSteps.Back();
                return;
            }
            if ((e.Key == Key.Y && e.KeyModifiers == KeyModifiers.Control)
                || (e.Key == Key.Z && e.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Shift)))
                e.Handled = UndoSteps.Forward();
        }, RoutingStrategies.Bubble);
        // Escape steps back only when history exists, no modal or popup is up and no text or
        // hotkey box has focus.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Escape || e.KeyModifiers != KeyModifiers.None
                || e.Handled || Modals.Top is not null || Modals.IsOpen
                || _backStack.Count == 0)
                return;
            var owner = FocusManager?.GetFocusedElement();
            if (owner is TextBox or HotkeyBox) return;
            if (PopupUp()) return;
            GoBack();
            e.Handled = true;
        }, RoutingStrategies.Bubble);

        _settingsView.AskBeforeChanging = MayChangeAsync;
        _settingsView.AskBeforeDeleting = changes => MayDeleteAsync(changes, restoring: false);
        // Produces the service's payload, or null when the reply is not Ok.
        _settingsView.Defaults = async () =>
        {
            var reply = await AskAsync("GET_DEFAULTS");
            return reply.Ok ? reply.Payload : null;
        };
        _settingsView.ConfirmRestore = async (title, message, confirm) =>
        {
            var card = new ConfirmCard(title, message, confirm);
            await Modals.ShowAsync(card);
            return card.Result;
        };
        _settingsView.AskAboutOldFolder = KeepOldFolderAsync;
        _settingsView.KeepOldFolder = (kind, was) =>
            _libraryView.KeepFolder(OldFolder(kind, was), _settings);
        _settingsView.ActionRequested += async key => await RunBackupActionAsync(key);
        _settingsView.PageRequested += id => _settingsPage.Open(id);
        _settingsView.ConfigureHotkeysRequested += () => _ = ConfigureHotkeysAsync();
        _settingsView.AskHotkeysAgainRequested += () => _ = AskHotkeysAgainAsync();

        _settingsView.SetDesktopKey = (key, native) => SetDesktopKeyAsync(key, native);
        _settingsView.SetDesktopKeys = layers => SetDesktopKeysAsync(layers);
        _settingsView.GameSettingsRequested += game => _ = GameSettingsAsync(game);
        _settingsView.LibraryActionRequested += RunLibraryActionAsync;
        // The install flag appends an "install" argument to the download verb.
        _settingsView.DownloadRequested += async install => await SendAsync(install ? "DOWNLOAD_UPDATE install" : "DOWNLOAD_UPDATE");
        _settingsView.InstallRequested += async () => await SendAsync("INSTALL_UPDATE");
        _settingsView.TrialRequested += async () => await LicenseActionAsync("LICENSE_TRIAL", Language.Of("The trial has started."), Language.Of("The trial did not start."));
        // The key is trimmed before sending. The fourth message covers a key that has ended.
        _settingsView.ActivateRequested += async key => await LicenseActionAsync(
            $"LICENSE_ACTIVATE {key.Trim()}",
            Language.Of("License activated."),
            Language.Of("That key did not activate."),
            Language.Of("That key has ended."));
        // LICENSE_DEACTIVATE is sent only after the user confirms on the card.
        _settingsView.DeactivateRequested += async () =>
        {
            var card = new RemoveKeyCard(_license);
            card.Notice += Say;
            await Modals.ShowAsync(card);
            if (card.Confirmed)
                await LicenseActionAsync("LICENSE_DEACTIVATE", Language.Of("The key is free for another device."), Language.Of("Could not remove the key."));
        };
        _settingsView.BuyRequested += async () => await BuyAsync();
        // AddDaysAsync yields null on success; any reason becomes a problem notice keyed
        // "license".
        _settingsView.ExtendRequested += async () =>
        {
            var reason = await AddDaysAsync();
            if (reason != null)
                Say(new()
                {
                    Title = Language.Of("The days were not added."),
                    Detail = NoticeStack.Reason(reason),
                    Tone = NoticeTone.Problem,
                    Key = "license",
                });
        };
        _settingsView.UseHereRequested += async () => await UseHereAsync();
        _settingsView.ManageRequested += async () => await ManageAsync();
        Activated += async (_, _) => await RecheckAfterPortalAsync();

        _deckStands = SettingsView.Deck;
        Activated += (_, _) => FollowDeckKeys();
        _settingsView.Notice += Say;
        // The service suspends its hotkeys while a binding is being captured and resumes them
        // afterwards.
        _settingsView.HotkeyCapturing += async capturing
            => await SendAsync(capturing ? "SUSPEND_HOTKEYS on" : "SUSPEND_HOTKEYS off");
        _settingsView.PollDevices = () => AskDevicesAsync();
        _settingsView.PollKeys = () => AskKeyHeardAsync();

        WebcamSource.AllowedOnLinux = () => _ = CamerasAllowedAsync();

        _settingsView.GameList = _gameList;
        _gameListView.List = _gameList;
        _gameListView.Running = RunningAppsAsync;
        _gameListView.Displays = () => _displays;
        _gameListView.AddProgramRequested += () => _ = AddGameAsync();
        _gameListView.SettingsRequested += entry => RowSettingsAsync(entry);
        _gameListView.ChooseScreenRequested += () => _ = AskAsync("CHOOSE_SCREEN");
        _gamesView.AddGameRequested += () => _ = AddGameAsync();
        // Lists only enabled executable-path entries with a non-empty value. The ListedPrograms
        // list further down also includes disabled entries and adds the title programs.
        GameShelf.AddedPrograms = () => _gameList.Entries
            .Where(entry => entry.Kind == TargetKind.ExecutablePath
                && entry.Enabled && entry.Value.Length > 0)
            .Select(entry => entry.Value).ToList();
        PageSearch.Width = 210;
        Chrome.LeaveFieldOnEnterOrEscape(PageSearch);
        // The format picks the singular or plural text. For example, replaced ["A", "B"] fills {0}
        // with "A, B" and {1} with 2. An Undo action appears only when an undo is supplied, and it
        // schedules a save after undoing.
        _settingsView.HotkeysReplaced += (replaced, undo) => Say(new()
        {
            Title = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Language.Of(replaced.Count == 1
                    ? "Cleared the binding on {0}, which used the same keys."
                    : "Cleared {1} bindings that used the same keys: {0}."),
                string.Join(", ", replaced), replaced.Count),
            Tone = NoticeTone.Problem,
            Actions = undo == null ? [] :
            [
                new NoticeAction(Language.Of("Undo"), () =>
                {
                    undo();
                    ScheduleSave();
                })
            ],
        });
        _gameList.Changed += ScheduleSave;

        // Debounced save: the Tick handler stops the timer before saving, so each start yields one
        // SaveAsync. The Closing handler treats a running timer as unsaved edits.
        _save = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        _save.Tick += async (_, _) =>
        {
            _save.Stop();
            await SaveAsync();
        };

        // Skips RefreshAsync while the previous stats request is still running. A null or
        // completed _statsAsked both pass the pattern. Busy and away states are reported on every
        // tick regardless.
        _poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _poll.Tick += async (_, _) =>
        {
            if (_statsAsked is not { IsCompleted: false })
                await RefreshAsync();
            TellServiceIfBusy();
            TellServiceIfAway();
        };

        LibraryView.CatchUp = RefreshAsync;
        LibraryView.ListedPrograms
            = () => _gameList.Entries
                .Where(entry => entry.Kind == TargetKind.ExecutablePath && entry.Value.Length > 0)
                .Select(entry => entry.Value)
                .Concat(TitlePrograms.All(_gameList.Entries)).ToList();
        AudioAppsCard.Running = RunningAppsAsync;
        AudioAppsCard.Installed = RunInstalledAppsAsync;
        _levels = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _levels.Tick += async (_, _) => await RefreshLevelsAsync();
        _noticeClock.Tick += (_, _) => TickNotices();
        Notices.Changed += WindNoticeClock;
        // Notices track whether the window has focus.
        Activated += (_, _) => Notices.WindowActive = true;
        Deactivated += (_, _) => Notices.WindowActive = false;
        Opened += (_, _) => ShowNoticesWhetherShown();
        Opened += async (_, _) => await HandOverWindowAsync();
        Closed += (_, _) =>
        {
            Notices.WindowShown = false;
            _noticeClock.Stop();
        };
        LayoutUpdated += (_, _) => KeepNoticesPlaced();
        LayoutUpdated += (_, _) => ShadeSides();
        ScrollBars.FadeAtRest(PageArea);

        // The launch title comes first from a settings category whose id matches _landing
        // case-insensitively. Otherwise the fixed page ids map to their names, and any other id
        // falls back to Home.
        var first = Garmeza.Gui.Settings.SettingCatalog.Categories.FirstOrDefault(
            c => c.Id.Equals(_landing, StringComparison.OrdinalIgnoreCase));
        var launch = first != null ? SettingsTitle(first) : _landing switch
        {
            "games" => Language.Of("Games"),
            "history" => Language.Of("History"),
            "library" => Language.Of("Library"),
            "settings" => Language.Of("Settings"),
            _ => Language.Of("Home"),
        };
        ShowPageTitle(launch);

        // Polling and meters start only once the window has opened, so no stats requests go out
        // beforehand.
        Opened += (_, _) =>
        {
            _shown = true;
            _poll.Start();
            WatchMeters();
        };

        // Input hooks tunnel with handledEventsToo so every touch counts as activity. The
        // five-second trim timer runs only while the window is open.
        if (IdleTrim.On)
        {
            AddHandler(PointerMovedEvent, (_, _) => IdleTrim.Touched(), RoutingStrategies.Tunnel, true);
            AddHandler(PointerPressedEvent, (_, _) => IdleTrim.Touched(), RoutingStrategies.Tunnel, true);
            AddHandler(PointerWheelChangedEvent, (_, _) => IdleTrim.Touched(), RoutingStrategies.Tunnel, true);
            AddHandler(KeyDownEvent, (_, _) => IdleTrim.Touched(), RoutingStrategies.Tunnel, true);
            var trim = new DispatcherTimer(TimeSpan.FromSeconds(5), DispatcherPriority.Background,
                (_, _) => TrimTick());
            Opened += (_, _) => trim.Start();
            Closed += (_, _) => trim.Stop();
        }

        // WindowTrace logging happens only when it is switched on.
        PropertyChanged += (_, e) =>
        {
            if (Garmeza.Gui.Linux.WindowTrace.On) TraceWindow(e);
            // _restoreState keeps the last non-minimized state. The deferred re-read checks the
            // flag again inside the post, because an Activated in between may already have cleared
            // it and read the page.
            if (e.Property == WindowStateProperty)
            {
                TellServiceWhereToNotify();
                WatchMeters();
                if (WindowState != WindowState.Minimized) _restoreState = WindowState;
                if (_readAgainOnceUp && WindowState != WindowState.Minimized)
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (_readAgainOnceUp) { _readAgainOnceUp = false; ReadPageAgain(); }
                    });
                RememberPlacement();
                PutTheClipDown();
            }
            // Hover previews are put away whenever the window is minimized or hidden.
            if (e.Property == WindowStateProperty || e.Property == IsVisibleProperty)
            {
                ShowNoticesWhetherShown();
                if (WindowState == WindowState.Minimized || !IsVisible)
                    HoverPreview.PutAway();
            }
            if (e.Property == IsVisibleProperty)
            {
                TellServiceWhereToNotify();
                PutTheClipDown();
                // Showing the window again cancels a pending close-after-export, unless an exit
                // question is in progress.
                if (IsVisible && !_askingExit) _closingWhenExported = false;
            }
        };

        _placement.Tick += (_, _) =>
        {
            _placement.Stop();
            SavePlacement();
        };
        EditorView.PlacesChanged += SavePlacement;
        Closed += (_, _) => EditorView.PlacesChanged -= SavePlacement;
        // The picked portrait look feeds the timeline's starting look and the settings blur flag
        // before placement is saved.
        _editorView.PortraitLookPicked += look =>
        {
            Timeline.LookToStart = look;
            SettingsView.PortraitBlur = look == Timeline.FrameLook.FitOverBlur;
            SavePlacement();
        };
        _editorView.VersionPicked += portrait =>
        {
            EditorView.OpensOnPortrait = portrait;
            SavePlacement();
        };
        ExportAway.Click += (_, _) => _ = ShowExportAwayAsync();
        ExportCard.AwayChanged += OnExportAwayChanged;
        ExportCard.Progressed += ExportOnTaskbar;
        Closed += (_, _) =>
        {
            ExportCard.AwayChanged -= OnExportAwayChanged;
            ExportCard.Progressed -= ExportOnTaskbar;
        };
        // A user close while this window's own export is still running, and not abandoned, is
        // cancelled: the export moves to the background and the window hides, marked to close once
        // the export is done. Closes for other reasons, or while _exiting, fall through.
        Closing += (_, e) =>
        {
            if (e.CloseReason == WindowCloseReason.WindowClosing && !_exiting
                && ExportCard.Running is { Abandoned: false } running
                && ReferenceEquals(running.Home, this))
            {
                e.Cancel = true;
                running.ToBackground(anyway: true);
                _closingWhenExported = true;
                Hide();
                return;
            }
            // Folders, placement and editor state are kept before the editor closes and library
            // loading stops.
            _settingsView.CommitFolders();
            SavePlacement();
            _editorView.KeepBeforeClosing();
            _playerView.KeepBeforeClosing();
            _editorView.Close();
            _libraryView.StopBringing();
            // Edits are flushed only when a debounced save is still pending. Each send blocks for
            // at most 500 ms, so up to four sends can hold the close for about two seconds.
            // Exceptions are swallowed so the window still closes.
            if (_connected)
            {
                try
                {
                    if (_save.IsEnabled)
                    {
                        _save.Stop();
                        if (_settings.IsDirty)
                            _client.SendAsync("SET_CONFIG", _settings.PendingPayload()).Wait(TimeSpan.FromMilliseconds(500));
                        if (_gameList.ListDirty)
                            _client.SendAsync("SET_GAMELIST", _gameList.Payload()).Wait(TimeSpan.FromMilliseconds(500));
                        // Games are sent only when dirty and _gamesUnread is false.
                        if (_gameList.Games.IsDirty && !_gamesUnread)
                            _client.SendAsync("SET_GAMES", _gameList.Games.Payload())
                                .Wait(TimeSpan.FromMilliseconds(500));
                    }
                    _client.SendAsync("WINDOW_CLOSED").Wait(TimeSpan.FromMilliseconds(500));
                }
                catch (Exception) { }
            }
        };
        PositionChanged += (_, _) =>
        {
            // Positions are logged only within 1500 ms after _tracedStateAt. For example, a move
            // 300 ms later logs "+300 ms", and one 2000 ms later logs nothing.
            if (Garmeza.Gui.Linux.WindowTrace.On
                && Environment.TickCount64 - _tracedStateAt < 1500)
                Garmeza.Gui.Linux.WindowTrace.Say($"window: at {Position.X},{Position.Y} +{Environment.TickCount64 - _tracedStateAt} ms");
            TrackNormalBounds();
            RememberPlacement();
        };
        // The normal bounds are captured after RestorePlacement has applied any saved size and
        // position.
        _normalSize = new Avalonia.Size(Width, Height);
        _normalPosition = Position;
        // The flags are cleared first so late callbacks see the window as gone. Then the timers
        // stop, activation requests are unhooked, and the client is disposed last.
        Closed += async (_, _) =>
        {
            _connected = false;
            _closed = true;
            _poll.Stop();
            _levels.Stop();
            _sweep.Stop();
            _placement.Stop();
            if (Program.Instance is { } single)
                single.ActivationRequested -= OnActivationRequested;
            await _client.DisposeAsync();
        };
        // When a single-instance host exists, its activation requests are routed to this window
        // until it closes.
        if (Program.Instance is { } instance)
            instance.ActivationRequested += OnActivationRequested;
    }
}
