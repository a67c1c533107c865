/*
 * Avalonia headless tests build the program's games list, game page, Home, picker, events card and
 * rule list over files made in a fresh temporary folder. The constructor points the static folders
 * at that folder and loads settings whose storage directories lie inside it. Dispose closes any
 * shown window, puts XDG_DATA_HOME and Motion back, and deletes the folder. Tests write clips,
 * shots and match files, show a view, then poll with Until while pumping the UI dispatcher until
 * the view's reading settles. The class sets static members and process environment variables, so
 * it sits in the "games" xUnit collection, whose classes never run in parallel with each other.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Settings;
using Garmeza.Gui.Views;

namespace Garmeza.Gui.Tests;

// The games list, the game page, the side pane and Home, as the program builds them, over files made here.
[Collection("games")]
public class GamesViewTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, named with this
    /// prefix.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("garmeza-games-").FullName;
    readonly SettingsModel _settings = new();
    /// <summary>
    /// The value from before the test, restored in Dispose; if it was unset this is null, and
    /// setting null removes the variable again.
    /// </summary>
    readonly string? _data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    /// <summary>
    /// Set by Shown or by a test that uses FirstStart, so Dispose can close it; it stays null when
    /// nothing was shown.
    /// </summary>
    Window? _window;

    public GamesViewTests()
    {
        // Nothing of this machine's own launchers, matches or files: only what the test makes.
        InstalledGames.Home = _dir;
        // A static flag, so it is reset for each test in case an earlier one changed it.
        LeaguePictures.Chosen = false;
        Matches.Folder = Path.Combine(_dir, "matches");
        // Made only creates folders for files it writes, so the match folder must exist before
        // Match writes into it.
        Directory.CreateDirectory(Matches.Folder);
        // Replays and recordings share "videos" and screenshots go to "shots", which is why Made
        // writes to "videos/<game>/…" and "shots/…"; the quick setting listed here is the chip
        // that A_quick_setting_chip_changes_its_setting looks up by its Tag.
        _settings.Load($"[storage]\nreplay_directory={_dir}/videos\nrecording_directory={_dir}/videos\nscreenshot_directory={_dir}/shots\n[window]\nquick_settings=audio.enabled\n");
    }

    public void Dispose()
    {
        // Null when the test showed no window.
        _window?.Close();
        // FirstStart and some tests change this variable for the whole process.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
        // Undoes FirstStart's "false" and is the same value the match test sets so its close slide
        // runs.
        Motion.Use("");
        // Recursive, so the videos, shots, matches and local folders go too.
        Directory.Delete(_dir, true);
    }

    /// <summary>The program's window as a first start has it: no size saved (its own files under <paramref name="dir"/>), no service.</summary>
    internal static MainWindow FirstStart(string dir)
    {
        // An empty data folder, so no saved window size is found and the window opens as on a
        // first start.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(dir, "local"));
        // The socket folder is inside dir, where nothing listens, so the window runs without a
        // service.
        SocketTransport.Folder = dir;
        // With motion off, growth for a pane ends at once, which the width checks straight after a
        // click rely on.
        Motion.Use("false");
        var window = new MainWindow();
        // It opens at a real size, which a pane's growth is measured from and a close keeps.
        Assert.Equal((window.MinWidth, window.MinHeight), (window.Width, window.Height));
        window.Show();
        // Runs the queued layout and loading jobs so the window is drawn before the caller looks
        // at it.
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>
    /// Fails the test, rather than returning null, when the page host holds any other kind of page.
    /// </summary>
    internal static T Page<T>(MainWindow window) => Assert.IsType<T>(window.FindControl<ContentControl>("PageHost")!.Content);

    /// <summary>A left click in the middle of <paramref name="target"/>, as the pointer gives it.</summary>
    internal static void Click(Window window, Control target)
    {
        // Bounds is in the parent's coordinates, so Center minus Position is the centre in the
        // control's own coordinates: a control at (100, 40) sized 80×20 has Center (140, 50),
        // giving (40, 10), which is then moved into window coordinates.
        var at = target.TranslatePoint(target.Bounds.Center - target.Bounds.Position, window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        // Lets the click's handlers finish before the caller checks what it did.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Creates any missing parent folders, writes the file and sets its UTC write time; the full
    /// path comes back so tests can check that the file exists or compare it with what an action
    /// was given.
    /// </summary>
    string Made(string relative, DateTime written)
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, [0, 1, 2, 3]);
        File.SetLastWriteTimeUtc(path, written);
        return path;
    }

    /// <summary>
    /// The tests pass UtcNow-based times, so the offset is zero and this is plain Unix
    /// milliseconds.
    /// </summary>
    static long Ms(DateTime time) => new DateTimeOffset(time).ToUnixTimeMilliseconds();

    /// <summary>A League match around the clip written at <paramref name="at"/>.</summary>
    void Match(string id, DateTime at) => File.WriteAllText(Path.Combine(Matches.Folder, id + ".json"), $$"""
        { "id": "{{id}}", "game": "lol", "result": "win", "mode": "CLASSIC", "length": 1500,
          "started": {{Ms(at.AddMinutes(-20))}}, "ended": {{Ms(at.AddMinutes(2))}},
          "players": [ { "me": true, "champion": "Ahri", "key": "Ahri", "team": "ORDER", "kills": 7, "deaths": 1, "assists": 9 },
                       { "champion": "Zed", "key": "Zed", "team": "CHAOS", "kills": 1, "deaths": 7, "assists": 0 } ] }
        """);

    T Shown<T>(T view) where T : Control
    {
        // A fixed size, so layout does not depend on the control's own measure.
        _window = new Window { Width = 1300, Height = 900, Content = view };
        _window.Show();
        Dispatcher.UIThread.RunJobs();
        return view;
    }

    /// <summary>
    /// Checks before each wait, so a condition already true costs no delay; at most 200 tries of 25
    /// ms, about five seconds.
    /// </summary>
    static async Task Until(Func<bool> done)
    {
        for (var tries = 0; tries < 200 && !done(); tries++)
        {
            await Task.Delay(25);
            Dispatcher.UIThread.RunJobs();
        }
        // Checked once more after the last try, so a timeout fails here with the condition's final
        // value.
        Assert.True(done());
    }

    /// <summary>
    /// Null texts become empty and are dropped with the other empty ones.
    /// </summary>
    static IEnumerable<string> Words(Visual root) =>
        root.GetVisualDescendants().OfType<TextBlock>().Select(block => block.Text ?? "").Where(text => text.Length > 0);

    [AvaloniaFact]
    public async Task The_games_list_shows_a_cover_for_each_recorded_game()
    {
        var now = DateTime.UtcNow;
        // One game known only by a video and another only by a screenshot; both must get a shelf.
        Made("videos/Game A/a.mp4", now.AddHours(-2));
        Made("shots/Game B/b.png", now.AddHours(-1));
        var view = Shown(new GamesView());
        view.Show(_settings);
        // At least one full reading of the folders has ended.
        await Until(() => view.Readings > 0);
        // The names are filtered by whether a shelf exists, so a failure shows which game is
        // missing.
        Assert.Equal(["Game A", "Game B"], new[] { "Game A", "Game B" }.Where(game => view.ShelfOf(game) is not null));
        // Compared without case, so the title passes however its letters are cased.
        Assert.Contains(Words(view), word => word.Contains("GAME A", StringComparison.OrdinalIgnoreCase));
    }

    [AvaloniaFact]
    public async Task The_game_page_lists_its_match_with_the_clip_that_recorded_it()
    {
        var at = DateTime.UtcNow.AddHours(-3);
        Made("videos/League of Legends/a.mp4", at);
        Match("EUW1_9", at);
        // From the games list of the program's window, as a first start has it.
        var window = FirstStart(_dir);
        _window = window;
        // Control+3 is expected to switch to the games list; the next line fails if it does not.
        window.KeyPress(Key.D3, RawInputModifiers.Control, PhysicalKey.Digit3, "3");
        var games = Page<GamesView>(window);
        games.Show(_settings);
        await Until(() => games.ShelfOf("League of Legends") is not null);
        // The first TextBlock with exactly the game's name is the one clicked.
        Click(window, games.GetVisualDescendants().OfType<TextBlock>().First(block => block.Text == "League of Legends"));
        var page = Page<GamePage>(window);
        page.Show(_settings, "League of Legends", null);
        // Read, and drawn whole: the head with the game's name is made once its art is settled.
        await Until(() => page.Shelf is { Saved: true } && Words(page).Any(word => word.Contains("League of Legends", StringComparison.OrdinalIgnoreCase)));
        // Only one match file was written, so exactly one match must be found.
        var match = Assert.Single(page.Shelf!.Matches);
        Assert.Equal("EUW1_9", match.Id);
        // One clip in the game's folder, so one file.
        Assert.Single(page.Shelf.Files);
        // A click on its card opens the match's drawer in the page's side pane; the window grows for it.
        var width = window.Width;
        Click(window, page.GetVisualDescendants().OfType<TextBlock>().First(block => block.Text == "Victory"));
        Assert.Equal(PaneOver.Room, page.SideRoom);
        // The window grows by exactly the pane's room.
        Assert.Equal(width + PaneOver.Room, window.Width);
        // The drawer is whole in the pane, not cut at its right edge.
        var drawer = page.GetVisualDescendants().OfType<MatchPane>().Single();
        // Equal widths mean the pane's holder does not clip the drawer.
        Assert.Equal(drawer.Bounds.Width, ((Control)drawer.Parent!).Bounds.Width);
        // Its card pressed while the drawer's close slide runs turns the drawer back, still filled.
        Motion.Use("");
        page.ClosePane();
        // The nearest focusable ancestor of the result text is taken as the card, since Enter goes
        // to it.
        var card = page.GetVisualDescendants().OfType<TextBlock>().First(block => block.Text == "Victory").GetVisualAncestors().OfType<Control>().First(one => one.Focusable);
        card.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        // Two "Victory" texts, one on the card and one in the reopened drawer.
        Assert.Equal(2, Words(page).Count(word => word == "Victory"));
    }

    [AvaloniaFact]
    public void A_match_is_drawn_as_chip_sheet_and_board()
    {
        var at = DateTime.UtcNow.AddHours(-1);
        Match("EUW1_7", at);
        // The match folder is new for this test, so Single holds.
        var match = Matches.Load().All.Single();
        // Body may give null, and a plain Panel takes its place so the StackPanel gets a child
        // either way.
        var board = Shown(new StackPanel { Children = { MatchPanel.Board(match), MatchSheet.Body(match) ?? new Panel() } });
        // Both players' champions must be drawn, one from each team.
        Assert.Contains(Words(board), word => word.Contains("Ahri", StringComparison.OrdinalIgnoreCase));
        Assert.Contains(Words(board), word => word.Contains("Zed", StringComparison.OrdinalIgnoreCase));
    }

    [AvaloniaFact]
    public void The_rule_list_goes_out_as_text_and_reads_back_the_same()
    {
        var list = new GameListModel();
        list.Load("any-game\n!desktop:2\n");
        list.Add(new GameListEntry { Kind = TargetKind.ExecutablePath, Value = "/games/x/x.exe", RecordSession = true });
        // The asserts on index 0 below hold only if Add puts the new entry first, ahead of the
        // rule loaded from text.
        list.Entries[0].Overrides["video.fps"] = "60";
        var sent = list.Payload();
        // The entry must come back through Payload and Parse with its kind, value, session flag
        // and overrides kept.
        var again = GameListModel.Parse(sent, out var exclusions);
        Assert.Equal("/games/x/x.exe", again[0].Value);
        Assert.True(again[0].RecordSession);
        Assert.Equal("60", again[0].Overrides["video.fps"]);
        Assert.Empty(exclusions);
        Assert.Equal("x", GameListView.Describe(again[0], [], true));
    }

    [AvaloniaFact]
    public void The_events_card_marks_a_moment_in_the_settings()
    {
        var game = GameEventCatalog.Games.First(one => one.Id == "lol");
        var card = Shown(new GameEventsCard(game, _settings));
        // The first check box stands for the game's first event, whose key the assert builds.
        var marked = card.GetVisualDescendants().OfType<CheckBox>().First();
        marked.IsChecked = true;
        // Checking the box writes "true" to the setting at once, with no separate save.
        Assert.Equal("true", _settings.Value("game_events." + game.Events[0].Id));
    }

    [AvaloniaFact]
    public async Task Home_stages_the_latest_play_and_its_pane_opens_and_closes()
    {
        var at = DateTime.UtcNow.AddHours(-2);
        Made("videos/League of Legends/a.mp4", at);
        Match("EUW1_5", at);
        // The program's window as a first start has it, on the home page it lands on.
        var window = FirstStart(_dir);
        _window = window;
        // A first start lands on Home, so the page host already holds a HomeView.
        var home = Page<HomeView>(window);
        home.Show(_settings);
        await Until(() => home.ShelfOf("League of Legends") is not null);
        Assert.Contains(Words(home), word => word.Contains("League of Legends", StringComparison.OrdinalIgnoreCase));
        var width = window.Width;
        // Opens the pane on the game's first day.
        home.OpenPane(home.ShelfOf("League of Legends")!.Days[0]);
        Assert.True(home.SideRoom > 0);
        // The window grows for the pane, and gives the room back when it closes, saying so once it is free again.
        Assert.Equal(width + PaneOver.Room, window.Width);
        var freed = false;
        var grow = home.GrowWindow;
        // Wraps the window's growth callback: only a shrink (more below zero) gets a done that
        // first sets freed, so freed shows that the close's shrink reported its end.
        home.GrowWindow = (more, instant, done) => grow(more, instant, more < 0 ? () => { freed = true; done(); } : done);
        // Escape on Home closes the pane.
        home.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape });
        await Until(() => home.SideRoom == 0);
        Assert.Equal(width, window.Width);
        Assert.True(freed);
    }

    [AvaloniaFact]
    public async Task Home_with_nothing_saved_shows_the_nothing_card()
    {
        var home = Shown(new HomeView());
        home.Show(_settings);
        await Until(() => home.Readings > 0);
        // Nothing was written, so no shelf exists for the game.
        Assert.Null(home.ShelfOf("League of Legends"));
        // The nothing card, which leads to the hotkeys that save.
        Assert.Contains(home.GetVisualDescendants().OfType<Button>(), button => button.Content as string == "Hotkeys");
    }

    [AvaloniaFact]
    public async Task A_quick_setting_chip_changes_its_setting()
    {
        var home = Shown(new HomeView());
        var asked = new List<(string Key, string Value)>();
        // Collects every request so the assert can check that exactly one was made.
        home.RequestSetting += (key, value, _) => asked.Add((key, value));
        home.Show(_settings);
        // The page's reading is let finish, so it does not draw while the test's application is taken down.
        await Until(() => home.Readings > 0);
        // HeaderTools is taken as a Panel, and the chip is the button whose Tag is the setting's
        // key.
        var chip = ((Panel)home.HeaderTools!).Children.OfType<Button>().First(one => one.Tag as string == "audio.enabled");
        chip.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // The request is for the opposite value: "true" asks for "false", and any other value,
        // unset included, asks for "true".
        Assert.Equal(("audio.enabled", _settings.Value("audio.enabled") == "true" ? "false" : "true"), asked.Single());
    }

    [AvaloniaFact]
    public async Task A_clip_in_homes_pane_goes_to_the_editor_from_its_menu_and_deleted_picks_leave_with_their_files()
    {
        // A data folder of its own for this test; Dispose restores the variable.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_dir, "local"));
        // The clip is older than both shots, which are what the stage shows side by side.
        var clip = Made("videos/Game A/a.mp4", DateTime.UtcNow.AddHours(-2));
        string[] shots = [Made("shots/a.png", DateTime.UtcNow.AddHours(-1)), Made("shots/b.png", DateTime.UtcNow.AddHours(-1))];
        var home = Shown(new HomeView());
        var done = new List<string>();
        var notices = new List<Notice>();
        // Confirm always says yes so deletes go ahead with no dialog; Play and Edit note what they
        // were given in done, which the last assert reads.
        home.Use(new FileActions
        {
            Notice = notices.Add, Confirm = (_, _, _) => Task.FromResult(true), AskForName = (_, _, _) => Task.FromResult<string?>(null),
            Stars = home.Stars, Play = opening => done.Add("play " + opening.Path), Edit = opening => done.Add("edit " + opening.Path),
            EditTogether = _ => { }, AddToEdit = _ => { }, EditHasClip = () => false, Share = (_, _) => { }, Combine = (_, _) => { },
            CanEncode = () => true, Encodable = () => ["h264"], Send = (_, _) => Task.FromResult<GarmezaResponse?>(GarmezaResponse.Success("")),
            Gone = _ => { }, MovedAway = _ => Task.CompletedTask,
        });
        home.Show(_settings);
        await Until(() => home.Readings > 0);
        // The stage's two screenshots picked with control, deleted from their menu and brought back by Undo: neither is picked then.
        List<Border> Cards() => home.GetVisualDescendants().OfType<Border>().Where(one => one.ContextMenu is not null && one.IsEffectivelyVisible).ToList();
        // The menu's headers are set once its opening's checks off the UI thread come back.
        async Task Menu(Border card, string header)
        {
            // The request is raised before opening so the card's own handler can fill the menu
            // first.
            card.RaiseEvent(new ContextRequestedEventArgs { RoutedEvent = Control.ContextRequestedEvent, Source = card });
            card.ContextMenu!.Open(card);
            // The headers come later, so the menu is polled until the wanted one is there.
            await Until(() => card.ContextMenu.Items.OfType<MenuItem>().Any(item => item.Header as string == header));
        }
        // The stage's cards stand side by side, one gap apart.
        double Apart() => Cards().Select(card => card.TranslatePoint(default, home)!.Value.X).Order().Take(2).Aggregate((left, right) => right - left) - Cards()[0].Bounds.Width;
        // Waits until the stage is laid out with the cards no further apart than 24.
        await Until(() => Apart() is >= 0 and <= 24);
        foreach (var card in Cards())
        {
            var at = card.TranslatePoint(card.Bounds.Center - card.Bounds.Position, _window!)!.Value;
            // Control-click adds each card to the picks instead of replacing them.
            _window!.MouseDown(at, MouseButton.Left, RawInputModifiers.Control);
            _window.MouseUp(at, MouseButton.Left, RawInputModifiers.Control);
        }
        // Kept so a new reading after the delete can be told from the old one.
        var readings = home.Readings;
        // With both picked, the menu offers to delete the two together.
        await Menu(Cards()[0], "Delete 2 files");
        Cards()[0].ContextMenu!.Items.OfType<MenuItem>().Single(item => item.Header as string == "Delete 2 files").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        // Both files gone, one notice, a fresh reading and a card fewer show the delete was done
        // and the stage re-read.
        await Until(() => !shots.Any(File.Exists) && notices.Count == 1 && home.Readings > readings && Cards().Count < 2);
        readings = home.Readings;
        // The notice's single action undoes the delete.
        notices[0].Actions.Single().Run();
        await Until(() => shots.All(File.Exists) && home.Readings > readings && Cards().Count == 2);
        // A plain "Delete" shows that the picks did not come back with the files.
        await Menu(Cards()[0], "Delete");
        home.OpenPane(home.ShelfOf("Game A")!.Days[0]);
        Dispatcher.UIThread.RunJobs();
        // In the pane the clip's card is taken as the last border with a menu.
        var shot = home.GetVisualDescendants().OfType<Border>().Last(one => one.ContextMenu is not null);
        shot.RaiseEvent(new ContextRequestedEventArgs { RoutedEvent = Control.ContextRequestedEvent, Source = shot });
        shot.ContextMenu!.Open(shot);
        Dispatcher.UIThread.RunJobs();
        shot.ContextMenu.Items.OfType<MenuItem>().First(item => item.Header as string == "Edit").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        // Only the edit was asked for, with the clip's path; Play was never called.
        Assert.Equal(["edit " + clip], done);
    }

    [AvaloniaFact]
    public void A_window_title_added_through_the_picker_goes_out_in_the_rule_list()
    {
        var list = new GameListModel();
        list.Load("any-game\n");
        var picker = Shown(new GamePicker([], [], _settings, list.Entries));
        // A button is matched either by a TextBlock inside it or by its plain string content.
        Button Named(string words) => picker.GetVisualDescendants().OfType<Button>().First(button =>
            button.GetVisualDescendants().OfType<TextBlock>().Any(block => block.Text == words) || button.Content as string == words);
        Named("Match a window title").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        // The first visible text box is taken as the title field that the previous click showed.
        picker.GetVisualDescendants().OfType<TextBox>().First(box => box.IsVisible).Text = "My Game";
        Named("Add").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // The picked rule is placed above the any-game rule, which the round trip below checks by
        // order.
        list.AddAboveAnyGame(picker.Result!);
        var again = GameListModel.Parse(list.Payload(), out _);
        Assert.Equal((TargetKind.WindowSubstring, "My Game"), (again[0].Kind, again[0].Value));
        Assert.Equal(TargetKind.AnyGame, again[1].Kind);
    }

    /// <summary>Steam's library under the test's home, with Dota 2 (app 570) installed; answers Steam's folder.</summary>
    string SteamWithDota()
    {
        // InstalledGames.Home is _dir, so this is Steam's folder under the test's home.
        var steam = Path.Combine(_dir, ".local/share/Steam");
        var apps = Path.Combine(steam, "steamapps");
        Directory.CreateDirectory(Path.Combine(apps, "common/dota 2 beta/game/bin/linuxsteamrt64"));
        File.WriteAllBytes(Path.Combine(apps, "common/dota 2 beta/game/bin/linuxsteamrt64/dota2"), new byte[64]);
        // Only read and execute bits are set, so the program file counts as an executable.
        File.SetUnixFileMode(Path.Combine(apps, "common/dota 2 beta/game/bin/linuxsteamrt64/dota2"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        // The library list names Steam's own folder as library "0".
        File.WriteAllText(Path.Combine(apps, "libraryfolders.vdf"), $"\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\t\"{steam}\"\n\t}}\n}}\n");
        // The manifest ties the app id to the game's name and its install folder under common.
        File.WriteAllText(Path.Combine(apps, "appmanifest_570.acf"), "\"AppState\"\n{\n\t\"appid\"\t\t\"570\"\n\t\"name\"\t\t\"Dota 2\"\n\t\"installdir\"\t\t\"dota 2 beta\"\n}\n");
        return steam;
    }

    [AvaloniaFact]
    public async Task Play_on_the_game_page_hands_the_steam_link_to_the_desktop()
    {
        SteamWithDota();
        // A program that takes steam:// links, and a stand-in xdg-open first on PATH that notes what it is given.
        Directory.CreateDirectory(Path.Combine(_dir, "share/applications"));
        File.WriteAllText(Path.Combine(_dir, "share/applications/steam.desktop"), "[Desktop Entry]\nExec=steam %U\nMimeType=x-scheme-handler/steam;\n");
        var opener = Path.Combine(_dir, "bin/xdg-open");
        Directory.CreateDirectory(Path.GetDirectoryName(opener)!);
        // The script writes its arguments to "opened", which the assert reads.
        File.WriteAllText(opener, $"#!/bin/sh\necho \"$@\" > '{_dir}/opened'\n");
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Saved so the finally block can restore both variables even when an assert fails.
        var (path, data) = (Environment.GetEnvironmentVariable("PATH"), Environment.GetEnvironmentVariable("XDG_DATA_HOME"));
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(opener) + ":" + path);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_dir, "share"));
        try
        {
            var page = Shown(new GamePage());
            page.Show(_settings, "Dota 2", null);
            Button? play = null;
            // The lambda assigns play on each try, so it holds the button once the wait ends.
            await Until(() => (play = page.GetVisualDescendants().OfType<Button>().FirstOrDefault(button =>
                button.GetVisualDescendants().OfType<TextBlock>().Any(block => block.Text == "Play"))) is not null);
            play!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            await Until(() => File.Exists(Path.Combine(_dir, "opened")));
            // Trim drops the newline that echo adds.
            Assert.Equal("steam://launch/570/Dialog", File.ReadAllText(Path.Combine(_dir, "opened")).Trim());
            // Once the service records the game's program, Running takes Play's place.
            Control Pill() => page.GetVisualDescendants().OfType<TextBlock>().First(block => block.Text == "Playing").FindAncestorOfType<Border>()!;
            // The Playing pill is there but hidden before the game runs.
            Assert.Equal(0, Pill().Opacity);
            // Reports the installed program's path as the one being followed, which turns the pill
            // visible.
            page.Following(Path.Combine(_dir, ".local/share/Steam/steamapps/common/dota 2 beta/game/bin/linuxsteamrt64/dota2"));
            await Until(() => Pill().Opacity == 1);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        }
    }

    [AvaloniaFact]
    public async Task An_installed_steam_game_never_recorded_shows_its_cached_cover()
    {
        var steam = SteamWithDota();
        Directory.CreateDirectory(Path.Combine(steam, "appcache/librarycache"));
        // A 60×90 bitmap saved where Steam keeps its library covers, named after the app id.
        new Avalonia.Media.Imaging.WriteableBitmap(new PixelSize(60, 90), new Vector(96, 96)).Save(Path.Combine(steam, "appcache/librarycache/570_library_600x900.jpg"));
        var view = Shown(new GamesView());
        view.Show(_settings);
        // A shown image exactly 90 pixels tall can only come from the file written above.
        await Until(() => view.ShelfOf("Dota 2") is not null
            && view.GetVisualDescendants().OfType<Image>().Any(image => image.Source is Avalonia.Media.Imaging.Bitmap { PixelSize.Height: 90 }));
    }
}
