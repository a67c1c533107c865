/*
 * Lists the picture adjustments by kind, numbered from zero in declared order, so Brightness is 0
 * and Vignette is 8.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public enum LookKind
{
    Brightness,
    Contrast,
    Highlights,
    Shadows,
    Saturation,
    Warmth,
    Tint,
    Sharpness,
    Vignette,
}
