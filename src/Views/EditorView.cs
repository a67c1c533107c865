/*
 * Declares the per-instance state of EditorView, a sealed Avalonia UserControl that also
 * implements IBottomBar and IHeaderTools, plus a few static hooks and one native Windows call.
 * Most members are controls, flags, numbers and tuples. Readonly fields without an initializer
 * must be assigned in a constructor, and nullable ones start as null until code sets them. The
 * timers are Avalonia DispatcherTimers, so their Tick handlers run on the UI thread and can use
 * these fields directly. The one ConcurrentDictionary is the only collection here built for use
 * from several threads, and static fields are shared by every instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
{
    /// <summary>
    /// A Queue hands entries back first in, first out, so the oldest (At, Display) pair is always
    /// the next one dequeued. The readonly modifier fixes only which queue this is, not what it
    /// holds.
    /// </summary>
    readonly Queue<(long At, bool Display)> _deckSteps = new();
    (string Path, ClipInfo Clip, IReadOnlyList<double> Shapes)? _barPicturesOf;
    /// <summary>
    /// A nullable delegate: invoking it while it is still null throws NullReferenceException, so
    /// calls need a null check or ?.Invoke.
    /// </summary>
    Func<string, ClipInfo, IReadOnlyList<double>, Filmstrip>? built;

    readonly LayerOverlay _besideOverlay = new();
    bool _carriedBeside;
    bool _besideWired;
    /// <summary>
    /// Readonly fields with no initializer, like this FitShape and the two Zoomer fields below, can
    /// only be assigned in a constructor. If a constructor leaves one unassigned, it keeps its
    /// default value for the life of the instance.
    /// </summary>
    readonly FitShape _otherBeside;
    bool _fillingPortrait;
    readonly Zoomer _besideZoomTo;
    readonly Zoomer _besideZoomNow;
    bool _besideCloser;
    /// <summary>
    /// Left null until first needed. As an Avalonia DispatcherTimer, its Tick handler runs on the
    /// UI thread and may read and write the other fields without locking.
    /// </summary>
    DispatcherTimer? _besideGlide;
    double _besideGlideFrom;
    Vector _besideGlidePan;
    /// <summary>
    /// A DateTime that has never been assigned holds DateTime.MinValue, so any elapsed time
    /// measured from it before its first assignment comes out enormous.
    /// </summary>
    DateTime _besideGlideAt;
    /// <summary>
    /// Point? tells "no drag in progress" (null) apart from a drag that started at (0, 0), which a
    /// plain Point could not do.
    /// </summary>
    Point? _besideDragging;
    Point _besideDragFrom;
    bool _besidePanned;

    Button? _saidKey;
    /// <summary>
    /// Uses the default string comparer, so lookups here are ordinal and case-sensitive, unlike
    /// _pictureShapes, whose comparer ignores case. Each of the three tuple members may be null on
    /// its own.
    /// </summary>
    readonly Dictionary<string, (ClipCaptions? clips, CaptionsFile? file, string? said)> _saidRead = new();
    readonly List<(ClipCaptions? clips, CaptionsLook look, (double middle, double bottom, double width) frame)>
        _saidSent = new();
    readonly Dictionary<string, int> _saidTracks = new();
    string? _saidAsked;
    bool _saidListening;
    string? _saidTrouble;
    readonly Dictionary<string, bool> _saidNeeds = new();
    readonly Dictionary<string, (CaptionsFile? file, string? made)> _saidHeard = new();
    /// <summary>
    /// The inner dictionary is keyed by a (long, string) value tuple, and value tuples compare
    /// element by element. Two keys match only when both the number and the string are equal, with
    /// the string compared ordinally and case-sensitively.
    /// </summary>
    readonly Dictionary<string, (string file, int version, CaptionsFile? heard, string cleaned,
        Dictionary<(long, string), long> ids)> _saidPlayed = new();
    (bool On, bool Tried, bool Sat, bool Has, string Look)? _saidKeyState;
    MenuItem? _saidItem;
    Separator? _saidGap;
    (double Left, double Top, double? Size, bool Apart)? _saidMoving;
    Rect _saidTaken;
    /// <summary>
    /// Starts as an empty string, not null, so comparisons against it need no null check; _path
    /// below starts the same way.
    /// </summary>
    string _saidRowFor = "";
    bool _saidShown;
    int _saidEditsShown;
    long _saidWaitingAsked;
    (double Left, double Top, double? Size, double Amount)? _saidFrom;
    Popup? _saidStyle;
    CaptionsStylePopover? _saidStylePopover;
    Point? _pressedAt;
    bool _pressClosedCard;

    Button? _endKey;
    string _path = "";
    ClipInfo? _info;
    bool _still;
    bool _unopened;
    /// <summary>
    /// The collection expression [] creates an empty List&lt;Control&gt;, so both lists exist from
    /// construction and adding to them never needs a null check.
    /// </summary>
    readonly List<Control> _notForStills = [];
    readonly List<Control> _onlyForStills = [];
    int _turns;
    bool _flip;
    bool _flipDown;
    bool _editing;

    readonly Zoomer _zoomTo;
    readonly Zoomer _zoomNow;
    double _glideFrom;
    Vector _glidePan;
    DateTime _glideAt;
    Point? _dragging;
    Point _dragFrom;
    bool _panned;

    double _exposure = 1.0;
    PictureLook _look = PictureLook.BrightDay;
    LookControls? _lookControls;
    /// <summary>
    /// With HorizontalAlignment.Left, the border takes its content's width and sits at the left
    /// edge of a wider container instead of stretching across it.
    /// </summary>
    readonly Border _lookSide = new() { HorizontalAlignment = HorizontalAlignment.Left };

    IReadOnlyList<string>? _order;
    FileOrder? _steps;
    Player? _player;
    bool _redraw;
    bool _wasPlayingBeforeScrub;
    bool _scrubbing;
    int _idleTicks;
    DateTime _lastScrubSeek;
    double _resumeAt;
    bool? _playOnArrival;
    double _landedAt;
    double _placedAt;
    bool _showingPicture;
    readonly Panel _shownOn;
    readonly Pasteboard _canvasEdge;
    readonly Border _screen;
    readonly StackPanel _message;
    readonly Timeline _timeline;
    readonly Seekbar _seekbar;
    readonly Button _frameBack;
    readonly Button _frameOn;
    readonly Button _fileBack;
    readonly Button _fileOn;
    readonly Button _editKey;
    readonly Button _deleteKey;
    readonly Button _shareKey;
    bool _deleteHeld;
    readonly HashSet<string> _goingAway;
    bool _dropping;
    bool _filmsClosed;
    Button? _hideKey;
    StackPanel? _format;
    Segments? _versionKeys;
    StackPanel? _middleKeys;
    StackPanel? _portraitKeys;
    readonly Border _portraitRoom;
    double _portraitWide;
    double _rowAlone;
    Segments? _lookKeys;
    Button? _blurKey;
    Flyout? _blurSettings;
    Beneath? _sideKeys;
    Button? _cropKey;
    Button? _turnKey;
    Button? _fitKey;
    Button? _splitRowKey;
    Button? _deleteRowKey;
    Button? _backKey;
    Button? _onKey;
    Border? _rail;
    Button? _speedKey;
    Button? _addKey;
    Button? _keysKey;
    readonly Button _frameSave;
    readonly Grid _editRow;
    readonly Button _turnLeft;
    readonly Button _turnRight;
    readonly Button _flipKey;
    readonly Button _flipDownKey;
    readonly Button _cancelKey;
    readonly Button _resetKey;
    Button? _resetCut;
    PictureEditState? _opened;
    readonly Button _saveKey;
    readonly Button _saveMore;
    readonly MenuItem _sdrItem;
    readonly MenuItem _discordItem;
    readonly Control _exposureRow;
    readonly Slider _exposureSlider;
    readonly TextBlock _exposureSaid;
    readonly Button _exposureBack;
    readonly CropOverlay _cropLayer;
    CropBox? _cropBox;
    readonly ComboBox _aspectBox;
    double _aspect;
    bool _settingAspect;
    CropMemory? _boxes;
    readonly BlurOverlay _pictureBlurLayer;
    readonly BlurOverlay _blurLayer;
    readonly Button _pictureBlurKey;
    bool _blurringPicture;
    readonly List<PixelRect> _regions = [];

    double _tilt;
    readonly Control _tiltRow;
    readonly Slider _tiltSlider;
    readonly TextBlock _tiltSaid;
    readonly Button _tiltBack;

    double _editGain = 1;
    bool _editRoomGiven;
    double _editRoom;

    readonly SpeedKey _speed;
    readonly Slider _volume;
    readonly Button _mute;
    readonly Button _webcamKey;
    readonly Button _inputsKey;
    readonly Button _fullscreen;
    readonly Button _across;
    bool _muted;
    double _wasLoud;

    readonly TextBlock _playGlyph;
    readonly Button _playKey;
    readonly TextBlock _clock;
    readonly FittedText _summary;
    readonly Border _factsBox;

    readonly Button _export;
    readonly TextBlock _exportWords;
    readonly Border _exportBox;
    readonly Button _close;

    readonly Button _star;
    Favorites? _stars;

    readonly Border _titleTab;
    readonly TextBlock _title;
    readonly Grid _transport;
    readonly Grid _playRow;
    readonly List<Control[]> _playSpare = [];

    readonly Screen _stage;
    Border? _card;
    Grid? _body;
    Head? _head;

    /// <summary>
    /// Created eagerly with horizontal orientation, so controls added to it line up left to right
    /// in a single row.
    /// </summary>
    readonly StackPanel _headerTools = new() { Orientation = Orientation.Horizontal };
    double? _toolsLead;
    readonly Border _floating;
    readonly StackPanel _stack;
    /// <summary>
    /// _fade, _click, _glide and _ticker are readonly, so each instance keeps the same four timer
    /// objects. Each one can be stopped and started again rather than replaced.
    /// </summary>
    readonly DispatcherTimer _fade;
    Point? _tapFrom;
    readonly DispatcherTimer _click;
    readonly DispatcherTimer _glide;
    readonly DispatcherTimer _ticker;
    readonly List<Action> _said = [];
    WindowBase? _window;
    DispatcherTimer? _matchesSettle;

    /// <summary>
    /// Stores Tasks rather than results, so an entry can exist while its read is still running and
    /// every later lookup can await the same task. Awaiting a finished task returns its result at
    /// once without redoing the work. The result itself may still be null, and a task may end
    /// faulted.
    /// </summary>
    readonly Dictionary<string, Task<ClipInfo?>> _heldReads = new();
    (IReadOnlyList<string> Others, Point? Held, Point? Beside)? _held;
    readonly HashSet<string> _heldShapes = new();
    /// <summary>
    /// Can be read and updated from several threads at once without an outside lock. Because it
    /// uses StringComparer.OrdinalIgnoreCase, keys that differ only in letter case share one entry:
    /// "A.JPG" and "a.jpg" map to the same value.
    /// </summary>
    readonly ConcurrentDictionary<string, double> _pictureShapes =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Static, so one delegate is shared by every EditorView instance, and it stays null until
    /// something assigns it.
    /// </summary>
    static Func<string, double>? _shapeRead;

    readonly List<TextBlock> _snug;
    Column? _summarySide;
    Border? _resetApart;
    MenuFlyout? _speedMenu;
    CutState? _exportedCut;
    CutState? _openedCut;
    LibraryView? _recent;
    SettingsModel? _recentSettings;
    Func<LibraryFolders>? _libraryFolders;
    Border? _recentBox;
    int _recentFit;
    (double, double)? _rangeOnArrival;
    bool _editOnOpen;
    int _opening;
    int _pendingOpen;
    bool _putDown;
    int _shown;
    bool _wavesOwed;
    readonly List<Ahead> _ahead;
    bool _keepAhead;
    (DateTime Utc, long Size) _written;
    ScenePicture? _leaving;
    Player? _leavingPlayer;
    Player? _leavingLayer;
    bool _holdLeaving;
    bool _holdClip;
    Player? _leavingClip;
    (double, double) _filmSizedFor;
    long _askedAt;
    long _drawnAt;

    readonly Border _matchSide;
    MatchSummary? _match;
    readonly Reveal _otherSlot;
    readonly Border _panelSlot;
    Border? _matchPanel;
    readonly Button _kindsKey;
    readonly Border _kindsHost;
    readonly Flyout _kindsFlyout;
    bool _matchBeside;
    bool _leftAway;
    readonly Button _matchKey;
    readonly List<Control[]> _spare;
    readonly Dictionary<Control, double> _widths;
    IReadOnlyList<GameEvent>? _allEvents;
    string? _seenBy;
    readonly Ellipse _kindsDot;
    Size _beforeBoth;
    bool _panelGoing;
    IReadOnlyList<GameEvent>? _eventsShown;
    bool _widenSliding;
    bool _sideGiven;
    Action? _sliding;
    /// <summary>
    /// Public and static, so any code can assign it and the value is shared by all instances. It is
    /// null unless set.
    /// </summary>
    public static Func<double>? SlideProgressForTest;
    string? _panelFor;
    Button? _stopKey;
    bool _stopPut;
    int _stopPuts;
    Action? _showStop;
    int _resumeOpen;
    StackPanel? _waitPanel;
    ulong _adapter;
    bool _askedAdapter;
    string? _playbackDevice;
    bool _ringHeld;
    bool _layered;
    bool _partly;
    bool _underStale;
    Action? _explaining;
    double _backwards;
    DateTime _backwardsAt;
    DispatcherTimer? _backwardsTimer;
    int _playing;
    double _peekAt;
    double _pieceAt;
    double _pieceRate;

    int _spareFor;
    double _spareAt;
    double _spareSpeed;
    double _spareIn;
    double _spareEditAt;
    double _spareTook;
    bool _spareReady;
    bool _spareBusy;
    bool _spareRunning;
    int _spareAsked;
    bool _spareOwed;
    long _spareStartedAt;
    long _spareDoneAt;
    string? _spareFile;
    double _spareMixed;
    long _pausedBlendAt;
    double _pausedBlendRefused;
    double _dark;
    double _darkTo;

    /// <summary>
    /// Readonly arrays fix the array reference, and so its length, once assigned, but single
    /// elements can still be overwritten.
    /// </summary>
    readonly (string? Path, double Opacity)[] _picturesShown;
    readonly HashSet<string> _unreadable;
    float _pictureGain;
    readonly (string? Path, double Opacity, double X, double Y, double Width, double Height, int Slot)[] _laidShown;
    bool _toldMostLaid;
    bool _laidOnBlack;
    readonly (double, double, double, double, WebcamLook)[] _laidWebcamShown;
    readonly Overlay[] _overlays;
    double _overlayLatency;
    double _joinLatency;
    double _laidClockAt;
    long _laidClockSince;

    /// <summary>
    /// Starts at ClipPresses.NoPresses instead of the type's default, so it holds a defined value
    /// before any clip has been read.
    /// </summary>
    ClipPresses _presses = ClipPresses.NoPresses;
    ClipPresses.Found _pressesFound;
    readonly Dictionary<int, ClipPresses> _morePresses = new();
    readonly List<((double, double, double, double, double) Box, OverlayLook?, ClipPresses)> _inputsSent = new();
    readonly Dictionary<string, OverlaySettings> _overlaySettings = new();
    /// <summary>
    /// Each value pairs an int with an IReadOnlyList of InputStretch items. The interface only
    /// hides mutation from this field; whoever owns the underlying list can still change it.
    /// </summary>
    readonly Dictionary<int, (int Adapter, IReadOnlyList<InputStretch> Strips)> _clipsHeld = new();
    string? _heldFor;
    (int, double) _inputsHeld;

    double _crossingFrom;
    long _crossingSince;
    double _crossingLead;
    bool _crossingRuns;
    double _crossingOld;
    bool _startingThePage;
    bool _wasOnDeck;
    double _onDeckAt;
    double _ledTo = -1;
    double _ledFrom;
    string? _stepOwed;
    bool _fitOwed;
    bool _openingStep;
    long _steppedAt;
    float[]? _heardLevels;

    (int Track, int Index)? _blurOn;
    readonly List<PixelRect> _hidden;
    List<(int, int, int)>? _blurWith;
    bool _hiding;
    PixelRect[]? _deckHidden;

    bool _besideGoing;
    bool _portraitShown;
    bool _mainWasPortrait;
    bool _layingAside;
    PixelPoint? _otherCorner;
    OtherFit? _otherPanel;
    Border? _otherFrame;
    Panel? _otherHost;
    bool _otherWas;
    Rect? _otherBounds;

    CropBox? _framing;
    double _framingAt;
    readonly CropOverlay _frameLayer;
    PixelRect? _viewShown;
    (object Clip, Rect Shows, int Turns, PixelRect Media)? _framed;
    int _framePortrait;
    (double, object, PixelRect?, bool)? _framingFrom;
    IReadOnlyList<object>? _framingTogether;
    object? _framingKey;
    (PixelRect Box, bool Original) _framingOpened;
    (Func<string>, double)[]? _frameShapes;
    double _frameShapeScale;
    bool _settingFrameShape;
    readonly ComboBox _frameShapeBox;
    readonly Canvas _frameShapeLayer;
    int _frameShapeOriginal;

    readonly LayerOverlay _laidOverlay;
    ContextMenu? _overlayMenu;
    (double, double, double, double)? _webcamPlace;
    WebcamLook _webcamLook;
    Task<((double, double, double, double), WebcamLook)?>? _webcamRead;
    (double, double, double, double, double) _webcamShown;
    (Player, bool, string) _webcamOnTopTold;
    WebcamLook _webcamShownLook;
    (double, double, double, double, double) _webcamNext;
    WebcamLook _webcamNextLook;

    int _currentClip;
    Together? _together;
    readonly List<Filmstrip> _clipFilms;
    (string, IReadOnlyList<string>)? _afterOpen;
    Func<string, ((double, double, double, double), WebcamLook)?>? _readWebcam;
    Func<string, ClipInfo?>? _readInfo;
    readonly List<string> _readAhead;
    long _readAheadAt;
    readonly Dictionary<string, (Bitmap? Picture, object Holder)> _pictureThumbs;
    string? _thumbsFor;
    bool _thumbsOwed;
    Func<IReadOnlyList<string>, string>? _nameOrder;
    int _joinCheck;
    static int _swept;

    readonly List<CutState> _stepsBack;
    readonly List<CutState> _stepsOn;
    CutState? _seen;
    bool _blank;
    double _blankAt;
    int _drawsSeen;
    long _busyAt;
    bool _resting;
    string? _restingOn;
    (string, long) _reopenedLost;
    int _reopenTries;
    long _pausedAt;
    bool _showsPlaying;
    bool _unfilling;
    bool _lookingCloser;
    StackPanel? _playNear;
    StackPanel? _playFar;
    double _playInset;
    Rect _rounded;
    Rect _cut;
    bool _saving;
    DateTime _wheeledAt;
    bool _settingSlider;
    readonly List<PictureEditState> _undo;
    readonly List<PictureEditState> _redo;
    string? _coalescing;
    bool _stepping;
    PictureLook _autoBefore;
    PictureLook _autoMade;
    /// <summary>
    /// Static like _shapeRead: assigning it changes behaviour for every EditorView, and calling
    /// through it while it is null throws.
    /// </summary>
    static Func<string, StillFormat, PictureEditState, string>? _saveStill;
    bool _savingFrame;

    ContextMenu? _fileMenu;
    FileActions? _files;
    Separator? _tracksGap;
    MenuItem? _copyImageItem;
    Control[]? _clipOnlyItems;
    MenuItem? _copySdrItem;
    MenuItem? _starItem;
    MenuItem? _revertItem;
    ContextMenu? _pieceMenu;
    ContextMenu? _trackMenu;
    int _menuTrack;
    double _menuAt;
    Func<bool>? _readyPieceMenu;
    string? _clockKeptFor;
    Dictionary<string, string>? _clipMatches;

    readonly Border _empty;
    readonly Rectangle _dropEdge;
    bool _titledEmpty;
    TextBlock? _recentHeading;
    Panel? _emptyCard;
    readonly TextBlock _fullName;
    readonly FittedText _fullFacts;
    readonly Border _fullNameBox;

    readonly InkLayer _ink;
    InkHost? _inkHost;
    InkBar? _inkBar;
    Button? _penKey;
    int _inkId;
    double _inkShowed;
    double _inkAt;

    bool? _keptAnswer;
    Func<KeptEdit, bool>? _keepWanted;
    string? _keptSettled;
    KeptEdit? _keptWaiting;
    (CutState Cut, bool[] Eyes, (double, double)? Range, string[] Paths)? _keptLast;
    (DateTime, string)? _exportedAs;
    CutState? _keptCut;
    bool _keepFailed;
    /// <summary>
    /// A Task can be checked with IsCompleted or awaited, while null means no such work is being
    /// tracked.
    /// </summary>
    Task? _keeping;
    DispatcherTimer? _keepTimer;
    bool _keptLooked;
    static bool _keptTidied;
    Button? _saveEdit;
    TimeSpan _keepEvery;
    TimeSpan _keepAfter;
    Notice? _keptNotice;
    Task? _keptPosted;

    string? _matchFilesOf;
    IReadOnlyList<SavedFile>? _matchFiles;
    /// <summary>
    /// A CancellationTokenSource stays cancelled once Cancel is called, so each new run needs a
    /// fresh source; it also implements IDisposable.
    /// </summary>
    CancellationTokenSource? _matchFilesCancel;
    (StackPanel Rows, double Width)? _matchFilesSlot;
    CancellationTokenSource? _headCancel;
    double _headAt;
    string? _original;
    string? _openInstead;
    bool _closing;
    bool _stepBackOnEdit;
    KeptPictureEdit? _keptFound;
    string? _keptFor;
    bool _resumedUnsaved;
    DispatcherTimer? _unsavedTimer;
    Task? _unsavedWork;
    /// <summary>
    /// Static, so an edit-and-size pair stored here by one EditorView is visible to every other
    /// instance until it is replaced.
    /// </summary>
    static (PictureEditState, PixelSize)? _copiedEdits;
    PixelSize _editSize;
    Action<string>? _openPath;
    bool _quietOpen;
    static Func<string, KeptPictureEdit, bool>? _keptMatches;
    MenuItem? _pasteEditsItem;

    Button? _listKey;
    Playlist? _playlist;
    LibraryView? _listMenus;
    Border? _lookCard;

    (int, double, double, double?, bool)? _pressesMoving;
    bool _otherShape;
    int _pressesClip;
    Rect _pressesTaken;
    (string, (string, string))? _pressesWords;
    (string, OverlaySettings)? _ownSettings;
    Popup? _pressesStyle;
    OverlayStylePopover? _pressesStylePopover;

    readonly List<List<Control>> _railGroups;
    readonly List<Border> _railGaps;
    readonly List<Control> _railHides;
    StackPanel? _railTop;
    readonly StackPanel _railSecond;
    int _railMoved;
    int _railLevel;
    int _railHidden;

    ScenePicture? _scene;
    bool _layerShown;
    bool _sceneFollowing;
    readonly List<double> _sceneAspects;
    readonly List<bool> _sceneBeside;
    long _listsAt;
    bool _listsDue;
    readonly (double, double, double, double)[] _sceneSaidSent;
    int _upFrames;
    bool _sceneDrew;
    bool _boxWasOver;
    bool _sceneLostSaid;
    static bool _sceneTracedOnce;
    string? _sceneTraced;
    (PixelRect, PixelRect) _layerLaid;

    TextStyle? _lastText;
    Popup? _textCard;
    TextPopover? _textPopover;
    int _textId;
    string? _textTyped;
    DispatcherTimer? _textRest;
    Button? _textKey;

    Button? _tracksKey;
    IReadOnlyList<AudioTrackSaid>? _trackSaid;
    readonly List<(MenuItem, int)> _trackRows;
    MenuItem? _tracksItem;
    MenuFlyout? _tracksMenu;
    bool _lanesSaidFollowed;
    bool _soundUnplayed;
    bool _soundSaid;
    int[]? _laneTracks;
    int _menuLane;
    IReadOnlyList<AudioTrackSaid>? _trackSaidBefore;

    Rect? _webcamMoving;
    Rect _webcamTaken;
    readonly Dictionary<string, string> _gamesOfClips;
    Popup? _webcamStyle;
    WebcamStylePopover? _webcamStylePopover;

    /// <summary>
    /// Imports GetDoubleClickTime from user32.dll, which returns the system double-click interval
    /// in milliseconds as a uint. SupportedOSPlatform("windows") makes the platform analyzer flag
    /// calls that have no Windows check around them. On other systems the call fails because the
    /// library cannot be loaded.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetDoubleClickTime")]
    [SupportedOSPlatform("windows")]
    static extern uint DoubleClickMs();
}
