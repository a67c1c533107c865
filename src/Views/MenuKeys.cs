using System.Runtime.CompilerServices;
using Avalonia.Input;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace Garmeza.Gui.Views;

/// <summary>
/// Makes Avalonia's own right-edge key column line up across rows without
/// making it narrower.
/// </summary>
public static class MenuKeys
{
    /// <summary>
    /// Weak keys let rows be collected while making sure each row gets only one LayoutUpdated
    /// handler.
    /// </summary>
    private static readonly ConditionalWeakTable<MenuItem, object> Followed = new();
    private static bool _hooked;

    /// <summary>One handler for the whole program, answering for every menu
    /// row, also those built elsewhere.</summary>
    public static void AlignEverywhere()
    {
        // Registering the class handler twice would hook every row twice; this flag is not
        // thread-safe, so it is meant to be called from the UI thread.
        if (_hooked) return;
        _hooked = true;
        MenuItem.TemplateAppliedEvent.AddClassHandler<MenuItem>((row, args) =>
        {
            if (Followed.TryGetValue(row, out _)) return;
            Followed.Add(row, new());
            // Realigns on every layout pass, since column widths are only known after layout.
            row.LayoutUpdated += (_, _) => Align(row);
        }, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
    }

    /// <summary>
    /// Lines up one row's key. A submenu parent's accelerator is its own — no
    /// gap is added for it.
    /// </summary>
    /// <param name="row">The single item to pad.</param>
    public static void Align(MenuItem row)
    {
        // A gesture Said cannot name leaves the theme's own label untouched while still aligning
        // it.
        string? key = row.InputGesture is { } gesture ? Said(gesture) : null;
        // The key's label is rewritten as the menu says it, and the key
        // column is shifted right past every column after it in its grid.
        foreach (var block in KeyColumn(row))
        {
            if (key is not null && block.Text != key) block.Text = key;
            double after = 0;
            // A submenu row gets no shift, so its accelerator stays in place.
            if (!row.HasSubMenu && block.GetVisualParent() is Grid grid)
                for (int c = Grid.GetColumn(block) + Math.Max(Grid.GetColumnSpan(block), 1);
                     c < grid.ColumnDefinitions.Count; c++)
                    after += grid.ColumnDefinitions[c].ActualWidth;
            // Only a real change replaces the transform, so setting it does not trigger layout
            // again without end.
            if (Math.Abs(((block.RenderTransform as TranslateTransform)?.X ?? 0) - after) > 0.01)
                block.RenderTransform = after > 0 ? new TranslateTransform(after, 0) : null;
        }
    }

    /// <summary>The item's accelerator exactly as the menu labels it:
    /// modifiers in theme order, then the key — <c>Ctrl+P</c>, <c>F3</c>.</summary>
    public static string? Said(KeyGesture gesture)
    {
        // The question-mark key with no modifiers reads as "?".
        if (gesture is { Key: Key.OemQuestion, KeyModifiers: KeyModifiers.None }) return "?";
        string? key = gesture.Key switch
        {
            >= Key.D0 and <= Key.D9 => ((char)('0' + (gesture.Key - Key.D0))).ToString(),
            >= Key.F1 and <= Key.F24 => $"F{gesture.Key - Key.F1 + 1}",
            >= Key.A and <= Key.Z => gesture.Key.ToString(),
            Key.Delete => Settings.Language.Of("Delete", "key"),
            _ => null,
        };
        if (key is null) return null;
        var parts = new List<string>();
        if (gesture.KeyModifiers.HasFlag(KeyModifiers.Control)) parts.Add(Settings.Language.Of("Ctrl"));
        if (gesture.KeyModifiers.HasFlag(KeyModifiers.Shift)) parts.Add(Settings.Language.Of("Shift"));
        if (gesture.KeyModifiers.HasFlag(KeyModifiers.Alt)) parts.Add(Settings.Language.Of("Alt"));
        // A Meta gesture has no label here, so the theme's own text stands.
        if (gesture.KeyModifiers.HasFlag(KeyModifiers.Meta)) return null;
        parts.Add(key);
        return string.Join("+", parts);
    }

    /// <summary>Avalonia's key column inside a row: the gesture TextBlock(s)
    /// its own ControlTemplate presents, found by name.</summary>
    public static IEnumerable<TextBlock> KeyColumn(MenuItem row)
        => row.GetVisualDescendants().OfType<TextBlock>().Where(block =>
            block.Name?.Contains("Gesture", StringComparison.Ordinal) == true);
}
