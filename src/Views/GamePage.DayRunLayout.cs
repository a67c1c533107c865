/*
 * Lays out a wrapping run of pictures grouped by day, with each day's name drawn above the row
 * where that day's first picture falls. Measuring picks a column width. On the first pass it drops
 * every built picture; later it resizes when the width moves. It then takes one sample size per
 * kind of picture, so pictures not yet built still get a size from SizeOf. Lay turns those sizes
 * into rectangles in _at and _namesAt, Realize may build or drop children and force up to four
 * more layouts, and ArrangeOverride hands the stored rectangles to _reflow. Children are kept in
 * the same order as the sorted _order list, so one binary-search index serves both.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed partial class GamePage : UserControl, IHeaderTools, IDrawnLater, IKeepsPlace, IPaneRoom
{
    private sealed partial class DayRun : Panel, ICustomKeyboardNavigation
    {
        // ── dropping a built child: its size is kept for the next layout ──
        private void Unbuild(Control made)
        {
            // Anything not built through this panel has no order and is ignored, so calling this
            // twice on the same control is harmless.
            if (!_orderOf.Remove(made, out int order))
                return;
            // _order stays sorted and parallel to Children, so the index found here is also the
            // child's position, which Children.RemoveAt relies on below.
            int index = _order.BinarySearch(order);
            _order.RemoveAt(index);
            var (day, at, name) = Of(order);
            if (at >= 0)
            {
                // Keeping the measured size lets SizeOf place the empty slot at the same height
                // later, so the rows below don't jump when a picture is dropped.
                _stood[day][at] = made.DesiredSize;
                // Cancelling before disposing stops any pending work for this slot before its
                // handle is released.
                _built[day][at]?.Cancel();
                _built[day][at]?.Dispose();
                _pictures[day][at] = null;
                _built[day][at] = null;
            }
            else
            {
                _names.Remove((day, name));
            }
            if (_held == made)
                _held = null;
            Children.RemoveAt(index);
            Thumbnails.LetGo(made);
        }

        private void Remake(double width)
        {
            _made = width;
            // The built pictures are copied into a list first, because Unbuild clears their slots
            // in _pictures while the loop runs; day names are left built.
            foreach (Control made in _pictures.SelectMany(day => day).OfType<Control>().ToList())
                Unbuild(made);
            // Remembered and sample sizes were taken at the old width, so they are cleared to
            // force fresh measurement.
            foreach (Size[] stood in _stood)
                Array.Clear(stood);
            _shapes.Clear();
        }

        // ── one measured sample per kind of picture, and the height of a day's name ──
        private void Learn(Size fit)
        {
            foreach (var (kind, (day, at)) in _firstOf)
            {
                if (_shapes.ContainsKey(kind))
                    continue;
                // A kind with no built picture gets one built just for the sample; it then stays
                // as a child like any other.
                Control picture = _pictures[day][at] ?? Build(Order(day, at, 0));
                picture.Measure(fit);
                _shapes[kind] = picture.DesiredSize;
                // Records whether this kind holds any tab stop.
                _stops[kind] = Stops(picture).Any();
            }
            // A negative _nameTall marks the name height as not yet learned; it is taken once,
            // from day 0's name.
            if (_nameTall < 0 && _days.Count > 0 && _name != null)
            {
                Control name = _names.GetValueOrDefault((0, 0)) ?? Build(Order(0, -1, 0));
                name.Measure(Size.Infinity);
                _nameTall = name.DesiredSize.Height;
            }
        }

        private Size SizeOf(int day, int at)
        {
            Control picture = _pictures[day][at];
            if (picture != null)
                return picture.DesiredSize;
            if (_stood[day][at] != default)
                return _stood[day][at];
            // The fallback order is built size, then the size remembered when the picture was
            // dropped, then its kind's sample; an unknown kind gives an empty size.
            return _shapes.GetValueOrDefault(_days[day].Item2[at].Item1);
        }

        private double NameTall(int day) =>
            _names.TryGetValue((day, 0), out Control name) ? name.DesiredSize.Height : _nameTall;

        protected override Size MeasureOverride(Size available)
        {
            // With unbounded width the panel assumes room for three minimum tiles plus 28.
            double room = double.IsFinite(available.Width) ? available.Width : TileLeast * 3 + 28;
            double column = Column(room, LayoutHelper.GetLayoutScale(this));
            // The first measure drops everything; later ones only resize when the column width
            // changes by more than 0.01, so rounding noise causes no rebuild.
            if (!_once)
            {
                _once = true;
                Remake(column);
            }
            else if (double.IsFinite(column) && Math.Abs(column - _made) > 0.01)
            {
                Resize(column);
            }
            Size fit = _columns ? new Size(column, double.PositiveInfinity) : Size.Infinity;
            Learn(fit);
            foreach (Control child in Children)
            {
                // Only names with index 0 are measured here; they are measured again below,
                // against the width of their place.
                var (_, at, name) = Of(_orderOf[child]);
                if (at >= 0)
                    child.Measure(fit);
                else if (name == 0)
                    child.Measure(Size.Infinity);
            }
            double tall = Lay(room);
            // Realize returns true when building or dropping children may have changed sizes.
            // Layout repeats until it settles, but at most four extra times, so a size that keeps
            // changing can't loop forever.
            for (int pass = 0; pass < 4 && Realize(true, fit); pass++)
                tall = Lay(room);

            // ── each day's name takes the longest form that fits its place ──
            foreach (var ((day, index), name) in _names)
            {
                // A name whose place was not laid out this pass is skipped and keeps its last
                // text.
                if (index >= _namesAt[day].Count)
                    continue;
                Rect place = _namesAt[day][index];
                if (name is TextBlock words)
                {
                    // The text width is rounded up, with one pixel to spare: 99.3 becomes 101, so
                    // the text needs a place at least 101 wide.
                    bool Fits(string form) => Math.Ceiling(Wide(words, form)) + 1 <= place.Width;
                    DateTime start = _days[day].Item1.Start;
                    string full = PlayRows.Day(start, null, false, false);
                    string shorter = PlayRows.Day(start, null, true, false);
                    // Tries the full label, then the shorter one, then the last form as the final
                    // fallback even if it still doesn't fit.
                    string text = Fits(full) ? full : Fits(shorter) ? shorter : PlayRows.Day(start, null, false, true);
                    if (words.Text != text)
                        words.Text = text;
                }
                name.Measure(new Size(place.Width, double.PositiveInfinity));
            }
            return new Size(room, tall);
        }

        protected override Size ArrangeOverride(Size final)
        {
            // Arranging at a width other than the one measured re-lays first, so the rectangles
            // match the final width.
            if (final.Width != _laid)
                Lay(final.Width);
            _reflow.Begin(final, false);
            foreach (Control child in Children)
            {
                int order = _orderOf[child];
                var (day, at, name) = Of(order);
                if (at >= 0)
                    _reflow.Place(child, _at[day][at], order);
                else if (name < _namesAt[day].Count)
                    _reflow.Place(child, _namesAt[day][name], order);
            }
            _reflow.End();
            return final;
        }

        /// <summary>
        /// A control is a tab stop when it is focusable, effectively enabled and visible, and
        /// marked as a tab stop.
        /// </summary>
        private static IEnumerable<InputElement> Stops(Control control) =>
            control.GetSelfAndVisualDescendants()
                .OfType<InputElement>()
                .Where(one => one.Focusable && one.IsEffectivelyEnabled && one.IsEffectivelyVisible
                              && KeyboardNavigation.GetIsTabStop(one));

        private static double Wide(TextBlock like, string words) =>
            new FormattedText(
                like is CapsText ? Display.Drawn(words, Display.Kind.Heading) : words,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(like.FontFamily, like.FontStyle, like.FontWeight, FontStretch.Normal),
                like.FontSize,
                Brushes.Black).Width;

        // ── rows of pictures, each row headed by the names of the days that start in it ──
        private double Lay(double room)
        {
            _laid = room;
            double scale = LayoutHelper.GetLayoutScale(this);
            var (columns, width) = _shares ? Cards(room, scale) : Tiles(room, scale);
            if (_columns || _shares)
            {
                // A width within one pixel of the width pictures were built at is snapped to it,
                // so tiny drift doesn't change their size.
                if (double.IsFinite(_made) && Math.Abs(width - _made) <= 1)
                    width = _made;
            }
            // Leftover width is shared between columns: room 500 with three columns of 150 gives a
            // gap of (500 − 450) / 2 = 25.
            double gap = columns > 1 ? (room - columns * width) / (columns - 1) : 0;
            if (!_columns && !_shares)
            {
                // Without fixed columns, the width is that of the widest picture and the gap is
                // 12; room 500 and width 150 give floor(512 / 162) = 3 columns, and never fewer
                // than one.
                width = 0;
                for (int day = 0; day < _days.Count; day++)
                    for (int at = 0; at < _at[day].Length; at++)
                        width = Math.Max(width, SizeOf(day, at).Width);
                gap = 12;
                columns = Math.Max(1, (int)Math.Floor((room + gap) / (width + gap)));
            }
            foreach (List<Rect> names in _namesAt)
                names.Clear();

            var pictures = new List<(int Day, int At, double X, double Width)>();
            var named = new List<(int Day, int Index, double X)>();
            double top = 0;
            int column = 0;
            bool laid = false;

            // Row closes the current row: it places its day names, puts the pictures below them,
            // and advances top by the row's height.
            void Row()
            {
                if (pictures.Count == 0)
                    return;
                if (laid)
                    top += _columns ? 14 : named.Count > 0 ? 14 : 16;
                laid = true;
                double nameTall = named.Count == 0 ? 0 : named.Max(one => NameTall(one.Day));
                for (int i = 0; i < named.Count; i++)
                {
                    var (nameDay, index, x) = named[i];
                    // A name stretches to the next name's left edge less the gap, or to the
                    // panel's right edge: with names at 0 and 325 and a gap of 25, the first is
                    // 300 wide.
                    double wide = (i + 1 < named.Count ? named[i + 1].X - gap : room) - x;
                    List<Rect> places = _namesAt[nameDay];
                    while (places.Count <= index)
                        places.Add(default);
                    places[index] = new Rect(x, top, Math.Max(0, wide), nameTall);
                }
                // Pictures sit 8 below the tallest name in their row, and the row is as tall as
                // its tallest picture.
                double below = named.Count == 0 ? 0 : nameTall + 8;
                double tallest = 0;
                foreach (var (pictureDay, at, x, wide) in pictures)
                {
                    Size size = SizeOf(pictureDay, at);
                    _at[pictureDay][at] = new Rect(x, top + below, wide, size.Height);
                    tallest = Math.Max(tallest, size.Height);
                }
                top += below + tallest;
                pictures.Clear();
                named.Clear();
                column = 0;
            }

            for (int day = 0; day < _days.Count; day++)
            {
                for (int at = 0; at < _at[day].Length; at++)
                {
                    if (column == columns)
                        Row();
                    // Positions are rounded to whole device pixels using the layout scale, so
                    // column edges stay crisp.
                    double left = Math.Round(column * (width + gap) * scale) / scale;
                    // A day's name starts at its first picture, so it heads whichever row that
                    // picture lands in.
                    if (_name != null && at == 0)
                        named.Add((day, 0, left));
                    pictures.Add((day, at, left, _columns ? width : SizeOf(day, at).Width));
                    column++;
                }
            }
            // The last, partly filled row is closed here; with no pictures the height stays 0.
            Row();
            return top;
        }
    }
}
