using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Garmeza.Gui.Views;

/// <summary>The faint edge drawn over a picture, so a dark or a light picture keeps its outline
/// against the page.</summary>
public static class PictureEdge
{
    private static readonly IBrush Line = new ImmutableSolidColorBrush(0x1FFFFFFF);

    public static Control Build(double radius) => new Border
    {
        Classes = { "pictureedge" },
        CornerRadius = new CornerRadius(radius),
        BorderThickness = new Thickness(1),
        BorderBrush = Line,
        IsHitTestVisible = false,
    };

    public static bool Is(Control control) => control is Border border && border.Classes.Contains("pictureedge");
}

/// <summary>A corner of a picture where its tags stand in a row: at the bottom right, or at the
/// top when asked, kept clear of the words laid over the picture.</summary>
public sealed class TagCorner : Border
{
    private readonly StackPanel _row = new() { Orientation = Orientation.Horizontal, Spacing = 4 };
    private readonly double _size;

    /// <param name="sized">The picture the tags stand on.</param>
    /// <param name="height">The picture's height, which sizes the tags; 0 for the smallest.</param>
    /// <param name="words">Room kept below the tags for words over the picture.</param>
    /// <param name="top">At the top corner rather than the bottom one.</param>
    /// <param name="left">At the left corner rather than the right one.</param>
    public TagCorner(Control sized, double height, double words, bool top, bool left = false)
    {
        _size = Math.Clamp(Math.Round((7 + height * 0.035) * 2) / 2, 10, 15);
        double inset = Math.Clamp(Math.Round(_size * .5), 4, 8);
        Child = _row;
        IsHitTestVisible = false;
        HorizontalAlignment = left ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        VerticalAlignment = top ? VerticalAlignment.Top : VerticalAlignment.Bottom;
        Margin = new Thickness(inset, top ? inset : 0, inset, top ? 0 : inset + words);
        // The tags never stand wider than their picture.
        sized.SizeChanged += (_, e) => MaxWidth = Math.Max(0, e.NewSize.Width - 2 * inset);
    }

    public int Count => _row.Children.Count;

    public void Add(Control tag)
    {
        if (tag is PictureTag words) words.Sized(_size);
        _row.Children.Add(tag);
    }
}

/// <summary>A small word on a picture: HDR, a length.</summary>
public sealed class PictureTag : Border
{
    private readonly TextBlock _text;

    public PictureTag(string text)
    {
        _text = new TextBlock { Text = text, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White };
        Child = _text;
        Background = new ImmutableSolidColorBrush(0xA6000000);
        CornerRadius = new CornerRadius(3);
        Padding = new Thickness(4, 1, 4, 1);
        Sized(10);
    }

    internal void Sized(double size) => _text.FontSize = size;
}
