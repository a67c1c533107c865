using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Garmeza.Gui.Settings;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Math = System.Math;

namespace Garmeza.Gui.Views;

/// The scrolling of a page, two things that belong together.
///
/// The wheel glides: every notch only moves the heading, and the page follows over the next frames,
/// closing in on it, so the amount of a notch is unchanged but the page stays readable while it moves.
/// Where motion is turned off in the settings, the page goes straight there.
///
/// A press of the middle button over a page starts scrolling it continuously, faster the further the
/// pointer is from where it went down. Held and let go, it stops; clicked, it goes on until the next
/// press, Escape, the pointer leaving the window or the window losing focus.
public static class Scrolling
{
    [DllImport("user32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern bool SystemParametersInfo(uint action, uint param, out uint value, uint winIni);

    /// How far one wheel notch takes the page: windows' lines per notch, one line with context each, or
    /// a page less one line where windows scrolls by pages.
    public static double NotchDistance(double viewport)
    {
        // Three lines per notch is kept when the system setting cannot be read.
        uint notch = 3;
        // The out value counts lines per notch; a failed call leaves it untrusted, so it is reset
        // to three.
        if (!OperatingSystem.IsWindows() || !SystemParametersInfo(104, 0, out notch, 0))
            notch = 3;

        // all ones is the setting that makes windows scroll a page per notch instead of by lines.
        return notch == uint.MaxValue ? Math.Max(LineWithContext, viewport - LineWithContext)
            : Math.Clamp(notch, 1u, 100u) * LineWithContext;
    }

    /// <summary>
    /// Hooks wheel gliding and middle-button scrolling onto one window; call it once per window,
    /// since every call adds another set of handlers.
    /// </summary>
    public static void Smooth(TopLevel window)
    {
        // Tunnel routing sees the wheel before any control inside does, so the glide can claim the
        // turn first.
        window.AddHandler(InputElement.PointerWheelChangedEvent, OnWheel, RoutingStrategies.Tunnel);

        // One auto-scroll state per window; the handlers below share it.
        Auto auto = new(window);
        window.AddHandler(InputElement.PointerPressedEvent, auto.OnPressed, RoutingStrategies.Tunnel);
        window.AddHandler(InputElement.PointerReleasedEvent, auto.OnReleased, RoutingStrategies.Tunnel);
        window.AddHandler(InputElement.PointerMovedEvent, auto.OnMoved, RoutingStrategies.Tunnel);
        window.AddHandler(InputElement.KeyDownEvent, auto.OnKey, RoutingStrategies.Tunnel);

        // Leaving the window or losing focus ends scrolling, so it never runs on with no pointer
        // to steer it.
        window.PointerExited += (_, _) => auto.Stop();
        if (window is WindowBase sway)
            sway.Deactivated += (_, _) => auto.Stop();
    }

    /// A press let go sooner than this was a click, which leaves the scrolling going until the next
    /// press; one held longer stops it when let go.
    private static readonly TimeSpan Click = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Middle-button scrolling for one window. At most one page scrolls at a time, and that page
    /// being set is what makes it active.
    /// </summary>
    private sealed class Auto(TopLevel window)
    {
        private readonly TopLevel _window = window;

        private ScrollViewer? _scroller;

        /// <summary>
        /// Both points are in window coordinates. The speed comes from their vertical gap only.
        /// </summary>
        private Point _origin, _pointer;

        /// <summary>
        /// Stopwatch ticks: when the button went down, and when the first frame was asked for.
        /// </summary>
        private long _pressed, _asked;

        private TimeSpan? _last;

        public bool Active => _scroller != null;

        public void OnPressed(object? sender, PointerPressedEventArgs e)
        {
            // While scrolling, any press, of any button, ends it and is swallowed, so it does not
            // also click what is under the pointer.
            if (Active)
            {
                Stop();
                e.Handled = true;
                return;
            }

            // Only a middle press starts scrolling; every other press passes on untouched.
            if (e.GetCurrentPoint(_window).Properties.PointerUpdateKind != PointerUpdateKind.MiddleButtonPressed)
                return;

            // Nothing starts over a page with no room to scroll.
            if (Scrolling.ScrollerUnder(e.Source as Visual) is not { } scroller)
                return;

            _scroller = scroller;
            _origin = _pointer = e.GetPosition(_window);
            _pressed = _asked = Stopwatch.GetTimestamp();
            _last = null;
            // Set here so the release of this same press can tell a click from a hold.
            _held = true;

            _window.Cursor = new Cursor(StandardCursorType.SizeNorthSouth);
            _window.RequestAnimationFrame(Step);
            e.Handled = true;
        }

        private bool _held;

        public void OnReleased(object? sender, PointerReleasedEventArgs e)
        {
            // Only the release of the press that started the scrolling counts; later releases pass
            // through.
            if (!Active || !_held)
                return;

            _held = false;

            // Held this long it was not a click, and letting go is the end of it.
            TimeSpan held = TimeSpan.FromSeconds((double)(Stopwatch.GetTimestamp() - _pressed) / Stopwatch.Frequency);
            // A quick click leaves the scrolling running; only a hold longer than Click stops it
            // when let go.
            if (held > Click)
                Stop();

            e.Handled = true;
        }

        public void OnMoved(object? sender, PointerEventArgs e)
        {
            if (Active) _pointer = e.GetPosition(_window);
        }

        public void OnKey(object? sender, KeyEventArgs e)
        {
            if (!Active || e.Key != Key.Escape) return;
            Stop();
            e.Handled = true;
        }

        /// Every frame while scrolling. The speed grows with the distance from where the button went
        /// down, and the page stays still while the pointer is near that point.
        private void Step(TimeSpan now)
        {
            // A frame already asked for can still arrive after Stop; it then does nothing and asks
            // for no more.
            if (_scroller is null)
                return;

            // A page taken out of the tree stops the scrolling rather than writing offsets nobody
            // sees.
            if (!_scroller.IsAttachedToVisualTree())
            {
                Stop();
                return;
            }

            // The next frame is asked for only after this check passes, so a stopped scroll lets
            // the frame loop end.
            double elapsed = Scrolling.Since(ref _last, now, _asked);
            _window.RequestAnimationFrame(Step);

            double reach = _pointer.Y - _origin.Y;
            // Example: a pointer 58 px below the press gives 50 px beyond the 8 px still zone.
            double far = Math.Max(0, Math.Abs(reach) - ReducedMotion);  // the distance beyond the still zone
            if (far <= 0)
                return;

            // Those 50 px give 4.5 × 50 = 225 px a second downward; above the press the sign turns
            // it upward.
            double speed = Math.Sign(reach) * far * Speed;  // pixels a second
            // Never negative, so a page shorter than its viewport stays at 0.
            double room = Math.Max(0, _scroller.Extent.Height - _scroller.Viewport.Height);
            // At 60 frames a second, 225 px a second moves about 3.75 px per frame, held inside 0
            // and the room.
            double to = Math.Clamp(_scroller.Offset.Y + speed * elapsed, 0, room);
            _scroller.Offset = _scroller.Offset.WithY(to);
        }

        public void Stop()
        {
            // Already stopped; the cursor is left alone.
            if (_scroller is null && !_held)
                return;

            _scroller = null;
            _held = false;
            // The cursor goes back to default even when it was not the one this class set.
            _window.Cursor = Cursor.Default;
        }
    }

    /// One line of the wheel, with a little of the context around it.
    private const double LineWithContext = 200.0 / 6;

    /// The distance from the press within which the page stays still.
    private const double ReducedMotion = 8;

    /// Pixels a second for every pixel the pointer is beyond the still zone.
    private const double Speed = 4.5;

    /// The time in seconds in which a glide closes most of the way to its heading.
    private const double TimeConstant = 0.045;

    /// <summary>
    /// The wheel glide of one page. The offset written each frame is remembered so that a move from
    /// elsewhere can be noticed.
    /// </summary>
    private sealed class Glide(ScrollViewer scroller)
    {
        private readonly ScrollViewer _scroller = scroller;

        // Where the page is heading.
        private double _target;

        // Where the animation last put the page. Where the page reports something else, something else
        // has moved it meanwhile, and the animation stops rather than write over it.
        private double _written;

        // One animation per page at a time, so the turns in between run it instead of starting it again.
        private bool _running;

        private long _asked;

        private TimeSpan? _last;

        /// Moves what the animation remembers along with the page, while it runs.
        public void Shift(double by)
        {
            // With no glide under way there is nothing remembered to correct.
            if (!_running) return;
            _written += by;
            _target += by;
        }
        /// <summary>
        /// Sets a new heading for a turn. Returns false where the turn is left to a page further
        /// out.
        /// </summary>
        public bool Push(double delta, double room)
        {
            ScrollViewer scroller = _scroller;

            // Where the page has not got to yet counts, since counting only off the page itself arrived
            // short every notch whenever they came faster than the animation, which is every fast roll.
            double into = Scrolling.Aim(_running ? _target : scroller.Offset.Y, delta, room, NotchDistance(scroller.Viewport.Height));

            // Nothing to move: the turn is left to the page behind.
            if (Math.Abs(into - scroller.Offset.Y) < HalfAnReadableLine)
                return false;

            // The heading is replaced, not added to, because Aim already started from the old
            // heading.
            _target = into;

            // One animation per page at a time. The next notch only gives it another job.
            if (_running) return true;

            // Frames come from the window the page sits in, looked up again each time the glide
            // starts.
            TopLevel? tunnel = TopLevel.GetTopLevel(scroller);

            // A page with none would only jump again.
            if (tunnel is null) return false;

            _running = true;
            _asked = Stopwatch.GetTimestamp();
            _last = null;
            // Set from the page's real offset, so the first frame's check passes.
            _written = scroller.Offset.Y;
            tunnel.RequestAnimationFrame(Step);

            // From here the wheel only sets targets and the page moves where they take it.
            return true;
        }

        /// <summary>
        /// One frame of the glide. It ends the glide when arrived, when moved from elsewhere, or
        /// when out of the tree.
        /// </summary>
        private void Step(TimeSpan now)
        {
            if (!_running) return;
            double elapsed = Scrolling.Since(ref _last, now, _asked);

            // Something else moved the page by more than two pixels; the glide gives way rather
            // than pull it back.
            if (Math.Abs(_scroller.Offset.Y - _written) > PlantableTolerance)
            {
                _running = false;
                return;
            }

            // Example: 16 ms at a time constant of 0.045 s covers 1 − e^(−0.356) ≈ 30% of the gap.
            double at = Scrolling.Approach(_written, _target, elapsed);

            // Within half a pixel it snaps to the heading, so the exponential tail does not run
            // forever.
            if (Math.Abs(_target - at) < HalfAnReadableLine)
            {
                at = _target;
                _running = false;
            }
            else if (TopLevel.GetTopLevel(_scroller) is { } tunnel)
                tunnel.RequestAnimationFrame(Step);
            else
                _running = false;

            // Recorded before the page is set, so the next frame compares against exactly what was
            // written.
            _written = at;
            _scroller.Offset = _scroller.Offset.WithY(at);
        }
    }

    /// Kept weakly, so a glide goes with its page.
    private static readonly ConditionalWeakTable<ScrollViewer, Glide> Glides = new();

    /// <summary>
    /// The innermost scrolling page that holds the source. One with half a pixel of room or less
    /// counts as nothing to scroll.
    /// </summary>
    private static ScrollViewer? ScrollerUnder(Visual? source)
    {
        for (Visual? at = source; at is not null; at = at.GetVisualParent())
        {
            // One with nothing to scroll is passed over.
            if (at is ScrollViewer scroller && scroller.Extent.Height - scroller.Viewport.Height > 0.5)
                return scroller;
        }

        return null;
    }

    private static void OnWheel(object? sender, PointerWheelEventArgs e)
    {
        // Turns with a modifier key, such as zoom or sideways, are left to the controls.
        if (e.KeyModifiers != KeyModifiers.None || e.Delta.Y == 0) return;

        for (Visual? at = e.Source as Visual; at is not null; at = at.GetVisualParent())
        {
            if (at is not ScrollViewer scroller)
                continue;

            double room = scroller.Extent.Height - scroller.Viewport.Height;
            // Pages with nothing to scroll are passed over for the one outside.
            if (room <= 0.5) continue;

            if (!Motion.Enabled)
            {
                // Straight to where the turn points.
                double to = Scrolling.Aim(scroller.Offset.Y, e.Delta.Y, room, NotchDistance(scroller.Viewport.Height));
                // A page already at its end in this direction passes the turn outward.
                if (Math.Abs(to - scroller.Offset.Y) < HalfAnReadableLine) continue;

                scroller.Offset = scroller.Offset.WithY(to);
                e.Handled = true;
                return;
            }

            // One glide per page, so a turn that comes while one runs is added to it.
            if (Glides.GetValue(scroller, s => new Glide(s)).Push(e.Delta.Y, room))
            {
                e.Handled = true;
                return;
            }

            // What did not take the turn above goes on to the page behind it.
        }
    }

    /// Closer than half a pixel is there; a page found further than two pixels from where the animation
    /// left it has been moved by something else.
    private const double HalfAnReadableLine = 0.5, PlantableTolerance = 2;

    /// Seconds since the last frame, off the frame clock; for the first frame, off the time the frame
    /// was asked for. Capped, so a stall does not arrive in one jump.
    private static double Since(ref TimeSpan? last, TimeSpan now, long asked)
    {
        // The first frame has no previous frame time, so it measures from the request on the
        // stopwatch instead.
        double elapsed = last is { } reported ? (now - reported).TotalSeconds : (Stopwatch.GetTimestamp() - asked) / (double)Stopwatch.Frequency;
        last = now;
        // A one-second stall counts as 0.1 s, and a clock going back counts as 0.
        return Math.Clamp(elapsed, 0, 0.1);
    }

    /// Where a turn takes the heading, held to what the page has room for.
    public static double Aim(double heading, double delta, double room, double notch)
        => Math.Clamp(heading - delta * notch, 0, Math.Max(room, 0));

    /// Moves from where the page is towards the target, closing in exponentially with the time passed.
    public static double Approach(double current, double target, double elapsed)
        => current + (target - current) * Math.Clamp(1 - Math.Exp(-Math.Max(elapsed, 0) / TimeConstant), 0, 1);

    /// Moves a glide under way along with content that moved the page by the given amount.
    public static void Shift(ScrollViewer scroller, double by)
    {
        // Only a page that has glided has an entry; any other is left alone.
        if (Glides.TryGetValue(scroller, out Glide? glide))
            glide.Shift(by);
    }
}
