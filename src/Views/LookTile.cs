/*
 * Draws one named look's pads as a still 16:9 tile on a transparent fill that never animates.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Skia;

namespace Garmeza.Gui.Views;

/// The pads from OverlayPreview, still, for the gallery.
public sealed class LookTile : OverlayCanvas
{
    private readonly string _look;

    public LookTile(OverlayChoices choices, OverlayClock clock, string look) : base(choices, clock)
    {
        _look = look;
        Aspect = 16.0 / 9;
        Fill = Brushes.Transparent;
    }

    public override bool Moves => false;

    protected override bool Draw(Media.InputOverlay painter, nint pixels, int width, int height, int stride, int left, int top, int wholeWidth, int wholeHeight, double scale, bool late)
    {
        var look = Choices.LookOf(_look);
        var (right, bottom) = Media.InputOverlay.Extent(look);
        if (right <= 0 || bottom <= 0) return false;
        // The pitch fits the pads in 86% of the width and 70% of the height, and never exceeds 20%
        // of the height.
        var pitch = Math.Min(Math.Min(width * 0.86 / right, height * 0.7 / bottom), height * 0.2);
        // The pads are centred across, with their bottom 10% above the tile's foot; a fixed time
        // and zero step keep them still.
        return painter.Demo(look, 8.45, 0, pixels, width, height, stride, (width - right * pitch) / 2, height - bottom * pitch - height * 0.1, pitch, late);
    }
}
