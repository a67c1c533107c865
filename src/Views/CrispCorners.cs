/*
 * Draws the rounded border of Border and ContentPresenter controls a second time, as an extra
 * visual child of each control. Everywhere registers class handlers on four properties: brush,
 * thickness, corner radius and background sizing. The first change that finds the control not
 * marked Off, a non-null brush, and a nonzero thickness and radius creates a Pass, records it in a
 * weak table and inserts it among the control's children. After that, changes only make the pass
 * re-read the brush and redraw; the pass is never removed, and Off only hides it at render time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Garmeza.Gui.Views;

/// <summary>
/// Redraws the rounded border of borders and content presenters as a pass of its own,
/// in the dark theme only, unless <see cref="OffProperty"/> is set on the control.
/// </summary>
public static class CrispCorners
{
    /// <summary>Turns the pass off for one control; off by default.</summary>
    public static readonly AttachedProperty<bool> OffProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("Off", typeof(CrispCorners));

    /// <summary><c>VisualChildren</c> is not public, so it is read by reflection.</summary>
    private static readonly PropertyInfo ChildrenOf =
        typeof(Visual).GetProperty("VisualChildren", BindingFlags.Instance | BindingFlags.NonPublic)!;

    /// <summary>One pass per control that has one.</summary>
    private static readonly ConditionalWeakTable<Control, Pass> Passes = new();

    /// <summary>
    /// True only for the drawing children that Join inserts, so code walking a control's visual
    /// children can tell them apart from real content.
    /// </summary>
    public static bool IsPass(Visual visual) => visual is Pass;

    /// <summary>Draws the owner's border again, as one of the owner's visual children.</summary>
    private sealed class Pass : Visual
    {
        public static readonly StyledProperty<IBrush?> PaintProperty =
            AvaloniaProperty.Register<Pass, IBrush?>(nameof(Paint));


        private readonly Control _owner;
        private readonly StyledProperty<IBrush?> _brush;
        private readonly StyledProperty<Thickness> _thickness;
        private readonly StyledProperty<CornerRadius> _radius;
        private readonly StyledProperty<BackgroundSizing> _sizing;

        /// <summary>
        /// Any change of Paint invalidates rendering through this registration; Read still
        /// invalidates explicitly, because thickness, radius and sizing changes also reach Read
        /// without changing Paint.
        /// </summary>
        static Pass() => AffectsRender<Pass>(PaintProperty);

        /// <summary>
        /// The four properties are passed in, so one class serves both Border and ContentPresenter,
        /// which declare their own copies of them.
        /// </summary>
        public Pass(Control owner, StyledProperty<IBrush?> brush,
            StyledProperty<Thickness> thickness, StyledProperty<CornerRadius> radius,
            StyledProperty<BackgroundSizing> sizing)
        {
            _owner = owner;
            _brush = brush;
            _thickness = thickness;
            _radius = radius;
            _sizing = sizing;
            // Seeds Paint from the owner so the first render has a brush.
            Read();
        }

        private IBrush? Paint
        {
            get => GetValue(PaintProperty);
            set => SetValue(PaintProperty, value);
        }

        /// <summary>Takes a place among the owner's own visual children and keeps it.</summary>
        public void Join()
        {
            var pass = (IList<Visual>)ChildrenOf.GetValue(_owner)!;
            // Index 0 puts the pass first in the owner's child list, ahead of its other children.
            pass.Insert(0, this);

            ((INotifyCollectionChanged)pass).CollectionChanged += (_, _) =>
            {
                // Runs on any change of the owner's children; it acts only when the pass has been
                // removed, such as when the list is cleared.
                if (!pass.Contains(this))
                    Dispatcher.UIThread.Post(() =>
                    {
                        // Checked again when the posted action runs, since the pass may already be
                        // back or may have been given another parent in the meantime.
                        if (!pass.Contains(this) && this.GetVisualParent() is null)
                            pass.Insert(0, this);
                    });
            };

            // The pass sits in the owner's coordinate space, so its bounds are the owner's size at
            // the origin; toggling Off needs only a redraw because Render reads the flag itself.
            _owner.PropertyChanged += (_, change) =>
            {
                if (change.Property == BoundsProperty)
                    Bounds = new Rect(_owner.Bounds.Size);
                else if (change.Property == OffProperty)
                    InvalidateVisual();
            };

            Bounds = new Rect(_owner.Bounds.Size);
        }

        public void Read()
        {
            Paint = _owner.GetValue(_brush);
            InvalidateVisual();
        }

        public override void Render(DrawingContext context)
        {
            // Off is read at draw time, so setting it after a pass exists hides the drawing
            // without detaching it.
            if (_owner.GetValue(OffProperty) || _owner.ActualThemeVariant != ThemeVariant.Dark)
                return;

            // Only a fully opaque solid colour is redrawn; the negated comparison also rejects a
            // NaN opacity.
            if (Paint is not ISolidColorBrush ink || ink.Color.A != 255 || !(ink.Opacity >= 1))
                return;

            var radius = _owner.GetValue(_radius);
            var thickness = _owner.GetValue(_thickness);
            // A default CornerRadius or Thickness is all zeros, so square or borderless owners
            // draw nothing.
            if (radius == default || thickness == default)
                return;


            // With layout rounding on, the thickness is snapped to device pixels at the top
            // level's scaling before any geometry is built.
            if (_owner is Layoutable { UseLayoutRounding: true }
                && TopLevel.GetTopLevel(_owner) is { } top)
                thickness = LayoutHelper.RoundLayoutThickness(thickness, top.RenderScaling);

            var size = _owner.Bounds.Size;

            // Uniform sides and corners with CenterBorder sizing are drawn as one stroke: the pen
            // is centred on a rectangle deflated by half the width, so a 2-pixel border strokes a
            // rectangle 1 pixel in, covering exactly the band from 0 to 2.
            if (thickness.IsUniform && radius.IsUniform
                && _owner.GetValue(_sizing) is BackgroundSizing.CenterBorder)
            {
                var inset = thickness.Top;
                var half = new Rect(size).Deflate(inset * 0.5);
                context.DrawRectangle(null, new Pen(ink, inset), new RoundedRect(half, radius.TopLeft));
                return;
            }

            // The band is the outer contour less the inner one.
            var outer = Outline(new Rect(size), thickness, radius, true);
            // The inner box is deflated by the full thickness while its radii shrink by half a
            // side; for radius 4 and thickness 2, the outer corner is 5 and the inner corner 3.
            var inner = Outline(new Rect(size).Deflate(thickness), thickness, radius, false);
            context.DrawGeometry(ink, null,
                new CombinedGeometry(GeometryCombineMode.Exclude, outer, inner));
        }

        /// <summary>A rectangle with rounded corners, grown or shrunk into a ring's two sides.</summary>
        private static Geometry Outline(Rect box, Thickness sides, CornerRadius radius, bool outward)
        {
            // Outside, each corner radius grows by half its side; inside, it shrinks by as much.
            double Grow(double u, double side)
                => u == 0 ? 0 : Math.Max(0, outward ? u + side / 2 : u - side / 2);


            // Each corner gets two radii: the first, grown by the left or right side, is
            // horizontal, and the second, grown by the top or bottom side, is vertical; a zero
            // radius stays square in both rings.
            double topLeft1 = Grow(radius.TopLeft, sides.Left), topLeft2 = Grow(radius.TopLeft, sides.Top);
            double topRight1 = Grow(radius.TopRight, sides.Right), topRight2 = Grow(radius.TopRight, sides.Top);
            double bottomRight1 = Grow(radius.BottomRight, sides.Right), bottomRight2 = Grow(radius.BottomRight, sides.Bottom);
            double bottomLeft1 = Grow(radius.BottomLeft, sides.Left), bottomLeft2 = Grow(radius.BottomLeft, sides.Bottom);

            // Radii that meet along one edge are scaled down together before drawing, so arcs on
            // the same side cannot overlap.
            ShareRoom(ref topLeft1, ref topRight1, box.Width);
            ShareRoom(ref bottomLeft1, ref bottomRight1, box.Width);
            ShareRoom(ref topLeft2, ref bottomLeft2, box.Height);
            ShareRoom(ref topRight2, ref bottomRight2, box.Height);

            var outline = new StreamGeometry();
            using var figure = outline.Open();
            // The figure runs clockwise from the end of the top-left arc, alternating straight
            // edges and corner arcs, and closes filled.
            figure.BeginFigure(new(box.Left + topLeft1, box.Top), true);
            figure.LineTo(new(box.Right - topRight1, box.Top));
            figure.ArcTo(new(box.Right, box.Top + topRight2), new(topRight1, topRight2), 0, false, SweepDirection.Clockwise);
            figure.LineTo(new(box.Right, box.Bottom - bottomRight2));
            figure.ArcTo(new(box.Right - bottomRight1, box.Bottom), new(bottomRight1, bottomRight2), 0, false, SweepDirection.Clockwise);
            figure.LineTo(new(box.Left + bottomLeft1, box.Bottom));
            figure.ArcTo(new(box.Left, box.Bottom - bottomLeft2), new(bottomLeft1, bottomLeft2), 0, false, SweepDirection.Clockwise);
            figure.LineTo(new(box.Left, box.Top + topLeft2));
            figure.ArcTo(new(box.Left + topLeft1, box.Top), new(topLeft1, topLeft2), 0, false, SweepDirection.Clockwise);
            figure.EndFigure(true);
            return outline;
        }

        /// <summary>Shrinks two radii along one side together until they fit its length.</summary>
        private static void ShareRoom(ref double first, ref double second, double room)
        {
            // With radii 30 and 20 on a side 40 long, the factor is 0.8, giving 24 and 16; the
            // positive-sum test keeps room from being divided by zero.
            if (first + second > room && first + second > 0)
            {
                var by = room / (first + second);
                first *= by;
                second *= by;
            }
        }
    }

    /// <summary>Hooks every border and content presenter of the application, once.</summary>
    public static void Everywhere()
    {
        // Repeated calls return here, so each class handler is registered once.
        if (_hooked)
            return;

        _hooked = true;

        Follow<Border>(Border.BorderBrushProperty, Border.BorderThicknessProperty,
            Border.CornerRadiusProperty, Border.BackgroundSizingProperty);
        Follow<ContentPresenter>(ContentPresenter.BorderBrushProperty, ContentPresenter.BorderThicknessProperty,
            ContentPresenter.CornerRadiusProperty, ContentPresenter.BackgroundSizingProperty);
    }

    /// <summary>
    /// Attach is a local function that captures the four properties, so all four change handlers
    /// for a control type share one creation test.
    /// </summary>
    private static void Follow<T>(StyledProperty<IBrush?> brush, StyledProperty<Thickness> thickness,
        StyledProperty<CornerRadius> radius, StyledProperty<BackgroundSizing> sizing) where T : Control
    {
        brush.Changed.AddClassHandler<T>((owner, args) => Attach(owner));
        thickness.Changed.AddClassHandler<T>((owner, args) => Attach(owner));
        radius.Changed.AddClassHandler<T>((owner, args) => Attach(owner));
        sizing.Changed.AddClassHandler<T>((owner, args) => Attach(owner));

        void Attach(T owner)
        {
            // An existing pass is refreshed whatever the new values are; only creation checks Off,
            // the brush, the thickness and the radius.
            if (Passes.TryGetValue(owner, out var pass))
                pass.Read();
            else if (!owner.GetValue(OffProperty) && owner.GetValue(brush) is not null
                && owner.GetValue(thickness) != default && owner.GetValue(radius) != default)
            {
                pass = new(owner, brush, thickness, radius, sizing);
                Passes.Add(owner, pass);
                pass.Join();
            }
        }
    }

    private static bool _hooked;
}
