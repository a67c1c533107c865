using Avalonia;
using Avalonia.Controls;

namespace Garmeza.Gui.Views;

/// <summary>The page's centred column, a DockPanel that can be told to take the whole available
/// width.</summary>
public sealed class PageColumnPanel : DockPanel
{
    private bool _fills;

    /// <summary>Take the whole available width rather than the content's. Off, the measure is the
    /// DockPanel's own.</summary>
    public bool Fills
    {
        set
        {
            // Setting the same value twice does not start another measure.
            if (_fills == value) return;
            _fills = value;
            InvalidateMeasure();
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var measured = base.MeasureOverride(availableSize);
        // With infinite width there is nothing to fill, so the DockPanel's own measure is kept.
        if (!_fills || !double.IsFinite(availableSize.Width)) return measured;
        return new Size(availableSize.Width, measured.Height);
    }
}
