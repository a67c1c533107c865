/*
 * Fades scroll-bar thumbs out when a bar is at rest and back in when it scrolls, is pointed at or
 * is dragged, and keeps thumbs aligned to device pixels. Everywhere registers class handlers once;
 * they send bounds changes to the pixel fitters and send value, pointer and drag events to a
 * per-bar Still, whose DispatcherTimer hides the thumb after Linger. Per-bar state is kept in
 * ConditionalWeakTables, so it lasts only as long as the bar. MoveQuietly scrolls without waking a
 * bar. Grow clips a hole in a vertical bar wherever a scaled-up picture overlaps it, and redraws
 * the clip on scroll and on animation frames.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Rendering;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Garmeza.Gui.Views;

public static class ScrollBars
{
    private static bool _hooked;
    public static void Everywhere()
    {
        // Class handlers apply to every instance, so a second call would register each one again;
        // the flag limits this to one registration.
        if (_hooked) return;
        _hooked = true;
        Thumb.BoundsProperty.Changed.AddClassHandler<Thumb>((thumb, _) => KeepInLane(thumb));
        Track.BoundsProperty.Changed.AddClassHandler<Track>((track, _) =>
        {
            if (track.Thumb is { } thumb) KeepInLane(thumb);
        });
        ScrollBar.BoundsProperty.Changed.AddClassHandler<ScrollBar>(
            (bar, _) => FitThumb(bar));
        // Making the Still as soon as the template is applied hides a fresh thumb from the start,
        // because a new Still has Shown false.
        ScrollBar.TemplateAppliedEvent.AddClassHandler<ScrollBar>(
            (bar, _) => StillOf(bar), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
        Thumb.BoundsProperty.Changed.AddClassHandler<Thumb>((thumb, _) =>
        {
            if (thumb.TemplatedParent is ScrollBar bar) StillOf(bar);
        });
        // A vertical bar whose scroller has a quiet move pending swallows one value change. The
        // record is removed on the first change either way, and only a value within half a pixel
        // of the expected offset skips Wake: after MoveQuietly(s, 300), a change to 300.2 stays
        // quiet, but 310 wakes the bar.
        RangeBase.ValueProperty.Changed.AddClassHandler<ScrollBar>((bar, change) =>
        {
            if (bar.Orientation == Orientation.Vertical
                && (((StyledElement)bar).TemplatedParent
                   ?? bar.FindAncestorOfType<ScrollViewer>()) is ScrollViewer scroller
                && Quiet.TryGetValue(scroller, out var expected))
            {
                Quiet.Remove(scroller);
                if (change.NewValue is double moved
                    && System.Math.Abs(moved - expected.Value) < 0.5) return;
            }
            Wake(bar);
        });
        // The true argument also runs these handlers for events already marked handled, so pointer
        // and drag state still reaches the Still.
        ScrollBar.PointerEnteredEvent.AddClassHandler<ScrollBar>(
            (bar, _) => Point(bar, true), RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        ScrollBar.PointerExitedEvent.AddClassHandler<ScrollBar>(
            (bar, _) => Point(bar, false), RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        Thumb.DragStartedEvent.AddClassHandler<ScrollBar>(
            (bar, _) => Hold(bar, true), RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        Thumb.DragCompletedEvent.AddClassHandler<ScrollBar>(
            (bar, _) => Hold(bar, false), RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
    }

    /// <summary>
    /// How long a bar stays shown after its last wake before the timer hides it.
    /// </summary>
    public static TimeSpan Linger { get; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Everything shown inside this list fades — its own bar and any scroller
    /// nested in it.
    /// </summary>
    private static readonly ConditionalWeakTable<Visual, object> FadingLists = new();
    /// <summary>
    /// Makes vertical bars at or under list in the visual tree fade; the table is weak, so the
    /// registration ends with the list.
    /// </summary>
    public static void FadeAtRest(Visual list) => FadingLists.AddOrUpdate(list, list);
    /// <summary>
    /// Horizontal bars fade anywhere, while a vertical bar fades only if it or a visual ancestor
    /// was passed to FadeAtRest.
    /// </summary>
    private static bool FadesHere(ScrollBar bar)
    {
        if (bar.Orientation != Orientation.Vertical) return true;
        for (Visual? applied = bar; applied != null; applied = applied.GetVisualParent())
            if (FadingLists.TryGetValue(applied, out _)) return true;
        return false;
    }

    /// <summary>
    /// Read once at type initialisation: fading is off only when the accessibility setting says
    /// scroll bars stay shown.
    /// </summary>
    public static bool Fades { get; } = !AlwaysShown();

    /// <summary>
    /// Scrolls without waking the bar: the value change this write causes is
    /// expected and passes by quietly.
    /// </summary>
    public static void MoveQuietly(ScrollViewer scroller, double y)
    {
        // The expected offset is stored before the write, so the value handler finds it when the
        // write's change arrives.
        if (Fades) Quiet.AddOrUpdate(scroller, new StrongBox<double>(y));
        scroller.Offset = new Vector(scroller.Offset.X, y);
    }

    private static bool AlwaysShown()
    {
        try
        {
            // A missing key, a non-integer value or any failure to read counts as not always
            // shown, so fading stays on.
            using var key = Microsoft.Win32.Registry.CurrentUser
                .OpenSubKey(@"Control Panel\Accessibility");
            return key?.GetValue("DynamicScrollbars") is int setting && setting == 0;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Offset each scroller should report after MoveQuietly, cleared by the next vertical value
    /// change.
    /// </summary>
    private static readonly
        ConditionalWeakTable<ScrollViewer, StrongBox<double>> Quiet = new();

    private static readonly
        ConditionalWeakTable<ScrollBar, Still> Stills = new();

    private static Still? StillOf(ScrollBar bar)
    {
        if (!Fades) return null;
        // A bar that doesn't fade may still have a thumb dimmed earlier. It is set back to full
        // opacity at once, with its transitions removed so it doesn't animate.
        if (!FadesHere(bar))
        {
            if (bar.GetVisualDescendants().OfType<Thumb>().FirstOrDefault() is
                    { Opacity: < 1 } leftBehindDim)
            {
                leftBehindDim.Transitions = null;
                leftBehindDim.Opacity = 1;
            }
            return null;
        }
        // The tick and detach handlers are attached only when the Still is made. Detaching clears
        // Over and Held, so a bar removed mid-hover or mid-drag isn't kept shown.
        var still = Stills.GetValue(bar, made =>
        {
            var one = new Still();
            one.Timer.Tick += (_, _) => Settle(made, one);
            made.DetachedFromVisualTree += (_, _) => one.Over = one.Held = false;
            return one;
        });
        var thumb = bar.GetVisualDescendants().OfType<Thumb>().FirstOrDefault();
        // A new template brings a new Thumb, which takes the current shown state directly so it
        // matches the bar.
        if (thumb != null && thumb != still.Thumb)
        {
            still.Thumb = thumb;
            thumb.Opacity = still.Shown ? 1 : 0;
        }
        return still;
    }

    /// <summary>
    /// Shows the thumb and restarts the countdown. While the pointer is over the bar or the thumb
    /// is held, no countdown runs until Point or Hold clears the flag and calls Wake again.
    /// </summary>
    private static void Wake(ScrollBar bar)
    {
        var still = StillOf(bar);
        if (still == null) return;
        still.Timer.Stop();
        Show(still, true);
        if (!still.Held && !still.Over)
        {
            still.Timer.Interval = Linger;
            still.Timer.Start();
        }
    }

    /// <summary>
    /// Leaving the bar calls Wake with Over false, which starts the Linger countdown.
    /// </summary>
    private static void Point(ScrollBar bar, bool over)
    {
        if (StillOf(bar) is not { } still) return;
        still.Over = over;
        Wake(bar);
    }

    private static void Hold(ScrollBar bar, bool held)
    {
        if (StillOf(bar) is not { } still) return;
        still.Held = held;
        Wake(bar);
    }

    /// <summary>
    /// Runs on the timer's tick; the timer repeats, so it is stopped first. A bar still pointed at
    /// or held stays shown. StillOf picks up any newer thumb before hiding.
    /// </summary>
    private static void Settle(ScrollBar bar, Still still)
    {
        still.Timer.Stop();
        if (!still.Held && !still.Over)
        {
            StillOf(bar);
            Show(still, false);
        }
    }

    /// <summary>
    /// Shown is updated even with no thumb yet. The shared transition goes on the thumb only when
    /// motion is enabled, otherwise the change is instant. Duration is set before the opacity
    /// write: 100 ms to show, 300 ms to hide.
    /// </summary>
    private static void Show(Still still, bool shown)
    {
        if (still.Shown == shown) return;
        still.Shown = shown;
        if (still.Thumb is not { } thumb) return;
        var fading = Garmeza.Gui.Settings.Motion.Enabled ? still.Fading : null;
        if (thumb.Transitions != fading) thumb.Transitions = fading;
        still.Fade.Duration = TimeSpan.FromMilliseconds(shown ? 100 : 300);
        thumb.Opacity = shown ? 1 : 0;
    }

    /// <summary>
    /// What a room of <paramref name="room"/> logical pixels buys this Thumb,
    /// kept to the screen's pixel: an odd difference of physical pixels has no
    /// center, and the Thumb settles half a pixel off one way or the other.
    /// </summary>
    public static double Lane(double room, Visual at)
    {
        // Room of 12.01 or less is returned as is, floored at zero, with no pixel fitting.
        if (room <= 12.01) return Math.Max(0, room);
        double scale = TopLevel.GetTopLevel(at)?.RenderScaling ?? 1;
        // Room a few hundredths of a pixel over the design 24 reads the same
        // as having exactly 24.
        double physical = Math.Floor(Math.Min(room, 24) * scale + 0.01);
        double thumb = Math.Round(12 * scale);
        // An odd device-pixel gap between room and thumb costs the room one device pixel. Room 24
        // at scale 1.25 gives 30 against 15, which is odd, so 29, returning 23.2. At scale 1.5 it
        // is 36 against 18 and returns 24.
        if ((physical - thumb) % 2 != 0) physical--;
        // Never narrower than the thumb's own device width.
        return Math.Max(thumb, physical) / scale;
    }

    /// <summary>
    /// The Thumb's Width, kept to the screen's pixel: where the bar and the
    /// thumb would differ by an odd number of device pixels, the thumb is made
    /// a device pixel narrower so it sits centered.
    /// </summary>
    private static void FitThumb(ScrollBar bar)
    {
        // At scale 1, a 16-pixel bar gives full 16 and odd 6, an even gap, so any set Width is
        // cleared. A 17-pixel bar gives an odd gap, and the thumb gets Width 5.
        if (bar.Orientation == Orientation.Vertical && !(bar.Bounds.Width <= 0)
            && bar.GetVisualDescendants().OfType<Thumb>().FirstOrDefault() is { } thumb)
        {
            double scale = TopLevel.GetTopLevel(bar)?.RenderScaling ?? 1;
            double full = Math.Round(bar.Bounds.Width * scale);
            double odd = Math.Round(8 * scale) - 2;
            if ((full - odd) % 2 == 0)
            {
                // Width is written or cleared only when it would change, which avoids a needless
                // write on every bounds change.
                if (thumb.IsSet(Layoutable.WidthProperty))
                    thumb.ClearValue(Layoutable.WidthProperty);
            }
            else
            {
                double fit = (odd - 1) / scale;
                if (Math.Abs(thumb.Width - fit) > 0.001) thumb.Width = fit;
            }
        }
    }

    /// <summary>
    /// A Thumb that hangs past the bottom of its vertical Track by less than a
    /// device pixel and a half is moved back into the lane.
    /// </summary>
    private static void KeepInLane(Thumb thumb)
    {
        if (thumb.GetVisualParent() is not Track bar || bar.Orientation != Orientation.Vertical) return;
        // How far the thumb's bottom hangs below the track, in logical pixels.
        double rest = thumb.Bounds.Bottom - bar.Bounds.Height;
        double scale = TopLevel.GetTopLevel(thumb)?.RenderScaling ?? 1;
        // Only an overhang above 0.01 and under 1.5 device pixels is pulled up: 0.8 at scale 1.25
        // is 1 device pixel and gives translateY(-0.8px). Otherwise a transform set here earlier
        // is cleared. Invariant culture keeps the decimal point the parser reads.
        if (rest > 0.01 && rest * scale < 1.5)
            thumb.RenderTransform = TransformOperations.Parse(string.Create(
                CultureInfo.InvariantCulture, $"translateY({-rest}px)"));
        else if (thumb.IsSet(Visual.RenderTransformProperty))
            thumb.ClearValue(Visual.RenderTransformProperty);
    }

    /// <summary>The cut and follow a drawing left under: nothing watches a
    /// scrolled page with these unless something grew.</summary>
    private sealed class Cut
    {
        /// <summary>
        /// Stopwatch timestamp until which frames keep redrawing and shrunk pictures stay listed.
        /// </summary>
        public long Until;
        /// <summary>
        /// Framing means a frame loop is running; Following means ScrollChanged is hooked, once per
        /// bar and never unhooked.
        /// </summary>
        public bool Framing, Following;
        /// <summary>
        /// Weak, so a listed picture can still be collected; Draw drops dead entries.
        /// </summary>
        public readonly List<WeakReference<Visual>> Pictures = new();
    }

    private static readonly ConditionalWeakTable<ScrollBar, Cut> Cuts = new();
    /// <summary>
    /// Half a second in Stopwatch ticks.
    /// </summary>
    private static readonly long Moving = Stopwatch.Frequency / 2;

    /// <summary>Swells a picture and has the bar torn out where it
    /// overlaps it.</summary>
    public static void Grow(Visual picture, bool grown)
    {
        // The scale is always set. The cut only follows for a picture inside a scroller that has
        // its own vertical bar within a top level.
        picture.RenderTransform = TransformOperations.Parse(
            grown ? "scale(1.05)" : "scale(1)");
        if (picture.FindAncestorOfType<ScrollViewer>() is not { } scroller
            || BarOf(scroller) is not { } bar || TopLevel.GetTopLevel(bar) is not { } top)
            return;
        var cut = Cuts.GetValue(bar, _ => new Cut());
        if (!cut.Pictures.Any(one => one.TryGetTarget(out var live) && live == picture))
        {
            // Only a growing picture that would reach onto the bar is kept.
            if (!grown || Grown(picture, bar, 1.05) is not { } bigger
                || !bigger.Intersects(new Rect(bar.Bounds.Size)))
                return;
            cut.Pictures.Add(new WeakReference<Visual>(picture));
        }
        // Each call pushes the deadline half a second further on.
        cut.Until = Stopwatch.GetTimestamp() + Moving;
        if (!cut.Following)
        {
            cut.Following = true;
            // Scrolling moves pictures under the bar, so the cut is redrawn on scroll as well as
            // on frames.
            scroller.ScrollChanged += (_, _) => Draw(bar, cut);
        }
        if (!cut.Framing)
        {
            cut.Framing = true;
            // Redraws every frame until the deadline, then clears Framing so a later Grow starts a
            // new loop.
            void next(TimeSpan _)
            {
                Draw(bar, cut);
                if (Stopwatch.GetTimestamp() < cut.Until) top.RequestAnimationFrame(next);
                else cut.Framing = false;
            }
            top.RequestAnimationFrame(next);
        }
    }

    /// <summary>
    /// Skips bars of nested scrollers by requiring the scroller as templated parent.
    /// </summary>
    private static ScrollBar? BarOf(ScrollViewer scroller)
        => scroller.GetVisualDescendants().OfType<ScrollBar>().FirstOrDefault(
            one => one.Orientation == Orientation.Vertical
                && ((StyledElement)one).TemplatedParent == scroller);

    /// <summary>
    /// Clip becomes the bar's rectangle minus a rounded hole for each listed picture that is scaled
    /// above 1.0005, attached, visible and overlapping the bar.
    /// </summary>
    private static void Draw(ScrollBar bar, Cut cut)
    {
        var wide = new Rect(bar.Bounds.Size);
        Geometry? around = null;
        // Iterates a copy because entries are removed along the way.
        foreach (var one in cut.Pictures.ToList())
        {
            if (!one.TryGetTarget(out var picture)) { cut.Pictures.Remove(one); continue; }
            double scale = picture.RenderTransform?.Value.M11 ?? 1;
            // A picture at rest or hidden cuts nothing. It stays listed until the deadline, so a
            // quick regrow skips Grow's overlap test, but a detached one is dropped at once.
            if (scale <= 1.0005 || picture.GetVisualParent() == null || !picture.IsEffectivelyVisible)
            {
                if (Stopwatch.GetTimestamp() >= cut.Until || picture.GetVisualParent() == null)
                    cut.Pictures.Remove(one);
                continue;
            }
            if (Grown(picture, bar, scale) is not { } grown || !grown.Intersects(wide)) continue;
            // The corner radius grows with the scale: 4.2 at 1.05.
            var hole = Rounded(grown, 4 * scale);
            around = around == null ? hole
                : new CombinedGeometry(GeometryCombineMode.Union, around, hole);
        }
        var torn = around == null ? null : new CombinedGeometry(
            GeometryCombineMode.Exclude, new RectangleGeometry(wide), around);
        // With no holes, Clip is cleared only if one is set, so no write happens every frame.
        if (torn != null || bar.Clip != null) bar.Clip = torn;
    }

    /// <summary>The picture as the bar has it this frame: its own bounds
    /// scaled about their center, in the bar's coordinates.</summary>
    private static Rect? Grown(Visual picture, Visual bar, double scale)
    {
        // Bounds are in parent coordinates, so the scaled box is centred there and its top-left
        // carried into the bar's coordinates. Bounds 100×80 at (0,0) scaled 1.05 give a 105×84 box
        // from (-2.5,-2). Null when detached or TranslatePoint finds no path.
        if (picture.GetVisualParent() is not { } parent) return null;
        var size = picture.Bounds.Size * scale;
        var corner = picture.Bounds.Center;
        if (parent.TranslatePoint(
            new Point(corner.X - size.Width / 2, corner.Y - size.Height / 2), bar)
            is not { } at) return null;
        return new Rect(at, size);
    }

    /// <summary>A box with its corners rounded by quarters of a circle.</summary>
    private static Geometry Rounded(Rect box, double radius)
    {
        // Traces clockwise from the top edge; each side ends where a quarter arc starts, and the
        // filled figure closes at its start.
        var round = new StreamGeometry();
        using var path = round.Open();
        var quarter = new Size(radius, radius);
        path.BeginFigure(new Point(box.Left + radius, box.Top), true);
        path.LineTo(new Point(box.Right - radius, box.Top), true);
        path.ArcTo(new Point(box.Right, box.Top + radius), quarter, 0, false, SweepDirection.Clockwise, true);
        path.LineTo(new Point(box.Right, box.Bottom - radius), true);
        path.ArcTo(new Point(box.Right - radius, box.Bottom), quarter, 0, false, SweepDirection.Clockwise, true);
        path.LineTo(new Point(box.Left + radius, box.Bottom), true);
        path.ArcTo(new Point(box.Left, box.Bottom - radius), quarter, 0, false, SweepDirection.Clockwise, true);
        path.LineTo(new Point(box.Left, box.Top + radius), true);
        path.ArcTo(new Point(box.Left + radius, box.Top), quarter, 0, false, SweepDirection.Clockwise, true);
        path.EndFigure(true);
        return round;
    }

    /// <summary>
    /// Held while the thumb is dragged, Over while the pointer is on the bar, Shown for the state
    /// last applied; Thumb is the part being faded.
    /// </summary>
    private sealed class Still
    {
        public Thumb? Thumb;
        /// <summary>
        /// One opacity transition per bar whose duration Show changes; Fading wraps it so it can be
        /// put on and taken off the thumb.
        /// </summary>
        public readonly DoubleTransition Fade;
        public readonly Transitions Fading;
        public readonly DispatcherTimer Timer = new();
        public bool Held, Over, Shown;

        public Still()
        {
            Fade = new DoubleTransition
            {
                Property = Visual.OpacityProperty,
                Easing = Garmeza.Gui.Settings.Motion.Ease
            };
            Fading = new Transitions { Fade };
        }
    }
}
