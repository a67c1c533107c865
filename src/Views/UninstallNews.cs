using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// What the program came out of the uninstall as.
/// </summary>
public enum UninstallNews
{
    /// <summary>
    /// Nothing is zero, so a field never assigned reads as Nothing rather than Done.
    /// </summary>
    Nothing,
    Done,
    Failed,
    Gone,
}
