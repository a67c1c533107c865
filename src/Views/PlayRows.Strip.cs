using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.VisualTree;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public static partial class PlayRows
{
    //An emblem, filled into a cup like every other face.
    private static void Emblem(Grid grid, double size, LeaguePictures.Art art, string name, int column, int row, bool round, double inset = 0)
    {
        // A round cup is a circle with corner radius half its size and no background; a square one
        // has small corners and the blank fill.
        var cup = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(round ? size / 2 : 4), ClipToBounds = true, Background = round ? null : Blank, Padding = new Thickness(inset) };
        // An empty name or "0" leaves the cup blank instead of loading a picture.
        if (name.Length > 0 && name != "0")
            MatchChip.Fill(cup, LeaguePictures.Ready(art, name), () => LeaguePictures.LoadAsync(art, name));
        Grid.SetColumn(cup, column);
        Grid.SetRow(cup, row);
        grid.Children.Add(cup);
    }

    //One thing two things have to agree about: the row's mark gold, and
    //what the day wants above the screen.
    sealed class RowMark(System.Action<bool> lift, System.Action<bool, bool> chevron)
    {
        public bool Opened;
        public bool? Picked;
        public void Open(bool on, bool turn)
        {
            Opened = on;
            chevron(on, turn);
            // An explicit pick wins over the opened state; a null pick falls back to whether the
            // row is open.
            lift(Picked ?? Opened);
        }
        public void Pick(bool? on)
        {
            Picked = on;
            lift(Picked ?? Opened);
        }
    }

    //What a strip fitted its shots into, and a handle to fit it again.
    sealed record ClipFit(int Count, double Width, Action<double> Refit);

    //Two things in step, when neither has a single size: the day's music
    //on the left and its picture on the right, the picture never under
    //eight in twenty unless it asks for less.
    sealed class Shared : Panel
    {
        public double Lead
        {
            get;
            init;
        }
        private (double Width, double Says) _asked;
        private (double Lead, double Width, double Says) Widths(double room)
        {
            var (wish, says) = _asked;
            // With unbounded room both sides take what they asked for and nothing is led in.
            if (!double.IsFinite(room))
                return (0, wish, says);
            var gap = wish > 0 ? 12d : 0d;
            // lead is what remains of the room past Lead, kept at zero or above; zero when Lead is
            // unset.
            var lead = Lead > 0 ? System.Math.Max(0, room - Lead) : 0d;
            //Pixels, never fractions: at 150% the rows are 299.33 a pixel,
            //and 299.33 a row would be a quarter of another tile beside
            //the one at the end of the row.
            var scale = Avalonia.Layout.LayoutHelper.GetLayoutScale(this);
            // pad is how far Lead rounds up to a whole device pixel; at scale 1.5 a Lead of 299.5
            // gives ceil(449.25) / 1.5 = 300, so pad is 0.5 and a row that overshoots only by that
            // rounding still counts as fitting.
            var pad = System.Math.Ceiling(Lead * scale) / scale - Lead;
            if (lead + wish + gap + says <= room + pad)
                return (lead, wish, says);
            // When both sides do not fit, the pictures get at least 40% of what is left after the
            // lead, or more if the first side needs less, but never more than they asked for; the
            // first side takes the rest less the gap.
            var three = System.Math.Min(says, System.Math.Max((room - lead) * 0.4, room - lead - gap - wish));
            return (lead, System.Math.Max(0, room - lead - gap - three), three);
        }
        protected override Size MeasureOverride(Size available)
        {
            var first = Children[0];
            var clips = Children[1];
            // Both children are first measured without limit only to learn what they ask for; the
            // second measures fit them to the split.
            first.Measure(Size.Infinity);
            clips.Measure(Size.Infinity);
            _asked = (first.DesiredSize.Width, clips.DesiredSize.Width);
            var (_, width, says) = Widths(available.Width);
            first.Measure(new Size(width, available.Height));
            clips.Measure(new Size(says, available.Height));
            var height = System.Math.Max(first.DesiredSize.Height, clips.DesiredSize.Height);
            // In unbounded width the panel reports the two sides and the fixed 12 gap rather than
            // infinity.
            return new Size(double.IsFinite(available.Width) ? available.Width : width + 12 + says, height);
        }
        protected override Size ArrangeOverride(Size final)
        {
            var (lead, width, says) = Widths(final.Width);
            Children[0].Arrange(new Rect(lead, 0, width, final.Height));
            // The pictures are always pinned to the right edge, whatever the first side took.
            Children[1].Arrange(new Rect(final.Width - says, 0, says, final.Height));
            return final;
        }
    }

    //One row of squares, the outside outline with a roof over it and the
    //rest of the day's own music in a final square the rhythm map writes
    //itself over in the middle. The square is remembered as a square:
    //when the path to the day is shorter than the row needs, only enough
    //of a square follows before that square stops, and the square its
    //frame comes to an end in is never cut off.
    private sealed class Strip : Panel
    {
        private const double Gap = 6;

        public double ShotWidth
        {
            get;
            init;
        }
        public double ShotHeight
        {
            get;
            init;
        }
        public int Total
        {
            get;
            init;
        }
        public System.Threading.CancellationToken Cancel
        {
            get;
            init;
        }

        public event Action? MorePressed;
        private static readonly Cursor Hand = new(StandardCursorType.Hand);

        public static double Reach(int shots, double width, double height) =>
            shots * (width + Gap) + System.Math.Max(width, height);
        private readonly More _more = new();
        public Strip()
        {
            Background = Brushes.Transparent;
            Children.Add(_more);
            _more.PointerPressed += (_, e) =>
            {
                if (e.GetCurrentPoint(_more).Properties.IsLeftButtonPressed)
                {
                    MorePressed?.Invoke();
                    e.Handled = true;
                }
            };
            Keyed(_more, () => $"+{_more.Count.ToString(CultureInfo.CurrentCulture)}", () => MorePressed?.Invoke());
        }
        //The day's files behind the frames, the rest of the day's behind
        //its painting: the weeks and days of an archive's timeline, the
        //sixteen hundred of a clip folder or the watch room's mirror.
        public IReadOnlyList<SavedFile>? Files
        {
            get;
            init;
        }
        //The rows grow away from their card's hand on each side: at left
        //the first clip's corner is next to the label above and it runs
        //towards its foot, from the right their corners touch and the
        //first runs off the right edge.
        public bool FromLeft
        {
            get;
            init;
        }

        //The corner marks' corner shows the way the days grow, as the clips
        //do: the spine's arm turned round at the first clip's corner when a
        //row at the right runs off the edge.
        public bool Open
        {
            set
            {
                _more.Open = value;
            }
        }

        private IEnumerable<Control> Shots => Children.Where(child => !ReferenceEquals(child, _more));

        //How many squares go down, and whether the rest of the day's own
        //follows them.
        private (int Shots, bool More) Fit(double room)
        {
            // Children always include the more tile, so it is taken off the count of shots.
            var maximum = Children.Count - 1;
            // With unbounded room every child shot is placed, and the more tile follows only when
            // Total runs past the children held.
            if (!double.IsFinite(room))
                return (maximum, Total > maximum);
            var step = ShotWidth + Gap;
            // Counting (room + Gap) lets the last shot drop its trailing gap: with room 100,
            // ShotWidth 44 and Gap 6, step is 50 and (100 + 6) / 50 gives two whole shots.
            var entire = System.Math.Max(0, (int)((room + Gap) / step));
            // All shots go down bare only when every child fits and Total holds no more than the
            // children; otherwise the more tile takes MoreWidth of the room and the shots get what
            // is left, never below zero.
            return entire >= maximum && Total <= maximum
                ? (maximum, false)
                : (System.Math.Max(0, System.Math.Min(maximum, (int)((room - MoreWidth) / step))), true);
        }
        //The rest of the day is the size of a square and twice as high: a
        //square to eat the timeline when a row comes to an end, and still
        //recognisable as a square when it is not.
        private double MoreWidth => System.Math.Max(ShotWidth, ShotHeight);

        protected override Size MeasureOverride(Size available)
        {
            foreach (var child in Shots)
                child.Measure(new Size(ShotWidth, ShotHeight));
            //Small squares' words are the small squares' words, here too.
            _more.WordSize = ShotHeight >= 50 ? 16 : 12;
            _more.Measure(new Size(MoreWidth, ShotHeight));
            var (shots, more) = Fit(available.Width);
            // Without the more tile the last shot's gap is taken back off; with it, the gap before
            // it is already inside shots * step.
            var stride = shots * (ShotWidth + Gap) + (more ? MoreWidth : -Gap);
            return new Size(System.Math.Max(0, stride), ShotHeight);
        }
        protected override Size ArrangeOverride(Size final)
        {
            var (shots, more) = Fit(final.Width);
            var stride = shots * (ShotWidth + Gap) + (more ? MoreWidth : -Gap);
            // Rows from the left end where their own content ends, clamped to the room; rows from
            // the right end at the right edge.
            var right = FromLeft ? System.Math.Min(final.Width, System.Math.Max(0, stride)) : final.Width;
            if (more)
            {
                right -= MoreWidth;
                // The tile counts everything the row leaves out, including children that did not
                // fit, not only clips beyond the children.
                _more.Count = Total - shots;
                // The tile shows the first clip it stands for, when Files holds that many.
                if (Files is { } files && shots < files.Count)
                    _more.Under(files[shots], Cancel!);
                _more.Arrange(new Rect(right, 0, MoreWidth, ShotHeight));
                right -= Gap;
            }
            else
                _more.Arrange(default);

            //From the row's end back along it.
            _more.Focusable = more && MorePressed is not null;
            _more.Cursor = MorePressed is not null ? Hand : null;

            // Shots are laid leftwards from the more tile or row end: x starts at the first shot
            // so the last one ends on right.
            var x = right - shots * (ShotWidth + Gap) + Gap;
            var on = 0;
            foreach (var child in Shots)
            {
                // Children past the fitted count stay arranged just outside the width, invisible,
                // untouchable and out of the focus order, so a wider refit can bring them back
                // without rebuilding.
                var played = on++ < shots;
                child.Opacity = played ? 1 : 0;
                child.IsHitTestVisible = played;
                child.Focusable = played;
                child.Arrange(played
                    ? new Rect(x, 0, ShotWidth, ShotHeight)
                    : new Rect(final.Width, 0, ShotWidth, ShotHeight));
                if (!played)
                    continue;
                x += ShotWidth + Gap;
                // A shot's reveal runs only once, the first time it is actually placed in view,
                // and is removed before it runs.
                if (!Unread.TryGetValue(child, out var reveal))
                    continue;
                Unread.Remove(child);
                reveal();
            }
            return final;
        }

        //The rest of the day: how many more, over the first of them, and
        //outlined in the accent while the rest is open.
        private sealed class More : Border
        {
            private readonly OutlinedText _words;
            private readonly Panel _behind;
            private int _count = -1;
            private SavedFile? _shown;
            private bool _open;
            public More()
            {
                _words = new OutlinedText { Edged = false, FontSize = 12, FontWeight = FontWeight.SemiBold, Kind = Display.Kind.Figure, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                _behind = new Panel { IsHitTestVisible = false };
                CornerRadius = new CornerRadius(4);
                ClipToBounds = true;
                Background = Blank;
                //ONE line for the whole card, a warm accent for the day the
                //clip ending asks about: the grey one that followed the row
                //was a line of its own behind the hand, still standing when
                //the hand ended the row.
                BorderThickness = new Thickness(1.5);
                BorderBrush = Brushes.Transparent;
                Child = new Panel { Children = { _behind, _words } };
            }
            public void Under(SavedFile file, System.Threading.CancellationToken cancel)
            {
                // Returning early on the same file keeps the thumbnail from being let go and
                // reloaded on every arrange.
                if (ReferenceEquals(file, _shown))
                    return;
                _shown = file;
                // Thumbnails are let go before the children are cleared so the old face does not
                // keep its load.
                Thumbnails.LetGo(_behind);
                _behind.Children.Clear();
                _behind.Children.Add(RestFace(file, "", 1, cancel));
                _words.Foreground = Palette.White;
                _words.Edged = true;
            }
            public double WordSize
            {
                set => _words.FontSize = value;
            }
            public bool Open
            {
                set
                {
                    _open = value;
                    BorderBrush = value ? Palette.Accent : Brushes.Transparent;
                }
            }
            public int Count
            {
                get => _count;
                set
                {
                    // The text is only rebuilt when the count changes, since ArrangeOverride sets
                    // it on every pass.
                    if (_count == value)
                        return;
                    _count = value;
                    _words.Text = $"+{value.ToString(CultureInfo.CurrentCulture)}";
                }
            }
        }
    }

    /// <summary>
    /// Layers its children on one another, all at the size the topmost one
    /// asks for.
    /// </summary>
    public sealed class Behind : Panel
    {
        protected override Size MeasureOverride(Size available)
        {
            // An empty panel asks for no room.
            if (Children.Count == 0)
                return default;
            // The last child sets the size, and every child beneath is measured to that same size.
            var top = Children[Children.Count - 1];
            top.Measure(available);
            var want = top.DesiredSize;
            for (var i = 0; i < Children.Count - 1; i++)
                Children[i].Measure(want);
            return want;
        }

        protected override Size ArrangeOverride(Size final)
        {
            foreach (var child in Children)
                child.Arrange(new Rect(final));
            return final;
        }
    }
}
