using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Garmeza.Gui.Views;

public sealed class MatchPane : Border
{
    private readonly ScrollViewer _scroll;
    private bool _flush;

    // What Show() gives the content once the window is down to its two minimums:
    // 500, less its inset each side.
    public static double Inside => 500 - 2 * 13;

    public MatchPane()
    {
        _scroll = new ScrollViewer { Classes = { "pane" }, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Width = 500;
        VerticalAlignment = VerticalAlignment.Top;
        HorizontalAlignment = HorizontalAlignment.Left;
        CornerRadius = new CornerRadius(3);
        BorderThickness = new Thickness(1);
        BorderBrush = Palette.SurfaceEdge;
        Background = Palette.Filled;
        Padding = new Thickness(8, 0, 0, 0);
        ClipToBounds = true;
        Child = _scroll;
        // The brushes are taken from the theme in use, so they are taken again when it changes.
        Palette.OnThemeChanged(this, () => Flush = _flush);
    }

    public bool Flush
    {
        set
        {
            _flush = value;
            VerticalAlignment = value ? VerticalAlignment.Stretch : VerticalAlignment.Top;
            CornerRadius = new CornerRadius(value ? 0 : 3);
            BorderThickness = value ? new Thickness(1, 0, 0, 0) : new Thickness(1);
            BorderBrush = value ? Palette.Line : Palette.SurfaceEdge;
            Background = value ? Palette.Rail : Palette.Filled;
        }
    }

    public void Show(Control content)
    {
        // Hand the finished thumbnails back before they are replaced.
        if (_scroll.Content is Control previous)
        {
            Thumbnails.LetGo(previous);
        }
        // Width is reset to 500 in case it was changed since the last call.
        Width = 500;
        content.Margin = new Thickness(4, 12, 12, 12);
        _scroll.Content = content;
        // New content always opens scrolled to the top.
        _scroll.Offset = new Avalonia.Vector();
    }

    // The scroller itself, for things that have to reach it rather than ride
    // along as content.
    public ScrollViewer Scroller => _scroll;

    // An overlay over the scroller that does not scroll with it.
    public Canvas Banded()
    {
        // A second call returns the existing overlay rather than stacking another.
        if (Child is Panel { Children.Count: 2 } panel && panel.Children[1] is Canvas overlay)
        {
            return overlay;
        }
        var band = new Canvas();
        // The scroller must be detached before it can be added to the new panel, since a control
        // has only one parent.
        Child = null;
        var stack = new Panel();
        stack.Children.Add(_scroll);
        stack.Children.Add(band);
        Child = stack;
        return band;
    }

    public Avalonia.Vector Offset
    {
        get => _scroll.Offset;
        set => _scroll.Offset = value;
    }

    public void Clear()
    {
        // The thumbnails are handed back before the content goes, as in Show.
        if (_scroll.Content is Control content)
        {
            Thumbnails.LetGo(content);
        }
        _scroll.Content = null;
    }
}
