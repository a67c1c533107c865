/*
 * Headless UI tests that build MainWindow as the program does, drive it with key presses, raised
 * click events and rail radio buttons, and then check controls found by name. Each test instance
 * points XDG_DATA_HOME, XDG_CONFIG_HOME and the socket folder at its own temporary folder. Tests
 * that need the service start the garmeza program under stubs/bin with its data and socket in that
 * same folder, so the window and any GarmezaClient the test opens reach the same process. Until
 * polls a condition and runs queued dispatcher jobs between checks, so UI work the window has
 * posted happens while the test waits. Every opened window is kept in a static list that
 * DisposeAsync closes, and the service is killed and awaited before the folder is deleted.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Settings;
using Garmeza.Gui.Views;

namespace Garmeza.Gui.Tests;

// The window's jobs (issue 6), through MainWindow as the program builds it, headless: on a data
// folder of its own, with the stand-in service (stubs/bin/garmeza) where a job needs one.
public sealed class MainWindowTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own data, config and socket
    /// folder.
    /// </summary>
    readonly string _folder = Directory.CreateTempSubdirectory("garmeza-window-").FullName;
    /// <summary>
    /// Set only by StartService; it stays null in tests that run without the service.
    /// </summary>
    Process? _service;

    public ValueTask InitializeAsync()
    {
        // The window's own files (placement, crash reports) and its socket go to this test's folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_folder, "local"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_folder, "config"));
        // The same folder StartService passes as GARMEZA_SOCKET_FOLDER, so the window finds the
        // service's socket.
        SocketTransport.Folder = _folder;
        // Set for the tests and set back to "" in DisposeAsync, so the value does not carry over
        // to other test classes.
        Motion.Use("false");
        // The kept edits' folder is the process's own: an edit another test left open is not brought back here.
        if (KeptEdits.OpenPath() is { } open) KeptEdits.PutDown(open);
        return ValueTask.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        // Kill only a process that is still running, but wait for any process that was started, so
        // it has let go of the folder before the folder is deleted.
        if (_service is { HasExited: false }) _service.Kill();
        if (_service is not null) await _service.WaitForExitAsync();
        // A window left open keeps its timers and the hover preview's hold into the next class's tests.
        foreach (var window in Opened) window.Close();
        Opened.Clear();
        Motion.Use("");
        Directory.Delete(_folder, true);
    }

    void StartService()
    {
        // Walks up from the test binaries' folder, one parent at a time, until a folder holds
        // stubs/bin/garmeza.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "bin", "garmeza"))) root = Path.GetDirectoryName(root)!;
        var start = new ProcessStartInfo(Path.Combine(root, "stubs", "bin", "garmeza")) { RedirectStandardError = true };
        // Tests write config.ini or gamelist.ini into this data folder before calling
        // StartService, so the service starts with them.
        start.Environment["GARMEZA_DATA"] = Path.Combine(_folder, "data");
        start.Environment["GARMEZA_SOCKET_FOLDER"] = _folder;
        _service = Process.Start(start)!;
    }

    /// <summary>
    /// Static, so that DisposeAsync can close every window the test opened; it is cleared after
    /// each test.
    /// </summary>
    static readonly List<MainWindow> Opened = [];

    static MainWindow Open()
    {
        var window = new MainWindow();
        Opened.Add(window);
        window.Show();
        // Runs the jobs queued by Show, so layout and startup work are done before the test
        // asserts anything.
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>
    /// The condition is checked before any waiting, so a condition that is already true returns at
    /// once; otherwise it waits 20 ms and runs jobs each round, and fails with "timed out" after
    /// the given seconds (10 by default).
    /// </summary>
    static async Task Until(Func<bool> done, int seconds = 10)
    {
        var stop = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < stop, "timed out");
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }
    }

    /// <summary>
    /// Looks a control up by its name in the window's name scope; the ! assumes the name exists.
    /// </summary>
    static T Part<T>(MainWindow window, string name) where T : Control => window.FindControl<T>(name)!;

    /// <summary>
    /// An unset title reads as "".
    /// </summary>
    static string Title(MainWindow window) => Part<TextBlock>(window, "PageTitle").Text ?? "";

    [AvaloniaFact]
    public void The_window_opens_on_its_home_page_with_the_rail_and_title_strip()
    {
        var window = Open();
        var rows = Part<StackPanel>(window, "NavPanel").Children.OfType<RadioButton>().ToList();
        Assert.Equal(7, rows.Count);
        Assert.IsType<HomeView>(Part<ContentControl>(window, "PageHost").Content);
        Assert.Equal("Home", Title(window));
        // 184 is the rail's unfolded width; the fold test below expects it back after unfolding.
        Assert.Equal(184, Part<Grid>(window, "Shell").ColumnDefinitions[0].Width.Value);
        Assert.NotNull(Part<CaptionButtons>(window, "Caption"));
    }

    [AvaloniaFact]
    public void The_rail_says_its_words_in_the_language_picked()
    {
        var window = Open();
        try
        {
            // Language is switched on the running window, and the rail row's text must follow
            // without reopening; the finally puts "en" back because the language is shared by
            // every test.
            Language.Use("pt-PT");
            var row = Part<StackPanel>(window, "NavPanel").Children.OfType<RadioButton>().Single(one => (string?)one.Tag == "settings");
            Assert.Equal("Definições", ((TextBlock)row.Content!).Text);
        }
        finally { Language.Use("en"); }
    }

    [AvaloniaFact]
    public void Pages_open_from_their_keys_step_back_and_forward_and_the_rail_folds()
    {
        var window = Open();
        var host = Part<ContentControl>(window, "PageHost");
        // Ctrl+2 opens the Library and Ctrl+7 opens Settings, each as a new step in the history
        // that Back and Forward walk.
        window.KeyPress(Key.D2, RawInputModifiers.Control, PhysicalKey.Digit2, "2");
        Assert.IsType<LibraryView>(host.Content);
        Assert.Equal("Library", Title(window));
        window.KeyPress(Key.D7, RawInputModifiers.Control, PhysicalKey.Digit7, "7");
        Assert.IsType<SettingsPage>(host.Content);

        window.KeyPress(Key.BrowserBack, RawInputModifiers.None, PhysicalKey.None, null);
        Assert.IsType<LibraryView>(host.Content);
        window.KeyPress(Key.BrowserBack, RawInputModifiers.None, PhysicalKey.None, null);
        Assert.IsType<HomeView>(host.Content);
        window.KeyPress(Key.BrowserForward, RawInputModifiers.None, PhysicalKey.None, null);
        Assert.IsType<LibraryView>(host.Content);

        // The window gives and takes the rail's change, so the page keeps its width.
        window.Width = 1500;
        // Folding takes the rail from 184 to 56, which is 128 less, and the window shrinks by the
        // same amount: 1500 − 128 = 1372; unfolding adds the 128 back.
        window.KeyPress(Key.B, RawInputModifiers.Control, PhysicalKey.B, "b");
        Assert.Equal(56, Part<Grid>(window, "Shell").ColumnDefinitions[0].Width.Value);
        Assert.Equal(1372, window.Width);
        window.KeyPress(Key.B, RawInputModifiers.Control, PhysicalKey.B, "b");
        Assert.Equal(184, Part<Grid>(window, "Shell").ColumnDefinitions[0].Width.Value);
        Assert.Equal(1500, window.Width);
    }

    [AvaloniaFact]
    public async Task Without_the_service_a_standing_notice_says_so_until_it_is_back()
    {
        var window = Open();
        var notices = Part<NoticeStack>(window, "Notices");
        // With no service running, a notice keyed "service" has to appear; after StartService it
        // must go away within 20 s.
        await Until(() => notices.Drawn.OfType<NoticeCard>().Any(card => card.Notice.Key == "service"));
        StartService();
        await Until(() => !notices.Drawn.OfType<NoticeCard>().Any(card => card.Notice.Key == "service"), 20);
    }

    [AvaloniaFact]
    public async Task A_card_opens_over_the_page_and_Escape_closes_it()
    {
        var window = Open();
        var modals = Part<ModalLayer>(window, "Modals");
        var card = new ConfirmCard("Discard?", "It can't be brought back.", "Discard");
        // Not awaited yet, so the task stays pending while the card is open and Escape can be
        // pressed.
        var shown = modals.ShowAsync(card);
        Assert.Same(card, modals.Top);
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        await shown;
        Assert.False(modals.IsOpen);
        // Closing with Escape leaves the card's Result false.
        Assert.False(card.Result);
    }

    [AvaloniaFact]
    public async Task The_rail_follows_the_recorder_and_its_keys_send_their_verbs()
    {
        StartService();
        var window = Open();
        var actions = Part<RailActions>(window, "Actions");
        // The keys are taken in logical order; indexes 1 and 3 depend on how RailActions lays out
        // its buttons.
        var keys = actions.GetLogicalDescendants().OfType<Button>().ToList();
        // The test uses key 3 becoming enabled as the sign that the window has the recorder's
        // state.
        await Until(() => keys[3].IsEnabled, 20);
        // The save key follows the recorder: without a licence the replay is stopped.
        Assert.False(keys[1].IsEnabled);
        keys[3].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // A second client on the same socket, separate from the window's own, is used to read the
        // service's state.
        await using var client = new GarmezaClient();
        Assert.Equal(GarmezaConnectResult.Connected, await client.ConnectAsync());
        long shots = 0;
        await Until(() =>
        {
            var stats = client.SendAsync("STATS").GetAwaiter().GetResult();
            // shots is assigned inside the condition, so its last value is checked after the wait:
            // exactly 1 means the single click reached the service once.
            return (shots = EngineStats.Parse(stats.Lines()).NoticeSeq) > 0;
        });
        Assert.Equal(1, shots);

        // A desktop key's custom recording opens its card; Run, nothing changed, asks for the run, refused without a licence.
        Assert.True((await client.SendAsync("HOTKEY custom_recording")).Ok);
        var modals = Part<ModalLayer>(window, "Modals");
        await Until(() => modals.Top is SessionSettingsCard);
        modals.Top!.GetVisualDescendants().OfType<Button>().Single(one => one.Content as string == "Run").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var notices = Part<NoticeStack>(window, "Notices");
        await Until(() => notices.Drawn.OfType<NoticeCard>().Any(card => card.Notice.Title.Contains("licence")));
    }

    [AvaloniaFact]
    public async Task The_service_keys_rest_only_while_a_hotkey_box_listens()
    {
        StartService();
        var window = Open();
        var modals = Part<ModalLayer>(window, "Modals");
        // The licence card comes up after the window connects and sits over the page, so it is
        // dismissed with "Not now" before the hotkeys section is reached.
        await Until(() => modals.Top is LicenseCard, 20);
        modals.Top!.GetLogicalDescendants().OfType<Button>().First(button => button.Content as string == "Not now").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Checking the rail row navigates just as a click does.
        Part<StackPanel>(window, "NavPanel").Children.OfType<RadioButton>().Single(row => row.Tag as string == "settings").IsChecked = true;
        ((SettingsPage)Part<ContentControl>(window, "PageHost").Content!).Open("hotkeys");
        Dispatcher.UIThread.RunJobs();
        var box = window.GetVisualDescendants().OfType<HotkeyBox>().First();
        box.Focus();
        // Focusing and clicking the first HotkeyBox starts it listening; the service must report
        // hotkeys_suspended=1 until Escape ends the listening.
        box.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await using var client = new GarmezaClient();
        Assert.Equal(GarmezaConnectResult.Connected, await client.ConnectAsync());
        await Until(() => client.SendAsync("DIAGNOSTICS").GetAwaiter().GetResult().Lines().Contains("hotkeys_suspended=1"));
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        await Until(() => client.SendAsync("DIAGNOSTICS").GetAwaiter().GetResult().Lines().Contains("hotkeys_suspended=0"));
    }

    [AvaloniaFact]
    public async Task The_licence_card_shows_the_service_state_and_says_a_refused_trial()
    {
        StartService();
        var window = Open();
        var modals = Part<ModalLayer>(window, "Modals");
        await Until(() => modals.Top is LicenseCard, 20);
        var card = (LicenseCard)modals.Top!;
        // The summary for a service that reports no started trial.
        Assert.Equal("The free trial has not started", card.Summary);

        // The stand-in refuses every licence verb; "Not now" puts the card off, and the same state
        // does not bring it back.
        var buttons = card.GetLogicalDescendants().OfType<Button>().ToList();
        buttons.First(button => button.Content as string == "Not now").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(() => !modals.IsOpen);
        // Waits 1.5 s and runs jobs again, leaving time in which a repeat report of the same state
        // could reopen the card; the card must stay closed.
        await Task.Delay(1500);
        Dispatcher.UIThread.RunJobs();
        Assert.False(modals.IsOpen);
    }

    [AvaloniaFact]
    public async Task The_editor_state_is_sent_while_the_editor_is_shown()
    {
        StartService();
        var window = Open();
        // The licence card comes up once the window is connected.
        await Until(() => Part<ModalLayer>(window, "Modals").Top is LicenseCard, 20);
        Part<StackPanel>(window, "NavPanel").Children.OfType<RadioButton>().Single(row => row.Tag as string == "editor").IsChecked = true;
        Assert.IsType<EditorView>(Part<ContentControl>(window, "PageHost").Content);
        // No clip is open: the deck is told the editor shows nothing.
        await using var client = new GarmezaClient();
        Assert.Equal(GarmezaConnectResult.Connected, await client.ConnectAsync());
        // With no clip open, DIAGNOSTICS must show editor_view=none.
        await Until(() => client.SendAsync("DIAGNOSTICS").GetAwaiter().GetResult().Lines().Contains("editor_view=none"));
    }

    // The editor from the rail, with the edit open at the last close (as the kept edits mark it) brought back.
    async Task<EditorView> EditorWithTheOpenEdit(MainWindow window)
    {
        // The clip is 4096 zero bytes; the helper only waits for FilePath to point at it, not for
        // it to play.
        var clip = Path.Combine(_folder, "open.mp4");
        File.WriteAllBytes(clip, new byte[4096]);
        Directory.CreateDirectory(KeptEdits.Folder);
        // open.txt in the kept edits' folder holds the path of the edit that was open at the last
        // close; InitializeAsync has already put down any earlier one.
        File.WriteAllText(Path.Combine(KeptEdits.Folder, "open.txt"), clip);
        Part<StackPanel>(window, "NavPanel").Children.OfType<RadioButton>().Single(row => row.Tag as string == "editor").IsChecked = true;
        var editor = (EditorView)Part<ContentControl>(window, "PageHost").Content!;
        await Until(() => editor.FilePath == clip);
        return editor;
    }

    [AvaloniaFact]
    public async Task The_editor_brings_back_the_open_edit_names_it_and_is_put_down_when_left()
    {
        var window = Open();
        var editor = await EditorWithTheOpenEdit(window);
        // The file's name stands in the title strip beside the page's.
        await Until(() => Part<ContentControl>(window, "HeaderTitle").GetVisualDescendants().OfType<TextBlock>().Any(words => words.Text == "open.mp4"));
        Assert.True(Part<TextBlock>(window, "PageTitle").IsVisible);
        // Leaving the editor for Home must raise this counter by exactly one.
        var down = editor.SuspendsForTest;
        Part<StackPanel>(window, "NavPanel").Children.OfType<RadioButton>().Single(row => row.Tag as string == "home").IsChecked = true;
        Assert.Equal(down + 1, editor.SuspendsForTest);
    }

    [AvaloniaFact]
    public async Task Escape_in_the_full_screen_editor_only_leaves_full_screen()
    {
        var window = Open();
        var editor = await EditorWithTheOpenEdit(window);
        // The theme the settings pick comes after the view is built: the full-screen bar wears the one in use.
        var theme = Application.Current!.RequestedThemeVariant;
        // Flips to the opposite of the theme in effect, after the editor was built, so the check
        // below fails if the bar kept the colours it was built with.
        Application.Current.RequestedThemeVariant = Application.Current.ActualThemeVariant == ThemeVariant.Dark ? ThemeVariant.Light : ThemeVariant.Dark;
        // F fills the screen with the editor; its bottom bar must then use Palette.Surface's
        // colour under the new theme.
        window.KeyPress(Key.F, RawInputModifiers.None, PhysicalKey.F, "f");
        Assert.True(editor.Filling);
        Assert.Equal(((ISolidColorBrush)Palette.Surface).Color, ((ISolidColorBrush)((Border)editor.BottomBar).Background!).Color);
        Application.Current.RequestedThemeVariant = theme;
        // Escape only leaves full screen: the same editor instance is still the hosted page.
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.False(editor.Filling);
        Assert.Same(editor, Part<ContentControl>(window, "PageHost").Content);
    }

    [AvaloniaFact]
    public async Task The_codecs_the_service_encodes_decide_why_HDR_is_refused()
    {
        // The replays are set to HEVC, which the stand-in's encoder makes at ten bits: HDR is
        // refused only for want of an HDR display, not for the codec.
        Directory.CreateDirectory(Path.Combine(_folder, "data"));
        // Written before StartService so the service starts with HEVC as the video codec.
        File.WriteAllText(Path.Combine(_folder, "data", "config.ini"), "[video]\ncodec = hevc\n");
        StartService();
        var window = Open();
        Part<StackPanel>(window, "NavPanel").Children.OfType<RadioButton>().Single(row => row.Tag as string == "settings").IsChecked = true;
        var page = (SettingsPage)Part<ContentControl>(window, "PageHost").Content!;
        await Until(() =>
        {
            // The video section is opened again on each poll; the test waits up to 20 s for a
            // WhyNot text that starts with "No display has HDR enabled".
            page.Open("video");
            Dispatcher.UIThread.RunJobs();
            return window.GetVisualDescendants().OfType<TextBlock>()
                .Any(why => why.Name == "WhyNot" && why.Text!.StartsWith("No display has HDR enabled"));
        }, 20);
    }

    [AvaloniaFact]
    public void The_size_is_kept_at_close_and_taken_at_the_next_start()
    {
        var window = Open();
        window.Width = 1400;
        window.Height = 900;
        Dispatcher.UIThread.RunJobs();
        // Closing stores the size under this test's config folder; a second window opened from it
        // must come up at 1400×900.
        window.Close();

        var again = Open();
        Assert.Equal(1400, again.Width);
        Assert.Equal(900, again.Height);
    }

    [AvaloniaFact]
    public async Task A_notice_after_a_quiet_spell_stays_its_time()
    {
        var window = Open();
        var notices = Part<NoticeStack>(window, "Notices");
        // Showing and clearing at once leaves the stack empty, which starts the quiet spell.
        notices.Show(new Notice { Title = "Screenshot taken", Key = "screenshot" });
        notices.Clear("screenshot");
        // Longer than a passing notice's time, with nothing waiting: the clock stands still.
        var quiet = DateTime.UtcNow.AddSeconds(7);
        await Until(() => DateTime.UtcNow > quiet);
        notices.Show(new Notice { Title = "The trial did not start.", Key = "license" });
        var ticked = DateTime.UtcNow.AddSeconds(0.5);
        await Until(() => DateTime.UtcNow > ticked);
        // Half a second after it is shown, the licence notice must still be drawn; if the 7 quiet
        // seconds counted against it, it would already be gone.
        Assert.Contains(notices.Drawn.OfType<NoticeCard>(), card => card.Notice.Key == "license");
    }

    /// <summary>Headless has no file pickers: these answer both with the file a test names.</summary>
    public class Picks : DispatchProxy
    {
        /// <summary>
        /// Static and shared with every proxy; the backup test sets it before it installs the proxy
        /// on the window.
        /// </summary>
        public static IStorageFile? File;
        /// <summary>
        /// Answers by method name: the save picker returns File, the open picker returns a one-item
        /// list holding it, and any other member throws, so a call the test does not expect fails
        /// loudly.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "SaveFilePickerAsync" => Task.FromResult(File),
            "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>([File!]),
            _ => throw new NotSupportedException(method.Name),
        };
    }

    [AvaloniaFact]
    public async Task Settings_backup_exports_imports_and_restores_the_whole_pc_and_the_support_file_makes_its_folder()
    {
        // A first start: a HOME without Downloads; a game listed, a library folder added, an app's sound recorded.
        var home = Environment.GetEnvironmentVariable("HOME");
        // A new, empty home with no Downloads folder, so saving the support file has to create
        // that folder.
        Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Path.Combine(_folder, "home")).FullName);
        // Redirected for this test and set back to DefaultPath in the finally, which LibraryTests
        // checks.
        LibraryFolders.ListFile = Path.Combine(_folder, "config", "library-folders.txt");
        Directory.CreateDirectory(Path.Combine(_folder, "config"));
        File.WriteAllText(LibraryFolders.ListFile, "/clips/elsewhere\n");
        Directory.CreateDirectory(Path.Combine(_folder, "data"));
        File.WriteAllText(Path.Combine(_folder, "data", "gamelist.ini"), "path:\"/games/a.exe\"\n");
        // The service reads these at start: one game, one app's sound and the Portuguese language.
        File.WriteAllText(Path.Combine(_folder, "data", "config.ini"), "[audio]\napps = discord.exe\n[window]\nlanguage = pt-PT\n");
        var saved = Path.Combine(_folder, "settings.txt");
        File.WriteAllText(saved, "");
        try
        {
            StartService();
            var window = Open();
            // The real storage provider turns the empty file into an IStorageFile before
            // reflection swaps TopLevel's private _storageProvider for the proxy, after which
            // every picker answers with that file.
            Picks.File = await window.StorageProvider.TryGetFileFromPathAsync(new Uri(saved));
            typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(window, DispatchProxy.Create<IStorageProvider, Picks>());
            var modals = Part<ModalLayer>(window, "Modals");
            // Waits for both the card and the language from config.ini, allowing 20 s.
            await Until(() => modals.Top is LicenseCard && Language.Current == "pt-PT", 20);
            modals.Top!.GetLogicalDescendants().OfType<Button>().First(button => button.Content as string == "Not now").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Part<StackPanel>(window, "NavPanel").Children.OfType<RadioButton>().Single(row => row.Tag as string == "settings").IsChecked = true;
            ((SettingsPage)Part<ContentControl>(window, "PageHost").Content!).Open("application");
            Dispatcher.UIThread.RunJobs();
            // The Portuguese placeholder shows that the language from config.ini was applied to
            // the page.
            Assert.Equal("Procurar definições", ((SettingsPage)Part<ContentControl>(window, "PageHost").Content!).Search.PlaceholderText);
            // Single throws if no button, or more than one, carries exactly these words anywhere
            // in the window.
            void Click(string words) => window.GetVisualDescendants().OfType<Button>().Single(one => one.Content as string == words).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

            // Export writes the config, the game list and the library's folders in one text; import puts each back.
            Click("Export...");
            await Until(() => File.ReadAllText(saved).Contains("/clips/elsewhere"));
            Assert.Contains("/games/a.exe", File.ReadAllText(saved));
            // Both paths are changed in the exported text, so the import can be seen in the
            // library list and in the game list.
            File.WriteAllText(saved, File.ReadAllText(saved).Replace("/games/a.exe", "/games/b.exe").Replace("/clips/elsewhere", "/clips/other"));
            Click("Import...");
            await Until(() => File.ReadAllText(LibraryFolders.ListFile).Contains("/clips/other"));
            Assert.Contains("/games/b.exe", File.ReadAllText(Path.Combine(_folder, "data", "gamelist.ini")));

            // Restore all puts back every setting, also one the shipped file does not name, and the language set before to the system's at once.
            Click(Language.Of("Restore..."));
            await Until(() => modals.Top is ConfirmCard);
            modals.Top!.GetLogicalDescendants().OfType<Button>().Single(button => button.Content as string == Language.Of("Restore")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Value returns "" for a missing key too, so this holds whether restore empties
            // audio.apps or drops it.
            await Until(() => IniDocument.Parse(File.ReadAllText(Path.Combine(_folder, "data", "config.ini"))).Value("audio.apps") == "");
            // The rail is in English again, because restore reset the language.
            Assert.Equal("Settings", ((TextBlock)Part<StackPanel>(window, "NavPanel").Children.OfType<RadioButton>().Single(row => row.Tag as string == "settings").Content!).Text);

            // The support file: the service's report in a ZIP in Downloads, made first.
            Click("Copy diagnostics");
            await Until(() => modals.Top is DiagnosticsCard);
            modals.Top!.GetLogicalDescendants().OfType<Button>().Single(button => button.Content as string == "Save support file").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var downloads = Path.Combine(_folder, "home", "Downloads");
            // Waits until Downloads exists and holds exactly one ZIP.
            await Until(() => Directory.Exists(downloads) && Directory.GetFiles(downloads, "*.zip").Length == 1);
            using var zip = ZipFile.OpenRead(Directory.GetFiles(downloads, "*.zip")[0]);
            Assert.NotNull(zip.GetEntry("diagnostics.txt"));
        }
        finally
        {
            // Restores HOME, the list file and the language even when an assertion failed, since
            // all three are shared beyond this test.
            Environment.SetEnvironmentVariable("HOME", home);
            LibraryFolders.ListFile = LibraryFolders.DefaultPath;
            Language.Use("en");
        }
    }
}
