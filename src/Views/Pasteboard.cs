using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace Garmeza.Gui.Views;

public sealed partial class EditorView
{
    /// <summary>Paints the area around a clear frame with the material beneath this control, or
    /// with black.</summary>
    private sealed class Pasteboard : Control
    {
        private bool _black;
        private Rect _frame;

        /// <summary>Whether it stands on black rather than on what is under it — a black
        /// plate does not follow a theme.</summary>
        public bool Black { set { if (_black != value) { _black = value; InvalidateVisual(); } } }

        /// <summary>The frame it leaves clear.</summary>
        public Rect Frame { set { if (_frame != value) { _frame = value; InvalidateVisual(); } } }

        public override void Render(DrawingContext context)
        {
            base.Render(context);
            Rect bounds = new(Bounds.Size);
            // The hole is clipped to the control, so strips never get negative sizes.
            Rect hole = _frame.Intersect(bounds);

            /* One strip on each side MEETS its neighbour at a corner — overlapping they would
               paint that corner twice, and a translucent page then shows the seam. */
            if (hole.Width >= 1 && hole.Height >= 1)
            {
                // Black paints a single layer. Otherwise each background is painted in turn,
                // lowest first, so translucent ones stack as they do up the tree.
                IEnumerable<IBrush> layers = _black ? [Brushes.Black] : Under();
                foreach (IBrush layer in layers)
                {
                    context.FillRectangle(layer, new Rect(0, 0, bounds.Width, hole.Y), 0);
                    context.FillRectangle(layer, new Rect(0, hole.Bottom, bounds.Width, bounds.Height - hole.Bottom), 0);
                    context.FillRectangle(layer, new Rect(0, hole.Y, hole.X, hole.Height), 0);
                    context.FillRectangle(layer, new Rect(hole.Right, hole.Y, bounds.Width - hole.Right, hole.Height), 0);
                }
            }
        }

        /// <summary>The visible solid backgrounds up the tree, lowest first, down to the first opaque
        /// one; with none opaque, the theme's white or black goes beneath them all.</summary>
        private List<IBrush> Under()
        {
            List<IBrush> layers = [];
            Visual? up = this.GetVisualParent();
            while (up is not null)
            {
                IBrush? wears = up switch
                {
                    Panel p => p.Background,
                    Border b => b.Background,
                    TemplatedControl t => t.Background,
                    _ => null,
                };
                // Fully transparent colours and brushes at zero opacity are skipped.
                if (wears is ISolidColorBrush { Color.A: > 0 } solid && wears.Opacity > 0)
                {
                    // Inserting at the front puts the outermost background first in paint order.
                    layers.Insert(0, wears);
                    // Nothing beneath a fully opaque background can show, so the walk stops there.
                    if (solid.Color.A == 0xFF && wears.Opacity >= 1)
                        return layers;
                }
                up = up.GetVisualParent();
            }
            // No opaque ancestor was found: any variant other than Light gets black as the base.
            layers.Insert(0, ActualThemeVariant == Avalonia.Styling.ThemeVariant.Light ? Brushes.White : Brushes.Black);
            return layers;
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            // The fallback colour follows the theme variant, so a theme switch repaints.
            if (change.Property == ThemeVariantScope.ActualThemeVariantProperty)
                InvalidateVisual();
        }
    }
}
