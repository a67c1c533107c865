/*
 * Holds a frame size, an optional window rectangle and three flags.
 */
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;

namespace Garmeza.Gui.Views;

public sealed record VerticalLayout(
    PixelSize Frame,
    PixelRect? Window,
    bool Blur,
    bool Webcam,
    bool Presses);
