using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Diagnostics;

namespace Garmeza.Gui.Views;

/// <summary>Shows a tip the moment its control is pressed when the viewer is holding the button at the time.</summary>
/// <remarks>Avalonia takes a tip down the instant the pointer is pressed. When the press then changes the pressed
/// control's tip, this puts it back: at once when a tip was already up or the control asks for no delay, and
/// otherwise after the tip's usual delay, provided the pointer is still over the control. No tip is put back
/// when another popup, such as a menu, opened during the press.</remarks>
public static class PressedTips
{
    /// <summary>How long after the viewer lets go a change to the pressed control's tip still counts as answering
    /// the press.</summary>
    private static readonly TimeSpan Soon = TimeSpan.FromSeconds(1);

    private static bool _hooked;
    private static Control? _pressed;

    /// <summary>Whether the tip was showing when the viewer pressed, since every tip that was not up already runs its own delay.</summary>
    private static bool _wasUp;

    /// <summary>The instant the viewer let go after a press was seen, so a change that arrives afterwards has a bound.</summary>
    private static long? _letGo;

    /// <summary>Whether the press's tip was changed at all, since that is what the reveal is about and not every press.</summary>
    private static bool _changed;

    /// <summary>Whether another popup opened during the press, so the tip would sit beneath it.</summary>
    private static bool _popped;

    /// <summary>Whether a look at the press's tip has been posted until the dispatcher comes around.</summary>
    private static bool _owed;

    /// <summary>The timer running the tip's delay before it is shown.</summary>
    private static DispatcherTimer? _wait;

    /// <summary>The control whose tip went up early, since leaving it must take the tip down as well.</summary>
    private static Control? _shown;

    /// <summary>Watches every control for presses and tip changes.</summary>
    public static void Everywhere()
    {
        if (_hooked)
        {
            return;
        }

        // Set before the handlers are added, so a second call returns early and each event is
        // handled once rather than twice.
        _hooked = true;

        // The handler tunnels from the top level and also takes handled events, so the press is
        // seen before any control below can mark it handled.
        InputElement.PointerPressedEvent.AddClassHandler<TopLevel>((_, press) => Pressed(press.Source as Visual), RoutingStrategies.Tunnel, true);
        InputElement.PointerReleasedEvent.AddClassHandler<TopLevel>((_, _) =>
        {
            if (_pressed is not null)
            {
                // Only the first release after a press is kept, so the one-second bound on late
                // tip changes counts from when the viewer first let go.
                _letGo ??= Stopwatch.GetTimestamp();
            }
        }, RoutingStrategies.Tunnel, true);
        // Every tip change in the program passes through here; Said ignores all but the pressed
        // control's.
        ToolTip.TipProperty.Changed.AddClassHandler<Control>((control, change) => Said(control, change.NewValue));

        // Any other popup opening during a press, such as a menu or flyout, would cover the tip, so the press's
        // tip is given up.
        Popup.IsOpenProperty.Changed.AddClassHandler<Popup>((popup, change) =>
        {
            // Tooltips open in popups too, so those are excluded, or every tip would cancel its
            // own press.
            if (change.NewValue is true && popup.Child is not ToolTip)
            {
                _popped = true;
            }
        });
    }

    /// <summary>Remembers the control a press landed on that can carry a tip, whatever element of it was struck.</summary>
    private static void Pressed(Visual? at)
    {
        // Every press starts from a blank state and drops the previous press's handlers, so at
        // most one control is ever subscribed.
        Forget();

        Control? host = Host(at);
        if (host is null)
        {
            // A press that lands where no tip may be shown also lets go of any early tip, so a
            // later exit does not close a tip it no longer owns.
            _shown = null;
            return;
        }

        // A tip shown early on another control is no longer tied to this press.
        if (!ReferenceEquals(host, _shown))
        {
            _shown = null;
        }

        _pressed = host;
        // Read before Avalonia closes the tip for the press, because Look needs to know whether it
        // was already up.
        _wasUp = ToolTip.GetIsOpen(host);
        host.PointerExited += Left;
        host.DetachedFromVisualTree += Gone;
    }

    /// <summary>Finds the closest control in which a press belongs to a tip that may be shown, or <c>null</c> where none may be.</summary>
    private static Control? Host(Visual? at)
    {
        while (at is not null)
        {
            // The tip itself and the board holding it are not where the press belongs, since a tip opened over
            // the cursor would take the press aimed at the button it sits on.
            if (at is ToolTip)
            {
                // Returning here instead of walking on stops a press on the tip from reaching the
                // control beneath it.
                return null;
            }

            if (at is Control control)
            {
                // A control that turns the tip service off does so for everything inside it.
                if (!ToolTip.GetServiceEnabled(control))
                {
                    // The walk stops here, so a control with a tip further out is not chosen
                    // either.
                    return null;
                }

                // A control with a tip that cannot show while disabled is passed over, and the
                // walk goes on to an ancestor that can show its tip.
                if (ToolTip.GetTip(control) is not null && (control.IsEffectivelyEnabled || ToolTip.GetShowOnDisabled(control)))
                {
                    return control;
                }
            }

            at = at.GetVisualParent();
        }

        return null;
    }

    /// <summary>Decides whether the tip a control now offers is one to show at once. Avalonia has already taken
    /// any tip down and said this one is not open yet, because the pointer was pressed.</summary>
    private static void Said(Control? control, object? words)
    {
        if (!ReferenceEquals(control, _pressed))
        {
            // Tip changes on any other control, or when no press is held, are ignored.
            return;
        }

        if (words is null)
        {
            // The tip was taken away, so nothing is left to show for this press.
            Forget();
            return;
        }

        // A change arriving longer than a moment after the viewer let go is not an answer to the press.
        if (_letGo is { } let && Stopwatch.GetElapsedTime(let) > Soon)
        {
            // While the button is still held, _letGo is null and every change counts.
            return;
        }

        _changed = true;

        // One look once the dispatcher has the say serves the press, whatever number of tips and properties
        // answered it. A look straight away could miss a popup that is about to open, and a tip would be put
        // up beneath a right click menu.
        if (!_owed)
        {
            _owed = true;
            Dispatcher.UIThread.Post(Look);
        }
    }

    /// <summary>Takes the decision a press's tips earned, since only once every reaction to the press has been heard.</summary>
    private static void Look()
    {
        _owed = false;
        Control? control = _pressed;
        // Every condition is checked again at this point, because a popup, a release or the
        // pointer leaving may have happened since the change was posted.
        if (control is null || !_changed || _popped || ToolTip.GetIsOpen(control) || !Showable(control))
        {
            return;
        }

        // One already up needs no delay, and nor does one whose control asks for none.
        if (_wasUp || ToolTip.GetShowDelay(control) <= 0)
        {
            Show(control);
            return;
        }

        // One that only appeared after the press runs its own wait, so it runs the delay as well and only when
        // it is still warranted. Without that its tip would come up just as the pointer left, on top of what
        // is pressed with no way to dismiss it.
        StopWaiting();
        // The timer uses the control's own show delay in milliseconds, so a delay of 400 waits 0.4
        // seconds after the look.
        _wait = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ToolTip.GetShowDelay(control)) };
        _wait.Tick += (_, _) =>
        {
            StopWaiting();
            // The tip is shown only if this control is still the press and nothing has changed
            // during the wait; a new press clears _pressed and stops this timer first.
            if (ReferenceEquals(control, _pressed) && !_popped && !ToolTip.GetIsOpen(control) && Showable(control))
            {
                Show(control);
            }
        };
        _wait.Start();
    }

    /// <summary>Whether a control may have its tip shown for the last thing that happened to it, which is what
    /// Avalonia checks before one opens from the service.</summary>
    private static bool Showable(Control control) =>
        control.IsPointerOver &&
        TopLevel.GetTopLevel(control) is not null &&
        control.IsEffectivelyVisible &&
        ToolTip.GetServiceEnabled(control) &&
        ToolTip.GetTip(control) is not null &&
        (control.IsEffectivelyEnabled || ToolTip.GetShowOnDisabled(control));

    /// <summary>Opens a control's tip through the program's own way of opening tips from code, so it is placed like any other.</summary>
    private static void Show(Control control)
    {
        StopWaiting();
        TipPlace.OpenFromCode(control, true);
        // Recorded after opening, so that leaving or removing this control can close the tip it
        // opened.
        _shown = control;
    }

    /// <summary>Takes a tip off a control this shown a tip while the viewer was pressing it, now that the press has ended there.</summary>
    private static void Left(object? sender, PointerEventArgs e)
    {
        Forget();
        bool shown = ReferenceEquals(sender, _shown);
        // Cleared whatever the outcome, so the early tip is only taken down by the first exit.
        _shown = null;
        if (shown && sender is Control { } control && ToolTip.GetIsOpen(control))
        {
            // Posted, so the tip is only closed once the pointer has really moved away.
            Dispatcher.UIThread.Post(() =>
            {
                // The tip is closed only if the pointer is still outside, so a brief exit and
                // return leaves it open.
                if (!control.IsPointerOver && ToolTip.GetIsOpen(control))
                {
                    ToolTip.SetIsOpen(control, false);
                }
            });
        }
    }

    /// <summary>Stops memberships held for a control that left the screen while pressed, since nothing else
    /// would ever let go of them.</summary>
    private static void Gone(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // This unsubscribes from the removed control, so the static handlers do not keep it alive.
        Forget();
        if (ReferenceEquals(sender, _shown))
        {
            _shown = null;
        }
    }

    /// <summary>Notes that a press's tip has been decided, so a change that arrives late finds no press left to serve.</summary>
    private static void Forget()
    {
        StopWaiting();

        if (_pressed is { } control)
        {
            // The handlers are removed before the fields are cleared, so a later exit from this
            // control does not reach Left.
            control.PointerExited -= Left;
            control.DetachedFromVisualTree -= Gone;
        }

        _pressed = null;
        _wasUp = false;
        _letGo = null;
        _changed = false;
        // _shown is kept here on purpose: an early tip outlives its press until the pointer leaves
        // or a new press lands elsewhere.
        _popped = false;
    }

    /// <summary>Stops a tip's wait while its place in the show is handed over from press to press.</summary>
    private static void StopWaiting()
    {
        _wait?.Stop();
        _wait = null;
    }
}
