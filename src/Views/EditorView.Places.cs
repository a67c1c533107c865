using System;

namespace Garmeza.Gui.Views;

/// <summary>Where the overlays stand on the picture, shared by every page and card that places them.</summary>
public sealed partial class EditorView
{
    /// <summary>The overlays' places, per game and shape.</summary>
    public static OverlayPlaces Places { get; set; } = new OverlayPlaces();

    /// <summary>Raised when any overlay's place changes, wherever it was moved.</summary>
    public static event Action? PlacesChanged;

    public static void SayPlacesChanged() => PlacesChanged?.Invoke();
}
