using System;
using Avalonia;
using Avalonia.Controls;

namespace Garmeza.Gui.Views;

/// <summary>
/// The pages of a row of tabs, laid on top of each other; only the page whose tab is checked is
/// visible. The panel keeps the tallest height any page has shown, so switching tabs does not move
/// what is below it. A loose panel takes the shown page's height instead.
/// </summary>
public sealed class TabPages : Panel
{
    private double _tallest;

    public bool Loose { get; set; }

    protected override Size MeasureOverride(Size availableSize)
    {
        double width = 0, height = 0;
        // A hidden page measures as nothing, so only the shown page gives its size.
        foreach (var page in Children)
        {
            page.Measure(availableSize);
            width = Math.Max(width, page.DesiredSize.Width);
            height = Math.Max(height, page.DesiredSize.Height);
        }
        if (Loose)
            return new Size(width, height);
        _tallest = Math.Max(_tallest, height);
        return new Size(width, Math.Min(_tallest, availableSize.Height));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (var page in Children)
            page.Arrange(new Rect(finalSize));
        return finalSize;
    }
}
