using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Garmeza.Gui.Views;

public partial class MainWindow
{
    /// <summary>The layer the window's cards open in (named "Modals"; taken by InitializeComponent).</summary>
    internal ModalLayer Modals { get; private set; } = null!;

    /// <summary>How long the rail takes to fold or unfold, and a chevron to turn with it.</summary>
    public static readonly TimeSpan FoldTime = TimeSpan.FromMilliseconds(200);

    /// <summary>What dims the window behind a card: the theme's backdrop.</summary>
    public static IBrush Dim => Application.Current is { } app
        && app.TryGetResource("BackdropBrush", app.ActualThemeVariant, out var found) && found is IBrush brush
            ? brush
            : new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0));

    /// <summary>A press on the title band, and where it landed, as the band's handlers pass it on.</summary>
    private struct BandPress
    {
        public PointerPressedEventArgs e;
        public Point at;
    }

    /// <summary>One frame of a slice of motion: how far along (0 to 1), that eased, and the screen's scaling.</summary>
    private struct SliceTick
    {
        public double done;
        public double eased;
        public double scale;
    }

    /// <summary>One frame of the rail's fold: how far along (0 to 1), that eased, and the screen's scaling.</summary>
    private struct FoldFrame
    {
        public double done;
        public double eased;
        public double scale;
    }

    /// <summary>The settings search under way, kept in its field while a category search runs.</summary>
    private sealed class CategorySearch
    {
    }
}
