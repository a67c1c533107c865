using Avalonia;
using Avalonia.Headless;
using Garmeza.Gui.Views;

[assembly: AvaloniaTestApplication(typeof(Garmeza.Gui.Tests.TestApp))]
// One class at a time: the tests set process-wide state (SocketTransport.Folder, XDG_DATA_HOME …).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garmeza.Gui.Tests;

/// <summary>
/// The program's own App (its theme built in code) with its fonts, drawn by Skia headless, so the
/// views under test look up the brushes, templates and icon glyphs they use in the window.
/// </summary>
public class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
        .WithOwnInter();
}
