/*
 * Lays out the editor's header row, a side column that reports less width than it uses, and a row
 * that stays out of the width contest. The header panel measures its title twice: first with
 * unlimited width to learn its natural width, then within the room it may use. That room is either
 * a span centred over the picture that Over gives or the span to the right of the width Lead
 * reserves, with 12 units kept at each edge. Arrange makes the same choice again, and it measures
 * the title again when the picture span's width has shifted by more than half a unit. The column
 * reports its widest child less Short but arranges its children that much wider, measuring them at
 * the height it was last arranged at.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace Garmeza.Gui.Views;

public sealed partial class EditorView
{
    /// <summary>The header row: its title centred over the picture where one is given, else in the
    /// room the lead leaves.</summary>
    private sealed class Head : Panel
    {
        private double _top;
        private double _natural;
        /// <summary>
        /// Holds the width the title was last measured at for the picture span. It starts at -1 and
        /// goes back to -1 after an unbounded measure; a value that far from any real width makes
        /// the next arrange over a picture measure again.
        /// </summary>
        private double _measuredOver = -1d;

        public Control? Title { get; set; }

        public double Top => _top;

        public Func<double>? Lead { get; set; }

        public Func<(double X, double Width)?>? Over { get; set; }

        private static double Wide(Control? control)
            => control is null || !control.IsVisible ? 0d : control.DesiredSize.Width;

        /// <summary>
        /// Starts the title 12 past the lead and leaves 12 on the right, so the room is the free
        /// width less 24 and never negative: a width of 800 with a lead of 300 gives from 312 and
        /// room 476.
        /// </summary>
        private static (double From, double Room) Span(double width, double lead)
        {
            double free = Math.Max(width - lead, 0d);
            return (lead + 12d, Math.Max(free - 24d, 0d));
        }

        private static double At(double from, double room, double shown) => from + (room - shown) / 2;

        /// <summary>
        /// Centres the title's natural width, cut to the usable span, on the picture's middle, then
        /// clamps its start to lie between lead+12 and width-12. With width 1000, lead 200 and a
        /// picture at 800 that is 200 wide, the middle is 900; a 400-wide title would start at 700
        /// but is clamped to 588, ending at 988.
        /// </summary>
        private (double X, double Width)? OverPicture(double width, double lead)
        {
            // With no picture span, a zero, negative or NaN span width, or an unbounded row width,
            // the caller falls back to the span beside the lead.
            if (Over?.Invoke() is not { } over || !(over.Width > 0d) || double.IsInfinity(width))
                return null;
            double from = lead + 12d;
            double to = width - 12d;
            double middle = over.X + over.Width / 2;
            double shown = Math.Min(_natural, Math.Max(to - from, 0d));
            return (Math.Clamp(middle - shown / 2, from, Math.Max(from, to - shown)), shown);
        }

        protected override Size MeasureOverride(Size available)
        {
            double width = available.Width;
            double lead = Lead?.Invoke() ?? 0d;
            if (double.IsInfinity(width))
            {
                Title?.Measure(new Size(double.PositiveInfinity, available.Height));
                _natural = Wide(Title);
                _measuredOver = -1d;
            }
            else
            {
                // This unlimited measure records the natural width that OverPicture reads, so it
                // has to come before OverPicture is called.
                Title?.Measure(new Size(double.PositiveInfinity, available.Height));
                _natural = Wide(Title);
                if (OverPicture(width, lead) is { } over)
                {
                    _measuredOver = over.Width;
                    Title?.Measure(new Size(_measuredOver, available.Height));
                }
                else
                    Title?.Measure(new Size(Span(width, lead).Room, available.Height));
            }

            double tallest = 0d;
            foreach (Control child in Children)
                tallest = Math.Max(tallest, child.DesiredSize.Height);
            // Reporting width 0 leaves the header's width to its container; the height is the
            // tallest child plus the top offset.
            return new Size(0d, tallest + Top);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double width = finalSize.Width;
            double lead = Lead?.Invoke() ?? 0d;
            double tall = Math.Max(finalSize.Height - Top, 0d);
            if (OverPicture(width, lead) is { } over)
            {
                // The picture can move between measure and arrange, so a change of more than half
                // a unit measures the title again at the new width before it is placed.
                if (Math.Abs(over.Width - _measuredOver) > 0.5)
                {
                    _measuredOver = over.Width;
                    Title?.Measure(new Size(over.Width, tall));
                }
                // The title is never arranged wider than the span, even when it asked for more.
                double shownOver = Title is { IsVisible: true } ? Math.Min(Title.DesiredSize.Width, over.Width) : 0d;
                Title?.Arrange(new Rect(over.X + (over.Width - shownOver) / 2, Top, shownOver, tall));
                return finalSize;
            }

            (double from, double room) = Span(width, lead);
            double shown = Title is { IsVisible: true } ? Math.Min(Title.DesiredSize.Width, room) : 0d;
            Title?.Arrange(new Rect(At(from, room, shown), Top, shown, tall));
            return finalSize;
        }
    }

    /// <summary>A column that reports itself narrower by <see cref="Short"/> yet lays its children
    /// out at their full width.</summary>
    private sealed class Column : Panel
    {
        private double _short;
        /// <summary>
        /// Height from the last arrange, and infinite until the first one; measure caps the
        /// children's height to it.
        /// </summary>
        private double _room = double.PositiveInfinity;

        public double Short
        {
            get => _short;
            set
            {
                if (_short != value)
                {
                    _short = value;
                    InvalidateMeasure();
                }
            }
        }

        protected override Size MeasureOverride(Size available)
        {
            double widest = 0d;
            foreach (Control child in Children)
            {
                child.Measure(new Size(available.Width, Math.Min(available.Height, _room)));
                widest = Math.Max(widest, child.DesiredSize.Width);
            }
            // Widest 300 with Short 80 reports 220, so the parent can give less room than the
            // content needs. Height 0 leaves the height to the parent.
            return new Size(Math.Max(0d, widest - _short), 0d);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _room = finalSize.Height;
            // The children were measured at the offered width, so they are measured again at the
            // wider size before being arranged across it.
            var whole = new Size(finalSize.Width + _short, finalSize.Height);
            foreach (Control child in Children)
            {
                child.Measure(whole);
                child.Arrange(new Rect(whole));
            }
            return finalSize;
        }
    }

    private sealed partial class Beneath : Panel
    {
        public Control? End { get; set; }

        public double Lead { get; init; }

        protected override Size MeasureOverride(Size availableSize)
        {
            double tallest = 0d;
            foreach (Control child in Children)
            {
                // Children are measured at unlimited width, and the row reports width 0 so it
                // never widens its parent.
                child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
                tallest = Math.Max(tallest, child.DesiredSize.Height);
            }
            return new Size(0d, tallest);
        }
    }
}
