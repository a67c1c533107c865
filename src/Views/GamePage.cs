/*
 * Builds and keeps current the page for a single game: a header with a back button, a title and a
 * crumb, a body drawn from the game's shelf of days, and a row of filter buttons for its matches.
 * Drawing is keyed. Said folds every input into one string, and Draw skips the work when that
 * string equals the last one, so Learn, Following and Relabel clear _drawn first to force a
 * redraw. After the first drawing, a newer page is built through a callback and swapped in only if
 * no later drawing has cancelled it. The filter row keeps each game's choices in Filters, and
 * Refiltered, SayFilter and Retick keep its menu ticks, button titles and list refresh in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Garmeza.Gui.Settings;
using Button = Avalonia.Controls.Button;
using Image = Avalonia.Controls.Image;

namespace Garmeza.Gui.Views;

/// <summary>
/// One game's page: its days of recordings and matches, a back control beside the title, and a
/// filter row for the matches.
/// </summary>
public sealed partial class GamePage : UserControl, IHeaderTools, IDrawnLater, IKeepsPlace, IPaneRoom
{
    GameBanner? _banner;
    IReadOnlyList<GameShelf>? _read;
    /// <summary>
    /// Scrolls vertically only; with the horizontal bar disabled, the content is sized to the
    /// viewport's width.
    /// </summary>
    readonly ScrollViewer _scroll = new() { Classes = { "rows", "foot" }, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    readonly ContentControl _body = new();
    readonly Border _behind = new(){ Background = Brushes.Transparent };
    readonly ContentControl _backdrop = new();
    readonly BackToTop _back;
    readonly LibraryView _menus = new();
    readonly FilePicks _picks;
    readonly FilePicks _panePicks;
    FileActions? _actions;
    SettingsModel? _settings;
    /// <summary>Cancels the finish of an older drawing: a fresh list must not be overtaken by the one still going.</summary>
    CancellationTokenSource? _shown;
    /// <summary>What the page was last drawn for — see <see cref="Said"/>.</summary>
    string _drawn = "";
    /// <summary>Says when something is first on screen.</summary>
    TaskCompletionSource _firstDrawing = new();
    CancellationTokenSource? _reading;
    GameLaunch? _launch;
    string? _program;
    bool _startKnown;
    /// <summary>
    /// What the capture host said last (<see cref="Following"/>) — compared with <see cref="_program"/>
    /// for <see cref="Active"/>.
    /// </summary>
    string _capturing = "";

    readonly Arrivals _arrivals = new();
    readonly TextBlock _title = new()
    {
        FontSize = 15,
        FontWeight = FontWeight.SemiBold,
        Background = Brushes.Transparent,
    };
    /// <summary>The back control, the title and the crumb. Null before <see cref="BuildTitle"/>.</summary>
    Control? _header;
    readonly TextBlock _crumbName = new()
    {
        FontSize = 12,
        FontWeight = FontWeight.SemiBold,
        Foreground = Palette.TextSecondary,
        MaxWidth = CrumbName,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };
    readonly StackPanel _crumb = new()
    {
        Orientation = Orientation.Horizontal,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new(9, 0, 0, 0),
    };
    /// <summary>The place the back control returns to; <see cref="BackTo"/> moves it.</summary>
    string _place = "Games";
    /// <summary>
    /// Started on the UI thread by MatchesChanged and ticks 80 ms after starting.
    /// </summary>
    readonly DispatcherTimer _settle = new() { Interval = TimeSpan.FromMilliseconds(80) };
    Button? _backButton;

    Action<Action<string>, Action<int>, Window>? _drive;
    IReadOnlyList<MatchFilter.Kind>? _kinds;
    /// <summary>Says the list again; <see cref="Refiltered"/> does it.</summary>
    Action? _refilter;
    /// <summary>A menu of the filter row is open — kept until it shuts, then the filter is said once.</summary>
    bool _filterHeld;
    /// <summary>The value menus' ticks, marked again whenever a menu opens.</summary>
    readonly List<(MenuItem Item, Func<bool> Checked)> _kindTicks = [];
    /// <summary>This list's filter row. Null when there are no kinds to filter by.</summary>
    KindsRow? _kindButtons;
    /// <summary>Each word's kind · its button · its shown words — for saying the filter again.</summary>
    readonly List<(MatchFilter.Kind Kind, Button Button, TextBlock Title)> _kindWords = [];
    /// <summary>Clear filters — hidden while nothing is on.</summary>
    Button? _kindsClear;
    List<string>? _matchesShown;
    readonly Dictionary<string, DateTime> _heldUntil = [];
    Control? _bannerPlace;
    bool _darkGround;
    bool _overArt;
    Panel? _main;
    readonly Grid _grid = new();
    readonly MatchPane _pane = new();
    readonly Border _paneHost = new() { Width = 0 };
    bool _paneOpen;
    bool _paneClosing;
    string? _paneKey;
    PlayEntry? _paneRow;
    CancellationTokenSource? _paneShown;
    Action? _stopPane;
    double _paneMade;
    readonly OpenMarks _openMarks = new();
    (string File, PlayEntry Entry, Vector Offset)? _kept;
    double _openWidth;
    double _shutMade;
    bool _paneOver;
    Border? _paneFrame;
    bool _noRoom;
    bool _paned;
    Border? _revealSpacer;
    double _revealRoom;
    bool _toRest;
    DayRun? _run;
    /// <summary>Which tab this page is showing.</summary>
    string _tab = "matches";
    string? _tabGame;
    Border? _tabs;
    double _tabsTop;
    bool _stickWired;
    Control? _tabsGlass;
    readonly Dictionary<string, double> _tabPlaces = [];
    Action? _floorTabs;
    double _tabsFloor;
    List<string>? _tabKeys;
    int _tabLanding = 4;

    /// <summary>
    /// Gives the bitmap only when the task has already completed successfully; a task still
    /// running, faulted or cancelled yields null, so the caller neither blocks on it nor rethrows
    /// from it.
    /// </summary>
    static Bitmap? Done(Task<Bitmap> task)
    {
        if (!task.IsCompletedSuccessfully)
            return null;
        return task.Result;
    }

    /// <summary>The page's own picture and its key, only once it has been read.</summary>
    static (Bitmap, string)? Done(Task<(Bitmap, string)?> task) => task.IsCompletedSuccessfully ? task.Result : null;

    /// <summary>
    /// Builds the logo from the trimmed mark: uniform scaling that only ever shrinks, anchored
    /// bottom-left, high-quality interpolation, and the title as its accessible name.
    /// </summary>
    internal static Control BannerLogo(Bitmap mark, string title)
    {
        var logo = new Image
        {
            Source = Trimmed(mark),
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        RenderOptions.SetBitmapInterpolationMode(logo, BitmapInterpolationMode.HighQuality);
        AutomationProperties.SetName(logo, title);
        return logo;
    }

    /// <summary>The mark without its transparent edges; the mark itself when there is nothing to trim.</summary>
    static IImage Trimmed(Bitmap mark)
    {
        try
        {
            // Copies every pixel into a managed array at 4 bytes per pixel, with alpha in the
            // fourth byte; the array is pinned only for the copy and is freed in finally even if
            // CopyPixels throws.
            var size = mark.PixelSize;
            int stride = size.Width * 4;
            var pixels = new byte[stride * size.Height];
            var pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                mark.CopyPixels(new PixelRect(size), pin.AddrOfPinnedObject(), pixels.Length, stride);
            }
            finally
            {
                pin.Free();
            }

            // The bounds start inverted (left and top at the far edges, right and bottom at -1),
            // so the first visible pixel sets all four.
            int left = size.Width, top = size.Height, right = -1, bottom = -1;
            for (int y = 0; y < size.Height; y++)
            {
                for (int x = 0; x < size.Width; x++)
                {
                    // A pixel counts as visible only when its alpha is above 10, so a
                    // near-transparent fringe is trimmed away as well.
                    if (pixels[y * stride + x * 4 + 3] > 10)
                    {
                        left = Math.Min(left, x);
                        top = Math.Min(top, y);
                        right = Math.Max(right, x);
                        bottom = Math.Max(bottom, y);
                    }
                }
            }

            // Crops only when something was visible and the bounds are smaller than the whole
            // image; e.g. a 100×50 mark whose visible pixels span x 10..89 and y 5..44 gives the
            // rectangle (10, 5, 80, 40). A fully transparent mark leaves right at -1, below left,
            // and is returned as it is.
            if (right >= left && (left != 0 || top != 0 || right != size.Width - 1 || bottom != size.Height - 1))
                return new CroppedBitmap(mark, new PixelRect(left, top, right - left + 1, bottom - top + 1));
            return mark;
        }
        catch (Exception)
        {
            // Any failure while reading the pixels falls back to the untrimmed mark.
            return mark;
        }
    }

    /// <summary>
    /// Takes the width plus 36, capped at 1038, and divides it by the constant; it then limits that
    /// to 60% of seen when seen is known, keeps it at 160 or more, and floors it. For width 964 and
    /// seen 500: min(1000, 1038) / 3.0968 ≈ 322.9, then min(322.9, 300) = 300. With seen 0 the same
    /// width gives 322, and a width of 1200 hits the cap and gives 335.
    /// </summary>
    internal static double PaneEdge(double width, double seen)
    {
        double edge = Math.Min(width + 36, 1038) / 3.096774193548387;
        return Math.Floor(Math.Max(160, seen > 0 ? Math.Min(edge, seen * 0.6) : edge));
    }

    /// <summary>
    /// Forty percent of the edge, kept between 110 and 240: an edge of 300 gives 120, an edge of
    /// 200 gives 110, and 700 gives 240.
    /// </summary>
    internal static double LogoTallest(double edge)
    {
        return Math.Clamp(edge * 0.4, 110, 240);
    }

    public event Action<string, DateTime?>? HistoryRequested;
    public event Action<string>? RevealRequested;
    public event Action? BackRequested;
    public event Action<string>? SettingsRequested;

    public GameListModel? List { get; set; }
    public Func<EncoderLimits>? Limits { get; set; }
    public BackToTop TopOfList => _back;
    public string? Game { get; private set; }
    public GameShelf? Shelf { get; private set; }
    public int Drawings { get; private set; }
    public Task Drawn => _firstDrawing.Task;

    /// <summary>
    /// Passes the actions to the shared menus too; Hands wires those menus only once both actions
    /// and settings are set.
    /// </summary>
    public void Use(FileActions actions)
    {
        _actions = actions;
        _menus.Use(actions);
    }

    public void Show(SettingsModel settings, string game, GameShelf? shelf)
    {
        Show(game, settings, true, shelf);
    }

    /// <summary>
    /// Reads the game's program and launch in the background, and redraws only on the first read or
    /// when either value differs from what was known.
    /// </summary>
    async Task Learn(string game)
    {
        var (program, launch) = await GameShelf.StartOfAsync(game);
        // The page may have moved to another game during the await, so an answer for the old game
        // is dropped.
        if (game != Game)
            return;
        bool changed = !_startKnown || _program != program || _launch != launch;
        _startKnown = true;
        _program = program;
        _launch = launch;
        if (changed)
        {
            // Clearing the key forces Draw past its same-key check; a changed program alters the
            // key only through Active.
            _drawn = "";
            Draw();
        }
    }

    /// <summary>
    /// True only when both the page's program and the capture host's program are known and equal,
    /// ignoring case, so "game.exe" matches "GAME.EXE".
    /// </summary>
    bool Active => _program != null && _capturing.Length > 0 && string.Equals(_program, _capturing, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Records what the capture host follows, and redraws only when that flips whether this game is
    /// active, not on every change of program.
    /// </summary>
    public void Following(string program)
    {
        if (program == _capturing)
            return;
        bool was = Active;
        _capturing = program;
        if (Active != was)
        {
            _drawn = "";
            Draw();
        }
    }

    /// <summary>
    /// The prefixes keep file paths and match ids apart in the arrivals Draw notes, so a path equal
    /// to an id is not taken for the same item.
    /// </summary>
    static string FileWord(SavedFile file)
    {
        return "f|" + file.Path;
    }

    static string MatchWord(MatchSummary match)
    {
        return "m|" + match.Id;
    }

    /// <summary>
    /// Draws only when Shelf and settings are both set and the key from Said has changed.
    /// </summary>
    void Draw()
    {
        var shelf = Shelf;
        if (shelf == null || _settings == null)
            return;
        string said = Said(shelf);
        if (said == _drawn)
            return;
        _drawn = said;
        // Every file and match of every day is noted by its prefixed word before the page is
        // built.
        _arrivals.Note(shelf.Days.SelectMany(day => day.Files.Select(FileWord).Concat(day.Matches.Select(MatchWord))));
        // Cancels the previous drawing's token, so a slower earlier build cannot replace this one
        // when it finishes.
        _shown.Cancel();
        _shown = new CancellationTokenSource();
        var cancel = _shown.Token;
        _drive = null;
        // With nothing shown yet, the page is built and set at once and the first-drawing task
        // completes; TrySetResult leaves that task unchanged on any later call.
        if (_body.Content is not Control old)
        {
            _backdrop.Content = null;
            _body.Content = Page(shelf, Hands(), cancel, null);
            Drawings++;
            _firstDrawing.TrySetResult();
            return;
        }
        // Later drawings keep the old content on screen until the new page is made. The callback
        // swaps it in only if this drawing is still current and not already shown, and it lets go
        // of the old content's thumbnails first.
        Page(shelf, Hands(), cancel, made =>
        {
            if (cancel.IsCancellationRequested || _body.Content == made)
                return;
            Thumbnails.LetGo(old);
            _body.Content = made;
        });
        // Counts every drawing started, including ones that are cancelled later.
        Drawings++;
    }

    /// <summary>Everything a drawing depends on, as one key: the same key draws the same page.</summary>
    string Said(GameShelf shelf)
    {
        // The key joins wording, today's date, theme, game, launch target, activity and the tab
        // setting, so a change of language, theme or day redraws the page even with the same
        // shelf.
        var said = new StringBuilder(Language.Wording)
            .Append('|').Append(DateTime.Today.Ticks)
            .Append('|').Append(Application.Current?.ActualThemeVariant)
            .Append('|').Append(shelf.Game)
            .Append('|').Append(_launch?.Target)
            .Append('|').Append(Active)
            .Append('|').Append(FileKinds.OneTab(_settings));
        foreach (var day in shelf.Days)
        {
            // For each day it adds the start ticks, then directly the file count, then every match
            // version; e.g. two files and matches at versions 3 and 5 add the ticks, then 2, then
            // "3,5".
            said.Append('|').Append(day.Start.Ticks).Append(day.Files.Count)
                .Append(string.Join(",", day.Matches.Select(match => match.Version)));
            // Hashes the paths (ignoring case) and versions of the day's files, so renaming or
            // updating a file changes the key without writing every path into it. HashCode values
            // are seeded per process, so the key can only be compared within one run.
            var files = new HashCode();
            foreach (var file in day.Files)
            {
                files.Add(file.Path, StringComparer.OrdinalIgnoreCase);
                files.Add(file.Version);
            }
            said.Append('#').Append(files.ToHashCode());
        }
        return said.ToString();
    }

    PlayHands Hands()
    {
        // The shared menus are set up only when both actions and settings are present; otherwise
        // the menu, the menu callback and the picks passed on are null.
        bool menus = _actions != null && _settings != null;
        if (menus)
        {
            // The refresh callback reads _settings when it runs and shows the current Game again
            // without a shelf.
            _menus.ShowOnly(_settings, () =>
            {
                var settings = _settings;
                if (settings != null)
                    Show(settings, Game, null);
            }, path => RevealRequested?.Invoke(path));
        }
        // Playing passes the file together with the paths of the whole order it was picked from;
        // without actions, stars fall back to Favorites.Load(null).
        return new PlayHands(
            (file, order) => _actions?.Play(new Opening(file.Path, order.Select(one => one.Path).ToList())),
            file => _actions?.Edit(new Opening(file.Path)),
            path => RevealRequested?.Invoke(path),
            _actions?.Stars ?? Favorites.Load(null),
            _settings,
            menus ? _menus.BorrowedMenu : null,
            menus ? (SavedFile file, IReadOnlyList<SavedFile> order) => _picks.MenuOn(file, order) : null,
            menus ? _picks : null,
            null);
    }

    /// <summary>
    /// Hides the crumb by opacity, so it keeps its space in the header and nothing beside it
    /// shifts.
    /// </summary>
    void Crumb(bool shown)
    {
        _crumb.Opacity = shown ? 1 : 0;
    }

    public Control? HeaderTitle => _header;

    /// <summary>
    /// Sets where the back control returns to and shows that place, in the current language, as the
    /// title.
    /// </summary>
    public void BackTo(string place)
    {
        _place = place;
        _title.Text = Language.Of(place);
    }

    /// <summary>
    /// Posts to the UI thread, so the settle timer is started there whichever thread reports the
    /// change.
    /// </summary>
    void MatchesChanged()
    {
        Dispatcher.UIThread.Post(() => _settle.Start());
    }

    /// <summary>
    /// Clears every stored filter, says the title, font and the back control's tip and name again
    /// in the current wording and display, and redraws by clearing the key.
    /// </summary>
    void Relabel()
    {
        Filters.Clear();
        _title.Text = Language.Of(_place);
        if (Display.On)
            _title.FontFamily = _crumbName.FontFamily = Display.Family(Display.Kind.Heading);
        if (_backButton is { } back)
        {
            ToolTip.SetTip(back, Language.Of("Back"));
            AutomationProperties.SetName(back, Language.Of("Back"));
        }
        _drawn = "";
        Draw();
    }

    public Control? HeaderTools => null;

    /// <summary>
    /// Builds the header: a 28 by 28 bare back button that raises BackRequested, the title, and the
    /// crumb, which holds a dimmed separator icon and then the crumb name.
    /// </summary>
    void BuildTitle()
    {
        var back = Chrome.IconButton("\uE115", Language.Of("Back"), 16);
        _backButton = back;
        back.Classes.Add("bare");
        back.Width = 28;
        back.Height = 28;
        back.Padding = default;
        back.HorizontalContentAlignment = HorizontalAlignment.Center;
        back.VerticalContentAlignment = VerticalAlignment.Center;
        back.Click += (_, _) => BackRequested?.Invoke();

        var line = Icons.Ink("\uE48E", 12, null);
        line.Opacity = 0.66;
        _crumb.Children.Add(line);
        _crumb.Children.Add(_crumbName);
        Display.OnMiddle(_title);
        Display.OnMiddle(_crumbName);

        _header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Children = { back, _title, _crumb },
        };
        WindowDecorationProperties.SetElementRole(_header, WindowDecorationsElementRole.User);
    }

    /// <summary>
    /// Creates an empty filter the first time the current game is asked for and stores it in
    /// Filters, so later reads for that game return the same filter.
    /// </summary>
    MatchFilter Filter
    {
        get
        {
            if (!Filters.TryGetValue(Game, out var filter))
                Filters[Game] = filter = new MatchFilter();
            return filter;
        }
    }

    /// <summary>
    /// The added style takes effect only while the button carries the "on" class, and it colours
    /// the content presenter from theme resources; dynamic resources keep those colours following
    /// theme changes.
    /// </summary>
    static void Accented(Button button)
    {
        var style = new Style(x => x.OfType<Button>().Class("on").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"));
        style.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("AccentPickBrush")));
        style.Setters.Add(new Setter(ContentPresenter.BorderBrushProperty, new DynamicResourceExtension("SystemAccentColor")));
        button.Styles.Add(style);
    }

    /// <summary>
    /// Rebuilds the filter row from the shelf's matches. The tick and word lists are cleared first
    /// because each build adds its own entries. With no kinds, the row and the clear button stay
    /// null, so SayFilter and ShowFilter skip them.
    /// </summary>
    void Refilters(GameShelf shelf)
    {
        _kinds = MatchFilter.KindsOf(shelf.Matches);
        Filter.Keep(_kinds);
        _kindTicks.Clear();
        _kindWords.Clear();
        _kindButtons = null;
        _kindsClear = null;
        if (_kinds.Count == 0)
            return;

        var row = new KindsRow
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new(0, 5, 0, 0),
        };
        foreach (var kind in _kinds)
        {
            var title = new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            var chevron = Icons.Ink("\uE488", 10, null);
            chevron.Margin = new(6, 0, 0, 0);
            chevron.Opacity = 0.8;
            // The chevron docks right and the title, as the last child, fills what is left, so a
            // long title trims with an ellipsis before the chevron.
            DockPanel.SetDock(chevron, Dock.Right);
            var button = new Button
            {
                Height = 28,
                Padding = new(10, 0, 8, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                Content = new DockPanel { Children = { chevron, title } },
            };
            Accented(button);
            // ToList runs the lazy ValueRows now, so each value's tick is registered in _kindTicks
            // when the row is built, not when the menu first opens.
            button.Flyout = Menu(ValueRows(kind).Cast<Control>().ToList());
            _kindWords.Add((kind, button, title));
            row.Children.Add(button);
        }

        var clear = new Button
        {
            Width = 28,
            Height = 28,
            Padding = default,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = Icons.Ink("\uE6D3", 11, null),
        };
        // The clear button always carries "on"; SayFilter hides it while no filter value is set.
        clear.Classes.Add("on");
        Accented(clear);
        clear.Click += (_, _) => ClearFilter();
        _kindsClear = clear;
        row.Children.Add(clear);
        _kindButtons = row;
    }

    /// <summary>A kind's values as ticked rows: a click turns a value on or off and says the list again.</summary>
    IEnumerable<MenuItem> ValueRows(MatchFilter.Kind kind)
    {
        foreach (var value in kind.Values)
        {
            // Each row shows the value's label followed by its count, e.g. "Ranked · 12".
            var row = MenuRows.Row($"{value.Label} · {value.Count}", true);
            // A click flips the value and goes through Refiltered, so the list updates at once
            // while the button titles wait for the menu to close.
            row.Click += (_, _) =>
            {
                Filter.Flip(kind.Key, value.Key);
                Refiltered();
            };
            _kindTicks.Add((row, () => Filter.IsOn(kind.Key, value.Key)));
            yield return row;
        }
    }

    MenuFlyout Menu(List<Control> rows)
    {
        // Ticks are marked again on opening, so they reflect changes made elsewhere, such as by
        // the clear button. While the menu is open, _filterHeld holds back the button titles, and
        // closing says them once.
        var menu = new MenuFlyout { ItemsSource = rows };
        menu.Opening += (_, _) => Retick();
        menu.Opened += (_, _) => _filterHeld = true;
        menu.Closed += (_, _) =>
        {
            _filterHeld = false;
            SayFilter();
        };
        return menu;
    }

    void Retick()
    {
        foreach (var (item, ticked) in _kindTicks)
            MenuRows.Mark(item, ticked());
    }

    /// <summary>
    /// Labels each kind's button by how many of its values are on: none gives the kind's name, one
    /// gives that value's label, and more give the name with the count, e.g. "Map · 3". If one is
    /// on but no value is found on, the name is shown.
    /// </summary>
    void SayFilter()
    {
        foreach (var (kind, button, title) in _kindWords)
        {
            int on = Filter.CountOf(kind.Key);
            string name = Language.Of(kind.Title);
            var only = on == 1 ? kind.Values.FirstOrDefault(value => Filter.IsOn(kind.Key, value.Key)) : null;
            if (only != null)
                title.Text = only.Label;
            else
                title.Text = on > 1 ? name + " · " + on : name;
            button.Classes.Set("on", on > 0);
            AutomationProperties.SetName(button, name);
        }
        if (_kindsClear is { } clear)
        {
            string clearing = Language.Of("Clear filters");
            // The clear button is visible only while at least one value is on.
            clear.IsVisible = Filter.Count > 0;
            ToolTip.SetTip(clear, clearing);
            AutomationProperties.SetName(clear, clearing);
        }
        ShowFilter();
    }

    /// <summary>
    /// The row shows only on the matches tab, when there are kinds to filter by and the tabs have
    /// been built.
    /// </summary>
    void ShowFilter()
    {
        if (_kindButtons is { } row)
            row.IsVisible = _tab == "matches" && _kinds.Count > 0 && _tabs != null;
    }

    void Refiltered()
    {
        // While a menu is held open, the titles are left to its Closed handler; the ticks and the
        // list are updated either way.
        if (!_filterHeld)
            SayFilter();
        Retick();
        _refilter?.Invoke();
    }

    void ClearFilter()
    {
        // Clearing from the button says the filter straight away, since no menu is held open to do
        // it later.
        Filter.Clear();
        SayFilter();
        Retick();
        _refilter?.Invoke();
    }
}
