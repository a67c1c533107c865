using Avalonia.Controls;

namespace Garmeza.Gui.Views;

public sealed partial class Timeline : Control
{
    /// How the webcam is framed on the picture: its shape, the border round it, the
    /// flips, how round its corners are, and the colour key with its strength.
    public sealed record WebcamStyle(
        string Shape,
        int BorderPercent,
        string BorderColor,
        bool FlipHorizontal,
        bool FlipVertical,
        int RadiusPercent = 18,
        string Key = "none",
        int KeyStrength = 50);
}
