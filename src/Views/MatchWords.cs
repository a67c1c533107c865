/*
 * Builds the text band laid over a match card: a result label (outcome, placement, mode or map),
 * the player's own figures, an optional mode chip, a score and a crown mark for MVPs. Place
 * chooses each piece's text and colour from the match and hands them to Lines, a panel that
 * measures the available width and picks one of three layouts: all on one row, figures on a second
 * row, or a bottom row pairing the mode with the figures. Measuring decides fonts and flags that
 * arranging then reads, so measure must run before arrange. Widths caches a worst-case width per
 * font family, size and language.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public static class MatchWords
{
    /// <summary>
    /// Fills the label in order: the ended text with its brush; otherwise the card mode, then the
    /// map or arena name, then a localized "Match". When HomePieces.Tall is true, an arena
    /// placement replaces all of these with an ordinal.
    /// </summary>
    public static void Place(Panel face, MatchSummary match, double words, bool mode, bool stacked, HomePieces.Crop art)
    {
        bool comfortable = HomePieces.Tall(match);
        var (label, brush) = MatchChip.Ended(match);
        bool shown = label.Length > 0;
        // Map names are left out for league matches, and Rocket matches use the arena name table
        // instead of the map table.
        string? kind = match.Map.Length > 0 && !match.League ? match.Rocket ? MatchChip.ArenaName(match.Map) : MatchChip.MapName(match.Map) : null;
        string? cardMode = !shown && !match.League ? MatchPanel.CardMode(match, comfortable) : null;
        if (!shown)
            label = cardMode ?? kind ?? Language.Of("Match");
        if (comfortable && match.Arena && match.Place > 0)
            label = MatchChip.Ordinal(match.Place);
        var me = match.Me;
        // The tall layout uses a tighter separator, so its figures read like "5/2/3" instead of "5
        // / 2 / 3".
        string spread = comfortable ? "/" : " / ";
        var result = Display.Face(new CapsText
        {
            Text = label, FontSize = words, FontWeight = FontWeight.DemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = shown ? brush : Palette.White,
        }, Display.Kind.Result);
        var figures = me is null ? null : Display.Face(new TextBlock
        {
            Text = MatchChip.Figures(match, me, spread), FontSize = words,
            Opacity = 0.9, FontFeatures = HomePieces.Tabular, Foreground = Palette.White,
        }, Display.Kind.Figure);
        // When the card mode already became the label, the chip shows the map name instead so the
        // two never repeat; without a name, there is no chip.
        TextBlock? modeChip = mode ? (cardMode is not null ? kind : MatchPanel.CardMode(match, comfortable)) is { } modeName
            ? new TextBlock { Text = modeName, FontSize = words, Opacity = 0.78, Foreground = Palette.White, TextTrimming = TextTrimming.CharacterEllipsis }
            : null : null;
        var score = match.Scored && !match.League && !comfortable
            ? Score(match)
            : null;
        var crown = match.Rocket && me is not null && me.Mvps > 0
            ? Crown() : null;
        // Tall cards get the wide layout, and the stacked flag becomes a forced second row on tall
        // cards but an inline mode chip on the others.
        var lines = new Lines(result, figures, modeChip, words, comfortable, stacked && comfortable, score, crown, stacked && !comfortable)
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        var holder = new Panel { MinHeight = 26 };
        holder.Children.Add(lines);
        var band = Frost.Band(holder, new Frost(art), HomePieces.BandRoom);
        // The band takes pointer input only when a crown exists, so its tooltip can be reached.
        band.IsHitTestVisible = crown is not null;
        face.Children.Add(band);
    }

    /// <summary>
    /// Keyed by font family, base size and the localized "Defeat", so a change of language or size
    /// measures again.
    /// </summary>
    static readonly Dictionary<(string, double, string), double> Widths = [];

    /// <summary>
    /// Lays out the label pieces; MeasureOverride sets _low, _apart, _crowned and _moded, and
    /// ArrangeOverride only reads them.
    /// </summary>
    sealed class Lines : Panel
    {
        private readonly TextBlock _result;
        private readonly TextBlock? _figures;
        private readonly TextBlock? _mode;
        private readonly double _words;
        private readonly bool _widest;
        private readonly bool _stacked;
        private readonly Control? _score;
        private readonly Control? _crown;
        private readonly bool _inline;
        private bool _apart;
        private bool _low;
        private bool _crowned;
        private bool _moded;

        public Lines(TextBlock result, TextBlock? figures, TextBlock? mode, double words, bool widest, bool stacked,
            Control? score = null, Control? crown = null, bool inline = false)
        {
            _result = result;
            _figures = figures;
            _mode = mode;
            _words = words;
            _widest = widest;
            _stacked = stacked;
            _score = score;
            // Inline mode needs a chip to place.
            _inline = inline && mode is not null;
            // The crown sits next to the figures, so without figures it is dropped.
            _crown = figures is null ? null : crown;
            foreach (var one in new Control?[] { result, _score, _crown, figures, mode })
            {
                if (one is not null)
                    Children.Add(one);
            }
        }

        /// <summary>
        /// A control's width plus the 6-unit gap that follows it; zero when absent.
        /// </summary>
        private static double Wide(Control? one) => one is null ? 0 : one.DesiredSize.Width + 6;

        private double Crowned => _crowned ? Wide(_crown) : 0;

        /// <summary>
        /// Figures beside the result use one unit smaller than the base size.
        /// </summary>
        private double Beside => _words - 1;

        protected override Size MeasureOverride(Size available)
        {
            double width = available.Width;
            var open = new Size(double.PositiveInfinity, double.PositiveInfinity);

            // Score and crown are measured unbounded; their natural width is then subtracted from
            // the room left for the text.
            Fit(_score, Display.Size(_words));
            _score?.Measure(open);

            double resultWide = Across(_result, _result.Text ?? "", _words);
            double figuresWide = _figures is null ? 0 : Across(_figures, _figures.Text ?? "", Beside);

            // The bottom-row layout is used only when the mode, at the 9-unit minimum, plus a
            // 5-unit gap and the figures fit the width; an unbounded width always fits.
            _low = _figures is not null && !_stacked && !_widest && _mode is not null && !_inline
                && (double.IsInfinity(width) || Across(_mode, _mode.Text ?? "", 9) + 5 + figuresWide <= width);

            // Figures drop to their own row when forced, or when one row overflows. The wide
            // layout tests the worst-case width from Widest instead of this match's text.
            _apart = _figures is not null && !_low && (_stacked || !double.IsInfinity(width)
                && (_widest ? Widest() : resultWide + Wide(_score) + 5 + figuresWide) > width);

            double resultSize = _words;

            // In the stacked wide layout, the result font shrinks to fit. For example, base 14,
            // width 105 and widest text 140 give 14 × 105 / 140 = 10.5, with a floor of 9.
            if (_stacked && _widest && !double.IsInfinity(width))
            {
                double widest = System.Math.Max(resultWide, _figures is null ? 0 : Across(_figures, _figures.Text ?? "", _words));
                if (widest > width && widest > 0)
                    resultSize = System.Math.Max(9, Half(_words * width / widest));
            }

            Set(_result, Display.Size(resultSize));
            // Figures on their own row match the result size; beside it they use the smaller size.
            double figuresSize = _figures is null || _apart ? resultSize : Beside;
            Set(_figures, Display.Size(figuresSize));

            Fit(_crown, Display.Size(figuresSize));
            _crown?.Measure(open);
            _figures?.Measure(open);

            // Width the figures take on the result's row, including their 5-unit gap; zero once
            // they move down.
            double used = _figures is null || _apart ? 0 : _figures.DesiredSize.Width + 5;
            // The crown shows only if its row still fits: the figures row when apart, otherwise
            // the mode or result with the figures. It always shows when the width is unbounded.
            _crowned = _crown is not null && (double.IsInfinity(width) || (_apart
                ? _figures!.DesiredSize.Width : (_low ? Across(_mode!, _mode!.Text ?? "", figuresSize) : resultWide + Wide(_score)) + used) + Wide(_crown) <= width);
            // In the bottom-row layout, the mode gets only what the figures and crown leave on
            // that row.
            double modeRoom = double.IsInfinity(width) || !_low ? width : System.Math.Max(0, width - used - Crowned);

            if (_inline)
            {
                Set(_mode, Display.Size(Beside));
                _mode!.Measure(open);
            }
            else if (_mode is not null)
            {
                double modeWide = Across(_mode, _mode.Text ?? "", figuresSize);
                // A mode chip that overflows scales like the result: size × room / width, rounded
                // down to a half unit, at least 9. Mode sizes skip Display.Size, to match how
                // Across measures the mode.
                Set(_mode, !double.IsInfinity(modeRoom) && modeWide > modeRoom
                    ? System.Math.Max(9, Half(figuresSize * modeRoom / modeWide)) : figuresSize);
            }

            // The inline chip shows only if result, score, a 10-unit gap, the chip, its 6-unit
            // gap, the figures and the crown all fit on one row.
            _moded = _inline && !_apart && (double.IsInfinity(width) || resultWide + Wide(_score) + 10 + _mode!.DesiredSize.Width + 6 + used + Crowned <= width);

            // The result's width limit leaves room for the score, and for the figures unless they
            // sit on the bottom row.
            _result.Measure(new Size(double.IsInfinity(width) ? width : System.Math.Max(0, width - (_low ? 0 : used) - Wide(_score)), double.PositiveInfinity));
            if (!_inline)
                _mode?.Measure(new Size(modeRoom, double.PositiveInfinity));

            // In the bottom-row layout, the height is the result plus the baseline-aligned bottom
            // row that Foot reports.
            if (_low)
            {
                var (cap, cut, fall) = Foot();
                return new Size(double.IsInfinity(width)
                    ? System.Math.Max(_result.DesiredSize.Width + Wide(_score), _mode!.DesiredSize.Width + used + Crowned) : width,
                    _result.DesiredSize.Height + fall);
            }
            // Rows stack when apart, so their heights add; otherwise the taller piece sets the
            // height.
            double tall = !_apart ? System.Math.Max(_result.DesiredSize.Height, _figures?.DesiredSize.Height ?? 0)
                : _result.DesiredSize.Height + _figures!.DesiredSize.Height;
            // With bounded width, all of it is claimed. Otherwise the width is the widest row
            // among result plus score, figures, crown and inline chip; the figures row with its
            // crown; and the separate mode line.
            double wide = !double.IsInfinity(width) ? width : System.Math.Max(System.Math.Max(_result.DesiredSize.Width + Wide(_score) + used + (_apart ? 0 : Crowned) + (_moded ? 10 + _mode!.DesiredSize.Width + 6 : 0), (_figures?.DesiredSize.Width ?? 0) + (_apart ? Crowned : 0)), _inline ? 0 : _mode?.DesiredSize.Width ?? 0);
            return new Size(wide, tall + (_inline ? 0 : _mode?.DesiredSize.Height ?? 0));
        }

        protected override Size ArrangeOverride(Size final)
        {
            // The result takes what it needs, never more than what is left.
            double Said(double most) => System.Math.Min(most, _result.DesiredSize.Width);
            var w = _result.DesiredSize;
            var figures = _figures is null ? default : _figures.DesiredSize;
            if (_crown is not null)
            {
                // A crown that does not fit is hidden and ignores the pointer, but is still
                // arranged. When shown, it is placed again below.
                _crown.Opacity = _crowned ? 1 : 0;
                _crown.IsHitTestVisible = _crowned;
                _crown.Arrange(default);
            }
            if (_low)
            {
                double tall = w.Height;
                // The result is clipped so the score still fits to its right.
                double resultWide = Said(System.Math.Max(0, final.Width - Wide(_score)));
                _result.Arrange(new Rect(0, 0, resultWide, w.Height));
                if (_score is not null)
                    Centre(_score, resultWide + 6, 0, w.Height);
                // Offsets from Foot put the mode and figures on one baseline below the result; the
                // figures sit at the right edge with the crown to their left.
                var (up, down, _) = Foot();
                double figuresLeft = final.Width - figures.Width;
                _figures!.Arrange(new Rect(figuresLeft, tall + down, figures.Width, figures.Height));
                if (_crowned)
                    Centre(_crown!, figuresLeft - Wide(_crown), tall + down, figures.Height);
                _mode!.Arrange(new Rect(0, tall + up, _mode.DesiredSize.Width, _mode.DesiredSize.Height));
                return final;
            }

            double linesTall;
            if (_apart)
            {
                double resultWide = Said(System.Math.Max(0, final.Width - Wide(_score)));
                _result.Arrange(new Rect(0, 0, resultWide, w.Height));
                if (_score is not null)
                    Centre(_score, resultWide + 6, 0, w.Height);
                // Figures on their own row give up width so the crown still fits after them.
                double figuresWide = System.Math.Min(figures.Width, System.Math.Max(0, final.Width - Crowned));
                _figures!.Arrange(new Rect(0, w.Height, figuresWide, figures.Height));
                if (_crowned)
                    Centre(_crown!, figuresWide + 6, w.Height, figures.Height);
                linesTall = w.Height + figures.Height;
            }
            else
            {
                // On one row, every piece is bottom-aligned to the taller of result and figures,
                // and the figures are pinned to the right edge.
                linesTall = System.Math.Max(w.Height, figures.Height);
                double wide = _figures is null ? 0 : figures.Width + 5;
                double resultWide = Said(System.Math.Max(0, final.Width - wide - Crowned - Wide(_score)));
                _result.Arrange(new Rect(0, linesTall - w.Height, resultWide, w.Height));
                if (_score is not null)
                    Centre(_score, resultWide + 6, linesTall - w.Height, w.Height);
                if (_inline)
                {
                    var seen = _mode!.DesiredSize;
                    _mode.Opacity = _moded ? 0.78 : 0;
                    // The inline chip is lifted by the difference in baselines, so its smaller
                    // text sits on the result's baseline.
                    double modeTop = linesTall - w.Height + Base(_result) - Base(_mode);
                    _mode.Arrange(_moded ? new Rect(resultWide + Wide(_score) + 10, modeTop, seen.Width, seen.Height) : default);
                }

                if (_figures is not null)
                {
                    double at = final.Width - figures.Width;
                    double foot = linesTall - figures.Height;
                    _figures.Arrange(new Rect(at, foot, figures.Width, figures.Height));
                    if (_crowned)
                        Centre(_crown!, at - Wide(_crown), foot, figures.Height);
                }
            }
            // Once the figures move down, the inline chip has no row, so it is hidden and
            // collapsed. A separate mode line goes under everything, full width when apart.
            if (_inline && _apart)
            {
                _mode!.Opacity = 0; _mode.Arrange(default);
            }
            else if (!_inline)
                _mode?.Arrange(new Rect(0, linesTall, _apart ? final.Width : _mode.DesiredSize.Width, _mode.DesiredSize.Height));
            return final;
        }

        /// <summary>
        /// Returns the offsets that align the mode and figure baselines, plus the bottom row's
        /// total height. For example, baselines 9 and 11 give level 11, mode offset 2 and figures
        /// offset 0.
        /// </summary>
        private (double, double, double) Foot()
        {
            double level = System.Math.Max(Base(_mode!), Base(_figures!)), up = level - Base(_mode!), down = level - Base(_figures!);
            return (up, down, System.Math.Max(up + _mode!.DesiredSize.Height, down + _figures!.DesiredSize.Height));
        }

        /// <summary>
        /// Baseline from the top, measured on "H" in the block's typeface and size, plus its top
        /// padding.
        /// </summary>
        private static double Base(TextBlock block) => block.Padding.Top + new FormattedText("H",
            CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(block.FontFamily, block.FontStyle, block.FontWeight), block.FontSize, Brushes.Black).Baseline;

        /// <summary>
        /// Writes only when the size differs, so repeated measure passes leave an unchanged block
        /// untouched.
        /// </summary>
        private static void Set(TextBlock? block, double size) { if (block is not null && block.FontSize != size) block.FontSize = size; }

        /// <summary>
        /// Rounds down to the nearest half unit, so 10.74 becomes 10.5.
        /// </summary>
        private static double Half(double size) => System.Math.Floor(size * 2) / 2;

        /// <summary>
        /// CapsText is measured as Display.Drawn renders it. The mode block takes the size as
        /// given, while other blocks go through Display.Size, matching how each one's font is set.
        /// </summary>
        private double Across(TextBlock like, string text, double size) => new FormattedText(like is CapsText
            ? Display.Drawn(text, Display.Kind.Result) : text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(like.FontFamily, like.FontStyle, like.FontWeight), like == _mode ? size : Display.Size(size), Brushes.Black).WidthIncludingTrailingWhitespace;

        /// <summary>
        /// Worst-case one-row width for the wide layout: the widest of "Victory", "Defeat" and the
        /// ordinals 1 to 8, plus a 5-unit gap and "00/00/00" figures. The split then depends on
        /// width alone, not on this match's words.
        /// </summary>
        private double Widest()
        {
            var title = _result.FontFamily.Name;
            if (Widths.TryGetValue((title, _words, Language.Of("Defeat")), out double held)) return held;
            double made = new[] { Language.Of("Victory"), Language.Of("Defeat") }.Concat(Enumerable.Range(1, 8).Select(MatchChip.Ordinal)).Max(word => Across(_result, word, _words)) + 5 + Across(_figures!, "00/00/00", Beside);
            return Widths[(title, _words, Language.Of("Defeat"))] = made;
        }

        /// <summary>
        /// Places a control at its desired size, centred vertically in a band of height high
        /// starting at y.
        /// </summary>
        internal static void Centre(Control one, double x, double y, double high)
        {
            var seen = one.DesiredSize;
            one.Arrange(new Rect(x, y + (high - seen.Height) / 2, seen.Width, seen.Height));
        }
    }

    /// <summary>
    /// Our score is demi-bold; the dash and their score use white at alpha 170 of 255. When
    /// Display.On is set, thin spaces surround the en dash.
    /// </summary>
    private static TextBlock Score(MatchSummary match)
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        var face = Display.Face(new TextBlock
        {
            FontFeatures = HomePieces.Tabular,
            Foreground = Palette.White,
        }, Display.Kind.Figure);
        face.Inlines.Add(new Avalonia.Controls.Documents.Run(match.Ours.ToString(culture)) { FontWeight = FontWeight.DemiBold });
        var dash = new SolidColorBrush(Color.FromArgb(170, 255, 255, 255));
        face.Inlines.Add(new Avalonia.Controls.Documents.Run(Display.On ? "\u2009–\u2009" : "–") { Foreground = dash });
        face.Inlines.Add(new Avalonia.Controls.Documents.Run(match.Theirs.ToString(culture)) { FontWeight = FontWeight.DemiBold, Foreground = dash });
        return face;
    }

    /// <summary>
    /// Builds the MVP mark with a localized tooltip. The transparent background makes the whole
    /// host react to the pointer, not only the drawn shape.
    /// </summary>
    static Control Crown()
    {
        var mvp = new Avalonia.Controls.Shapes.Path
        {
            Data = StreamGeometry.Parse(EventIcons.Paths[MomentMark.Mvp]),
            Fill = GameEventText.Five,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Top,
        };
        var host = new Panel { Background = Brushes.Transparent };
        host.Children.Add(mvp);
        ToolTip.SetTip(host, Language.Of("Most valuable player"));
        return host;
    }

    /// <summary>
    /// Text blocks take the size directly. In panels, each path becomes a square of round(size ×
    /// 0.85), and other children recurse.
    /// </summary>
    private static void Fit(Control? one, double size)
    {
        switch (one)
        {
            case TextBlock block when block.FontSize != size:
                block.FontSize = size;
                break;
            case Panel board:
                foreach (var kid in board.Children)
                {
                    if (kid is Avalonia.Controls.Shapes.Path mark)
                    {
                        mark.Width = mark.Height = System.Math.Round(size * 0.85);
                        var drawn = mark.Data?.Bounds ?? default;
                        // The panel height keeps the shape's aspect ratio. For example, size 14
                        // gives 12, and 20 × 10 bounds give a height of 6.
                        board.Height = drawn.Width > 0 ? mark.Width * drawn.Height / drawn.Width : mark.Width;
                    }
                    else
                    {
                        Fit(kid, size);
                    }
                }
                break;
        }
    }
}
