/*
 * Shows modal cards either stacked over the main window or each in a borderless window of its own,
 * and completes the returned task when the card's Closed event fires. ShowAsync wraps the card
 * with a dim layer in a backdrop panel and pushes both onto a stack. It hides the card that was in
 * front, fits the card to the window, and refits it on resize. When the card closes, it removes
 * the entry, reveals the card below and returns focus to it. HostAsync builds a window around the
 * card and closes that window once the card closes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Garmeza.Gui.Views;

/// Modal cards stack inside the main window.
public sealed class ModalLayer : Panel
{
    /// <summary>
    /// Entries are kept in showing order, so the last one is the card in front. Each card keeps its
    /// backdrop so that both leave the layer together.
    /// </summary>
    private readonly List<(ModalCard Card, Panel Backdrop)> _stack = new();

    public ModalLayer()
    {
        IsVisible = false;
    }

    public bool IsOpen => _stack.Count > 0;

    /// <summary>
    /// Null when no card is shown.
    /// </summary>
    public ModalCard Top => _stack.Count > 0 ? _stack[^1].Card : null;

    /// <summary>
    /// Null when the control has no top level or its top level is not a MainWindow.
    /// </summary>
    public static ModalLayer For(Visual control) => (TopLevel.GetTopLevel(control) as MainWindow)?.Modals;

    /// Shows the card and completes when it closes.
    public async Task ShowAsync(ModalCard card)
    {
        var done = new TaskCompletionSource();
        // TrySetResult makes a repeated Closed raise harmless instead of throwing.
        card.Closed += () => done.TrySetResult();

        var dimRest = new Border { Background = MainWindow.Dim };
        var backdrop = new Panel { Opacity = 0, Children = { dimRest, card } };
        // With Rest, presses on the visible dim area cancel a dismissable card. Otherwise the dim
        // area is hidden and every press on the backdrop is passed to the card's Side method.
        if (card.Rest)
        {
            dimRest.PointerPressed += (_, e) =>
            {
                // Presses from the back and forward mouse buttons never dismiss the card.
                if (card.Dismissable && !SideButton(e, dimRest))
                {
                    card.Cancel();
                    e.Handled = true;
                }
            };
        }
        else
        {
            dimRest.IsVisible = false;
            backdrop.PointerPressed += (_, e) => card.Side(e, backdrop);
        }

        // Saved before the new card takes focus. It is only restored later if it lies inside the
        // card that returns to the front.
        var returnTo = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as Control;
        // Read before the Add, so this is the card being covered, not the new one.
        var covered = Top;
        _stack.Add((card, backdrop));
        Children.Add(backdrop);
        // The layer shows only while it holds a card, so the page takes input the rest of the time.
        IsVisible = true;
        if (covered != null)
        {
            // Only the front card stays visible.
            covered.IsVisible = false;
        }

        // Fit the card to the space actually available.
        void SizeCard()
        {
            // Bounds can still be zero before the first layout, so the top level's client size is
            // used instead, or 0 when there is no top level.
            var height = Bounds.Height > 0 ? Bounds.Height : TopLevel.GetTopLevel(this)?.ClientSize.Height ?? 0;
            // Leaves 88 units of room. For example, a height of 700 gives a MaxHeight of 612, but
            // the value never drops below MinHeight, so a small window clips the card rather than
            // shrinking it further.
            card.MaxHeight = Math.Max(card.MinHeight, height - 88);
        }

        void SizeCardWidth()
        {
            var width = Bounds.Width > 0 ? Bounds.Width : TopLevel.GetTopLevel(this)?.ClientSize.Width ?? 0;
            if (width > 0)
            {
                // Leaves 16 units on each side. For example, a width of 400 gives 368, with a
                // floor of 32.
                card.MaxWidth = Math.Max(32, width - 32);
            }
        }

        void OnResized(object a, SizeChangedEventArgs b)
        {
            SizeCardWidth();
            if (card.SizesToContent)
            {
                SizeCard();
            }
        }

        var topLevel = TopLevel.GetTopLevel(this);
        // Kept in a variable so the same delegate can be removed after the card closes.
        EventHandler<SizeChangedEventArgs> resized = OnResized;
        if (topLevel != null)
        {
            topLevel.SizeChanged += resized;
        }

        SizeCardWidth();
        if (card.SizesToContent)
        {
            SizeCard();
        }
        // Posted instead of set now, so the change from opacity 0 happens only after the backdrop
        // has joined the tree.
        Dispatcher.UIThread.Post(() => backdrop.Opacity = 1);

        card.TakeFocus();
        await done.Task;

        if (topLevel != null)
        {
            topLevel.SizeChanged -= resized;
        }
        // Removed by card rather than popped, because the closing card need not be the one in
        // front.
        _stack.RemoveAll(entry => entry.Card == card);
        Children.Remove(backdrop);
        IsVisible = _stack.Count > 0;

        if (_stack.Count > 0)
        {
            var below = Top;
            below.IsVisible = true;

            // Return focus to where it was in the card now in front, or to the card itself.
            void RestoreFocus()
            {
                // The saved element gets focus back only if it can still take focus and sits in
                // the card now in front. If Focus() returns false, the card itself takes focus.
                if (returnTo is { Focusable: true, IsEffectivelyEnabled: true, IsEffectivelyVisible: true } &&
                    returnTo.FindAncestorOfType<ModalCard>() == below &&
                    returnTo.Focus())
                {
                    return;
                }

                below.TakeFocus();
            }

            // Delayed by 50 ms so that it runs after the removal and the visibility changes have
            // been applied.
            DispatcherTimer.RunOnce(RestoreFocus, TimeSpan.FromMilliseconds(50));
        }
    }

    /// Whether the press came from one of the side (back/forward) buttons.
    internal static bool SideButton(PointerPressedEventArgs e, Visual relativeTo) =>
        e.GetCurrentPoint(relativeTo).Properties.PointerUpdateKind is PointerUpdateKind.XButton1Pressed or PointerUpdateKind.XButton2Pressed;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Only the front card reacts, and only when base handling left the key unhandled.
        if (!e.Handled && e.Key == Key.Escape && _stack.Count > 0 && _stack[^1].Card.Dismissable)
        {
            _stack[^1].Card.Cancel();
            e.Handled = true;
        }
    }

    /// Shows the card in a borderless, transparent window of its own and completes
    /// when it closes.
    public static async Task HostAsync(ModalCard card, Window owner, bool topmost = false)
    {
        var done = new TaskCompletionSource();
        card.Closed += () => done.TrySetResult();

        // Leaves transparent space around the card inside the window. The same margin is
        // subtracted again when fitting the card's height.
        card.Margin = new Thickness(40);
        var host = new Window
        {
            WindowDecorations = WindowDecorations.None,
            TransparencyLevelHint = [WindowTransparencyLevel.Transparent],
            Background = Brushes.Transparent,
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            ShowInTaskbar = owner == null,
            Topmost = topmost,
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Title = "GARMEZA",
            Content = card,
        };

        Frame.Lettering(host);
        Scrolling.Smooth(host);

        // Keep a tall card within the working area of its screen.
        if (card.SizesToContent)
        {
            // Picks the owner's screen first, then the screen under the host window, then the
            // primary screen.
            var screen = (owner == null ? null : owner.Screens.ScreenFromWindow(owner))
                ?? host.Screens.ScreenFromPoint(host.Position) ?? host.Screens.Primary;
            if (screen != null)
            {
                // WorkingArea is in device pixels, so dividing by Scaling gives layout units. For
                // example, 2160 pixels at scale 2 is 1080, and removing the 40 + 40 margin leaves
                // 1000.
                card.MaxHeight = Math.Max(card.MinHeight, screen.WorkingArea.Height / screen.Scaling - card.Margin.Top - card.Margin.Bottom);
            }
        }

        // Take the font and direction of the parent window, or of the language
        // settings when there is none.
        var parent = owner ?? (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (parent != null)
        {
            host.FontFamily = parent.FontFamily;
            host.FlowDirection = parent.FlowDirection;
        }
        else
        {
            var family = new FontFamily(Settings.Language.Face.Length > 0
                ? "fonts:Inter#Inter Variable, " + Settings.Language.Face
                : "fonts:Inter#Inter Variable");
            // The family is only used if a SemiBold typeface resolves from it; otherwise the
            // window keeps its default font.
            if (FontManager.Current.TryGetGlyphTypeface(new Typeface(family, weight: FontWeight.SemiBold), out _))
            {
                host.FontFamily = family;
            }
            host.FlowDirection = Settings.Language.RightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        }

        if (owner == null)
        {
            try
            {
                // If loading fails, the exception is swallowed and the window shows without an
                // icon.
                host.Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://GARMEZA GUI/Assets/garmeza.ico")));
            }
            catch (Exception)
            {
            }
        }

        host.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && card.Dismissable)
            {
                card.Cancel();
                e.Handled = true;
            }
        };
        // Handled in the bubble phase on the window, so a press anywhere in it reaches the card's
        // Side method.
        host.AddHandler(InputElement.PointerPressedEvent, (_, e) => card.Side(e, host), Avalonia.Interactivity.RoutingStrategies.Bubble);

        // Closing the window cancels the card. A card that cannot be dismissed keeps
        // its window open unless the application or the system is shutting down.
        bool ended = false;
        // ended is set when the card closes itself, so the window's own Close is never refused.
        host.Closing += (_, e) => { if (!ended && !card.Dismissable && e.CloseReason is not (WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown)) e.Cancel = true; };
        host.Closed += (_, _) => card.Cancel();

        card.Closed += () =>
        {
            ended = true;
            // Posted so that the window closes after the Closed handlers have finished running.
            Dispatcher.UIThread.Post(host.Close);
        };

        if (owner != null)
        {
            // The dialog task is not awaited; completion is tracked through done instead.
            host.ShowDialog(owner);
        }
        else
        {
            host.Show();
        }

        host.Activate();
        card.TakeFocus();
        await done.Task;
    }
}
