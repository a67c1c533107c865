/*
 * Lays out the home view's session area and stage. Scrolling moves the backdrop with the session
 * list unless the stage is paned, then realizes the days again. DayFlow places TileSlot
 * placeholders into equal-width columns, with a heading where each day starts, and repeats a
 * continuing day's heading when its row also opens another day. Measure settles the column count,
 * the cell width and the repeated headings, and arrange reuses that result while it still fits.
 * StagePlace works out where the logo, the running line and the bar sit for a given width.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Garmeza.Gui.Views;

public sealed partial class HomeView
{
    /// <summary>The backdrop follows the scroll unless the stage is paned; the days realize for the new offset.</summary>
    private void SessionScrolled(object? sender, ScrollChangedEventArgs e)
    {
        // The backdrop is shifted by the negated vertical offset so it moves in step with the
        // sessions; a paned stage leaves it in place.
        if (!_stagePaned)
            _backdrop.RenderTransform = new TranslateTransform(0d, -_sessionScroll.Offset.Y);
        _scrolled?.Invoke(_sessionScroll.Offset.Y);
        RealizeDays();
    }

    /// <summary>
    /// Every layout pass of the session scroller realizes the days again, so a size change is
    /// covered even when the offset stays the same.
    /// </summary>
    private void SessionLaidOut(object? sender, EventArgs e) => RealizeDays();

    /// <summary>A small word over a figure: the figure styled as a stat, optionally in the segmented face.</summary>
    internal static Control Labeled(string word, TextBlock said, bool figure = false)
    {
        // The block the caller passed is restyled in place and put in the stack, so the caller's
        // reference still updates the shown figure.
        said.FontSize = 14d;
        said.FontFeatures = HomePieces.Tabular;
        said.FontWeight = FontWeight.SemiBold;
        said.Opacity = 0.92;
        if (figure)
            Display.Face(said, Display.Kind.Figure);

        StackPanel stack = new() { Spacing = 2d };
        stack.VerticalAlignment = VerticalAlignment.Center;
        TextBlock label = new() { Text = word, FontSize = 12d };
        label.Opacity = 0.86;
        stack.Children.Add(label);
        stack.Children.Add(said);
        return stack;
    }

    /// <summary>A white tabular figure in the segmented face.</summary>
    internal static TextBlock FigureText(string text, double opacity = 1d)
    {
        TextBlock block = new()
        {
            Text = text,
            FontSize = 15d,
            FontWeight = FontWeight.SemiBold,
            FontFeatures = HomePieces.Tabular,
            Foreground = Palette.White,
        };
        block.Opacity = opacity;
        block.VerticalAlignment = VerticalAlignment.Center;
        return Display.Face(block, Display.Kind.Figure);
    }

    private sealed record Offer(string Title, string Group, bool Qualified,
        IReadOnlyList<Garmeza.Gui.Settings.SettingDescriptor> Settings)
    {
        /// <summary>
        /// Unqualified offers show only the localized title; qualified ones put the localized group
        /// first, so group G and title T give "G · T".
        /// </summary>
        public string Name => !Qualified
            ? Garmeza.Gui.Settings.Language.Of(Title)
            : Garmeza.Gui.Settings.Language.Of(Group) + " · " + Garmeza.Gui.Settings.Language.Of(Title);
    }

    /// <summary>The session tiles flowed into columns, each day opened by its heading; a day that wraps onto a row shared with
    /// another day's heading gets its heading repeated there.</summary>
    private sealed class DayFlow : Panel
    {
        /// <summary>
        /// Tiles in display order with their day index; consecutive entries with the same day form
        /// one day's run.
        /// </summary>
        private readonly List<(TileSlot Slot, int Day)> _places;
        /// <summary>
        /// Builds a day heading; the flag is false for the primary heading and true for one
        /// repeated on a later row.
        /// </summary>
        private readonly Func<int, bool, Control> _name;
        /// <summary>
        /// Column count and cell width from the last measure, which arrange reuses while the cells
        /// still fit.
        /// </summary>
        private (int Count, double Cell) _laid;
        /// <summary>
        /// True when the columns need less than the room, so arrange packs them with 12-unit gaps
        /// instead of spreading them across the width.
        /// </summary>
        private bool _capped;
        private readonly Reflow _reflow;
        /// <summary>
        /// Per day, the primary heading at index 0 followed by any repeated headings; measure keeps
        /// their count equal to the repeats Placed asks for.
        /// </summary>
        private readonly Dictionary<int, List<Control>> _names = new();

        public DayFlow(List<(TileSlot Slot, int Day)> places, Func<int, bool, Control> name)
        {
            _places = places;
            _name = name;
            _reflow = new Reflow(this);
            // A heading is created whenever the day differs from the previous entry, and it comes
            // before that run's tiles among the children.
            int last = -1;
            foreach ((TileSlot slot, int day) in places)
            {
                if (day != last)
                {
                    last = day;
                    Control head = name(day, false);
                    _names[day] = [head];
                    Children.Add(head);
                }
                Children.Add(slot);
            }
        }

        protected override Size MeasureOverride(Size available)
        {
            Columned grid = SessionsGrid;
            // An unbounded width falls back to five of the grid's least cell plus 48.
            double room = double.IsFinite(available.Width) ? available.Width : grid.Least * 5d + 48d;
            (int Count, double Cell) was = _laid;
            (int count, double cell, double used) = Laid(room, TopLevel.GetTopLevel(this)?.RenderScaling ?? 1d, grid);
            _laid = (count, cell);
            // Half a unit of slack keeps rounding from marking the layout as capped.
            _capped = used < room - 0.5;
            room = used;
            // A new column count or cell width must reach arrange even when the desired size stays
            // the same.
            if (_laid != was)
                InvalidateArrange();

            foreach ((TileSlot slot, _) in _places)
                slot.Measure(new Size(cell, double.PositiveInfinity));
            foreach (List<Control> heads in _names.Values)
                heads[0].Measure(Size.Infinity);

            (List<Place> places, Dictionary<int, int> repeats, double height) = Placed(room, count, cell);
            bool changed = false;
            foreach ((int day, List<Control> heads) in _names)
            {
                int wanted = repeats.TryGetValue(day, out int repeat) ? repeat : 0;
                // Repeated headings are created or removed until the day has exactly the wanted
                // number beyond its primary one.
                while (heads.Count - 1 < wanted)
                {
                    Control head = _name(day, true);
                    heads.Add(head);
                    Children.Add(head);
                    changed = true;
                }
                while (heads.Count - 1 > wanted)
                {
                    Children.Remove(heads[^1]);
                    heads.RemoveAt(heads.Count - 1);
                    changed = true;
                }
            }
            if (changed)
                places = Placed(room, count, cell).Places;

            foreach (Place place in places.Where(place => place.Item is not TileSlot))
                place.Item.Measure(new Size(place.At.Width, double.PositiveInfinity));
            return new Size(room, height);
        }

        protected override Size ArrangeOverride(Size final)
        {
            int count;
            double cell;
            bool capped;
            // The measured layout is reused only when it exists and its bare cells fit the final
            // width; otherwise it is recomputed for that width.
            if (_laid.Count <= 0 || !(_laid.Count * _laid.Cell <= final.Width + 0.5))
            {
                (count, cell, double used) = Laid(final.Width, TopLevel.GetTopLevel(this)?.RenderScaling ?? 1d, SessionsGrid);
                capped = used < final.Width - 0.5;
            }
            else
            {
                (count, cell) = _laid;
                capped = _capped;
            }

            // A capped layout spans only its cells with 12-unit gaps: three cells of 200 make 624,
            // and Placed then derives a gap of 12. Uncapped, the full width is used, so at 700 the
            // gap becomes 50.
            double room = capped ? count * cell + (count - 1) * 12d : final.Width;
            _reflow.Begin(final, _zoomStill);
            foreach (Place place in Placed(room, count, cell).Places)
                _reflow.Place(place.Item, place.At, null);
            _reflow.End();
            return final;
        }

        private (List<Place> Places, Dictionary<int, int> Repeats, double Height) Placed(double room, int count, double cell)
        {
            // The gap spreads the leftover width between the columns; a single column has no gap.
            double gap = count > 1 ? (room - count * cell) / (count - 1) : 0d;
            double scaling = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1d;
            List<Place> places = [];
            Dictionary<int, int> repeats = [];
            List<(TileSlot Slot, double X)> row = [];
            List<(int Day, int Repeat, double X)> names = [];
            double top = 0d;
            int column = 0;
            int carried = -1;
            int last = -1;
            foreach ((TileSlot slot, int day) in _places)
            {
                bool opens = day != last;
                last = day;
                // A full row is flushed before this tile starts the next one.
                if (column == count)
                    Flush();

                double x = count > 1 ? ColumnAt(column, count, cell, room, scaling) : 0d;
                if (row.Count == 0)
                {
                    // A row that starts in the middle of a day remembers that day as carried over
                    // from the previous row.
                    carried = opens ? -1 : day;
                }
                else if (opens && carried >= 0)
                {
                    // When another day opens in a row that began mid-day, the carried day gets one
                    // more repeated heading, placed first at the row start. Only one repeat is
                    // added per row, and a row that stays within one day gets none.
                    repeats[carried] = (repeats.TryGetValue(carried, out int repeat) ? repeat : 0) + 1;
                    names.Insert(0, (carried, repeats[carried], 0d));
                    carried = -1;
                }
                if (opens)
                    names.Add((day, 0, x));
                row.Add((slot, x));
                column++;
            }
            // The last row, which may be partial, is flushed after the loop.
            Flush();
            return (places, repeats, top);

            void Flush()
            {
                if (row.Count == 0)
                    return;
                if (places.Count > 0)
                    top += names.Count > 0 ? 14d : 16d;

                // All headings in a row share the height of the tallest primary heading among
                // them.
                double nameHeight = names.Count == 0 ? 0d : names.Max(one => _names[one.Day][0].DesiredSize.Height);
                for (int i = 0; i < names.Count; i++)
                {
                    (int nameDay, int repeat, double at) = names[i];
                    // A heading spans to the next heading's x minus the gap, or else to the end of
                    // the room; with headings at 0 and 424 and a gap of 12, the first is 412 wide.
                    double width = (i + 1 < names.Count ? names[i + 1].X - gap : room) - at;
                    // A repeat index with no control yet is skipped, as on measure's first pass.
                    if (repeat < _names[nameDay].Count)
                        places.Add(new Place(_names[nameDay][repeat], new Rect(at, top, Math.Max(0d, width), nameHeight)));
                }

                // Tiles sit 8 units below the headings, or at the row top when the row has none.
                double below = names.Count == 0 ? 0d : nameHeight + 8d;
                foreach ((TileSlot tile, double at) in row)
                    places.Add(new Place(tile, new Rect(at, top + below, cell, tile.DesiredSize.Height)));
                // The row advances by its tallest tile, so shorter tiles leave space beneath them.
                top += below + row.Max(one => one.Slot.DesiredSize.Height);
                row.Clear();
                names.Clear();
                column = 0;
            }
        }

        public static readonly object Again = new();

        private readonly record struct Place(Control Item, Rect At);
    }

    /// <summary>A session tile's place: until its card is mounted it holds the tile's size, 16:9 plus its words.</summary>
    private sealed class TileSlot : Decorator
    {
        /// <summary>
        /// Gives the height of the words under the picture, which is added to the 16:9 height.
        /// </summary>
        private readonly Func<double> _words;
        public double LastWide;
        public double LastTall;

        public TileSlot(Garmeza.Gui.Settings.PlayEntry run, string champion, string day, Func<double> words)
        {
            Run = run;
            Champion = champion;
            Day = day;
            _words = words;
        }

        public Garmeza.Gui.Settings.PlayEntry Run { get; }

        public string Champion { get; }

        public string Day { get; }

        /// <summary>Whether the slot holds its card now.</summary>
        public bool HasHold => Child is not null;

        protected override Size MeasureOverride(Size available)
        {
            if (Child is not null)
                return base.MeasureOverride(available);

            double wide = double.IsFinite(available.Width) ? available.Width : 320d;
            // An empty slot reuses LastTall when the width is within half a unit of LastWide;
            // otherwise it estimates. A width of 320, which also stands in for an unbounded width,
            // gives 180 plus the words.
            return new Size(wide, Math.Abs(wide - LastWide) < 0.5 && LastTall > 0d
                ? LastTall
                : Math.Round(wide * 9d / 16d) + _words());
        }
    }

    private sealed class TilePicture
    {
        public CancellationTokenSource? Reading;
        public bool Near;

        public required Func<CancellationToken, Task<(Bitmap, double)>> Read { get; init; }

        public required HomePieces.Crop Crop { get; init; }

        public required Action Bare { get; init; }
    }

    private sealed record Tone(bool Dark);

    /// <summary>The stage: the banner with its logo above the running line and the bar.</summary>
    private sealed partial class StagePlace : Panel
    {
        private readonly Control _along;
        private readonly Control _bar;
        private Control? _logo;
        private readonly bool _art;
        private readonly Action<double> _tall;
        private bool _logoReads;
        private double _told = -1d;

        public StagePlace(Control along, Control bar, bool art, Control? logo, Action<double> tall)
        {
            _along = along;
            _bar = bar;
            _art = art;
            // The logo is kept only for an art stage; otherwise it is dropped and never added.
            _logo = art ? logo : null;
            _tall = tall;
            // The logo comes first among the children, and Rehead keeps that order by inserting
            // its replacement at index 0.
            if (_logo is not null)
                Children.Add(_logo);
            Children.Add(along);
            Children.Add(bar);
        }

        public void Rehead(Control head)
        {
            if (!_art || _logo is null)
                return;

            Children.Remove(_logo);
            _logo = head;
            Children.Insert(0, head);
            InvalidateMeasure();
        }

        public Func<double, double>? Edges { get; init; }

        /// <summary>
        /// Without an edge function, the pane edge for the width is used, less 12.
        /// </summary>
        private double EdgeAt(double width) => Edges?.Invoke(width) ?? GamePage.PaneEdge(width, 0d) - 12d;

        /// <summary>
        /// The tallest logo is sized from that edge with the 12 added back.
        /// </summary>
        private double LogoTallest(double width) => GamePage.LogoTallest(EdgeAt(width) + 12d);

        public double Edge { get; private set; }

        public double Bar { get; private set; }

        public bool WholeHead { get; init; }

        private (double Top, double Floor, double Reach, double Under, Rect Logo) Lay(double width)
        {
            double along = _along.DesiredSize.Height;
            if (WholeHead && !_art)
            {
                double head = _bar.DesiredSize.Height + 12d;
                return (head, head + along, 0d, head + along, default);
            }

            // With art, the line starts 12 below the banner; a width of 1000 gives a 190 banner
            // and a top of 202.
            double top = _art ? Banner(width) + 12d : 0d;
            double logoTallest = LogoTallest(width);
            if (_art && Edges is not null)
            {
                // With an edge function, the edge is raised to fit the logo, the spacing and the
                // taller of the pictures or the line. Top then sets the line's bottom 12 above
                // that edge, but never lower than 12.
                double edge = Math.Max(EdgeAt(width),
                    16d + logoTallest + 10d + 12d + Math.Max(PicturesMost(SessionsGrid), along) + 12d);
                top = Math.Max(12d, edge - 12d - along);
            }

            double bottom = top + along;
            double floor;
            double reach;
            // Art stages add 12 below the line for the floor and 16 more for the reach; whole-head
            // stages reach only to the floor.
            if (!_art)
            {
                floor = bottom;
                reach = bottom + 12d;
            }
            else
            {
                floor = bottom + 12d;
                reach = bottom + 12d + 16d;
            }
            if (WholeHead)
                reach = floor;

            // The logo is capped at the room above top less 38, and its bottom sits 22 above top;
            // with top at 202 it may be 164 tall, ending at 180.
            double logoHeight = Math.Min(logoTallest, Math.Max(0d, top - 12d - 10d - 16d));
            // A whole head gives the logo the full width; otherwise it gets 45 percent of it.
            Rect logo = new(0d, top - 12d - 10d - logoHeight, Math.Max(0d, WholeHead ? width : width * 0.45), logoHeight);
            return (top, floor, reach, floor, logo);
        }

        /// <summary>
        /// The banner is 19 percent of the width, rounded and held between 180 and 260: a width of
        /// 600 gives 180, 1000 gives 190 and 2000 gives 260.
        /// </summary>
        private static double Banner(double width) => Math.Round(Math.Clamp(width * 0.19, 180d, 260d));
    }
}
