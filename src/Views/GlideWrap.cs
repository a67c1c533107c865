using Avalonia;
using Avalonia.Controls;

namespace Garmeza.Gui.Views;

/// <summary>
/// Tiles in rows, left to right, wrapping at the panel's width, as a <see cref="WrapPanel"/> lays
/// them out; when the width changes, or tiles come and go, each glides to its new place.
/// </summary>
public sealed class GlideWrap : WrapPanel
{
    private readonly Reflow _reflow;

    public GlideWrap() => _reflow = new Reflow(this);

    protected override Size ArrangeOverride(Size finalSize)
    {
        _reflow.Begin(finalSize);
        double x = 0, y = 0, line = 0;
        foreach (var child in Children)
        {
            if (!child.IsVisible) continue;
            var size = child.DesiredSize;
            // A tile that would cross the right edge starts the next row, unless it is the row's first.
            if (x > 0 && x + size.Width > finalSize.Width + 0.5)
            {
                x = 0;
                y += line;
                line = 0;
            }
            _reflow.Place(child, new Rect(new Point(x, y), size));
            x += size.Width;
            line = Math.Max(line, size.Height);
        }
        _reflow.End();
        return finalSize;
    }
}
