/*
 * A tabbed library of media files, shown as a grid of tiles whose tab strip can move from the view
 * into the window title area. When the strip sits in the title area, zooming is enabled and the
 * scroller is stretched to the page edges. Selection is kept as file paths (the picked set plus an
 * anchor and a cursor) and turned into list indices on demand through IndexOf. Reveal finds which
 * kind folder or library folder holds a file, switches to that tab and folder, and selects the
 * file. FileActions supplies the callbacks and event handlers that carry out play, edit, share and
 * delete requests.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Chrome;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public partial class LibraryView : UserControl, IHeaderTools, IKeepsPlace
{
    /// <summary>
    /// Returned as HeaderTitle; HeaderShown moves TabStrip into it and out again, so it is empty
    /// whenever the strip sits in the view.
    /// </summary>
    private readonly ContentControl _titleSlot;
    /// <summary>
    /// The strip's own margin and height, saved when it moves into the title area and put back when
    /// it returns.
    /// </summary>
    private Thickness _stripMargin;
    private double _stripHeight;
    private bool _useSideButtons;
    private bool _zooms;
    private SettingsModel? _settings;
    private FileKind _kind;
    private List<FileInfo> _files;
    /// <summary>
    /// Full paths of the selected files; PickedVideos keeps only the listed entries found here.
    /// </summary>
    private readonly HashSet<string> _picked;
    /// <summary>
    /// Cursor and anchor are stored as paths, not indices. _anchor and Cursor look them up with
    /// IndexOf on each read, so the position follows a file when the listing is rebuilt or
    /// reordered.
    /// </summary>
    private string? _cursorPath;
    private string? _anchorPath;
    private CancellationTokenSource? _loading;
    /// <summary>
    /// Keyed weakly by tile border, so an entry does not keep a discarded border alive.
    /// </summary>
    private readonly ConditionalWeakTable<Border, CancellationTokenSource> _building;
    private Rect _seen;
    private Size _tile;
    private Matches _matchesNow;
    private bool _quietListing;
    private bool _tabChanging;
    private FileActions? _actions;
    private bool _inWindow;
    private readonly BackToTop _back;
    private readonly Border _topLine;
    private ScrollBar? _verticalBar;
    private bool _away;
    private (string, string, string)? _left;
    private bool _strip;
    private int _recent;
    private bool _clipsOnly;
    private bool _picking;
    private bool _pickMany;
    private readonly List<ToggleButton> _tabs;
    private ToggleButton? _favoritesTab;
    private ToggleButton? _recentTab;
    private bool _favorites;
    private string _search;
    private string _sub;
    private LibraryFolders _folders;
    private string? _folderTab;
    private List<string>? _folderNames;
    private readonly Stack<string> _forward;
    private ToggleButton? _holding;
    private PointerPressedEventArgs? _held;
    private Point _heldAt;
    private bool _draggedTab;
    private ToggleButton? _sliding;
    private double _grip;
    private bool _aimed;
    private readonly List<ToggleButton> _folderTabList;
    private ToggleButton? _addFolder;
    private Popup? _more;
    private StackPanel? _moreList;
    private ToggleButton? _entryHeld;
    private Point _entryAt;
    private bool _entryDragged;
    private ToggleButton? _carried;
    private Carry _carry;
    private int _carriedFrom;
    private List<Control>? _rowBefore;
    private bool _placing;
    private (double, double)? _placed;
    private string? _on;
    private readonly Dictionary<string, TabState> _tabStates;
    private double? _landOn;
    private string? _keepOn;
    private int _keepPasses;
    private double _keptAt;
    private string? _landOnFile;
    private DispatcherTimer? _searchWait;
    private int _matchReads;
    private readonly ContentControl _nothingCard;
    private double _stripRoom;
    private readonly Dictionary<string, Action<int>> _counts;
    private readonly Dictionary<string, string> _titles;
    private string? _titlesIn;
    private Reading _reading;
    private (string, Found)? _read;
    private (string, Found)? _lastFound;
    private bool _reuse;
    private bool _pointing;
    private Loader _waiting;
    private string? _listing;
    private string? _shown;
    private readonly ConditionalWeakTable<Control, Action> _says;
    private string? _saidIn;
    private bool _mixed;
    private bool _sharedFolder;
    private WrittenRecord _written;
    private readonly List<FolderWatches.Lease> _watchers;
    private DispatcherTimer? _settle;
    private bool _stale;
    /// <summary>
    /// Static, so one installed-games lookup task is shared by every library view.
    /// </summary>
    private static System.Threading.Tasks.Task<IReadOnlyList<(InstalledGame, string[])>>? _installed;
    private double _body;
    private double _words;
    private double _shot;
    private readonly ConditionalWeakTable<Border, Action> _reread;
    private readonly ConditionalWeakTable<Border, Action> _widen;
    private readonly ConditionalWeakTable<Border, Action> _renamed;
    private DispatcherTimer? _renaming;
    private (FontFamily, double, string)? _bodyFor;
    private (List<string>, int)? _beforeTouch;
    private bool _handPicking;
    private (string, bool)? _handPress;
    private Point? _dragFrom;
    private PointerPressedEventArgs? _dragPress;
    private bool _dragging;
    private Point? _bandFrom;
    private readonly HashSet<string> _bandStarted;
    private string? _collapseTo;
    private Point? _tapFrom;
    private ContextMenu? _menu;
    private IReadOnlyList<string>? _encodable;
    private ClipFacts _shareClip;
    private readonly HashSet<string> _cut;
    private bool _clipboardHasFiles;
    private System.Threading.Tasks.Task? _bringing;
    private System.Threading.Tasks.Task? _working;
    private readonly CancellationTokenSource _stopBringing;
    private readonly ConcurrentQueue<(string, string)> _starsMoved;
    private readonly ConcurrentQueue<(string, string)> _recordsMoved;
    private static int _broughtIn;
    private System.Threading.Tasks.Task? _erasing;
    private Narrowing _narrowing;
    private bool _matchAny;
    private bool _readingForHdr;
    private HashSet<string>? _justReadForHdr;
    private readonly List<(Narrowing, MenuItem)> _filterRows;
    private MenuItem? _matchAllRow;
    private TextBlock? _filterWord;
    private bool _filtersHeld;
    private List<string>? _only;
    private Action? _onlyChanged;
    private Action<string>? _showInLibrary;
    private HoverPreview.Hands _hover;
    private IReadOnlyList<PickedMatch>? _heldMatches;

    public Control? HeaderTools => null;

    public Control? HeaderTitle => _titleSlot;

    /// <summary>
    /// True moves TabStrip from its parent panel into the title slot. False moves it back, but only
    /// if the title slot holds it. A true call when the strip has no Panel parent (for example, it
    /// is already in the title) does nothing.
    /// </summary>
    public void HeaderShown(bool shown)
    {
        if (shown)
        {
            if (TabStrip.Parent is Panel strip)
            {
                _stripMargin = TabStrip.Margin;
                _stripHeight = TabStrip.Height;
                strip.Children.Remove(TabStrip);
                TabStrip.Margin = new Thickness(8, 0, 0, 0);
                // NaN clears the fixed height so the strip takes its height from the title area.
                TabStrip.Height = double.NaN;
                StripLine.IsVisible = false;
                // While it sits in the title area the tab cell acts as the window drag bar, but for the
                // tabs themselves, and it gets its normal role back when the strip returns.
                WindowDecorationProperties.SetElementRole(TabCell, WindowDecorationsElementRole.TitleBar);
                WindowDecorationProperties.SetElementRole(Kinds, WindowDecorationsElementRole.User);
                _titleSlot.Content = TabStrip;
                _inWindow = true;
                // Zooming only takes effect in this mode: PitchNow uses the zoom table only while
                // _zooms is set.
                _zooms = true;
                Rezoom();
                // ReachTheEdges gives the scroller negative margins in this mode, so clipping is
                // turned off to let it draw past this control's bounds.
                ClipToBounds = false;
                return;
            }
        }
        else if (ReferenceEquals(_titleSlot.Content, TabStrip))
        {
            _titleSlot.Content = null;
            TabStrip.Margin = _stripMargin;
            TabStrip.Height = _stripHeight;
            StripLine.IsVisible = true;
            WindowDecorationProperties.SetElementRole(TabCell, WindowDecorationsElementRole.None);
            // Goes back as the first child of Inset, ahead of the content below it.
            Inset.Children.Insert(0, TabStrip);
            _inWindow = false;
            _zooms = false;
            Rezoom();
            // ClearValue hands ClipToBounds back to its style or default value instead of pinning
            // it to true.
            ClearValue(ClipToBoundsProperty);
            LetGoOfTheEdges();
        }
    }

    public bool UseSideButtonsForFolders => _useSideButtons;

    public static int ZoomKept
    {
        get => _zoom;
        // An out-of-range value, such as -1 or Zooms.Length, falls back to index 2.
        set => _zoom = value >= 0 && value < Zooms.Length ? value : 2;
    }

    public static double ZoomedWidth => Zooms[_zoom];

    /// <summary>
    /// Number of steps back to index 2; with _zoom at 4 this is -2, so StepZoom(ZoomHome) restores
    /// the middle zoom.
    /// </summary>
    public static int ZoomHome => 2 - _zoom;

    /// <summary>
    /// Changes only the static level and does not relayout any view. It returns false when clamping
    /// leaves the level unchanged, such as stepping +1 from the last index.
    /// </summary>
    public static bool StepZoom(int steps)
    {
        int kept = Math.Clamp(_zoom + steps, 0, Zooms.Length - 1);
        if (kept == _zoom) return false;
        _zoom = kept;
        return true;
    }

    /// <summary>
    /// Tile width from the zoom table plus a 14 px gap while zooming is on; a fixed 222 px
    /// otherwise.
    /// </summary>
    private double PitchNow => _zooms ? Zooms[_zoom] + 14 : 222;

    /// <summary>
    /// Keeps the same tiles at the top across a zoom. The current top row is scaled by Tiles.Count
    /// into an item number, and after relayout that number is divided by the new Tiles.Count and
    /// multiplied by the new row height. Example: offset 302, row 150, Count 4 gives row 2 and
    /// first 8; with new Count 5 and Tall 120 the offset becomes 2 + 1 × 120 = 122.
    /// </summary>
    public void Zoom(int steps)
    {
        int next = Math.Clamp(_zoom + steps, 0, Zooms.Length - 1);
        // Ignored while the strip is in the view, because _zooms is false there.
        if (next == _zoom || !_zooms) return;
        double row = RowTall();
        int first = row > 0 ? (int)Math.Max(0, (Scroller.Offset.Y - 2) / row) * Math.Max(1, Tiles.Count) : 0;
        _zoom = next;
        Rezoom();
        // Forces the measure now so that Tiles.Tall and Tiles.Count reflect the new pitch before
        // the offset is worked out.
        Tiles.UpdateLayout();
        if (first > 0 && Tiles.Tall > 0)
            Scroller.Offset = new Vector(Scroller.Offset.X, 2 + first / Math.Max(1, Tiles.Count) * Tiles.Tall);
    }

    /// <summary>
    /// Invalidates the measure only on a real pitch change, so repeated calls cost nothing.
    /// </summary>
    private void Rezoom()
    {
        if (Tiles.Pitch != PitchNow)
        {
            Tiles.Pitch = PitchNow;
            Tiles.InvalidateMeasure();
        }
    }

    /// <summary>
    /// Reads -1 when no anchor is set. The setter stores the path at that index, or null when the
    /// index is out of range, and clears the cursor so Cursor falls back to the anchor.
    /// </summary>
    private int _anchor
    {
        get => _anchorPath is null ? -1 : IndexOf(_anchorPath);
        set
        {
            _anchorPath = value >= 0 && value < EntryCount ? EntryAt(value) : null;
            _cursorPath = null;
        }
    }

    /// <summary>
    /// The cursor file's index if it is still listed; otherwise the anchor's index, which may be
    /// -1.
    /// </summary>
    private int Cursor => (_cursorPath is string path ? IndexOf(path) : -1) is var hit and >= 0 ? hit : _anchor;

    public event Action<Notice>? Notice;

    public event Action<Opening>? EditRequested;

    public event Action<IReadOnlyList<string>>? EditTogetherRequested;

    public event Action<IReadOnlyList<string>>? AddToEditRequested;
    public Func<bool>? EditHasClip { get; set; }

    public event Action<IReadOnlyList<string>, bool>? CombineRequested;

    private List<string> PickedVideos() =>
        _files.Where(x => _picked.Contains(x.FullName) && FileKinds.IsVideo(x.Name))
              .OrderBy(x => x.LastWriteTimeUtc)
              .Select(x => x.FullName).ToList();

    public event Action<Opening>? PlayRequested;
    public event Action<string, string>? ShareRequested;
    private bool _canEncode = false;

    public bool CanEncode
    {
        // Needs both the local flag and the actions' own answer; before Use is called, only the
        // flag counts.
        get => _canEncode && (_actions?.CanEncode() ?? true);
        set
        {
            if (_canEncode == value) return;
            _canEncode = value;
            if (SaysNothing) Refresh(false);
        }
    }
    private void PlayInPlace() => PlayRequested?.Invoke(Listing(VisiblePaths()[Cursor]));

    /// <summary>
    /// Properties are replaced on each call, while the events are added to with +=.
    /// </summary>
    public void Use(FileActions actions)
    {
        _actions = actions;
        Stars = actions.Stars;
        Confirm = actions.Confirm;
        AskForName = actions.AskForName;
        EditHasClip = actions.EditHasClip;
        Send = actions.Send;
        Notice += actions.Notice;
        PlayRequested += actions.Play;
        EditRequested += actions.Edit;
        EditTogetherRequested += actions.EditTogether;
        AddToEditRequested += actions.AddToEdit;
        ShareRequested += actions.Share;
        CombineRequested += actions.Combine;
        FilesGone += actions.Gone;
        MovedAway = actions.MovedAway;
    }

    public event Action<IReadOnlyList<string>>? FilesGone;

    public Func<IReadOnlyList<string>, System.Threading.Tasks.Task>? MovedAway { get; set; }

    /// <summary>
    /// Kind folders are tried longest root first, so a folder nested inside another kind's folder
    /// wins over its parent. Library folders are tried after that. The result is false when no root
    /// matches, or when the file is not listed after PointAt.
    /// </summary>
    public bool Reveal(string path)
    {
        if (_settings is null || !File.Exists(path)) return false;
        string full = Path.GetFullPath(path);
        bool share = SharedFolder(_settings!);
        // The written record is loaded only when kinds share one folder; otherwise BelongsOn gets
        // the empty record.
        WrittenRecord written = share ? WrittenRecord.Load(null) : WrittenRecord.Empty;
        foreach ((FileKind kind, string root) in FileKinds.All
            .Select(kind => (kind, Within(FileKinds.FolderFor(_settings!, kind))))
            .OrderByDescending(one => one.Item2.Length).ToList())
            if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && FileKinds.Matches(kind, full)
                && BelongsOn(kind, full, written, share))
            {
                _kind = kind;
                _folderTab = null;
                return PointAt(full, root);
            }
        foreach (string folder in _folders.Paths)
        {
            string root = Within(folder);
            if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && FileKinds.CanOpen(full))
            {
                _folderTab = folder;
                return PointAt(full, root);
            }
        }
        return false;
    }

    /// <summary>
    /// Full path with exactly one trailing separator; "C:\Lib\\" and "C:\Lib" both become
    /// "C:\Lib\".
    /// </summary>
    private static string Within(string folder)
    {
        char separator = Path.DirectorySeparatorChar;
        return Path.GetFullPath(folder).TrimEnd(separator) + separator;
    }

    /// <summary>
    /// Clears favourites, recent, search and forward history, then opens the file's subfolder. If a
    /// filter hides the file, the filter is cleared and the listing rebuilt once more. The file
    /// then becomes the only selection and the anchor.
    /// </summary>
    private bool PointAt(string full, string root)
    {
        _favorites = false;
        _recent = 0;
        ChangeTab(false);
        // With root "C:\Lib\" and full "C:\Lib\a\b\x.mp4" this gives "a\b"; a file directly in the
        // root gives "".
        _sub = Path.GetDirectoryName(full[root.Length..]) ?? "";
        _search = "";
        SearchBox.Text = "";
        StateOf(_on!).Search = "";
        _forward.Clear();
        _pointing = true;
        // _pointing is set for both refreshes and reset in finally, even if a refresh throws.
        try
        {
            Refresh(true);
            if (IndexOf(full) < 0 && _narrowing != Narrowing.None)
            {
                _narrowing = Narrowing.None;
                SayFilters();
                Refresh(true);
            }
        }
        finally { _pointing = false; }
        _picked.Clear();
        int index = IndexOf(full);
        if (index < 0)
        {
            Restyle();
            return false;
        }
        _picked.Add(full);
        _anchor = index;
        Restyle();
        // Any pending landing is cancelled first so it cannot move the scroll away from the
        // revealed file.
        CancelLanding();
        LandOn(full);
        // Queued at Loaded priority instead of run at once, so focus is taken after the pending
        // dispatcher work above that priority.
        Dispatcher.UIThread.Post(TakeKeyboard, DispatcherPriority.Loaded);
        return true;
    }

    private void TakeKeyboard()
    {
        // Focus is taken only when nothing inside already has it, so a focused child such as the
        // search box keeps it.
        if (!IsKeyboardFocusWithin) Focus();
    }


    public Func<string, string, string, System.Threading.Tasks.Task<bool>>? Confirm { get; set; }

    public Func<string, string, string, System.Threading.Tasks.Task<string?>>? AskForName { get; set; }

    /// <summary>
    /// When not stretched, the surface keeps a 12 px right lane while everything fits and drops it
    /// once the content scrolls. The 0.5 tolerance stops rounding from toggling it.
    /// </summary>
    private void KeepTheScrollLane()
    {
        if (ReachTheEdges()) return;
        bool roomy = Scroller.Extent.Height > Scroller.Viewport.Height + 0.5;
        Thickness band = new(0, 2, roomy ? 0 : 12, 0);
        if (Surface.Margin != band) Surface.Margin = band;
        Thickness lean = new Thickness(4, 2, 0, 0);
        if (VerticalBar() is { } bar && bar.Margin != lean) bar.Margin = lean;
    }

    /// <summary>
    /// In the title mode, the scroller is widened to the PageArea edges with negative margins, the
    /// surface is indented back by the same amount, and its width is set to whole columns. Example:
    /// card 600, right margin 20, pitch 150 gives width 604, columns floor(608/150) = 4, and room 4
    /// × 150 − 4 = 596. When Fill is set, room is max(146, 604) = 604.
    /// </summary>
    private bool ReachTheEdges()
    {
        if (!_inWindow || Scroller.Parent is not Control card || card.Bounds.Width <= 0
            || this.GetVisualAncestors().OfType<Control>().FirstOrDefault(one => one.Name == "PageArea") is not { } page
            || card.TranslatePoint(default, page) is not { } at) return false;
        double indent = Math.Max(0, at.X), margin = Math.Max(0, page.Bounds.Width - at.X - card.Bounds.Width);
        double width = card.Bounds.Width + margin - 8 - 8, pitch = PitchNow;
        // The 1e-6 keeps an exact fit such as 608/152 from rounding down to 3 columns.
        int columns = Math.Max(1, (int)Math.Floor((width + 4) / pitch + 1e-6));
        double room = LibraryTiles.Fill ? Math.Max(pitch - 4, Math.Floor(width)) : columns * pitch - 4;
        Thickness stretched = new(-indent, 0, -margin, 0);
        // The top line gets the same stretch so it spans the same width as the scroller.
        if (Scroller.Margin != stretched) { Scroller.Margin = stretched; _topLine.Margin = stretched; }
        Thickness within = new Thickness(indent, 2, 0, 0);
        if (Surface.Margin != within) Surface.Margin = within;
        if (Surface.Width != room) { Surface.Width = room; Surface.HorizontalAlignment = HorizontalAlignment.Left; }
        if (VerticalBar() is { } bar && bar.Margin != new Thickness(0, 2, 4, 0))
            bar.Margin = new Thickness(0, 2, 4, 0);
        return true;
    }
    /// <summary>
    /// Windows shell file operation, declared with the Unicode entry point.
    /// </summary>
    [SupportedOSPlatform("windows")]
    [DllImport("shell32.dll", EntryPoint = "SHFileOperationW", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperationW(ref ShFileOpStruct operation);

    /// <summary>
    /// Fills the buffer with the root of the volume holding the path; SetLastError lets
    /// Marshal.GetLastWin32Error report why it failed.
    /// </summary>
    [SupportedOSPlatform("windows")]
    [DllImport("kernel32.dll", EntryPoint = "GetVolumePathNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumePathNameW(string fileName, StringBuilder volumePath, int length);
}
