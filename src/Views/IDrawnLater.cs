using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Media;

namespace Garmeza.Gui.Views;

/// <summary>
/// Exposes a Task so callers can await the thumbnail instead of checking repeatedly.
/// </summary>
public interface IDrawnLater
{
    /// <summary>Completes once the thumbnail that was asked for is the one we now have.</summary>
    Task Drawn { get; }
}
