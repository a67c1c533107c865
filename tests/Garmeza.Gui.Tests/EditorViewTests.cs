using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;
using Garmeza.Gui.Views;

namespace Garmeza.Gui.Tests;

// The player's and the editor's jobs, through EditorView as the window builds it, over the native stand-ins.
public sealed class EditorViewTests : IDisposable
{
    static readonly string Folder = Directory.CreateTempSubdirectory("garmeza-editor-").FullName;
    readonly List<(Window Window, EditorView View)> _opened = [];

    // The program's own files (the speech model, the window's settings) go to this class's folder.
    public EditorViewTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Folder, "local"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Folder, "config"));
    }

    // As the window does when it closes: the page lets its player and its ticker go, and the window goes.
    public void Dispose()
    {
        foreach (var (window, view) in _opened)
        {
            view.Close();
            window.Close();
        }
        Dispatcher.UIThread.RunJobs();
    }

    // As MainWindow.2.axaml.cs: the view, its shared filter, then the library's settings and file actions.
    EditorView Page(bool reviewing, SettingsModel? settings = null)
    {
        var view = new EditorView(reviewing) { Filter = TimelineFilter.Load(Path.Combine(Folder, "timeline.txt")) };
        view.UseLibrary(settings ?? new SettingsModel(), new FileActions
        {
            Notice = _ => { },
            Confirm = (_, _, _) => Task.FromResult(true),
            AskForName = (_, _, _) => Task.FromResult<string?>(null),
            Stars = Favorites.Load(Path.Combine(Folder, "favorites.txt")),
            Play = _ => { }, Edit = _ => { }, EditTogether = _ => { }, AddToEdit = _ => { },
            EditHasClip = () => view.HasClipForAdding,
            Share = (_, _) => { }, Combine = (_, _) => { },
            CanEncode = () => true, Encodable = () => [],
            Send = (_, _) => Task.FromResult<Garmeza.Gui.Ipc.GarmezaResponse?>(null),
            Gone = _ => { }, MovedAway = _ => Task.CompletedTask,
        });
        var window = new Window { Content = view, Width = 1400, Height = 900 };
        window.Show();
        _opened.Add((window, view));
        view.Focus();
        return view;
    }

    // Runs the page's jobs until the condition holds (the openings land from the thread pool).
    static void Until(Func<bool> done)
    {
        // A fault in a timer's tick is swallowed by the headless dispatcher: the first one is told on a time-out.
        Exception? thrown = null;
        EventHandler<System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs> fault = (_, e) =>
            thrown ??= e.Exception is NullReferenceException or IndexOutOfRangeException or ArgumentOutOfRangeException
                && Environment.StackTrace.Contains("DispatcherTimer") ? e.Exception : null;
        AppDomain.CurrentDomain.FirstChanceException += fault;
        for (var waited = 0; !done(); waited += 20)
        {
            if (waited >= 5000 || thrown is not null) AppDomain.CurrentDomain.FirstChanceException -= fault;
            Assert.Null(thrown);
            Assert.True(waited < 5000, "timed out");
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.MainLoop(new CancellationTokenSource(20).Token);
        }
        AppDomain.CurrentDomain.FirstChanceException -= fault;
        Dispatcher.UIThread.RunJobs();
        Assert.Null(thrown);
    }

    static string Said(Control view) =>
        string.Join("|", view.GetLogicalDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text));

    static void Click(Control within, string words) =>
        within.GetLogicalDescendants().OfType<Button>().Last(b => b.IsEffectivelyVisible
                && (b.Content as string == words || b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == words)))
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));

    static void Press(Control view, Key key, PhysicalKey physical, RawInputModifiers modifiers = RawInputModifiers.None) =>
        ((Window)TopLevel.GetTopLevel(view)!).KeyPress(key, modifiers, physical, null);

    static string Clip(string name)
    {
        var path = Path.Combine(Folder, name);
        File.WriteAllBytes(path, [0]);
        return path;
    }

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
    public void A_screenshot_is_turned_in_the_player_and_saved_over()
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
        var layers = timeline.Layers.Count;
        Press(view, Key.T, PhysicalKey.T);
        Until(() => timeline.Layers.Count == layers + 1);
    }

    [AvaloniaFact]
    public void Captions_without_the_model_say_its_download_failed_and_with_it_come_from_speech()
    {
        var settings = new SettingsModel();
        settings.Set("captions.enabled", "true");
        var view = Page(false, settings);
        view.Show(Clip("said.mp4"));
        // No model here and no download in this build: the download is asked for, fails and says why,
        // and the strip shows the captions waiting.
        var timeline = view.GetLogicalDescendants().OfType<Timeline>().Single();
        Until(() => SpeechDownload.Problem is not null && timeline.CaptionsWaitingForTest.Chips > 0);
        Assert.Equal("Captions waiting to be made", timeline.CaptionsWaitingForTest.Words);

        // With the model in place the speech stand-in's lines come onto the strip.
        Directory.CreateDirectory(SpeechModel.Folder);
        File.WriteAllBytes(SpeechModel.Small.PathOf, [0]);
        view.Show(Clip("said2.mp4"));
        Until(() => timeline.SaidShownLines.Count > 0);
    }

    [AvaloniaFact]
    public void The_editor_exports_a_cut_through_the_card_and_the_service_writes_it()
    {
        // The stand-in service on a socket folder of its own, and the window that talks to it.
        var socket = Directory.CreateTempSubdirectory("garmeza-export-").FullName;
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "bin", "garmeza"))) root = Path.GetDirectoryName(root)!;
        var start = new System.Diagnostics.ProcessStartInfo(Path.Combine(root, "stubs", "bin", "garmeza")) { RedirectStandardError = true };
        start.Environment["GARMEZA_DATA"] = Path.Combine(socket, "data");
        start.Environment["GARMEZA_SOCKET_FOLDER"] = socket;
        Garmeza.Gui.Ipc.SocketTransport.Folder = socket;
        using var service = System.Diagnostics.Process.Start(start)!;
        var window = new MainWindow();
        try
        {
            window.Show();
            var modals = window.FindControl<ModalLayer>("Modals")!;
            // The stand-in has no licence: its card is put off as a user would.
            Until(() => modals.Top is LicenseCard);
            Click(modals.Top, "Not now");
            window.FindControl<StackPanel>("NavPanel")!.Children.OfType<RadioButton>().Single(row => (string?)row.Tag == "editor").IsChecked = true;
            var host = window.FindControl<ContentControl>("PageHost")!;
            Until(() => host.Content is EditorView && !modals.IsOpen);
            var view = (EditorView)host.Content!;
            view.Show(Clip("export.mp4"));
            Until(() => view.AttachesForTest == 1);
            // A cut to export: the clip ends at 5 s.
            view.Focus();
            Press(view, Key.Right, PhysicalKey.ArrowRight);
            Press(view, Key.W, PhysicalKey.W);
            Click(view, "Export");
            Until(() => modals.Top is ExportCard);
            var card = modals.Top;
            Click(card, "YouTube");
            Until(() => Said(card).Contains("Save as a copy"));
            Click(card, "Export");
            // EXPORT, then EXPORT_STATUS polled until the service says it is done.
            Until(() => Said(card).Contains("Export finished"));
            Assert.Contains("0:05", Said(card));
        }
        finally
        {
            window.Close();
            service.Kill();
        }
    }
}
