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

// EditorView as the window builds it, for the player's and the editor's tests, and the headless steps they take.
public abstract class EditorPages : IDisposable
{
    protected string Folder { get; }
    readonly List<(Window Window, EditorView View)> _opened = [];

    // The program's own files (the speech model, the window's settings) go to the test class's folder.
    protected EditorPages(string folder)
    {
        Folder = folder;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Folder, "local"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Folder, "config"));
        // The kept edits' folder is the process's own: an edit another test left open is not brought back here.
        if (KeptEdits.OpenPath() is { } open) KeptEdits.PutDown(open);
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

    // As MainWindow.Start.cs: the view, its shared filter, then the library's settings and file actions.
    protected EditorView Page(bool reviewing, SettingsModel? settings = null)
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
    protected static void Until(Func<bool> done)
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

    protected static string Said(Control view) =>
        string.Join("|", view.GetLogicalDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text));

    protected static void Click(Control within, string words) =>
        within.GetLogicalDescendants().OfType<Button>().Last(b => b.IsEffectivelyVisible
                && (b.Content as string == words || b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == words)))
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));

    protected static void Press(Control view, Key key, PhysicalKey physical, RawInputModifiers modifiers = RawInputModifiers.None) =>
        ((Window)TopLevel.GetTopLevel(view)!).KeyPress(key, modifiers, physical, null);

    // The left button pressed at the middle of a control, moved by so much and let go.
    protected static void Drag(Control over, Point by)
    {
        var window = (Window)TopLevel.GetTopLevel(over)!;
        var middle = over.TranslatePoint(new Point(over.Bounds.Width / 2, over.Bounds.Height / 2), window)!.Value;
        window.MouseDown(middle, MouseButton.Left);
        window.MouseMove(middle + by);
        window.MouseUp(middle + by, MouseButton.Left);
    }

    protected static void Pick(MenuItem row) => row.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));

    protected string Clip(string name)
    {
        var path = Path.Combine(Folder, name);
        File.WriteAllBytes(path, [0]);
        return path;
    }
}
