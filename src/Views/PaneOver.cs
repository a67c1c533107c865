using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Garmeza.Gui.Views;

/// <summary>
/// The side pane of a page (Home's playthroughs, a game's matches): beside the page when the
/// window has the room for it, over the page at its right edge when it has not.
/// </summary>
public static class PaneOver
{
    /// <summary>The pane's width, the MatchPane's it holds, which the window grows by to keep it beside the page.</summary>
    public const double Room = 500;

    /// <summary>Over the page, the pane stands this far in from the page's edge, its shadow showing there.</summary>
    private const double Inset = 12;

    /// <summary>The host's width with <paramref name="shown"/> of the pane showing (0 to 1).</summary>
    public static double HostWidth(double shown, bool over) => (Room + (over ? Inset : 0)) * shown;

    /// <summary>How much of the pane its host shows now (0 to 1); all of it while the host is free to size.</summary>
    public static double Shown(Layoutable host, bool over)
        => double.IsNaN(host.Width) ? (host.IsVisible ? 1 : 0) : Math.Clamp(host.Width / (Room + (over ? Inset : 0)), 0, 1);

    /// <summary>The height the pane's card has inside its host.</summary>
    public static double CardRoom(Layoutable host, Layoutable frame)
        => Math.Max(0, host.Bounds.Height - frame.Margin.Top - frame.Margin.Bottom);

    /// <summary>Whether the page's window fills its screen, so no room can be made beside the page.</summary>
    public static bool Filled(Visual page)
        => TopLevel.GetTopLevel(page) is Window { WindowState: WindowState.Maximized or WindowState.FullScreen };

    /// <summary>Whether a pane needing <paramref name="more"/> width goes over the page rather than widening the window.</summary>
    public static bool Floats(Visual page, double more)
        => TopLevel.GetTopLevel(page) is not MainWindow window || window.PaneFloats(more);

    /// <summary>Dresses the pane for where it stands: a raised card over the page, a flat column beside it.</summary>
    public static void Stand(Border host, Border? frame, bool over)
    {
        host.ClipToBounds = !over;
        if (frame is null) return;
        frame.Margin = new Thickness(over ? Inset : 0, frame.Margin.Top, 0, frame.Margin.Bottom);
        frame.BoxShadow = over ? BoxShadows.Parse("0 8 24 0 #66000000") : default;
        frame.BorderThickness = new Thickness(1, over ? 1 : 0, over ? 1 : 0, over ? 1 : 0);
        frame.CornerRadius = new CornerRadius(over ? 8 : 0);
    }
}
