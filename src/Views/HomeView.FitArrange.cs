/*
 * Lays out a panel's children in columns of three slots each: the first _shown children go to
 * their slots, the rest are parked off-screen, and the _more control sits at slot _moreAt. All
 * placements run between _reflow.Begin and End, and Placed fires only when Extent or Step changes.
 */
using System.Buffers;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed partial class HomeView : UserControl, IHeaderTools, IPaneRoom, IKeepsPlace
{
    private sealed partial class Fit : Panel, SideRow.IRow
    {
        /// <summary>
        /// With Wide 120 and Third 30 this gives (120 - 90) / 2 = 15.
        /// </summary>
        private double Inner => (_size.Wide - 3 * _size.Third) / 2;

        /// <summary>
        /// The 0.5 tolerance keeps a child that is a fraction under full width from counting as
        /// tall.
        /// </summary>
        private bool Tall(Control child) => Across(child) < _size.Wide - 0.5;

        /// <summary>
        /// Past the end of mine, it asks TallAt, which counts as false when no handler is set.
        /// </summary>
        private bool IsTall(List<Control> mine, int at) => at >= mine.Count ? TallAt?.Invoke(at) ?? false : Tall(mine[at]);

        protected override Size ArrangeOverride(Size final)
        {
            // Gap spreads the room left after _count columns of _size.Wide evenly between them and
            // never goes negative; with room 400, three columns of 120 it is 20.
            double gap = _count > 1 ? Math.Max(0, (_room - _count * _size.Wide) / (_count - 1)) : 0;

            // A single column still gets a 12 gap, so Step is never just the width.
            if (_count <= 1) gap = 12;

            double scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
            // Slot 4 maps to column 1, third 1.
            double left(int slot) => ColumnAt(slot / 3, _count, _size.Wide, _room, scale) + ThirdAt(slot % 3, _size.Wide, _size.Third, scale);
            var before = (Extent, Step);
            Step = _size.Wide + gap;
            Gap = gap;

            Extent = _shown == 0 ? 0 : Mine.Take(_shown).Select((child, index) => left(_slots[index]) + Across(child)).Max();

            if (_left > 0) Extent = Math.Max(Extent, left(_moreAt) + _moreWide);

            int at = 0;
            _reflow.Begin(final, Scrolled || HomeView._zoomStill);

            foreach (Control child in Mine)
            {
                int slot = at;
                bool shown = at++ < _shown;
                child.IsHitTestVisible = shown;
                KeyboardNavigation.SetTabNavigation(child, shown ? KeyboardNavigationMode.Continue : KeyboardNavigationMode.Local);
                _reflow.Place(child, new Rect(shown ? left(_slots[slot]) : -100000, 0, child.DesiredSize.Width, child.DesiredSize.Height));
            }

            // This snaps the x position to a device pixel: with scale 1.5, 10.2 becomes 15.3,
            // rounds to 15, and lands at 10.
            double wide = Math.Round(left(_moreAt) * scale) / scale;
            _reflow.Place(_more, new Rect(wide, 0, _moreWide, _more.DesiredSize.Height));
            _reflow.End();
            if (Extent != before.Extent || Step != before.Step) Placed?.Invoke();
            return final;
        }
    }

    private readonly record struct Columned(double Least, double Narrowest, double Most);
}
