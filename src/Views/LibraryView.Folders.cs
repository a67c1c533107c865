using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garmeza.Gui.Settings;
using Path = System.IO.Path;

namespace Garmeza.Gui.Views;

public partial class LibraryView : UserControl, IHeaderTools, IKeepsPlace
{
    public static Func<Task>? CatchUp { get; set; }

    /// <summary>Each corner's sort, as name=index pairs. A corner that is not named goes back to the
    /// first order.</summary>
    public string SortOrders
    {
        get
        {
            return string.Join(",", SlotNames.Select(name => $"{name}={StateOf(name).Order}"));
        }
        set
        {
            // Every corner goes back to order 0 first, so a corner missing from the value does not
            // keep an old order.
            foreach (string semicolon in SlotNames)
                StateOf(semicolon).Order = 0;

            foreach (string comma in (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                int num = comma.IndexOf('=');

                if (num >= 0)
                {
                    string key = comma.Substring(0, num).Trim().ToLowerInvariant();
                    int result;

                    // A pair whose name is unknown, whose number does not parse or whose number is
                    // outside Orders is ignored, and that corner stays at 0. An entry such as
                    // "recent=x" changes nothing.
                    if (SlotNames.Contains(key) && int.TryParse(comma.Substring(num + 1).Trim(), out result) && result >= 0 && result < Orders.Length)
                        StateOf(key).Order = result;
                }
            }

            SortBox.SelectedIndex = Order;

            // Before the settings have arrived there is nothing to list yet, so only the selector
            // is updated.
            if (_settings != null)
                Refresh(true);
        }
    }

    /// <summary>Which sort the corner on screen is using. The selector names it: this changes that
    /// corner's answer and no other.</summary>
    private int Order
    {
        get
        {
            return StateOf(Slot()).Order;
        }
    }

    /// <summary>How long to wait after the last keystroke before searching. Zero searches on each one.</summary>
    public static TimeSpan SearchWait { get; set; } = TimeSpan.FromMilliseconds(250);

    public static Func<IReadOnlyList<string>>? ListedPrograms { get; set; }

    /// <summary>Whether this is the file the app is saving right now.</summary>
    private static bool IsBeingRecorded(FileInfo file)
    {
        // An empty BeingRecorded means nothing is being saved, so no file matches.
        return BeingRecorded.Length > 0 && string.Equals(file.FullName, BeingRecorded, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Stack the tabs in the order given, moving only the ones that are out of place, so the
    /// ones that are already right keep their place rather than being taken out and put back.</summary>
    private void PutRow(IReadOnlyList<Control> order)
    {
        for (int n = 0; n < order.Count && n < Kinds.Children.Count; n++)
        {
            if (Kinds.Children[n] == order[n])
                continue;

            // The tab is removed first and then inserted, because Avalonia's child list refuses a
            // control that is already in it. Tabs already in place are skipped so they are not
            // detached.
            Kinds.Children.Remove(order[n]);
            Kinds.Children.Insert(n, order[n]);
        }
    }

    /// <summary>The carry came to nothing; the tabs go back where they were.</summary>
    private void EndCarry()
    {
        _carry?.Drop();
        _carry = null;
        _carried = null;
        _rowBefore = null;
        CloseMore();
    }

    private List<ToggleButton> FolderEntries()
    {
        return _moreList?.Children.OfType<ToggleButton>().ToList() ?? new List<ToggleButton>();
    }

    private ToggleButton? TabOf(string path)
    {
        return (path == null)
            ? null
            : _folderTabList.FirstOrDefault((ToggleButton tab) => (tab.Tag as FolderTabTag)?.Path.Equals(path, StringComparison.OrdinalIgnoreCase) == true);
    }

    /// <summary>Open the tab of a folder the Library lists; nothing happens for one it does not list.</summary>
    private void ShowLeftOff(string path)
    {
        string tab = Added(path);

        if (tab == null)
            return;

        _folderTab = tab;
        _favorites = false;
        _recent = 0;
        ChangeTab();
    }

    /// <summary>Ask for a folder and list it in the Library.</summary>
    private async Task AddFolderAsync()
    {
        IStorageProvider? storage = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storage == null)
            return;

        try
        {
            IReadOnlyList<IStorageFolder> picked = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = Language.Of("Add a folder to the Library"),
                AllowMultiple = false,
                SuggestedStartLocation = await storage.TryGetWellKnownFolderAsync(WellKnownFolder.Videos),
            });

            string? path = picked.FirstOrDefault()?.TryGetLocalPath();

            if (path != null)
                AddFolder(path);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>List a folder and open its tab. A folder the app keeps one kind of its own files in
    /// opens that kind's tab instead.</summary>
    public void AddFolder(string path)
    {
        if (_settings == null)
            return;

        string? normal = LibraryFolders.Normalise(path);
        if (normal == null)
            return;

        // One of the folders the app keeps its own files in: that kind's tab is opened instead.
        foreach (FileKind kind in FileKinds.All)
        {
            // Both sides are normalised, so spelling differences in a path still match one of the
            // app's own folders.
            if (string.Equals(LibraryFolders.Normalise(FileKinds.FolderFor(_settings, kind)), normal, StringComparison.OrdinalIgnoreCase))
            {
                ShowKind(kind);
                return;
            }
        }

        // A folder already listed is not added again, but its tab still opens.
        if (!_folders.Contains(normal))
        {
            _folders.Add(normal);
            BuildFolderTabs();
        }

        _folderTab = Added(normal);
        _favorites = false;
        _recent = 0;
        ChangeTab();
    }

    /// <summary>List a folder without opening its tab. Refused when it is listed already or is one of
    /// the folders the app keeps its own files in.</summary>
    /// <param name="path">The folder to list.</param>
    /// <param name="settings">The settings whose folders count as the app's own. The library's own when
    /// none is given.</param>
    public bool KeepFolder(string path, SettingsModel? settings = null)
    {
        SettingsModel? own = settings ?? _settings;
        string? full = LibraryFolders.Normalise(path);

        if (full == null || _folders.Contains(full) || (own != null && FileKinds.All.Any((FileKind kind) => string.Equals(LibraryFolders.Normalise(FileKinds.FolderFor(own, kind)), full, StringComparison.OrdinalIgnoreCase))))
            return false;

        _folders.Add(full);
        BuildFolderTabs();
        return true;
    }

    /// <summary>Stop listing a folder. Its tab is closed if it was open, and the files are not touched.
    /// The notice that says so can undo it.</summary>
    public void RemoveFolder(string path)
    {
        RemoveFolder(path, byHand: true);
    }

    /// <summary>A removal <paramref name="byHand"/> shows a notice that can undo it; the one the undo
    /// itself makes again does not.</summary>
    private void RemoveFolder(string path, bool byHand)
    {
        LibraryView.TabState? state;
        string tab = Added(path);
        if (tab == null)
            return;

        // Both orders and the tab's state are copied before the removal, because the undo needs
        // what was there and the removal changes it.
        List<string> was = _folders.Paths.ToList<string>();
        List<string> order = _folders.Row.ToList<string>();
        _tabStates.TryGetValue("folder:" + tab, out state);

        // The tab is changed before the folder is removed, so Keep still saves into the corner
        // that is about to be dropped, never into one that no longer exists.
        if (string.Equals(_folderTab, tab, StringComparison.OrdinalIgnoreCase))
        {
            // The corner the tiles were showing is the one going away. Recent is the safe one to
            // land on: it is the one that is never taken away from under it.
            _folderTab = null;
            _favorites = false;
            // Any non-zero _recent selects Recent in Slot and MarkTabs; 200 is the value these
            // paths give it.
            _recent = 200;
            ChangeTab();
        }

        _folders.Remove(tab);
        _tabStates.Remove("folder:" + tab);
        BuildFolderTabs();

        if (!byHand)
            return;

        UndoStep step = UndoSteps.Done(new UndoStep
        {
            Back = () => Task.FromResult(PutFolderBack(tab, was, order, state)),
            Forward = () =>
            {
                // The redo reports success only when the folder was listed again at that point;
                // removing it with byHand false adds no second undo step or notice.
                bool done = !(Added(tab) == null);
                RemoveFolder(tab, byHand: false);
                return Task.FromResult(done);
            }
        });

        this.Notice?.Invoke(new Notice
        {
            Title = string.Format(CultureInfo.CurrentCulture, Language.Of("{0} is no longer in the Library. Nothing was deleted."), FolderName(tab)),
            Actions = new[]
            {
                new NoticeAction(Language.Of("Undo"), (Action) (() => { UndoSteps.Back(step); }), true, false)
            }
        });
    }

    /// <summary>List a removed folder again, in the place it had among the folders and in the row, with
    /// the state its tab had. Refused when it is listed already.</summary>
    private bool PutFolderBack(string tab, IReadOnlyList<string> was, IReadOnlyList<string> order, LibraryView.TabState? state)
    {
        if (_folders.Contains(tab))
            return false;

        List<string> now = _folders.Paths.ToList<string>();
        // The order before the removal is rebuilt from the folders still listed plus the one
        // coming back. Folders added since the removal follow at the end, so nothing listed now is
        // lost.
        List<string> before = was.Where((string one) => now.Contains(one, StringComparer.OrdinalIgnoreCase) || string.Equals(one, tab, StringComparison.OrdinalIgnoreCase)).Concat(now.Where((string one) => !was.Contains(one, StringComparer.OrdinalIgnoreCase))).ToList<string>();
        // The old row comes first, with the present row after it. That lets the returning folder
        // take its old place, and folders new to the row still appear.
        _folders.Restore(before, order.Concat(_folders.Row));

        if (state != null)
            _tabStates["folder:" + tab] = state;

        BuildFolderTabs();
        return true;
    }

    /// <summary>Put the list back to what it was before a change that has to be undone: which folders it
    /// lists and the row they stand in. A folder open in a tab that is no longer there hands the library
    /// back to Recent.</summary>
    public void RestoreFolders(IEnumerable<string> folders, IEnumerable<string> row)
    {
        List<string> paths = folders.ToList<string>();
        string was = _folderTab;

        // The open folder is compared in normalised form, because the incoming list may hold paths
        // written another way.
        if (was != null && !paths.Any((string one) => string.Equals(LibraryFolders.Normalise(one), was, StringComparison.OrdinalIgnoreCase)))
        {
            _folderTab = null;
            _favorites = false;
            _recent = 200;
            ChangeTab();
        }

        _folders.Restore(paths, row);
        BuildFolderTabs();
    }

    private void MarkTabs()
    {
        for (int n = 0; n < _tabs.Count && n < FileKinds.All.Count; n++)
            _tabs[n].IsChecked = _recent == 0 && !_favorites && _folderTab == null && FileKinds.All[n] == _kind;

        if (_favoritesTab != null)
            _favoritesTab.IsChecked = _favorites;

        if (_recentTab != null)
            _recentTab.IsChecked = _recent > 0 && !_favorites;

        foreach (ToggleButton tab in _folderTabList)
        {
            tab.IsChecked = tab.Tag is FolderTabTag tag && string.Equals(_folderTab, tag.Path, StringComparison.OrdinalIgnoreCase);
        }

        if (_addFolder != null)
            _addFolder.IsChecked = false;

        Kinds.InvalidateMeasure();
        PlaceSlider(animate: true);
    }

    /// <summary>The tab whose corner is being shown: the specials first, then the row, then the folder
    /// tabs. The slider underlines this one.</summary>
    private ToggleButton? CheckedTab()
    {
        if (_recentTab?.IsChecked == true)
            return _recentTab;

        if (_favoritesTab?.IsChecked == true)
            return _favoritesTab;

        return _tabs.FirstOrDefault((ToggleButton one) => one.IsChecked == true) ?? _folderTabList.FirstOrDefault((ToggleButton one) => one.IsChecked == true);
    }

    private static Border? MarkOf(ToggleButton tab)
    {
        return tab.GetVisualDescendants().OfType<Border>().FirstOrDefault((Border one) => one.Name == "Mark");
    }

    private void PlaceSlider(bool animate)
    {
        // This guard stops a re-entrant call, because setting the slider's width and transform can
        // cause a layout that calls back in.
        if (_placing)
            return;

        ToggleButton? tab = (!_strip) ? CheckedTab() : null;

        if (tab == null)
        {
            Slider.IsVisible = false;
            _placed = null;
            return;
        }

        Border? mark = MarkOf(tab);
        Point? spot = mark?.TranslatePoint(new Point(0.0, 0.0), TabStrip);

        // A tab whose template is not built yet has no mark. The slider keeps its old place until
        // a later layout finds the mark.
        if (mark == null || spot == null)
            return;

        // It only slides from a place it was already showing. A slider that was hidden or had no
        // width jumps straight to the new tab.
        bool slide = animate && Slider.IsVisible && Slider.Width > 0.0;
        _placing = true;

        try
        {
            // The slide animates the width as well as the position, so the underline takes on the
            // size of the new tab's mark as it moves.
            Slider.Transitions = (slide ? Motion.On(WidthProperty, RenderTransformProperty, Motion.Normal) : null);
            Slider.Width = mark.Bounds.Width;
            Slider.RenderTransform = TransformOperations.Parse(string.Format(CultureInfo.InvariantCulture, "translateX({0:0.##}px)", spot.Value.X));
            Slider.IsVisible = true;

            _placed = (spot.Value.X, mark.Bounds.Width);
        }
        finally
        {
            _placing = false;
        }
    }

    /// <summary>The strip's layout is asked for more than the slider is moved: the window narrowing
    /// pulls a tab in under it, or a folder's tab arrives when the settings change. Where it is then,
    /// or that it is not shown, is checked and only then written.</summary>
    private void SliderFollowsLayout()
    {
        if (_placing)
            return;

        ToggleButton? tab = (!_strip) ? CheckedTab() : null;
        Border? mark = tab == null ? null : MarkOf(tab);
        Point? spot = mark?.TranslatePoint(new Point(0.0, 0.0), TabStrip);

        if (mark == null || spot == null)
        {
            // No tab is checked any more: the slider is hidden.
            if (tab == null && Slider.IsVisible)
                PlaceSlider(false);

            return;
        }

        // A half-pixel tolerance keeps layout passes that do not move the mark from setting the
        // transform again and restarting the animation.
        if (Slider.IsVisible && _placed is (double position, double width) && Math.Abs(position - spot.Value.X) < 0.5 && Math.Abs(width - mark.Bounds.Width) < 0.5)
        {
            // Already where it belongs.
            return;
        }

        PlaceSlider(false);
    }

    /// <param name="pressed">Whether a tab was pressed; only then is the corner that was left told
    /// about.</param>
    private void ChangeTab(bool pressed = false)
    {
        // The corner being left is taken before Keep and Slot, since _on is moved to the new
        // corner further down.
        string left = _on;

        // Keep saves the old corner's search, subfolder and scroll. It has to run before _on
        // changes, or those values would go into the new corner.
        Keep();
        _picked.Clear();
        _anchor = -1;
        MarkTabs();
        _on = Slot();

        TabState corner = StateOf(_on);
        _search = corner.Search;
        SearchBox.Text = _search;

        _sub = corner.Sub;

        // A saved subfolder that no longer exists resets that corner to its top, with no subfolder
        // and no scroll, so it never lists a missing folder.
        if (_sub.Length > 0 && !Directory.Exists(CurrentFolder()))
        {
            // The folder went away while the corner was not being looked at.
            _sub = "";
            corner.Sub = "";
            corner.Scroll = 0.0;
        }

        _forward.Clear();

        SortBox.SelectedIndex = Order;
        // The saved scroll is applied after the layout that Refresh causes, through Land, because
        // an offset set before the tiles exist would be clamped to zero.
        ScrollBackTo(StateOf(_on).Scroll);

        // The flag is cleared in finally, so an exception in Refresh cannot leave it set.
        _tabChanging = true;

        try
        {
            Refresh(force: true);
        }
        finally
        {
            _tabChanging = false;
        }

        if (pressed && !string.Equals(left, _on, StringComparison.OrdinalIgnoreCase))
            TabLeft?.Invoke(left);
    }

    private TabState StateOf(string slot)
    {
        TabState? corner;

        if (!_tabStates.TryGetValue(slot, out corner))
            _tabStates[slot] = corner = new TabState();

        return corner;
    }

    /// <summary>Keep what the corner on screen has now: the folder the tiles are inside, the search and
    /// how far it is scrolled. Nothing is kept while the strip is showing.</summary>
    private void Keep()
    {
        if (_strip)
            return;

        TabState corner = StateOf(_on);
        corner.Sub = _sub;
        corner.Search = _search;
        corner.Scroll = Scroller.Offset.Y;
    }

    /// <summary>Move the scroll back where it was left, once the tiles have been laid out again: for a
    /// tab that was open before, and for the window coming back narrower or wider than it was.</summary>
    private void ScrollBackTo(double offset)
    {
        // The handler is added only when no landing is pending, so a second request changes the
        // target and never adds Land twice.
        if (_landOn == null)
            Scroller.LayoutUpdated += Land;

        _landOn = offset;
        StopKeeping();
    }

    /// <summary>The library has been left, so a return still waiting for the next layout is dropped,
    /// along with any tile being held in view.</summary>
    private void CancelLanding()
    {
        _landOnFile = null;
        StopKeeping();

        if (_landOn != null)
        {
            _landOn = null;
            Scroller.LayoutUpdated -= Land;
        }
    }

    /// <summary>Once the tiles have laid out, move the scroll where it was asked to be: to the row of
    /// the tile that was to be kept in view when there is one, which is then held there for a few more
    /// layouts.</summary>
    private void Land(object sender, EventArgs e)
    {
        if (_landOn is double at)
        {
            // The request is cleared and unsubscribed before the scroll is set, so the layout that
            // setting the offset causes does not land a second time.
            _landOn = null;
            Scroller.LayoutUpdated -= Land;

            if (_landOnFile is string file)
            {
                _landOnFile = null;
                int n = IndexOf(file);

                if (n >= 0)
                {
                    at = RowOffset(n);
                    _keepOn = file;
                    _keepPasses = 4;
                    // The handler is removed before it is added, so landing twice never subscribes
                    // it twice.
                    Scroller.LayoutUpdated -= KeepLanded;
                    Scroller.LayoutUpdated += KeepLanded;
                }
            }

            // The offset is clamped to the range that can scroll, from 0 to the extent minus the
            // viewport. That keeps a saved offset valid when the list is now shorter.
            double bottom = Math.Max(0.0, Scroller.Extent.Height - Scroller.Viewport.Height);
            Scroller.Offset = Scroller.Offset.WithY(Math.Clamp(at, 0.0, bottom));
            _keptAt = Scroller.Offset.Y;
        }
    }

    /// <summary>For a few layouts after landing, keep the same tile in view. This stops once the view
    /// was moved by anything else, the passes run out or the tile is gone.</summary>
    private void KeepLanded(object sender, EventArgs e)
    {
        // It stops once four passes are used up, or when the offset moved more than half a pixel
        // since the last pass, meaning the user or something else scrolled.
        if (_keepOn != null && --_keepPasses >= 0 && !(Math.Abs(Scroller.Offset.Y - _keptAt) > 0.5))
        {
            int now = IndexOf(_keepOn);

            if (now >= 0)
            {
                KeepInView(now, false);
                _keptAt = Scroller.Offset.Y;
                return;
            }
        }

        StopKeeping();
    }

    /// <summary>Stop holding the view to a tile.</summary>
    private void StopKeeping()
    {
        if (_keepOn != null)
        {
            _keepOn = null;
            Scroller.LayoutUpdated -= KeepLanded;
        }
    }

    private void LandOn(string path)
    {
        int at = IndexOf(path);

        if (at >= 0)
        {
            _landOnFile = path;
            ScrollBackTo(RowOffset(at));
        }
    }

    /// <summary>The scroll offset that shows the row with this tile in it: the present one when the row
    /// is already in full view, otherwise one that puts the row a third of the way down.</summary>
    private double RowOffset(int at)
    {
        double tall = RowTall();
        // Kept at one or more, so an empty or unmeasured tile panel never divides by zero.
        int labelsTall = Math.Max(1, Tiles.Count);
        // Integer division: the tile's index over the tiles per row gives its row. With 5 per row,
        // tile 12 is on row 2, so the row starts at 2 plus two row heights.
        double right = 2.0 + at / labelsTall * tall;
        // Before the first layout the viewport has no height yet, so the last size seen stands in
        // for it.
        double viewport = ((Scroller.Viewport.Height > 0.0) ? Scroller.Viewport.Height : _seen.Height);
        double now = Scroller.Offset.Y;

        // A row that already fits wholly in view keeps the present offset. Otherwise the row sits
        // a third of the way down; with a 600 viewport and a row at 1000, that gives 800.
        return (viewport > 0.0 && right >= now && right + tall <= now + viewport)
            ? now
            : right - viewport / 3.0;
    }

    /// <summary>How tall a row is: the tiles' own measure once they have one, otherwise one tile's size.</summary>
    private double RowTall()
    {
        return Tiles.Tall > 0.0
            ? Tiles.Tall
            : TileSize().Height;
    }

    private bool Mixed => _recent > 0 || _favorites;

    private string GameFolderOf(FileInfo file)
    {
        if (_settings == null)
            return "";

        // The longest folder is tried first, so a file in a folder nested inside another kind's
        // folder gets the inner one. Empty folder settings are skipped, because they would match
        // every path.
        foreach (string owner in FileKinds.All.Select((FileKind kind) => FileKinds.FolderFor(_settings, kind)).Where((string root) => root.Length > 0).OrderByDescending((string root) => root.Length))  // the longest folder, so one inside another is told what it is inside
        {
            if (file.FullName.StartsWith(Within(owner), StringComparison.OrdinalIgnoreCase))
                return PlayHistory.GameFolder(owner, file.FullName);
        }

        return "";
    }

    /// <summary>Which corner's answers are in force right now: each kind, Recent, Favorites and each
    /// folder tab is a corner of its own.</summary>
    private string Slot()
    {
        if (_folderTab != null)
            return "folder:" + _folderTab;

        // The Favorites corner is the last name in SlotNames and Recent is the first; the kinds
        // sit between them, in FileKinds.All order.
        if (_favorites)
            return SlotNames[SlotNames.Length - 1];

        if (_recent > 0)
            return SlotNames[0];

        for (int n = 0; n < FileKinds.All.Count; n++)
        {
            if (FileKinds.All[n] == _kind)
                return SlotNames[1 + n];
        }

        return SlotNames[1];
    }

    private void BuildSortBox()
    {
        SortBox.ItemsSource = Orders.Select((entry) => Language.Of(entry.Item1)).ToList();
        SortBox.SelectedIndex = Order;
    }

    /// <summary>A character typed is not a search. The files are re-read once the typing pauses, so
    /// the number of fields searched is the number of words, not of letters.</summary>
    private void OnSearchChanged(object? sender, TextChangedEventArgs e)
    {
        // If the text trims back to the current search, the pending timer stops and nothing is
        // searched, so typing a space and deleting it costs nothing.
        if (((SearchBox.Text ?? "")).Trim() == _search)
        {
            _searchWait?.Stop();
            return;
        }

        if (SearchWait <= TimeSpan.Zero)
        {
            Search();
            return;
        }

        if (_searchWait == null)
        {
            _searchWait = new DispatcherTimer
            {
                Interval = SearchWait
            };

            _searchWait.Tick += (_, _) =>
            {
                _searchWait.Stop();
                Search();
            };
        }

        // Stopping and starting again restarts the wait from the latest keystroke. The interval is
        // set again each time, since SearchWait may have changed.
        _searchWait.Interval = SearchWait;
        _searchWait.Stop();
        _searchWait.Start();
    }

    private void Search()
    {
        string text = (((SearchBox.Text ?? "")).Trim());

        if (text == _search)
            return;

        _search = text;
        Relist();
    }

    /// <summary>A new order is kept for the corner on screen and the tiles are listed again.</summary>
    private void OnSortChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Setting SelectedIndex in code fires this handler too. A selection equal to the stored
        // order is ignored, so no second listing happens, and -1 while the items are replaced is
        // ignored as well.
        if (SortBox.SelectedIndex < 0 || SortBox.SelectedIndex == Order)
            return;

        StateOf(Slot()).Order = SortBox.SelectedIndex;
        Relist();
    }

    /// <summary>Read the files again.</summary>
    public void RefreshFiles()
    {
        Refresh();
    }

    private void Refresh(bool force = false)
    {
        if (RefreshOnly())
            return;

        this.Said();
        ListFiles(force);
        ShowMatches();
    }

    /// <summary>Read the match notes and write them into the tiles. A read that takes longer than
    /// Patience is waited for in the background while the notes read before are shown, and only the
    /// latest of those reads is put in.</summary>
    private async void ShowMatches(bool resay = false)
    {
        // Every read takes a new number. A slow read that finishes after a newer one has started
        // is dropped at the check below, so older notes never overwrite newer ones.
        int asked = ++_matchReads;
        Task<Matches> read = Task.Run(Matches.Load);

        // Only a read that finished within Patience and succeeded is put in at once. A failed or
        // slow one falls through to the background wait.
        if (InTime(read, Patience) && read.IsCompletedSuccessfully)
        {
            _matchesNow = read.Result;
            PutMatches(read.Result, resay);
            return;
        }

        // The notes read before are shown while the new ones are still coming.
        Matches shown = _matchesNow;
        if (shown != null)
            PutMatches(shown, resay);

        Matches answer;

        try
        {
            answer = await read;
        }
        catch (Exception)
        {
            // A failed read leaves the notes already shown in place.
            return;
        }

        if (asked != _matchReads)
            return;

        _matchesNow = answer;
        PutMatches(answer, resay);
    }

    private void PutMatches(Matches matches, bool resay)
    {
        // The file tiles are the last children of the panel; any children in front of them are
        // skipped. Fewer children than files means the tiles are not built yet, so nothing is
        // written.
        int first = Tiles.Children.Count - _files.Count;

        if (first < 0)
            return;

        for (int n = 0; n < _files.Count; n++)
        {
            if (Tiles.Children[first + n] is Border tile)
                ShowMatch(tile, _files[n], matches, resay);
        }
    }
}
