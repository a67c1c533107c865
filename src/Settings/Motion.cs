using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Styling;

namespace Garmeza.Gui.Settings;

/// <summary>
/// How much the window moves. Your own setting and the system's setting
/// combine, and each is read on its own, so turning the Windows setting on
/// later is picked up by the next recheck.
/// </summary>
public static class Motion
{
    public static bool Enabled { get; private set; } = true;
    private static bool _wanted = true;
    private static bool _windows = true;

    public static readonly TimeSpan Quick = TimeSpan.FromMilliseconds(120);
    public static readonly TimeSpan Normal = TimeSpan.FromMilliseconds(180);
    /// <summary>How long the window takes to widen or narrow, in milliseconds.</summary>
    public const double Widen = 180;

    /// <summary>
    /// Raised when Enabled changes.
    /// </summary>
    public static event Action? Changed;

    /// <summary>
    /// One easing for everything that moves, so switching it is one number
    /// away rather than five edits.
    /// </summary>
    public static Easing Ease => new CubicEaseOut();

    /// <summary>
    /// Read the setting and settle. Reapplying the same value fires nothing,
    /// so it is safe to call on every loaded value.
    /// </summary>
    public static void Use(string setting)
    {
        // Only the word false, in any case and with spaces around it, turns motion off; an empty
        // or unknown reading keeps it on.
        _wanted = !setting.Trim().Equals("false", StringComparison.OrdinalIgnoreCase);
        _windows = WindowsAnimates();
        Settle();
    }

    /// <summary>
    /// Ask Windows again. It is not asked every frame, and a setting that
    /// changes is heard about when it changes, which is now.
    /// </summary>
    public static void Recheck()
    {
        _windows = WindowsAnimates();
        Settle();
    }

    private static void Settle()
    {
        // Both must agree: either the user's choice or the Windows setting alone is enough to
        // switch motion off.
        bool next = _wanted && _windows;
        // Firing only on a real change is what lets Use be called for every loaded value without
        // listeners redoing work.
        if (next == Enabled)
            return;
        Enabled = next;
        Changed?.Invoke();
    }

    private static bool? _windowsForTest;

    /// <summary>
    /// Test only. A value here stands in for the Windows setting.
    /// </summary>
    public static bool? WindowsForTest => _windowsForTest;

    internal static bool WindowsAnimates()
    {
        if (WindowsForTest is bool fake)
            return fake;
        try
        {
            // A failed call leaves the value unread, so it counts as animating; only a successful
            // read of zero turns motion off.
            return !SystemParametersInfoW(
                SPI_GETCLIENTAREAANIMATION,
                0,
                out int value,
                0) || value != 0;
        }
        catch (Exception)
        {
            // Any failure to ask, such as the library being absent on another platform, leaves
            // motion on rather than stopping it.
            return true;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW")]
    private static extern bool SystemParametersInfoW(uint action, uint param, out int value, uint ini);

    private const uint SPI_GETCLIENTAREAANIMATION = 0x1042;

    /// <summary>
    /// Until when the window is moving on its own.
    /// </summary>
    private static long _slidingUntil;

    /// <summary>
    /// Say the window is moving on its own for this long.
    /// </summary>
    public static void Sliding(TimeSpan time) =>
        _slidingUntil = Math.Max(_slidingUntil,
            Environment.TickCount64 + (long)Math.Ceiling(time.TotalMilliseconds));

    /// <summary>
    /// How long the window still moves on its own, for a held press
    /// to wait out before it starts again.
    /// </summary>
    public static long SlidingLeft => Math.Max(0, _slidingUntil - Environment.TickCount64);

    /// <summary>
    /// For a control, not the window. Does nothing with motion off, where the
    /// control must already be at rest. A rise of 0 fades alone.
    /// </summary>
    public static async Task Arrive(
        Visual control, double rise = 0, CancellationToken cancel = default,
        TimeSpan? duration = null)
    {
        if (!Enabled)
            return;
        TimeSpan length = duration ?? Normal;
        var fade = Once(Visual.OpacityProperty, 0.0, 1.0, length);
        try
        {
            // A rise of 0 runs the fade alone and never touches RenderTransform, so a transform
            // the control already has survives.
            if (rise == 0)
            {
                await fade.RunAsync(control, cancel);
                return;
            }
            // The transform is cleared once the animation ends, however it ends.
            var shift = new TranslateTransform();
            control.RenderTransform = shift;
            try
            {
                await Task.WhenAll(
                    fade.RunAsync(control, cancel),
                    Once(TranslateTransform.YProperty, rise, 0.0, length)
                        .RunAsync(control, cancel));
            }
            finally
            {
                // Clearing here also removes any transform the control held before the arrival
                // started.
                control.RenderTransform = null;
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// How long a sheet waits for what it shows to be drawn before it starts
    /// to rise.
    /// </summary>
    public static readonly TimeSpan DrawnWait = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// A sheet is the window's page turning, so it arrives as one motion.
    /// It is held at nothing, then moves up while it fades in, on the
    /// window's frame clock rather than two animations.
    /// <paramref name="drawn"/> is waited on first, capped at DrawnWait, so
    /// a sheet that never reports cannot hold its own arrival back forever.
    /// </summary>
    public static async Task ArriveDrawn(
        Visual control, double rise, Task? drawn, CancellationToken cancel = default)
    {
        if (!Enabled)
            return;
        var top = TopLevel.GetTopLevel(control);
        if (top == null)
        {
            await Arrive(control, rise, cancel);
            return;
        }
        // Held at animation priority, so the control stays invisible while the wait runs, yet its
        // own local opacity is left as it was.
        IDisposable? held = control.SetValue(Visual.OpacityProperty, 0.0, BindingPriority.Animation);
        TranslateTransform? slide = null;
        try
        {
            var stop = new TaskCompletionSource();
            using CancellationTokenRegistration _ = cancel.Register(() => stop.TrySetResult());
            // An already finished or absent task skips the wait, so the sheet starts on the next
            // frame.
            if (drawn is { IsCompleted: false })
                // The control's own cancel stops the wait if the control
                // leaves before what it shows is drawn.
                await Task.WhenAny(drawn, Task.Delay(DrawnWait), stop.Task);
            // A cancel during the wait leaves before any transform is set; the finally still
            // releases the held opacity.
            if (cancel.IsCancellationRequested)
                return;
            if (rise != 0)
            {
                slide = new TranslateTransform(0, rise);
                control.RenderTransform = slide;
            }
            // The first frame starts the clock, and each one after moves the
            // sheet on by the time that passed. A clock that stops advancing
            // is capped by the frame count, and a canceled wait stops at once.
            var done = new TaskCompletionSource();
            int frames = 0;
            TimeSpan? last = null;
            double way = 0;

            void Frame(TimeSpan now)
            {
                if (cancel.IsCancellationRequested)
                {
                    done.TrySetResult();
                    return;
                }
                frames++;
                // A frame whose time did not move on adds nothing, so the first frame only starts
                // the clock and the sheet stays at nothing.
                if (last is TimeSpan before && now > before)
                    way += (now - before).TotalMilliseconds;
                last = now;
                // Progress is elapsed over Normal, capped at 1; at 90 ms of 180 the linear value
                // is 0.5 before easing.
                double eased = Ease.Ease(Math.Min(1, way / Normal.TotalMilliseconds));
                // The previous hold is released before the next is set, so only one
                // animation-priority value is ever held at a time.
                held?.Dispose();
                held = control.SetValue(Visual.OpacityProperty, eased, BindingPriority.Animation);
                if (slide != null)
                    slide.Y = rise * (1 - eased);
                // 240 frames is the cap for a clock that stops advancing, so done is still set and
                // the await ends.
                if (way < Normal.TotalMilliseconds && frames < 240)
                    top.RequestAnimationFrame(Frame);
                else
                    done.TrySetResult();
            }

            top.RequestAnimationFrame(Frame);
            // Cancel ends the await at once even when no more frames arrive, such as when the
            // window is closed.
            await Task.WhenAny(done.Task, stop.Task);
        }
        finally
        {
            held?.Dispose();
            // Only when the transform is still the one put there here.
            if (slide != null && ReferenceEquals(control.RenderTransform, slide))
                control.RenderTransform = null;
        }
    }

    /// <summary>
    /// Leave is the opposite gesture and is not decorative, so with motion off
    /// the control goes straight rather than holding an opacity the next
    /// arrival would stand up on.
    /// </summary>
    public static async Task Leave(Visual control, CancellationToken cancel = default)
    {
        // Set before the check, so with motion off the control is already gone; with motion on the
        // fade runs over it from 1.
        control.Opacity = 0;
        if (!Enabled)
            return;
        try
        {
            await Once(Visual.OpacityProperty, 1.0, 0.0, Normal).RunAsync(control, cancel);
        }
        catch (OperationCanceledException) { }
    }

    private static Animation Once(
        AvaloniaProperty property, object from, object to, TimeSpan duration)
    {
        var animation = new Animation
        {
            Duration = duration,
            Easing = Ease,
            FillMode = FillMode.None
        };
        animation.Children.Add(new KeyFrame
        {
            Cue = new Cue(0.0),
            Setters = { new Setter(property, from) }
        });
        animation.Children.Add(new KeyFrame
        {
            Cue = new Cue(1.0),
            Setters = { new Setter(property, to) }
        });
        return animation;
    }

    /// <summary>
    /// A transition for the property, which a setting that has switched
    /// motion off turns off. Null means none.
    /// </summary>
    public static Transitions? On(AvaloniaProperty property, TimeSpan? duration = null)
    {
        // A null result clears a control's transitions when it is assigned, so switching motion
        // off takes effect on next assignment.
        if (!Enabled)
            return null;
        return [For(property, duration ?? Normal)];
    }

    /// <summary>
    /// A control becoming wider or taller the moment it is shown
    /// runs its width transition from the zero width it made its measurement
    /// with, so the transform is what changes instead.
    /// </summary>
    public static Transitions? Grow()
    {
        if (!Enabled)
            return null;
        return
        [
            // Linear, because a grow that is a different speed in each part
            // grows at different speeds across its own size.
            new TransformOperationsTransition
            {
                Property = Visual.RenderTransformProperty,
                Duration = Quick,
                Easing = new LinearEasing()
            }
        ];
    }

    public static Transitions? On(
        AvaloniaProperty first, AvaloniaProperty second, TimeSpan? duration = null)
    {
        if (!Enabled)
            return null;
        var lasting = duration ?? Normal;
        return [For(first, lasting), For(second, lasting)];
    }

    private static ITransition For(AvaloniaProperty property, TimeSpan duration)
    {
        // The kind is chosen by the property's type; anything that is not a
        // number, a thickness or a brush gets a transform transition.
        ITransition made = property.PropertyType switch
        {
            Type type when type == typeof(double) => new DoubleTransition(),
            Type type when type == typeof(Thickness) => new ThicknessTransition(),
            Type type when typeof(IBrush).IsAssignableFrom(type) => new BrushTransition(),
            _ => new TransformOperationsTransition()
        };
        if (made is DoubleTransition sized)
        { sized.Property = property; sized.Duration = duration; sized.Easing = Ease; }
        else if (made is ThicknessTransition spaced)
        { spaced.Property = property; spaced.Duration = duration; spaced.Easing = Ease; }
        else if (made is BrushTransition coloured)
        { coloured.Property = property; coloured.Duration = duration; coloured.Easing = Ease; }
        else if (made is TransformOperationsTransition moved)
        { moved.Property = property; moved.Duration = duration; moved.Easing = Ease; }
        return made;
    }

    /// <summary>
    /// A move as transform operations, so a transition can ease between
    /// readings. An offset that is not finite counts as zero.
    /// </summary>
    public static TransformOperations Shift(double x, double y)
    {
        var plan = TransformOperations.CreateBuilder(1);
        // A NaN or infinite offset would corrupt the transition, so it is replaced by 0.
        plan.AppendTranslate(double.IsFinite(x) ? x : 0, double.IsFinite(y) ? y : 0);
        return plan.Build();
    }
}
