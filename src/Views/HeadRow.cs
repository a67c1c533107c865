using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Garmeza.Gui.Views;

public sealed class HeadRow : Panel
{
    private readonly Control _mark;
    private readonly Control _name;
    private readonly IReadOnlyList<Control> _lead;
    private readonly IReadOnlyList<Control> _end;
    private readonly IReadOnlyList<Control> _spare;
    private double _nameWide;
    private bool _wrapped;
    private readonly HashSet<Control> _given = new();

    /// <summary>A row of the mark and name, then the lead items, and the end items flush right;
    /// <paramref name="spare"/> (some of the lead or end items) are given up first when it is too narrow.</summary>
    public HeadRow(Control mark, Control name, IReadOnlyList<Control> lead, IReadOnlyList<Control> end, IReadOnlyList<Control>? spare)
    {
        _mark = mark;
        _name = name;
        _lead = lead;
        _end = end;
        _spare = spare ?? [];
        foreach (var one in new[] { mark, name }.Concat(lead).Concat(end).Concat(_spare).Distinct())
            Children.Add(one);
    }

    private bool Shows(Control one) => one.IsVisible && !_given.Contains(one);

    private double Across(IEnumerable<Control> items)
    {
        var shown = items.Where(Shows).ToList();
        // Items are spaced 24 apart; three shown items of 50, 60 and 70 give 180 + 48 = 228.
        return shown.Count == 0 ? 0 : shown.Sum(one => one.DesiredSize.Width) + 24 * (shown.Count - 1);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // An unbounded width falls back to 2000 so the fit checks and the returned size stay
        // finite.
        var wide = double.IsFinite(availableSize.Width) ? availableSize.Width : 2000;
        // Every child is measured unbounded first, so the sizes compared below are natural widths
        // before any narrowing.
        foreach (var one in Children) one.Measure(Size.Infinity);
        var have = _mark is { IsVisible: true } ? _mark.DesiredSize.Width : 0;
        _nameWide = _name is { IsVisible: true } ? _name.DesiredSize.Width : 0;
        var named = have + (have > 0 && _nameWide > 0 ? 12 : 0) + _nameWide;
        var end = Across(_end);

        // What one row needs: mark and name, the lead items still shown, and the end items.
        double Need()
        {
            var did = Across(_lead);
            return named + (named > 0 && did > 0 ? 24 : 0) + did + (end > 0 ? 24 + end : 0);
        }

        // When the row is too wide, spare items are given up first, then the
        // name is narrowed down to 140; if it still does not fit, the end items
        // go to a second line.
        _given.Clear();
        var size = Need();
        foreach (var one in _spare)
        {
            // Spare items are given up one at a time, in list order, only until the row fits.
            if (size <= wide) break;
            if (one.IsVisible) { _given.Add(one); size = Need(); }
        }
        if (size > wide && _name is { IsVisible: true } && _nameWide > 140)
        {
            // The name loses only the overflow, never going below 140: overflow 50 on a 300-wide
            // name leaves 250.
            var cut = Math.Min(size - wide, _nameWide - 140);
            _nameWide -= cut; size -= cut;
            _name.Measure(new Size(_nameWide, double.PositiveInfinity));
        }
        // Wrapping happens only when end items exist; with none, an overwide row stays on one
        // line.
        _wrapped = size > wide && end > 0;
        // 44 is one line; 96 is the first line plus the second line placed 52 down.
        return new Size(wide, _wrapped ? 96 : 44);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var scale = LayoutHelper.GetLayoutScale(this);
        double Middle(Control one, double row) =>
            Math.Round((row + (44 - one.DesiredSize.Height) / 2) * scale) / scale;

        var left = 0.0;
        if (_mark is { IsVisible: true })
        {
            _mark.Arrange(new Rect(left, Middle(_mark, 0), _mark.DesiredSize.Width, _mark.DesiredSize.Height));
            left += _mark.DesiredSize.Width + 12;
        }
        if (_name is { IsVisible: true })
        {
            _name.Arrange(new Rect(left, Middle(_name, 0), _nameWide, _name.DesiredSize.Height));
            left += _nameWide + 24;
        }
        foreach (var one in _lead.Where(one => one.IsVisible))
        {
            var given = _given.Contains(one);
            // Given-up items are also kept from hit testing, so the off-screen control cannot take
            // input.
            one.IsHitTestVisible = !given;
            if (given)
            {
                // Given-up items are still arranged, far off to the left, rather than hidden.
                one.Arrange(new Rect(-100000, 0, one.DesiredSize.Width, one.DesiredSize.Height));
                continue;
            }
            one.Arrange(new Rect(left, Middle(one, 0), one.DesiredSize.Width, one.DesiredSize.Height));
            left += one.DesiredSize.Width + 24;
        }

        // The end items sit at the right, on the second line when the row wraps.
        var below = _wrapped ? 52.0 : 0;
        var right = finalSize.Width;
        // Reversed so the last end item is placed hard against the right edge and the rest fill
        // leftward.
        foreach (var one in _end.Where(one => one.IsVisible).Reverse())
        {
            right -= one.DesiredSize.Width;
            one.Arrange(new Rect(right, Middle(one, below), one.DesiredSize.Width, one.DesiredSize.Height));
            right -= 24;
        }
        return finalSize;
    }
}
