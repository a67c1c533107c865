using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.VisualTree;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// The top ribbon of a page's tabs. Plain Avalonia buttons have no accent mark of their own, so
/// the strip keeps one: a slider that glides under the chosen tab when it is picked, and is put back
/// when the layout moves round it, for instance when the window grows and the tabs centre. The two
/// are told apart, which is what keeps the glide from turning into a jump.
/// </summary>
public sealed class TabStrip : Grid
{
    /// <summary>
    /// The row of tabs; its children are the tab buttons and nothing else, which Tabs relies on.
    /// </summary>
    private readonly TabLine _tabs;
    private readonly Border _slider;
    private readonly Border _line;

    /// <summary>Where the slider last rested, so that a layout that leaves it there costs nothing.</summary>
    private (double X, double Width)? _placed;

    /// <summary>The new rest is not said back into the layout while it is being placed.</summary>
    private bool _placing;

    /// <summary>A strip whose tabs are centred when <paramref name="centered"/> is set.</summary>
    public TabStrip(bool centered) : this() => _tabs.Centered = centered;

    /// <summary>The margin of the rule under the tabs.</summary>
    public Thickness LineMargin { set => _line.Margin = value; }

    public TabStrip()
    {
        _tabs = new TabLine { VerticalAlignment = VerticalAlignment.Bottom };

        _slider = new Border
        {
            Name = "Slider",
            Height = 2,
            CornerRadius = new CornerRadius(1),
            Width = 0,
            IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            IsHitTestVisible = false
        };

        _line = new Border
        {
            Height = 1,
            VerticalAlignment = VerticalAlignment.Bottom
        };

        Height = 37;

        // Dynamic resources, so that every strip in the app follows a changed theme or accent at once.
        _line[!Border.BackgroundProperty] = new DynamicResourceExtension("SurfaceEdgeBrush");
        _slider[!Border.BackgroundProperty] = new DynamicResourceExtension("SystemAccentColor");

        // The slider goes last, so it is drawn over the rule and the tabs.
        Children.Add(_line);
        Children.Add(_tabs);
        Children.Add(_slider);

        // Runs after every layout pass of the tabs, so a move caused by resizing or re-centring
        // puts the slider back without a glide; onlyIfMoved keeps a pass that changed nothing from
        // touching the slider again.
        _tabs.LayoutUpdated += (_, _) => Place(animate: false, onlyIfMoved: true);
    }

    /// <summary>
    /// A fresh list on each read, so a caller may hold it while tabs are added without it changing
    /// under them.
    /// </summary>
    public IReadOnlyList<ToggleButton> Tabs =>
        _tabs.Children.OfType<ToggleButton>().ToList();

    /// <summary>The chosen tab.</summary>
    public ToggleButton? Current => Tabs.FirstOrDefault(tab => tab.IsChecked == true);

    /// <summary>
    /// Appends a tab. The first tab added starts chosen; a click chooses the tab and then runs
    /// <paramref name="picked"/>.
    /// </summary>
    public ToggleButton Add(string text, Action picked)
    {
        var tab = new ToggleButton
        {
            Content = text,
            Classes = { "kind" },
            IsChecked = _tabs.Children.Count == 0
        };

        // A centred strip parts its tabs by the gap the panel hands out, so each tab stretches over
        // the room it is arranged in and keeps its words centred above the slider.
        if (_tabs.Centered)
        {
            tab.Padding = new Thickness(0, 10, 0, 0);
            tab.HorizontalAlignment = HorizontalAlignment.Stretch;
        }

        tab.Click += (_, _) =>
        {
            // Select runs before the callback, so the page's handler already sees the new tab as
            // Current.
            Select(tab);
            picked();
        };

        _tabs.Children.Add(tab);
        return tab;
    }

    /// <summary>
    /// Chooses a tab, which is what a click and every programmatic switch on a page go through, so
    /// the slider glides with them all.
    /// </summary>
    public void Select(ToggleButton tab)
    {
        foreach (var one in Tabs)
        {
            // Every other tab is unchecked, which keeps at most one checked and Current
            // unambiguous.
            one.IsChecked = ReferenceEquals(one, tab);
        }

        Place(animate: true);
    }

    /// <summary>
    /// Puts the slider under the mark of the chosen tab, at the mark's width and position.
    /// </summary>
    /// <remarks>
    /// Every layout pass calls this too, with onlyIfMoved set: when the mark has not moved the slider
    /// is left alone, which keeps the pass from feeding on its own effect.
    /// </remarks>
    private void Place(bool animate, bool onlyIfMoved = false)
    {
        // Setting the slider's width and transform can raise another layout pass on the tabs; this
        // guard stops that pass from re-entering while the slider is mid-placement.
        if (_placing) return;

        // The mark is looked up by the name "Mark" inside the chosen tab's template; a template
        // without one leaves the slider where it was.
        var mark = Current?.GetVisualDescendants().OfType<Border>()
            .FirstOrDefault(one => one.Name == "Mark");

        var at = mark?.TranslatePoint(new Point(0, 0), this);
        // TranslatePoint gives null when the mark is not in the same visual tree as the strip yet,
        // such as before the first layout.
        if (mark is null || at is null) return;

        // Half a pixel of tolerance, so rounding in layout (for instance 40.2 against 40.4) does
        // not count as a move and restart the work.
        if (onlyIfMoved && _slider.IsVisible && _placed is { } rest &&
            Math.Abs(rest.X - at.Value.X) < 0.5 && Math.Abs(rest.Width - mark.Bounds.Width) < 0.5)
        {
            return;
        }

        // The first placement has a hidden slider of width 0, so it appears in place rather than
        // growing from the left edge.
        var glide = animate && _slider.IsVisible && _slider.Width > 0;

        _placing = true;
        try
        {
            // Transitions are cleared when not gliding, or a layout-driven move would animate too
            // and lag behind the tabs.
            _slider.Transitions = glide ? Motion.On(WidthProperty, RenderTransformProperty, Motion.Normal) : null;
            _slider.Width = mark.Bounds.Width;
            _slider.RenderTransform = TransformOperations.Parse(
                FormattableString.Invariant($"translateX({at.Value.X:0.##}px)"));
            _slider.IsVisible = true;

            // Recorded after placing, so the next layout pass compares against where the slider
            // now rests.
            _placed = (at.Value.X, mark.Bounds.Width);
        }
        finally
        {
            _placing = false;
        }
    }

    /// <summary>
    /// The tabs in a row: from the left with a small gap, or centred with the spare room shared out
    /// as gaps between them.
    /// </summary>
    private sealed class TabLine : Panel
    {
        /// <summary>
        /// Whether the tabs are centred and spread apart, shrinking their type to fit a narrow strip,
        /// rather than set in a row from the left.
        /// </summary>
        public bool Centered;

        /// <summary>The width the words demand, at the size the strip has.</summary>
        private double Words(Size available)
        {
            double width = 0;
            foreach (var child in Children)
            {
                child.Measure(available);
                width += child.DesiredSize.Width;
            }

            return width;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            double height = 0;

            if (!Centered)
            {
                double width = 0;
                foreach (var child in Children)
                {
                    child.Measure(availableSize);
                    width += child.DesiredSize.Width;
                    height = Math.Max(height, child.DesiredSize.Height);
                }

                // Tabs set from the left sit 2 apart, so three tabs of 60 measure 184 wide,
                // matching the offsets ArrangeOverride uses.
                return new Size(width + 2 * Math.Max(0, Children.Count - 1), height);
            }

            // Tabs are measured with unlimited width so each reports the full width of its words,
            // not a clipped one.
            var free = new Size(double.PositiveInfinity, availableSize.Height);
            var demand = Words(free);

            if (!double.IsInfinity(availableSize.Width))
            {
                // The first tab's size stands for all, since SetSize always gives every tab the
                // same one; with no tabs it starts from 15.
                var size = Children.OfType<TemplatedControl>().FirstOrDefault()?.FontSize ?? 15;

                // An earlier, narrower pass may have shrunk the type, so it starts again from 15 and
                // steps down a point at a time until the words and the least gaps fit, never below 12.
                if (size < 15)
                {
                    size = 15;
                    SetSize(size);
                    demand = Words(free);
                }

                // Each gap needs at least 16; with four tabs whose words need 420, a width of 460
                // is short (420 + 48 = 468) and the type drops a point.
                while (demand + 16 * Math.Max(0, Children.Count - 1) > availableSize.Width && size > 12)
                {
                    size -= 1;
                    SetSize(size);
                    demand = Words(free);
                }
            }

            foreach (var child in Children)
            {
                height = Math.Max(height, child.DesiredSize.Height);
            }

            // A strip given a finite width takes all of it, so the centring in ArrangeOverride has
            // the whole width to share out.
            return new Size(double.IsInfinity(availableSize.Width) ? demand : availableSize.Width, height);
        }

        /// <summary>
        /// Sets the type size of every tab. The parts inside each tab are invalidated as well, or they
        /// would keep the measure they gave at the earlier size.
        /// </summary>
        private void SetSize(double size)
        {
            foreach (var child in Children.OfType<TemplatedControl>())
            {
                child.FontSize = size;
                child.InvalidateMeasure();
                foreach (var inside in child.GetVisualDescendants().OfType<Layoutable>())
                {
                    inside.InvalidateMeasure();
                }
            }
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var count = Children.Count;

            if (!Centered || count == 0)
            {
                double offset = 0;
                foreach (var child in Children)
                {
                    child.Arrange(new Rect(offset, 0, child.DesiredSize.Width, finalSize.Height));
                    offset += child.DesiredSize.Width + 2;
                }

                return finalSize;
            }

            var width = Children.Sum(child => child.DesiredSize.Width);
            // Clamped at zero, so words wider than the strip give no negative gap; the tabs then
            // overflow from a negative start on both sides.
            var spare = Math.Max(0, finalSize.Width - width);

            // The gap is capped at 28, and each tab takes half of it on either side, so its words stay
            // centred in the room it is given.
            var gap = count > 1 ? Math.Min(28, spare / (count - 1)) : 0;
            // The leftover after the words and gaps is split to both sides; words of 300 with a
            // gap of 28 between four tabs in 500 start at x = 58.
            double x = (finalSize.Width - width - gap * (count - 1)) / 2;
            foreach (var child in Children)
            {
                // Each tab's rectangle reaches half a gap past either side, so neighbours meet
                // without overlap and a click between two words lands on one of them.
                child.Arrange(new Rect(x - gap / 2, 0, child.DesiredSize.Width + gap, finalSize.Height));
                x += child.DesiredSize.Width + gap;
            }

            return finalSize;
        }
    }
}
