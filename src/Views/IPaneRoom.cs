using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Garmeza.Gui.Views;

/// <summary>
/// Both properties are read-only here; only PaneBack lets a caller act.
/// </summary>
public interface IPaneRoom
{
    double SideRoom { get; }
    bool PaneKept { get; }
    /// <summary>Scrolls the window the pane sits at back into view.</summary>
    void PaneBack(bool atOnce);
}
