using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>The page put together, and the entries it lists: the folders first, then the files.</summary>
public partial class LibraryView : UserControl, IHeaderTools, IKeepsPlace
{
    /// <summary>How far a pressed tab moves sideways before it is held rather than clicked.</summary>
    private const double HoldSlack = 6;

    public LibraryView()
    {
        _titleSlot = new ContentControl { VerticalAlignment = VerticalAlignment.Stretch };
        _files = [];
        _folderNames = [];
        _picked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _bandStarted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _cut = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _building = new();
        _says = new();
        _reread = new();
        _widen = new();
        _renamed = new();
        _tabs = [];
        _folderTabList = [];
        _filterRows = [];
        _watchers = [];
        _forward = new Stack<string>();
        _tabStates = new Dictionary<string, TabState>(StringComparer.OrdinalIgnoreCase);
        _counts = new Dictionary<string, Action<int>>(StringComparer.OrdinalIgnoreCase);
        _titles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        _starsMoved = new ConcurrentQueue<(string, string)>();
        _recordsMoved = new ConcurrentQueue<(string, string)>();
        _stopBringing = new CancellationTokenSource();
        _loading = new CancellationTokenSource();
        _erasing = System.Threading.Tasks.Task.CompletedTask;
        _bringing = System.Threading.Tasks.Task.CompletedTask;
        _folders = new LibraryFolders();
        _written = WrittenRecord.Empty;
        _search = "";
        _sub = "";
        _stripRoom = double.NaN;
        _shot = Zooms[_zoom];
        _words = 40;
        _topLine = new Border { Height = 1, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false, IsVisible = false };
        _nothingCard = new ContentControl { IsVisible = false, VerticalAlignment = VerticalAlignment.Top };
        _waiting = new Loader { IsVisible = false, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 60, 0, 0) };

        InitializeComponent();
        _back = new BackToTop(Scroller);
        ScrollHost.Children.Add(_back.Card);
        ScrollHost.Children.Add(_waiting);
        Surface.Children.Add(_nothingCard);
        BuildTopEdge();

        // The tiles report the width their pictures get, less the tile's inset, edge and gutter.
        Tiles.Around = TileInset.Left + TileInset.Right + 2 + TileGutter.Right;
        Tiles.Pitch = PitchNow;
        Tiles.Fitted = shot =>
        {
            _shot = shot;
            SizeTiles();
        };
        Tiles.EffectiveViewportChanged += ViewportChanged;
        // Tunnelled, so the tile under the pointer is picked before the menu it is attached to opens.
        Tiles.AddHandler(ContextRequestedEvent, OnTileMenu, Avalonia.Interactivity.RoutingStrategies.Tunnel);

        BuildKindButtons();
        BuildSortBox();
        BuildFilters();
        AcceptDrops();
        _on = Slot();

        // The held tab follows the pointer along the row and lands where it is let go.
        Kinds.PointerMoved += (_, e) =>
        {
            if (_sliding is not { } held) return;
            Slide(e.GetPosition(Kinds).X);
            AimAtKey(held, e);
        };
        Kinds.PointerReleased += (_, _) => EndSlide();
        Kinds.PointerCaptureLost += EndSlide;
        Kinds.LayoutUpdated += FollowLayout;
        Scroller.TemplateApplied += ScrollerTemplateApplied;
        Scroller.ScrollChanged += KeepLaneOnChange;
        Scroller.SizeChanged += (_, _) => KeepTheScrollLane();
        Scroller.AddHandler(PointerPressedEvent, ForgetHandPress, Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: true);
        AttachedToVisualTree += RezoomOnAttach;
        AttachedToVisualTree += HookHands;
        AttachedToVisualTree += (_, _) => RefreshIfStale();
        DetachedFromVisualTree += UnhookHands;
        Relabel();
    }

    /// <summary>Whether the page is where it can be seen.</summary>
    private bool OnScreen => IsEffectivelyVisible && TopLevel.GetTopLevel(this) is not null;

    /// <summary>Opens the file menu on a tile, the tile under the pointer becoming the selection
    /// where it was not part of it.</summary>
    private void OnTileMenu(object? sender, ContextRequestedEventArgs e)
    {
        if (e.Source is not Visual visual
            || visual.GetSelfAndVisualAncestors().OfType<Border>().FirstOrDefault(one => one.Classes.Contains("tile")) is not { } tile)
            return;
        // The tile then opens the menu it holds (Shell) itself, which raises Opening to label the rows;
        // Open(tile) from here would not, and refuses the tile once the hover card has held the menu.
        if (!PickForHover(EntryPath(tile))) e.Handled = true;
    }

    /// <summary>How many entries the list holds: its folders and its files.</summary>
    private int EntryCount => _folderNames.Count + _files.Count;

    /// <summary>The entry at a place in the list: a folder's path, then a file's.</summary>
    private string EntryAt(int at) => at < _folderNames.Count ? _folderNames[at] : _files[at - _folderNames.Count].FullName;

    private IEnumerable<string> Entries() => _folderNames.Concat(_files.Select(file => file.FullName));

    /// <summary>The entries in the order they stand on screen.</summary>
    private IReadOnlyList<string> VisiblePaths() => Entries().ToList();

    /// <summary>Where an entry stands in the list, or -1 where it is not listed.</summary>
    private int IndexOf(string path)
    {
        int folder = _folderNames.FindIndex(one => string.Equals(one, path, StringComparison.OrdinalIgnoreCase));
        if (folder >= 0) return folder;
        int file = _files.FindIndex(one => string.Equals(one.FullName, path, StringComparison.OrdinalIgnoreCase));
        return file < 0 ? -1 : _folderNames.Count + file;
    }

    private bool IsFolderEntry(string path) => _folderNames.Contains(path, StringComparer.OrdinalIgnoreCase);

    /// <summary>The first picked entry in the order the list shows them.</summary>
    private string? FirstPicked() => Entries().FirstOrDefault(_picked.Contains);

    private FileInfo? FirstPickedFile() => _files.FirstOrDefault(file => _picked.Contains(file.FullName));

    private bool StarsFor(FileInfo file) => Stars.Contains(file.FullName);

    /// <summary>Lets go of every picture the tiles hold, for a list that is put away.</summary>
    public void LetGoOfPictures()
    {
        _loading.Cancel();
        foreach (var tile in Tiles.Children) Thumbnails.LetGo(tile);
    }
}
