using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// A run of Display letters behind a black edge: the two layers share one string
/// and size, the edge stroked before the letters, so no characters are measured
/// apart and the thin strokes keep their spacing.
public sealed class OutlinedText : Panel {
    private static readonly IBrush Dark = new SolidColorBrush(Color.FromArgb(0xD9, 0, 0, 0));

    private readonly TextBlock _words = new();
    private readonly EdgeOf _edge;
    private double _size = double.NaN;
    private Display.Kind? _kind;

    public OutlinedText() {
        _edge = new EdgeOf(_words) { IsHitTestVisible = false };
        Children.Add(_edge);
        Children.Add(_words);
    }

    public string? Text { set { _words.Text = value; _edge.InvalidateVisual(); } }

    public double FontSize {
        set { _size = value; _words.FontSize = _kind is { } kind ? Display.Size(value) : value; _edge.InvalidateVisual(); }
    }

    /// Null keeps the font the caller sets; a kind puts the run on that face.
    public Display.Kind? Kind {
        set {
            _kind = value;
            if (value is { } kind) Display.Face(_words, kind);
            // Re-applies the stored size so a kind set after FontSize still maps it through
            // Display.Size; NaN means no size has been given yet.
            if (!double.IsNaN(_size)) FontSize = _size;
        }
    }

    /// <summary>
    /// A Display face brings its own weight while Display is on, so a caller's weight only applies
    /// to plain runs or when Display is off.
    /// </summary>
    public FontWeight FontWeight { set { if (_kind is null || !Display.On) _words.FontWeight = value; } }
    public IBrush? Foreground { set => _words.Foreground = value; }
    public bool Edged { set => _edge.IsVisible = value; }

    /// The same words stroked dark under the real run, so the outline can
    /// never drift from what it edges.
    private sealed class EdgeOf(TextBlock words) : Control {
        public override void Render(DrawingContext context) {
            // An empty run or one not yet laid out has nothing to edge; skipping here also avoids
            // using bounds from before the first arrange.
            if (string.IsNullOrEmpty(words.Text) || words.Bounds.Width <= 0) return;
            try {
                var shape = new FormattedText(
                    words.Text,
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    new Typeface(words.FontFamily, words.FontStyle, words.FontWeight, FontStretch.Normal),
                    words.FontSize,
                    Brushes.White);
                // FormattedText lays out from zero with no padding, where
                // TextBlock starts there and shifts by it: that offset lines the
                // edge up under the letters.
                var origin = words.Bounds.Position - Bounds.Position + new Point(words.Padding.Left, words.Padding.Top);
                var outline = shape.BuildGeometry(origin);
                if (outline is not null)
                    context.DrawGeometry(null, new Pen(Dark, Math.Max(2, words.FontSize / 5), lineCap: PenLineCap.Flat, lineJoin: PenLineJoin.Round), outline);
            } catch (Exception) { }
        }
    }
}
