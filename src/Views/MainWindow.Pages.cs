using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garmeza.Gui.Linux;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

// The rail and the pages: which page is in front, how the window gets there, and the way back.
public partial class MainWindow
{
    /// <summary>The rail's pages in their order; Ctrl+1 to Ctrl+7 take them in this order.</summary>
    private static readonly string[] PlaceOrder = { "home", "library", "games", "history", "editor", "player", "settings" };

    /// <summary>Counts every departure, so a page can tell whether it was left since it began something.</summary>
    private int _navigation;
    /// <summary>The place being gone back (or forward) to, while the step is under way.</summary>
    private Place? _returning;
    /// <summary>Set while the window changes pages itself, so a row it checks does not navigate again.</summary>
    private bool _placing;
    private bool _compact;
    private bool _railSliding;
    private Action? _folding;
    private Control? _foldRow;
    private TextBlock? _foldMark;
    private RadioButton? _nearRow;
    private bool _railHooked;
    private bool _readAgainOnceUp;
    /// <summary>The game and day the history page shows, to read it again.</summary>
    private (string Game, DateTime? From)? _historyShown;

    /// <summary>The rail's rows, one a page, and the fold key under them.</summary>
    private void BuildNavigation()
    {
        NavPanel.Children.Clear();
        _navRows.Clear();
        _pressedAgain.Clear();
        foreach (var id in PlaceOrder)
        {
            var title = PageName(id);
            var row = new RadioButton
            {
                GroupName = "pages",
                Tag = id,
                Content = new TextBlock
                {
                    Text = _compact ? title[..1] : title,
                    HorizontalAlignment = _compact ? HorizontalAlignment.Center : HorizontalAlignment.Left,
                },
                IsChecked = id == _currentPage,
            };
            row.Classes.Add("nav");
            if (_compact) row.Classes.Add("navcompact");
            ToolTip.SetTip(row, _compact ? title : null);
            // The player has no row of its own until a clip was opened in it.
            if (id == "player") row.IsVisible = _playerView.HasFile;
            row.IsCheckedChanged += (_, _) =>
            {
                if (row.IsChecked == true && !_placing) _ = GoToPageAsync(id);
            };
            // A click on the row of the page already in front sends the page back to its top; whether
            // it was in front is taken at the press, before the click checks the row.
            var showing = false;
            void Note() => showing = row.IsChecked == true && ReferenceEquals(PageHost.Content, PageOf(id));
            row.AddHandler(PointerPressedEvent, (_, _) => Note(), RoutingStrategies.Tunnel);
            row.AddHandler(KeyDownEvent, (_, _) => Note(), RoutingStrategies.Tunnel);
            row.Click += (_, _) =>
            {
                if (showing) PageToTop(id);
                showing = false;
            };
            _navRows[id] = row;
            NavPanel.Children.Add(row);
        }

        var foot = this.FindControl<StackPanel>("Foot");
        if (foot is not null)
        {
            if (_foldRow is not null) foot.Children.Remove(_foldRow);
            // Dressed in place rather than centred on its slot: the key stands alone in the foot, so
            // the slot OnMiddle finds would be the whole foot, and the mark would slide out of the key.
            _foldMark = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            Icons.Dress(_foldMark, _compact ? "\uE48E" : "\uE48C", 14);
            var fold = new Button { Content = _foldMark, Margin = new Thickness(12, 4, 0, 8) };
            fold.Classes.Add("foot");
            ToolTip.SetTip(fold, _compact ? Language.Of("Show the sidebar") : Language.Of("Hide the sidebar"));
            fold.Click += OnSidebarToggle;
            _foldRow = fold;
            foot.Children.Add(fold);
        }
        // The first build puts the page to open on in front.
        if (PageHost.Content is null) _ = LandAsync(_landing);
        if (!_railHooked)
        {
            _railHooked = true;
            NavColumn.AddHandler(PointerMovedEvent, (_, e) => MarkNear(RowAt(e)), RoutingStrategies.Tunnel, true);
            NavColumn.PointerExited += (_, _) => MarkNear(null);
            NavColumn.AddHandler(PointerPressedEvent, OnRailPressed, RoutingStrategies.Tunnel);
        }
    }

    /// <summary>The row the pointer is near wears a ring, one row at a time.</summary>
    private void MarkNear(RadioButton? row)
    {
        if (ReferenceEquals(_nearRow, row)) return;
        _nearRow?.Classes.Remove("near");
        _nearRow = row;
        row?.Classes.Add("near");
    }

    /// <summary>Inside the rail, but not on a control that takes its own click: a button or a scroll bar.</summary>
    private bool InsideRail(object? source)
    {
        for (var visual = source as Visual; visual is not null && !ReferenceEquals(visual, NavColumn); visual = visual.GetVisualParent())
            if (visual is Button or ScrollBar) return false;
        return source is Visual;
    }

    /// <summary>The row whose height the pointer is over, give or take a point, so a gap between rows still lands on one.</summary>
    private RadioButton? RowAt(PointerEventArgs e)
    {
        if (!InsideRail(e.Source)) return null;
        foreach (var row in NavPanel.Children.OfType<RadioButton>())
        {
            if (!row.IsEffectivelyVisible) continue;
            var at = e.GetPosition(row);
            if (at.Y >= -1 && at.Y < row.Bounds.Height + 1) return row;
        }
        return null;
    }

    /// <summary>A left press in the rail places the row it is near; a press on the divider by the fold key folds the rail.</summary>
    private void OnRailPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(NavColumn).Properties.IsLeftButtonPressed || !InsideRail(e.Source)) return;
        if (RowAt(e) is { } row)
        {
            PressPlace(row);
            e.Handled = true;
            return;
        }
        var at = e.GetPosition(NavColumn);
        if (_foldRow is { IsEffectivelyVisible: true } fold && fold.TranslatePoint(default, NavColumn) is { } spot
            && at.X < spot.X + fold.Bounds.Width + 1 && at.Y >= spot.Y - 1)
        {
            OnSidebarToggle(fold, new RoutedEventArgs());
            e.Handled = true;
        }
    }

    /// <summary>The rail as folded or unfolded: its width, and the recorder block's form.</summary>
    private void ApplySidebar()
    {
        if (_folding is not null) return;
        Shell.ColumnDefinitions[0].Width = new GridLength(_compact ? 56 : 184);
        TargetRow.Compact = _compact;
        Actions.IsVisible = !_compact;
        // The lines show or hide themselves with the engine; folded, the rail has no room for them.
        SidebarInfo.MaxHeight = _compact ? 0 : double.PositiveInfinity;
    }

    /// <summary>Folds the rail, or unfolds it: the column glides, the window beside it gives or takes
    /// the rail's change, the rows slide home and the chevron turns.</summary>
    private void OnSidebarToggle(object? sender, RoutedEventArgs e)
    {
        _folding?.Invoke();
        _compact = !_compact;
        SavePlacement();
        var compact = _compact;
        var columnFrom = Shell.ColumnDefinitions[0].Width.Value;
        var columnTo = compact ? 56d : 184d;
        var windowFrom = Width;
        // A normal window at rest takes the rail's change in its width, so the page keeps its own,
        // as far as the floor and the screen let it.
        double? windowTo = AtRest && !_filling ? Math.Max(Floor.Width, Math.Min(Width + columnTo - columnFrom, MostWidth())) : null;
        if (windowTo is { } asked && Math.Abs(asked - windowFrom) < 0.5) windowTo = null;
        var pageTo = PageArea.Bounds.Width - (columnTo - columnFrom) + ((windowTo ?? windowFrom) - windowFrom);
        var turning = _foldMark;
        var top = TopLevel.GetTopLevel(this);
        var motion = Motion.Enabled && top is not null;
        // What the window does not take, the page does: it lays out at its new width at once, and
        // the sweep carries its pieces there from where they stood.
        var sweep = motion && Math.Abs(pageTo - PageArea.Bounds.Width) >= 0.5 ? FoldSweep.Before(PageHost.Content as Control) : null;
        var heldPage = sweep is not null;
        // The rail's inside keeps the full form's width while the column glides over it.
        var inside = NavColumn.Child!;
        inside.Width = 184 - NavColumn.BorderThickness.Right;
        inside.HorizontalAlignment = HorizontalAlignment.Left;
        // Unfolding, the rows take their full form at once and slide home from where they stood.
        var was = _navRows.ToDictionary(row => row.Key, row => (row.Value.Content as Visual)?.TranslatePoint(default, NavColumn));
        if (!compact)
        {
            BuildNavigation();
            ApplySidebar();
        }
        var slides = new List<(Visual, Vector)>();
        var finished = false;
        void Step(double done)
        {
            var frame = new FoldFrame { done = done, eased = Motion.Ease.Ease(done), scale = RenderScaling };
            Shell.ColumnDefinitions[0].Width = new GridLength(columnFrom + FoldTravel(columnFrom, columnTo, ref frame));
            if (windowTo is { } to) Width = windowFrom + FoldTravel(windowFrom, to, ref frame);
            foreach (var (visual, offset) in slides)
                visual.RenderTransform = done >= 1 ? null : new TranslateTransform(offset.X * (1 - frame.eased), offset.Y * (1 - frame.eased));
            sweep?.Step(done);
            if (turning is not null) ChevronTurn.Drive(turning, compact ? "\uE48C" : "\uE48E", compact ? "\uE48E" : "\uE48C", 14, done, false);
        }
        void Finish()
        {
            if (finished) return;
            finished = true;
            _folding = null;
            Step(1);
            _railSliding = false;
            WindowTrace.Say($"fold: done, rail {columnTo:0}, window {ClientSize.Width:0.#}, page {PageArea.Bounds.Width:0.#}");
            inside.ClearValue(WidthProperty);
            inside.ClearValue(HorizontalAlignmentProperty);
            if (heldPage)
            {
                sweep!.End();
                // Another hold of the page, taken since, keeps it.
                if (_pageHold is null)
                {
                    PageArea.ClearValue(WidthProperty);
                    PageArea.ClearValue(HorizontalAlignmentProperty);
                }
            }
            // Folding, the rows take their short form only once the column has closed over them.
            if (compact) BuildNavigation();
            ApplySidebar();
        }
        _folding = Finish;
        _railSliding = true;
        if (!motion)
        {
            Finish();
            return;
        }
        if (heldPage)
        {
            PageArea.Width = pageTo;
            PageArea.HorizontalAlignment = HorizontalAlignment.Left;
        }
        Shell.ColumnDefinitions[0].Width = new GridLength(columnFrom);
        UpdateLayout();
        foreach (var (id, row) in _navRows)
            if (!compact && was.GetValueOrDefault(id) is { } from && row.Content is Visual words && words.TranslatePoint(default, NavColumn) is { } now)
                slides.Add((words, from - now));
        sweep?.Laid(top!);
        Step(0);
        TimeSpan? start = null;
        void Frame(TimeSpan now)
        {
            if (finished) return;
            var began = start ?? (start = now).Value;
            var done = Math.Min((now - began).TotalMilliseconds / FoldTime.TotalMilliseconds, 1);
            Step(done);
            if (done < 1) top!.RequestAnimationFrame(Frame); else Finish();
        }
        top!.RequestAnimationFrame(Frame);
    }

    /// <summary>How far the fold has carried a width, on whole device pixels; the whole way once done.</summary>
    private static double FoldTravel(double from, double to, ref FoldFrame frame)
        => frame.done >= 1 ? to - from : Math.Round((to - from) * frame.eased * frame.scale) / frame.scale;

    /// <summary>How tall the rail's rows stand, together.</summary>
    private static double RailRowsHeight(StackPanel rows)
        => rows.Children.Where(row => row.IsVisible).Sum(row => row.Bounds.Height + row.Margin.Top + row.Margin.Bottom)
           + rows.Margin.Top + rows.Margin.Bottom;

    /// <summary>The rail's list scrolls only once its rows overflow it by more than a sliver.</summary>
    private void TheWayToTheList()
    {
        if (NavPanel.Parent is not ScrollViewer scroll) return;
        var wanted = RailRowsHeight(NavPanel) - scroll.Viewport.Height >= 2
            ? ScrollBarVisibility.Auto
            : ScrollBarVisibility.Disabled;
        if (scroll.VerticalScrollBarVisibility != wanted) scroll.VerticalScrollBarVisibility = wanted;
    }

    /// <summary>Whether a popup (a menu, a drop-down) of this window is open.</summary>
    private bool PopupUp()
        => this.GetVisualDescendants().OfType<Popup>().Any(popup => popup.IsOpen)
           || this.GetVisualDescendants().OfType<ComboBox>().Any(box => box.IsDropDownOpen);

    /// <summary>The window's own keys: Ctrl+1 to 7, Ctrl+Tab, Ctrl+B; and the Stream Deck's, which
    /// arrive as a window message.</summary>
    private void PlaceKeys()
    {
        AddHandler(KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Tunnel);
        Opened += (_, _) => _deck.Attach(this);
    }

    /// <summary>A row pressed (by pointer or key): its page comes to the front.</summary>
    private void PressPlace(RadioButton row)
    {
        if (!row.IsVisible || row.Tag is not string id) return;
        if (id == _currentPage) PageToTop(id);
        else _ = GoToPageAsync(id);
    }

    /// <summary>Steps to the next (or previous) shown row, round the end.</summary>
    private void StepPlace(int step)
    {
        var shown = PlaceOrder.Where(NavShown).ToList();
        if (shown.Count == 0) return;
        var at = shown.IndexOf(_currentPage);
        var next = shown[((at < 0 ? 0 : at + step) % shown.Count + shown.Count) % shown.Count];
        PressPlace(_navRows[next]);
    }

    /// <summary>Where the window stands now, so Back can come here again.</summary>
    private Place Here()
    {
        var where = _currentPage == "settings" && _category is { } category ? "settings:" + category.Id
            : _currentPage == "game" && _gamePage.Game is { } game ? "game:" + game
            : _currentPage;
        double? down = PageHost.Content is IKeepsPlace kept ? kept.TopOfList.Place : null;
        return new Place(where, down);
    }

    private void GoBack() => Step(_backStack, _forwardStack);

    private void GoForward() => Step(_forwardStack, _backStack);

    /// <summary>Goes to the place on top of one history, keeping where the window stands on the other.</summary>
    private void Step(Stack<Place> from, Stack<Place> to)
    {
        if (from.Count == 0) return;
        var place = from.Pop();
        to.Push(Here());
        _returning = place;
        _ = GoToPlaceAsync(place);
    }

    private async Task GoToPlaceAsync(Place place)
    {
        try
        {
            var (page, detail) = place.Where.IndexOf(':') is var colon and > 0
                ? (place.Where[..colon], place.Where[(colon + 1)..])
                : (place.Where, "");
            Func<Task>? select = page switch
            {
                "settings" when SettingCatalog.Categories.FirstOrDefault(one => one.Id == detail) is { } category
                    => () => SelectCategoryAsync(category),
                "game" when detail.Length > 0 => () => { _gamePage.Show(detail, _settings); return Task.CompletedTask; },
                _ => null,
            };
            await ShowPageAsync(page, select);
            if (place.Down is { } down && PageHost.Content is IKeepsPlace kept)
                Dispatcher.UIThread.Post(() => kept.TopOfList.PutBack(down), DispatcherPriority.Loaded);
        }
        finally { _returning = null; }
    }

    /// <summary>Goes to a page, or to a page of the settings, by its name: a rail row, "gamelist", or a settings page's id.</summary>
    private Task GoToPageAsync(string token)
    {
        if (token == "gamelist") return NavigateToAsync("gamelist", SelectGameListAsync);
        if (PlaceOrder.Contains(token) || token == "game") return NavigateToAsync(token, null);
        var category = SettingCatalog.Categories.FirstOrDefault(one => one.Id.Equals(token, StringComparison.OrdinalIgnoreCase))
            ?? SettingCatalog.Categories.FirstOrDefault(one => one.Settings.Any(setting => setting.DottedKey.Equals(token, StringComparison.OrdinalIgnoreCase)));
        return category is null
            ? NavigateToAsync(token, null)
            : NavigateToAsync("settings", () => SelectCategoryAsync(category));
    }

    /// <summary>The page the window opens on: a rail page, or a page of the settings. It is no step to go back from.</summary>
    private Task LandAsync(string landing)
    {
        _landing = landing;
        return SettingCatalog.Categories.FirstOrDefault(one => one.Id.Equals(landing, StringComparison.OrdinalIgnoreCase)) is { } category
            ? ShowPageAsync("settings", () => SelectCategoryAsync(category))
            : ShowPageAsync(PlaceOrder.Contains(landing) ? landing : "home", null);
    }

    /// <summary>A step forward: where the window stood goes on the back history, and the forward history is dropped.</summary>
    private async Task NavigateToAsync(string page, Func<Task>? select)
    {
        if (PageOf(page) is null) return;
        var here = Here();
        if (page != _currentPage || select is not null)
        {
            _backStack.Push(here);
            _forwardStack.Clear();
        }
        await ShowPageAsync(page, select);
    }

    /// <summary>Puts a page in front: the row, the title, the page's own header, and what it shows.</summary>
    private async Task ShowPageAsync(string page, Func<Task>? select)
    {
        if (page == "gamelist") page = "settings";
        var control = PageOf(page);
        if (control is null) return;
        if (page != _currentPage) Depart();
        var leaving = _currentPage;
        _currentPage = page;
        // A pane the page before grew the window for is given back, or handed on to a page that grows too.
        if (leaving != page) GiveBackHistory(handOn: control is IPaneRoom);
        // Full screen is a page's own; the window leaves it with the page.
        if (_filling && PageHost.Content is EditorView filled && !ReferenceEquals(filled, control)) FillScreen(filled, false);
        // A player or editor left behind is put down, so it does not play on behind another page.
        if (PageHost.Content is EditorView before && !ReferenceEquals(before, control)) { Unfit(); before.Suspend(); }
        var arriving = !ReferenceEquals(PageHost.Content, control);
        _placing = true;
        try
        {
            if (_navRows.TryGetValue(page, out var row))
            {
                row.IsVisible = true;
                row.IsChecked = true;
            }
            else foreach (var other in _navRows.Values) other.IsChecked = false;
        }
        finally { _placing = false; }
        PageHost.Content = control;
        if (page == "player" || page == "editor") _deck.Start();
        else _deck.Stop();
        switch (page)
        {
            case "home": _homeView.Show(_settings); break;
            case "library": _libraryView.Show(_settings); break;
            case "games": _gamesView.Show(_settings); break;
            // From the rail: what it showed last, else every game's plays.
            case "history" when select is null:
                _historyShown ??= ("", null);
                _historyView.Show(_historyShown.Value.Game, _historyShown.Value.From, _settings);
                break;
        }
        if (select is not null) await select();
        // One come to the front takes up what it held, or the open edit; a file the select opened has no info yet, so nothing opens twice.
        if (arriving && control is EditorView shown) shown.Resume();
        if (page == "settings" && _category is null) await SelectCategoryAsync(SettingCatalog.FirstOpened);
        ShowPageTitle(TitleOf(page));
    }

    /// <summary>The title strip's words for a page.</summary>
    private string TitleOf(string page) => page == "settings" && _category is { } category ? SettingsTitle(category)
            : page == "game" ? _gamePage.Game ?? PageName(page)
            : PageName(page);

    /// <summary>A newly picked language: the rail's rows and the page's title say their words again.</summary>
    private void Relabel()
    {
        BuildNavigation();
        ShowPageTitle(TitleOf(_currentPage));
    }

    /// <summary>The control of a page, by its name.</summary>
    private Control? PageOf(string page) => page switch
    {
        "home" => _homeView,
        "library" => _libraryView,
        "games" => _gamesView,
        "game" => _gamePage,
        "history" => _historyView,
        "editor" => _editorView,
        "player" => _playerView,
        "settings" or "gamelist" => _settingsPage,
        _ => null,
    };

    /// <summary>A page's name, as the rail and the title say it.</summary>
    private static string PageName(string page) => page switch
    {
        "home" => Language.Of("Home"),
        "library" => Language.Of("Library"),
        "games" => Language.Of("Games"),
        "game" => Language.Of("Games"),
        "history" => Language.Of("History"),
        "editor" => Language.Of("Editor"),
        "player" => Language.Of("Player"),
        _ => Language.Of("Settings"),
    };

    /// <summary>Sends the page in front to its top, as a click on its row does.</summary>
    private void PageToTop(string page)
    {
        if (PageOf(page) is IKeepsPlace kept && ReferenceEquals(PageHost.Content, kept)) kept.TopOfList.ToTop();
    }

    /// <summary>The Capture page of the settings, the list of what is recorded.</summary>
    private Task SelectGameListAsync() => SelectCategoryAsync(SettingCatalog.FirstOpened);

    /// <summary>A settings page's title, as the window's title strip says it.</summary>
    private static string SettingsTitle(SettingCategory category)
        => category.Id == "search" ? Language.Of("Search") : Language.Of(category.Title);

    private void ShowPageTitle(string title) => PageTitle.Text = title;

    /// <summary>The page in front puts its own tools, and its own title if it has one, in the title strip.</summary>
    private void ShowHeader(object? page, object? before)
    {
        if (before is IHeaderTools left) left.HeaderShown(false);
        var tools = this.FindControl<ContentControl>("HeaderTools");
        var title = this.FindControl<ContentControl>("HeaderTitle");
        var header = page as IHeaderTools;
        if (tools is not null) tools.Content = header?.HeaderTools;
        if (title is not null) title.Content = header?.HeaderTitle;
        // The player's and the editor's file name stands beside the page's name (HeaderNameEnd).
        PageTitle.IsVisible = header?.HeaderTitle is null || page is EditorView;
        header?.HeaderShown(true);
    }

    /// <summary>A click released on the title strip sends the home or history page to its top.</summary>
    private void TitleToTop()
    {
        if (this.FindControl<Border>("TitleStrip") is { } strip) strip.PointerReleased += OnTitleReleased;
    }

    /// <summary>The pages that read their files again when the window comes back.</summary>
    private bool ReadsAgainOnceUp => _currentPage is "home" or "games" or "game" or "history" or "library";

    /// <summary>Reads the page in front again: what it lists may have changed while the window was away.</summary>
    private void ReadPageAgain()
    {
        switch (_currentPage)
        {
            case "home": _homeView.Refresh(_settings); break;
            case "library": _libraryView.RefreshFiles(); break;
            case "games": _gamesView.Show(_settings); break;
            case "game" when _gamePage.Game is { } game: _gamePage.Show(_settings, game, null); break;
            case "history" when _historyShown is { } shown: _historyView.Show(shown.Game, shown.From, _settings); break;
        }
    }

    /// <summary>Draws the page in front again after its settings changed.</summary>
    private void RefreshFrontPage()
    {
        if (SettingsShown is { } category)
            _settingsView.Show(category, _settings, _audioDevices, _presets, _hdrAvailable, _tenBitCodecs, _library, null, _target, _codecs, null, _displays);
        else if (ReferenceEquals(PageHost.Content, _homeView)) _homeView.Refresh(_settings);
        else if (ReferenceEquals(PageHost.Content, _gamesView)) _gamesView.Show(_settings);
    }

    /// <summary>The service wrote files: the lists showing files read them again.</summary>
    private void RefreshTheFiles()
    {
        _libraryView.RefreshFiles();
        _homeView.RefreshRecent();
    }

    /// <summary>A game's history, from a day on (or from its start).</summary>
    private void ShowHistory(string game, DateTime? from)
        => _ = NavigateToAsync("history", () =>
        {
            _historyShown = (game, from);
            _historyView.Show(game, from, _settings);
            return Task.CompletedTask;
        });

    private void ShowPlayer(string path) => ShowPlayer(new Opening(path));

    private void ShowPlayer(Opening opening)
        => _ = NavigateToAsync("player", () =>
        {
            _playerView.Show(opening);
            return Task.CompletedTask;
        });

    /// <summary>A clip from a list plays in the player.</summary>
    private void OpenFromList(Opening opening) => ShowPlayer(opening);

    private void ShowEditor(string path) => ShowEditor(new Opening(path));

    private void ShowEditor(Opening opening)
        => _ = NavigateToAsync("editor", () =>
        {
            _editorView.ShowToEdit(opening);
            return Task.CompletedTask;
        });

    /// <summary>Several clips in the editor, one after the other.</summary>
    private void ShowEditorTogether(IReadOnlyList<string> paths)
        => _ = NavigateToAsync("editor", () =>
        {
            _editorView.ShowTogether(paths);
            return Task.CompletedTask;
        });

    /// <summary>Clips added to what the editor has open.</summary>
    private void AddToEditor(IReadOnlyList<string> paths)
        => _ = NavigateToAsync("editor", () =>
        {
            _editorView.AddClips(paths);
            return Task.CompletedTask;
        });

    /// <summary>The player hands its clip to the editor, or back: the other carries on where it was.</summary>
    private void HandTo(EditorView view, string page, Opening opening)
        => _ = NavigateToAsync(page, () =>
        {
            // The other page opens the clip first unless it holds it already.
            if (string.Equals(view.FilePath, opening.Path, StringComparison.OrdinalIgnoreCase)) view.CarryOnFrom(opening);
            else view.Show(opening);
            return Task.CompletedTask;
        });

    /// <summary>Shows a file in the library, picked.</summary>
    private void RevealInLibrary(string path)
        => _ = NavigateToAsync("library", () =>
        {
            _libraryView.Reveal(path);
            return Task.CompletedTask;
        });

    /// <summary>The library left one of its tabs: that is a step Back can take again.</summary>
    private void TabLeft(string tab)
    {
        _backStack.Push(new Place("library", null));
        _forwardStack.Clear();
    }

    /// <summary>The games pages use the window's file actions, and open one another through it.</summary>
    private void WireGames(FileActions files)
    {
        _gamePage.Use(files);
        _gamesView.List = _gameList;
        _gamePage.List = _gameList;
        _homeView.GameRequested += OpenGame;
        _gamesView.GameRequested += OpenGame;
        _gamesView.PageRequested += token => _ = GoToPageAsync(token);
        _gamesView.SettingsRequested += game => _ = GameSettingsAsync(game);
        _gamesView.Notice += Say;
        _gamesView.HiddenChanged += SavePlacement;
        _gamesView.FavoritesChanged += SavePlacement;
        _gamePage.PageRequested += token => _ = GoToPageAsync(token);
        _gamePage.RevealRequested += RevealInLibrary;
        _gamePage.HistoryRequested += (game, from) => ShowHistory(game, from);
        _gamePage.SettingsRequested += game => _ = GameSettingsAsync(game);
        _gamePage.BackRequested += GoBack;
        _gamePage.GrowWindow = (from, day, back) => GrowForHistory(from, day, back);
        _gamePage.PageBack = HistoryPageBack;
        _gamePage.OpenSettingsPage = (key, page) => _ = GoToPageAsync(page);
    }

    private void OpenGame(string game)
        => _ = NavigateToAsync("game", () =>
        {
            _gamePage.Show(_settings, game, _gamesView.ShelfOf(game) ?? _homeView.ShelfOf(game));
            return Task.CompletedTask;
        });

    /// <summary>The programs installed changed: the service is told their names, and the games pages read again.</summary>
    private void GamesChanged()
        => Dispatcher.UIThread.Post(() =>
        {
            _ = SendProgramNamesAsync();
            if (_currentPage is "games" or "game" && WindowState != WindowState.Minimized) ReadPageAgain();
        });

    /// <summary>The editor or player in front, whose state the Stream Deck follows.</summary>
    private EditorView? DeckPage() => PageHost.Content as EditorView;
}
