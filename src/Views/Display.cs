/*
 * Sets up a switchable display face for text blocks, with every helper returning its input
 * unchanged while On is false. Face restyles a block with the Archivo family chain, normal weight,
 * zero spacing and a slightly enlarged size. Title and Heading blocks also get tabular digits.
 * OnMiddle re-places a block after each layout so the middle of its capitals lines up with its
 * parent's middle. Drawn and Upper give the capitalised form using the current language's casing
 * rules.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.VisualTree;
using Garmeza.Gui.Settings;
using System.Globalization;

namespace Garmeza.Gui.Views;

/// <summary>The display face: Archivo, slightly larger than the stock size, with tabular digits for titles and headings.</summary>
public static class Display
{
    public enum Kind { Title, Heading, Figure, Result }

    internal static bool On { get; set; }

    /// <summary>
    /// Rounds to the nearest half point: for example, 14 becomes 14.847, doubled and rounded to 30,
    /// then halved to 15.
    /// </summary>
    public static double Size(double size) => On ? System.Math.Round(size * 1.0604956268221575 * 2) / 2 : size;
    public static bool Capitals(Kind kind) => kind != Kind.Figure;

    public static T Face<T>(T block, Kind kind) where T : TextBlock
    {
        // With the face off, the block keeps its stock family, weight, spacing and size.
        if (!On) return block;
        block.FontFamily = Family(kind);
        block.FontWeight = FontWeight.Normal;
        block.LetterSpacing = 0;
        block.FontSize = Size(block.FontSize);
        if (kind is Kind.Title or Kind.Heading) block.FontFeatures = Even;
        return block;
    }

    /// <summary>
    /// Archivo first, Inter behind it, then the translation's own face when it names one.
    /// </summary>
    public static FontFamily Family(Kind kind)
    {
        // Title blocks ask for the expanded Archivo face and every other kind for the figures
        // face, with Inter as the next fallback.
        string faces = "fonts:Display#" + (kind == Kind.Title ? "Archivo Expanded" : "Archivo Figures") + ", fonts:Inter#Inter Variable";
        if (Language.Face.Length > 0) faces += ", " + Language.Face;
        return new(faces);
    }

    private static readonly FontFeatureCollection Even = new() { FontFeature.Parse("tnum") };

    /// <summary>
    /// Moves a text line so the middle of its capitals sits on its parent's vertical middle,
    /// rounded to whole device pixels.
    /// </summary>
    public static void OnMiddle(TextBlock block)
    {
        if (!On) return;
        // Holds the transform this method installed, so a later pass can tell its own transform
        // apart from one set elsewhere.
        TranslateTransform? mine = null;
        Icons.PlaceAfterLayout(block, () =>
        {
            List<Visual> placed = [block];
            // Any transform set by other code is left in place, and the block is not moved.
            if (block.RenderTransform is not null && block.RenderTransform != mine) return placed;
            if (!block.IsEffectivelyVisible) return block.Bounds == default ? placed : null;
            if (block.GetVisualParent() is not Control parent || parent.Bounds.Height <= 0 || TopLevel.GetTopLevel(block) is not { } top) return placed;
            placed.Add(parent);
            double offset = 0;
            // Adds the Y of the parent and of each ancestor except the root, giving the parent's
            // top in root coordinates.
            for (Visual at = parent; at.GetVisualParent() is { } up; at = up) offset += at.Bounds.Y;
            double y = block.Bounds.Y + offset;
            double scaling = top.RenderScaling;
            (double baseline, double half) = Caps(block);
            // Snaps the baseline to a device pixel and then rises by half the cap height. For
            // example, with scaling 2, y 10, no padding, baseline 12 and half 5, this gives
            // round(44) - 10 = 34 device pixels.
            double middle = System.Math.Round((y + block.Padding.Top + baseline) * scaling) - half * scaling;
            // Continuing the example, a parent at 0 with height 40 has its middle at 40 device
            // pixels, so the move is 6 device pixels, which is 3 units.
            double move = System.Math.Round((offset + parent.Bounds.Height / 2) * scaling - middle) / scaling;
            // A new transform is assigned only when the shift changes by more than a hundredth.
            if (mine is null || System.Math.Abs(move - mine.Y) > 0.01)
            {
                mine = new TranslateTransform(0, move);
                block.RenderTransform = mine;
            }
            return placed;
        }, [TextBlock.TextProperty, TextBlock.FontSizeProperty, TextBlock.FontFamilyProperty]);
    }

    private static (double Baseline, double Half) Caps(TextBlock block)
    {
        FormattedText probe = new("H", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(block.FontFamily, block.FontStyle, block.FontWeight, FontStretch.Normal), block.FontSize, Brushes.Black);
        // When no geometry comes back the ink top is 0, so half falls back to half the baseline.
        Rect ink = probe.BuildGeometry(new Point(0, 0))?.Bounds ?? default;
        return (probe.Baseline, (probe.Baseline - ink.Top) / 2);
    }

    internal static string Upper(string text) => Language.Formatting.TextInfo.ToUpper(text);

    public static string Drawn(string text, Kind kind) => !On || !Capitals(kind) ? text : Upper(text);
}
