namespace Garmeza.Gui.Views;

/// <summary>How telling a picture's words are against the surface under them.</summary>
/// <remarks>
/// Each channel is taken to the power 2.4 and weighted by its share of what the eye sees as
/// brightness.
/// </remarks>
public static class ArtInk
{
    /// <summary>The relative luminance of a color, 0 against 1 at most.</summary>
    public static double Light(double r, double g, double b) =>
        (0.2126729 * Math.Pow(r / 255, 2.4)) + (0.7151522 * Math.Pow(g / 255, 2.4)) + (0.072175 * Math.Pow(b / 255, 2.4));
}
