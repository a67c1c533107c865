using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Garmeza.Gui.Views;

/// <summary>
/// Menu rows that can be marked chosen: an accent bar at the row's left edge
/// and the chosen class on the row.
/// </summary>
public static class MenuRows
{
    // Each row's parts, keyed by the row itself.
    private static readonly ConditionalWeakTable<MenuItem, Parts> Rows = new();

    /// <summary>
    /// Per-row state for rows built by Row; rows made elsewhere have no entry and are ignored by
    /// Mark and Say.
    /// </summary>
    private sealed class Parts
    {
        public required TextBlock Words;
        public required Border Bar;
        public bool On { set; private get; }
    }

    /// <summary>A menu row: words and an optional icon, with an accent bar at
    /// the row's left edge that shows while the row is marked.</summary>
    /// <param name="words">The row's text.</param>
    /// <param name="stays">True for a switching row that leaves its menu open.</param>
    /// <param name="icon">An optional leading decoration.</param>
    public static MenuItem Row(string words, bool stays, Control? icon = null)
    {
        var label = new TextBlock { Text = words, FontSize = 13, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        var bar = new Border
        {
            Width = 3, CornerRadius = new Avalonia.CornerRadius(0, 2, 2, 0),
            Margin = new Avalonia.Thickness(-12, -5, 0, -5),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            Background = Palette.Accent, IsHitTestVisible = false,
            IsVisible = false,
        };
        var header = new Grid
        {
            Margin = new Avalonia.Thickness(0, 0, -24, 0),
            Children = { label, bar },
        };
        var row = new MenuItem { StaysOpenOnClick = stays, Icon = icon, Header = header,
            Classes = { "listed" } };
        // Keeps the bar at the row's own left edge, wherever the header sits
        // in the row — measured off the header, never off the bar's own Margin.
        header.LayoutUpdated += (_, _) =>
        {
            if (!bar.IsVisible) return;
            if (header.TranslatePoint(default, row) is { } at)
            {
                // The header's offset within the row, negated, puts the bar at the row's left
                // edge, 4 pixels further out.
                double left = -at.X - 4;
                if (Math.Abs(bar.Margin.Left - left) > 0.01)
                    bar.Margin = new Avalonia.Thickness(left, -5, 0, -5);
            }
        };
        Rows.Add(row, new Parts { Words = label, Bar = bar });
        return row;
    }

    /// <summary>Paints one row as <paramref name="on"/>.</summary>
    /// <param name="row">A row from this class's <see cref="Row"/>.</param>
    /// <param name="on">True to mark it chosen, false to clear it.</param>
    public static void Mark(MenuItem row, bool on)
    {
        // A row not built by Row is left as it is.
        if (!Rows.TryGetValue(row, out var parts)) return;
        parts.On = on;
        parts.Bar.IsVisible = on;
        row.Classes.Set("chosen", on);
    }

    /// <summary>Replaces a row's words.</summary>
    /// <param name="row">A row from this class's <see cref="Row"/>.</param>
    /// <param name="words">The new text.</param>
    public static void Say(MenuItem row, string words)
    {
        if (Rows.TryGetValue(row, out var parts))
            parts.Words.Text = words;
    }
}
