using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Garmeza.Gui.Views;

/// <summary>
/// The shield that marks a program holding administrator rights.
/// </summary>
public static class AdminMark
{
    /// <summary>The shield on its own.</summary>
    public static Control Mark()
    {
        var glyph = Icons.Ink("\uF039", 14);
        glyph.Opacity = 0.75;

        // The transparent background lets the whole 16 by 16 box, not just the glyph's ink,
        // receive pointer input.
        return new Border
        {
            Width = 16, Height = 16, Background = Brushes.Transparent,
            Child = glyph
        };
    }

    /// <summary>
    /// The shield trailing a name, styled by the "admin" class, at the given line height.
    /// </summary>
    public static Control AfterName(double lineHeight = 18) => new Border
    {
        Classes = { "admin" }, Height = lineHeight, VerticalAlignment = VerticalAlignment.Top,
        Margin = new(7, 0, 0, 0), Background = Brushes.Transparent, Child = Mark()
    };
}
