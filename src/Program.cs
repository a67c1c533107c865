using System.Net.Sockets;
using Avalonia;
using Avalonia.Threading;
using Garmeza.Gui.Views;

namespace Garmeza.Gui;

/// <summary>The start: one window a user, and a second start hands over to the running one.</summary>
public sealed class Program
{
    public static Program? Instance { get; private set; }

    /// <summary>Another start asked this window to come forward; raised on the UI thread.</summary>
    public event Action? ActivationRequested;

    // Where the running window listens for the starts after it.
    static string Door => Path.Combine(KnownFolders.Local, "window.sock");

    [STAThread]
    public static int Main(string[] args)
    {
        if (HandOver())
            return 0;
        Instance = new Program();
        CrashReports.Install();
        CrashReports.ArmTest();
        // The window's idle memory trim (read when the window is built) runs from the start.
        IdleTrim.On = true;
        Instance.Listen();
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithOwnInter()
        .WithOwnCache()
        .LogToTrace();

    // True when a window already runs and has been told to come forward.
    static bool HandOver()
    {
        try
        {
            using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            socket.Connect(new UnixDomainSocketEndPoint(Door));
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    void Listen()
    {
        Directory.CreateDirectory(KnownFolders.Local);
        File.Delete(Door);
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        socket.Bind(new UnixDomainSocketEndPoint(Door));
        socket.Listen(4);
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var other = await socket.AcceptAsync();
                Dispatcher.UIThread.Post(() => ActivationRequested?.Invoke());
            }
        });
    }
}
