/*
 * Declares the private data shapes the editor passes between its parts, and a panel that lays out
 * the ink layer and its bar. Together describes a multi-file open as parallel arrays indexed by
 * file in play order, plus an open FileStream and per-file facts set through init. ClipRead
 * carries what one clip read yields, and JoinCheck carries why a join is blocked and the text to
 * show. InkHost stretches the ink layer over itself and places an optional bar against the
 * player's frame, outside the strip reserved underneath.
 */
using Avalonia;
using Avalonia.Controls;
using Garmeza.Gui.Media;

namespace Garmeza.Gui.Views;

public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
{
    /// One together open: the files in play order, where each starts and is cut
    /// from, and what the read learned of each.
    private sealed record Together(IReadOnlyList<string> Paths, double[] Starts, double[] Froms, int[] Tracks,
        string Joined, FileStream Hold, bool Encoded = false, int[][]? Lanes = null)
    {
        /// <summary>
        /// Redeclared get-only, so a with-expression copy cannot replace Joined or Hold.
        /// </summary>
        public string Joined { get; } = Joined;
        public FileStream Hold { get; } = Hold;
        /// <summary>
        /// Array-like members default to empty, so readers can enumerate them without null checks;
        /// Webcams and WebcamLooks stay null unless set.
        /// </summary>
        public IReadOnlyList<int[]> Played { get; init; } = [];
        public double[] Lengths { get; init; } = [];
        public long Bytes { get; init; }
        public IReadOnlyList<(double, double, double, double)?>? Webcams { get; init; }
        public IReadOnlyList<WebcamLook>? WebcamLooks { get; init; }
        public bool[] Hdr { get; init; } = [];
        public ClipInfo[] Infos { get; init; } = [];
    }

    /// What one read of a clip returns.
    private readonly record struct ClipRead(ClipInfo? Info, double[] Keyframes, double[] Marks,
        IReadOnlyList<GameEvent> Events, ((double, double, double, double), WebcamLook)? Webcam = default)
    {
        /// <summary>
        /// Get-only like Together's, while Webcam keeps its positional init accessor.
        /// </summary>
        public ClipInfo? Info { get; } = Info;
        public double[] Keyframes { get; } = Keyframes;
        public double[] Marks { get; } = Marks;
        public IReadOnlyList<GameEvent> Events { get; } = Events;
    }

    /// Why a join cannot go ahead, and what to tell the player about it.
    private readonly record struct JoinCheck(string? Reason = null, string? Help = null, string? Detail = null,
        string? Store = null, bool Remade = false, string Differ = "")
    {
        /// <summary>
        /// With every parameter defaulted, new JoinCheck() has a null Reason and an empty Differ.
        /// </summary>
        public string? Reason { get; } = Reason;
        public string? Help { get; } = Help;
        public string? Detail { get; } = Detail;
        public string? Store { get; } = Store;
        public bool Remade { get; } = Remade;
        public string Differ { get; } = Differ;
    }

    /// Holds the ink layer over the whole view and places its bar inside the
    /// player's frame, above the controls underneath.
    private sealed class InkHost : Panel
    {
        private readonly InkLayer _pen;
        private readonly Func<double> _underneath;
        private InkBar? _bar;

        public InkHost(InkLayer pen, Func<double> underneath)
        {
            _pen = pen;
            _underneath = underneath;
            // The layer is the permanent first child; a bar is added or swapped later through
            // ShowBar.
            Children.Add(pen);
            pen.PropertyChanged += (_, e) =>
            {
                // Showing or hiding the layer re-runs arrange so BarPlace is recomputed.
                if (e.Property == IsVisibleProperty) InvalidateArrange();
            };
        }

        public void ShowBar(InkBar? bar)
        {
            // The old bar is removed first, so at most one bar is a child; passing null just
            // clears it.
            if (_bar is not null) Children.Remove(_bar);
            _bar = bar;
            if (bar is not null) Children.Add(bar);
            InvalidateMeasure();
        }

        public Rect BarPlace { get; private set; }

        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (var c in Children) c.Measure(availableSize);
            // Reports zero size so the host asks nothing of its parent and takes whatever room it
            // is given.
            return default;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _pen.Arrange(new Rect(finalSize));
            BarPlace = default;
            if (_bar is { } bar)
            {
                var size = bar.DesiredSize;
                var frame = _pen.FrameOn?.Invoke() ?? default;
                // A missing or sub-pixel frame falls back to the whole host.
                if (frame.Width < 1) frame = new Rect(finalSize);
                // Room excludes the strip underneath: a 600-high host with 80 underneath leaves
                // 520.
                var room = new Rect(0, 0, finalSize.Width, Math.Max(0, finalSize.Height - _underneath()));
                frame = frame.Intersect(room);
                // The bar sits 12 from its chosen side and is centred on the other axis.
                double x = bar.Side switch
                {
                    InkSide.Left => frame.X + 12,
                    InkSide.Right => frame.Right - 12 - size.Width,
                    _ => frame.Center.X - size.Width / 2,
                };
                double y = bar.Side switch
                {
                    InkSide.Top => frame.Y + 12,
                    InkSide.Bottom => frame.Bottom - 12 - size.Height,
                    _ => frame.Center.Y - size.Height / 2,
                };
                // Clamping keeps the bar inside the room; a bar wider than the room is pinned at
                // 0.
                x = Math.Clamp(x, 0, Math.Max(0, room.Width - size.Width));
                y = Math.Clamp(y, 0, Math.Max(0, room.Height - size.Height));
                // Rounded to whole units; BarPlace stays default when no bar is shown.
                BarPlace = new Rect(Math.Round(x), Math.Round(y), size.Width, size.Height);
                bar.Arrange(BarPlace);
            }
            return finalSize;
        }
    }
}
