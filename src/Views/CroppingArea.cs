using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Interactivity;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Garmeza.Gui.Settings;
using Garmeza.Gui.Ipc;

namespace Garmeza.Gui.Views;

/// <summary>Which edge of the box an expander is fixed to.</summary>
public enum TopEdge
{
    /// <summary>The standard: its own area, its own title behind its shadow, rounded corners.</summary>
    Title,
    /// <summary>Invisible and has no area: the edge of the thing it expands.</summary>
    Ghost,
    /// <summary>The thing it expands continues above it, so its bottom shows no corner and no shadow.</summary>
    Flush,
}

