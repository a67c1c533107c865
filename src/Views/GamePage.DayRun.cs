using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views
{
    public sealed partial class GamePage
    {
        /// <summary>
        /// The page's days, each a heading and its pieces, laid out as one panel that only builds
        /// the pieces near the viewport. Children are kept in a fixed order, a day's heading
        /// before its pieces, and are inserted at the place that order gives when they are built.
        /// </summary>
        sealed partial class DayRun : Panel, ICustomKeyboardNavigation
        {
            private readonly IReadOnlyList<(PlayEntry Day, IReadOnlyList<(string Key, Func<double, CancellationToken, Control> Make)>)> _days;
            private readonly Func<PlayEntry, bool, Control> _name;
            private readonly bool _columns;
            private readonly bool _matches;
            private readonly bool _shares;
            private DispatcherTimer? _rest;
            private readonly CancellationToken _cancel;
            private bool _once;
            private readonly Control[][] _pictures;
            private readonly CancellationTokenSource[][] _built;
            private readonly Rect[][] _at;
            private readonly Size[][] _stood;
            private readonly List<Rect>[] _namesAt;
            private readonly int[] _first;
            private readonly int _count;
            private Rect _seen;
            private Control? _held;
            private readonly Reflow _reflow;

            /// <param name="columns">Lay the pieces out as tiles of a width worked out from the room.</param>
            /// <param name="matches">Size the tiles by the match width rather than the plain tile width.</param>
            /// <param name="name">The day's heading control, made for that day.</param>
            public DayRun(IReadOnlyList<(PlayEntry, IReadOnlyList<(string, Func<double, CancellationToken, Control>)>)> days,
                Func<PlayEntry, bool, Control> name, bool columns, CancellationToken cancel, bool matches = false)
            {
                _days = days;
                _name = name;
                _columns = columns;
                _cancel = cancel;
                _matches = matches;
                // Days made only of tall pieces share the card width instead of keeping their own.
                _shares = !columns && days.Count > 0 && days.All(day => day.Item2.All(one => one.Item1 == "tall"));
                _reflow = new(this);
                _pictures = new Control[days.Count][];
                _built = new CancellationTokenSource[days.Count][];
                _at = new Rect[days.Count][];
                _stood = new Size[days.Count][];
                _namesAt = new List<Rect>[days.Count];
                _first = new int[days.Count];
                for (var day = 0; day < days.Count; day++)
                {
                    var pieces = days[day].Item2.Count;
                    _pictures[day] = new Control[pieces];
                    _built[day] = new CancellationTokenSource[pieces];
                    _at[day] = new Rect[pieces];
                    _stood[day] = new Size[pieces];
                    _namesAt[day] = [];
                    // Each day takes one slot for its heading plus one per piece, so _first holds
                    // each heading's order.
                    _first[day] = _count;
                    _count += 1 + pieces;
                    // Where each key first appears.
                    for (var at = 0; at < pieces; at++)
                        _firstOf.TryAdd(days[day].Item2[at].Item1, (day, at));
                }
                // The viewport the scroller hands us decides which pieces are built.
                EffectiveViewportChanged += (_, e) =>
                {
                    _seen = e.EffectiveViewport;
                    // Measure is asked for again only when realizing changed which pieces exist.
                    if (Realize(false, default)) InvalidateMeasure();
                };
                AttachedToVisualTree += (_, _) => InvalidateMeasure();
            }

            /// <summary>
            /// Lays the rows out again at the page's new room and scrolls so the card the reader was
            /// looking at stays where it was.
            /// </summary>
            public void Rezoom(ScrollViewer scroll)
            {
                // Pin the first card crossing the top of the viewport before the layout moves it.
                var pin = (-1, -1);
                var top = 0.0;
                // At the very top nothing is pinned, so the page stays at the top.
                if (_seen.Height > 0 && _seen.Y > 0)
                {
                    for (var day = 0; day < _at.Length && pin.Item1 < 0; day++)
                        for (var at = 0; at < _at[day].Length; at++)
                            if (_at[day][at].Bottom > _seen.Y)
                            {
                                (pin, top) = ((day, at), _at[day][at].Y);
                                // This leaves only the inner loop; the outer loop stops through
                                // its pin check.
                                break;
                            }
                }
                InvalidateMeasure();
                // The layout has to run now so the pinned card's new place can be read.
                scroll.UpdateLayout();
                if (pin.Item1 >= 0)
                {
                    // Put back how far the pinned card drifted.
                    var drift = _at[pin.Item1][pin.Item2].Y - top;
                    // The new offset is kept within the scrollable range.
                    scroll.Offset = new(scroll.Offset.X, Math.Clamp(scroll.Offset.Y + drift,
                        0, Math.Max(0, scroll.Extent.Height - scroll.Viewport.Height)));
                }
            }

            /// <summary>
            /// How many tiles fit across the room with a fourteen gutter, and the width of each,
            /// rounded down to whole device pixels.
            /// </summary>
            private (int Across, double Width) Tiles(double room, double scale)
            {
                var wanted = _matches ? MatchLeast : TileLeast;
                // A gutter is added to both room and tile so n tiles need n gutters minus one; a
                // room of 600 with a least of 186 gives 3 across.
                var across = Math.Max(1, (int)Math.Floor((room + 14) / (wanted + 14)));
                // The width is floored in device pixels so the tiles and gutters never exceed the
                // room.
                return (across, Math.Floor((room - 14 * (across - 1)) * scale / across) / scale);
            }

            /// <summary>
            /// The same count for tall cards with a twelve gutter.
            /// </summary>
            private static (int Across, double Width) Cards(double room, double scale)
            {
                var wanted = HomePieces.TallWidth(212);
                var across = Math.Max(1, (int)Math.Floor((room + 12) / (wanted + 12)));
                return (across, Math.Floor((room - 12 * (across - 1)) * scale / across) / scale);
            }

            /// <summary>
            /// A piece's own column from the room the page is laid out at, <see cref="double.NaN"/>
            /// when the kind keeps its own size.
            /// </summary>
            private double Column(double room, double scale)
            {
                if (!_columns) return _shares ? Cards(room, scale).Width : double.NaN;
                return Tiles(room, scale).Width;
            }

            private double _made = double.NaN;
            private readonly Dictionary<(int, int), Control> _names = new();
            private readonly List<int> _order = new();
            private readonly Dictionary<Control, int> _orderOf = new();
            private readonly Dictionary<string, (int, int)> _firstOf = new();
            private readonly Dictionary<string, Size> _shapes = new();
            private readonly Dictionary<string, bool> _stops = new();
            private double _nameTall = -1;
            private double _laid = double.NaN;

            private void Resize(double width)
            {
                _made = width;
                // Every piece with its own sizer redoes it in place; the rest go, to be built again
                // when they scroll back in.
                foreach (var picture in _pictures.SelectMany(day => day).OfType<Control>().ToList())
                {
                    // The false passed here is the sizer's second argument as the resize path
                    // gives it.
                    if (Resizers.TryGetValue(picture, out var remake)) remake(width, false);
                    else Unbuild(picture);
                }
                // Nothing has stood at the new width yet.
                foreach (var stood in _stood) Array.Clear(stood);
                // The sizes measured are right for the old width only.
                _shapes.Clear();
                // Settle once the width has stopped moving.
                if (_rest == null)
                {
                    _rest = new() { Interval = TimeSpan.FromMilliseconds(150) };
                    _rest.Tick += Settled;
                }
                _rest.Stop();
                // Restarting the timer on each resize puts off settling until 150 ms after the
                // last change.
                _rest.Start();
            }

            /// <summary>
            /// Where a child sits in the panel's order: a day's heading first, then its pieces;
            /// repeated headings come after every regular child.
            /// </summary>
            private int Order(int day, int at, int again = 0)
            {
                // A repeated heading goes past every regular order by adding _count, so it never
                // takes a regular slot.
                if (at < 0) return again != 0 ? _count + _first[day] + again : _first[day];
                return _first[day] + 1 + at;
            }

            /// <summary>
            /// The inverse of <see cref="Order"/>, for any child the panel is asked about.
            /// </summary>
            private (int Day, int At, int Again) Of(int order)
            {
                var badge = order >= _count;
                var key = badge ? order - _count : order;
                // A miss gives the complement of the next larger index; one less is the day that
                // contains the order.
                var day = Array.BinarySearch(_first, key);
                if (day < 0) day = ~day - 1;
                var within = key - _first[day];
                return badge ? (day, -1, within) : (day, within - 1, 0);
            }

            /// <summary>
            /// Builds the pieces and day names whose places lie within a screen of the viewport and
            /// drops the pieces further away (not the one held for the keyboard); measured at
            /// <paramref name="fit"/> when <paramref name="measuring"/>. True when any changed.
            /// </summary>
            private bool Realize(bool measuring, Size fit)
            {
                // Before the scroller has said what shows, the first two thousand pixels are taken.
                var near = _seen.Height > 0
                    ? new Rect(_seen.X, _seen.Y - _seen.Height, _seen.Width, _seen.Height * 3)
                    : new Rect(0, 0, 0, 2000);
                bool Near(Rect place) => place.Y <= near.Bottom && place.Bottom >= near.Y;
                var changed = false;
                for (var day = 0; day < _days.Count; day++)
                {
                    for (var at = 0; at < _at[day].Length; at++)
                    {
                        var made = _pictures[day][at];
                        if (Near(_at[day][at]))
                        {
                            if (made != null) continue;
                            made = Build(Order(day, at));
                            if (measuring) made.Measure(fit);
                            changed = true;
                        }
                        else if (made != null && made != _held && !made.IsKeyboardFocusWithin)
                        {
                            Unbuild(made);
                            changed = true;
                        }
                    }
                    for (var again = 0; again < _namesAt[day].Count; again++)
                    {
                        if (_names.ContainsKey((day, again)) || !Near(_namesAt[day][again])) continue;
                        var name = Build(Order(day, -1, again));
                        if (measuring) name.Measure(Size.Infinity);
                        changed = true;
                    }
                }
                return changed;
            }

            /// <summary>
            /// The width has stopped moving: the pieces resized in place take their final size,
            /// names and pictures read again for it.
            /// </summary>
            private void Settled(object? sender, EventArgs e)
            {
                _rest?.Stop();
                foreach (var picture in _pictures.SelectMany(day => day).OfType<Control>().ToList())
                    if (Resizers.TryGetValue(picture, out var remake)) remake(_made, true);
                InvalidateMeasure();
            }

            /// <summary>
            /// Tab and shift+Tab walk the pieces in their order, building a piece that is not built
            /// yet so the keyboard never skips what is off screen; other keys go the default way.
            /// </summary>
            public (bool handled, IInputElement? next) GetNext(IInputElement element, NavigationDirection direction)
            {
                if (direction is not (NavigationDirection.Next or NavigationDirection.Previous)) return (false, null);
                var step = direction == NavigationDirection.Next ? 1 : -1;
                var holder = Children.FirstOrDefault(child => ReferenceEquals(child, element) || element is Visual inner && child.IsVisualAncestorOf(inner));
                if (holder is null || !_orderOf.TryGetValue(holder, out var order)) return (false, null);
                // Within the piece first.
                var stops = Stops(holder).ToList();
                var here = stops.IndexOf((InputElement)element);
                if (here >= 0 && here + step >= 0 && here + step < stops.Count) return (true, stops[here + step]);
                // Then the next piece along that has a stop; a day's name stands before its pieces.
                var (day, at, _) = Of(order);
                var pieces = _days.SelectMany((one, index) => Enumerable.Range(0, one.Item2.Count).Select(piece => (Day: index, At: piece))).ToList();
                var from = pieces.FindIndex(one => one.Day == day && one.At == Math.Max(0, at));
                if (at < 0 && step > 0) from--;
                for (var i = from + step; i >= 0 && i < pieces.Count; i += step)
                {
                    var (d, a) = pieces[i];
                    if (_stops.TryGetValue(_days[d].Item2[a].Key, out var has) && !has) continue;
                    var picture = _pictures[d][a] ?? Build(Order(d, a));
                    _held = picture;
                    (TopLevel.GetTopLevel(this) as Layoutable)?.UpdateLayout();
                    var found = Stops(picture).ToList();
                    if (found.Count > 0) return (true, step > 0 ? found[0] : found[^1]);
                }
                return (false, null);
            }

            /// <summary>
            /// Makes the piece or heading at an order and inserts it among the children at the
            /// place the order gives.
            /// </summary>
            private Control Build(int order)
            {
                var (day, at, again) = Of(order);
                Control made;
                int seat;
                if (at >= 0)
                {
                    // Each piece gets its own source tied to the page's token, so one piece can be
                    // cancelled alone.
                    var alive = CancellationTokenSource.CreateLinkedTokenSource(_cancel);
                    made = _days[day].Item2[at].Make(_made, alive.Token);
                    (_pictures[day][at], _built[day][at]) = (made, alive);
                }
                else { made = _name(_days[day].Day, again > 0); _names[(day, again)] = made; }
                // The order is assumed absent, so the complement of the miss is where it goes to
                // keep the list sorted.
                seat = ~_order.BinarySearch(order);
                _order.Insert(seat, order);
                _orderOf[made] = order;
                // Children are inserted at the same place as in _order, keeping both in the same
                // sequence.
                Children.Insert(seat, made);
                return made;
            }
        }
    }
}
