/*
 * Names the two tones a notice can take: finished, or a problem.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Threading;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public enum NoticeTone { Done, Problem }
