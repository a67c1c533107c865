using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garmeza.Gui.Views;

/// <summary>
/// The editor's row of tabs: each takes the width it needs. When those would overrun the window the added tabs
/// on the right leave the row, and the tabs that are left off are listed for an arrow at the right end.
/// </summary>
public sealed class TabRow : Panel
{
    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<TabRow, double>(nameof(Spacing), 0);

    static TabRow() => AffectsMeasure<TabRow>(SpacingProperty);

    // The tabs that do not fit; a hidden tab is not among them.
    private readonly List<Control> _leftOff = [];
    public IReadOnlyList<Control> LeftOff => _leftOff;

    /// <summary>Raised when the tabs that do not fit the window change, which is when the arrow's list changes.</summary>
    public event Action? LeftOffChanged;

    public TabRow() => ClipToBounds = true;

    /// <summary>The gap between tabs.</summary>
    public double Spacing
    {
        get => GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    /// <summary>A tab that stays on the row while the others give way.</summary>
    public Control? Held
    {
        get;
        set;
    }

    /// <summary>Whether a tab gives way to the window: only the newest effects do, so the tabs built in stand fast.</summary>
    private static bool Gives(Control child) => child.Classes.Contains("added");

    protected override Size MeasureOverride(Size available)
    {
        var shown = Children.Where(child => child.IsVisible).ToList();
        var height = 0d;
        foreach (var child in shown)
        {
            child.Measure(Size.Infinity);
            height = Math.Max(height, child.DesiredSize.Height);
        }

        // Hide tabs from the right until the rest fit.
        var leaving = new List<Control>();
        double Remaining(List<Control> gone)
        {
            var kept = shown.Where(child => !gone.Contains(child)).ToList();
            // A tab that gives way counts as at most 96 wide here, since it can be narrowed later;
            // tabs built in count at full width.
            return kept.Sum(child => Gives(child) ? Math.Min(child.DesiredSize.Width, 96) : child.DesiredSize.Width) + Gaps(kept.Count);
        }
        // The checked tab and the held tab never leave, even when the row then overruns.
        bool Leaves(Control child) => Gives(child) && !(child is ToggleButton { IsChecked: true }) && child != Held;
        // With unbounded width nothing is left off, so leaving stays empty and any earlier list is
        // cleared.
        if (!double.IsInfinity(available.Width) && Width(shown, leaving) > available.Width)
        {
            // The tabs that give way come off the row from the right, except the chosen tab and the held one,
            // and the arrow holds every tab that is left off.
            var give = shown.Where(Leaves).Reverse().ToList();
            // Tabs are taken from the right one at a time and the remaining width is checked again
            // each time, so no more leave than needed; if every tab that may leave is gone and the
            // row still overruns, the rest stay and are clipped.
            for (var index = 0; index < give.Count && Remaining(leaving) > available.Width; index++) leaving.Add(give[index]);
            // Reversing puts the left-off tabs back in row order, which is the order the arrow
            // lists them.
            leaving.Reverse();

            // What the tabs on the row leave is shared fairly, the tabs asking least served first.
            var left = shown.Where(child => !leaving.Contains(child)).ToList();
            var narrow = left.Where(Gives).OrderBy(child => child.DesiredSize.Width).ToList();
            // The room left for tabs that give way, after the gaps and the full widths of the
            // built-in tabs.
            var left0 = available.Width - Gaps(left.Count) - left.Where(child => !Gives(child)).Sum(child => child.DesiredSize.Width);
            for (var index = 0; index < narrow.Count; index++)
            {
                // Each tab is offered an equal part of what is left but never less than 96; a tab
                // narrower than its part uses only its own width, so the tabs after it get more.
                var share = Math.Max(96, left0 / (narrow.Count - index));
                var child = narrow[index];
                // Measuring again with a finite width shrinks that tab's DesiredSize, which both
                // the sum below and arrangement then use.
                if (child.DesiredSize.Width > share) child.Measure(new Size(share, double.PositiveInfinity));
                left0 -= child.DesiredSize.Width;
            }
        }

        // The arrow's list is the set that does not fit, so it is told once a change has been laid out (never
        // while measuring, which Avalonia forbids of other controls).
        if (!leaving.SequenceEqual(_leftOff))
        {
            _leftOff.Clear();
            _leftOff.AddRange(leaving);
            // Posting runs the focus change and the event after the current layout pass rather
            // than during measure.
            Dispatcher.UIThread.Post(() => { Reach(); LeftOffChanged?.Invoke(); });
        }

        // The width comes from _leftOff, which by now equals leaving.
        return new Size(Width(shown, _leftOff), height);
    }

    /// <summary>Takes the tabs that are not on the row out of keyboard focus, so focus moves across the row rather than off the edge.</summary>
    private void Reach()
    {
        foreach (var child in Children.Where(Gives)) child.Focusable = !_leftOff.Contains(child);
    }

    /// <summary>The width of the shown tabs that are not leaving, with the gaps between them.</summary>
    private new double Width(List<Control> shown, IReadOnlyCollection<Control> leaving)
    {
        var kept = shown.Where(child => !leaving.Contains(child)).ToList();
        return kept.Sum(child => child.DesiredSize.Width) + Gaps(kept.Count);
    }

    /// <summary>The gaps between <paramref name="count"/> tabs.</summary>
    private double Gaps(int count) => Math.Max(0, count - 1) * Spacing;

    protected override Size ArrangeOverride(Size finalSize)
    {
        var x = 0d;
        foreach (var child in Children)
        {
            if (!child.IsVisible) continue;
            if (_leftOff.Contains(child))
            {
                // The tabs the window leaves off are placed beyond the right edge.
                child.Arrange(new Rect(finalSize.Width + child.DesiredSize.Width, 0, child.DesiredSize.Width, finalSize.Height));
                continue;
            }
            child.Arrange(new Rect(x, 0, child.DesiredSize.Width, finalSize.Height));
            // The spacing is added after every placed tab, including the last, which only moves x
            // and does not affect the returned size.
            x += child.DesiredSize.Width + Spacing;
        }
        return finalSize;
    }
}
