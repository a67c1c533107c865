using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garmeza.Gui.Settings;
using System.IO;

namespace Garmeza.Gui.Views;

public partial class LibraryView : UserControl, IHeaderTools, IKeepsPlace
{
    /// <summary>
    /// Lets the list be willing to be whatever the window makes it, instead of
    /// staying square and floating in the middle with bare edges either side.
    /// </summary>
    private void LetGoOfTheEdges()
    {
        Scroller.ClearValue(MarginProperty);
        _topLine.ClearValue(MarginProperty);
        Surface.ClearValue(WidthProperty);
        Surface.ClearValue(HorizontalAlignmentProperty);
        // The scrollbar had its own margin so it stopped short, which is what
        // left the bar above it off to one side rather than lining up.
        VerticalBar()?.ClearValue(MarginProperty);

        // Run after the margins are cleared so the lane is measured at the new width.
        KeepTheScrollLane();
    }

    /// <summary>
    /// The way back to the top, which appears once the page has been moved.
    /// </summary>
    public BackToTop TopOfList => _back;

    public void ToTop() => _back.ToTop();

    /// <summary>
    /// Puts the thin line above the list and keeps it in step with scrolling.
    /// </summary>
    private void BuildTopEdge()
    {
        _topLine[!Border.BackgroundProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("SurfaceEdgeBrush");
        ScrollHost.Margin = new Thickness(0, 8, 0, 0);
        ScrollHost.Children.Add(_topLine);

        // Subscribed once here, so BuildTopEdge must only run once or the edge updates twice per
        // scroll.
        Scroller.ScrollChanged += (_, _) => ShowTopLine();
        ShowTopLine();
    }

    /// <summary>
    /// The scroller's own vertical scrollbar, found once and kept.
    /// </summary>
    private ScrollBar VerticalBar()
        => _verticalBar ??= Scroller.GetVisualDescendants()
            .OfType<ScrollBar>()
            .FirstOrDefault(one => one.Orientation == Orientation.Vertical && one.TemplatedParent == Scroller);

    private void AcceptDrops()
    {
        // Without this the list accepts nothing: a control will not take a
        // drop until it is marked as allowing one.
        DragDrop.SetAllowDrop(this, true);

        AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            // This runs on every pointer move, so it must stay cheap; Copy or None is the cursor
            // the user sees.
            e.DragEffects = Takes([.. EditorView.DroppedFiles(e)]) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        });

        AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            var dropped = EditorView.DroppedFiles(e).ToList();
            // Takes is asked again on drop because the list can change between the last drag-over
            // and the release.
            if (_settings is null || !Takes(dropped))
            {
                // A pick screen keeps the drop to itself; anywhere else it is
                // left to reach the window, which has handlers of its own.
                e.Handled = _picking;
                return;
            }

            // Straight in, without asking first.
            _ = BringIn(dropped, false);
            e.Handled = true;
        });
    }

    /// <summary>
    /// Whether a drag over the list should take these paths: only known files,
    /// and not when every one of them is already in the folder shown, so the
    /// pointer does not advertise that they would be taken.
    /// </summary>
    private bool Takes(IReadOnlyList<string> dropped)
    {
        // A mixed list has no single folder to drop into, a picker only chooses, and a drag
        // started from this list must not be dropped back onto it.
        if (_settings is null || Mixed || _picking || _dragging || !dropped.Any(FileKinds.IsKnown))
        {
            return false;
        }

        // Dropping a file onto the folder it is already in moves nothing, so
        // there is no point showing that it would be taken. Every file asks,
        // the ways of it being written down differing even where they name
        // the one place.
        try
        {
            // Both sides go through GetFullPath and lose any trailing separator, so "C:\a\" and
            // "C:/a" compare as the same folder; the comparison ignores case.
            var here = Path.TrimEndingDirectorySeparator(Path.GetFullPath(CurrentFolder()));
            return dropped.Any(path =>
                !string.Equals(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path))), here, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception)
        {
            // A path GetFullPath cannot read, or a folder that cannot be resolved, counts as
            // nothing to take rather than failing the drag.
            return false;
        }
    }

    public void Show(SettingsModel settings)
    {
        _settings = settings;
        Relabel();

        Resume();
        OntoOwnTab();
        Refresh();
        // Refresh can leave the empty card up; it is redrawn so its message names the folder now
        // shown.
        if (_nothingCard.IsVisible)
        {
            SayNothing(CurrentFolder());
        }

        if (_away)
        {
            // Reloading puts the list back to the top, so the place it was
            // left is put back over that.
            _away = false;
            // Restored after Refresh, since Refresh scrolls back to the top and would undo an
            // earlier restore.
            ScrollBackTo(StateOf(_on).Scroll);
        }
    }

    /// <summary>
    /// The tab, folder and search the list is on, or those it was told to
    /// open on and has not reached yet. A recent-files strip has none.
    /// </summary>
    public string TabLeftOn => _strip ? "" : _left?.Item1 ?? Slot();
    /// <summary>
    /// A pending place wins over the live one, so a list that has not been shown yet still reports
    /// where it will open.
    /// </summary>
    public string FolderLeftOn => _strip ? "" : _left is { } left ? left.Item2 : Mixed ? "" : _sub;
    public string SearchLeftOn => _strip ? "" : _left?.Item3 ?? _search;

    public void OpenOn(string tab, string folder, string search = "")
    {
        _left = (tab, folder, search);
    }

    /// <summary>
    /// Moves onto the tab named, without yet loading it.
    ///
    /// WHY it is decided before anything is loaded: the tab and the folder
    /// arrive together, and letting the two go one after the other would load
    /// the first anyway and reorder every card a second time.
    /// </summary>
    /// <returns>
    /// Whether the name was one of the tabs. An unknown one is left
    /// alone rather than half-applied.
    /// </returns>
    private bool Aim(string tab)
    {
        tab = tab.Trim();

        // A pinned folder's own tab rather than one of the slots, and it is
        // named by the folder rather than by a slot, so the two are not
        // mixed up by a tab that happened to be called the same.
        if (tab.StartsWith("folder:", StringComparison.OrdinalIgnoreCase))
        {
            // Added only answers with a path already pinned in the library, so an address cannot
            // open an arbitrary folder as a tab.
            var path = Added(tab["folder:".Length..]);
            if (path is null || !Directory.Exists(path))
            {
                return false;
            }

            _folderTab = path;
            _favorites = false;
            _recent = 0;
            return true;
        }

        var at = Array.IndexOf(SlotNames, tab.ToLowerInvariant());
        // Slot 0 is the recent tab and the last slot is favorites, so a kind's slot is its index
        // in FileKinds.All plus one; a clips-only list refuses the screenshot slot as if it were
        // not a tab at all.
        if (at < 0 || _clipsOnly && at >= 1 && at <= FileKinds.All.Count && FileKinds.All[at - 1] == FileKind.Screenshot)
        {
            return false;
        }

        _folderTab = null;
        _favorites = at == SlotNames.Length - 1;
        // The recent tab always shows the 200 newest files; every other tab sets zero, which means
        // no limit.
        _recent = at == 0 ? 200 : 0;
        if (at is >= 1 && at <= FileKinds.All.Count)
        {
            _kind = FileKinds.TabOf(_settings, FileKinds.All[at - 1]);
        }

        return true;
    }
    /// <summary>
    /// Which tab the list is on.
    /// </summary>
    public string Tab => _on;

    /// <summary>
    /// The tab left, told to whoever keeps the address in step with it.
    /// </summary>
    public event Action<string> TabLeft;

    /// <summary>
    /// Changes the tab and reports whether it was one it holds.
    ///
    /// WHY this answers rather than the caller checking first: whether a
    /// name is one of the tabs is this control's to know.
    /// </summary>
    public bool GoToTab(string tab)
    {
        // Naming the tab already shown is a success that reloads nothing.
        if (string.Equals(tab, _on, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Aim writes four fields as it goes, so they are saved first and put back whole if the
        // name turns out not to be a tab, leaving the list exactly where it was.
        var before = (_folderTab, _favorites, _recent, _kind);
        if (!Aim(tab))
        {
            (_folderTab, _favorites, _recent, _kind) = before;
            return false;
        }

        ChangeTab();
        return true;
    }

    private void Resume()
    {
        if (_left is not (var tab, var at, var search) || _settings is null)
        {
            return;
        }

        // Cleared before anything else, so the place is applied once and a later Show does not
        // drag the list back to it.
        _left = null;
        if (_strip)
        {
            return;
        }

        if (!Aim(tab))
        {
            return;
        }

        at = at.Trim();
        // A folder carried in from outside is taken only if it is relative, climbs no "..", and
        // exists under the tab's root; anything else leaves the list at the top folder. "*" is the
        // whole-library folder.
        if (!Mixed && at == "*" && Directory.Exists(Root()))
        {
            _sub = "*";
        }
        else if (!Mixed && at.Length > 0 && !Path.IsPathRooted(at) && !at.Split('/', '\\').Contains("..")
            && Directory.Exists(Path.Combine(Root(), at)))
        {
            _sub = at;
        }

        _search = search.Trim();
        SearchBox.Text = _search;
        // The tab key is worked out again after Aim so the saved state below is filed under the
        // tab actually reached.
        _on = Slot();

        var state = StateOf(_on);
        state.Sub = _sub;
        state.Search = _search;

        MarkTabs();
        SortBox.SelectedIndex = Order;
    }

    /// <summary>
    /// Sets every tab's label in the language chosen. WHY it is a method
    /// rather than being done once: a tab's name comes out of the settings,
    /// a language can be changed while the window is open, and a label set
    /// once at start-up stayed the old language.
    /// </summary>
    private void Relabel()
    {
        // Both counts bound the loop, so a tab list shorter or longer than the kinds is never
        // overrun.
        for (var at = 0; at < _tabs.Count && at < FileKinds.All.Count; at++)
        {
            _tabs[at].Content = Language.Of(FileKinds.TabTitle(_settings, FileKinds.All[at]));
            _tabs[at].IsVisible = TabShown(FileKinds.All[at]);
        }

        // The two tabs that are not one a category owns, which is what left
        // them with the English name whatever the language was.
        if (_favoritesTab is not null)
        {
            _favoritesTab.Content = Language.Of("Favorites");
        }

        if (_recentTab is not null)
        {
            _recentTab.Content = Language.Of("Recent");
        }

        // The folder button is built once with its words in it, so going
        // back to English after another language left it still in that one.
        if (_addFolder is not null)
        {
            SayAddFolder(_addFolder);
        }

        // The pinned tabs carry "Remove from Library" on their menu in the
        // same issue.
        foreach (var tab in _folderTabList)
        {
            if (tab.Tag is FolderTabTag tag)
            {
                tag.Remove.Header = Language.Of("Remove from Library");
            }
        }

        SearchBox.PlaceholderText = Language.Of("Search");
        SayFilters();

        _back.Relabel();

        // The arrows and the home button were never given a name of their
        // own, so these had only their glyphs and read as letters.
        Icons.Dress(UpGlyph, "\uE115", 17);
        Icons.Dress(ForwardGlyph, "\uE141", 17);
        Icons.Dress(HomeGlyph, "\uEA32", 17);
        foreach (var (button, text) in new[]
        {
            (UpButton, Language.Of("Up a folder (Backspace)")),
            (ForwardButton, Language.Of("Forward")),
            (HomeButton, Language.Of("Top folder")),
        })
        {
            AutomationProperties.SetName(button, text);
        }
        SortBox.ItemsSource = Orders.Select(entry => Language.Of(entry.Name)).ToList();
        SortBox.SelectedIndex = Order;

        Toolbar.IsVisible = !_strip;
        StripTitle.IsVisible = _strip;
        StripTitle.Text = Language.Of("Recent files");
    }

    /// <summary>
    /// Shows only the most recent files, as a bare strip without tabs or
    /// toolbar.
    /// </summary>
    /// <param name="clipsOnly">Recordings only, leaving shots out.</param>
    public void ShowRecent(SettingsModel settings, int count, bool clipsOnly = false)
    {
        // The count is set before Relabel and Refresh so the strip's first load is already
        // limited.
        _recent = count;
        _clipsOnly = clipsOnly;
        _strip = true;

        _settings = settings;
        Relabel();

        TabStrip.IsVisible = false;
        Card.Classes.Add("bare");
        Card.BorderThickness = new Thickness(0);
        Card.Padding = new Thickness(0);
        Card.CornerRadius = new CornerRadius(0);

        Refresh(true);
    }

    /// <summary>
    /// Shows the list as a pick screen, for clips only if asked, taking one
    /// pick or many.
    /// </summary>
    public void ShowPicking(SettingsModel settings, bool clipsOnly, bool many)
    {
        _picking = true;
        _clipsOnly = clipsOnly;
        _pickMany = many;

        // A gap left under this one by the standard page's toolbar, which
        // the picker does not have.
        TabCell.Margin = new Thickness(0);

        for (var at = 0; at < _tabs.Count && at < FileKinds.All.Count; at++)
        {
            _tabs[at].IsVisible = TabShown(FileKinds.All[at]);
        }

        // A pinned folder on the pick screen as well, since there is no
        // reason for it to leave off the picker, and _picking has to be set
        // for the button to be placed after the pinned ones rather than
        // between.
        BuildFolderTabs();
        Card.Classes.Add("bare");
        Card.BorderThickness = new Thickness(0);
        Card.Padding = new Thickness(0);
        Show(settings);
    }

    /// <summary>
    /// Raised when picking ends.
    /// </summary>
    public event Action<IReadOnlyList<string>> Chosen;

    public event Action PickChanged;

    /// <summary>
    /// The picks, oldest first rather than in the order they were ticked.
    /// Only files passing the current clips-only filter.
    /// </summary>
    public IReadOnlyList<string> PickedFiles() => _files
        .Where(file => _picked.Contains(file.FullName) && (!_clipsOnly || FileKinds.IsVideo(file.Name)))
        .OrderBy(file => file.LastWriteTimeUtc)
        .Select(file => file.FullName)
        .ToList();

    /// <summary>
    /// Every file the list is showing right now, in listing order.
    ///
    /// WHY this is different from PickedFiles: which rows are ticked is not
    /// the same thing as which rows exist.
    /// </summary>
    public IReadOnlyList<string> ListedFiles() => _files.Select(file => file.FullName).ToList();

    /// <summary>
    /// What the in-page picker calls the files picked, given how many.
    /// </summary>
    public Func<int, string> PickWord { get; set; }

    private void ChoosePicked()
    {
        var picked = PickedFiles();
        // An empty pick raises nothing, so listeners never receive an empty list.
        if (picked.Count > 0)
        {
            Chosen?.Invoke(picked);
        }
    }

    public void ShowKind(FileKind kind)
    {
        // Asking for the kind already shown reloads nothing.
        if (_kind == kind && !_favorites && _recent == 0 && _folderTab is null)
        {
            return;
        }
        _kind = kind;
        _favorites = false;
        _recent = 0;
        _folderTab = null;
        ChangeTab();
    }
    // Star state lives outside so every other screen sees the same set.
    public Favorites Stars { get; set; }

    /// <summary>
    /// Whether the list is reading through every folder under the library at
    /// once, which the sub-folder name "*" stands for.
    /// </summary>
    private bool All => _sub == "*";

    /// <summary>
    /// The folder that stands for the whole library.
    /// </summary>
    private string AllPath()
    {
        // The whole-library path is the root with "*" appended; IsAllEntry spots it by that last
        // name alone.
        return _settings is null ? "" : Path.Combine(Path.GetFullPath(Root()), "*");
    }

    public LibraryFolders Folders
    {
        get => _folders;
        set
        {
            _folders = value;
            BuildFolderTabs();
        }
    }

    private string Added(string path)
    {
        var full = LibraryFolders.Normalise(path);
        return full is null ? null : _folders.Paths.FirstOrDefault(one => one.Equals(full, StringComparison.OrdinalIgnoreCase));
    }

    private string Root() => _folderTab ?? (_settings is null ? "" : FileKinds.FolderFor(_settings, _kind));

    private Func<string, bool> Shows()
    {
        if (_folderTab is not null)
        {
            // A pinned folder holds any kind, so it shows whatever can be opened, or only video on
            // a clips-only list.
            return _clipsOnly ? FileKinds.IsVideo : FileKinds.CanOpen;
        }

        // The kind is copied so the filter keeps the kind it was made for even if the tab changes
        // later.
        var kind = _kind;
        return name => FileKinds.Matches(kind, name);
    }

    /// <summary>
    /// The title of the all-files entry: named for the kind shown, or plain
    /// "All files" on a folder tab.
    /// </summary>
    private string AllTitle()
        => _folderTab is not null ? Language.Of("All files") : AllName(_kind);

    /// <summary>
    /// Whether an entry is the all folder rather than one of the library's own
    /// folders: judged by the name alone.
    /// </summary>
    private static bool IsAllEntry(string path) => Path.GetFileName(path) == "*";

    private string AllName(FileKind kind) => Language.Of(kind switch
    {
        FileKind.Recording => "All Recordings",
        FileKind.Screenshot => "All Screenshots",
        _ => FileKinds.OneTab(_settings) ? "All Videos" : "All Replays",
    });

    private bool TabShown(FileKind kind)
        => (!_clipsOnly || kind != FileKind.Screenshot) && FileKinds.HasTab(_settings, kind);

    /// <summary>
    /// Puts the list onto the tab that owns what it is showing, when the kind
    /// it was on has no tab of its own.
    /// </summary>
    private void OntoOwnTab()
    {
        if (FileKinds.HasTab(_settings, _kind))
        {
            return;
        }

        _kind = FileKinds.TabOf(_settings, _kind);
        // The tab is switched only when the list is on an ordinary kind tab; a strip, recent,
        // favorites or folder tab keeps its place.
        if (!_strip && _recent == 0 && !_favorites && _folderTab is null)
        {
            ChangeTab();
        }
    }

    private string CurrentFolder()
        => _settings is null ? "" : Path.Combine(Root(),
            All ? "" : _sub);

    /// <summary>
    /// Whether the screen is inside a folder, as opposed to at the list of
    /// folders it holds.
    /// </summary>
    public bool Inside => _sub.Length > 0;

    /// <summary>
    /// Opens a child folder, and keeps the folders visited going forwards from
    /// it. Opening the folder the current one was reached from is a step
    /// retraced, not a new journey, so the list behind it is kept intact -
    /// otherwise backwards-then-forwards would always land on nothing. Any
    /// other folder starts the list over.
    /// </summary>
    public void Enter(string name)
    {
        // Only a single plain name is accepted, so a path cannot climb or jump out of the root.
        if (name.Length == 0 || name.Contains('\\') || name.Contains('/') || name is ".." or ".")
        {
            return;
        }

        // The whole-library folder only exists at the top; inside a folder "*" is ignored.
        if (name == "*" && _sub.Length > 0)
        {
            return;
        }
        // Entering the folder at the top of the forward stack retraces a step and pops only it;
        // any other folder clears the stack. For example, after Up from "a\b" the stack holds "b",
        // and entering "b" pops it.
        if (_forward.Count > 0 && string.Equals(_forward.Peek(), name, StringComparison.OrdinalIgnoreCase))
        {
            _forward.Pop();
        }
        else
        {
            _forward.Clear();
        }

        _sub = Path.Combine(_sub, name);
        _picked.Clear();
        _anchor = -1;
        Refresh(true);
    }

    public void Up()
    {
        if (_sub.Length == 0)
        {
            return;
        }

        // The folder the step is leaving, unless it is the all folder, which
        // stands for the whole library.
        var came = All ? AllPath() : Path.GetFullPath(CurrentFolder());

        _forward.Push(Path.GetFileName(_sub));
        _sub = Path.GetDirectoryName(_sub) ?? "";
        _picked.Clear();
        _anchor = -1;
        Refresh(true);

        // Marks the folder the step came up out of, and leaves the list with
        // it chosen.
        _anchor = IndexOf(came);
        // IndexOf gives -1 when the folder is not in the new listing, for instance when it was
        // filtered out, and then nothing is marked.
        if (_anchor >= 0)
        {
            _picked.Add(_folderNames[_anchor]);
            Restyle();
        }
    }

    public void Forward()
    {
        if (_forward.Count > 0)
        {
            Enter(_forward.Peek());
        }
    }

    public void Top()
    {
        if (_sub.Length == 0 || _settings is null)
        {
            return;
        }

        // Both separators are split on because _sub may hold either, depending on how it arrived.
        var steps = _sub.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        // The all folder marks a target under the library rather than
        // under one of its folders.
        var came = All ? AllPath() : Path.GetFullPath(Path.Combine(Root(), steps[0]));

        // Every step on the way down is kept, so going forward again retraces
        // it.
        for (var at = steps.Length - 1; at >= 0; at--)
        {
            _forward.Push(steps[at]);
        }

        _sub = "";
        _picked.Clear();
        _anchor = -1;
        Refresh(true);

        // Marks the folder the way down started from.
        _anchor = IndexOf(came);
        if (_anchor >= 0)
        {
            _picked.Add(_folderNames[_anchor]);
            Restyle();
        }
    }

    private void OnUp(object sender, RoutedEventArgs e) => Up();

    private void OnHome(object sender, RoutedEventArgs e) => Top();

    private void OnForward(object sender, RoutedEventArgs e) => Forward();

    /// <summary>
    /// Whether a press was one of the mouse's side buttons.
    /// </summary>
    private static bool IsSideButton(PointerUpdateKind kind)
        => kind is PointerUpdateKind.XButton1Pressed or PointerUpdateKind.XButton2Pressed;

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        var kind = e.GetCurrentPoint(this).Properties.PointerUpdateKind;
        // The side buttons only navigate when the setting asks for it; otherwise the press is
        // passed on untouched.
        if (UseSideButtonsForFolders)
        {
            // Back does nothing at the top, and the press still reaches base so other handlers can
            // use it.
            if (kind == PointerUpdateKind.XButton1Pressed && Inside)
            {
                // Back up a folder.
                Up();
                e.Handled = true;
                return;
            }

            if (kind == PointerUpdateKind.XButton2Pressed && _forward.Count > 0)
            {
                Forward();
                e.Handled = true;
                return;
            }
        }

        base.OnPointerPressed(e);
    }

    #region Tabs

    /// <summary>
    /// Starts a drag off a tab once the press has moved far enough, and only on
    /// a tab that has another tab for it to slot between.
    ///
    /// WHY the press is captured when it happens rather than when the drag
    /// starts: the pointer passes over the other tabs on its way somewhere, and
    /// a drag started from a later position picks up the tab those cross
    /// rather than the one that was pressed.
    /// </summary>
    private void DragOnHold(ToggleButton tab)
    {
        Point? pressedAt = null;

        // Tunnel with handledEventsToo, because the toggle button handles its own press and a
        // bubbling handler would never hear it.
        tab.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            pressedAt = CanSlide(tab) ? e.GetPosition(Kinds) : null;
        }, RoutingStrategies.Tunnel, handledEventsToo: true);

        tab.AddHandler(InputElement.PointerMovedEvent, (_, e) =>
        {
            // Only sideways movement counts, and a move under HoldSlack is treated as part of a
            // click.
            if (pressedAt is not { } at || Math.Abs(e.GetPosition(Kinds).X - at.X) < HoldSlack)
            {
                return;
            }

            // Out of the press before the drag starts, so a second move does
            // not start a second one.
            pressedAt = null;
            StartSlide(tab, at.X);
        }, RoutingStrategies.Tunnel, handledEventsToo: true);

        tab.AddHandler(InputElement.PointerReleasedEvent, (_, _) =>
        {
            // Released without moving: left in place, and nothing was
            // done that has to be undone.
            pressedAt = null;
        }, RoutingStrategies.Tunnel, handledEventsToo: true);

        // Losing the press to something else, such as the window changing,
        // must not leave the next one halfway into a drag.
        tab.AddHandler(InputElement.PointerCaptureLostEvent, (_, _) => pressedAt = null, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    /// <summary>
    /// The tabs on screen, in the order they are in.
    /// </summary>
    private List<ToggleButton> TabsShown()
        => Kinds.Children.OfType<ToggleButton>().Where(one => one != _addFolder && one.IsVisible && !Kinds.LeftOff.Contains(one)).ToList();

    private bool CanSlide(ToggleButton tab)
    {
        var shown = TabsShown();
        // A tab needs another one shown for it to slot between, and a picker never reorders tabs.
        return !_picking && shown.Count > 1 && shown.Contains(tab);
    }

    private void StartSlide(ToggleButton tab, double pressedAt)
    {
        _sliding = tab;
        // The grip is the offset from the tab's left edge to the press, so the tab follows the
        // pointer without jumping under it.
        _grip = pressedAt - tab.Bounds.X;

        // The held tab is lifted above the others and loses its transitions
        // while it is dragged.
        Kinds.Held = tab;
        tab.Transitions = null;
        tab.ZIndex = 1;
        tab.Classes.Add("held");
    }
    #endregion
}
