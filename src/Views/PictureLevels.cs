namespace Garmeza.Gui.Views;

/// <summary>A picture's levels as the player reads them off it, 0 to 1: its low, its middle and its high.</summary>
public readonly record struct PictureLevels(double Low, double Middle, double High);
