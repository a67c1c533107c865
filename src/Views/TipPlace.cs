using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;

namespace Garmeza.Gui.Views;

// Where the tooltips of this app open.
//
// A tooltip is held back until the pointer has moved in its window, and
// is placed beside its control on the side asked for, or on the other
// side when the screen has no room there.
public static class TipPlace
{
    static bool _hooked;

    // Set while the app opens a tooltip itself, so that opening is not
    // held back.
    [ThreadStatic]
    static bool _fromCode;

    // The widget whose opening was deferred, if the cursor was still over
    // it then.
    static WeakReference<Control>? _held;

    // The side a tooltip asks for when its own placement names none.
    public static readonly AttachedProperty<PlacementMode> SideProperty =
        AvaloniaProperty.RegisterAttached<Control, PlacementMode>(
            "Side", typeof(TipPlace), inherits: true);

    // What the placement of a tooltip stood for, before it was handed to
    // the custom callback.
    static readonly ConditionalWeakTable<Control, StrongBox<PlacementMode>>? Asked =
        new();

    // Where the pointer is in each window.
    static readonly ConditionalWeakTable<TopLevel, StrongBox<Point>>? Pointers = new();
    static readonly CustomPopupPlacementCallback? Callback = new(Place);

    // Where the pointer arrived in each window, and whether it has moved since.
    static readonly ConditionalWeakTable<TopLevel, StrongBox<(Point At, bool Moved)>>? Arrivals =
        new();

    // The popup of each visible tooltip, to push its pointer back at.
    static readonly ConditionalWeakTable<Control, TipFrame>? Frames = new();

    // Where each tooltip's pointer points, for the popup as it opens.
    static readonly ConditionalWeakTable<Control, StrongBox<(TipSide Side, double At)>>? Tails =
        new();

    public static void SetSide(Control within, PlacementMode side)
    {
        within.SetValue(SideProperty, side);
    }

    public static void Everywhere()
    {
        if (_hooked)
        {
            return;
        }

        _hooked = true;

        ToolTip.ToolTipOpeningEvent.AddClassHandler<Control>(
            (control, opening) =>
            {
                // An opening of the app's own is not deferred.
                if (!_fromCode && Unmoved(control))
                {
                    opening.Cancel = true;
                    // Only the latest deferred control is kept, weakly so a closed control can be
                    // collected.
                    _held = new WeakReference<Control>(control);
                }
                else
                {
                    // Every opening that goes ahead passes through the custom placement, including
                    // ones opened from code.
                    Take(control);
                }
            },
            RoutingStrategies.Direct | RoutingStrategies.Bubble);

        InputElement.PointerMovedEvent.AddClassHandler<TopLevel>(
            Moved,
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
        InputElement.PointerPressedEvent.AddClassHandler<TopLevel>(
            Pressed,
            RoutingStrategies.Tunnel,
            handledEventsToo: true);

        // A window opened again waits for the pointer to arrive anew.
        Window.WindowOpenedEvent.AddClassHandler<Window>(
            (window, _) => Arrivals.Remove(window),
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    // Opens or closes the control's tooltip from code, without the
    // opening being deferred.
    public static void OpenFromCode(Control control, bool open)
    {
        // Thread-static, so a flag set here only affects openings raised on this thread during
        // this call.
        _fromCode = true;

        try
        {
            ToolTip.SetIsOpen(control, open);
        }
        finally
        {
            _fromCode = false;
        }
    }

    public static bool Unmoved(Control control)
    {
        var top = TopLevel.GetTopLevel(control);

        return top != null && Arrivals.TryGetValue(top, out var arrival) && !arrival.Value.Moved;
    }

    static void Moved(TopLevel top, PointerEventArgs moved)
    {
        var at = moved.GetPosition(top);

        if (Pointers.TryGetValue(top, out var record))
        {
            record.Value = at;
        }
        else
        {
            Pointers.AddOrUpdate(top, new StrongBox<Point>(at));
        }

        // Only a mouse or a pen counts as the pointer moving.
        var source = moved.Pointer.Type;

        // The position is recorded for every pointer type, but touch never starts or ends the wait
        // for movement.
        if (source != PointerType.Mouse && source != PointerType.Pen)
        {
            return;
        }

        if (!Arrivals.TryGetValue(top, out var arrival))
        {
            // The first mouse or pen event in a window only records where it arrived; a later move
            // of at least one unit in either axis counts as moving.
            Arrivals.AddOrUpdate(top, new StrongBox<(Point, bool)>((at, false)));
        }
        else if (!arrival.Value.Moved && (Math.Abs(at.X - arrival.Value.At.X) >= 1 ||
                                          Math.Abs(at.Y - arrival.Value.At.Y) >= 1))
        {
            arrival.Value = (arrival.Value.At, true);

            // Movement is marked once; later moves do not release again.
            Release(top);
        }
    }

    // Opens the tooltip that was held back, once the pointer has moved.
    static void Release(TopLevel top)
    {
        if (_held == null || !_held.TryGetTarget(out var control))
        {
            return;
        }

        // Cleared before the checks, so a deferred control is released at most once even if it
        // belongs to another window.
        _held = null;

        // Only a widget of the window the pointer moved in.
        if (TopLevel.GetTopLevel(control) != top)
        {
            return;
        }

        // The toolkit's own delay is kept.
        var delay = ToolTip.GetShowDelay(control);

        if (delay <= 0)
        {
            Dispatcher.UIThread.Post(
                () =>
                {
                    // Rechecked after the delay, since the pointer may have left, the control
                    // hidden, or the tip been removed or opened meanwhile.
                    if (control.IsPointerOver && control.IsEffectivelyVisible &&
                        ToolTip.GetTip(control) != null && !ToolTip.GetIsOpen(control))
                    {
                        OpenFromCode(control, true);
                    }
                });
        }
        else
        {
            DispatcherTimer.RunOnce(
                () =>
                {
                    if (control.IsPointerOver && control.IsEffectivelyVisible &&
                        ToolTip.GetTip(control) != null && !ToolTip.GetIsOpen(control))
                    {
                        OpenFromCode(control, true);
                    }
                },
                TimeSpan.FromMilliseconds(delay));
        }
    }

    static void Pressed(TopLevel top, PointerPressedEventArgs pressed)
    {
        var source = pressed.Pointer.Type;
        var at = pressed.GetPosition(top);

        if (source != PointerType.Mouse && source != PointerType.Pen)
        {
            return;
        }

        // A click counts as the pointer having moved.
        if (Arrivals.TryGetValue(top, out var pressedArrival))
        {
            // A press in a window marks it moved without releasing the held tooltip; the next
            // opening then goes ahead.
            pressedArrival.Value = (pressedArrival.Value.At, true);
        }
        else
        {
            Arrivals.AddOrUpdate(
                top, new StrongBox<(Point, bool)>((at, true)));
        }
    }

    // Remembers what the placement of a tooltip stood for and hands its
    // placing to the custom callback.
    static void Take(Control control)
    {
        var side = ToolTip.GetPlacement(control);

        // Custom and other modes are left to the toolkit and never recorded.
        if (side is not (PlacementMode.Pointer or PlacementMode.Left or PlacementMode.Right or
            PlacementMode.Top or PlacementMode.Bottom))
        {
            return;
        }

        // The original mode is kept because the placement property is overwritten with Custom just
        // below; a later opening would otherwise read Custom and skip here.
        Asked!.AddOrUpdate(control, new StrongBox<PlacementMode>(side));

        control.SetValue(ToolTip.CustomPopupPlacementCallbackProperty, Callback);
        ToolTip.SetPlacement(control, PlacementMode.Custom);
    }

    // The last placement's target and pointer.
    static (Control? Target, Point? Pointer) _placed;

    static (Control? Target, Point? Pointer) PlacedForTest
    {
        set => _placed = value;
    }

    internal static void Opened(Control target, TipFrame frame)
    {
        Frames!.AddOrUpdate(target, frame);

        if (Tails!.TryGetValue(target, out var tail))
        {
            frame.Point(tail.Value.Side, tail.Value.At);
        }
    }

    internal static void Closed(Control target, TipFrame frame)
    {
        // Only the frame still registered is removed, so a late close of an old popup cannot drop
        // a newer one.
        if (Frames!.TryGetValue(target, out var held) && held == frame)
        {
            Frames.Remove(target);
        }
    }

    static void Tailed(Control? target, TipSide side, double at)
    {
        if (target == null)
        {
            return;
        }

        Tails!.AddOrUpdate(target, new StrongBox<(TipSide, double)>((side, at)));

        // If the popup is already up, point it at once.
        if (Frames!.TryGetValue(target, out var frame))
        {
            frame.Point(side, at);
        }
    }

    // The placement of every opening: a standing beside the control where
    // there is one, else the asked side relative to the control or pointer.
    static void Place(CustomPopupPlacement placement)
    {
        var control = placement.Target as Control;
        var asked = control != null && Asked!.TryGetValue(control, out var given)
            ? given.Value
            : PlacementMode.Pointer;

        // Pointer means no side was asked, so the inherited Side property may name one.
        if (asked == PlacementMode.Pointer && control != null)
        {
            asked = control.GetValue(SideProperty);
        }

        var top = control == null ? null : TopLevel.GetTopLevel(control);
        Point? pointer = null;

        // Needs a recorded pointer in this window and a control with positive width and height, or
        // the scaling below would divide by zero; otherwise the pointer stays absent.
        if (control != null && top != null && Pointers!.TryGetValue(top, out var at) &&
            top.TranslatePoint(at.Value, control) is { } home && control.Bounds is { Width: > 0, Height: > 0 } box)
        {
            // The pointer within the control, scaled onto the anchor rectangle.
            var fence = placement.AnchorRectangle;

            // The pointer is in control coordinates and the anchor rectangle may be scaled or
            // moved, so it is mapped proportionally; e.g. a pointer at x 50 in a 100-wide control
            // over a 200-wide anchor at x 10 lands at 110.
            pointer = new Point(
                fence.X + (home.X * fence.Width / box.Width),
                fence.Y + (home.Y * fence.Height / box.Height));
        }

        PlacedForTest = (control, pointer);

        // The popup's size less the frame's margin of six on every side.
        var anchor = placement.AnchorRectangle;
        // The popup size includes the frame's margin of six on every side, so twelve comes off
        // each dimension; the floor of one keeps a zero or tiny measure from giving a negative
        // box.
        var wanted = new Size(
            Math.Max(placement.PopupSize.Width - 12, 1),
            Math.Max(placement.PopupSize.Height - 12, 1));
        var stood = Stand(asked, anchor, wanted, Room(top), pointer);

        if (stood is { } placed)
        {
            placement.Anchor = PopupAnchor.TopLeft;
            placement.Gravity = PopupGravity.BottomRight;
            // The box is in content terms, so six is taken off again to put the frame's margin
            // outside it; offsets are relative to the anchor rectangle's top-left.
            placement.Offset = new Point(
                placed.Box.X - 6 - anchor.X,
                placed.Box.Y - 6 - anchor.Y);
            placement.ConstraintAdjustment =
                PopupPositionerConstraintAdjustment.SlideX |
                PopupPositionerConstraintAdjustment.SlideY;

            Tailed(control, placed.Tail, placed.TailAt);

            return;
        }

        // With no standing the popup gets no tail, and any stored tail is overwritten.
        Tailed(control, TipSide.None, 0);

        // Nowhere to stand: the asked side, left to the toolkit to fit.
        var spot = Where(asked, placement.AnchorRectangle, pointer, placement.Offset);

        placement.AnchorRectangle = spot.Anchor;
        placement.Anchor = spot.Edge;
        placement.Gravity = spot.Gravity;
        placement.Offset = spot.Offset;
    }

    // The working area of the window's screen, in the window's coordinates;
    // absent where nothing reports one.
    static Rect? Room(TopLevel? top)
    {
        if (top?.Screens?.ScreenFromVisual(top) is not { } screen)
        {
            return null;
        }

        var area = screen.WorkingArea;
        // Both corners go through client coordinates; a non-positive result means no usable room.
        var bounds = top.PointToClient(area.TopLeft);
        var far = top.PointToClient(area.BottomRight);

        if (far.X <= bounds.X || far.Y <= bounds.Y)
        {
            return null;
        }

        return new Rect(bounds, far);
    }

    // Where a box of the given size stands beside the element: on the side
    // asked for, or on the other one when only that one has room. A tooltip
    // asked for no side stands above or below a control no taller than 64,
    // under the pointer along a wide control, and nowhere when neither
    // above nor below has room.
    public static Standing? Stand(
        PlacementMode asked,
        Rect element,
        Size box,
        Rect? room,
        Point? pointer)
    {
        var loose = asked is not (PlacementMode.Left or PlacementMode.Right or
            PlacementMode.Top or PlacementMode.Bottom);

        // A loose tooltip over a control taller than 64 gets no standing, so it opens at the
        // pointer instead of beside the control.
        if (loose && element.Height > 64)
        {
            return null;
        }

        const double gap = 8.0;

        // Six is kept clear of the screen's working area on every side, matching the frame's
        // margin.
        var screen = room?.Deflate(6.0);

        static double Slid(double start, double length, double from, double to)
        {
            // When the span is shorter than the box, the box is pinned to the span's start rather
            // than clamped, since Math.Clamp throws when its minimum exceeds its maximum.
            return to - from < length ? from : Math.Clamp(start, from, to - length);
        }

        if (asked is PlacementMode.Right or PlacementMode.Left)
        {
            var first = asked == PlacementMode.Right;
            var rightFits = screen == null || element.Right + gap + box.Width <= screen.Value.Right;
            var leftFits = screen == null || element.X - gap - box.Width >= screen.Value.X;

            // The side only flips when the asked side lacks room and the other has it; with
            // neither fitting the asked side is kept.
            if ((first && !rightFits && leftFits) || (!first && !leftFits && rightFits))
            {
                first = !first;
            }

            // Beside the element, over its vertical centre.
            var level = element.Center.Y;
            var rise = level - (box.Height / 2);

            if (screen != null)
            {
                rise = Slid(rise, box.Height, screen.Value.Y, screen.Value.Bottom);
            }

            return new Standing(
                new Rect(
                    first ? element.Right + gap : element.X - gap - box.Width,
                    rise,
                    box.Width,
                    box.Height),
                first ? TipSide.Left : TipSide.Right,
                level - rise);
        }

        var above = asked != PlacementMode.Bottom;

        var aboveFits = screen == null || element.Y - gap - box.Height >= screen.Value.Y;
        var belowFits = screen == null || element.Bottom + gap + box.Height <= screen.Value.Bottom;

        // A loose tooltip with no room above or below gets no standing and falls back to the
        // toolkit's own fitting; an asked side is still placed.
        if (!aboveFits && !belowFits && loose)
        {
            return null;
        }

        if ((above && !aboveFits && belowFits) || (!above && !belowFits && aboveFits))
        {
            above = !above;
        }

        // Over the element's horizontal centre, or under the pointer along
        // a wide element, kept clear of its ends.
        const double cleared = 12.0;

        // Only a loose tooltip on an element wider than 240 follows the pointer, clamped 12 inside
        // either end; e.g. element X 0..400, pointer at 5 gives 12, so the tail never sits at a
        // rounded corner.
        var paired = loose && element.Width > 240 && pointer != null
            ? Math.Clamp(pointer.Value.X, element.X + cleared, element.Right - cleared)
            : element.Center.X;
        var fine = paired - (box.Width / 2);

        if (screen != null)
        {
            fine = Slid(fine, box.Width, screen.Value.X, screen.Value.Right);
        }

        var place = above
            ? element.Y - gap - box.Height
            : element.Bottom + gap;

        return new Standing(
            new Rect(fine, place, box.Width, box.Height),
            above ? TipSide.Bottom : TipSide.Top,
            paired - fine);
    }

    public readonly record struct Standing(Rect Box, TipSide Tail, double TailAt);

    public static Spot Where(
        PlacementMode asked,
        Rect control,
        Point? pointer,
        Point offset)
    {
        switch (asked)
        {
            case PlacementMode.Top or PlacementMode.Bottom:
            {
                // At least four is kept between control and popup; the anchor is stretched so the
                // popup lands beyond that gap.
                var vert = Math.Max(offset.Y, 4);
                var anchor = new Rect(control.X, control.Y - 4,
                    control.Width, control.Height + 4 + vert);

                return asked == PlacementMode.Bottom
                    ? new Spot(anchor, PopupAnchor.Bottom, PopupGravity.Bottom,
                        new Point(offset.X, 0))
                    : new Spot(anchor, PopupAnchor.Top, PopupGravity.Top,
                        new Point(offset.X, 0));
            }

            case PlacementMode.Left or PlacementMode.Right:
            {
                var hori = control.Inflate(new Thickness(
                    4 + Math.Abs(offset.X), 0));

                return asked == PlacementMode.Right
                    ? new Spot(hori, PopupAnchor.Right, PopupGravity.Right,
                        new Point(0, offset.Y))
                    : new Spot(hori, PopupAnchor.Left, PopupGravity.Left,
                        new Point(0, offset.Y));
            }

            default:
            {
                if (pointer is { } at)
                {
                    var vert = Math.Max(offset.Y, 4);
                    var anchor = new Rect(at.X, at.Y - 4,
                        1, vert + 4);

                    return new Spot(anchor, PopupAnchor.BottomLeft, PopupGravity.BottomRight,
                        new Point(offset.X, 0));
                }

                // Without a pointer a loose tooltip opens below the control.
                return Where(PlacementMode.Bottom, control, null, offset);
            }
        }
    }

    public readonly record struct Spot(
        Rect Anchor,
        PopupAnchor Edge,
        PopupGravity Gravity,
        Point Offset);
}
