/*
 * Names the side a tip sits on; None is zero, so a default value means no side.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Awa = global::Avalonia.Animation;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public enum TipSide { None, Top, Bottom, Left, Right }
