/*
 * Drives SettingsPage and SettingsView in a headless window against a service process launched
 * from stubs/bin/garmeza, whose data and socket live in a temporary folder for each test. Start
 * launches the process, waits for GarmezaClient to connect, loads the model from GET_CONFIG and
 * wires the page and view to each other. A test then changes editors found by their automation
 * names. Saved sends the pending edits with SET_CONFIG, commits them and parses config.ini back
 * for the assertions. Dispose closes the window and client, stops the process and deletes the
 * folder.
 */
using System.Diagnostics;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Settings;
using Garmeza.Gui.Views;

namespace Garmeza.Gui.Tests;

// The settings (issue 11) through SettingsPage and SettingsView wired as MainWindow wires them: the
// settings read with GET_CONFIG from the stand-in service, each change saved with SET_CONFIG as the
// window's SaveAsync does, and read back from the service's INI.
public sealed class SettingsViewTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a folder of its own, holding
    /// both the socket and the service's data.
    /// </summary>
    readonly string _folder = Directory.CreateTempSubdirectory("garmeza-settings-").FullName;
    readonly GarmezaClient _client = new();
    readonly SettingsModel _settings = new();
    readonly SettingsPage _page = new();
    readonly SettingsView _view = new();
    readonly List<string> _said = [];
    /// <summary>
    /// Stays null until Start runs, which Dispose allows for.
    /// </summary>
    Process? _service;
    Window? _window;

    /// <summary>
    /// The window is closed first and the client before the process. WaitForExit lets the process
    /// end before its folder is deleted recursively.
    /// </summary>
    public void Dispose()
    {
        _window?.Close();
        _client.DisposeAsync().AsTask().Wait();
        // The property pattern is false for a null process, so Kill runs only on a process that is
        // still running.
        if (_service is { HasExited: false }) _service.Kill();
        _service?.WaitForExit();
        Directory.Delete(_folder, true);
    }

    /// <summary>The stand-in service on a socket of its own, the settings read from it, and the page in a window.</summary>
    async Task Start(string page)
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "bin", "garmeza"))) root = Path.GetDirectoryName(root)!;
        var start = new ProcessStartInfo(Path.Combine(root, "stubs", "bin", "garmeza")) { RedirectStandardError = true };
        // The service keeps config.ini, games.ini and gamelist.ini under this data folder, and the
        // tests read them back from there.
        start.Environment["GARMEZA_DATA"] = Path.Combine(_folder, "data");
        start.Environment["GARMEZA_SOCKET_FOLDER"] = _folder;
        // The client looks for the socket in the same folder the service was given; the property
        // is static, so it is set again on each Start.
        SocketTransport.Folder = _folder;
        _service = Process.Start(start)!;
        // ConnectAsync is retried every 100 ms. The body asserts before each wait, so the test
        // fails after a hundred waits, roughly ten seconds.
        for (var tries = 0; await _client.ConnectAsync() != GarmezaConnectResult.Connected; tries++)
        {
            Assert.True(tries < 100, "the stand-in service did not come up");
            await Task.Delay(100);
        }
        // The GET_CONFIG payload is the INI text that Load parses, and every later Pending is
        // measured against it.
        _settings.Load((await _client.SendAsync("GET_CONFIG")).Payload);
        // As MainWindow: the page shows the view, the sidebar picks what it shows, the search searches.
        _page.Body = _view;
        _page.CategoryRequested += Show;
        // An empty search goes back to SettingCatalog.FirstOpened; any other text shows the search
        // results.
        _page.SearchChanged += text => Show(text.Length == 0 ? SettingCatalog.FirstOpened : SettingCatalog.Search(text));
        // Buttons inside the view that lead to another page come back through PageRequested to the
        // page's Open.
        _view.PageRequested += _page.Open;
        _view.Notice += notice => _said.Add(notice.Title);
        // Restore takes its defaults from GET_DEFAULTS, and a refused reply gives null.
        _view.Defaults = async () => await _client.SendAsync("GET_DEFAULTS") is { Ok: true } reply ? reply.Payload : null;
        // A fixed size gives controls real bounds, which the drag tests wait for and measure.
        _window = new Window { Width = 1400, Height = 900, Content = _page };
        _window.Show();
        _page.Open(page);
        // Running the queued jobs lets the opened page finish building before a test looks into
        // it.
        Dispatcher.UIThread.RunJobs();
    }

    // The encoder presets as the window reads them from the service (ENCODER_PRESETS); none until a test asks.
    IReadOnlyDictionary<string, IReadOnlyList<EncoderPreset>>? _presets;

    /// <summary>
    /// Every page is shown with the same fixed values beyond category, model, devices and presets:
    /// false, empty lists, LibraryState.Empty, nulls and a 1920 by 1080 size.
    /// </summary>
    void Show(SettingCategory category)
        => _view.Show(category, _settings, Devices, _presets, false, [], LibraryState.Empty, null, (1920, 1080), [], null, []);

    /// <summary>
    /// Two inputs and one output. Item 1 of Input device is mic-2, which one test finds in the INI.
    /// </summary>
    static readonly AudioDevices Devices = new([new("mic-1", "Desk microphone"), new("mic-2", "Headset")], [new("out-1", "Speakers")]);

    /// <summary>What is pending goes to the service, as the window's SaveAsync sends it, and the INI is read back.</summary>
    async Task<IniDocument> Saved()
    {
        // The pending set is taken before the await so that Commit covers exactly what was sent,
        // and Commit runs only after the reply is asserted Ok.
        var sent = _settings.Pending();
        Assert.True((await _client.SendAsync("SET_CONFIG", _settings.PendingPayload())).Ok);
        _settings.Commit(sent);
        // Read from the data folder the service was given in Start.
        return IniDocument.Parse(File.ReadAllText(Path.Combine(_folder, "data", "config.ini")));
    }

    /// <summary>The editor of a setting, by the name its row says, or a control of type T inside it (on the page, or on a card).</summary>
    T Editor<T>(string name, Control? card = null) where T : Control
    {
        // Queued UI work runs first, so editors it adds can be found.
        Dispatcher.UIThread.RunJobs();
        // First throws when nothing under the card, or else the whole view, carries that
        // automation name.
        var editor = (card ?? _view).GetVisualDescendants().OfType<Control>().First(one => AutomationProperties.GetName(one) == name);
        // The named control is returned when it is already a T; otherwise the first T inside it is
        // returned.
        return editor as T ?? editor.GetVisualDescendants().OfType<T>().First();
    }

    IEnumerable<string?> Words() => _view.GetVisualDescendants().OfType<TextBlock>().Select(one => one.Text);

    /// <summary>
    /// Polls up to 200 times, 20 ms apart (about four seconds), running UI jobs between tries, then
    /// asserts the condition once more.
    /// </summary>
    static async Task Until(Func<bool> done)
    {
        for (var tries = 0; !done() && tries < 200; tries++)
        {
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.True(done());
    }

    /// <summary>
    /// Matches any part of a text block's text; null texts never match.
    /// </summary>
    bool Says(string part) => Words().Any(one => one?.Contains(part) == true);

    /// <summary>
    /// Raises the Click routed event directly rather than simulating the pointer.
    /// </summary>
    static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task Each_page_opens_from_the_sidebar_with_its_cards_from_the_catalog()
    {
        await Start("audio");
        foreach (var category in SettingCatalog.Categories.Where(one => one.Id is not "capture"))
        {
            _page.Open(category.Id);
            Dispatcher.UIThread.RunJobs();
            // An overlay's switch stands on its card's tab, named for screen readers.
            foreach (var setting in category.Settings.Where(one => one.Kind is not (SettingKind.License or SettingKind.Actions)).Take(1))
                Assert.Contains(Language.Of(setting.Name), Words().Concat(_view.GetVisualDescendants().Select(AutomationProperties.GetName)));
        }
    }

    [AvaloniaFact]
    public async Task A_setting_of_each_kind_edited_reaches_the_services_ini()
    {
        await Start("audio");
        Editor<ToggleSwitch>("Record my microphone").IsChecked = true;
        Editor<ComboBox>("Input device").SelectedIndex = 1;
        Editor<Slider>("Microphone volume").Value = 40;
        Editor<ToggleSwitch>("Noise gate").IsChecked = true;
        // The value the focused meter ends at after the Right key, whatever it is, is the value
        // the INI must hold.
        var meter = _view.GetVisualDescendants().OfType<ThresholdMeter>().Single();
        meter.Focus();
        _window!.KeyPress(Avalonia.Input.Key.Right, Avalonia.Input.RawInputModifiers.None, Avalonia.Input.PhysicalKey.None, null);
        _page.Open("video");
        Editor<NumericUpDown>("Framerate").Value = 120;
        // Item 1 of Codec is saved as hevc.
        Editor<ComboBox>("Codec").SelectedIndex = 1;
        _page.Open("replays");
        var folder = Editor<TextBox>("Save to");
        folder.Text = Path.Combine(_folder, "clips");
        Editor<TextBox>("File name").Text = "%g %Y";
        // Focus moves from the folder box to the file name box, as a user moving on would, before
        // anything is saved.
        folder.Focus();
        Editor<TextBox>("File name").Focus();
        _page.Open("notifications");
        // The notifications page has more than one Placement box. The test takes the last one, and
        // its item 3 is saved as top_left in notifications.corner.
        _view.GetVisualDescendants().OfType<ComboBox>().Last(one => AutomationProperties.GetName(one) == "Placement").SelectedIndex = 3;
        Dispatcher.UIThread.RunJobs();

        var ini = await Saved();
        Assert.Equal("true", ini.Value("audio.microphone"));
        Assert.Equal("mic-2", ini.Value("audio.microphone_device"));
        Assert.Equal("40", ini.Value("audio.microphone_volume"));
        Assert.Equal((meter.Value).ToString(), ini.Value("audio.microphone_threshold_db"));
        Assert.Equal("120", ini.Value("video.fps"));
        Assert.Equal("hevc", ini.Value("video.codec"));
        Assert.Equal(Path.Combine(_folder, "clips"), ini.Value("storage.replay_directory"));
        Assert.Equal("%g %Y", ini.Value("storage.replay_filename_pattern"));
        Assert.Equal("top_left", ini.Value("notifications.corner"));
    }

    [AvaloniaFact]
    public async Task The_encoder_presets_come_from_the_service_and_the_one_picked_is_saved()
    {
        await Start("audio");
        // Until this call _presets is null, and pages are shown without presets.
        _presets = EncoderPreset.Parse((await _client.SendAsync("ENCODER_PRESETS")).Lines());
        _page.Open("video");
        var presets = Editor<ComboBox>("Encoder preset");
        // No preset stored yet: the one marked default shows.
        Assert.Equal("Balanced", ((EncoderPreset)presets.SelectedItem!).Name);
        // Item 3 is saved under video.preset_h264 as high_quality.
        presets.SelectedIndex = 3;
        Assert.Equal("high_quality", (await Saved()).Value("video.preset_h264"));
    }

    [AvaloniaFact]
    public async Task The_search_finds_settings_of_every_page()
    {
        await Start("audio");
        _page.Search.Text = "bitrate";
        Dispatcher.UIThread.RunJobs();
        // The test expects exactly two text blocks reading Automatic bitrate among the results.
        Assert.Equal(2, Words().Count(one => one == "Automatic bitrate"));
        // An empty search sends the view back to SettingCatalog.FirstOpened through the handler
        // wired in Start, and that page does not show the setting.
        _page.Search.Text = "";
        Dispatcher.UIThread.RunJobs();
        Assert.DoesNotContain("Automatic bitrate", Words());
        // A section of the Overlays page found by its name opens that page, leaving the search.
        _page.Search.Text = "captions";
        Dispatcher.UIThread.RunJobs();
        // Open goes through PageRequested to the page's Open, which clears the search box.
        Click(_view.GetVisualDescendants().OfType<Button>().First(one => one.Content as string == "Open"));
        Assert.Equal("", _page.Search.Text);
    }

    [AvaloniaFact]
    public async Task A_page_goes_back_to_its_defaults_once_asked()
    {
        await Start("video");
        Editor<NumericUpDown>("Framerate").Value = 120;
        await Saved();
        var answer = false;
        // The confirmation reads answer at the moment it is called, so the same handler first
        // refuses and later agrees.
        _view.ConfirmRestore = (_, _, _) => Task.FromResult(answer);
        Show(SettingCatalog.Categories.Single(one => one.Id == "video"));
        var restore = Editor<Button>("Restore settings");
        Click(restore);
        // The test gives the confirmation time to run; refused, the saved 120 stays.
        await Task.Delay(200);
        Assert.Equal("120", _settings.Value("video.fps"));
        answer = true;
        Click(restore);
        await Task.Delay(200);
        // Agreed, the defaults from GET_DEFAULTS are applied, and fps is saved back as 60.
        Assert.Equal("60", (await Saved()).Value("video.fps"));
    }

    [AvaloniaFact]
    public async Task The_updates_panel_checks_downloads_and_installs_through_the_service()
    {
        await Start("updates");
        var replies = new List<GarmezaResponse>();
        // As MainWindow: each request is a verb to the service.
        _view.DownloadRequested += async install => replies.Add(await _client.SendAsync(install ? "DOWNLOAD_UPDATE install" : "DOWNLOAD_UPDATE"));
        _view.InstallRequested += async () => replies.Add(await _client.SendAsync("INSTALL_UPDATE"));
        Click(Editor<Button>("Check for updates"));
        // The checking text shows as soon as the button is clicked, before any status is passed
        // in.
        Assert.True(Says("Checking for updates"));
        // UPDATE_STATUS lines are parsed as key=value pairs, the same form the hand-written states
        // below use.
        _view.ShowUpdates(UpdateStatus.Parse((await _client.SendAsync("UPDATE_STATUS")).Lines()));
        Assert.True(Says("is the latest version."));

        _view.ShowUpdates(UpdateStatus.Parse(["state=available", "latest=9.9"]));
        Click(_view.GetVisualDescendants().OfType<Button>().Single(one => one.Content as string == "Download and install"));
        // With ready=1 the panel offers Install now in place of the download button.
        _view.ShowUpdates(UpdateStatus.Parse(["state=available", "latest=9.9", "ready=1"]));
        Click(_view.GetVisualDescendants().OfType<Button>().Single(one => one.Content as string == "Install now"));
        await Task.Delay(200);
        // Both replies come back with NoUpdate.
        Assert.Equal(["NoUpdate", "NoUpdate"], replies.Select(one => one.ErrorCode));
    }

    [AvaloniaFact]
    public async Task The_licence_panel_asks_the_service_which_refuses()
    {
        await Start("license");
        var asked = new List<string>();
        // As MainWindow: each request is a licence verb, refused by the stand-in and said.
        async void Ask(string verb)
        {
            var reply = await _client.SendAsync(verb);
            asked.Add(verb + " " + reply.ErrorCode);
        }
        _view.TrialRequested += () => Ask("LICENSE_TRIAL");
        // The typed key is trimmed before it is sent.
        _view.ActivateRequested += key => Ask("LICENSE_ACTIVATE " + key.Trim());
        _view.BuyRequested += () => asked.Add("buy");
        _view.ShowLicense(LicenseStatus.Parse((await _client.SendAsync("LICENSE_STATUS")).Lines()));
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("Enter your license key", Words());
        Buttons("Start free trial");
        _view.GetVisualDescendants().OfType<TextBox>().Single().Text = " AAAA-BBBB ";
        Buttons("Activate");
        Buttons("Subscribe");
        await Until(() => asked.Count == 3);
        // Sorted, because the two service replies can arrive in either order; buy is added at
        // once.
        Assert.Equal(["buy", "LICENSE_ACTIVATE AAAA-BBBB LicenseRefused", "LICENSE_TRIAL LicenseRefused"], asked.Order());
        asked.Clear();

        // An active subscription shows three other buttons. Their handlers add synchronously, so
        // the order is checked exactly as clicked.
        _view.ShowLicense(LicenseStatus.Parse(["state=active", "kind=subscription", "key=AAAA-BBBB", "same_pc=1"]));
        _view.DeactivateRequested += () => asked.Add("remove");
        _view.ManageRequested += () => asked.Add("manage");
        _view.UseHereRequested += () => asked.Add("use here");
        Buttons("Manage subscription");
        Buttons("Remove key");
        Buttons("Use here");
        Assert.Equal(["manage", "remove", "use here"], asked);
    }

    void Buttons(string words)
    {
        Dispatcher.UIThread.RunJobs();
        // Single throws unless exactly one button has these words as its content.
        Click(_view.GetVisualDescendants().OfType<Button>().Single(one => one.Content as string == words));
    }

    /// <summary>A key pressed into a hotkey slot, as the user clicks it and presses the key.</summary>
    void Press(string slot, Avalonia.Input.Key key)
    {
        var box = Editor<HotkeyBox>(slot);
        // Focus and a click arm the slot before Ctrl plus the key is pressed on the window.
        box.Focus();
        Click(box);
        _window!.KeyPress(key, Avalonia.Input.RawInputModifiers.Control, Avalonia.Input.PhysicalKey.None, null);
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task A_hotkey_taken_by_another_slot_leaves_the_first_and_a_shared_one_is_marked()
    {
        await Start("hotkeys");
        IReadOnlyList<string>? freed = null;
        _view.HotkeysReplaced += (names, _) => freed = names;
        Press("Save replay", Avalonia.Input.Key.F9);
        // The stored value is read through Slots, and its primary key must end in F9.
        var pressed = SettingsView.Slots(_settings.Value("hotkeys.save_replay")).Primary;
        Assert.EndsWith("F9", pressed);
        // Taking F9 for Save clip frees Save replay, and HotkeysReplaced names the slot that was
        // freed.
        Press("Save clip", Avalonia.Input.Key.F9);
        Assert.Equal(["Save replay"], freed);
        var ini = await Saved();
        Assert.Equal(pressed, SettingsView.Slots(ini.Value("hotkeys.save_clip")).Primary);
        // The freed slot is saved with an empty primary key.
        Assert.Equal("", SettingsView.Slots(ini.Value("hotkeys.save_replay")).Primary);

        _settings.Set("hotkeys.allow_duplicates", "true");
        // The page is shown again so that it is built with duplicates allowed.
        Show(SettingCatalog.Categories.Single(one => one.Id == "hotkeys"));
        Press("Save replay", Avalonia.Input.Key.F9);
        // With duplicates allowed, the key stays on both slots and a visible marker names the
        // other one.
        Assert.Contains(_view.GetVisualDescendants().OfType<Border>(), one => one.IsVisible && AutomationProperties.GetName(one) == "Also used by Save clip");
    }

    [AvaloniaFact]
    public async Task A_folder_typed_keeps_the_old_one_and_a_cleanup_cap_asks_first()
    {
        var kept = new List<(FileKind, string)>();
        // The callbacks are set before Start. The old folder is always kept, and deleting is
        // agreed to only when the changes include the replay folder.
        _view.AskAboutOldFolder = (_, _, _) => Task.FromResult(OldFolderCard.Choice.Keep);
        _view.KeepOldFolder = (kind, was) => kept.Add((kind, was));
        IReadOnlyDictionary<string, string>? asked = null;
        // A folder moves with a yes, a cleanup is turned down.
        _view.AskBeforeDeleting = changes => { asked = changes; return Task.FromResult(changes.ContainsKey("storage.replay_directory")); };
        await Start("replays");
        var was = _settings.Value("storage.replay_directory");
        var box = Editor<TextBox>("Save to");
        box.Text = Path.Combine(_folder, "gone");
        box.Focus();
        Editor<TextBox>("File name").Focus();
        // The test waits until KeepOldFolder has recorded the Replay kind together with the path
        // held before the change.
        await Until(() => kept.Count == 1);
        Assert.Equal((FileKind.Replay, was), kept[0]);
        Assert.Equal(Path.Combine(_folder, "gone"), (await Saved()).Value("storage.replay_directory"));
        // The Open button may hold its text as a string or in a TextBlock. Clicking it raises a
        // notice titled after the row, Save to.
        Click(_view.GetVisualDescendants().OfType<Button>().Single(one => one.Content is TextBlock { Text: "Open" } || one.Content as string == "Open"));
        Assert.Equal("Save to", _said.Single());

        var cleanup = Editor<ToggleSwitch>("Delete replays when storage reaches");
        cleanup.IsChecked = true;
        // asked already holds the folder change at this point. The callback answers no unless the
        // folder key is among the changes it receives, and the switch ends off.
        await Until(() => asked!.ContainsKey("storage.replay_cleanup"));
        Assert.False(cleanup.IsChecked);
        // Refused, the cleanup is saved as false.
        Assert.Equal("false", (await Saved()).Value("storage.replay_cleanup"));
    }

    [AvaloniaFact]
    public async Task Notification_switches_follow_their_master_and_the_test_shows_a_sample()
    {
        await Start("notifications");
        Editor<ToggleSwitch>("Notifications, Sound").IsChecked = true;
        Editor<ToggleSwitch>("Replay saved, Enabled").IsChecked = true;
        Dispatcher.UIThread.RunJobs();
        // Each type's sound switch follows its own enabled switch: Replay saved was turned on,
        // Screenshot saved was not.
        Assert.True(Editor<ToggleSwitch>("Replay saved, Sound").IsEnabled);
        Assert.False(Editor<ToggleSwitch>("Screenshot saved, Sound").IsEnabled);
        var ini = await Saved();
        Assert.Equal("true", ini.Value("notifications.sound"));
        Assert.Equal("true", ini.Value("notifications.replay_saved_enabled"));
        Click(Editor<Button>("Show a sample notification"));
        // The sample raises a notice titled with the button's name.
        Assert.Equal("Show a sample notification", _said.Single());
    }

    [AvaloniaFact]
    public async Task Game_events_have_a_master_switch_and_a_switch_a_game()
    {
        await Start(SettingCatalog.GameEvents.Id);
        var master = Editor<ToggleSwitch>("Enable Game Events");
        master.IsChecked = false;
        // Turning the master off is saved as read_games false.
        Assert.Equal("false", (await Saved()).Value("game_events.read_games"));
        master.IsChecked = true;
        Dispatcher.UIThread.RunJobs();
        // The per-game switches carry the gameon class, one for each entry in
        // GameEventCatalog.Games, and they are found once the master is on again.
        var games = _view.GetVisualDescendants().OfType<ToggleSwitch>().Where(one => one.Classes.Contains("gameon")).ToList();
        Assert.Equal(GameEventCatalog.Games.Count, games.Count);
        // The second game's switch is flipped from whatever it held, and its EnabledKey must match
        // the result.
        games[1].IsChecked = !games[1].IsChecked;
        var ini = await Saved();
        Assert.Equal("true", ini.Value("game_events.read_games"));
        Assert.Equal(games[1].IsChecked == true ? "true" : "false", ini.Value(GameEventCatalog.Games[1].EnabledKey));
    }

    [AvaloniaFact]
    public async Task The_overlays_page_draws_a_card_an_overlay_with_its_colours_and_caption_languages()
    {
        await Start("overlays");
        Assert.Contains("Webcam", Words());
        Assert.Contains("Input overlay", Words());
        Assert.Contains("Captions", Words());
        // The first row labelled Color is taken and its second swatch clicked; the saved input
        // overlay colour must then not be empty.
        var row = _view.GetVisualDescendants().OfType<TextBlock>().First(one => one.Text == "Color").FindAncestorOfType<Grid>()!;
        var swatch = row.GetVisualDescendants().OfType<Button>().Where(one => one.Classes.Contains("swatch")).ElementAt(1);
        Click(swatch);
        var languages = Editor<ComboBox>("Languages");
        // Language choices are check boxes inside the combo's items, and the first unticked one is
        // ticked.
        var tick = languages.Items.OfType<ComboBoxItem>().Select(one => one.Content).OfType<CheckBox>().First(one => one.IsChecked != true);
        tick.IsChecked = true;
        // Setting IsChecked alone raises no Click, so the click is raised too. The box's Tag is
        // the code that captions.language must then contain.
        tick.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var ini = await Saved();
        Assert.NotEqual("", ini.Value("input_overlay.color"));
        Assert.Contains((string)tick.Tag!, ini.Value("captions.language"));
    }

    [AvaloniaFact]
    public async Task The_webcam_placed_on_the_live_stage_reaches_the_service_and_a_game_keeps_its_own_place()
    {
        // OverlaysViewWord is static and is set before Start, so the page is built with it.
        SettingsView.OverlaysViewWord = "both";
        await Start("overlays");
        Editor<ToggleSwitch>("Record my webcam").IsChecked = true;
        var camera = _view.GetVisualDescendants().OfType<WebcamPreview>().First(one => AutomationProperties.GetName(one) == "Where your webcam goes on new clips");
        // The webcam must be drawn and laid out before any drag points can be computed.
        await Until(() => camera.ShowsWebcam && camera.Bounds.Width > 0);
        // The window starts in the bottom right corner; dragged to the top left.
        Point At(double x, double y) => camera.TranslatePoint(new Point(camera.Bounds.Width * x, camera.Bounds.Height * y), _window!)!.Value;
        void Drag()
        {
            _window!.MouseDown(At(0.86, 0.85), MouseButton.Left);
            _window.MouseMove(At(0.3, 0.3));
            _window.MouseUp(At(0.3, 0.3), MouseButton.Left);
        }
        Drag();
        var ini = await Saved();
        Assert.Equal("true", ini.Value("webcam.enabled"));
        Assert.Equal("top_left", ini.Value("webcam.corner"));
        // With a game picked, the place is that game's own and the shared one stays.
        EditorView.WebcamGames = new WebcamPlaces();
        EditorView.WebcamGames.Remember("Apex Legends", new WebcamSpot("bottom_right", null, null, 25));
        _page.Open("overlays");
        var picker = Editor<ComboBox>("Positions for");
        try
        {
            await Until(() => picker.ItemCount > 1);
            // Item 1 is the remembered game, and its bottom_right spot shows before the drag.
            picker.SelectedIndex = 1;
            camera = _view.GetVisualDescendants().OfType<WebcamPreview>().First(one => AutomationProperties.GetName(one) == "Where your webcam goes on new clips");
            await Until(() => camera.ShownSpot.Corner == "bottom_right" && camera.Bounds.Width > 0);
            Drag();
            // Dragging with a game picked moves only that game's place, and the model is not made
            // dirty, so the shared place is not edited.
            Assert.Equal("top_left", EditorView.WebcamGames.For("Apex Legends")!.Value.Corner);
            Assert.False(_settings.IsDirty);
        }
        finally
        {
            // Reset in finally, so the picker and the static places return to shared even when an
            // assertion fails.
            picker.SelectedIndex = 0;
            EditorView.WebcamGames = new WebcamPlaces();
        }
    }

    [AvaloniaFact]
    public async Task The_settings_side_previews_move_the_keys_and_the_captions_and_frame_the_webcam()
    {
        SettingsView.OverlaysViewWord = "landscape";
        await Start("overlays");
        // A crop is set straight on the model; the framing button is expected to reset it to
        // 0,0,1,1.
        _settings.Set("webcam.crop", "0.25,0.25,0.5,0.5");
        Editor<ToggleSwitch>("Record keys, mouse and controller").IsChecked = true;
        Editor<ToggleSwitch>("Captions").IsChecked = true;
        // Each preview takes the pointer only where it draws: the board, the words.
        async Task Drag<T>(T preview) where T : Control, Avalonia.Rendering.ICustomHitTest
        {
            Point? on = null;
            // Scans a 20 by 20 grid of cell centres (400 points) for the first point the preview's
            // HitTest accepts, retrying until layout yields one. For example, at 21 gives column
            // 1, row 1, at 1.5/20 of the width and height.
            await Until(() => (on = Enumerable.Range(0, 400).Select(at => new Point(preview.Bounds.Width * (at % 20 + 0.5) / 20, preview.Bounds.Height * (at / 20 + 0.5) / 20))
                .Cast<Point?>().FirstOrDefault(point => preview.HitTest(point!.Value))) is not null);
            var from = preview.TranslatePoint(on!.Value, _window!)!.Value;
            _window!.MouseDown(from, MouseButton.Left);
            // The drag moves 60 right and 40 up, after which both saved left positions must be
            // set.
            _window.MouseMove(from + new Point(60, -40));
            _window.MouseUp(from + new Point(60, -40), MouseButton.Left);
        }
        await Drag(_view.GetVisualDescendants().OfType<OverlayPreview>().First(one => one.IsEffectivelyVisible));
        await Drag(_view.GetVisualDescendants().OfType<CaptionsPreview>().First(one => one.IsEffectivelyVisible));
        var framing = _view.GetVisualDescendants().OfType<WebcamCropper>().Single();
        // The cropper's panel holds exactly one button.
        Click(framing.FindAncestorOfType<StackPanel>()!.Children.OfType<Button>().Single());
        var ini = await Saved();
        Assert.NotEqual("", ini.Value("input_overlay.left"));
        Assert.NotEqual("", ini.Value("captions.left"));
        Assert.Equal("0,0,1,1", ini.Value("webcam.crop"));
    }

    [AvaloniaFact]
    public async Task Backup_diagnostics_and_the_stream_deck_row_go_to_the_window()
    {
        await Start("application");
        var asked = new List<string>();
        _view.ActionRequested += asked.Add;
        foreach (var words in new[] { "Export...", "Import...", "Restore...", "Copy diagnostics" })
            Buttons(words);
        // Each button raises ActionRequested with its own id; Restore maps to reset.
        Assert.Equal(["export", "import", "reset", "diagnostics"], asked);
        // Without the Stream Deck app (none on Linux) its rows stay off the page.
        Assert.Equal(DeckPlugin.NoApp, SettingsView.Deck);
        Assert.DoesNotContain("GARMEZA plugin", Words());
        // What the window does with each: MainWindowTests.Settings_backup_…
    }

    [AvaloniaFact]
    public async Task The_audio_apps_row_opens_its_card_and_keeps_what_it_holds()
    {
        await Start("audio");
        // The app list is set on the model and saved, then the page is reopened so that the row is
        // built from it.
        _settings.Set("audio.capture_from_app", "true");
        _settings.Set("audio.apps", "discord.exe");
        await Saved();
        _page.Open("audio");
        Click(Editor<AppListButton>("Also record audio from"));
        // The card is hosted in a window owned by the main one.
        var card = (AudioAppsCard)_window!.OwnedWindows.Single().Content!;
        Dispatcher.UIThread.RunJobs();
        Click(card.GetVisualDescendants().OfType<Button>().First(one => AutomationProperties.GetName(one) == "Remove this entry"));
        card.Cancel();
        // After its only entry is removed and the card cancelled, the model turns dirty and saves
        // an empty list.
        await Until(() => _settings.IsDirty);
        Assert.Equal("", (await Saved()).Value("audio.apps"));
    }

    [AvaloniaFact]
    public async Task A_games_own_settings_its_record_choice_the_exclusions_and_a_custom_run_reach_the_service()
    {
        await Start("replays");
        // A game with a cleanup of its own: the replays page links to its card, opened as the window opens it.
        Assert.True((await _client.SendAsync("SET_GAMES", "folder:/games/Apex\n    storage.replay_cleanup = true\n")).Ok);
        var list = new GameListModel();
        list.Load((await _client.SendAsync("GET_GAMELIST")).Payload);
        list.Games.Load((await _client.SendAsync("GET_GAMES")).Payload);
        _view.GameSettingsRequested += game =>
        {
            var own = list.Games.For(game, "", list.EntryFor(game));
            // The hosting task is discarded, and the card shows in an owned window that the test
            // reads back.
            _ = ModalLayer.HostAsync(new GameSettingsCard(own, _settings, game, () => list.Games.Keep(own), Devices), _window!);
        };
        _view.GameList = list;
        Buttons("Settings for Apex");
        var card = (ModalCard)_window!.OwnedWindows.Single().Content!;
        Editor<ToggleSwitch>("Capture mouse cursor", card).IsChecked = true;
        card.Cancel();
        Assert.True((await _client.SendAsync("SET_GAMES", list.Games.Payload())).Ok);
        // After the change and Cancel, the games payload sent next writes capture_cursor = true
        // into games.ini.
        Assert.Contains("capture.capture_cursor = true", File.ReadAllText(Path.Combine(_folder, "data", "games.ini")));

        // Excluding a game from its record choice puts its program on the exclusions; their card takes it off.
        var choice = RecordChoice.Box(list, _settings, "Apex", "/games/Apex/r5apex.exe")!;
        _window.Content = choice;
        // Picking Exclude appends an except line for the program's path to the list payload.
        choice.SelectedIndex = choice.Items.IndexOf("Exclude");
        Assert.EndsWith("\nexcept path:\"/games/Apex/r5apex.exe\"\n", list.Payload());
        _ = ModalLayer.HostAsync(new ExclusionsCard(list, [], []), _window);
        // The exclusions card is the last owned window; removing its one entry leaves no except
        // line in gamelist.ini.
        card = (ModalCard)_window.OwnedWindows.Last().Content!;
        Click(Editor<Button>("Remove this entry", card));
        Assert.True((await _client.SendAsync("SET_GAMELIST", list.Payload())).Ok);
        Assert.DoesNotContain("except", File.ReadAllText(Path.Combine(_folder, "data", "gamelist.ini")));

        // A custom run, as the window asks the service for one: the change goes with the verb, refused without a licence.
        var custom = new SessionSettingsCard(_settings, true, Devices);
        _ = ModalLayer.HostAsync(custom, _window);
        Editor<ToggleSwitch>("Capture mouse cursor", custom).IsChecked = true;
        Click(custom.GetVisualDescendants().OfType<Button>().Single(one => one.Content as string == "Run"));
        // Result holds only the changed setting. It is joined as key=value lines and sent with
        // RECORD_CUSTOM, which refuses with LicenseNeeded.
        var lines = string.Join('\n', custom.Result.Select(one => one.Key + "=" + one.Value));
        Assert.Equal("capture.capture_cursor=true", lines);
        Assert.Equal("LicenseNeeded", (await _client.SendAsync("RECORD_CUSTOM", lines)).ErrorCode);
    }

    [AvaloniaFact]
    public async Task The_capture_page_lists_the_rules_a_rule_opens_its_settings_and_the_exclusions_open()
    {
        await Start("audio");
        // Two rules are sent: a program path and any-game.
        Assert.True((await _client.SendAsync("SET_GAMELIST", "path:\"/games/Apex/r5apex.exe\"\nany-game\n")).Ok);
        var list = new GameListModel();
        list.Load((await _client.SendAsync("GET_GAMELIST")).Payload);
        // As MainWindow: the capture page is the list of what is recorded, and a rule's settings key opens its card.
        var rules = new GameListView { List = list };
        rules.SettingsRequested += entry => _ = ModalLayer.HostAsync(new GameSettingsCard(entry, _settings, GameListView.Describe(entry, [], true), list.Touch, Devices, []), _window!);
        // This handler runs after the one added in Start, so the capture page swaps the body for
        // the rule list, while every other page keeps the view.
        _page.CategoryRequested += category => _page.Body = category.Id == "capture" ? rules : _view;
        _page.Open("capture");
        // The program rule's settings button is named after the program file without its
        // extension.
        Click(Editor<Button>("Settings for r5apex", rules));
        var card = Assert.IsType<GameSettingsCard>(_window!.OwnedWindows.Single().Content);
        card.Cancel();
        Click(rules.GetVisualDescendants().OfType<Button>().Single(one => one.Content as string == "Exclusions"));
        // The exclusions card is waited for, within Until's limit, rather than checked at once.
        await Until(() => _window.OwnedWindows.LastOrDefault()?.Content is ExclusionsCard);
    }

    [AvaloniaFact]
    public async Task The_window_speaks_the_language_and_dates_picked()
    {
        await Start("application");
        try
        {
            var language = Editor<ComboBox>("Language");
            // Picking pt-PT changes Language.Current at once, and the page's words appear
            // translated.
            language.SelectedIndex = Language.Offered.ToList().FindIndex(one => one.Code == "pt-PT");
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("pt-PT", Language.Current);
            Assert.Contains("Abrir ao iniciar sessão", Words());
            // The row is looked up by its translated name. The box has one item ahead of
            // DateOrders, so ymd at index k is item k+1.
            Editor<ComboBox>(Language.Of("Date format")).SelectedIndex = 1 + Language.DateOrders.ToList().IndexOf("ymd");
            // With ymd picked, a formatted date begins with its four-digit year.
            Assert.Equal("2026", Language.DateLine(new DateTime(2026, 3, 4), false, true)[..4]);
            var ini = await Saved();
            Assert.Equal("pt-PT", ini.Value("window.language"));
            Assert.Equal("ymd", ini.Value("window.date_format"));
        }
        finally
        {
            // Language is static; restoring English and automatic dates keeps later tests on the
            // default wording.
            Language.Use("en");
            Language.UseDates("auto");
        }
    }
}
