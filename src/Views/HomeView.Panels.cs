using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.VisualTree;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using MediaBitmap = Avalonia.Media.Imaging.Bitmap;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Reactive;
using Avalonia.Styling;
using Avalonia.Threading;

namespace Garmeza.Gui.Views;

public sealed partial class HomeView : UserControl, IHeaderTools, IPaneRoom, IKeepsPlace
{
    /// <summary>
    /// The stage's header: the strip along the top, the bar below it and
    /// the logo in the room the layout leaves, shown only when it is
    /// wide and tall enough to read.
    /// </summary>
    private sealed partial class StagePlace : Panel
    {
        protected override Size MeasureOverride(Size availableSize)
        {
            _along.Measure(availableSize);
            double width = double.IsFinite(availableSize.Width) ? availableSize.Width : _along.DesiredSize.Width;
            _bar.Measure(availableSize);
            if (_logo is not null && WholeHead)
            {
                _logoReads = true;
                _logo.Measure(Lay(width).Item5.Size);
                _logo.Opacity = 1;
                _logo.IsHitTestVisible = true;
            }
            else if (_logo is not null)
            {
                // First at its natural size, to see whether it reads at
                // all, then in the room the layout gives it.
                _logo.Measure(new Size(Math.Max(0, width * 0.45), LogoTallest(width)));
                // Below 140 wide the logo is taken not to read, and it stays hidden whatever room
                // the layout later gives it.
                _logoReads = _logo.DesiredSize.Width >= 140;
                var room = Lay(width).Item5;
                _logo.Measure(room.Size);
                // Measuring in the layout's room can shrink the logo, so its width is tested again
                // after that measure; it shows only if it reads at its natural size, keeps 140 in
                // its room and that room is at least 32 tall.
                bool shows = _logoReads && room.Height >= 32 && _logo.DesiredSize.Width >= 140;
                // The logo is hidden by opacity and by turning off hit testing, not by IsVisible,
                // so it keeps a desired size for the next pass.
                _logo.Opacity = shows ? 1 : 0;
                _logo.IsHitTestVisible = shows;
            }
            var (alongTop, _, barTop, tall, _) = Lay(width);
            // The height callback fires only when the laid-out height moves by more than half a
            // unit, so small measure-to-measure jitter does not raise it again and again.
            if (Math.Abs(tall - _told) > 0.5)
            {
                _told = tall;
                _tall(tall);
            }
            // The along strip counts toward the height only with the whole head; otherwise the
            // bar's bottom alone sets it.
            return new Size(width, Math.Max(barTop + _bar.DesiredSize.Height, WholeHead ? alongTop + _along.DesiredSize.Height : 0));
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var (alongTop, edge, barTop, _, logo) = Lay(finalSize.Width);
            // Edge and Bar are taken from the final arrange, so they describe the last layout pass
            // rather than the measure.
            Edge = edge;
            Bar = _bar.DesiredSize.Height;
            _along.Arrange(new Rect(0, alongTop, finalSize.Width, _along.DesiredSize.Height));
            _bar.Arrange(new Rect(0, barTop, finalSize.Width, _bar.DesiredSize.Height));
            _logo?.Arrange(logo);
            return finalSize;
        }
    }

    /// <summary>
    /// A game's name beside its icon, broken onto a second line when it
    /// runs long. The break sits at the space that keeps the longer of
    /// the two lines narrowest.
    /// </summary>
    private sealed class NameMark : Panel
    {
        private readonly Border _icon;
        private readonly string _title;
        private readonly TextBlock _first, _second;
        private (IImage Image, double Aspect)? _iconSeen;
        private (double AscentAt100, double DrawnAt100) _measured;

        public NameMark(string game, string title)
        {
            // Until the icon file reads, the cell shows the game's
            // picture placeholder.
            _icon = new Border { ClipToBounds = true };
            _title = title;
            _first = Line();
            _second = Line();
            _second.IsVisible = false;
            PlayRows.TipWhenCut(_first, title);
            _icon.Child = PlayRows.GamePicture(game, 36);
            Children.Add(_icon);
            Children.Add(_first);
            Children.Add(_second);
            SizeWords();
            Load(game);
        }

        private static TextBlock Line() =>
            Display.Face(new CapsText
            {
                FontSize = 30,
                FontWeight = FontWeight.SemiBold,
                LetterSpacing = -0.4,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextAlignment = TextAlignment.Center,
            }, Display.Kind.Title);

        private async void Load(string game)
        {
            MediaBitmap? icon;
            // A failed or empty icon read leaves the placeholder in place; the method is async
            // void, so a thrown exception would otherwise escape to the dispatcher.
            try { icon = await GamePictures.IconAsync(game); } catch (Exception) { return; }
            if (icon is null) return;
            // The icon is cropped to its opaque part, and the aspect is
            // that part's own shape.
            var part = SeenPart(icon);
            // The aspect divides by at least 1, so a zero-height part cannot divide by zero.
            _iconSeen = (new CroppedBitmap(icon, part), (double)part.Width / Math.Max(1, part.Height));
            var image = new Image { Source = _iconSeen.Value.Image, Stretch = Stretch.Uniform };
            RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
            _icon.Child = image;
            SizeIcon();
        }

        /// <summary>
        /// The part of the art that is there: the whole image when the
        /// format is neither Bgra8888 nor Rgba8888 or reading the pixels
        /// fails, else the frame of its opaque part.
        /// </summary>
        private static PixelRect SeenPart(MediaBitmap icon)
        {
            var size = icon.PixelSize;
            var whole = new PixelRect(size);
            // Only 32-bit formats with alpha as the fourth byte can be scanned below; any other
            // format falls back to the whole image.
            if (icon.Format is not { } f || (f != PixelFormat.Bgra8888 && f != PixelFormat.Rgba8888))
                return whole;
            // Four bytes a pixel, rows packed with no padding; for a 64×64 icon the stride is 256
            // and the buffer 16 384 bytes.
            int stride = size.Width * 4;
            var buffer = new byte[stride * size.Height];
            // The buffer is pinned so its address stays fixed while CopyPixels writes through the
            // raw pointer; it is freed in finally, even when the copy fails.
            var pinned = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try { icon.CopyPixels(whole, pinned.AddrOfPinnedObject(), buffer.Length, stride); }
            catch (Exception) { return whole; }
            finally { pinned.Free(); }
            // The frame starts inverted, left and top past the far edges and right and bottom at
            // -1, so the first opaque pixel sets all four.
            int l = size.Width, t = size.Height, r = -1, b = -1;
            for (int y = 0; y < size.Height; y++)
                for (int x = 0; x < size.Width; x++)
                    if (buffer[y * stride + x * 4 + 3] > 24)
                    {
                        l = Math.Min(l, x); t = Math.Min(t, y);
                        r = Math.Max(r, x); b = Math.Max(b, y);
                    }
            return r >= l
                ? new PixelRect(l, t, r - l + 1, b - t + 1)
                : whole; // an image with no opaque part frames whole
        }

        /// <summary>
        /// Sizes the font so a capital is drawn 36 pixels tall, rounded
        /// to a half point, then splits the title.
        /// </summary>
        private void SizeWords()
        {
            var (_, fullDrawn) = Metrics(100);
            // Measured at size 100, a capital drawn 72 tall gives 3600 / 72 = 50; doubling,
            // rounding and halving keeps the result on a half point, so 49.3 becomes 49.5.
            if (fullDrawn > 0) _first.FontSize = _second.FontSize = Math.Round(3600 / fullDrawn * 2) / 2;
            // Metrics are taken again at the chosen size, so the stored values are at that size
            // despite their field names.
            _measured = Metrics(_first.FontSize);
            Split();
        }

        private Typeface Face => new(_first.FontFamily, _first.FontStyle, _first.FontWeight);

        private (double AscentAt100, double DrawnAt100) Metrics(double size)
        {
            var glyph = new FormattedText("H", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Face, size, Brushes.Black);
            var bounds = glyph.BuildGeometry(new Point(0, 0))?.Bounds ?? default;
            // A glyph with no geometry gives a drawn height of 0, which later code reads as "font
            // not settled".
            return (glyph.Baseline, bounds.Height > 0 ? glyph.Baseline - bounds.Top : 0);
        }

        /// <summary>
        /// What the words cost on one line, in the letter case they are
        /// drawn in.
        /// </summary>
        private double Wide(string words) =>
            new FormattedText(Display.Drawn(words, Display.Kind.Title), CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                Face, _first.FontSize, Brushes.Black).WidthIncludingTrailingWhitespace;

        private static bool Number(string word) =>
            word.Length > 0 && (char.IsDigit(word[0]) || Regex.IsMatch(word, "^[IVXLC]+[:.,]?$"));

        private void Split()
        {
            var words = _title.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            (string First, string? Second) split = (_title, null);
            var (_, drawn) = _measured;
            // A title is split only when it has at least two words and runs wider than eight times
            // the drawn cap height.
            if (words.Length >= 2 && drawn > 0 && Wide(_title) > 8 * drawn)
            {
                double narrowest = double.MaxValue;
                // A break before a number is skipped, so if every later word is a number the title
                // stays on one line.
                for (int at = 1; at < words.Length; at++)
                    // Not before a digit or a numeral, which belongs to
                    // the name before it.
                    if (!Number(words[at]))
                    {
                        var first = string.Join(' ', words[..at]);
                        var second = string.Join(' ', words[at..]);
                        var longer = Math.Max(Wide(first), Wide(second));
                        // Strictly less keeps the earliest break among ties.
                        if (longer < narrowest) { split = (first, second); narrowest = longer; }
                    }
            }
            _first.Text = split.First;
            _second.Text = split.Second ?? "";
            _second.IsVisible = split.Second is not null;
            SizeIcon();
        }

        /// <summary>The icon's cell is the block's height and as wide as the art's own shape allows, within limits.</summary>
        private void SizeIcon()
        {
            // Before the cap height is known the block falls back to 36, the placeholder's size.
            double block = Math.Round(Block > 0 ? Block : 36);
            // Art wider than 1.6 or narrower than 0.625 is held to those shapes, so a 36 block
            // gives a cell between about 23 and 58 wide.
            double fill = _iconSeen is { } part ? Math.Clamp(part.Aspect, 0.625, 1.6) : 1;
            _icon.Width = Math.Round(block * fill);
            _icon.Height = block;
            // The placeholder border is square at the block size; loaded images have no such inner
            // border, so they are not touched here.
            if (_icon.Child is Border inner) { inner.Width = block; inner.Height = block; }
            InvalidateMeasure();
        }

        /// <summary>When the title runs onto a second line.</summary>
        private bool Stacked => _second.IsVisible;

        /// <summary>The height the icon sits over: the drawn cap height, or 2.3 of it with two lines.</summary>
        private double Block => _measured.DrawnAt100 * (Stacked ? 2.3 : 1.0);

        protected override Size MeasureOverride(Size available)
        {
            _icon.Measure(Size.Infinity);
            // An unbounded width is treated as 2000 so the text lines still get a finite room.
            double width = double.IsFinite(available.Width) ? available.Width : 2000;
            // 12 is the gap between the icon cell and the text, and the same gap is used in
            // arrange.
            double text = Math.Max(0, width - _icon.DesiredSize.Width - 12);
            _first.Measure(new Size(text, double.PositiveInfinity));
            _second.Measure(new Size(text, double.PositiveInfinity));
            var wide = Math.Max(_first.DesiredSize.Width, Stacked ? _second.DesiredSize.Width : 0);
            var high = _measured.DrawnAt100 > 0 ? Block : _first.DesiredSize.Height;
            return new Size(_icon.DesiredSize.Width + 12 + wide, Math.Max(high, _icon.DesiredSize.Height));
        }

        protected override Size ArrangeOverride(Size final)
        {
            // Positions are snapped to the device's own pixel.
            var scale = LayoutHelper.GetLayoutScale(this);
            static double Snap(double at, double scale) => Math.Round(at * scale) / scale;
            var (first, drawn) = _measured;
            double height = final.Height, cell = _icon.DesiredSize.Width + 12;
            double room = Math.Max(0, final.Width - cell);
            // Before the font settles there is no line to align to.
            if (drawn <= 0)
            {
                _icon.Arrange(new Rect(0, (final.Height - _icon.DesiredSize.Height) / 2, _icon.DesiredSize.Width, _icon.DesiredSize.Height));
                _first.Arrange(new Rect(cell, (final.Height - _first.DesiredSize.Height) / 2, room, _first.DesiredSize.Height));
                _second.Arrange(new Rect());
                return final;
            }
            // 1.3 times the cap height is the step between the two lines' baselines.
            double lineBox = drawn * 1.3;
            // The lines sit so the last baseline lands on the bottom edge: stack is the top of a
            // line whose ascent ends there.
            double stack = height - first;
            // With two lines the first is raised by one line box above the second.
            double baseline = Stacked ? stack - lineBox : stack;
            var icon = _icon.DesiredSize;
            // The icon's bottom meets the block's bottom, which is the final height when the block
            // sets it.
            _icon.Arrange(new Rect(0, Snap(height - Block, scale), icon.Width, icon.Height));
            _first.Arrange(new Rect(cell, Snap(baseline, scale), room, _first.DesiredSize.Height));
            _second.Arrange(Stacked ? new Rect(cell, Snap(stack, scale), room, _second.DesiredSize.Height) : default);
            return final;
        }
    }

    /// <summary>
    /// A mark standing on a soft radial pool of shade, light or dark,
    /// which is shown only when asked for.
    /// </summary>
    private sealed class StageHeadBox : Panel
    {
        private readonly Control _mark;
        private readonly bool _logo;
        private readonly PoolShade _pool;

        public StageHeadBox(Control mark, bool logo, bool dark)
        {
            _mark = mark; _logo = logo;
            // A dark setting gets the light pool, so the shade contrasts with the backdrop.
            _pool = new PoolShade(dark ? LightPool : Pool) { IsVisible = false };
            Children.Add(_pool);
            Children.Add(mark);
            HorizontalAlignment = HorizontalAlignment.Left;
            VerticalAlignment = VerticalAlignment.Bottom;
        }

        /// <summary>Whether the pool under the mark is shown.</summary>
        public bool Shaded { set => _pool.IsVisible = value; }

        private static readonly IBrush LightPool = Pooled(Colors.White, 0.8);
        private static readonly IBrush Pool = Pooled(Colors.Black, 1.0);

        /// <summary>
        /// A radial brush in the given colour, strongest at the centre
        /// and fading to nothing at the rim.
        /// </summary>
        private static IBrush Pooled(Color tone, double strength) => new RadialGradientBrush
        {
            GradientStops =
            {
                new(Color.FromArgb((byte)(150 * strength), tone.R, tone.G, tone.B), 0),
                new(Color.FromArgb((byte)(110 * strength), tone.R, tone.G, tone.B), 0.45),
                new(Color.FromArgb((byte)(40 * strength), tone.R, tone.G, tone.B), 0.8),
                new(Color.FromArgb(0, tone.R, tone.G, tone.B), 1.0),
            },
        };

        protected override Size MeasureOverride(Size available)
        {
            // The pool has no size of its own, so the box measures as its mark.
            _pool.Measure(Size.Infinity);
            double width = double.IsFinite(available.Width) ? available.Width : 2000;
            // A logo gets at most 45% of the width, the same share the stage measures it in.
            _mark.Measure(new Size(Math.Max(0, _logo ? width * 0.45 : width), available.Height));
            return _mark.DesiredSize;
        }

        protected override Size ArrangeOverride(Size final)
        {
            var size = _mark.DesiredSize;
            // The pool reaches past the mark on every side.
            double tall = final.Height;
            // The pool is 0.9 of the height wider on each side and starts 0.6 above, so it reaches
            // 1.6 heights below the top and spills past the box's bounds.
            _pool.Arrange(new Rect(-tall * 0.9, -tall * 0.6, final.Width + tall * 1.8, tall * 2.2));
            // The mark stands on the bottom edge at its own size.
            _mark.Arrange(new Rect(0, final.Height - size.Height, size.Width, size.Height));
            return final;
        }

        /// <summary>Paints its brush over its whole bounds and takes no input.</summary>
        private sealed class PoolShade : Control
        {
            private readonly IBrush _pool;

            public PoolShade(IBrush pool)
            {
                _pool = pool;
                IsHitTestVisible = false;
            }

            public override void Render(DrawingContext context) =>
                context.DrawRectangle(_pool, null, new Rect(Bounds.Size));
        }
    }

    /// <summary>
    /// The logo with a chevron beside it, centred on the logo's height,
    /// both standing on the bottom edge.
    /// </summary>
    private sealed class LogoBox : Panel
    {
        private readonly Control _logo, _chevron;

        public LogoBox(Control logo, Control chevron)
        {
            _logo = logo; _chevron = chevron;
            Children.Add(logo); Children.Add(chevron);
            HorizontalAlignment = HorizontalAlignment.Left;
            VerticalAlignment = VerticalAlignment.Bottom;
        }

        protected override Size MeasureOverride(Size available)
        {
            _chevron.Measure(Size.Infinity);
            double clear = _chevron.DesiredSize.Width + 8;
            // The chevron and an 8-wide gap are held back first, so the logo can never squeeze the
            // chevron out.
            _logo.Measure(new Size(Math.Max(0, available.Width - clear), available.Height));
            return new Size(_logo.DesiredSize.Width + clear,
                Math.Max(_logo.DesiredSize.Height, _chevron.DesiredSize.Height));
        }

        protected override Size ArrangeOverride(Size final)
        {
            var logo = _logo.DesiredSize;
            _logo.Arrange(new Rect(0, final.Height - logo.Height, logo.Width, logo.Height));
            var chevron = _chevron.DesiredSize;
            // The chevron is centred on the logo's height, not on the box's, so a taller box does
            // not move it.
            _chevron.Arrange(new Rect(logo.Width + 8, final.Height - logo.Height / 2 - chevron.Height / 2,
                chevron.Width, chevron.Height));
            return final;
        }
    }

    /// <summary>
    /// A decorator whose height follows its width at a fixed ratio,
    /// 16:9 unless set.
    /// </summary>
    private sealed class HomeAspect : Decorator
    {
        public double Ratio { get; init; } = 9.0 / 16;

        protected override Size MeasureOverride(Size available)
        {
            // An unbounded width falls back to 320, so the height stays finite.
            double width = double.IsFinite(available.Width) ? available.Width : 320;
            var size = new Size(width, Math.Round(width * Ratio));
            Child?.Measure(size);
            return size;
        }

        protected override Size ArrangeOverride(Size final)
        {
            Child?.Arrange(new Rect(final));
            return final;
        }
    }

    /// <summary>
    /// The recent sessions laid in slots, a tall cell taking one slot and
    /// any other three, with a "more" cell standing for the sessions that
    /// are not shown.
    /// </summary>
    private sealed partial class Fit : Panel, SideRow.IRow
    {
        private (double Tall, double Wide, double Third) _size = (-1, -1, -1);
        private double _room;
        private int _count;

        public double Extent { get; private set; }
        public double Step { get; private set; }
        public double Gap { get; private set; }
        public double Room => _room;
        public bool Scrolled { get; set; }
        public event Action? Placed;
        public Action<double>? Sized { get; init; }
        public Func<int, double, Control>? More { get; set; }
        public Func<int, bool>? TallAt { get; set; }

        /// <summary>A cell's width: the one its resize chose, else its measured one.</summary>
        private double Across(Control child) =>
            _across.TryGetValue(child, out var width) ? width : child.DesiredSize.Width;

        public int Total { get; set; }

        // The first slot each shown cell takes.
        private readonly List<int> _slots = new();
        // Where the "more" cell starts, how many slots it spans and how wide it is.
        private int _moreAt, _moreSpan;
        private double _moreWide;
        // The width each resized cell chose for itself.
        private readonly Dictionary<Control, double> _across = new();
        private readonly ContentControl _more;
        // How many sessions the "more" cell stands for, and how many cells are shown.
        private int _left = -1, _shown;

        public Fit()
        {
            _more = new ContentControl { IsVisible = false, ClipToBounds = false };
            Children.Add(_more);
            _reflow = new Reflow(this);
        }

        private readonly Reflow _reflow;

        /// <summary>The cells the panel places, all but the "more" cell.</summary>
        private IEnumerable<Control> Mine => Children.Where(child => child != _more);

        protected override Size MeasureOverride(Size available)
        {
            var children = Mine.ToList();
            var scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
            var grid = SessionsGrid;
            // An unbounded width is taken as 1000 for both the columns and the room.
            var (tall, wide, _, count) = Columns(double.IsFinite(available.Width) ? available.Width : 1000, scale, grid);
            _room = Laid(double.IsFinite(available.Width) ? available.Width : 1000, scale, grid).Used;
            double third = Third(wide, scale);
            // The state before this pass is captured so arrange is requested only when something
            // placement depends on actually changed.
            var before = (_shown, _left, _moreWide, _moreAt, _moreSpan, _size, _count);
            _count = count;
            if (_size != (tall, wide, third))
            {
                // The cells that resize with the grid are told the new
                // measures and remember the width they chose.
                _size = (tall, wide, third);
                foreach (var child in children)
                    if (Resizes.TryGetValue(child, out var resize))
                        _across[child] = resize(tall, wide, third);
                if (_more.Content is Control shownMore && Resizes.TryGetValue(shownMore, out var resizeMore))
                    resizeMore(tall, wide, third);
                Sized?.Invoke(tall);
            }
            foreach (var child in children)
                child.Measure(Size.Infinity);
            // Total may count sessions that have no cell yet; the larger count decides what "more"
            // stands for.
            int all = Math.Max(Total, children.Count);
            var (shown, left) = InColumns(children, all);
            // The "more" cell is rebuilt only when the number it stands for changes; the old one's
            // pending read is cancelled and its thumbnails are let go.
            if (left != _left)
            {
                _left = left;
                var old = _more.Content as Control;
                _more.Content = left > 0 ? More?.Invoke(left, tall) : null;
                _more.IsVisible = left > 0;
                if (old is not null)
                {
                    if (MoreReads.TryGetValue(old, out var reading))
                        reading.Cancel();
                    Thumbnails.LetGo(old);
                }
            }
            // The "more" cell is measured at the width worked out when it was placed; while it is
            // hidden that width is not used.
            _more.Measure(new Size(_moreWide, double.PositiveInfinity));
            _shown = shown;
            if ((_shown, _left, _moreWide, _moreAt, _moreSpan, _size, _count) != before)
                InvalidateArrange();
            double tallest = children.Take(shown).Select(child => child.DesiredSize.Height).DefaultIfEmpty(0).Max();
            if (left > 0) tallest = Math.Max(tallest, _more.DesiredSize.Height);
            // The height is at least one tile's, so an empty grid still keeps a row's height.
            return new Size(double.IsFinite(available.Width) ? available.Width : wide * count, Math.Max(tallest, tall));
        }

        /// <summary>
        /// Gives each cell its first slot, a tall cell one and any other
        /// three, and places the "more" cell after the last of them when
        /// not every session is shown.
        /// </summary>
        private (int Shown, int Left) InColumns(List<Control> mine, int all)
        {
            // Half of int.MaxValue leaves room to add a span without overflow.
            const int slots = int.MaxValue / 2;
            _slots.Clear();
            int next = 0;
            foreach (var child in mine)
            {
                // A tall cell takes one slot, any other cell three.
                int span = Tall(child) ? 1 : 3;
                if (next + span > slots) break;
                _slots.Add(next);
                next += span;
            }
            int shown = _slots.Count;
            // With no "more" factory nothing is counted as left over, even if sessions go unshown.
            if (shown >= all || More is null)
                return (shown, 0);
            _moreAt = End(mine, shown);
            _moreSpan = IsTall(mine, shown) ? 1 : 3;
            // A span of three slots is three thirds plus the two gaps between them.
            _moreWide = _moreSpan * _size.Third + (_moreSpan - 1) * Inner;
            return (shown, all - shown);
        }

        /// <summary>The slot after the last of the first <paramref name="count"/> cells.</summary>
        private int End(List<Control> mine, int count) =>
            count == 0 ? 0 : _slots[count - 1] + (Tall(mine[count - 1]) ? 1 : 3);
    }
}
