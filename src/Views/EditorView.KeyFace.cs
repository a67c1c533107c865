/*
 * Provides the key and strip visuals for the editor. A lit key shows the solid form of its glyph
 * and carries the "lit" class. A label takes several wordings, longest first, and on each bounded
 * measure shows the first one that fits, or nothing. Strip marks draw trim and fit symbols from
 * lines and rectangles in the inherited foreground colour, dimmed when disabled. A key face turns
 * its icon glyph and optional number into geometry once per font family, sizes itself to fit both
 * with a 3-unit gap, and draws them centred horizontally and resting on its bottom edge.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace Garmeza.Gui.Views;

public sealed partial class EditorView
{
    /// <summary>Shows a key's glyph solid while it is on, and marks it lit.</summary>
    internal static void LightKey(Button? key, string glyph, bool on)
    {
        if (key is null)
            return;
        // Only TextBlock content is rewritten, and only when its text actually changes, so Snug
        // runs just on a real change; the "lit" class is set either way.
        string face = on ? Icons.Solid(glyph) : glyph;
        if (key.Content is TextBlock text && text.Text != face)
        {
            text.Text = face;
            Snug(text);
        }
        key.Classes.Set("lit", on);
    }

    /// <summary>A label given several wordings, longest first, that shows the first one fitting.</summary>
    private sealed class FittedText : TextBlock
    {
        private IReadOnlyList<string> _forms = Array.Empty<string>();

        public event Action<string[]>? Said;

        /// <summary>
        /// Shows the longest wording at once and invalidates measure so that the fitting pass can
        /// replace it; listeners on Said receive the wordings.
        /// </summary>
        public void Say(params string[] forms)
        {
            _forms = forms;
            Text = forms.Length != 0 ? forms[0] : "";
            InvalidateMeasure();
            Said?.Invoke(forms);
        }

        public double WholeWidth() => _forms.Count != 0 ? Wide(_forms[0]) : 0d;

        /// <summary>
        /// Checks the widths of the wordings in order and returns the first that is within room, or
        /// 0 when none fits: widths 120, 80 and 40 with room 90 give 80.
        /// </summary>
        public double WidthFitting(double room) => _forms.Select(Wide).FirstOrDefault(wide => wide <= room);

        /// <summary>
        /// Gives a wording's width in the current font plus the horizontal margins; it matches the
        /// test in MeasureOverride, so both agree on what fits.
        /// </summary>
        private double Wide(string form)
            => new FormattedText(form, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    new Typeface(FontFamily, FontStyle, FontWeight, FontStretch.Normal), FontSize, Brushes.White).Width
                + Margin.Left + Margin.Right;

        protected override Size MeasureOverride(Size available)
        {
            // Only a bounded width picks a wording, and with unbounded width the current text
            // stays. When no wording fits, the text becomes empty.
            if (_forms.Count > 0 && !double.IsInfinity(available.Width))
            {
                var face = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch.Normal);
                string fitting = "";
                foreach (string form in _forms)
                {
                    var text = new FormattedText(form, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, face, FontSize, Brushes.White);
                    if (text.Width + Margin.Left + Margin.Right <= available.Width)
                    {
                        fitting = form;
                        break;
                    }
                }
                if (Text != fitting)
                    Text = fitting;
            }
            return base.MeasureOverride(available);
        }
    }

    /// <summary>The small trim-start, trim-end and fit marks of the clip strip.</summary>
    private sealed class StripMark : Control
    {
        public enum Kind
        {
            TrimStart,
            TrimEnd,
            Fit,
        }

        private readonly Kind _kind;

        public StripMark(Kind kind)
        {
            _kind = kind;
            // The drawing coordinates in Render assume this fixed 18 by 16 box.
            Width = 18d;
            Height = 16d;
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            // Render reads both the foreground and the enabled state, so a change to either
            // repaints.
            if (change.Property == TextElement.ForegroundProperty || change.Property == IsEffectivelyEnabledProperty)
                InvalidateVisual();
        }

        public override void Render(DrawingContext context)
        {
            // A missing or non-solid foreground falls back to white; a disabled mark draws at 40%
            // opacity.
            Color color = (TextElement.GetForeground(this) as ISolidColorBrush)?.Color ?? Colors.White;
            var ink = new SolidColorBrush(color, IsEffectivelyEnabled ? 1d : 0.4);
            var pen = new Pen(ink, 1.5) { LineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            // The fit mark is two upright bars at the box edges with a double-headed arrow between
            // them along y 8.
            if (_kind == Kind.Fit)
            {
                context.DrawLine(pen, new Point(1.75, 2d), new Point(1.75, 14d));
                context.DrawLine(pen, new Point(16.25, 2d), new Point(16.25, 14d));
                context.DrawLine(pen, new Point(5d, 8d), new Point(13d, 8d));
                context.DrawLine(pen, new Point(5d, 8d), new Point(7.5, 5.5));
                context.DrawLine(pen, new Point(5d, 8d), new Point(7.5, 10.5));
                context.DrawLine(pen, new Point(13d, 8d), new Point(10.5, 5.5));
                context.DrawLine(pen, new Point(13d, 8d), new Point(10.5, 10.5));
                return;
            }

            bool start = _kind == Kind.TrimStart;
            // Trim marks pair a filled block for the kept part with a smaller dashed outline for
            // the cut part: trim start keeps the right side and dashes the left, and trim end does
            // the reverse.
            Rect kept = start ? new Rect(8d, 3d, 9d, 10d) : new Rect(1d, 3d, 9d, 10d);
            Rect trimmed = start ? new Rect(1.75, 3.75, 4.5, 8.5) : new Rect(11.75, 3.75, 4.5, 8.5);
            context.DrawRectangle(ink, null, new RoundedRect(kept, 1.5));
            var dashed = new Pen(new SolidColorBrush(color, IsEffectivelyEnabled ? 0.6 : 0.25), 1d, new DashStyle(new[] { 2d, 1.5 }, 0d));
            context.DrawRectangle(null, dashed, new RoundedRect(trimmed, 1d));
        }
    }

    /// <summary>A key's icon glyph with an optional number beside it, drawn as shapes.</summary>
    private sealed class KeyFace : Control
    {
        private string _glyph;
        private string _number;
        private readonly bool _forward;
        private readonly double _markSize;
        private readonly double _numberSize;
        private readonly bool _centered;
        private Geometry? _mark;
        private Geometry? _count;
        private FontFamily? _face;

        public KeyFace(string glyph, string number, bool forward, double markSize = 17d, double numberSize = 11d, bool centered = false)
        {
            _glyph = glyph;
            _number = number;
            _forward = forward;
            _markSize = markSize;
            _numberSize = numberSize;
            _centered = centered;
        }

        /// <summary>
        /// Geometry is rebuilt only when the inherited font family differs from the one last used.
        /// The glyph always uses the icon font; only the number uses the inherited family.
        /// </summary>
        private void Build()
        {
            FontFamily family = TextElement.GetFontFamily(this);
            if (_face is not null && object.Equals(_face, family))
                return;
            _face = family;
            _mark = Shape(_glyph, new Typeface(Icons.Font, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal), Icons.Size(_glyph, _markSize));
            _count = _number.Length > 0
                ? Shape(_number, new Typeface(family, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal), _numberSize)
                : null;
        }

        private static Geometry? Shape(string text, Typeface face, double size)
            => new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, size, Brushes.White)
                .BuildGeometry(new Point(0d, 0d));

        protected override Size MeasureOverride(Size available)
        {
            Build();
            if (_mark is null)
                return default;
            if (_count is null)
                return new Size(_mark.Bounds.Width, _mark.Bounds.Height);
            // Glyph and number sit side by side with a 3-unit gap, and the height is the taller of
            // the two; with no glyph geometry the size is zero.
            return new Size(_mark.Bounds.Width + 3d + _count.Bounds.Width, Math.Max(_mark.Bounds.Height, _count.Bounds.Height));
        }

        public override void Render(DrawingContext context)
        {
            Build();
            if (_mark is null)
                return;
            IBrush ink = TextElement.GetForeground(this) ?? Brushes.White;
            Rect mark = _mark.Bounds;
            double bottom = Bounds.Height;
            // The left offset centres the whole group. Subtracting each shape's own bounds X and
            // Bottom below puts its inked edge at that left and on the bottom line, because glyph
            // outlines do not start at the origin.
            double left = (Bounds.Width - mark.Width - (_count is null ? 0d : 3d + _count.Bounds.Width)) / 2;
            if (_count is null)
            {
                Put(context, _mark, ink, left - mark.X, bottom - mark.Bottom);
                return;
            }

            Rect count = _count.Bounds;
            double markBottom = bottom;
            double countBottom = bottom;
            // Centred mode lines both shapes up on a common middle, half the taller height above
            // the bottom, snapped to device pixels. For example, a bottom of 20 with heights 14
            // and 8 gives a middle of 13, a glyph bottom of 20 and a number bottom of 17 at scale
            // 1.
            if (_centered)
            {
                double scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1d;
                double Snap(double at) => Math.Round(at * scale) / scale;
                double middle = bottom - Math.Max(mark.Height, count.Height) / 2;
                markBottom = Snap(middle + mark.Height / 2);
                countBottom = Snap(middle + count.Height / 2);
            }
            // When _forward is set, the number goes on the left and the glyph after it; otherwise
            // the glyph leads.
            Put(context, _mark, ink, left + (_forward ? count.Width + 3d : 0d) - mark.X, markBottom - mark.Bottom);
            Put(context, _count, ink, left + (_forward ? 0d : mark.Width + 3d) - count.X, countBottom - count.Bottom);
        }

        private static void Put(DrawingContext context, Geometry shape, IBrush ink, double across, double down)
        {
            // Disposing the pushed transform pops it, so the shift lasts only for this draw; the
            // shape is filled with no outline.
            using (context.PushTransform(Matrix.CreateTranslation(across, down)))
                context.DrawGeometry(ink, null, shape);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == TextElement.ForegroundProperty)
            {
                InvalidateVisual();
                return;
            }
            // A font change needs a new measure, because Build then makes new geometry of a
            // different size.
            if (change.Property == TextElement.FontFamilyProperty)
                InvalidateMeasure();
        }
    }
}
