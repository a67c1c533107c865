using Avalonia;

namespace Garmeza.Gui.Views;

/// A webcam place: a corner, or a center pair of frame shares, and the size.
public readonly record struct WebcamSpot(string Corner, double? X, double? Y, int SizePercent);

/// Where a webcam lands and which slice of its footage it keeps.
public readonly record struct WebcamPlaced(Avalonia.Rect Box, Avalonia.Rect Crop)
{
    public Avalonia.Rect Box { get; } = Box;
    public Avalonia.Rect Crop { get; } = Crop;
}
