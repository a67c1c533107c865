using System.Globalization;
using System.Text;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// The Games page: a cover for every game, with filter, sort, search and add in the window header.
/// </summary>
public sealed class GamesView : UserControl, IHeaderTools, IDrawnLater, IKeepsPlace
{
    /// <summary>From the header's Add a game button.</summary>
    public event Action? AddGameRequested;

    /// <summary>
    /// This is the display name used for sorting, searching and tile titles.
    /// </summary>
    private static string Named(GameShelf shelf) => GameArt.Plain(PlayRows.GameTitle(shelf.Game));

    /// <summary>Index into <see cref="Orders"/> of the chosen order.</summary>
    private static int _order;

    /// <summary>Which order games show in. Settable for remembering between launches.</summary>
    public static string OrderKept { get => OrderKeys[_order]; set => _order = Math.Max(0, Array.IndexOf(OrderKeys, value)); }

    /// <summary>The order options shown in the Order menu flyout.</summary>
    private static readonly (string Words, Comparison<GameShelf> By)[] Orders =
    [
        ("Last played", (a, b) => a.Saved == b.Saved
            ? b.Last != a.Last
                ? b.Last.CompareTo(a.Last)
                : b.StorePlayed != a.StorePlayed
                    ? b.StorePlayed.CompareTo(a.StorePlayed)
                    : string.Compare(Named(a), Named(b), StringComparison.CurrentCultureIgnoreCase)
            : b.Saved.CompareTo(a.Saved)),
        ("Name A to Z", (a, b) => string.Compare(Named(a), Named(b), StringComparison.CurrentCultureIgnoreCase)),
        ("Name Z to A", (a, b) => string.Compare(Named(b), Named(a), StringComparison.CurrentCultureIgnoreCase)),
    ];

    private static readonly string[] OrderKeys = ["last_played", "name", "name_desc"];

    /// <summary>Size of cover, zoom control lets scale up or down.</summary>
    private static readonly double[] Sizes = [96, 116, 136, 164, 200, 240];

    /// <summary>
    /// This is an index into Sizes. The default 2 gives covers at least 136 wide.
    /// </summary>
    private static int _size = 2;

    /// <summary>The zoom step of the covers, settable for remembering between launches.</summary>
    public static int ZoomKept { get => _size; set => _size = value is >= 0 and < 6 ? value : 2; }
    private readonly Button _add;
    private readonly TextBlock _addWord;

    /// <summary>Last laid-out grid, for ctrl with wheel zoom.</summary>
    private GamesParts.Columns? _grid;
    /// <summary>Whether ctrl with wheel zoom is wired up.</summary>
    private bool _zoomWired;

    /// <summary>On the filter menu, ticking one of them narrows the view to games where it holds.</summary>
    private static Narrowing _narrowing;

    /// <summary>When at Any, show filtered by who matches any of the conditions instead of needing to meet all of them.</summary>
    private static bool _matchAny;
    private readonly Button _filter;
    private readonly TextBlock _filterWord;
    private readonly Button _unlook;
    private readonly Button _sort;
    private readonly TextBlock _sortWord;
    private readonly TextBox _search;
    private readonly DispatcherTimer _searchWait;

    /// <summary>Menu rows created here, with the way to tell if on.</summary>
    private readonly List<(MenuItem Row, Func<bool> On)> _ticked = [];

    /// <summary>While the filter menu is open.</summary>
    private bool _held;

    /// <summary>Games in the order last drawn, to see whether a star changes it.</summary>
    private List<string> _shownGames = [];
    /// <summary>A star changed the order while the pointer was over the covers; redraw once it leaves.</summary>
    private bool _orderLate;

    private readonly ScrollViewer _scroll;
    private readonly ContentControl _body;
    private readonly BackToTop _back;

    /// <summary>Settings from the last show of the page.</summary>
    private SettingsModel? _settings;
    /// <summary>Cancels all existing reads if new show is made.</summary>
    private CancellationTokenSource _reading;
    /// <summary>Cancels all existing covers being drawn when new set is chosen.</summary>
    private CancellationTokenSource _shown;
    /// <summary>What is on display, for skipping drawing of same thing.</summary>
    private string _drawn = "";
    /// <summary>What reading of folders found.</summary>
    private List<GameShelf> _shelves = [];

    /// <summary>After matches change, waits for the changes to settle before reading again.</summary>
    private readonly DispatcherTimer _settle = new() { Interval = TimeSpan.FromMilliseconds(600) };
    private readonly Arrivals _arrivals = new();
    private readonly TaskCompletionSource _firstDrawing = new();

    /// <summary>Completes once the page has first drawn.</summary>
    public Task Drawn => _firstDrawing.Task;

    public GamesView()
    {
        _add = new Button { Name = "GamesAdd", Classes = { "accent" }, Height = 28, MinHeight = 0, Padding = new Thickness(10, 0, 12, 0), VerticalContentAlignment = VerticalAlignment.Center };
        _addWord = new TextBlock { VerticalAlignment = VerticalAlignment.Center };

        // Filter, clear filters and sort for the page's header. Clear filters shows only while a filter is ticked.
        _filter = new Button { Height = 32, Padding = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        _filterWord = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        _unlook = new Button { Width = 32, Height = 32, Padding = new Thickness(0), IsVisible = false, VerticalAlignment = VerticalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, Content = Icons.Ink("\uE6D3", 12), Classes = { "on" } };
        _sort = new Button { Height = 32, Padding = new Thickness(12, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        _sortWord = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        _search = new TextBox { Width = 200, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        _searchWait = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };

        // The scrolling area that holds the covers.
        _scroll = new ScrollViewer { Classes = { "rows", "foot" }, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        _body = new ContentControl { ClipToBounds = false };
        _reading = new CancellationTokenSource();
        _shown = new CancellationTokenSource();

        // The scroll runs 12 past the page's sides; the covers keep 12 in, with 20 at the bottom.
        _scroll.Content = _body;
        // The scroll extends 12 past each side so that the covers' lift and shadows aren't
        // clipped. The body's 12 margin brings the covers back in line.
        _scroll.Margin = new Thickness(-12, 0, -12, 0);
        _body.Margin = new Thickness(12, 12, 12, 20);

        // Button to take you back to the top.
        _back = new BackToTop(_scroll);
        // The back-to-top card moves 12 further down to match the panel's -12 top margin.
        _back.Card.Margin = new Thickness(_back.Card.Margin.Left, _back.Card.Margin.Top + 12, _back.Card.Margin.Right, _back.Card.Margin.Bottom);

        // Scroll starts behind the window's header. Button to go back to top is in the corner a header distance away from the window's edge.
        ClipToBounds = false;
        // The negative top and bottom margins let the scroll run under the header and close to the
        // window's foot.
        Content = new Panel { Margin = new Thickness(0, -12, 0, -8), Children = { _scroll, _back.Card } };

        // A theme change repaints every cover.
        Palette.OnThemeChanged(this, () => { _drawn = ""; Draw(); });

        // The timer is stopped first so it fires once per burst. Nothing is read until the page
        // has been shown once with settings.
        _settle.Tick += (_, _) => { _settle.Stop(); if (_settings is { } settings) Show(settings); };

        AttachedToVisualTree += (_, _) => { Language.Changed += Relabel; Matches.Changed += MatchesChanged; };
        // The settle timer is stopped on detach, so a pending read doesn't fire for a page that is
        // no longer shown.
        DetachedFromVisualTree += (_, _) => { Language.Changed -= Relabel; Matches.Changed -= MatchesChanged; _settle.Stop(); };
    }

    /// <summary>
    /// Each change restarts the 600 ms settle timer. A burst of changes therefore leads to one Show
    /// after the last of them. The work is posted to the UI thread, where the timer runs.
    /// </summary>
    private void MatchesChanged() => Dispatcher.UIThread.Post(() => _settle.Start());

    /// <summary>Redraws everything in the language the user asked for.</summary>
    private void Relabel()
    {
        // The menus are not rebuilt while the filter menu is open, since that would replace the
        // rows under the user. Say runs again when it closes.
        if (_tools is not null && !_held) { Menus(); Say(); }
        _drawn = ""; Draw();
    }

    /// <summary>Back to the top of the page's scroll.</summary>
    public void ToTop() => _back.ToTop();

    /// <summary>Asks to open a game's page.</summary>
    public event Action<string>? GameRequested;

    /// <summary>Named page; host tells which.</summary>
    public event Action<string>? PageRequested;

    /// <summary>Asks to open a game's settings.</summary>
    public event Action<string>? SettingsRequested;

    /// <summary>The back-to-top button of the page's scroll.</summary>
    public BackToTop TopOfList => _back;

    public GameListModel? List { get; set; }

    /// <summary>How many readings of folders have been done in all.</summary>
    public int Readings { get; private set; }

    /// <summary>The shelf read for a game, if any.</summary>
    public GameShelf? ShelfOf(string game) => _shelves.FirstOrDefault(shelf => shelf.Game == game);

    /// <summary>Encoder limits; recording from the cover menu is enabled only when they allow it.</summary>
    public Func<EncoderLimits>? Limits { get; set; }

    /// <summary>No title in the header.</summary>
    public Control? HeaderTitle => null;

    private Control? _tools;

    public Control HeaderTools => _tools ??= Tools();

    /// <summary>Puts the caret in the search box with its text selected.</summary>
    public void FocusSearch()
    {
        _search.Focus(NavigationMethod.Tab, KeyModifiers.None);
        _search.SelectAll();
    }

    /// <summary>After a pause in typing, redraws when the trimmed search text changed.</summary>
    private void Searched()
    {
        _searchWait.Stop();
        var wanted = (_search.Text ?? "").Trim();
        // Added spaces alone don't redraw, because the trimmed text is compared.
        if (wanted == _wanted) return;
        _wanted = wanted;
        _drawn = ""; Draw();
    }

    /// <summary>Filter, sort, search and add buttons for the header's right side.</summary>
    private Control Tools()
    {
        // Text next to the icon is accent when on, and the same color as it is when not, rather than one border there or not.
        foreach (var same in new[] { _filter, _unlook })
            same.Styles.Add(new Style(x => x.OfType<Button>().Class("on").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("AccentPickBrush")),
                    new Setter(ContentPresenter.BorderBrushProperty, new DynamicResourceExtension("SystemAccentColor")),
                },
            });

        _filter.Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { Icons.Ink("\uECFA", 14), _filterWord } };
        _unlook.Click += (_, _) => { _narrowing = Narrowing.None; Narrowed(); };

        // A chevron at the right edge tells it's a menu rather than a button you press again.
        var caret = Icons.Ink("\uE488", 12);
        caret[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSecondaryBrush");
        var arrowed = new Panel { Margin = new Thickness(10, 0, 0, 0), Children = { caret } };
        DockPanel.SetDock(arrowed, Dock.Right);
        _sort.Content = new DockPanel { Children = { arrowed, _sortWord } };

        _search.Text = _wanted;
        // Each keystroke restarts the 200 ms wait, so Searched runs only after a pause in typing.
        _search.TextChanged += (_, _) => { _searchWait.Stop(); _searchWait.Start(); };
        _searchWait.Tick += (_, _) => Searched();
        Chrome.LeaveFieldOnEnterOrEscape(_search);

        Menus();
        Say();

        _add.Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { Icons.Ink("\uE00D", 13), _addWord } };
        _add.Click += (_, _) => AddGameRequested?.Invoke();

        return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center, Children = { new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Children = { _filter, _unlook } }, _sort, _search, _add } };
    }

    /// <summary>Rebuilds both menus with words and what's on, in same languages that host's own menus use.</summary>
    private void Menus()
    {
        _ticked.Clear();
        var filtered = Menu(FilterRows());
        filtered.Opened += (_, _) => _held = true;
        // Labels held back while the menu was open are applied on close.
        filtered.Closed += (_, _) => { _held = false; Say(); };
        _filter.Flyout = filtered;
        var ordered = Menu(SortRows());
        ordered.Placement = PlacementMode.BottomEdgeAlignedLeft;
        ordered.VerticalOffset = 4;
        _sort.Flyout = ordered;
    }

    private MenuFlyout Menu(List<Control> rows)
    {
        var menu = new MenuFlyout { ItemsSource = rows };
        // Ticks are refreshed on every opening, because favorites and filters can change elsewhere
        // while the menu is closed.
        menu.Opening += (_, _) => Retick();
        return menu;
    }

    /// <summary>A menu row whose tick follows <paramref name="on"/>; pressing it runs <paramref name="pressed"/> and reticks every row.</summary>
    /// <param name="stays">Menu is left open, so you can tick more of what you're after in one stop.</param>
    private MenuItem Row(string words, Func<bool> on, Action pressed, bool stays)
    {
        var row = MenuRows.Row(words, stays);
        row.Click += (_, _) => { pressed(); Retick(); };
        _ticked.Add((row, on));
        MenuRows.Mark(row, on());
        return row;
    }

    private List<Control> FilterRows()
    {
        var rows = new List<Control>();
        foreach (var (which, word) in Narrowings)
        {
            // Separators go before Matches only and before Hidden, grouping the rows shown.
            if (which is Narrowing.Matches or Narrowing.Hidden) rows.Add(new Separator());
            // XOR toggles just this flag and leaves the other ticked filters alone.
            rows.Add(Row(which == Narrowing.Hidden ? Language.Of("Hidden", "games") : Language.Of(word), () => _narrowing.HasFlag(which), () => { _narrowing ^= which; Narrowed(); }, true));
        }
        rows.Add(new Separator());
        // How the choices above work together when more than one of them is ticked.
        rows.Add(Row(Language.Of("Match all filters"), () => !_matchAny, () => { _matchAny = !_matchAny; if (_narrowing != Narrowing.None) Narrowed(); }, true));
        return rows;
    }

    private List<Control> SortRows()
    {
        var rows = new List<Control>();
        for (var which = 0; which < Orders.Length; which++)
        {
            // The loop variable is copied so that each row's closures keep their own index rather
            // than the final value of the loop.
            var n = which;
            rows.Add(Row(Language.Of(Orders[which].Words), () => _order == n, () => Order(n), false));
        }
        rows.Add(new Separator());
        // Games you've favorited sit together at the top opening this page, no matter the order beneath them. On by default.
        rows.Add(Row(Language.Of("Favorites first"), () => FavoritesFirst, () => { FavoritesFirst = !FavoritesFirst; FavoritesChanged?.Invoke(); _drawn = ""; Draw(); }, false));
        return rows;
    }

    private void Order(int which)
    {
        if (which == _order) return;
        _order = which;
        Say();
        _drawn = ""; Draw();
    }

    private void Retick() { foreach (var (row, on) in _ticked) MenuRows.Mark(row, on()); }

    /// <summary>Whether favorited games lead the shown order. The launcher keeps it.</summary>
    public static bool FavoritesFirst { get; set; } = true;

    private void Say()
    {
        var on = Narrowings.Count(one => _narrowing.HasFlag(one.Which));
        _filterWord.Text = Language.Of("Filter") + (on > 0 ? " · " + on : "");
        _filter.Classes.Set("on", on > 0);
        _unlook.IsVisible = on > 0;
        var unlook = Language.Of("Clear filters");
        ToolTip.SetTip(_unlook, unlook);
        AutomationProperties.SetName(_unlook, unlook);
        _sortWord.Text = Language.Of(Orders[_order].Words);
        _search.PlaceholderText = Language.Of("Search");
        _addWord.Text = Language.Of("Add a game");
    }

    /// <summary>After a filter change: relabels unless the filter menu is open, reticks and redraws.</summary>
    private void Narrowed()
    {
        if (!_held) Say();
        Retick();
        _drawn = ""; Draw();
    }

    private static readonly (Narrowing Which, string Words)[] Narrowings =
    [
        (Narrowing.Favorites, "Favorites"), (Narrowing.Installed, "Installed"), (Narrowing.Saved, "Saved"),
        (Narrowing.Matches, "Matches only"), (Narrowing.Replays, "Replays"), (Narrowing.Recordings, "Recordings"), (Narrowing.Screenshots, "Screenshots"),
        (Narrowing.Hidden, "Hidden"),
    ];

    /// <summary>Whether a shelf passes the search and the ticked filters.</summary>
    private static bool Lets(GameShelf shelf)
    {
        // Hidden games stay out unless Hidden is ticked.
        if (Hidden.Contains(shelf.Game) && !_narrowing.HasFlag(Narrowing.Hidden)) return false;
        // Both the plain name and the raw title are searched, so text found in either one keeps
        // the game.
        if (_wanted.Length > 0 && !Named(shelf).Contains(_wanted, StringComparison.CurrentCultureIgnoreCase)
            && !PlayRows.GameTitle(shelf.Game).Contains(_wanted, StringComparison.CurrentCultureIgnoreCase)) return false;
        // Each ticked way to narrow is a test a shelf meets or misses: all of them must pass, or any one with Match all off.
        var tests = 0;
        var passed = 0;
        void When(Narrowing flag, Func<bool> passes) { if (_narrowing.HasFlag(flag)) { tests++; passed += passes() ? 1 : 0; } }
        When(Narrowing.Favorites, () => Favored.Contains(shelf.Game));
        When(Narrowing.Installed, () => Installed(shelf));
        When(Narrowing.Saved, () => shelf.Saved);
        When(Narrowing.Matches, () => shelf.Matches.Any());
        When(Narrowing.Replays, () => shelf.Count(FileKind.Replay) > 0);
        When(Narrowing.Recordings, () => shelf.Count(FileKind.Recording) > 0);
        When(Narrowing.Screenshots, () => shelf.Count(FileKind.Screenshot) > 0);
        // Hidden as a filter also counts as a test. With Match all on, ticking it shows only
        // hidden games.
        When(Narrowing.Hidden, () => Hidden.Contains(shelf.Game));
        // With no filter ticked every shelf passes. Otherwise it needs any one pass or all of
        // them, depending on Match all.
        return tests == 0 || (_matchAny ? passed > 0 : passed == tests);
    }

    /// <summary>Covers of the shelves that pass, in the chosen order, at the zoom's size; a line of text when none pass.</summary>
    private Control Covers(List<GameShelf> shelves, CancellationToken cancel)
    {
        WireZoom();
        var grid = new GamesParts.Columns { Least = Sizes[_size], Gap = 14, RowGap = 14, Margin = new Thickness(0, 8, 0, 0) };
        var sorted = Ordered(shelves);
        _shownGames = [.. sorted.Select(shelf => shelf.Game)];
        _orderLate = false;
        grid.Background = Brushes.Transparent;
        // Old grids stay attached to this handler until they are collected. The ReferenceEquals
        // check keeps a grid that is no longer shown from triggering a redraw.
        grid.PointerExited += (_, _) => { if (_orderLate && ReferenceEquals(_grid, grid)) { _orderLate = false; _drawn = ""; Draw(); } };
        foreach (var shelf in sorted) grid.Children.Add(_arrivals.Mark(CoverTile(shelf, cancel), "g|" + shelf.Game));
        _grid = grid;
        Control body = grid;
        // Nothing passes the search and filters.
        if (sorted.Count == 0) body = new TextBlock { Text = Language.Of(_wanted.Length > 0 && _narrowing == Narrowing.None ? "Nothing here matches that." : _narrowing == Narrowing.Favorites && Favored.Count == 0 ? "Nothing favorited yet." : "Nothing matches these filters"), Opacity = 0.66, Margin = new Thickness(0, 8, 0, 0) };
        // For a trial run: shoot the page sorted, larger and smaller.
        _drive = (shoot, pump, _) =>
        {
            var first = _order;
            // Index 1 is Name A to Z. The zoom steps +2, -4, +2 end where they started unless
            // clamping cut a step short.
            Order(1);
            pump(1500);
            shoot("games-sorted");
            Order(first);
            pump(800);
            Zoom(2);
            pump(1500);
            shoot("games-larger");
            Zoom(-4);
            pump(1500);
            shoot("games-smaller");
            Zoom(2);
            pump(800);
        };
        return body;
    }

    /// <summary>One game's cover with its star and title; clicking or pressing a key opens the game, right-click gives its menu.</summary>
    private Control CoverTile(GameShelf shelf, CancellationToken cancel)
    {
        var cover = GamesParts.Cover(shelf, 4, cancel);
        var title = Named(shelf);
        var text = new TextBlock { Text = title, FontSize = 13, Opacity = 0.92, TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 8, 0, 0) };
        PlayRows.TipWhenCut(text, text.Text);
        var star = CoverStar(shelf.Game);
        // The star is added only when the cover's child is a Panel. Otherwise the tile has no
        // star, but its menu still offers starring.
        if (cover.Child is Panel slot) slot.Children.Add(star.Control);

        var tile = new StackPanel { Children = { new GamesParts.Aspect { Ratio = 1.5, Child = cover }, text } };
        tile.PointerEntered += (_, _) => star.Hover(true);
        tile.PointerExited += (_, _) => star.Hover(false);
        HomePieces.Lift(tile, cover, () => Open(shelf.Game));
        PlayRows.Keyed(tile, () => title, () => Open(shelf.Game));
        var starring = new MenuItem { Tag = "star" };
        // Star returns true when the whole grid was redrawn. Otherwise only this cover's star icon
        // needs refreshing.
        starring.Click += (_, _) => { if (!Star(shelf.Game)) star.Redraw(); };
        tile.ContextMenu = CoverMenu(shelf.Game, starring);
        return tile;
    }

    /// <summary>A cover's right-click menu. What it offers is worked out each time it opens, from the game's launch and the current settings.</summary>
    private ContextMenu CoverMenu(string game, MenuItem starring)
    {
        var play = new MenuItem();
        var session = new MenuItem();
        var settings = new MenuItem();
        var events = new MenuItem();
        var apart = new Separator();
        var hiding = new MenuItem { Header = Language.Of(Hidden.Contains(game) ? "Show in Games" : "Hide from Games") };
        hiding.Click += (_, _) => Hide(game);
        var menu = new ContextMenu
        {
            Items =
            {
                play, session, events,
                settings,
                apart,
                starring,
                hiding,
            },
            Tag = game,
        };
        GameLaunch? launch = null;
        string? program = null;
        ReadableGame? readable = null;
        play.Click += (_, _) => launch?.Start();
        events.Click += async (_, _) =>
        {
            if (readable is null || _settings is not { } current) return;
            GameEventsCard card = new(readable, current);
            var layer = ModalLayer.For(this);
            if (layer is not null) await layer.ShowAsync(card);
            else await ModalLayer.HostAsync(card, TopLevel.GetTopLevel(this) as Window);
        };
        settings.Click += (_, _) => SettingsRequested?.Invoke(game);
        menu.Opening += (_, _) =>
        {
            // Only a start already read counts; one still being read offers nothing to play.
            var start = GameShelf.StartOfAsync(game);
            // A start still running, or one that failed, leaves both null. Play is then hidden and
            // record choices are worked out without a program.
            if (start is { IsCompletedSuccessfully: true }) (program, launch) = start.Result;
            else { program = null; launch = null; }

            play.Header = Language.Of("Play", "game");
            play.IsVisible = launch is not null;
            var list = List;
            readable = _settings is not null ? GamePage.EventGame(game, program) : null;
            session.Header = Language.Of("Record");
            IReadOnlyList<RecordWay> ways = list is null ? Array.Empty<RecordWay>() : RecordChoice.Offered(list, _settings, game, program);
            session.IsVisible = ways.Count > 0 && !GameShelf.Gone(game, list);
            // The record choices are disabled only when Limits reports None. A missing Limits
            // leaves them enabled.
            session.IsEnabled = Limits?.Invoke()?.None != true;
            var now = list is null ? RecordWay.Replays : RecordChoice.Current(list, _settings, game, program);
            session.ItemsSource = (list is null ? ways : RecordChoice.Shown(ways, now)).Select(way =>
            {
                var check = Icons.Ink("\uE460", 13);
                check.Opacity = way == now ? 1 : 0;
                var item = new MenuItem { Header = RecordChoice.Name(way), Icon = check };
                // The current way is read again at click time, and the setting is written only
                // when it differs.
                item.Click += (_, _) => { if (List is { } current && way != RecordChoice.Current(current, _settings, game, program)) RecordChoice.Set(current, _settings, game, program, way); };
                return item;
            }).ToList();
            events.Header = Language.Of("Game Events");
            events.IsVisible = readable is not null;
            settings.Header = Language.Of("Settings");
            settings.IsVisible = true;
            // The separator shows only when something visible sits above it. With settings always
            // shown, it stays visible.
            apart.IsVisible = play.IsVisible || session.IsVisible || events.IsVisible || settings.IsVisible;
            starring.Header = Language.Of(Favored.Contains(game) ? "Remove from favorites" : "Add to favorites");
            hiding.Header = Language.Of(Hidden.Contains(game) ? "Show in Games" : "Hide from Games");
        };
        return menu;
    }

    /// <summary>Hides a game from the Games page, or shows it again. Done by hand, it can be undone, and hiding says so with an Undo action.</summary>
    private void Hide(string game, bool byHand = true)
    {
        // Hidden.Remove is true when the game was hidden, so shown ends up true only when the game
        // was not hidden and has just been added. It means "now hidden", and it alone decides
        // whether the notice shows.
        var shown = !Hidden.Remove(game) && Hidden.Add(game);
        HiddenChanged?.Invoke();
        _drawn = ""; Draw();
        if (!byHand) return;
        // Undo and redo both flip the hidden state again. They pass byHand false so that replaying
        // a step never records a new undo step or raises another notice.
        var step = UndoSteps.Done(new() { Back = () => Again(() => Hide(game, false)), Forward = () => Again(() => Hide(game, false)) });
        // The notice with Undo appears only when this call hid the game, not when it showed it
        // again.
        if (shown) Notice?.Invoke(new() { Title = string.Format(CultureInfo.CurrentCulture, Language.Of("{0} is hidden from Games."), GameArt.Plain(PlayRows.GameTitle(game))), Actions = [new(Language.Of("Undo"), () => UndoSteps.Back(step))] });
    }

    /// <summary>The hidden games as one string, settable for remembering between launches.</summary>
    public static string HiddenKept { get => string.Join('|', Hidden.Order(StringComparer.Ordinal)); set { Hidden.Clear(); foreach (var one in (value ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) Hidden.Add(one); } }

    /// <summary>When a game is hidden or shown again, so the launcher can keep the change.</summary>
    public event Action? HiddenChanged;

    /// <summary>A notice for whoever holds the title bar to show.</summary>
    public event Action<Notice>? Notice;

    /// <summary>Runs a change for undo or redo and redraws.</summary>
    private Task<bool> Again(Action change) { change(); _drawn = ""; Draw(); return Task.FromResult(true); }

    /// <summary>The favorite games as one string, settable for remembering between launches.</summary>
    public static string FavoritesKept { get => string.Join('|', Favored.Order(StringComparer.Ordinal)); set { Favored.Clear(); foreach (var one in (value ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) Favored.Add(one); } }

    /// <summary>When favorites or Favorites first change, so the launcher can save them without waiting for the next quit.</summary>
    public event Action? FavoritesChanged;

    private static readonly HashSet<string> Favored = new(StringComparer.Ordinal);
    private static readonly HashSet<string> Hidden = new(StringComparer.Ordinal);

    /// <summary>The trimmed search text.</summary>
    private static string _wanted = "";

    /// <summary>A cover's star, lit for favorites and otherwise shown only while the pointer is over the cover.</summary>
    private (Control Control, Action<bool> Hover, Action Redraw) CoverStar(string game)
    {
        // A dark copy under the outline, and a dark edge over the filled star, keep it readable on any cover.
        var under = Icons.Ink("\uF15C", 14);
        // This dark copy under the white outline shows only when the star isn't lit.
        under.Foreground = new SolidColorBrush(Color.FromArgb(115, 0, 0, 0));
        under.IsHitTestVisible = false;
        var star = Icons.Ink("\uF15D", 14);
        var edge = Icons.Ink("\uF15D", 14);
        edge.Foreground = new SolidColorBrush(Color.FromArgb(230, 0, 0, 0));
        edge.IsHitTestVisible = false;
        var box = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = LibraryView.StarMargin(14),
            Cursor = new Cursor(StandardCursorType.Hand),
            Children = { under, star, edge },
        };
        var over = false;
        void Redraw()
        {
            var lit = Favored.Contains(game);
            ToolTip.SetTip(star, Language.Of(lit ? "Remove from favorites" : "Add to favorites"));
            star.Text = lit ? "\uF15C" : "\uF15D";
            star.Foreground = lit ? Palette.Accent : Brushes.White;
            under.Opacity = lit ? 0 : 1;
            edge.Opacity = lit ? 1 : 0;
            // An unlit star is fully transparent unless the pointer is over the cover.
            box.Opacity = lit || over ? 1 : 0;
        }
        star.PointerPressed += (_, e) =>
        {
            // Only the left button stars. Marking the event handled keeps the press from also
            // opening the game through the tile.
            if (e.GetCurrentPoint(star).Properties.IsLeftButtonPressed)
            {
                e.Handled = true;
                if (!Star(game)) Redraw();
            }
        };
        Redraw();
        return (box, set => { over = set; Redraw(); }, Redraw);
    }

    /// <summary>Toggles a game's favorite. Done by hand, it can be undone. Redraws the covers only when the shown order changes, and not while the pointer is over them; returns whether the covers were redrawn.</summary>
    private bool Star(string game, bool byHand = true)
    {
        if (!Favored.Remove(game)) Favored.Add(game);
        FavoritesChanged?.Invoke();
        // As with hiding, undo and redo both toggle again, and byHand false keeps them from
        // stacking fresh undo steps.
        if (byHand) UndoSteps.Done(new() { Back = () => Again(() => Star(game, false)), Forward = () => Again(() => Star(game, false)) });
        // The covers are left alone when the shown order of games is unchanged. A star then only
        // needs its own icon redrawn, which the caller does when this returns false.
        if (_grid is null || Ordered(_shelves).Select(shelf => shelf.Game).SequenceEqual(_shownGames)) return false;
        // With the pointer over the covers, the new order waits until it leaves.
        if (_grid.IsPointerOver) { _orderLate = true; return false; }
        _drawn = ""; Draw();
        return true;
    }

    /// <summary>What shows in Games in the order it shows, filter menu and favorites kept at the top.</summary>
    private List<GameShelf> Ordered(List<GameShelf> shelves)
    {
        var kept = shelves.Where(Lets).ToList();
        kept.Sort(Orders[_order].By);
        // The list is already sorted, so splitting it into favorites then the rest keeps the
        // chosen order within each group.
        return FavoritesFirst ? [.. kept.Where(shelf => Favored.Contains(shelf.Game)), .. kept.Where(shelf => !Favored.Contains(shelf.Game))] : kept;
    }

    /// <summary>Whether a game has a launch, or a program that exists. A shelf whose start hasn't been read yet counts as installed.</summary>
    private static bool Installed(GameShelf shelf)
    {
        var slipped = GameShelf.StartOfAsync(shelf.Game);
        // A start still being read, failed or cancelled counts as installed. KnownLater redraws
        // once the starts finish, so the Installed filter then reflects them.
        if (!slipped.IsCompletedSuccessfully) return true;
        var (program, launch) = slipped.Result;
        return launch is not null || program is not null && File.Exists(program);
    }

    /// <summary>Waits for every shelf's start, then redraws if the Installed filter cares.</summary>
    private async void KnownLater(IEnumerable<Task> asked)
    {
        // A failed or cancelled start must not stop the redraw. Every outcome is swallowed here so
        // the check below always runs.
        try { await Task.WhenAll(asked); } catch (Exception) { }
        // Only the Installed filter depends on starts, so without it no redraw is needed.
        if (_narrowing.HasFlag(Narrowing.Installed)) { _drawn = ""; Draw(); }
    }

    private void WireZoom()
    {
        // The zoom is wired once for the view's life, even though Covers runs on every draw.
        if (_zoomWired) return;
        _zoomWired = true;
        // The second argument is how many steps the current size sits from the default index 2. At
        // the default it is 0, and at index 5 it is -3.
        new CtrlZoom(this, Zoom, () => 2 - _size);
    }

    /// <summary>Steps the cover size up or down, keeping the top cover in place.</summary>
    public void Zoom(int steps)
    {
        // The size index is held to 0..5. At 5, Zoom(2) clamps back to 5 and returns without any
        // change.
        var bigger = Math.Clamp(_size + steps, 0, Sizes.Length - 1);
        if (bigger == _size || _grid is not { } grid) return;
        // Columns can wrap into a different shape at a new size, so keep whichever cover the reader was at where it was.
        var first = grid.Children.FirstOrDefault(child => child.TranslatePoint(new Point(0, child.Bounds.Height), _scroll)?.Y > 0);
        var firstAt = first?.TranslatePoint(new Point(), _scroll)?.Y;
        _size = bigger;
        grid.Least = Sizes[bigger];
        if (first is not null && firstAt is { } was)
        {
            // Layout has to run now so that the cover's new position can be measured before the
            // scroll is corrected.
            grid.UpdateLayout();
            if (first.TranslatePoint(new Point(), _scroll) is { } now)
                _scroll.Offset = new Vector(_scroll.Offset.X, Math.Max(0, _scroll.Offset.Y + now.Y - was));
        }
    }

    /// <summary>Fresh read of folders shows covers at once, each cover's facts read as they go.</summary>
    public async void Show(SettingsModel settings)
    {
        _settings = settings;
        // A newer Show cancels any read still in flight, so an older, slower read can't overwrite
        // newer shelves.
        _reading.Cancel();
        _reading = new CancellationTokenSource();
        var cancel = _reading.Token;
        List<GameShelf> shelves;
        try { shelves = await GameShelf.ReadAsync(settings, cancel); }
        catch (Exception) { return; }
        // A cancelled read may still return normally, so the token is checked again before its
        // result is used.
        if (cancel.IsCancellationRequested) return;
        _shelves = shelves;
        Draw();
        Readings++;
        // Read each game's start, so the Installed filter can redraw once they're known.
        KnownLater(_shelves.Select(shelf => GameShelf.StartOfAsync(shelf.Game)).ToList());
    }

    /// <summary>Steps for a trial run over the covers shown: shoot, pump and the window.</summary>
    private Action<Action<string>, Action<int>, Window>? _drive;

    /// <summary>Paints the page unless it already shows the same thing.</summary>
    private void Draw()
    {
        // The key covers language, the day, theme and each game's visible facts. If nothing
        // changed it skips rebuilding. Clearing _drawn beforehand forces a rebuild.
        var said = Said(_shelves);
        if (said == _drawn) return;
        _drawn = said;
        _arrivals.Note(_shelves.Select(shelf => "g|" + shelf.Game));
        _shown.Cancel();
        _shown = new CancellationTokenSource();
        var cancel = _shown.Token;
        // The old content's thumbnails are released before it is replaced.
        if (_body.Content is Control previous) Thumbnails.LetGo(previous);
        // Covers sets a fresh trial-run routine. The empty card leaves none.
        _drive = null;
        _body.Content = _shelves.Count == 0 ? NothingCard.Middle(GamesParts.Empty(_settings, token => PageRequested?.Invoke(token)), _scroll) : Covers(_shelves, cancel);
        // TrySetResult is used because this runs on every draw, and only the first one completes
        // the task.
        _firstDrawing.TrySetResult();
    }

    /// <summary>A key of what the page shows: language, day, theme, and each game's title, last play and counts of days, files and matches.</summary>
    private static string Said(List<GameShelf> shelves)
    {
        // The day's ticks are part of the key, so after midnight the next draw rebuilds and
        // day-relative text is refreshed.
        var line = new StringBuilder(Language.Wording).Append('|').Append(DateTime.Today.Ticks).Append('|').Append(Avalonia.Application.Current?.ActualThemeVariant);
        foreach (var shelf in shelves) line.Append('|').Append(PlayRows.GameTitle(shelf.Game)).Append(shelf.Last.Ticks).Append(shelf.Days.Count).Append(shelf.Days.Sum(day => day.Files.Count)).Append(shelf.Days.Sum(day => day.Matches.Count));
        return line.ToString();
    }

    /// <summary>Opens a game's page.</summary>
    private void Open(string game) => GameRequested?.Invoke(game);

    /// <summary>
    /// Each value is a distinct bit, so filters combine with | and ^ and can be tested with
    /// HasFlag.
    /// </summary>
    [Flags]
    private enum Narrowing
    {
        None = 0,
        Favorites = 1,
        Installed = 2,
        Matches = 4,
        Replays = 8,
        Recordings = 16,
        Screenshots = 32,
        Saved = 64,
        Hidden = 128,
    }
}
