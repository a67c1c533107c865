using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
///     Makes the app's drop-down lists open and close with grace: a combo with no choices answers no clicks and
///     no opening keys, a list that rolls out rolls back in the same way, and each list's chevron turns with it.
/// </summary>
public static partial class DropDowns
{
    /// <summary>How long a list takes to roll out.</summary>
    public static readonly TimeSpan OpeningTime = TimeSpan.FromMilliseconds(160);

    /// <summary>How long a list takes to roll back in.</summary>
    public static readonly TimeSpan ClosingTime = TimeSpan.FromMilliseconds(160);

    /// <summary>How long a chevron takes to point the other way.</summary>
    public static readonly TimeSpan Turn = TimeSpan.FromMilliseconds(140);

    /// <summary>The chevrons, by the combo each one belongs to, so its open and its shut find the glyph.</summary>
    private static readonly ConditionalWeakTable<ComboBox, TextBlock> Chevrons = [];

    /// <summary>The flyouts whose closing is already heard.</summary>
    private static readonly ConditionalWeakTable<PopupFlyoutBase, object> Heard = [];

    /// <summary>The popups whose closing is already heard.</summary>
    private static readonly ConditionalWeakTable<Popup, object> HeardPopups = [];

    /// <summary>Whether `Popup.Closing` can still be heard through its accessor; turns <see langword="false"/> once
    /// the accessor is refused with a <see cref="MissingMethodException"/>.</summary>
    public static bool HearsClosing { get; private set; } = true;

    /// <summary>Whether a combo's list is aligned to its right edge, by the combo.</summary>
    private static readonly ConditionalWeakTable<ComboBox, StrongBox<bool>> Hung = [];

    /// <summary>Each list's rolling state.</summary>
    private static readonly ConditionalWeakTable<Control, Rolling> Rolls = [];

    /// <summary>The list that arrived last.</summary>
    private static Control? _lastShown;

    /// <summary>The tests' progress, in place of the time a test couldn't tell.</summary>
    private static Func<double>? _progress;

    /// <summary><see langword="true"/> once the class handlers are in.</summary>
    private static bool _hooked;

    /// <summary>
    ///     Whether the last input was the pointer rather than the keys, so a list opened by the pointer starts
    ///     without a lit choice.
    /// </summary>
    private static bool _byPointer;

    /// <summary>Whether lists roll back in when they close.</summary>
    public static bool RollsShut { get; } = true;

    /// <summary>The list that arrived last, for the tests.</summary>
    private static Control? LastForTest
    {
        set => _lastShown = value;
    }

    /// <summary>Where a rolling is at, for the tests in place of the time they couldn't tell.</summary>
    public static Func<double>? ProgressForTest => _progress;

    /// <summary>How far a list's rolling is, its ticket, and whether it is leaving or shutting.</summary>
    private sealed class Rolling
    {
        public double At;

        public int Ticket;
        public bool Leaving;

        public bool Shutting;
    }

    /// <summary>A shut combo with nothing to choose.</summary>
    public static bool Empty(ComboBox box) => !box.IsDropDownOpen && box.ItemCount == 0;

    /// <summary>
    ///     Hooks every dropdown in the application; once.  Also calls <see cref="NavMarks.Everywhere"/>.
    /// </summary>
    public static void Everywhere()
    {
        NavMarks.Everywhere();
        if (_hooked)
        {
            return;
        }

        _hooked = true;
        // Both handlers tunnel and take handled events too, so the last kind of input is recorded
        // even when a control swallows it.
        InputElement.PointerPressedEvent.AddClassHandler<TopLevel>(delegate { _byPointer = true; }, RoutingStrategies.Tunnel, handledEventsToo: true);
        InputElement.KeyDownEvent.AddClassHandler<TopLevel>(delegate { _byPointer = false; }, RoutingStrategies.Tunnel, handledEventsToo: true);
        // Every dropdown's list opens the same way: a flyout under a chevron button is at least as wide as the button,
        // and the list rolls out (or, where it doesn't hang from its mark, arrives).
        Popup.IsOpenProperty.Changed.AddClassHandler<Popup>(delegate(Popup popup, AvaloniaPropertyChangedEventArgs change)
        {
            // Only an opening popup that holds a known dropdown list is handled; closing and other
            // popups pass through.
            if (change.NewValue is not true || Arriving(popup) is not { } arriving)
            {
                return;
            }

            LastForTest = arriving;
            if (arriving is MenuFlyoutPresenter menu)
            {
                // A flyout under a button with a chevron is made at least as wide as the button.
                if (popup.PlacementTarget is Button { } listed && Chevron(listed) is not null)
                {
                    menu.MinWidth = listed.Bounds.Width;
                }

                if (_byPointer)
                {
                    var presenter = menu;
                    // Unlighting waits until the presenter's items are loaded, since before that
                    // there are no containers to unselect.
                    Dispatcher.UIThread.Post(delegate { Unlit(presenter); }, DispatcherPriority.Loaded);
                }
            }

            if (!Motion.Enabled)
            {
                return;
            }

            if (Hangs(popup))
            {
                if (popup.TemplatedParent is ComboBox)
                {
                    HearClosing(popup);
                }

                Roll(arriving, State(arriving), true);
            }
            else
            {
                Motion.Arrive(arriving, 0, duration: Motion.Quick);
            }
        });

        // An empty combo answers no clicks.
        InputElement.PointerReleasedEvent.AddClassHandler<ComboBox>(
            delegate(ComboBox box, PointerReleasedEventArgs e)
            {
                if (Empty(box))
                {
                    e.Handled = true;
                }
            },
            RoutingStrategies.Tunnel);
        // Nor the keys that would open it: Enter, Space, F4, and Alt with Up or Down.
        InputElement.KeyDownEvent.AddClassHandler<ComboBox>(
            delegate(ComboBox box, KeyEventArgs e)
            {
                // Alt alone with Up or Down opens a combo, so plain arrow keys still pass through
                // to an empty one.
                if (Empty(box) && (e.Key is Key.Enter or Key.Space or Key.F4
                                   || (e.Key is Key.Up or Key.Down && e.KeyModifiers.HasFlag(KeyModifiers.Alt))))
                {
                    e.Handled = true;
                }
            },
            RoutingStrategies.Tunnel);

        // A combo's chevron is dressed in the app's icons when its template is applied, and turns with the list.
        TemplatedControl.TemplateAppliedEvent.AddClassHandler<ComboBox>(
            delegate(ComboBox box, TemplateAppliedEventArgs applied)
            {
                if (applied.NameScope.Find<TextBlock>("DropDownChevron") is { } mark)
                {
                    Icons.Dress(mark, box.IsDropDownOpen ? "\uE490" : "\uE488", 12);
                    Icons.OnMiddle(mark);
                    Chevrons.AddOrUpdate(box, mark);
                }
            },
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        ComboBox.IsDropDownOpenProperty.Changed.AddClassHandler<ComboBox>(
            delegate(ComboBox box, AvaloniaPropertyChangedEventArgs change)
            {
                var open = change.NewValue is true;
                if (Chevrons.TryGetValue(box, out var mark))
                {
                    ChevronTurn.Point(mark, open ? "\uE490" : "\uE488", 12, true, null, true, Turn);
                }
            });

        // And every flyout's chevron turns with its `IsOpen`; a popup flyout's closing is heard so its list can roll back in first.
        FlyoutBase.IsOpenProperty.Changed.AddClassHandler<FlyoutBase>(delegate(FlyoutBase flyout, AvaloniaPropertyChangedEventArgs change)
        {
            if (flyout.Target is not { } target)
            {
                return;
            }

            var open = change.NewValue is true;
            // Each popup flyout's closing is hooked once; the table holds it weakly so the flyout
            // can still be collected.
            if (open && flyout is PopupFlyoutBase hung && !Heard.TryGetValue(hung, out _))
            {
                Heard.Add(hung, hung);
                hung.Closing += delegate(object? _, CancelEventArgs closing)
                {
                    // Only a closing nobody has cancelled is held back; the list rolls in first
                    // and then both the flyout and its popup are shut.
                    if (!closing.Cancel && Arriving(hung.Popup) is { } arriving && Leaving(hung.Popup, arriving, delegate
                    {
                        hung.Hide();
                        hung.Popup.Close();
                    }))
                    {
                        closing.Cancel = true;
                        if (hung.Target is { } turning)
                        {
                            // The chevron turns back as soon as the list starts rolling in, not
                            // when the popup finally closes.
                            Turned(turning, false);
                        }
                    }
                };
            }

            Turned(target, open);
        });
    }

    /// <summary>Turns the button's chevron, where there is one, to say whether the list is open.</summary>
    private static void Turned(Control button, bool open)
    {
        if (Chevron(button) is { } mark
            && mark.Text == (open ? "\uE488" : "\uE490"))
        {
            // The glyph is redrawn at its font size divided by 1.25, so a glyph drawn at 15 asks
            // for 12.
            ChevronTurn.Point(mark, open ? "\uE490" : "\uE488", mark.FontSize / 1.25, true, null, true, Turn);
        }
    }

    /// <summary>Hears a combo popup's closing once, so its list can roll back in before the popup shuts.</summary>
    private static void HearClosing(Popup popup)
    {
        if (!HearsClosing || HeardPopups.TryGetValue(popup, out _))
        {
            return;
        }

        HeardPopups.Add(popup, popup);
        try
        {
            AddClosing(popup, delegate(object? _, CancelEventArgs closing)
            {
                // The combo's own drop-down flag is set shut at once so the combo reads as closed
                // while its list is still rolling in.
                if (!closing.Cancel && Arriving(popup) is { } arriving && Leaving(popup, arriving, popup.Close))
                {
                    closing.Cancel = true;
                    if (popup.TemplatedParent is ComboBox box && box.IsDropDownOpen)
                    {
                        box.SetCurrentValue(ComboBox.IsDropDownOpenProperty, false);
                    }
                }
            });
        }
        catch (MissingMethodException)
        {
            HearsClosing = false;
        }
    }

    [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "add_Closing")]
    private static extern void AddClosing(Popup popup, EventHandler<CancelEventArgs> heard);

    /// <summary>The chevron inside a button, if it has one: a glyph of the app's icon font showing either chevron.</summary>
    private static TextBlock? Chevron(Control button) => button.GetVisualDescendants().OfType<TextBlock>()
        .FirstOrDefault(mark => mark.Text is "\uE488" or "\uE490" && ReferenceEquals(mark.FontFamily, Icons.Font));

    /// <summary>Unselects the listed items the pointer isn't over, so a list opened by the pointer starts unlit.</summary>
    private static void Unlit(MenuFlyoutPresenter menu)
    {
        foreach (var container in menu.GetRealizedContainers())
        {
            if (container is MenuItem { IsSelected: true, IsPointerOver: false } item && item.Classes.Contains("listed"))
            {
                item.IsSelected = false;
            }
        }
    }

    /// <summary>
    ///     The list a dropdown's popup holds &mdash; a context menu, a flyout's presenter, or a combo's or menu item's
    ///     list &mdash; or <see langword="null"/> for any other popup.
    /// </summary>
    public static Control? Arriving(Popup popup)
    {
        // Context menus and flyout presenters count wherever they are; any other child counts only
        // inside a combo or a menu item.
        return popup.Child is ContextMenu or MenuFlyoutPresenter
               || popup.Child is { } child && popup.TemplatedParent is ComboBox or MenuItem
                   ? popup.Child
                   : null;
    }

    /// <summary>Whether a popup's list hangs from its mark: a combo's, or a flyout's placed against a target that isn't a menu item.</summary>
    public static bool Hangs(Popup popup)
    {
        return popup.TemplatedParent is ComboBox
           || popup.Child is MenuFlyoutPresenter && popup.PlacementTarget is not null
              && popup.TemplatedParent is not MenuItem;
    }

    /// <summary>Aligns a combo's list to its right edge, or to its left.</summary>
    public static void Hang(ComboBox box, bool right)
    {
        if (Hung.TryGetValue(box, out var sign))
        {
            sign.Value = right;
        }
        else
        {
            Hung.Add(box, new(right));

            // Written again whenever the template is applied.
            box.TemplateApplied += delegate
            {
                // The placement is written after the template has made its new popup, so a fresh
                // template doesn't reset it.
                Dispatcher.UIThread.Post(turn);
            };
        }

        turn();

        void turn()
        {
            if (Hung.TryGetValue(box, out var read)
                && box.GetVisualDescendants().OfType<Popup>().FirstOrDefault() is { } popup)
            {
                popup.Placement = read.Value ? PlacementMode.BottomEdgeAlignedRight : PlacementMode.BottomEdgeAlignedLeft;
            }
        }
    }

    /// <summary>The rolling state of a list, made on first use.</summary>
    private static DropDowns.Rolling State(Control list)
    {
        return Rolls.GetValue(list, delegate { return new Rolling(); });
    }

    /// <summary>Starts a list rolling back in before its popup closes; <see langword="true"/> when the closing should wait for it.</summary>
    private static bool Leaving(Popup popup, Control list, Action close)
    {
        var roll = State(list);
        // A closing raised from inside the rolling's own close must not be held back, or the popup
        // would never shut.
        if (roll.Shutting)
        {
            return false;
        }

        // A popup whose owner has left the tree is let close at once; any rolling in progress is
        // stopped so its fade and clip don't linger on the list.
        if (Orphaned(popup))
        {
            if (roll.Leaving)
            {
                Stop(list, roll);
            }

            return false;
        }

        // A closing asked for again while the list is already rolling back in waits for that same
        // rolling.
        if (roll.Leaving)
        {
            return true;
        }

        // Without motion, without a mark to hang from, or with nothing drawn yet, there is nothing
        // to roll, so the popup closes straight away.
        if (!RollsShut || !Motion.Enabled || !Hangs(popup) || !list.IsAttachedToVisualTree() || list.Bounds.Height <= 0)
        {
            return false;
        }

        // A list that never rolled out starts its way back from fully out.
        if (roll.Ticket == 0)
        {
            roll.At = 1;
        }

        Roll(list, roll, false, delegate
        {
            // Shutting is raised around the close so the closing it raises again passes straight
            // through in the first check, instead of starting another rolling back in.
            roll.Shutting = true;
            try
            {
                close();
            }
            finally
            {
                roll.Shutting = false;
            }
        });
        return true;
    }

    /// <summary>
    ///     Rolls a list out (<paramref name="arriving"/>) or back in, from wherever its rolling is at, frame by frame;
    ///     a rolling in runs <paramref name="then"/> once the list is all the way in. A newer rolling of the same list
    ///     takes over from this one.
    /// </summary>
    private static void Roll(Control list, Rolling roll, bool arriving, Action? then = null)
    {
        var ticket = ++roll.Ticket;
        roll.Leaving = !arriving;
        var from = roll.At;
        var to = arriving ? 1d : 0d;
        // The whole way takes the normal time; a part of it takes its part.
        var length = Motion.Normal.TotalMilliseconds * Math.Abs(to - from);
        bool? up = null;
        TimeSpan? start = null;

        void Finish()
        {
            roll.At = to;
            roll.Leaving = false;
            if (!arriving)
            {
                then?.Invoke();
            }

            list.ClearValue(Visual.OpacityProperty);
            list.ClearValue(Visual.ClipProperty);
        }

        var top = TopLevel.GetTopLevel(list);
        if (top is null || length <= 0)
        {
            Finish();
            return;
        }

        Draw(list, from, false, !arriving);
        top.RequestAnimationFrame(Step);

        void Step(TimeSpan now)
        {
            // A newer rolling or a stop has taken the list over.
            if (ticket != roll.Ticket)
            {
                return;
            }

            start ??= now;
            // Which way the list hangs is read once it is laid out in its popup.
            up ??= Above(list, Target(list));
            var t = _progress?.Invoke() ?? Math.Min(1, (now - start.Value).TotalMilliseconds / length);
            roll.At = from + (to - from) * t;
            if (t >= 1)
            {
                Finish();
                return;
            }

            Draw(list, roll.At, up.Value, !arriving);
            top.RequestAnimationFrame(Step);
        }
    }

    /// <summary>Whether the control a popup belongs to has left the visual or logical tree.</summary>
    private static bool Orphaned(Popup popup)
    {
        static bool In(Control control) => control.IsAttachedToVisualTree() && ((ILogical)control).IsAttachedToLogicalTree;

        if (popup.PlacementTarget is { } target && !In(target))
        {
            return true;
        }

        if (popup.TemplatedParent is Control own && !In(own))
        {
            return true;
        }

        return popup.PlacementTarget is null && popup.TemplatedParent is null
            && popup.Parent is Control parent && !In(parent);
    }

    /// <summary>Stops a list's rolling where it is and clears what the rolling drew.</summary>
    private static void Stop(Control list, Rolling roll)
    {
        // Raising the ticket makes any rolling still running see it is stale, so it won't draw
        // over the cleared state.
        roll.Ticket++;
        roll.Leaving = false;
        roll.At = 0;
        list.ClearValue(Visual.OpacityProperty);
        list.ClearValue(Visual.ClipProperty);
    }

    /// <summary>The control a list's popup is placed against, or the popup's parent; <see langword="null"/> where the list isn't in a popup.</summary>
    private static Control? Target(Control list) => list.Parent is Popup popup
        ? popup.PlacementTarget ?? popup.Parent as Control
        : null;

    /// <summary>Draws a list at <paramref name="done"/> of its way: faded and clipped to part of its height, from the bottom when it hangs above its mark.</summary>
    public static void Draw(Control list, double done, bool up, bool leaving = false)
    {
        // Progress outside 0..1 is held to it, so the opacity and height formulas never go
        // negative or past full.
        done = Math.Clamp(done, 0, 1);
        var width = list.Bounds.Width;
        var full = list.Bounds.Height;

        // Leaving, the list fades quickly and shrinks on a cubic in-out; arriving, it grows from a small floor on the app's ease.
        double height;
        if (leaving)
        {
            // Leaving, the list is fully opaque until done falls below 0.2, so it fades only in
            // the last fifth of its way in; at done 0.1 the opacity is 0.5.
            list.Opacity = Math.Min(1, done * 5);
            // Leaving, the height follows a cubic in-out: at done 0.25 it is 4·0.25³ = 0.0625 of
            // full, at 0.5 it is half, and at 0.75 it is 1 − 0.5³/2 = 0.9375.
            height = full * (done < 0.5 ? 4 * done * done * done : 1 - Math.Pow(2 - 2 * done, 3) / 2);
        }
        else
        {
            // Arriving, the list is fully opaque from a third of its way out; at done 0.1 the
            // opacity is 0.3.
            list.Opacity = Math.Min(1, done * 3);
            // The floor is 20 units, or the whole height for a list shorter than that, so a short
            // list grows from nothing left to grow.
            var floor = Math.Min(20, full);
            height = floor + (full - floor) * Motion.Ease.Ease(done);
        }

        // The clip's corners follow a border's top-left radius, or 8 otherwise, and never exceed
        // half the drawn height, so a thin strip stays a valid rounded rectangle.
        var clip = Math.Min(list is Border border ? border.CornerRadius.TopLeft : 8, height / 2);
        list.Clip = new RectangleGeometry
        {
            Rect = new(0, up ? full - height : 0, width, height),
            RadiusX = clip,
            RadiusY = clip,
        };
    }

    /// <summary>
    ///     Whether <paramref name="list"/> stands above <paramref name="target"/> on screen; <see langword="false"/>
    ///     when either isn't attached or can't be placed yet.
    /// </summary>
    private static bool Above(Control list, Control? target)
    {
        if (target is null || !list.IsAttachedToVisualTree() || !target.IsAttachedToVisualTree())
        {
            return false;
        }

        try
        {
            // Comparing the screen tops tells whether the list opened above its mark; placing
            // either one can throw while its window isn't ready.
            return list.PointToScreen(default).Y < target.PointToScreen(default).Y;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }
}
