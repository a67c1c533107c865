using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;
using Garmeza.Gui.Views;

namespace Garmeza.Gui.Tests;

// The player's and the editor's jobs, through EditorView as the window builds it, over the native stand-ins.
public sealed class EditorViewTests() : EditorPages(Place)
{
    static readonly string Place = Directory.CreateTempSubdirectory("garmeza-editor-").FullName;

    [AvaloniaFact]
    public void The_player_opens_a_clip_and_a_screenshot_and_says_why_a_missing_file_will_not_open()
    {
        var view = Page(true);
        view.Show(Clip("one.mp4"));
        Until(() => view.AttachesForTest == 1);
        view.Show(Clip("shot.png"));
        Until(() => view.AttachesForTest == 2);
        Assert.True(view.HasFile);
        view.Show(Path.Combine(Folder, "gone.mp4"));
        Until(() => Said(view).Contains("no longer where it was"));
    }

    [AvaloniaFact]
    public void The_player_plays_pauses_seeks_and_steps_a_frame()
    {
        var view = Page(true);
        view.Show(Clip("play.mp4"));
        Until(() => view.AttachesForTest == 1);
        // The player plays what it opens; Space pauses it, Home goes to the start, '.' a frame on.
        var bar = view.GetLogicalDescendants().OfType<Seekbar>().Single();
        Until(() => bar.Position > 0.1);
        Press(view, Key.Space, PhysicalKey.Space);
        var paused = bar.Position;
        Until(() => true);
        Thread.Sleep(200);
        Until(() => true);
        Assert.Equal(paused, bar.Position, 2);
        Press(view, Key.Home, PhysicalKey.Home);
        Until(() => bar.Position == 0);
        Press(view, Key.OemPeriod, PhysicalKey.Period);
        Until(() => bar.Position > 0);
        Assert.Equal(1 / 30d, bar.Position, 3);
    }

    [AvaloniaFact]
    public void A_screenshot_is_turned_in_the_player_saved_over_and_reverted()
    {
        var view = Page(true);
        var shot = Clip("turn.png");
        view.Show(shot);
        Until(() => view.AttachesForTest == 1);
        Press(view, Key.E, PhysicalKey.E);
        Press(view, Key.R, PhysicalKey.R);
        Until(() => view.TurnsAskedForTest == 1);
        Click(view, "Save");
        // Written again by the picture stand-in (a plain PNG where the one-byte file was), and shown again.
        Until(() => new FileInfo(shot).Length > 1 && view.AttachesForTest == 2);
        PixelSize Written() { using var png = new Avalonia.Media.Imaging.Bitmap(shot); return png.PixelSize; }
        // Edited again it is taken up on the original, turned as it was kept: saved again, it is still 1080×1920.
        Press(view, Key.E, PhysicalKey.E);
        Until(() => view.AttachesForTest == 3);
        // Its look is the one it was kept with: none, as nobody set one.
        Assert.All(view.GetLogicalDescendants().OfType<LookControls>().Single().GetLogicalDescendants().OfType<Slider>(), slider => Assert.Equal(0, slider.Value));
        Click(view, "Save");
        Until(() => view.AttachesForTest == 4);
        Assert.Equal(new PixelSize(1080, 1920), Written());
        // The file menu's Revert puts the picture as it was back, and shows it again.
        Pick(FileRow(view, "Revert to original"));
        Until(() => new FileInfo(shot).Length == 1 && view.AttachesForTest == 5);
        // Edited again it is whole, the reverted edit having no crop: turned and saved, it is written 1080×1920.
        Press(view, Key.E, PhysicalKey.E);
        Until(() => view.AttachesForTest == 6);
        Press(view, Key.R, PhysicalKey.R);
        Until(() => view.TurnsAskedForTest == 2);
        Click(view, "Save");
        Until(() => new FileInfo(shot).Length > 1 && view.AttachesForTest == 7);
        Assert.Equal(new PixelSize(1080, 1920), Written());
    }

    [AvaloniaFact]
    public void The_editor_splits_trims_undoes_and_redoes_on_its_timeline()
    {
        var view = Page(false);
        view.Show(Clip("cut.mp4"));
        Until(() => view.AttachesForTest == 1);
        var timeline = view.GetLogicalDescendants().OfType<Timeline>().Single();
        Press(view, Key.Right, PhysicalKey.ArrowRight);
        Until(() => timeline.Position > 0);
        var at = timeline.Position;
        Press(view, Key.S, PhysicalKey.S);
        Until(() => timeline.Clips.Count == 2);
        Assert.Equal(at, timeline.Clips[1].In, 3);
        // W ends the piece under the playhead here: a second on, the second piece is trimmed.
        Press(view, Key.Right, PhysicalKey.ArrowRight, RawInputModifiers.Shift);
        Until(() => timeline.Position > at);
        Press(view, Key.W, PhysicalKey.W);
        Until(() => timeline.Clips[1].Out < 10);
        Assert.Equal(at + 1, timeline.Clips[1].Out, 3);
        Press(view, Key.Z, PhysicalKey.Z, RawInputModifiers.Control);
        Until(() => timeline.Clips[1].Out == 10);
        Press(view, Key.Z, PhysicalKey.Z, RawInputModifiers.Control);
        Until(() => timeline.Clips.Count == 1);
        Press(view, Key.Y, PhysicalKey.Y, RawInputModifiers.Control);
        Until(() => timeline.Clips.Count == 2);
        // The rail's undo key, clicked, does the same; it turns itself off and the keys still work.
        var undo = view.GetLogicalDescendants().OfType<Button>().Single(key => ToolTip.GetTip(key) as string == "Undo");
        var window = (Window)TopLevel.GetTopLevel(view)!;
        var on = undo.TranslatePoint(new Point(10, 10), window)!.Value;
        window.MouseDown(on, MouseButton.Left);
        window.MouseUp(on, MouseButton.Left);
        Until(() => timeline.Clips.Count == 1 && !undo.IsEnabled);
        Press(view, Key.Y, PhysicalKey.Y, RawInputModifiers.Control);
        Until(() => timeline.Clips.Count == 2);
    }

    [AvaloniaFact]
    public void The_editor_adds_a_clip_a_picture_and_a_text_layer()
    {
        var view = Page(false);
        view.Show(Clip("first.mp4"));
        Until(() => view.AttachesForTest == 1);
        var timeline = view.GetLogicalDescendants().OfType<Timeline>().Single();
        // As the library's "add to the edit" hands files to the editor.
        view.AddClips([Clip("second.mp4")]);
        Until(() => timeline.Clips.Count == 2);
        Assert.Equal(20, timeline.StorylineEnd, 3);
        view.AddClips([Clip("picture.png")]);
        Until(() => view.PicturesAddedForTest == 1);
        // The picture's ten seconds count in the edit's length and on the clock.
        Assert.Contains("0:30.0|30.0s", Said(view));
        var layers = timeline.Layers.Count;
        Press(view, Key.T, PhysicalKey.T);
        Until(() => timeline.Layers.Count == layers + 1);
    }

    [AvaloniaFact]
    public void A_clip_whose_read_fails_is_dropped_and_the_next_one_still_goes_in()
    {
        var view = Page(false);
        view.Show(Clip("kept.mp4"));
        Until(() => view.AttachesForTest == 1);
        var timeline = view.GetLogicalDescendants().OfType<Timeline>().Single();
        // The join check throws on the thread that reads the clip: the clip is not put in, and nothing goes down.
        view.JoinCheckForTest = _ => throw new IOException("the disk went away");
        view.AddClips([Clip("lost.mp4")]);
        Dispatcher.UIThread.MainLoop(new CancellationTokenSource(300).Token);
        view.JoinCheckForTest = null;
        view.AddClips([Clip("after.mp4")]);
        Until(() => view.ClipsBroughtForTest == 1);
        Assert.Equal(2, timeline.Clips.Count);
    }

    [AvaloniaFact]
    public void Captions_without_the_model_say_its_download_failed_and_with_it_come_from_speech()
    {
        var settings = new SettingsModel();
        settings.Set("captions.enabled", "true");
        // No model here (another test may have put one in place).
        if (File.Exists(SpeechModel.Small.PathOf)) File.Delete(SpeechModel.Small.PathOf);
        var view = Page(false, settings);
        view.Show(Clip("said.mp4"));
        // No model and no download in this build: the download is asked for, fails and says why,
        // and the strip shows the captions waiting.
        var timeline = view.GetLogicalDescendants().OfType<Timeline>().Single();
        Until(() => SpeechDownload.Problem is not null && timeline.CaptionsWaitingForTest.Chips > 0
            && timeline.CaptionsWaitingForTest.Words == "The download did not finish: " + SpeechDownload.Problem);

        // With the model in place the speech stand-in's lines come onto the strip.
        Directory.CreateDirectory(SpeechModel.Folder);
        File.WriteAllBytes(SpeechModel.Small.PathOf, [0]);
        view.Show(Clip("said2.mp4"));
        Until(() => timeline.SaidShownLines.Count > 0);
    }

    [AvaloniaFact]
    public void The_captions_key_turns_the_players_captions_off_and_the_editors_eye_shut()
    {
        var settings = new SettingsModel();
        settings.Set("captions.enabled", "true");
        // The model in place, so no download is asked for.
        Directory.CreateDirectory(SpeechModel.Folder);
        File.WriteAllBytes(SpeechModel.Small.PathOf, [0]);
        Button Key(EditorView page) => page.GetLogicalDescendants().OfType<Button>().Single(b => b.Content is TextBlock { Text: "\uE51C" or "\uE51E" });
        var player = Page(true, settings);
        player.Show(Clip("said3.mp4"));
        Until(() => Key(player).IsVisible);
        Key(player).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.Equal("false", settings.Value("window.show_captions"));

        var editor = Page(false, settings);
        editor.Show(Clip("said4.mp4"));
        var timeline = editor.GetLogicalDescendants().OfType<Timeline>().Single();
        Until(() => Key(editor).IsVisible && timeline.CaptionsShownNow);
        Key(editor).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.False(timeline.CaptionsShownNow);
    }

    [AvaloniaFact]
    public void A_caption_line_is_edited_the_captions_styled_and_the_export_burns_them_in()
    {
        using var service = Service();
        // Captions turned on in the settings the stand-in keeps, and the speech model in place.
        var data = Directory.CreateDirectory(Path.Combine(Garmeza.Gui.Ipc.SocketTransport.Folder, "data")).FullName;
        var bin = Path.GetDirectoryName(service.MainModule!.FileName)!;
        File.WriteAllText(Path.Combine(data, "config.ini"), File.ReadAllText(Path.Combine(bin, "defaults.ini")) + "\n[captions]\nenabled=true\n");
        Directory.CreateDirectory(SpeechModel.Folder);
        File.WriteAllBytes(SpeechModel.Small.PathOf, [0]);
        var window = new MainWindow();
        using var boxes = Control.LoadedEvent.AddClassHandler<TextBox>((box, _) => edited = box);
        try
        {
            var (modals, view) = EditorOnRail(window);
            var clip = Clip("burn.mp4");
            view.Show(clip);
            var timeline = view.GetLogicalDescendants().OfType<Timeline>().Single();
            Until(() => timeline.SaidShownLines.Count > 0);
            // The captions strip's right-click menu, pressed on the strip at 3-4 s (in the second line).
            MenuItem StripRow(string words)
            {
                var at = (from y in Enumerable.Range(0, (int)timeline.Bounds.Height)
                          from x in Enumerable.Range(0, (int)timeline.Bounds.Width)
                          where timeline.PickOverlayUnder(new Point(x, y)) is (int.MinValue + 3, > 3 and < 4)
                          select timeline.TranslatePoint(new Point(x, y), window)!.Value).First();
                window.MouseDown(at, MouseButton.Right);
                window.MouseUp(at, MouseButton.Right);
                return timeline.ContextMenu!.Items.OfType<MenuItem>().Single(item => item.Header as string == words && item.IsVisible);
            }
            // The second line split (the strip's lines are then the edit's own), and the first,
            // under the playhead, said in other words.
            Pick(StripRow("Split here"));
            Until(() => timeline.SaidOwned);
            Pick(StripRow("Edit this caption"));
            Until(() => edited?.Text == "Words heard in line 1");
            edited!.Text = "Edited words";
            Click((Control)edited.Parent!, "Save");
            Until(() => timeline.CaptionChipsForTest.Any(chip => chip.Text == "Edited words"));
            // A font of their own for this edit.
            Pick(StripRow("Captions style..."));
            Until(() => view.GetLogicalDescendants().OfType<CaptionsStylePopover>().Any());
            view.GetLogicalDescendants().OfType<ComboBox>().Single(box => Avalonia.Automation.AutomationProperties.GetName(box) == "Font").SelectedIndex = 4;
            // The export burns them in: a captions layer, their look and the edited captions' file.
            var request = "";
            var send = view.Send;
            view.Send = (verb, payload) => { if (verb == "EXPORT") request = payload; return send(verb, payload); };
            Click(view, "Export");
            Until(() => modals.Top is ExportCard);
            Click(modals.Top, "YouTube");
            Until(() => Said(modals.Top).Contains("Save as a copy"));
            Click(modals.Top, "Export");
            Until(() => request.Length > 0);
            Assert.Contains("\nlayer=c0:", request);
            Assert.Contains("font=impact", request);
            var carried = request.Split('\n').Single(line => line.StartsWith("captions_file=0:"))["captions_file=0:".Length..];
            Assert.Contains(CaptionsFile.Read(carried)!.Lines, line => line.Text == "Edited words");
        }
        finally
        {
            window.Close();
            service.Kill();
        }
    }
    // The text box the caption's edit opens with, caught as it is loaded into its flyout.
    static TextBox? edited;

    // Three clips of their own folder, newest first: c, b, a.
    string[] Row(string name)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Folder, name)).FullName;
        return new[] { "c", "b", "a" }.Select((stem, at) =>
        {
            var path = Path.Combine(folder, stem + ".mp4");
            File.WriteAllBytes(path, [0]);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-at));
            return path;
        }).ToArray();
    }

    [AvaloniaFact]
    public void The_player_steps_to_the_next_and_previous_file_shows_the_match_and_opens_one_from_the_playlist()
    {
        var files = Row("steps");
        // A saved match the first clip was made in, found by its time.
        Matches.Folder = Directory.CreateDirectory(Path.Combine(Folder, "matches")).FullName;
        var ms = new DateTimeOffset(File.GetLastWriteTimeUtc(files[0])).ToUnixTimeMilliseconds();
        File.WriteAllText(Path.Combine(Matches.Folder, "EUW1_7.json"), $$"""
            { "id": "EUW1_7", "game": "lol", "result": "win", "started": {{ms - 1200000}}, "ended": {{ms + 60000}},
              "players": [ { "me": true, "champion": "Ahri", "kills": 10 } ] }
            """);
        var view = Page(true);
        view.Show(files[0]);
        Until(() => view.AttachesForTest == 1 && Said(view).Contains("Ahri"));
        // The folder is read in the background; then Alt+Right is the next file, Alt+Left the one before.
        Until(() => { Press(view, Key.Right, PhysicalKey.ArrowRight, RawInputModifiers.Alt); return view.FilePath == files[1]; });
        Press(view, Key.Left, PhysicalKey.ArrowLeft, RawInputModifiers.Alt);
        Until(() => view.FilePath == files[0]);
        Press(view, Key.P, PhysicalKey.P);
        Until(() => Said(view).Contains("Playlist"));
        Click(view, "a");
        Until(() => view.FilePath == files[2]);
    }

    [AvaloniaFact]
    public void The_players_file_menu_copies_the_file_and_its_path_and_deletes_with_undo()
    {
        var files = Row("delete");
        var view = Page(true);
        var said = new List<string>();
        view.Notice += notice => said.Add(notice.Title);
        view.Show(files[0]);
        Until(() => view.AttachesForTest == 1);
        // Ctrl+C puts the file itself on the clipboard, Ctrl+Shift+C its path.
        Press(view, Key.C, PhysicalKey.C, RawInputModifiers.Control);
        Until(() => said.Contains("Copied"));
        Press(view, Key.C, PhysicalKey.C, RawInputModifiers.Control | RawInputModifiers.Shift);
        var clipboard = TopLevel.GetTopLevel(view)!.Clipboard!;
        string? copied = null;
        Until(() => { _ = clipboard.TryGetTextAsync().ContinueWith(t => copied = t.Result); return copied == files[0]; });
        // Delete sends it to the bin and shows the next file; undo brings it back.
        Until(() => { Press(view, Key.Delete, PhysicalKey.Delete); return !File.Exists(files[0]); });
        Until(() => view.FilePath == files[1]);
        Assert.True(UndoSteps.Back());
        Until(() => File.Exists(files[0]));
    }

    [AvaloniaFact]
    public void The_player_saves_and_copies_the_frame_and_inks_over_the_picture()
    {
        var settings = new SettingsModel();
        var shots = Path.Combine(Folder, "shots");
        settings.Set("storage.screenshot_directory", shots);
        var view = Page(true, settings);
        var said = new List<string>();
        view.Notice += notice => said.Add(notice.Title);
        view.Show(Clip("frame.mp4"));
        Until(() => view.AttachesForTest == 1);
        // S writes the frame to the screenshots' folder; Shift+S puts it on the clipboard.
        Press(view, Key.S, PhysicalKey.S);
        Until(() => said.Contains("Screenshot saved"));
        Assert.Single(Directory.GetFiles(shots));
        // Paused, the transport's Save frame key writes the frame as S does.
        Press(view, Key.Space, PhysicalKey.Space);
        Click(view, "Save frame");
        Until(() => Directory.GetFiles(shots).Length == 2);
        Press(view, Key.S, PhysicalKey.S, RawInputModifiers.Shift);
        Until(() => said.Contains("Copied"));
        // D takes up the pen; a drag over the picture is a stroke.
        Press(view, Key.D, PhysicalKey.D);
        var ink = view.GetVisualDescendants().OfType<InkLayer>().Single(layer => layer.IsEffectivelyVisible);
        Drag(ink, new Point(40, 30));
        Until(() => ink.Strokes.Count == 1);
    }

    // The stand-in service on a socket folder of its own, for the window that talks to it.
    static System.Diagnostics.Process Service()
    {
        var socket = Directory.CreateTempSubdirectory("garmeza-export-").FullName;
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "bin", "garmeza"))) root = Path.GetDirectoryName(root)!;
        var start = new System.Diagnostics.ProcessStartInfo(Path.Combine(root, "stubs", "bin", "garmeza")) { RedirectStandardError = true };
        start.Environment["GARMEZA_DATA"] = Path.Combine(socket, "data");
        start.Environment["GARMEZA_SOCKET_FOLDER"] = socket;
        Garmeza.Gui.Ipc.SocketTransport.Folder = socket;
        return System.Diagnostics.Process.Start(start)!;
    }

    // The window shown; the stand-in has no licence: its card is put off as a user would.
    static ModalLayer Shown(MainWindow window)
    {
        window.Show();
        var modals = window.FindControl<ModalLayer>("Modals")!;
        Until(() => modals.Top is LicenseCard);
        Click(modals.Top, "Not now");
        return modals;
    }

    // The editor picked on the rail of the shown window.
    static (ModalLayer, EditorView) EditorOnRail(MainWindow window)
    {
        var modals = Shown(window);
        window.FindControl<StackPanel>("NavPanel")!.Children.OfType<RadioButton>().Single(row => (string?)row.Tag == "editor").IsChecked = true;
        var host = window.FindControl<ContentControl>("PageHost")!;
        Until(() => host.Content is EditorView && !modals.IsOpen);
        return (modals, (EditorView)host.Content!);
    }

    [AvaloniaFact]
    public void The_editor_exports_a_cut_through_the_card_and_the_service_writes_it()
    {
        using var service = Service();
        var window = new MainWindow();
        try
        {
            var (modals, view) = EditorOnRail(window);
            view.Show(Clip("export.mp4"));
            Until(() => view.AttachesForTest == 1);
            // A cut to export: the clip ends at 5 s.
            view.Focus();
            Press(view, Key.Right, PhysicalKey.ArrowRight);
            Press(view, Key.W, PhysicalKey.W);
            Click(view, "Export");
            Until(() => modals.Top is ExportCard);
            var card = modals.Top;
            // Of Landscape, Portrait and Both only the one shown is lit: the card's first page takes the window's styles.
            Assert.Single(((ExportCard)card).VersionKeysForTest.GetVisualDescendants().OfType<Button>(),
                key => key.Background is Avalonia.Media.ISolidColorBrush { Color.A: > 0 });
            Click(card, "YouTube");
            Until(() => Said(card).Contains("Save as a copy"));
            Click(card, "Export");
            // EXPORT, then EXPORT_STATUS polled until the service says it is done.
            Until(() => Said(card).Contains("Export finished"));
            Assert.Contains("0:05", Said(card));
            // Closed once written, the card gives the editor its keys back: Ctrl+Z undoes the cut.
            Click(card, "Close");
            Until(() => !modals.IsOpen);
            Press(view, Key.Z, PhysicalKey.Z, RawInputModifiers.Control);
            Until(() => view.GetLogicalDescendants().OfType<Timeline>().Single().Clips[0].Out == 10);
        }
        finally
        {
            window.Close();
            service.Kill();
        }
    }

    [AvaloniaFact]
    public void The_library_shares_one_clip_and_joins_two_through_the_export_card()
    {
        using var service = Service();
        var window = new MainWindow();
        try
        {
            var modals = Shown(window);
            var library = window.GetLogicalDescendants().OfType<LibraryView>().First();
            var files = Row("share");
            // The menu's Share row, first place: the card for that one clip, exported whole.
            var share = (MenuItem)library.MenuOn([files[0]], [files[0]]).Items[5]!;
            ((MenuItem)share.ItemsSource!.Cast<object>().First()).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
            Until(() => modals.Top is ExportCard);
            var card = modals.Top;
            // Discord's card opens on where it goes, shown whole: its tiles end inside the card's body.
            Until(() => card.GetVisualDescendants().OfType<ListBox>().Any(tiles => tiles.IsEffectivelyVisible
                && tiles.GetVisualAncestors().OfType<Panel>().First(panel => panel.ClipToBounds) is var body
                && tiles.TranslatePoint(new Point(0, tiles.Bounds.Height), body)!.Value.Y <= body.Bounds.Height));
            Click(card, "Export");
            Until(() => Said(card).Contains("Export finished"));
            Assert.Contains("0:10", Said(card));
            Click(card, "Close");
            Until(() => !modals.IsOpen);
            // Join: two clips one after the other, 20 s.
            ((MenuItem)library.MenuOn(files[..2], files[..2]).Items[4]!).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
            Until(() => modals.Top is ExportCard);
            card = modals.Top;
            Click(card, "YouTube");
            Until(() => Said(card).Contains("Save as a copy"));
            Click(card, "Export");
            Until(() => Said(card).Contains("Export finished"));
            Assert.Contains("0:20", Said(card));
        }
        finally
        {
            window.Close();
            service.Kill();
        }
    }
    [AvaloniaFact]
    public void An_export_the_service_refuses_for_want_of_an_encoder_says_so()
    {
        var clip = Clip("refused.mp4");
        var source = new ExportSource(clip, "path=" + clip, 10, 1, (command, _) => Task.FromResult(command == "EXPORT"
                ? new Garmeza.Gui.Ipc.GarmezaResponse(false, "", "NoEncoder", "")
                : new Garmeza.Gui.Ipc.GarmezaResponse(true, "", "", "")), () => { }, _ => { }, 1920, 1080, 30, "h264");
        var card = new ExportCard(source);
        var window = new Window { Content = card };
        window.Show();
        Click(card, "YouTube");
        Until(() => Said(card).Contains("Save as a copy"));
        Click(card, "Export");
        Until(() => Said(card).Contains("Not exported"));
        Assert.Contains(Garmeza.Gui.Settings.HardwareLimits.NoEncoder, Said(card));
        window.Close();
    }

    // A row of one of the card's tile lists picked, as a click on it does.
    static void Choose(Control card, string words)
    {
        foreach (var list in card.GetLogicalDescendants().OfType<ListBox>().Where(list => list.IsEffectivelyVisible))
            if (list.Items.OfType<StackPanel>().FirstOrDefault(row => row.GetLogicalDescendants().OfType<TextBlock>().Any(text => text.Text == words)) is { } row)
            {
                list.SelectedItem = row;
                return;
            }
        Assert.Fail("no row " + words);
    }

    [AvaloniaFact]
    public void A_custom_size_in_a_framed_portrait_goes_into_the_request_its_progress_shows_and_cancel_stops_it()
    {
        var clip = Clip("custom.mp4");
        var asked = new List<string>();
        var request = "";
        // The service says the export runs half done until it is asked to cancel it.
        var source = new ExportSource(clip, "path=" + clip, 10, 100L << 20, (command, payload) =>
        {
            asked.Add(command);
            if (command == "EXPORT") request = payload!;
            return Task.FromResult(new Garmeza.Gui.Ipc.GarmezaResponse(true, command != "EXPORT_STATUS" ? ""
                : asked.Contains("EXPORT_CANCEL") ? "state=canceled\n" : "state=running\nprogress=0.5\n", "", ""));
        }, () => { }, _ => { }, 1920, 1080, 30, "h264");
        var card = new ExportCard(source);
        var window = new Window { Content = card };
        window.Show();
        // Custom: at most 8 MB, portrait; a portrait frame of a landscape clip asks for the framing: the whole clip fits.
        Click(card, "Custom");
        Until(() => Said(card).Contains("File size limit"));
        card.GetLogicalDescendants().OfType<NumericUpDown>().First(box => box.IsEffectivelyVisible).Value = 8;
        card.GetLogicalDescendants().OfType<CheckBox>().Single(box => box.Content as string == "Portrait").IsChecked = true;
        Click(card, "Next");
        Until(() => Said(card).Contains("Framing"));
        Choose(card, "Fit");
        Click(card, "Next");
        Until(() => Said(card).Contains("Save as a copy"));
        Click(card, "Export");
        Until(() => card.GetLogicalDescendants().OfType<ProgressBar>().Any(bar => bar.Value == 50));
        Assert.Contains("\ntarget=8388608", request);
        Assert.Contains("\nframe=1080x1920", request);
        Assert.Contains("\nbars=blur", request);
        Click(card, "Cancel");
        Until(() => Said(card).Contains("Canceled"));
        Assert.Contains("EXPORT_CANCEL", asked);
        window.Close();
    }

    [AvaloniaFact]
    public void The_editor_exports_over_its_clip_and_to_the_clipboard_and_the_done_card_opens_it_in_the_player()
    {
        using var service = Service();
        var window = new MainWindow();
        try
        {
            var (modals, view) = EditorOnRail(window);
            var clip = Clip("replaced.mp4");
            view.Show(clip);
            // The cut (to 5 s) exported through the card, to where it is told.
            Control Export(string where)
            {
                view.Focus();
                Press(view, Key.Right, PhysicalKey.ArrowRight);
                Press(view, Key.W, PhysicalKey.W);
                Click(view, "Export");
                Until(() => modals.Top is ExportCard);
                var card = modals.Top;
                Click(card, "YouTube");
                Until(() => Said(card).Contains("Save as a copy"));
                Choose(card, where);
                Click(card, "Export");
                Until(() => Said(card).Contains("Export finished"));
                return card;
            }
            Until(() => view.AttachesForTest == 1);
            // Written over the clip itself, which the editor then opens again.
            var card = Export("Replace the clip");
            Until(() => view.AttachesForTest == 2);
            Assert.Equal(clip, view.FilePath);
            Assert.False(File.Exists(Path.Combine(Folder, "replaced (edited).mp4")));
            Click(card, "Close");
            Until(() => !modals.IsOpen);
            // Written to the temporary folder and put on the clipboard; the done card plays it.
            card = Export("Copy to clipboard");
            Assert.Contains("replaced (shared", Said(card));
            Assert.DoesNotContain("could not take it", Said(card));
            Click(card, "Open in player");
            Until(() => window.FindControl<ContentControl>("PageHost")!.Content is EditorView { Reviewing: true, FilePath: var played } && played.StartsWith(ExportCard.TemporaryFolder));
        }
        finally
        {
            // The places picked are kept for the next card: the other tests start from none.
            ExportCard.WheresPicked = "";
            window.Close();
            service.Kill();
        }
    }
    [AvaloniaFact]
    public void The_player_renames_its_file_through_the_name_card_and_undo_names_it_back()
    {
        using var service = Service();
        var window = new MainWindow();
        try
        {
            var modals = Shown(window);
            var files = Row("rename");
            // The library's Open row plays the file; F2 asks for a new name and the player follows the file.
            var library = window.GetLogicalDescendants().OfType<LibraryView>().First();
            ((MenuItem)library.MenuOn([files[0]], [files[0]]).Items[0]!).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
            var host = window.FindControl<ContentControl>("PageHost")!;
            Until(() => host.Content is EditorView { AttachesForTest: 1 });
            var view = (EditorView)host.Content!;
            Press(view, Key.F2, PhysicalKey.F2);
            Until(() => modals.Top is NameCard);
            modals.Top.GetLogicalDescendants().OfType<TextBox>().Single().Text = "renamed";
            Click(modals.Top, "OK");
            var renamed = Path.Combine(Path.GetDirectoryName(files[0])!, "renamed.mp4");
            Until(() => File.Exists(renamed) && view.FilePath == renamed);
            // Ctrl+Z in the window names it back, and the player follows.
            Press(view, Key.Z, PhysicalKey.Z, RawInputModifiers.Control);
            Until(() => File.Exists(files[0]) && view.FilePath == files[0]);
        }
        finally
        {
            window.Close();
            service.Kill();
        }
    }

    [AvaloniaFact]
    public void An_unfinished_recording_offers_Repair_and_says_so_when_the_service_cannot_repair_it()
    {
        var view = Page(true);
        var asked = new List<string>();
        // The service mends it the first time and refuses the second.
        view.Send = (verb, payload) =>
        {
            asked.Add(verb + " " + payload);
            return Task.FromResult(new Garmeza.Gui.Ipc.GarmezaResponse(asked.Count == 1, "", asked.Count == 1 ? "" : "InvalidArgument", ""));
        };
        var clip = Clip("unfinished.mp4");
        bool Offered() => view.GetLogicalDescendants().OfType<Button>().Any(b => b.IsEffectivelyVisible && b.IsEnabled && b.Content as string == "Repair");
        view.Show(clip);
        Until(() => Said(view).Contains("interrupted") && Offered());
        Click(view, "Repair");
        // Mended, it is opened again; the stand-in's is still cut off, so the card and its key come back.
        Until(() => asked.Count == 1 && Offered());
        Click(view, "Repair");
        Until(() => Said(view).Contains("It could not be repaired."));
        Assert.False(Offered());
        Assert.Equal(["REPAIR_RECORDING " + clip, "REPAIR_RECORDING " + clip], asked);
    }

    [AvaloniaFact]
    public void The_player_shuttles_back_and_on_plays_at_a_chosen_speed_and_steps_and_mutes_its_volume()
    {
        var view = Page(true);
        view.Show(Clip("shuttle.mp4"));
        Until(() => view.AttachesForTest == 1);
        var bar = view.GetLogicalDescendants().OfType<Seekbar>().Single();
        Until(() => bar.Position > 1);
        // K stops, J runs back, L plays on.
        Press(view, Key.K, PhysicalKey.K);
        var at = bar.Position;
        Press(view, Key.J, PhysicalKey.J);
        Until(() => bar.Position < at - 0.2);
        Press(view, Key.L, PhysicalKey.L);
        var back = bar.Position;
        Until(() => bar.Position > back + 0.2);
        // 2x from the speed key's menu, opened by a click, its rows laid out: about two seconds of the clip in a second.
        var speed = view.GetLogicalDescendants().OfType<EditorView.SpeedKey>().Single();
        Drag(speed, default);
        var twice = speed.Menu.Items.OfType<MenuItem>().Single(item => item.Header as string == "2x");
        Until(() => speed.Menu.IsOpen);
        Assert.True(twice.IsEffectivelyVisible && twice.Bounds.Height > 0);
        Pick(twice);
        speed.Menu.Hide();
        // The menu hands the keys back to the page, so Space plays or pauses.
        Assert.Same(view, TopLevel.GetTopLevel(view)!.FocusManager!.GetFocusedElement());
        var (from, clock) = (bar.Position, System.Diagnostics.Stopwatch.StartNew());
        Until(() => clock.Elapsed.TotalSeconds > 1);
        Assert.InRange((bar.Position - from) / clock.Elapsed.TotalSeconds, 1.5, 2.5);
        // Down is a step quieter; M mutes, and M again is back at that step.
        var volume = view.GetVisualDescendants().OfType<Slider>().Single(slider => slider.IsEffectivelyVisible);
        Press(view, Key.Down, PhysicalKey.ArrowDown);
        Assert.Equal(0.95, volume.Value, 3);
        Press(view, Key.M, PhysicalKey.M);
        Assert.Equal(0, volume.Value);
        Press(view, Key.M, PhysicalKey.M);
        Assert.Equal(0.95, volume.Value, 3);
    }

    [AvaloniaFact]
    public void The_match_panels_round_and_the_next_moment_move_the_player_and_the_file_is_starred()
    {
        // A Counter-Strike match the clip was made in; the stand-in's "rounds" clip starts round 2 at 5 s.
        var clip = Clip("rounds.mp4");
        Matches.Folder = Directory.CreateDirectory(Path.Combine(Folder, "cs2")).FullName;
        var ms = new DateTimeOffset(File.GetLastWriteTimeUtc(clip)).ToUnixTimeMilliseconds();
        File.WriteAllText(Path.Combine(Matches.Folder, "cs2_1.json"), $$"""
            { "id": "cs2_1", "game": "cs2", "result": "win", "started": {{ms - 60000}}, "ended": {{ms + 60000}}, "ours": 2, "theirs": 0,
              "rounds": [ { "won": "ct", "ours": 1 }, { "won": "ct", "ours": 1 } ], "players": [ { "me": true, "name": "me" } ] }
            """);
        // The match panel as a first start has it (another test's playlist put it away, as the window keeps).
        EditorView.MatchPutAway = EditorView.PlaylistUp = false;
        var view = Page(true);
        view.Show(clip);
        // Each round's cells (one a side) go to it.
        Border? Round2() => view.GetLogicalDescendants().OfType<Border>().FirstOrDefault(cell => cell.Classes.Contains("goes") && ToolTip.GetTip(cell) as string == "Round 2");
        Until(() => view.AttachesForTest == 1 && Round2() is not null);
        Press(view, Key.Space, PhysicalKey.Space);
        var bar = view.GetLogicalDescendants().OfType<Seekbar>().Single();
        Drag(Round2()!, default);
        Until(() => Math.Abs(bar.Position - Math.Max(0, 5 - bar.EventLead)) < 0.01);
        // Page Down goes on to the next moment of the clip.
        var was = bar.Position;
        Press(view, Key.PageDown, PhysicalKey.PageDown);
        Until(() => bar.Position > was + 0.5);
        // Ctrl+D stars the file in the favourites' file.
        Press(view, Key.D, PhysicalKey.D, RawInputModifiers.Control);
        Until(() => Favorites.Load(Path.Combine(Folder, "favorites.txt")).Contains(clip));
    }

    // A row of the player's right-click menu, the menu opened as a click opens it.
    static MenuItem FileRow(EditorView view, string words)
    {
        var owner = view.GetLogicalDescendants().OfType<Control>().First(one => one.ContextMenu is { } menu && menu.Items.OfType<MenuItem>().Any(item => item.Header as string == words));
        owner.ContextMenu!.Open(owner);
        return owner.ContextMenu.Items.OfType<MenuItem>().Single(item => item.Header as string == words && item.IsVisible);
    }

    [AvaloniaFact]
    public void The_players_file_menu_opens_the_file_with_the_systems_app_and_copies_an_HDR_picture_as_SDR()
    {
        // The system's opener is a script first on the PATH that writes down what it was given.
        var bin = Directory.CreateDirectory(Path.Combine(Folder, "bin")).FullName;
        var opened = Path.Combine(Folder, "opened.txt");
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > '{opened}'\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            var view = Page(true);
            var said = new List<string>();
            view.Notice += notice => said.Add(notice.Title);
            var shot = Clip("hdr.jxr");
            view.Show(shot);
            Until(() => view.AttachesForTest == 1);
            Pick(FileRow(view, "Open with Windows"));
            Until(() => File.Exists(opened) && File.ReadAllText(opened).Trim() == shot);
            Pick(FileRow(view, "Copy as SDR"));
            Until(() => said.Contains("Copied"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [AvaloniaFact]
    public void A_screenshot_is_cropped_flipped_tilted_lit_given_a_look_and_pixelated_then_saved_as_a_copy()
    {
        var view = Page(true);
        var shot = Clip("edit.jxr");
        view.Show(shot);
        Until(() => view.AttachesForTest == 1);
        Press(view, Key.E, PhysicalKey.E);
        // A square cut, a flip, 5 degrees straighter, a stop brighter (an HDR picture) and more contrast.
        var aspect = view.GetLogicalDescendants().OfType<ComboBox>().Single(box => box.ItemsSource is string[] shapes && shapes.Contains("1:1"));
        aspect.SelectedItem = "1:1";
        Press(view, Key.H, PhysicalKey.H);
        var sliders = view.GetLogicalDescendants().OfType<Slider>().Where(slider => slider.IsEffectivelyVisible).ToList();
        sliders.Single(slider => slider.Minimum == -45).Value = 5;
        sliders.Single(slider => slider.Minimum == -2).Value = 1;
        view.GetLogicalDescendants().OfType<LookControls>().Single().GetLogicalDescendants().OfType<Slider>().First().Value = 20;
        Assert.All(new[] { "+5°", "+1.0 EV", "+20" }, words => Assert.Contains(words, Said(view)));
        // B, then a drag over the picture hides a part of it.
        Press(view, Key.B, PhysicalKey.B);
        var blocks = view.GetVisualDescendants().OfType<BlurOverlay>().Single(layer => layer.IsEffectivelyVisible);
        Drag(blocks, new Point(60, 40));
        Until(() => blocks.Picked == 0);
        // Save a copy: written beside it at the cut's size, and opened.
        static MenuItem? Copy(Button key) => (key.Flyout as MenuFlyout)?.Items.OfType<MenuItem>().SingleOrDefault(item => item.Header as string == "Save a copy");
        var more = view.GetLogicalDescendants().OfType<Button>().Single(key => key.IsEffectivelyVisible && Copy(key) is not null);
        more.Flyout!.ShowAt(more);
        Pick(Copy(more)!);
        Until(() => view.AttachesForTest == 2 && view.FilePath != shot);
        Assert.Equal(Path.GetDirectoryName(shot), Path.GetDirectoryName(view.FilePath));
        Assert.Contains("1080×1080", Said(view));
    }

    [AvaloniaFact]
    public void The_editor_rail_keeps_clear_of_its_shortcuts_key_in_a_short_window_and_goes_with_a_picture()
    {
        var view = Page(false);
        view.Show(Clip("rail tracks webcam presses.mp4"));
        Until(() => view.AttachesForTest == 1);
        var window = (Window)TopLevel.GetTopLevel(view)!;
        Rect At(Control part) => new(part.TranslatePoint(default, window)!.Value, part.Bounds.Size);
        var keys = view.GetLogicalDescendants().OfType<Button>().ToList();
        var foot = keys.Single(key => ToolTip.GetTip(key) as string == "Keyboard shortcuts");
        string[] tips = ["Add text (T)", "Draw (D)", "Video speed (Ctrl+R)", "Crop (Shift+C)", "Blur (B)", "Undo", "Redo", "Removes any edits made"];
        var rail = keys.Where(key => tips.Contains(ToolTip.GetTip(key) as string)).ToList();
        var strip = view.GetLogicalDescendants().OfType<Timeline>().Single();
        // Shorter, the rail packs tighter, then moves its last groups to a row beside it (one at 560, two at 520).
        foreach (var high in new[] { 650, 560, 520 })
        {
            window.Height = high;
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
            Assert.True(At(foot).Bottom <= At(strip).Top + 0.5, $"{high}: {At(foot)} over {At(strip)}");
            Assert.DoesNotContain(rail, key => key.IsEffectivelyVisible && At(key).Intersects(At(foot)));
        }
        // A picture has no rail, nor the row beside it.
        view.Show(Clip("rail.png"));
        Until(() => view.AttachesForTest == 2);
        Assert.DoesNotContain(rail, key => key.IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public void The_version_switch_lights_only_the_picked_shape_after_the_page_is_left_and_taken_up_again()
    {
        var view = Page(false);
        view.Show(Clip("shape.mp4"));
        var keys = view.GetLogicalDescendants().OfType<Segments>().First(row => Said(row).Contains("Portrait"))
            .GetLogicalDescendants().OfType<Button>().ToList();
        Until(() => keys[1].IsEffectivelyVisible);
        Click(view, "Portrait");
        Click(view, "Landscape");
        // As the window does on a page switch: the page is put down and taken up again.
        var window = (Window)TopLevel.GetTopLevel(view)!;
        window.Content = null;
        window.Content = view;
        Dispatcher.UIThread.RunJobs();
        // Landscape lit, the other two as plain as ever.
        Assert.NotEqual(keys[0].Background, keys[1].Background);
        Assert.Equal(keys[1].Background, keys[2].Background);
    }
}
