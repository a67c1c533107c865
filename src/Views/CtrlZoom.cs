using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.GestureRecognizers;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using KeyCode = Avalonia.Input.Key;

namespace Garmeza.Gui.Views;

// Turns Ctrl + wheel, Ctrl+=, Ctrl+- and Ctrl+0 into zoom steps for a page. A touch-screen pinch and a trackpad
// magnify gesture do the same.
public sealed class CtrlZoom
{
    private readonly Action<int> _zoom;
    private readonly Func<int>   _home;
    private readonly Func<bool>  _wanted;

    private double _wheelSum;
    private DateTime _wheelAt;
    private TopLevel? _keysFrom;
    private static readonly TimeSpan WheelPause = TimeSpan.FromMilliseconds(400);

    // Where the pointer last was over the page. Null once it has left.
    public Point? Pointer { get; private set; }

    // Raised when a second finger comes down on a touch screen.
    public event Action? PinchBegan;

    public CtrlZoom(Control page, Action<int> zoom, Func<int> home, Func<bool>? wanted = null)
    {
        _zoom = zoom;
        _home = home;
        _wanted = wanted ?? (() => true);

        page.AddHandler(InputElement.PointerMovedEvent, (_, e) => Pointer = e.GetPosition(page), RoutingStrategies.Tunnel, true);
        page.AddHandler(InputElement.PointerExitedEvent, (_, _) => Pointer = null, RoutingStrategies.Bubble, true);

        page.AddHandler(InputElement.PointerWheelChangedEvent, (_, e) =>
        {
            if (!e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.Delta.Y == 0 || !_wanted()) return;
            e.Handled = true;
            Pointer = e.GetPosition(page);

            var now = DateTime.UtcNow;
            // A pause longer than WheelPause or a reversal of direction drops any partial notch,
            // so a leftover fraction never adds to a turn the other way; e.g. 0.6 up then 0.5 down
            // starts again at -0.5 instead of 0.1.
            if (now - _wheelAt > WheelPause || Math.Sign(e.Delta.Y) != Math.Sign(_wheelSum)) _wheelSum = 0;
            _wheelAt = now;

            // Deltas add up until they make a whole notch; at most one step is taken per event.
            _wheelSum += e.Delta.Y;
            var n = (int)Math.Truncate(_wheelSum);
            if (n == 0) return;
            _wheelSum -= n;

            // Even a large delta such as 3.4 gives a single step; the 2 whole notches beyond it
            // are subtracted above and are not carried over.
            _zoom(Math.Sign(n) * Math.Min(Math.Abs(n), 1));
        }, RoutingStrategies.Tunnel);

        // The keys are listened for on the TopLevel, which the page only has while it is attached.
        Pinches(page);
        page.AttachedToVisualTree += (_, _) => ListenOn(TopLevel.GetTopLevel(page));
        page.DetachedFromVisualTree += (_, _) => ListenOn(null);
        ListenOn(TopLevel.GetTopLevel(page));
    }

    // Touch-screen pinch and trackpad magnify.
    private void Pinches(Control page)
    {
        page.GestureRecognizers.Add(new PinchGestureRecognizer());
        new Touches(page, () => { if (_wanted()) PinchBegan?.Invoke(); });

        page.AddHandler(InputElement.PinchEvent, (_, e) =>
        {
            if (!_wanted() || e.Scale <= 0 || !double.IsFinite(e.Scale)) return;
            e.Handled = true;
            Pointer = e.ScaleOrigin;

            // Each factor of 1.25 in the gesture's total scale is one step; steps already taken in this gesture
            // are not taken again.
            var taken = (int)Math.Round(Math.Log(e.Scale) / Math.Log(1.25));
            // Stepping one at a time lets the gesture go back: a scale of 1.6 rounds to 2 steps,
            // and dropping back to 1.1 undoes both by calling _zoom(-1) twice.
            while (taken != _pinchTaken)
            {
                var n = Math.Sign(taken - _pinchTaken);
                _pinchTaken += n;
                _zoom(n);
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Resetting here makes the next gesture count its steps from a scale of 1 again.
        page.AddHandler(InputElement.PinchEndedEvent, (_, _) => _pinchTaken = 0, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // A trackpad magnify gesture arrives as its own event; every 0.25 of accumulated delta is one step.
        page.AddHandler(InputElement.PointerTouchPadGestureMagnifyEvent, (_, e) =>
        {
            if (!_wanted()) return;
            e.Handled = true;
            Pointer = e.GetPosition(page);
            _magnifySum += e.Delta.X;
            if (Math.Abs(_magnifySum) < 0.25) return;
            _zoom(Math.Sign(_magnifySum));
            // The whole sum is cleared rather than reduced by 0.25, so a large delta in one event
            // still gives only one step.
            _magnifySum = 0;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private double _magnifySum;
    private int _pinchTaken;

    // On a touch screen a second finger coming down turns the gesture into a pinch: its press is handled, a context
    // menu the first finger asked for is closed, and context requests are swallowed during the pinch and shortly
    // after it. A context request during a single touch captures that finger to the area.
    private sealed class Touches
    {
        private readonly Control _area;
        private readonly Action _began;

        private IPointer? _first;
        private bool _pinched;
        private DateTime _pinchEnded;

        // The control a single finger asked a context menu from, so that a pinch can close it.
        private Control? _menuFrom;

        // How long after a pinch ends a context request is still taken as part of it.
        private static readonly TimeSpan AfterPinch = TimeSpan.FromMilliseconds(600);

        public Touches(Control area, Action began)
        {
            _area = area;
            _began = began;

            area.AddHandler(InputElement.PointerPressedEvent, Pressed, RoutingStrategies.Tunnel, true);
            area.AddHandler(InputElement.PointerReleasedEvent, (_, e) => { if (e.Pointer == _first) _first = null; }, RoutingStrategies.Tunnel, true);
            // _pinchEnded is only stamped when a pinch was really under way, so a pinch-ended
            // event without a second finger does not start the AfterPinch window.
            area.AddHandler(InputElement.PinchEndedEvent, (_, _) => { if (_pinched) _pinchEnded = DateTime.UtcNow; _pinched = false; _first = null; }, RoutingStrategies.Bubble, true);

            area.AddHandler(InputElement.ContextRequestedEvent, MenuAsked, RoutingStrategies.Tunnel, true);
        }

        private void Pressed(object? sender, PointerPressedEventArgs e)
        {
            // Mouse or pen input ends any touch gesture being tracked, so a later touch is not
            // taken as a second finger.
            if (e.Pointer.Type != PointerType.Touch) { _first = null; _pinched = false; return; }
            // The first finger starts a new gesture.
            if (e.Pointer.IsPrimary) { _first = e.Pointer; _pinched = false; _menuFrom = null; return; }

            // The second finger's press is handled so that controls under it do not react as if to
            // a tap.
            e.Handled = true;
            if (_pinched) return;
            _pinched = true;
            // Close the context menu the first finger opened, if it is still open.
            for (Visual? v = _menuFrom; v is not null; v = v.GetVisualParent())
                if (v is Control { ContextMenu: { IsOpen: true } menu }) { menu.Close(); break; }
            _menuFrom = null;
            _began();
        }

        private void MenuAsked(object? sender, ContextRequestedEventArgs e)
        {
            // Swallowed while pinching and for a short while after.
            if (_pinched || DateTime.UtcNow - _pinchEnded < AfterPinch) { e.Handled = true; return; }

            // Only a single touch that is still down is remembered and captured.
            if (_first is not { } first) return;
            _menuFrom = e.Source as Control;
            // Capturing the finger to the area keeps its later moves and release on the area,
            // where the pinch is recognised.
            first.Capture(_area);
        }
    }

    // A pinch for another area: zoomBy gets the origin and the scale change since the previous event, and returns
    // whether it used them.
    public static void PinchesFreely(Control area, Func<Point, double, bool> zoomBy, Action? began = null)
    {
        double last = 1;
        area.GestureRecognizers.Add(new PinchGestureRecognizer());
        new Touches(area, () => began?.Invoke());

        area.AddHandler(InputElement.PinchEvent, (_, e) =>
        {
            if (e.Scale <= 0 || !double.IsFinite(e.Scale)) return;
            // The ratio to the previous scale is passed, e.g. scales 1.2 then 1.5 give 1.2 and
            // then 1.25; last advances even when zoomBy declines, so an unused change is not
            // offered again.
            e.Handled = zoomBy(e.ScaleOrigin, e.Scale / last);
            last = e.Scale;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Each pinch starts from a scale of 1, so last must start there as well.
        area.AddHandler(InputElement.PinchEndedEvent, (_, _) => last = 1, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private void ListenOn(TopLevel? window)
    {
        // The handler comes off the old TopLevel first, so a page moved between windows never
        // zooms from two of them.
        _keysFrom?.RemoveHandler(InputElement.KeyDownEvent, Key);
        _keysFrom = window;
        _keysFrom?.AddHandler(InputElement.KeyDownEvent, Key, RoutingStrategies.Tunnel);
    }

    private void Key(object? sender, KeyEventArgs e)
    {
        bool plus = e.Key is KeyCode.OemPlus or KeyCode.Add, back = e.Key is KeyCode.OemMinus or KeyCode.Subtract;
        // Only Ctrl alone is accepted, except that plus may also carry Shift, since on many
        // layouts that key needs Shift; keys typed into a TextBox are left to it.
        if (e.Source is TextBox || !_wanted() || e.KeyModifiers != KeyModifiers.Control
            && (!plus || e.KeyModifiers != (KeyModifiers.Control | KeyModifiers.Shift))) return;

        var home = e.Key is KeyCode.D0 or KeyCode.NumPad0;
        // For Ctrl+0 the step count comes from _home, which can be zero when the page is already
        // at its home zoom.
        var n = plus ? 1 : back ? -1 : home ? _home() : 0;

        // Ctrl+0 is taken even when it changes nothing.
        if (n != 0 || home)
        {
            e.Handled = true;
            _zoom(n);
        }
    }
}
