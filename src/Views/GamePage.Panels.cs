using Avalonia.Automation;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using System.IO;
using Avalonia.Interactivity;
using System.Runtime.InteropServices;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System;
using System.Linq;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Avalonia;
using Avalonia.Controls;
using System.Collections.Generic;
using Avalonia.Layout;
using Avalonia.Media.Transformation;
using Garmeza.Gui.Settings;
using System.Threading.Tasks;
using System.Threading;

namespace Garmeza.Gui.Views
{
    public sealed partial class GamePage : UserControl, IHeaderTools, IDrawnLater, IKeepsPlace, IPaneRoom
    {
        private void OnKeyDown(object? sender, KeyEventArgs e)
        {
            // Escape with no modifier closes an open pane first and only leaves the page when none
            // is open or one is already closing; a key already handled by a child is left alone.
            if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None && !e.Handled)
            {
                e.Handled = true;
                if (_paneOpen && !_paneClosing) ClosePane();
                else BackRequested?.Invoke();
            }
        }

        // The open pane's row and scroll offset, kept so the same game's page can show it again.
        private void KeepPane(object? sender, VisualTreeAttachmentEventArgs e)
        {
            // Nothing is kept while the pane is closing, so a pane on its way out is not shown
            // again.
            _kept = _paneOpen && !_paneClosing && _paneRow is { } row ? (Game, row, _pane.Offset) : null;
            // The pane is shut after its place is read, since shutting it would lose the row and
            // offset.
            if (_paneOpen) ShutQuietly();
        }

        private void SettleTick(object? sender, EventArgs e)
        {
            // The timer is stopped first so this runs once per burst of changes rather than every
            // interval.
            _settle.Stop();
            // An empty game name means no game is shown yet, so there is nothing to show again.
            if (_settings is { } settings && Game.Length > 0) Show(settings, Game, null);
        }

        private void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            Language.Changed += Relabel;
            Matches.Changed += MatchesChanged;
        }

        private void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            // Unhooking both static events here keeps a detached page from being held alive and
            // called by them.
            Language.Changed -= Relabel;
            Matches.Changed -= MatchesChanged;
            // Without this stop the timer could show the page again after it has left the tree.
            _settle.Stop();
        }

        /// <summary>
        /// A writable copy of the file's full-size thumbnail, or null when none could be had.
        /// </summary>
        internal static async Task<Bitmap?> CopyFullAsync(SavedFile file)
        {
            // A fresh object per call is the hold's owner, so releasing it drops only this call's
            // hold.
            var keeper = new object();
            var source = await Thumbnails.GetAsync(file.Path, 1920, file.Version, default);
            // The source is held before its pixels are read so it cannot be released while
            // copying; a failed hold is treated like a missing thumbnail.
            if (source == null || !Thumbnails.Hold(keeper, Thumbnails.Key(file.Path, 1920, file.Version), source))
                return null;
            try
            {
                var copy = new WriteableBitmap(source.PixelSize, source.Dpi, PixelFormat.Bgra8888, AlphaFormat.Premul);
                // Disposing the lock before returning keeps the copy usable by the caller.
                using (var buffer = copy.Lock()) source.CopyPixels(buffer);
                return copy;
            }
            finally
            {
                // The hold is released even when copying throws.
                Thumbnails.Release(keeper);
            }
        }

        /// <summary>
        /// Whether the picture is all but black, judged on a sparse grid of samples.
        /// </summary>
        internal static bool IsDark(Bitmap art)
        {
            var size = art.PixelSize;
            var stride = size.Width * 4;
            var pixels = new byte[stride * size.Height];
            // The array is pinned only for the copy so the native write has a fixed address.
            var pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                art.CopyPixels(new PixelRect(size), pin.AddrOfPinnedObject(), pixels.Length, stride);
            }
            finally
            {
                pin.Free();
            }
            var sum = 0.0;
            var count = 0;
            // Samples start a twentieth in and step a twentieth down and a fortieth across, about
            // 20 rows by 40 columns; the step is at least 1 so tiny images do not loop forever.
            for (var y = size.Height / 20; y < size.Height; y += Math.Max(1, size.Height / 20))
                for (var x = size.Width / 40; x < size.Width; x += Math.Max(1, size.Width / 40))
                {
                    var i = y * stride + x * 4;
                    // Mean of the first three channels, taken as brightness on a 0 to 255 scale.
                    sum += (pixels[i] + pixels[i + 1] + pixels[i + 2]) / 3.0;
                    count++;
                }
            // Below 12 on average counts as dark; an image with no samples is never dark.
            return count > 0 && sum / count < 12;
        }

        /// <summary>
        /// Leaves the control in the layout but invisible, untouchable and out of the accessibility tree.
        /// </summary>
        internal static void Inert(Control control)
        {
            // Zero opacity keeps the control's layout size, unlike hiding it, so its neighbours do
            // not move.
            control.Opacity = 0;
            control.IsHitTestVisible = false;
            control.IsEnabled = false;
            control.Focusable = false;
            AutomationProperties.SetAccessibilityView(control, AccessibilityView.Raw);
        }

        /// <summary>
        /// The column's whole width, pulled apart into the banner's room found and the head's, there
        /// being one width and two knowledges of it with a band down the middle.
        /// </summary>
        sealed class BannerPlace : Panel
        {
            private readonly Action<double, double> _tall;
            private readonly Func<double> _seen;
            private (double, double) _told = (-1, -1);

            /// <summary>
            /// The gap the logo keeps above the foot, so the foot growing cannot reach into the logo.
            /// </summary>
            public double LogoClear { get; init; } = 10;

            public BannerPlace(Action<double, double> tall, Func<double> seen)
            {
                _tall = tall;
                _seen = seen;
            }

            /// <summary>
            /// The head's own half of the column, measured fresh at the column's width on each measure.
            /// </summary>
            public Control? Foot { get; init; }

            /// <summary>
            /// The logo's own half of the column: laid above the foot, in the room left over it.
            /// </summary>
            public Control? Logo { get; init; }

            /// <summary>
            /// Told the column's height and the foot's whenever either changes.
            /// </summary>
            public Action<double, double>? Footed { get; init; }
            private (double, double) _footed = (-1, -1);

            /// <summary>
            /// The edge depends on both the width and what the callback reports now, so it is
            /// worked out again on each call.
            /// </summary>
            private double Edge(double width) => PaneEdge(width, _seen());

            private (double Height, double FootMin) Heights(double width, double footTall)
            {
                var edge = Edge(width);
                // The content columns' own sixteen, since this child's `Margin="0,12,0,8"` and this is
                // no longer the total but what is ceded with both already.
                return (edge - 12 + 16 + footTall, edge - 12 - 8 + 2);
            }

            protected override Size MeasureOverride(Size available)
            {
                // Under infinite width, 1000 stands in so the measure still returns a finite size.
                var width = double.IsFinite(available.Width) ? available.Width : 1000.0;
                Foot?.Measure(new(width, double.PositiveInfinity));
                var footTall = Foot?.DesiredSize.Height ?? 0;
                var (height, footMin) = Heights(width, footTall);
                // Half-pixel tolerance keeps rounding noise from calling back and setting off
                // another layout pass.
                if (Math.Abs(height - _told.Item1) > .5 || Math.Abs(footMin - _told.Item2) > .5)
                {
                    _told = (height, footMin);
                    _tall(height, footMin);
                }
                var inner = new Size(width, height);
                // Every other child fills the whole column; the logo alone gets its own room.
                foreach (var child in Children) if (child != Logo) child.Measure(inner);
                // The logo is measured at the room the arrange will give it, so the two agree.
                Logo?.Measure(LogoRoom(width, height).Size);
                if (Footed is { } footedNow &&
                    (Math.Abs(height - _footed.Item1) > .5 || Math.Abs(footTall - _footed.Item2) > .5))
                {
                    _footed = (height, footTall);
                    footedNow(height, footTall);
                }
                return new Size(width, height);
            }

            protected override Size ArrangeOverride(Size finalSize)
            {
                foreach (var child in Children)
                    child.Arrange(child == Logo ? LogoRoom(finalSize.Width, finalSize.Height) : new(finalSize));
                return finalSize;
            }

            private Rect LogoRoom(double width, double height)
            {
                // `Height - Foot.Desired` and not `footMin`, so the logo always sits on the foot as it
                // was last measured.
                var bottom = height - (Foot?.DesiredSize.Height ?? 0) - LogoClear;
                // The logo's room is what lies above its clearance less 16, never negative, and
                // never taller than the edge allows.
                var room = Math.Min(Math.Max(0, bottom - 16), LogoTallest(Edge(width)));
                // The logo may take at most 45% of the width; at 800 wide that is 360.
                return new(0, bottom - room, Math.Max(0, width * .45), room);
            }
        }

        /// <summary>
        /// The row beside the kind toggles: its children laid flush from the right in the width the
        /// toggles leave, the ones without a fixed width narrowed when they do not all fit.
        /// </summary>
        sealed class KindsRow : Panel
        {
            public TabStrip? Strip { get; set; }

            public KindsRow() => LayoutUpdated += (_, _) =>
            {
                // The toggles' width can change after this row is measured, so a change past half
                // a pixel measures again.
                if (Math.Abs(Beside() - _beside) > .5) InvalidateMeasure();
            };

            private double Beside()
            {
                var tabs = Strip?.Tabs;
                // Toggle widths plus a 2 gap between each; three toggles of 80 give 244.
                return tabs is { Count: > 0 } ? tabs.Sum(tab => tab.DesiredSize.Width) + 2 * (tabs.Count - 1) : 0;
            }

            private double _beside;

            protected override Size MeasureOverride(Size availableSize)
            {
                _beside = Beside();
                // Every child at its natural width first; those without a fixed width are measured
                // again under a cap when the whole does not fit the room beside the toggles.
                var kids = Children.Where(child => child.IsVisible).ToList();
                foreach (var child in kids) child.Measure(new(double.PositiveInfinity, availableSize.Height));
                // An 8 gap is kept from the toggles, and the room never goes negative.
                var room = Math.Max(0, availableSize.Width - _beside - 8);
                var gaps = 6.0 * Math.Max(0, kids.Count - 1);
                // These are the children with no set width, the only ones that
                // can be narrowed.
                var unsized = kids.Where(child => double.IsNaN(child.Width)).ToList();
                var keep = kids.Except(unsized).Sum(child => child.DesiredSize.Width) + gaps;
                // Narrowing happens only when the total overflows and some child can still shrink.
                if (keep + unsized.Sum(child => child.DesiredSize.Width) > room && unsized.Count > 0)
                {
                    var cap = Cap([.. unsized.Select(child => child.DesiredSize.Width)], room - keep);
                    foreach (var child in unsized.Where(child => child.DesiredSize.Width > cap))
                        child.Measure(new(cap, availableSize.Height));
                }
                // One width for the whole, laying the kids flush beside each other, not spreading
                // them across whatever was left over.
                var natural = kids.Sum(child => child.DesiredSize.Width) + gaps;
                // Clipping is on only when even the capped children overflow the room.
                ClipToBounds = natural > room;
                return new(Math.Min(natural, room),
                    kids.Count == 0 ? 0 : kids.Max(child => child.DesiredSize.Height));
            }

            /// <summary>
            /// The width above which a child is narrowed so that all of them share the room, never
            /// less than 56; infinite when they all fit.
            /// </summary>
            private static double Cap(List<double> widths, double room)
            {
                // Sorting ascending lets each narrower child keep its full width before the rest
                // share what is left.
                widths.Sort();
                for (var i = 0; i < widths.Count; i++)
                {
                    var share = room / (widths.Count - i);
                    // Example: widths 50, 100, 200 in a room of 240: 50 fits, 100 fits a share of
                    // 95 exclusively if under it, so here the cap is 95, floored and at least 56.
                    if (widths[i] > share) return Math.Max(56, Math.Floor(share));
                    room -= widths[i];
                }
                return double.PositiveInfinity;
            }

            protected override Size ArrangeOverride(Size finalSize)
            {
                // Children are laid from the right edge leftwards, 6 apart, at their measured
                // widths.
                var x = finalSize.Width;
                foreach (var child in Children.Where(child => child.IsVisible).Reverse())
                {
                    x -= child.DesiredSize.Width;
                    child.Arrange(new(x, 0, child.DesiredSize.Width, finalSize.Height));
                    x -= 6;
                }
                return finalSize;
            }
        }
    }
}
