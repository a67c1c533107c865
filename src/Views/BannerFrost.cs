using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Garmeza.Gui.Views;

/// <summary>
/// The banner's frosted sheet: from <see cref="Line"/> down, the sharp art's own picture blurred
/// where it lies, under the page's wash, with a hairline along the line's top that fades while the
/// head is lifted (<see cref="Lift"/> of at most <see cref="LiftMost"/>). A second kind only shows
/// another sheet where that one is, so a band above can carry the same glass.
/// </summary>
internal sealed class BannerFrost : Panel
{
    private readonly Func<BannerFrost?>? _source;
    private readonly Frost? _glass;
    private readonly Border? _wash;
    private double _line, _lift, _liftMost;

    /// <summary>A sheet of the picture's art, washed light or dark.</summary>
    public BannerFrost(Func<Image?> picture, bool light)
    {
        IsHitTestVisible = false;
        ClipToBounds = true;
        _glass = new Frost(() => picture()!);
        _wash = new Border
        {
            Background = new SolidColorBrush(light ? Color.FromArgb(140, 255, 255, 255) : Color.FromArgb(115, 0, 0, 0)),
            BorderBrush = Frost.Rim,
            BorderThickness = new Thickness(0, 1, 0, 0),
        };
        Children.Add(_glass);
        Children.Add(_wash);
    }

    /// <summary>A copy of the sheet <paramref name="source"/> gives, drawn where that sheet is.</summary>
    public BannerFrost(Func<BannerFrost?> source)
    {
        IsHitTestVisible = false;
        ClipToBounds = true;
        _source = source;
        Children.Add(new Copy(source));
    }

    /// <summary>Where the sheet starts, down from the banner's top.</summary>
    public double Line
    {
        get => _line;
        set { if (_line != value) { _line = value; InvalidateArrange(); } }
    }

    /// <summary>How far the head is still lifted.</summary>
    public double Lift
    {
        get => _lift;
        set { if (_lift != value) { _lift = value; Rim(); } }
    }

    /// <summary>The most the head lifts.</summary>
    public double LiftMost
    {
        get => _liftMost;
        set { if (_liftMost != value) { _liftMost = value; Rim(); } }
    }

    private void Rim()
    {
        if (_wash is not null)
            _wash.BorderBrush = _liftMost > 0 && _lift > 0
                ? new SolidColorBrush(Color.FromArgb((byte)(46 * (1 - Math.Clamp(_lift / _liftMost, 0, 1))), 255, 255, 255))
                : Frost.Rim;
        InvalidateVisual();
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var sheet = _source is not null ? new Rect(finalSize)
            : new Rect(0, Math.Min(_line, finalSize.Height), finalSize.Width, Math.Max(0, finalSize.Height - _line));
        foreach (var child in Children)
            child.Arrange(sheet);
        return finalSize;
    }

    /// <summary>Paints another sheet at that sheet's place.</summary>
    private sealed class Copy(Func<BannerFrost?> source) : Control
    {
        public override void Render(DrawingContext context)
        {
            if (source() is not { IsVisible: true } sheet || sheet.Bounds.Width < 1
                || sheet.TransformToVisual(this) is not { } transform)
                return;
            using var _ = context.PushTransform(transform);
            context.FillRectangle(new VisualBrush(sheet)
            {
                Stretch = Stretch.None,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top,
            }, new Rect(sheet.Bounds.Size));
        }
    }
}
