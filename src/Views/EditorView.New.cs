/*
 * Builds the whole page in one constructor and then hangs its handlers in Wire. The single
 * `reviewing` flag decides which pieces are shown or added: the player gets the seek bar, Save
 * frame and an Edit key across, while the editor gets the timeline, Export, the rail and the play
 * row. Collections and fixed-size slot arrays are made first. The stage's layers, the strip, the
 * transport and the edit row come next and are placed in one grid. Wire runs last, so every
 * control it subscribes to already exists.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>The page's making: the player when it reviews, the editor when it does not.</summary>
public sealed partial class EditorView
{
    /// <param name="reviewing">True for the player (a recording to watch, a screenshot to touch up), false
    /// for the editor (clips to cut and export).</param>
    public EditorView(bool reviewing)
    {
        // Kept on the instance for the rest of the class; ListFor, for one, reads it to list
        // nothing on the player's page. The constructor itself branches on the parameter.
        Reviewing = reviewing;
        // Lets the page itself hold keyboard focus, so the KeyDown and KeyUp handlers hung in Wire
        // can get keys even when no child is focused.
        Focusable = true;
        ClipToBounds = true;

        // What the page keeps in hand.
        _goingAway = new(StringComparer.OrdinalIgnoreCase);
        // ListFor skips a still whose path is in this set. With the ordinal case-insensitive
        // comparer, the same path spelled in other casing matches too.
        _unreadable = new(StringComparer.OrdinalIgnoreCase);
        _snug = [];
        _ahead = [];
        _spare = [];
        _widths = [];
        _hidden = [];
        _clipFilms = [];
        _readAhead = [];
        _pictureThumbs = new(StringComparer.OrdinalIgnoreCase);
        _stepsBack = [];
        _stepsOn = [];
        _undo = [];
        _redo = [];
        _boxes = new();
        _railGroups = [];
        _railGaps = [];
        _railHides = [];
        _sceneAspects = [];
        _sceneBeside = [];
        _trackRows = [];
        _gamesOfClips = new(StringComparer.OrdinalIgnoreCase);
        _heardLevels = [];
        _saidAsked = "";
        // Both start as already finished tasks rather than null, so code that awaits or chains on
        // them before any save has something complete to wait on.
        _keeping = _unsavedWork = Task.CompletedTask;
        // Eight laid slots, as the player has; four scene entries.
        _overlays = Enumerable.Range(0, 8).Select(_ => new Overlay()).ToArray();
        // One entry per laid slot, eight like _overlays just above. ListFor indexes _overlays by
        // the slot number SlotOf returns.
        _picturesShown = new (string?, double)[8];
        _laidShown = new (string?, double, double, double, double, double, int)[8];
        // Each entry's Slot starts at -1, meaning no slot. Left at the tuple's default it would
        // read 0, which is a real slot index.
        for (int slot = 0; slot < _laidShown.Length; slot++) _laidShown[slot].Slot = -1;
        _laidWebcamShown = new (double, double, double, double, WebcamLook)[8];
        _sceneSaidSent = new (double, double, double, double)[4];

        // A separate pair of zoomers for the main picture and another for the version beside it,
        // so the two views keep their own zoom.
        _zoomTo = new Zoomer();
        _zoomNow = new Zoomer();
        _besideZoomTo = new Zoomer();
        _besideZoomNow = new Zoomer();

        // The stage: the picture, and over it the layers that take the pointer.
        _canvasEdge = new Pasteboard { IsHitTestVisible = false };
        // A transparent brush, unlike a null background, makes the whole panel hit-testable, so
        // PictureWheel gets wheel events over blank areas too.
        _shownOn = new Panel { Background = Brushes.Transparent };
        // Every editing layer starts hidden and takes no part until its mode shows it.
        _cropLayer = new CropOverlay { IsVisible = false };
        _frameLayer = new CropOverlay { IsVisible = false };
        _frameShapeLayer = new Canvas { IsVisible = false };
        _blurLayer = new BlurOverlay { IsVisible = false };
        _pictureBlurLayer = new BlurOverlay { IsVisible = false };
        _laidOverlay = new LayerOverlay { IsVisible = false };
        _ink = new InkLayer { IsVisible = false };
        _message = new StackPanel
        {
            IsVisible = false, Spacing = 8, MaxWidth = 520,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        _stack = new StackPanel { Spacing = 6 };
        _floating = new Border
        {
            Child = _stack, IsVisible = false, Padding = new Thickness(12, 8),
            VerticalAlignment = VerticalAlignment.Bottom,
            // The theme's surface as it is when shown, not as it was when the view was built.
            [!Border.BackgroundProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("SurfaceBrush"),
        };
        _otherBeside = new FitShape();
        _stage = new Screen();
        // Children added later draw above earlier ones. So this order puts the picture (_shownOn)
        // under the crop, frame, blur and laid layers, with the message and the floating box on
        // top.
        foreach (var layer in new Control[] { _canvasEdge, _shownOn, _cropLayer, _frameLayer, _frameShapeLayer,
                     _blurLayer, _pictureBlurLayer, _laidOverlay, _message, _floating })
            _stage.Children.Add(layer);
        // The screen starts hidden while _empty shows; both sit in one panel in the body.
        _screen = new Border { Child = _stage, ClipToBounds = true, IsVisible = false };
        // Dashed and rounded, and kept out of hit-testing so it cannot take the drag events meant
        // for the page.
        _dropEdge = new Rectangle { RadiusX = 8, RadiusY = 8, StrokeDashArray = [4, 3], IsHitTestVisible = false };
        _empty = new Border { IsVisible = true };
        _fullName = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        _fullFacts = new FittedText { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        _fullNameBox = new Border { IsVisible = false };

        // The strip: the editor's timeline, or the player's seek bar.
        _timeline = new Timeline { IsVisible = !reviewing, Trimming = !reviewing };
        _seekbar = new Seekbar { IsVisible = reviewing };

        // The transport's keys.
        _fileBack = TransportKey(Glyph("\uEED7", 16), Language.Of("Previous file"));
        _frameBack = TransportKey(Glyph("\uEED9", 16), Language.Of("Previous frame (,)"));
        _playGlyph = Glyph("\uEE8D", 18);
        _playKey = TransportKey(_playGlyph, Language.Of("Play (Space)"), 40);
        _frameOn = TransportKey(Glyph("\uECAE", 16), Language.Of("Next frame (.)"));
        _fileOn = TransportKey(Glyph("\uECAC", 16), Language.Of("Next file"));
        _clock = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0) };
        _speed = new SpeedKey { Purpose = Language.Of("Playback speed") };
        // Starts at normal speed. The literal 1.0 is exact in binary, so IndexOf finds it if
        // Speeds holds 1.0; otherwise it returns -1 and nothing is selected.
        _speed.SelectedIndex = Array.IndexOf(Speeds, 1.0);
        _mute = TransportKey(Glyph("\uF109", 16), Language.Of("Mute (M)"));
        _volume = new Slider { Minimum = 0, Maximum = 1, Value = 1, Width = 90, VerticalAlignment = VerticalAlignment.Center };
        _webcamKey = TransportKey(Glyph("\uF519", 16), Language.Of("Webcam"));
        _inputsKey = TransportKey(Glyph("\uEAB1", 16), Language.Of("Key presses"));
        _fullscreen = TransportKey(Glyph("\uE117", 16), Language.Of("Full screen (F)"));
        // The same glyph as _editKey, labelled Edit on the player and Watch in the editor.
        _across = TransportKey(Glyph("\uE837", 16), Language.Of(reviewing ? "Edit" : "Watch"));
        _editKey = TransportKey(Glyph("\uE837", 16), Language.Of("Edit"));
        _deleteKey = TransportKey(Glyph("\uE66D", 16), Language.Of("Delete"));
        _shareKey = TransportKey(Glyph("\uF023", 16), Language.Of("Share"));
        _star = TransportKey(Glyph("\uF15D", 16), Language.Of("Star"));
        _close = TransportKey(Glyph("\uE6D3", 16), Language.Of("Close"));
        // Save frame is only for the player and Export only for the editor; each starts hidden on
        // the other page.
        _frameSave = new Button { Content = Language.Of("Save frame"), IsVisible = reviewing };
        _exportWords = new TextBlock { Text = Language.Of("Export"), VerticalAlignment = VerticalAlignment.Center };
        _export = new Button { Content = _exportWords, IsVisible = !reviewing };
        _export.Classes.Add("accent");
        _exportBox = new Border { Child = _export };
        _summary = new FittedText { VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center };
        _factsBox = new Border { Child = _summary, Padding = new Thickness(12, 0) };
        _kindsDot = new Ellipse { Width = 6, Height = 6, Fill = Palette.Accent, IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false };
        _kindsHost = new Border { Padding = new Thickness(8) };
        _kindsFlyout = new Flyout { Content = _kindsHost, Placement = PlacementMode.Top };
        // The key's content stacks the glyph and a small dot in the top-right corner. The dot
        // starts hidden, and the key is hidden too until shown.
        _kindsKey = TransportKey(new Panel { Children = { Glyph("\uE8C3", 16), _kindsDot } }, Language.Of("Game Events"));
        _kindsKey.Flyout = _kindsFlyout;
        _kindsKey.IsVisible = false;
        _matchKey = TransportKey(Glyph("\uED3F", 16), Language.Of("Show the match panel"));
        _matchKey.IsVisible = false;

        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        left.Children.AddRange([_fileBack, _frameBack, _playKey, _frameOn, _fileOn, _clock]);
        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Right };
        // _saidKey is assigned inside the list, so the key is stored and placed in one step. The
        // list order is the left-to-right order of the right-hand keys.
        right.Children.AddRange([_speed, _mute, _volume, MakeTracksKey(), _webcamKey, _inputsKey, _saidKey = MakeSaidKey(), _kindsKey, _matchKey, _star,
            _editKey, _frameSave, _shareKey, _deleteKey, _exportBox, _across, _fullscreen, _close]);
        Grid.SetColumn(left, 0);
        Grid.SetColumn(_factsBox, 1);
        Grid.SetColumn(right, 2);
        // Auto, star, Auto: the two key groups keep their natural width, and the facts box in the
        // middle gets whatever is left, so its fitted summary is what shrinks first.
        _transport = new Grid { ColumnDefinitions = new("Auto,*,Auto"), Margin = new Thickness(0, 8, 0, 0) };
        _transport.Children.AddRange([left, _factsBox, right]);
        // The keys let go first when the row runs short, a group at a time.
        _spare.AddRange([[_inputsKey, _webcamKey, _tracksKey!, _saidKey], [_volume], [_fileBack, _fileOn], [_speed]]);
        // As E does: a picture is edited in place (EnterEdit), a clip goes across (GoAcross).
        _onlyForStills.Add(_editKey);
        _notForStills.Add(_across);
        // In the editor, Save frame is already hidden, so it only needs to be hidden for stills on
        // the player.
        if (reviewing) _notForStills.Add(_frameSave);

        // The editor's row under the picture: the keys on either side and the portrait's in the middle.
        _portraitRoom = new Border();
        // Equal star columns on either side keep the middle keys centred under the picture. The
        // row exists only in the editor.
        _playRow = new Grid { ColumnDefinitions = new("*,Auto,*"), IsVisible = !reviewing };

        // The still's own edits.
        _turnLeft = TransportKey(Glyph("\uEF85", 16), Language.Of("Rotate left"));
        _turnRight = TransportKey(Glyph("\uEF87", 16), Language.Of("Rotate right"));
        _flipKey = TransportKey(Glyph("\uE8D9", 16), Language.Of("Flip"));
        _flipDownKey = TransportKey(Glyph("\uE8DB", 16), Language.Of("Flip upside down"));
        _aspectBox = BuildAspectBox();
        _pictureBlurKey = TransportKey(Glyph("\uE233", 16), Language.Of("Blur"));
        // In stops, either way of as it was.
        _exposureSlider = LookSlider(0, _ => { });
        _exposureSlider.Minimum = -2;
        _exposureSlider.Maximum = 2;
        _exposureSaid = LookLabel("");
        _exposureBack = TransportKey(Glyph("\uE13F", 14), Language.Of("Back to as it was"));
        _exposureRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
            Children = { LookLabel(Language.Of("Exposure")), _exposureSlider, _exposureSaid, _exposureBack } };
        // Straighten runs from -45 to +45. Its back key sets the value to 0 directly, while
        // exposure's goes through ResetExposure.
        _tiltSlider = LookSlider(0, _ => { });
        _tiltSlider.Minimum = -45;
        _tiltSlider.Maximum = 45;
        _tiltSaid = LookLabel("");
        _tiltBack = TransportKey(Glyph("\uE13F", 14), Language.Of("Back to as it was"));
        _tiltRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
            Children = { LookLabel(Language.Of("Straighten")), _tiltSlider, _tiltSaid, _tiltBack } };
        _resetKey = new Button { Content = Language.Of("Reset") };
        _cancelKey = new Button { Content = Language.Of("Cancel") };
        _saveKey = new Button { Content = Language.Of("Save") };
        _saveKey.Classes.Add("accent");
        // These two are kept as fields so Wire can hang their Click handlers. The three made with
        // Item get theirs at creation.
        _sdrItem = new MenuItem { Header = Language.Of("Save an SDR copy") };
        _discordItem = new MenuItem { Header = Language.Of("Save for Discord") };
        var saveMenu = new MenuFlyout();
        saveMenu.Items.Add(Item(Language.Of("Save a copy"), SaveCopyBesideClicked));
        saveMenu.Items.Add(Item(Language.Of("Save elsewhere…"), SaveElsewhereClicked));
        saveMenu.Items.Add(Item(Language.Of("Copy to the clipboard"), SaveToClipboardClicked));
        saveMenu.Items.Add(_sdrItem);
        saveMenu.Items.Add(_discordItem);
        // The same FocusOnClosed also serves the events flyout and the speed menu.
        saveMenu.Closed += FocusOnClosed;
        _saveMore = TransportKey(Glyph("\uE488", 12), Language.Of("More ways to save"), 28);
        _saveMore.Flyout = saveMenu;
        // A row too long for the page (an HDR picture's Exposure beside Straighten) goes on in a second line.
        var editKeys = new WrapPanel { ItemSpacing = 6, LineSpacing = 6, ItemsAlignment = WrapPanelItemsAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        editKeys.Children.AddRange([_turnLeft, _turnRight, _flipKey, _flipDownKey, _aspectBox, _pictureBlurKey,
            _exposureRow, _tiltRow, _resetKey, _cancelKey, _saveKey, _saveMore]);
        // Shares row 3 with the transport and starts hidden, so at first only the transport shows
        // there.
        _editRow = new Grid { IsVisible = false, Margin = new Thickness(0, 8, 0, 0), Children = { editKeys } };
        // The look's panel at the side while a picture is edited; its rows scroll when longer than the page.
        _lookControls = new LookControls(MovedLook, NoughtLook, SetMono, AutoLook);
        _lookSide.Child = new ScrollViewer { Content = _lookControls };
        _frameShapeBox = new ComboBox { MinWidth = 110 };

        // The side: the other version beside the editor, and the match panel or the playlist.
        _otherSlot = new Reveal { IsVisible = false };
        // The match panel or the playlist is as wide as the room the page keeps for it (PanelRoom).
        _panelSlot = new Border { IsVisible = false, Width = 412 };
        var sideRow = new StackPanel { Orientation = Orientation.Horizontal };
        sideRow.Children.AddRange([_otherSlot, _panelSlot]);
        _matchSide = new Border { Child = sideRow, IsVisible = false };
        _railSecond = new StackPanel { Spacing = 4, IsVisible = false };

        _title = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        _titleTab = new Border { Child = _title, Padding = new Thickness(10, 4) };
        _head = new Head { Title = _titleTab, Lead = TitleRoom, Children = { _titleTab } };

        _fade = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        // On Windows, the click timer waits the system's double-click time from DoubleClickMs;
        // elsewhere it waits a fixed 400 ms.
        _click = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(OperatingSystem.IsWindows() ? DoubleClickMs() : 400) };
        // An 8 ms interval is about 125 ticks a second. Like the others, this timer does nothing
        // until started.
        _glide = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(8) };
        _ticker = new DispatcherTimer { Interval = RestTick };

        // The page's body: rail | picture | side over the rows beneath.
        var picture = new Panel { Children = { _screen, _empty } };
        Grid.SetColumn(picture, 1);
        Grid.SetColumn(_matchSide, 2);
        Grid.SetColumn(_lookSide, 2);
        Grid.SetRow(_playRow, 1);
        Grid.SetColumn(_playRow, 1);
        // Only the chosen strip is added to the body. The other is still built, so fields such as
        // _timeline are never null.
        Control strip = reviewing ? _seekbar : _timeline;
        Grid.SetRow(strip, 2);
        Grid.SetColumnSpan(strip, 3);
        Grid.SetRow(_transport, 3);
        Grid.SetColumnSpan(_transport, 3);
        // The edit row overlaps the transport in the same cell; visibility picks between them.
        Grid.SetRow(_editRow, 3);
        Grid.SetColumnSpan(_editRow, 3);
        // Rows from top: picture (star), play row, strip, then transport or edit row. Column 0
        // holds the rail, column 1 the picture, and column 2 the match side or the look side,
        // which share it.
        _body = new Grid { ColumnDefinitions = new("Auto,*,Auto"), RowDefinitions = new("*,Auto,Auto,Auto"), Margin = new Thickness(12) };
        _body.Children.AddRange([picture, _matchSide, _lookSide, _playRow, strip, _transport, _editRow]);
        if (!reviewing)
        {
            // Only the editor gets a rail. It has no column set, so it sits in column 0 across the
            // picture and play rows.
            var rail = BuildRail();
            _rail = rail;
            // The timeline's head lane is as wide as the rail beside it while the rail shows (EditorView.ViewClosures.cs RailScope).
            rail.PropertyChanged += (_, e) =>
            {
                // PropertyChanged fires for every property of the rail; only a visibility change
                // matters here.
                if (e.Property != IsVisibleProperty) return;
                _head.InvalidateMeasure();
                // For a rail with a right margin of 8, the head lane is 32 + 8 = 40 wide; with the
                // rail hidden it is 0.
                _timeline.HeaderWidth = rail.IsVisible ? 32 + rail.Margin.Right : 0;
            };
            rail.PropertyChanged += OnRailChanged;
            Grid.SetRowSpan(rail, 2);
            _body.Children.Add(rail);
            // The rail's second row stands beside it; FitRail moves groups there when the rail runs short.
            Grid.SetColumn(_railSecond, 1);
            Grid.SetRowSpan(_railSecond, 2);
            _railSecond.HorizontalAlignment = HorizontalAlignment.Left;
            _body.Children.Add(_railSecond);
            // BuildPlayRow adds _sideKeys to _body, so it must run after _body exists, as it does
            // here.
            BuildPlayRow();
        }
        _card = new Border { Child = _body };
        Content = _card;
        // Without this the drag-over, drag-leave and drop handlers added in Wire would get no drag
        // events.
        DragDrop.SetAllowDrop(this, true);

        MakeFullName();
        BuildInk();
        // Last, because it subscribes to nearly every field; a handler hung on a field not yet
        // assigned would throw.
        Wire();

        // Static, so it captures nothing from the constructor; the click handler comes in as a
        // parameter.
        static MenuItem Item(string header, EventHandler<RoutedEventArgs> click)
        {
            var item = new MenuItem { Header = header };
            item.Click += click;
            return item;
        }
    }

    /// <summary>Hangs the page's handlers on what it made.</summary>
    private void Wire()
    {
        // A new DispatcherTimer does not run until started, so these handlers fire only after
        // other code starts the timers.
        _fade.Tick += OnFadeTick;
        _click.Tick += OnClickTimer;
        _glide.Tick += OnGlideTick;
        _ticker.Tick += OnTick;

        AddHandler(DragDrop.DragOverEvent, OnDragOver);
        AddHandler(DragDrop.DragLeaveEvent, OnDragLeave);
        AddHandler(DragDrop.DropEvent, OnDrop);
        KeyDown += OnKeyDown;
        KeyUp += OnKeyUp;
        // Tunnelling with handled events included, so these run before any child and even when a
        // child marks the key handled.
        AddHandler(KeyDownEvent, WakeOnKeyDown, RoutingStrategies.Tunnel, true);
        AddHandler(KeyUpEvent, WakeOnKeyUp, RoutingStrategies.Tunnel, true);
        // Three press handlers on the same route are added in this order, and Avalonia calls an
        // element's handlers in the order they were added.
        AddHandler(PointerPressedEvent, NotePress, RoutingStrategies.Tunnel, true);
        AddHandler(PointerPressedEvent, PutDownInkOnPress, RoutingStrategies.Tunnel, true);
        AddHandler(PointerPressedEvent, KeepFramingOnPress, RoutingStrategies.Tunnel, true);
        SizeChanged += WakeOnResize;

        _stage.PointerEntered += OnStageEntered;
        _stage.PointerExited += OnStageLeft;
        _stage.PointerMoved += WakeOnMove;
        _stage.SizeChanged += WakeOnStageResize;
        // The stage has two resize handlers: one wakes the page and one lays the screen out again.
        _stage.SizeChanged += ScreenResized;
        _floating.PointerEntered += OnFloatingEntered;
        _screen.PointerPressed += PressTheScreen;
        _screen.PointerMoved += MoveTheDrag;
        _screen.PointerReleased += EndTheDrag;
        // Release calls EndTheDrag first and then OnScreenReleased. LoseTheDrag covers a drag
        // whose pointer capture ends without a release.
        _screen.PointerReleased += OnScreenReleased;
        _screen.PointerCaptureLost += LoseTheDrag;
        _screen.PointerWheelChanged += ScreenWheel;
        _screen.ContextRequested += ScreenContextRequested;
        _shownOn.PointerWheelChanged += PictureWheel;

        // A second Click handler runs after the action itself; Save frame pairs the same focus
        // handler with its own action below.
        _playKey.Click += PlayClicked;
        _playKey.Click += FocusAfterTransport;
        _frameBack.Click += FrameBackClicked;
        _frameOn.Click += FrameOnClicked;
        _fileBack.Click += PreviousFileClicked;
        _fileOn.Click += NextFileClicked;
        _mute.Click += MuteClicked;
        _volume.PropertyChanged += VolumeChanged;
        _volume.PointerWheelChanged += VolumeWheel;
        _speed.SelectionChanged += ChooseSpeed;
        _webcamKey.Click += WebcamClicked;
        _inputsKey.Click += InputsClicked;
        _fullscreen.Click += FullscreenClicked;
        _across.Click += GoAcrossClicked;
        _editKey.Click += EditClicked;
        _deleteKey.Click += DeleteClicked;
        // Share and Export both open the export; Share also restores focus afterwards.
        _shareKey.Click += ExportClicked;
        _shareKey.Click += FocusAfterShare;
        _export.Click += ExportClicked;
        _star.Click += OnStarClicked;
        _close.Click += OnCloseClicked;
        _matchKey.Click += MatchAwayClicked;
        _kindsFlyout.Closed += FocusOnClosed;
        _speed.Menu.Closed += FocusOnClosed;
        // The transport, play row and facts box each refit on resize; the transport is where the
        // spare groups above can give way.
        _transport.SizeChanged += OnTransportResized;
        _playRow.SizeChanged += PlayRowResized;
        _factsBox.SizeChanged += FactsResized;

        _turnLeft.Click += TurnLeftClicked;
        _turnRight.Click += TurnRightClicked;
        _flipKey.Click += FlipClicked;
        _flipDownKey.Click += FlipDownClicked;
        _pictureBlurKey.Click += PictureBlurClicked;
        _resetKey.Click += ResetClicked;
        _resetKey.Click += FocusAfterReset;
        _cancelKey.Click += CancelClicked;
        _frameSave.Click += FrameSaveClicked;
        _frameSave.Click += FocusAfterTransport;
        _saveKey.Click += SaveClicked;
        _discordItem.Click += SaveForDiscordClicked;
        _sdrItem.Click += SaveCopyClicked;
        _exposureSlider.PropertyChanged += ExposureChanged;
        // Tunnelling with handled events included, so the press and release reach these handlers
        // even if the slider's own parts handle them first.
        _exposureSlider.AddHandler(PointerPressedEvent, ExposurePressed, RoutingStrategies.Tunnel, true);
        _exposureSlider.AddHandler(PointerReleasedEvent, ExposureReleased, RoutingStrategies.Tunnel, true);
        _exposureBack.Click += (_, _) => ResetExposure();
        _tiltSlider.PropertyChanged += TiltChanged;
        _tiltSlider.AddHandler(PointerPressedEvent, TiltPressed, RoutingStrategies.Tunnel, true);
        _tiltSlider.AddHandler(PointerReleasedEvent, TiltReleased, RoutingStrategies.Tunnel, true);
        // Only the tilt slider handles lost capture, covering a drag that ends without a release.
        _tiltSlider.PointerCaptureLost += TiltCaptureLost;
        // Setting Value raises PropertyChanged, so the reset goes through TiltChanged just as a
        // drag would.
        _tiltBack.Click += (_, _) => _tiltSlider.Value = 0;
        _frameShapeBox.SelectionChanged += OnFrameShapeChosen;

        // Both strips feed one seek handler; only one of them is ever in the body.
        _seekbar.SeekRequested += OnTimelineSeek;
        _timeline.SeekRequested += OnTimelineSeek;
        _timeline.PeekRequested += Peek;
        _timeline.Scrubbing += OnScrubbing;
        // Committed carries no arguments, so it is adapted to OnCutEdited's sender and event-args
        // shape.
        _timeline.Committed += () => OnCutEdited(null, EventArgs.Empty);
        // A range marked by key, menu or ruler shows on the export button and is kept with the edit.
        _timeline.RangeMarked += () => { Summarise(); KeepSoon(); };
        // A delegate property rather than an event: the timeline asks one provider for picture
        // thumbnails.
        _timeline.PictureThumb = PictureThumbFor;
        // The strip's heads: a lane's level or mute, the overlays' eyes and their style keys.
        _timeline.LaneChanged += OnAudioPicked;
        // A mute is a step of the cut: undone on its own and kept with the edit.
        _timeline.MutesChanged += LanesHeard;
        _timeline.WebcamEyePressed += ToggleWebcam;
        _timeline.InputsEyePressed += ToggleInputsTrack;
        _timeline.CaptionsEyePressed += ToggleCaptionsTrack;
        _timeline.WebcamSettingsPressed += OnWebcamStyle;
        _timeline.InputsSettingsPressed += OnPressesStyleRow;
        _timeline.CaptionsSettingsPressed += OnSaidStyleRow;
        _timeline.AddHandler(PointerPressedEvent, ChooseTimelineMenu, RoutingStrategies.Tunnel, true);

        // Each picked, menu, carried, placed, let-go and click event of the laid pieces has its
        // own handler. OpenBox is a single delegate, like PictureThumb.
        _laidOverlay.PickRequested += OnPiecePicked;
        _laidOverlay.MenuRequested += OnPieceMenuAsked;
        _laidOverlay.Took += OnPieceCarried;
        _laidOverlay.Placing += OnPiecePlaced;
        _laidOverlay.Let += OnPieceLet;
        _laidOverlay.Clicked += OnScreenClicked;
        _laidOverlay.OpenBox = OnPieceStyleAsked;

        // The boxes painted over the clip (hiding) and over a screenshot (its blur).
        _blurLayer.Drawn += Hide;
        _blurLayer.Moved += MoveBlur;
        _blurLayer.Let += OnBlurDone;
        _blurLayer.Removed += RemoveBlur;
        _pictureBlurLayer.Drawn += Hide;
        _pictureBlurLayer.Moved += MoveRegion;
        _pictureBlurLayer.Let += OnCoalesced;
        _pictureBlurLayer.Removed += RemoveRegion;
    }
}
