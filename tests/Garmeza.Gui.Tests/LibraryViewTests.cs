/*
 * Tests that build a LibraryView in a headless window over files written into a fresh temp folder,
 * then drive it with clicks, keys, drags and drops and read back the listed and picked files.
 * Shown loads settings that point all three storage folders into that folder, opens the view on a
 * tab and shows it in a window that owns the tiles' brushes. The Click, Key and Tiles helpers run
 * the dispatcher's pending jobs so each assert sees the input's result. Until polls for work that
 * finishes later, such as file moves and pictures.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Settings;
using Garmeza.Gui.Views;

namespace Garmeza.Gui.Tests;

// The library page as the program builds it, over replays, recordings and screenshots made here.
public class LibraryViewTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own empty folder and no
    /// files carry over.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("garmeza-view-").FullName;
    /// <summary>
    /// Loaded from settings text by Shown, or directly by the pick-screen test, which sets only the
    /// replay folder.
    /// </summary>
    readonly SettingsModel _settings = new();
    /// <summary>
    /// Set by Shown or the pick-screen test; Click and Key need it, and Dispose closes it.
    /// </summary>
    Window? _window;

    // The match notes the tiles show are this test's own (none): another class's saved match made "now"
    // would put its chip over a new file's picture.
    public LibraryViewTests() => Matches.Folder = Path.Combine(_dir, "matches");

    /// <summary>
    /// Dispose also has to clear XDG_DATA_HOME, which the delete test sets so its bin lands under
    /// this folder.
    /// </summary>
    public void Dispose()
    {
        // The folders go while the page is up, so what its folder watches hear of it is posted to this
        // test's dispatcher: a post from their thread after the test would make the next test's own.
        Directory.Delete(_dir, true);
        // Gives the watchers' threads time to post before RunJobs drains their work on this
        // thread.
        Thread.Sleep(50);
        Dispatcher.UIThread.RunJobs();
        _window?.Close();
        // Null removes the variable, so later tests do not put their bin under a folder that is
        // gone.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
    }

    /// <summary>
    /// Writes four bytes, which the tile reports as 0 KB, and back-dates the write time so ordering
    /// is fixed: files made 1, 2 and 3 minutes ago list newest first as those three.
    /// </summary>
    string Made(string relative, int minutesAgo = 10)
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, [0, 1, 2, 3]);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-minutesAgo));
        return path;
    }

    /// <summary>
    /// Patience and SearchWait are static, so each test sets them again; a zero SearchWait lets
    /// typed search apply within one RunJobs. Stars and Folders are read from files in the temp
    /// folder, so tests can reload them from disk to check that they were saved.
    /// </summary>
    LibraryView Shown(string tab = "replays")
    {
        _settings.Load($"[storage]\nreplay_directory={_dir}/replays\nrecording_directory={_dir}/recordings\nscreenshot_directory={_dir}/shots\n");
        LibraryView.Patience = TimeSpan.FromSeconds(10);
        LibraryView.SearchWait = TimeSpan.Zero;
        var view = new LibraryView
        {
            Stars = Favorites.Load(Path.Combine(_dir, "favorites.txt")),
            Folders = LibraryFolders.Load(Path.Combine(_dir, "library-folders.txt")),
        };
        // The tab is chosen before the window exists and before Show reads the settings.
        view.OpenOn(tab, "");
        _window = Window(view);
        view.Show(_settings);
        // Focus lets the window's key presses reach the view's key handling.
        view.Focus();
        Dispatcher.UIThread.RunJobs();
        return view;
    }

    // The window wears the brushes the tiles' looks name, as the program's theme gives them.
    static Window Window(LibraryView view)
    {
        var window = new Window { Width = 1200, Height = 800, Content = view };
        foreach (var brush in new[] { "RaisedBrush", "RaisedEdgeBrush", "AccentPickBrush", "AccentPickHoverBrush" })
            window.Resources[brush] = Avalonia.Media.Brushes.DimGray;
        window.Show();
        return window;
    }

    /// <summary>
    /// Only file names are kept, in the view's own listed order, so asserts can compare ordered
    /// lists.
    /// </summary>
    static IReadOnlyList<string> Names(LibraryView view) => view.ListedFiles().Select(Path.GetFileName).ToList()!;

    /// <summary>
    /// The jobs run first so that tiles built by posted work exist before they are looked up.
    /// </summary>
    List<Border> Tiles(LibraryView view)
    {
        Dispatcher.UIThread.RunJobs();
        return view.GetVisualDescendants().OfType<Border>().Where(one => one.Classes.Contains("tile")).ToList();
    }

    void Click(Control at, RawInputModifiers keys = RawInputModifiers.None)
    {
        // The press lands halfway across and a third of the way down the control, converted into
        // window coordinates.
        var middle = at.TranslatePoint(new Point(at.Bounds.Width / 2, at.Bounds.Height / 3), _window!)!.Value;
        _window!.MouseDown(middle, MouseButton.Left, keys);
        _window.MouseUp(middle, MouseButton.Left, keys);
        Dispatcher.UIThread.RunJobs();
    }

    void Key(Key key, RawInputModifiers keys = RawInputModifiers.None)
    {
        // Sends the logical key only, with no physical key or text, so shortcuts match but no text
        // is typed.
        _window!.KeyPress(key, keys, PhysicalKey.None, null);
        Dispatcher.UIThread.RunJobs();
    }

    static async Task Until(Func<bool> done)
    {
        // At most 200 tries of 20 ms, about four seconds, running jobs on each try; the final
        // assert turns a timeout into a failure.
        for (var tries = 0; !done() && tries < 200; tries++)
        {
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.True(done());
    }

    [AvaloniaFact]
    public void The_tabs_list_replays_recordings_screenshots_recent_favorites_and_pinned_folders()
    {
        // a.mp4 lies in a subfolder, d.mp4 in a folder no tab reads, and notes.txt is not a
        // picture, so the Replays root starts empty.
        Made("replays/Game/a.mp4", 3);
        var recording = Made("recordings/b.mkv", 2);
        Made("shots/c.png", 1);
        Made("other/d.mp4");
        Made("shots/notes.txt");
        var view = Shown();
        Assert.Empty(Names(view));
        Assert.True(view.GoToTab("recent"));
        // Recent mixes all three kinds, newest first: c made 1 minute ago, b 2, a 3.
        Assert.Equal(["c.png", "b.mkv", "a.mp4"], Names(view));
        // Favorites with nothing starred says so; back on Recent the sentence is gone from over the
        // tiles, and a click on a caption picks its tile.
        view.GoToTab("favorites");
        var sentence = view.GetVisualDescendants().OfType<TextBlock>().Single(text => text.Name == "EmptyText");
        Assert.Equal("Nothing favorited yet. Click the star on a file to add it here.", sentence.Text);
        Assert.True(sentence.IsVisible);
        view.GoToTab("recent");
        Assert.Equal(["c.png", "b.mkv", "a.mp4"], Names(view));
        Assert.False(sentence.IsVisible);
        // The second tile is b.mkv; its panel's second child is the caption text.
        Click(((StackPanel)Tiles(view)[1].Child!).Children[1]);
        Assert.Equal(["b.mkv"], view.PickedFiles().Select(Path.GetFileName));
        view.GoToTab("screenshots");
        Assert.Equal(["c.png"], Names(view));
        view.Stars.Toggle(recording);
        view.GoToTab("favorites");
        Assert.Equal(["b.mkv"], Names(view));
        // Pinning the folder shows its tab, which lists d.mp4 only.
        view.AddFolder(Path.Combine(_dir, "other"));
        Assert.Equal(["d.mp4"], Names(view));
    }

    [AvaloniaFact]
    public void Subfolders_open_and_back_forward_and_up_return()
    {
        Made("replays/Game/a.mp4");
        Made("replays/b.mp4");
        var view = Shown();
        Assert.Equal(["b.mp4"], Names(view));
        view.Enter("Game");
        Assert.Equal(["a.mp4"], Names(view));
        view.Up();
        Assert.Equal(["b.mp4"], Names(view));
        view.Forward();
        Assert.Equal(["a.mp4"], Names(view));
        // Back after Forward leaves the subfolder, so the view is no longer inside one.
        Key(Avalonia.Input.Key.Back);
        Assert.False(view.Inside);
        view.GoToTab("recordings");
        view.GoToTab("replays");
        // Leaving for another tab and returning shows Replays again.
        Assert.Equal("replays", view.Tab);
    }

    [AvaloniaFact]
    public void Search_sort_and_filters_narrow_the_list()
    {
        Made("replays/alpha.mp4", 1);
        Made("replays/beta.mp4", 2);
        var starred = Made("replays/Game/gamma.mp4", 3);
        var view = Shown();
        // gamma.mp4 is in a subfolder, so the root lists only alpha and beta.
        view.SortOrders = "replays=2";
        Assert.Equal(["alpha.mp4", "beta.mp4"], Names(view));
        view.FocusSearch();
        // "mm" matches only gamma, and the search reaches it inside the Game subfolder.
        _window!.KeyTextInput("mm");
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(["gamma.mp4"], Names(view));
        view.FindControl<TextBox>("SearchBox")!.Text = "";
        view.Stars.Toggle(starred);
        var rows = ((MenuFlyout)view.FindControl<Button>("FilterButton")!.Flyout!).Items.OfType<MenuItem>().ToList();
        // With gamma starred, the filter's first row leaves just that file.
        rows[0].RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.Equal(["gamma.mp4"], Names(view));
    }

    [AvaloniaFact]
    public async Task A_tile_shows_its_title_facts_star_and_picture_and_the_preview_opens_over_it()
    {
        HoverPreview.Use("popup");
        // The date and time in the name are read back as the tile's caption, which ends in the
        // hour and minute.
        Made("replays/Game 2026-01-02 10-11-12.mp4");
        var view = Shown();
        var tile = Tiles(view).Single();
        var words = tile.GetVisualDescendants().OfType<TextBlock>().Select(one => one.Text).ToList();
        Assert.Contains(words, one => one!.StartsWith("Replay · ") && one.EndsWith("10:11"));
        Assert.Contains(words, one => one!.StartsWith("0 KB"));
        Assert.Single(tile.GetVisualDescendants().OfType<TextBlock>(), one => one.Classes.Contains("star"));
        var shot = Path.Combine(_dir, "shots", "shot.png");
        Directory.CreateDirectory(Path.GetDirectoryName(shot)!);
        // A greyscale PNG, larger than the tile, as a screenshot may be: its picture is shown too.
        using (var made = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(1280, 720, SkiaSharp.SKColorType.Gray8)))
            File.WriteAllBytes(shot, made.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray());
        view.GoToTab("screenshots");
        tile = Tiles(view).Single();
        // The picture loads later, so the test waits until an image holds a bitmap.
        await Until(() => tile.GetVisualDescendants().OfType<Image>().Any(one => one.Source is Avalonia.Media.Imaging.Bitmap));
        _window!.MouseMove(tile.TranslatePoint(new Point(60, 60), _window)!.Value);
        // Hovering the tile opens the preview in the overlay layer; its path is the one hovered.
        await Until(() => Avalonia.Controls.Primitives.OverlayLayer.GetOverlayLayer(view)!.Children.Count > 0);
        Assert.Equal(shot, HoverPreview.Hovered);
    }

    [AvaloniaFact]
    public void The_shown_tab_is_underlined_in_the_accent()
    {
        Made("replays/a.mp4");
        var slider = Shown().GetVisualDescendants().OfType<Border>().Single(one => one.Name == "Slider");
        // The slider's fill is compared with the theme's accent colour.
        Assert.Equal(slider.FindResource("SystemAccentColor"), (slider.Background as Avalonia.Media.ISolidColorBrush)?.Color);
    }

    [AvaloniaFact]
    public void Clicks_ctrl_shift_and_keys_pick_tiles()
    {
        Made("replays/a.mp4", 1);
        Made("replays/b.mp4", 2);
        Made("replays/c.mp4", 3);
        var view = Shown();
        var tiles = Tiles(view);
        // tiles[0] is a, the newest; Shift on c picks all three, Ctrl on b drops it to two, and
        // Right moves the pick to c alone.
        Click(tiles[0]);
        Assert.Equal(["a.mp4"], view.PickedFiles().Select(Path.GetFileName));
        Click(tiles[2], RawInputModifiers.Shift);
        Assert.Equal(3, view.PickedFiles().Count);
        Click(tiles[1], RawInputModifiers.Control);
        Assert.Equal(2, view.PickedFiles().Count);
        Key(Avalonia.Input.Key.Right);
        Assert.Equal(["c.mp4"], view.PickedFiles().Select(Path.GetFileName));
        Key(Avalonia.Input.Key.A, RawInputModifiers.Control);
        Assert.Equal(3, view.PickedFiles().Count);
        // A band dragged from the empty floor below over the last two tiles picks just those.
        var from = tiles[2].TranslatePoint(new Point(tiles[2].Bounds.Width - 4, tiles[2].Bounds.Height + 40), _window!)!.Value;
        var to = tiles[1].TranslatePoint(new Point(tiles[1].Bounds.Width / 2, tiles[1].Bounds.Height / 2), _window!)!.Value;
        _window!.MouseDown(from, MouseButton.Left);
        _window.MouseMove(to, RawInputModifiers.LeftMouseButton);
        _window.MouseUp(to, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        // The band picks in no set order, so the names are sorted before they are compared.
        Assert.Equal(["b.mp4", "c.mp4"], view.PickedFiles().Select(Path.GetFileName).Order());
    }

    [AvaloniaFact]
    public void Enter_plays_the_pick_here_and_the_menu_edits_two_together()
    {
        var a = Made("replays/a.mp4", 1);
        var b = Made("replays/b.mp4", 2);
        var view = Shown();
        Opening? played = null;
        IReadOnlyList<string>? together = null;
        view.PlayRequested += opening => played = opening;
        view.EditTogetherRequested += paths => together = paths;
        Click(Tiles(view)[0]);
        // Enter plays the picked clip and passes along the listed order, so the player can move on
        // to b.
        Key(Avalonia.Input.Key.Enter);
        Assert.Equal(a, played!.Path);
        Assert.Equal([a, b], played.Order);
        var menu = view.MenuOn([a, b], [a, b]);
        ((MenuItem)menu.Items[1]!).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // The second menu item hands the two paths on in reverse of how they were given.
        Assert.Equal([b, a], together);
    }

    [AvaloniaFact]
    public async Task Delete_goes_to_the_bin_and_undo_brings_it_back()
    {
        // The bin follows XDG_DATA_HOME, so the trashed file lands under data/Trash in this
        // folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_dir, "data"));
        var clip = Made("replays/a.mp4");
        var view = Shown();
        // A delete is done when it says so; only then is its undo step the latest (the steps are the window's, shared).
        var said = new List<string>();
        view.Notice += one => said.Add(one.Title);
        Click(Tiles(view)[0]);
        Key(Avalonia.Input.Key.Delete);
        await Until(() => !File.Exists(clip) && view.ListedFiles().Count == 0 && said.Count == 1);
        // Ctrl+Z brings it back, Ctrl+Y deletes again, and a second Ctrl+Z restores it once more.
        Key(Avalonia.Input.Key.Z, RawInputModifiers.Control);
        await Until(() => File.Exists(clip) && view.ListedFiles().Count == 1);
        Key(Avalonia.Input.Key.Y, RawInputModifiers.Control);
        await Until(() => !File.Exists(clip) && view.ListedFiles().Count == 0);
        Key(Avalonia.Input.Key.Z, RawInputModifiers.Control);
        await Until(() => File.Exists(clip) && view.ListedFiles().Count == 1);
        view.Confirm = (_, _, _) => Task.FromResult(true);
        Click(Tiles(view)[0]);
        // Shift+Delete, once confirmed, removes the file without putting it in the bin, so
        // Trash/files stays empty.
        Key(Avalonia.Input.Key.Delete, RawInputModifiers.Shift);
        await Until(() => !File.Exists(clip) && said.Count == 2);
        Assert.Empty(Directory.GetFiles(Path.Combine(_dir, "data", "Trash", "files")));
    }

    [AvaloniaFact]
    public async Task Rename_tells_the_service_and_undo_names_it_back()
    {
        var clip = Made("replays/a.mp4");
        var view = Shown();
        var sent = new List<string>();
        // The name is given without an extension; the file keeps .mp4.
        view.AskForName = (_, _, was) => Task.FromResult<string?>("b");
        view.Send = (verb, body) => { sent.Add(verb + "\n" + body); return Task.FromResult(GarmezaResponse.Success("")); };
        Click(Tiles(view)[0]);
        Key(Avalonia.Input.Key.F2);
        var renamed = Path.Combine(_dir, "replays", "b.mp4");
        await Until(() => File.Exists(renamed));
        // The message is the verb on one line, then from= and to= lines, each ending in a newline.
        Assert.Equal($"FILES_MOVED\nfrom={clip}\nto={renamed}\n", sent.Single());
        Key(Avalonia.Input.Key.Z, RawInputModifiers.Control);
        await Until(() => File.Exists(clip));
    }

    [AvaloniaFact]
    public async Task Copied_files_paste_into_the_folder_shown()
    {
        var clip = Made("replays/Game/a.mp4");
        var view = Shown();
        view.Enter("Game");
        Click(Tiles(view)[0]);
        Key(Avalonia.Input.Key.C, RawInputModifiers.Control);
        // Waits a fixed 100 ms after the copy before leaving the folder.
        await Task.Delay(100);
        view.Up();
        Key(Avalonia.Input.Key.V, RawInputModifiers.Control);
        await Until(() => File.Exists(Path.Combine(_dir, "replays", "a.mp4")));
        Assert.True(File.Exists(clip));
        // Cut and pasted, a file moves.
        var moving = Made("replays/Game/b.mp4");
        view.Enter("Game");
        // Game now holds a.mp4 and b.mp4; the tile is chosen by a caption containing "b".
        Click(Tiles(view).Single(one => one.GetVisualDescendants().OfType<TextBlock>().Any(words => words.Text?.Contains("b") == true)));
        Key(Avalonia.Input.Key.X, RawInputModifiers.Control);
        await Task.Delay(100);
        view.Up();
        Key(Avalonia.Input.Key.V, RawInputModifiers.Control);
        await Until(() => File.Exists(Path.Combine(_dir, "replays", "b.mp4")) && !File.Exists(moving));
        // A file dropped from elsewhere comes into the folder shown.
        var dropped = new DataTransfer();
        // The dropped item is a storage file for a path outside every library folder.
        dropped.Add(DataTransferItem.CreateFile(await _window!.StorageProvider.TryGetFileFromPathAsync(new Uri(Made("elsewhere/d.mp4")))));
        var at = view.TranslatePoint(new Point(400, 400), _window)!.Value;
        foreach (var step in new[] { RawDragEventType.DragEnter, RawDragEventType.DragOver, RawDragEventType.Drop })
            _window.DragDrop(at, step, dropped, DragDropEffects.Copy | DragDropEffects.Move);
        await Until(() => File.Exists(Path.Combine(_dir, "replays", "d.mp4")));
    }

    [AvaloniaFact]
    public async Task The_menu_edits_shares_and_shows_in_folder()
    {
        var a = Made("replays/a.mp4");
        var view = Shown();
        var done = new List<string>();
        // As MainWindow hands the library its file actions.
        view.Use(new FileActions
        {
            Notice = _ => { }, Confirm = (_, _, _) => Task.FromResult(true), AskForName = (_, _, _) => Task.FromResult<string?>(null),
            Stars = view.Stars, Play = opening => done.Add("play " + opening.Path), Edit = opening => done.Add("edit " + opening.Path),
            EditTogether = _ => { }, AddToEdit = _ => { }, EditHasClip = () => false,
            Share = (path, place) => done.Add("share " + path + " " + place), Combine = (_, _) => { }, CanEncode = () => true,
            Encodable = () => ["h264"], Send = (_, _) => Task.FromResult<GarmezaResponse?>(GarmezaResponse.Success("")),
            Gone = _ => { }, MovedAway = _ => Task.CompletedTask,
        });
        var menu = view.MenuOn([a], [a]);
        menu.Open(Tiles(view)[0]);
        Dispatcher.UIThread.RunJobs();
        ((MenuItem)menu.Items[1]!).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        var share = (MenuItem)menu.Items[5]!;
        var place = share.Items.OfType<MenuItem>().First();
        place.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // Show in folder opens the file's folder with xdg-open (here a stand-in that notes what it was given).
        var opener = Path.Combine(_dir, "bin", "xdg-open");
        Directory.CreateDirectory(Path.GetDirectoryName(opener)!);
        File.WriteAllText(opener, $"#!/bin/sh\necho \"$@\" > {_dir}/opened\n");
        // 0b111_101_101 is rwxr-xr-x, so the script can run.
        File.SetUnixFileMode(opener, (UnixFileMode)0b111_101_101);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Its folder goes first on PATH and is put back in the finally block, even if the click
        // throws.
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(opener) + ":" + path);
        try { ((MenuItem)menu.Items[13]!).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent)); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        menu.Close();
        // Edit and share ran; nothing played.
        Assert.Equal(["edit " + a, $"share {a} {place.Header}"], done);
        var opened = Path.Combine(_dir, "opened");
        // The script writes its arguments and a newline, so the file holds the clip's folder.
        await Until(() => File.Exists(opened) && File.ReadAllText(opened) == Path.GetDirectoryName(a) + "\n");
    }

    [AvaloniaFact]
    public void Ctrl_D_stars_the_pick()
    {
        var clip = Made("replays/a.mp4");
        var view = Shown();
        Click(Tiles(view)[0]);
        Key(Avalonia.Input.Key.D, RawInputModifiers.Control);
        Assert.True(view.Stars.Contains(clip));
        // Reloading favorites.txt shows the star was saved at once.
        Assert.True(Favorites.Load(Path.Combine(_dir, "favorites.txt")).Contains(clip));
    }

    [AvaloniaFact]
    public void A_pinned_folder_is_kept_for_the_next_start_and_unpinned()
    {
        var view = Shown();
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "mine")).FullName;
        view.AddFolder(folder);
        // Pinning writes library-folders.txt straight away, and unpinning empties it.
        Assert.Equal([folder], LibraryFolders.Load(Path.Combine(_dir, "library-folders.txt")).Paths);
        view.RemoveFolder(folder);
        Assert.Empty(LibraryFolders.Load(Path.Combine(_dir, "library-folders.txt")).Paths);
    }

    [AvaloniaFact]
    public void The_pick_screen_chooses_clips_only()
    {
        Made("replays/a.mp4");
        Made("replays/b.png");
        _settings.Load($"[storage]\nreplay_directory={_dir}/replays\n");
        var view = new LibraryView { Stars = Favorites.Load(Path.Combine(_dir, "favorites.txt")) };
        _window = Window(view);
        // Clips-only picking with many allowed: Ctrl+A picks all, and Enter raises Chosen with the
        // mp4 alone, leaving the png out.
        view.ShowPicking(_settings, clipsOnly: true, many: true);
        view.Focus();
        IReadOnlyList<string>? chosen = null;
        view.Chosen += picked => chosen = picked;
        Dispatcher.UIThread.RunJobs();
        Key(Avalonia.Input.Key.A, RawInputModifiers.Control);
        Key(Avalonia.Input.Key.Enter);
        Assert.Equal([Path.Combine(_dir, "replays", "a.mp4")], chosen);
    }

    [AvaloniaFact]
    public async Task A_folder_carried_from_the_more_list_leaves_no_look_behind_when_the_list_closes()
    {
        var view = Shown();
        // Twelve long folder names make room for a popup list behind the AddFolderTab button.
        for (var i = 0; i < 12; i++)
            view.AddFolder(Directory.CreateDirectory(Path.Combine(_dir, $"a folder with a long name {i}")).FullName);
        Dispatcher.UIThread.RunJobs();
        Click(view.GetVisualDescendants().OfType<Avalonia.Controls.Primitives.ToggleButton>().Single(one => one.Name == "AddFolderTab"));
        // The first toggle in the open popup whose Tag is a string is a folder entry.
        var entry = view.GetVisualDescendants().OfType<Avalonia.Controls.Primitives.Popup>().Single(one => one.IsOpen).Child!.GetVisualDescendants().OfType<Avalonia.Controls.Primitives.ToggleButton>().First(one => one.Tag is string);
        var layer = Avalonia.Controls.Primitives.OverlayLayer.GetOverlayLayer(view)!;
        var at = entry.TranslatePoint(new Point(20, entry.Bounds.Height / 2), _window!)!.Value;
        _window!.MouseDown(at, MouseButton.Left);
        // Moving 30 px with the button held starts a drag, whose look is the single overlay child.
        _window.MouseMove(at + new Point(0, 30), RawInputModifiers.LeftMouseButton);
        Dispatcher.UIThread.RunJobs();
        Assert.Single(layer.Children);
        // Escape closes the popup while the button is still down; after release the overlay must
        // empty.
        Key(Avalonia.Input.Key.Escape);
        Assert.False(view.GetVisualDescendants().OfType<Avalonia.Controls.Primitives.Popup>().Single().IsOpen, "open");
        _window.MouseUp(at + new Point(0, 30), MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        await Until(() => layer.Children.Count == 0);
    }
}
