/*
 * A decorator that requests a redraw after every layout pass and paints ArtWords outlines over its
 * normal rendering.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace Garmeza.Gui.Views;

internal sealed class Outliner : Decorator
{
    public Outliner()
    {
        LayoutUpdated += (_, _) => InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        ArtWords.DrawOutlines(this, context);
    }
}
