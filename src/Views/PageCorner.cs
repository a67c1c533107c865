using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Garmeza.Gui.Views;

/// <summary>The top corner. The column's bounds are read at arrange time: the corner goes beside
/// the column, at the outer edge, when there is room for it there, and inset at the column's
/// right edge when there is not. A change to the column's bounds arranges again.</summary>
internal sealed class PageCorner : Panel
{
    private readonly Control _column;

    public PageCorner(Control column, Control corner)
    {
        _column = column;
        Children.Add(corner);
        // The corner is placed from the column's bounds, so any move or resize of the column must
        // arrange it again.
        column.PropertyChanged += (_, e) =>
        {
            if (e.Property == BoundsProperty) InvalidateArrange();
        };
    }

    /// <summary>Whether the last arrange put the corner beside the column.</summary>
    public bool Beside { get; private set; }

    /// <summary>Fired only when <see cref="Beside"/> changes.</summary>
    public event Action<bool>? BesideChanged;

    protected override Size ArrangeOverride(Size finalSize)
    {
        var column = _column.Bounds;
        var beside = false;
        foreach (var corner in Children)
        {
            var size = corner.DesiredSize;
            // 8 is the margin from the panel's outer edge and from the column: a 100-wide corner
            // in 1000 starts at 892 and goes beside only if the column ends by 884.
            var outer = finalSize.Width - 8 - size.Width;
            beside = outer >= column.Right + 8;
            // Inset, the corner's right edge lines up with the column's right edge.
            var x = beside ? outer : column.Right - size.Width;
            corner.Arrange(new Rect(x, column.Y, size.Width, size.Height));
        }
        // Beside follows the last child arranged; the event fires only when that result differs
        // from the previous arrange.
        if (beside != Beside)
        {
            Beside = beside;
            BesideChanged?.Invoke(beside);
        }
        return finalSize;
    }
}
