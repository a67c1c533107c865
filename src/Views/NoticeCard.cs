/*
 * Shows one Notice as a bordered card: a bold heading, an optional smaller detail line, an
 * optional spinner on the left, a row of action buttons, and a dismiss cross in the corner. Fill
 * rebuilds all of this from a notice. Become swaps in a new notice, either at once or through a
 * fade-out, resize and fade-in that a later Become cancels. Pointer, key and cross handlers turn
 * presses into Dismissed or Finished events for the owner, and Quiet can swallow presses for a
 * time. The owner sets MovedInside and ModalOpen, which decide when the cross shows, when
 * HoverChanged fires, and which clicks and actions are offered.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using GarmezaBrush = Garmeza.Gui.Views.Palette;
using Garmeza.Gui.Settings;
using Notices = Garmeza.Gui.Settings.Language;

namespace Garmeza.Gui.Views;

public sealed class NoticeCard : Border
{
    private static readonly BoxShadows DarkShadow = BoxShadows.Parse("0 6 18 0 #59000000");
    private static readonly BoxShadows LightShadow = BoxShadows.Parse("0 4 14 0 #22000000");
    private static readonly Cursor Hand = new(StandardCursorType.Hand);

    private readonly StackPanel _text;
    private readonly DockPanel _body;
    private Loader? _mark;
    /// <summary>
    /// Token source of the running Change animation. Become cancels and replaces it, so an older
    /// Change stops at its next cancellation check.
    /// </summary>
    private CancellationTokenSource? _changing;
    private StackPanel? _actions;
    /// <summary>
    /// Pairs each shown button with its action so ShowActions can hide navigating ones while a
    /// modal is open. Every Fill rebuilds the list.
    /// </summary>
    private readonly List<(Button Button, NoticeAction Action)> _buttons = [];
    private readonly Button _cross;
    private readonly TextBlock _crossInk;

    private bool _modalOpen;
    private bool _movedInside;
    private bool _pressed;
    /// <summary>
    /// Both values are Stopwatch timestamps. A _pressedAt of 0 means the card has never been
    /// pressed.
    /// </summary>
    private long _pressedAt;
    private long _quietUntil;

    public Notice Notice { get; private set; } = null!;

    public event Action<NoticeCard>? Dismissed;
    public event Action<NoticeCard>? Finished;
    public event Action? HoverChanged;

    public NoticeCard()
    {
        Padding = new Thickness(16, 14, 16, 14);
        CornerRadius = new CornerRadius(8);
        BorderThickness = new Thickness(1);
        // A resource binding rather than a fixed brush, so the background follows theme changes.
        this[!BackgroundProperty] = new DynamicResourceExtension("ModalBrush");
        Focusable = true;

        _text = new StackPanel();
        _body = new DockPanel { Children = { _text } };
        _crossInk = new TextBlock { Text = "\uE6D3", FontFamily = Icons.Font, FontSize = 12, Opacity = 0.62 };
        _cross = new Button
        {
            Content = _crossInk,
            Template = CrossTemplate(),
            Width = 22,
            Height = 22,
            Padding = new Thickness(0),
            Cursor = Hand,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            // In the card's top right corner, over its padding.
            Margin = new Thickness(0, -8, -10, 0),
            IsVisible = false,
        };
        Child = new Panel { Children = { _body, _cross } };

        // A tunnel handler sees the press before the action buttons and the cross do. This lets
        // the quiet window and right-click dismiss apply anywhere on the card.
        AddHandler(PointerPressedEvent, PressStarting, RoutingStrategies.Tunnel);
        PointerPressed += Pressed;
        PointerReleased += Released;
        PointerEntered += Entered;
        PointerExited += Exited;
        KeyDown += KeyPressed;
        PropertyChanged += CardPropertyChanged;
        _cross.PropertyChanged += CrossPropertyChanged;
        _cross.Click += CrossClicked;
        AttachedToVisualTree += Attached;
        ActualThemeVariantChanged += ThemeChanged;
    }

    public bool MovedInside
    {
        set
        {
            // Equal values return early, so HoverChanged fires only on a real change.
            if (_movedInside == value)
            {
                return;
            }
            _movedInside = value;
            ShowCross();
            HoverChanged?.Invoke();
        }
    }

    /// <summary>
    /// Needs both the owner-set flag and the pointerover pseudo-class on the card.
    /// </summary>
    public bool Hovered => _movedInside && Classes.Contains(":pointerover");

    public bool ModalOpen
    {
        set
        {
            if (_modalOpen == value)
            {
                return;
            }
            _modalOpen = value;
            ShowActions();
            ShowHand();
        }
    }

    /// <summary>
    /// True when the notice has a click action, unless that action navigates and a modal is open.
    /// </summary>
    public bool Clicks => Notice.Click is not null && (!Notice.ClickNavigates || !_modalOpen);

    /// <summary>
    /// Converts the span to ticks. For example, 0.5 s with a Frequency of 10,000,000 stores now +
    /// 5,000,000, and PressStarting swallows presses before that time.
    /// </summary>
    public void Quiet(TimeSpan span) =>
        _quietUntil = Stopwatch.GetTimestamp() + (long)(span.TotalSeconds * Stopwatch.Frequency);

    /// <summary>
    /// False until the first press has been recorded.
    /// </summary>
    public bool PressedWithin(TimeSpan span) =>
        _pressedAt != 0 && Stopwatch.GetElapsedTime(_pressedAt) <= span;

    public void Fill(Notice notice)
    {
        Notice = notice;
        var (head, tail) = NoticeStack.Split(notice.Title, notice.Detail);
        var critical = notice.Tone == NoticeTone.Problem;

        // Clearing first removes whichever brush or binding an earlier Fill set, so the card can
        // switch between the problem tone and the normal tone.
        ClearValue(BorderBrushProperty);
        if (critical)
        {
            BorderBrush = GarmezaBrush.RedMark;
        }
        else
        {
            this[!BorderBrushProperty] = new DynamicResourceExtension("ModalEdgeBrush");
        }

        // One spinner is kept across Fills while the notice is waiting, and removed once it is
        // not.
        if (notice.Waiting && _mark is null)
        {
            _mark = new Loader(28) { Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(_mark, Dock.Left);
            _body.Children.Insert(0, _mark);
        }
        else if (!notice.Waiting && _mark is not null)
        {
            _body.Children.Remove(_mark);
            _mark = null;
        }

        _text.Children.Clear();
        _text.Children.Add(new TextBlock
        {
            Text = head,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });
        if (!string.IsNullOrEmpty(tail))
        {
            _text.Children.Add(new TextBlock
            {
                Text = tail,
                FontSize = 12,
                Opacity = 0.62,
                Margin = new Thickness(0, 2, 0, 0),
                TextWrapping = TextWrapping.Wrap,
            });
        }

        _buttons.Clear();
        var first = true;
        // True if any action explicitly asks for the accent style.
        var asked = notice.Actions.Any(one => one.Accented == true);
        foreach (var action in notice.Actions)
        {
            // An action without an Accented value is accented only if it is first and no action
            // asked. With actions (null, null) the first is accented; with (null, true) only the
            // second is.
            var button = Boxed(action.Label, action.Accented ?? (first && !asked));
            first = false;
            button.Click += (_, _) =>
            {
                if (action.Closes)
                {
                    // Actions that close the card raise Finished before running.
                    Finished?.Invoke(this);
                }
                action.Run();
            };
            _buttons.Add((button, action));
        }
        if (notice.Copyable)
        {
            // The copy button is accented only when there are no other actions, because first is
            // still true. The paired action has a no-op run, since CopyWord's own Click handler
            // does the copying.
            _buttons.Add((CopyWord(first), new NoticeAction(Notices.Of("Copy"), () => { }, false, false)));
        }

        // A new panel is built on every Fill. _text was cleared above, so the old panel is already
        // gone.
        _actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 10, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        foreach (var (button, _) in _buttons)
        {
            _actions.Children.Add(button);
        }
        _text.Children.Add(_actions);
        // Hides the whole row when no button is visible, which includes the case of no actions at
        // all.
        ShowActions();
        ShowHand();

        AutomationProperties.SetName(this, string.IsNullOrEmpty(tail) ? head : head + " " + tail);
        // Screen readers announce problem notices assertively and all others politely.
        AutomationProperties.SetLiveSetting(
            this, critical ? AutomationLiveSetting.Assertive : AutomationLiveSetting.Polite);
        ToolTip.SetTip(_cross, Notices.Of("Dismiss"));
        AutomationProperties.SetName(_cross, Notices.Of("Dismiss"));
    }

    public void Become(Notice notice)
    {
        _changing?.Cancel();
        _changing = null;

        // When motion is off, or the card has not been laid out yet (zero bounds), the notice is
        // applied directly. Settled first clears anything left by a cancelled Change.
        if (!Motion.Enabled || Bounds.Width <= 0 || Bounds.Height <= 0)
        {
            Settled();
            Fill(notice);
            return;
        }

        _ = Change(notice, _changing = new CancellationTokenSource());
    }

    private async Task Change(Notice notice, CancellationTokenSource changing)
    {
        var was = Bounds.Size;

        // Pins the current size so the fade-out does not reflow the card.
        Width = was.Width;
        Height = was.Height;

        _body.Transitions = Motion.On(OpacityProperty, Motion.Quick);

        _body.Opacity = 0;
        await Task.Delay(Motion.Quick);
        // A newer Become has taken over, so this run leaves everything to it.
        if (changing.IsCancellationRequested)
        {
            return;
        }

        Fill(notice);
        // Measures with the last constraint, or 380 wide with unbounded height if the card was
        // never measured. The fixed size is cleared so DesiredSize reflects the new content.
        var constraint = LayoutInformation.GetPreviousMeasureConstraint(this) ?? new Size(380, double.PositiveInfinity);
        ClearValue(WidthProperty);
        ClearValue(HeightProperty);
        Measure(constraint);
        var target = DesiredSize;

        // Pins the old size again before transitions are enabled, so the animation starts from it.
        Width = was.Width;
        Height = was.Height;

        // Clips content that overflows while the height animates.
        ClipToBounds = true;
        // Fixes the body at the final inner width so text wraps at its end layout during the
        // animation. For example, a target of 380 gives 380 - 16 - 16 - 1 - 1 = 346.
        _body.Width = Math.Max(0, target.Width - Padding.Left - Padding.Right - BorderThickness.Left - BorderThickness.Right);
        Transitions = Motion.On(WidthProperty, HeightProperty, Motion.Normal);
        Width = target.Width;
        Height = target.Height;

        _body.Opacity = 1;
        await Task.Delay(Motion.Normal);
        if (changing.IsCancellationRequested)
        {
            return;
        }
        Settled();
        _changing = null;
    }

    /// <summary>
    /// Undoes everything Change sets, returning the card to automatic sizing with no transitions.
    /// </summary>
    private void Settled()
    {
        Transitions = null;
        _body.Transitions = null;
        ClearValue(WidthProperty);
        ClearValue(HeightProperty);
        _body.ClearValue(WidthProperty);
        _body.Opacity = 1;
        ClipToBounds = false;
    }

    private static Button Boxed(object content, bool main)
    {
        var button = new Button
        {
            Content = content,
            Padding = new Thickness(12, 4, 12, 5),
            MinWidth = 0,
            MinHeight = 0,
            FontSize = 12,
            Cursor = Hand,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        if (main)
        {
            button.Classes.Add("accent");
        }
        return button;
    }

    /// <summary>
    /// Both labels share one Panel, so the button is as wide as the longer label and swapping their
    /// opacity never changes its width.
    /// </summary>
    private Button CopyWord(bool main)
    {
        var copy = new TextBlock { Text = Notices.Of("Copy") };
        var copied = new TextBlock { Text = Notices.Of("Copied"), Opacity = 0 };
        var stack = new Panel { Children = { copy, copied } };
        var button = Boxed(stack, main);
        button.Click += async (_, _) =>
        {
            // Joins the non-empty title, detail and copied text with newlines.
            var text = string.Join('\n',
                new[] { Notice.Title, Notice.Detail, Notice.Copied }.Where(part => !string.IsNullOrEmpty(part)));
            try
            {
                var board = TopLevel.GetTopLevel(this)?.Clipboard;
                // With no top level or clipboard, or if the copy throws, the label does not switch
                // to the copied state.
                if (board is null)
                {
                    return;
                }
                await board.SetTextAsync(text);
            }
            catch (Exception)
            {
                return;
            }
            copy.Opacity = 0;
            copied.Opacity = 1;
            // Switches back to the copy label after 1200 ms.
            DispatcherTimer.RunOnce(() =>
            {
                copy.Opacity = 1;
                copied.Opacity = 0;
            }, TimeSpan.FromMilliseconds(1200));
        };
        return button;
    }

    /// <summary>
    /// A rounded background with the modal brush, plus a presenter bound to the button's content.
    /// The only hover feedback is the opacity change in CrossPropertyChanged.
    /// </summary>
    private static FuncControlTemplate<Button> CrossTemplate() =>
        new((button, _) =>
        {
            var ink = new Border { CornerRadius = new CornerRadius(4) };
            ink[!Border.BackgroundProperty] = new DynamicResourceExtension("ModalBrush");
            var presenter = new ContentPresenter
            {
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            presenter[!ContentPresenter.ContentProperty] = button[!ContentControl.ContentProperty];
            ink.Child = presenter;
            return ink;
        });

    private void Activate()
    {
        // A notice with no click action treats activation as a dismiss.
        if (Notice.Click is null)
        {
            Dismissed?.Invoke(this);
            return;
        }
        // A navigating click while a modal is open does nothing.
        if (!Clicks)
        {
            return;
        }
        // The action is captured before Finished is raised, so it still runs even if a Finished
        // handler changes Notice.
        var act = Notice.Click;
        Finished?.Invoke(this);
        act();
    }

    private void ShowActions()
    {
        foreach (var (button, action) in _buttons)
        {
            button.IsVisible = !action.Navigates || !_modalOpen;
        }
        // Fill must have run first, because _actions is only assigned there.
        _actions!.IsVisible = _buttons.Any(pair => pair.Button.IsVisible);
    }

    private void ShowHand()
    {
        if (Clicks)
        {
            Cursor = Hand;
            return;
        }
        ClearValue(CursorProperty);
    }

    private void ShowCross() => _cross.IsVisible = Hovered || IsKeyboardFocusWithin;

    /// <summary>
    /// Picks the lighter shadow on the light theme. It runs on attach and on every theme change.
    /// </summary>
    private void Shade() => BoxShadow = ActualThemeVariant == ThemeVariant.Light ? LightShadow : DarkShadow;

    private void CrossPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == IsPointerOverProperty)
        {
            // The cross glyph is dimmed to 0.62 and goes to full opacity while the pointer is over
            // it.
            _crossInk.Opacity = _cross.IsPointerOver ? 1 : 0.62;
        }
    }

    private void CrossClicked(object? sender, RoutedEventArgs e) => Dismissed?.Invoke(this);

    private void PressStarting(object? sender, PointerPressedEventArgs e)
    {
        _pressedAt = Stopwatch.GetTimestamp();
        // A press inside the quiet window is marked handled. Because of that, the bubbling Pressed
        // handler never arms activation.
        if (_pressedAt < _quietUntil)
        {
            e.Handled = true;
            return;
        }
        if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
        {
            e.Handled = true;
            Dismissed?.Invoke(this);
        }
    }

    private void Pressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left press arms activation. Marking it handled keeps it from reaching ancestors.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            _pressed = true;
            e.Handled = true;
        }
    }

    private void Released(object? sender, PointerReleasedEventArgs e)
    {
        if (!_pressed)
        {
            return;
        }
        _pressed = false;
        // Activation needs the left press to be released inside the card's bounds. A release after
        // dragging outside does not count.
        if (e.InitialPressMouseButton == MouseButton.Left
            && new Rect(Bounds.Size).Contains(e.GetPosition(this)))
        {
            Activate();
        }
    }

    private void Entered(object? sender, PointerEventArgs e) => MovedInside = true;

    private void Exited(object? sender, PointerEventArgs e)
    {
        // Leaving the card cancels a pending press.
        _pressed = false;
        MovedInside = false;
    }

    private void KeyPressed(object? sender, KeyEventArgs e)
    {
        // The card is focusable, so Escape dismisses it whenever it or a child has focus.
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Dismissed?.Invoke(this);
        }
    }

    private void CardPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Either property can change whether the cross should show.
        if (e.Property == IsPointerOverProperty || e.Property == IsKeyboardFocusWithinProperty)
        {
            ShowCross();
        }
    }

    private void Attached(object? sender, VisualTreeAttachmentEventArgs e) => Shade();

    private void ThemeChanged(object? sender, EventArgs e) => Shade();
}
