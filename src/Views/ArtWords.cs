using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Styling;
using Avalonia.VisualTree;

namespace Garmeza.Gui.Views;

/// <summary>Words set over pictures and strips, kept readable against whatever lies under them.</summary>
/// <remarks>
/// The ring is drawn under the letters of lifted words, in the page's own background color, so
/// the words stand out from any surface.
/// </remarks>
public static class ArtWords
{
    /// <summary>Marks <paramref name="words"/> for a ring under its letters, and gives it back.</summary>
    public static T Lift<T>(T words) where T : Visual
    {
        // Only the words marked here are ringed when the outlines are drawn.
        Lifted.AddOrUpdate(words, true);

        return words;
    }

    /// <summary>
    /// Styles a strip's kind buttons: each dimmed until the pointer is over it or it is checked.
    /// </summary>
    /// <remarks>
    /// A hovered button that is not checked also shows the hover line in its template's mark.
    /// </remarks>
    public static void Tabs(Control strip)
    {
        strip.Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("kind")) { Setters = { new Setter(Visual.OpacityProperty, 0.82) } });
        strip.Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("kind").Class(":pointerover")) { Setters = { new Setter(Visual.OpacityProperty, 1.0) } });
        strip.Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("kind").Class(":checked")) { Setters = { new Setter(Visual.OpacityProperty, 1.0) } });
        strip.Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("kind").Class(":pointerover").Not(y => y.Class(":checked")).Template().OfType<Border>().Name("Mark")) { Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("TabHoverLineBrush")) } });
    }

    /// <summary>
    /// A piece of words with a ring of the field's own color under them, so they can sit over
    /// any surface without losing to it.
    /// </summary>
    public static Control Outlined(Control words) =>
        new Outliner { Child = words };

    /// <summary>Draws the ring under the letters of every lifted text block inside <paramref name="host"/>.</summary>
    /// <remarks>
    /// Each block is ringed where it is drawn and at the opacity it is drawn with.
    /// </remarks>
    internal static void DrawOutlines(Visual host, DrawingContext context)
    {
        // A ring of the page's floor: white in the light theme, black in the dark one.
        var ring = Application.Current?.ActualThemeVariant == ThemeVariant.Light ? Colors.White : Colors.Black;
        // Every call walks all descendants, so blocks added or removed since the last frame are
        // picked up without any registration.
        foreach (var block in host.GetVisualDescendants().OfType<TextBlock>())
        {
            if (!block.IsEffectivelyVisible) continue;

            // A floored fade is still in the tree at the trough of its animation: the ring
            // follows its opacity to zero by being skipped at any of them below a hundredth.
            if (Under(block, host) is not { } shown || shown <= 0.01 ||
                block.TransformToVisual(host) is not { } to) continue;

            // Round joins, so the ring has no spikes at the corners of the letters.
            var stroke = new Pen(new SolidColorBrush(ring, 0.9 * shown), 2.4, lineJoin: PenLineJoin.Round);

            // The transform maps block coordinates into the host, so the ring lands exactly under
            // the drawn letters.
            using var _ = context.PushTransform(to);
            foreach (var (glyphs, at) in LettersOf(block))
            {
                using var __ = context.PushTransform(Matrix.CreateTranslation(at.X, at.Y));
                context.DrawGeometry(null, stroke, glyphs);
            }
        }
    }

    /// <summary>How dimmed the block lies — its opacity multiplied by that of everything it lives in up to the host.</summary>
    /// <returns>Null where nothing on the way is lifted, or where a quieted visual on the way is quiet.</returns>
    private static double? Under(Visual block, Visual host)
    {
        var opacity = 1.0;
        var corrected = false;
        // The walk stops at the host, so the host's own opacity is not part of the product.
        for (Visual? visual = block; visual is not null && visual != host; visual = visual.GetVisualParent())
        {
            opacity *= visual.Opacity;
            // A lift on the block or on any ancestor below the host counts.
            corrected |= Lifted.TryGetValue(visual, out _);
            if (Quiets.TryGetValue(visual, out var quiet) && quiet()) return null;
        }

        // With no lift on the way, the block is not ringed at all.
        return corrected ? opacity : null;
    }

    /// <summary>The block's stretches, the way drawing it lays them — placed wherever drawing it puts it.</summary>
    private static List<(Geometry, Point)> LettersOf(TextBlock block)
    {
        var layout = block.TextLayout;
        // The cache is keyed by layout; a change of text or size gives a new layout, which is
        // outlined afresh.
        if (Letters.TryGetValue(layout, out var cached)) return cached;

        var stretches = new List<(Geometry, Point)>();
        var top = block.Padding.Top;
        // Alignment only shifts the lines when the layout is taller than the block. For example,
        // bounds 20 and layout 30 with Center give -5.
        if (block.Bounds.Height < layout.Height)
            top += block.VerticalAlignment switch
            {
                Avalonia.Layout.VerticalAlignment.Center => (block.Bounds.Height - layout.Height) / 2,
                Avalonia.Layout.VerticalAlignment.Bottom => block.Bounds.Height - layout.Height,
                _ => 0,
            };

        var at = top;
        foreach (var line in layout.TextLines)
        {
            // A line starts at the padding and its own start; each run follows the one
            // before it.
            var across = block.Padding.Left + line.Start;
            foreach (var run in line.TextRuns)
            {
                // Only runs that are drawn take room on the line.
                if (run is not DrawableTextRun drawn) continue;

                // Only shaped runs have glyphs to outline.
                if (drawn is ShapedTextRun shaped)
                    if (shaped.GlyphRun.BuildGeometry() is { } outline)
                        stretches.Add((outline, new Point(across, at)));

                // Every drawn run moves the next one along, even one that has no glyphs to
                // outline.
                across += drawn.Size.Width;
            }

            at += line.Height;
        }

        // Kept for as long as the layout lives; a new layout is outlined afresh.
        Letters.AddOrUpdate(layout, stretches);

        return stretches;
    }

    /// <summary>
    /// Weak tables, so a mark or cached outline never keeps a control or layout alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Visual, object> Lifted = new();
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextLayout, List<(Geometry, Point)>> Letters = new();
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Visual, Func<bool>> Quiets = new();
}
