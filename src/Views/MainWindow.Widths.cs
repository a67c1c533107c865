using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Garmeza.Gui.Settings;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Garmeza.Gui.Views;

public partial class MainWindow : Window
{
    private void Fit(EditorView view, bool noNarrower = false)
    {
        _widening?.Invoke();
        _folding?.Invoke();
        if (!ReferenceEquals(PageHost.Content, view) || !AtRest || _filling || (_settingsLoaded && _settings.Value("window.fit_clip") == "false")) return;
        var (area, ch) = view.FitArea;
        if (area.Width < 8 || area.Height < 8 || ch <= 0) return;
        var screen = ScreenOf();
        if (screen == null || !ShowsAnywhere()) return;

        // A prior fit on this view: leaving the size it fit to means the edit the user wants.
        if (_beforeFit is null || !AtTheFit) { _beforeFit = null; _fitPosition = null; }
        // If the window still sits where the last fit moved it, the earlier position stands;
        // otherwise the user's current place does.
        var at = _fitPosition is {} asFit && Position == asFit
            ? _beforeFit is {} c ? c.Position : Position
            : Position;
        var before = _beforeFit is {} b ? (b.Width, b.Height, Position: at) : (Width, Height, Position: at);
        var outer = Bounds.Size is { Width: > 0, Height: > 0 } bounds ? bounds : new Size(Width, Height);
        // Extra DIPs the area needs beyond the window's outer size, measured from the size before
        // any earlier fit, so fits do not stack on each other.
        var w = area.Width + before.Width - outer.Width;
        var h = area.Height + before.Height - outer.Height;

        // Chrome is the frame size less the client size. It is zero until the frame is known, and
        // is never negative.
        var chrome = new Size(
            FrameSize is {} frame ? Math.Max(0, frame.Width - ClientSize.Width) : 0,
            FrameSize is {} frame2 ? Math.Max(0, frame2.Height - ClientSize.Height) : 0);
        var workArea = screen.WorkingArea;
        // WorkingArea is in device pixels. Dividing by Scaling gives DIPs, and the chrome comes
        // off so the frame and not just the client fits.
        var cap = new Size(workArea.Width / screen.Scaling - chrome.Width, workArea.Height / screen.Scaling - chrome.Height);
        var floor = Floor;

        // Width takes up the height shortfall times ch, less what the area already has over the
        // window. The floor holds the lower bound and the screen cap wins over both.
        var wantWidth = Math.Min(Math.Max(floor.Width, before.Width + h * ch - w), cap.Width);
        var grownWidth = w + wantWidth - before.Width;
        // Height never drops below the size before the fit. It grows by the new width over ch, but
        // no further than the width less SideRoom, and is capped by the screen.
        var wantHeight = Math.Min(Math.Max(before.Height, Math.Min(before.Height + grownWidth / ch - h, wantWidth - SideRoom)), cap.Height);

        var holdBoth = _fittedBoth;
        _fittedBoth = view.ShowsOther;
        if (!noNarrower) { _beforeBoth = null; _bothFit = null; }
        var viaBothShrink = false;
        if (noNarrower)
        {
            wantHeight = Math.Min(Height, cap.Height);
            if (view.ShowsOther)
            {
                // Beside at rest: both panes fit, width undisturbed; stack narrower than one is held.
                var beside = _beforeBoth is null ? view.BesideCost : 0;
                _beforeBoth ??= (Width, Position, view.PortraitPicked);
                wantWidth = beside > 0
                    ? Math.Min(OnPixels(Width + beside, screen.Scaling), cap.Width)
                    : Math.Min(Math.Max(wantWidth, Width), cap.Width);
            }
            else
            {
                if (_beforeBoth is {} bx && _bothFit is {} bf && Math.Abs(Width - bf.Width) < 1 && Position == bf.Position)
                {
                    // Stack returning: only from the size the last Both fit left, on the pane that fit it.
                    wantWidth = view.PortraitPicked == bx.Picked ? bx.Width : Math.Min(Math.Max(bx.Width, wantWidth), cap.Width);
                    at = bx.Position;
                    viaBothShrink = true;
                    _beforeBoth = null;
                }
                // Both to one: undisturbed keeps its width unless the pane needs more; after a held Both it grows back to content, as the auto-fit does.
                else if (holdBoth) wantWidth = Math.Min(Math.Max(wantWidth, before.Width), cap.Width);
                else wantWidth = Width;
            }
            if (!view.ShowsOther) { _beforeBoth = null; _bothFit = null; }
        }

        // A change under one DIP is treated as none. A stack return still runs, because its
        // position has to be restored.
        if (Math.Abs(wantWidth - Width) < 1 && Math.Abs(wantHeight - Height) < 1 && !viaBothShrink)
        {
            // Records the size this Both fit rests at, so a later stack return can tell whether
            // the user has resized since.
            if (noNarrower && view.ShowsOther) _bothFit = (Width, Position);
            return;
        }
        // Saved only once a change is really made, so Unfit has something to return to.
        _beforeFit = before;
        if (noNarrower && view.SlidesBeside && Motion.Enabled && Math.Abs(wantWidth - Width) >= 1)
        {
            SlideWidth(wantWidth);
            view.WindowFollows = _widening;
        }
        else
        {
            Width = wantWidth;
        }
        Height = wantHeight;
        _fitSize = new Size(wantWidth, wantHeight);

        // Frame size is in device pixels, client plus chrome times scaling, so it can be compared
        // with the work area's edges.
        var frameW = (int)Math.Round((wantWidth + chrome.Width) * screen.Scaling);
        var frameH = (int)Math.Round((wantHeight + chrome.Height) * screen.Scaling);
        if (noNarrower) at = viaBothShrink ? at : Position;
        // Pulls the frame left or up to stay on the screen, but never past the work area's left or
        // top edge.
        var placed = new PixelPoint(
            at.X + frameW > workArea.Right ? Math.Max(workArea.X, workArea.Right - frameW) : at.X,
            at.Y + frameH > workArea.Bottom ? Math.Max(workArea.Y, workArea.Bottom - frameH) : at.Y);
        if (placed != Position)
        {
            Position = placed;
            // Only a position this fit actually moved to is recorded, so a restore never moves a
            // window the user placed.
            _fitPosition = placed;
        }
        if (noNarrower && view.ShowsOther) _bothFit = (wantWidth, Position);
    }

    /// <summary>
    /// Snaps a width to whole device pixels, then sits 0.01 below so rounding back never adds a
    /// pixel: 300 DIP at 1.25 gives (375 - 0.01) / 1.25 = 299.992.
    /// </summary>
    private static double OnPixels(double width, double scaling) => (Math.Round(width * scaling) - 0.01) / scaling;

    private void Widen(EditorView view, double more) => WidenAs(view, more, false);

    private void WidenAs(EditorView view, double more, bool slide)
    {
        _widening?.Invoke();
        if (!ReferenceEquals(PageHost.Content, view) || !AtRest || _filling || !ShowsAnywhere()) return;
        // With fit_clip off, the width is still held to the floor and the screen cap.
        if (_settingsLoaded && _settings.Value("window.fit_clip") == "false") more = 0;
        var screen = ScreenOf();
        if (screen == null) return;
        var workArea = screen.WorkingArea;
        var chromeWidth = FrameSize is {} frame ? Math.Max(0, frame.Width - ClientSize.Width) : 0;
        var floor = Floor;
        // What the screen's edge or the floor held back of the last widening is still owed while the
        // window keeps the width it left: a side that closes gives back only the room it was given.
        var held = Math.Abs(Width - _widenHeld.At) < 1 ? _widenHeld.Held : 0;
        var wanted = Math.Min(Math.Max(floor.Width, Width + more + held), workArea.Width / screen.Scaling - chromeWidth);
        _widenHeld = (wanted, Width + more + held - wanted);
        if (Math.Abs(wanted - Width) < 1) return;
        // A left divider fit at this exact size: leaving the size it fit to is the edit; leaving back
        // need only land on the size left to, however the height has moved since.
        if (_beforeFit is {} stale && !AtTheFit) { _beforeFit = null; _fitPosition = null; }
        var at = _fitPosition is {} asFit && Position == asFit
            ? _beforeFit is {} c ? c.Position : Position
            : Position;
        _beforeFit = _beforeFit is {} b ? (b.Width, b.Height, Position: at) : (Width, Height, Position: at);
        // The divider's fits follow its backs too: a stack-return fit taken at this
        // size now names the Beside size this widening just replaced.
        var onBothFit = _bothFit is {} onFit && Math.Abs(Width - onFit.Width) < 1 && Position == onFit.Position;
        if (onBothFit)
        {
            // Shifts the remembered Beside width by the same amount this widening adds, so a later
            // stack return lands on a width that matches.
            if (_beforeBoth is {} asSize) _beforeBoth = (asSize.Width + wanted - Width, asSize.Position, asSize.Picked);
        }
        if (slide && Motion.Enabled && TopLevel.GetTopLevel(view) != null)
        {
            SlideWidth(wanted, done => view.SlideStep?.Invoke(done));
            view.WindowFollows = _widening;
        }
        else Width = wanted;
        _fitSize = new Size(wanted, Height);
        var frameW = (int)Math.Round((wanted + chromeWidth) * screen.Scaling);
        if (Position.X + frameW > workArea.Right)
        {
            Position = new PixelPoint(Math.Max(workArea.X, workArea.Right - frameW), Position.Y);
            _fitPosition = Position;
        }
        if (onBothFit)
            _bothFit = (wanted, Position);
    }

    private (Size, PixelPoint) BeforeHistory(Size size, PixelPoint position)
    {
        // Order matters: the running growth comes first, then the owed one, then the one being
        // given back. The first whose width matches within one DIP undoes the growth.
        foreach (var g in new[] { _historyGrowth.Grown > 0 ? (HistoryGrowth?)_historyGrowth : null, _historyOwed, _historyGivingBack })
            if (g is {} asG && Math.Abs(size.Width - asG.Width) < 1)
                return (new(asG.Before, size.Height), position == asG.To ? asG.From : position);
        return (size, position);
    }

    private void PayHistoryOwed()
    {
        if (_historyOwed is not {} owed || !AtRest) return;
        _historyOwed = null;
        // A page that still needs side room, or a width the user has changed, cancels the
        // repayment. The debt is dropped either way.
        if (PageHost.Content is IPaneRoom { SideRoom: > 0 } || Math.Abs(Width - owed.Width) >= 1) return;
        var at = Position;
        Width = owed.Before;
        if (at == owed.To) Position = owed.From;
    }

    /// Returns (pixels grown, layout headroom) errs toward missing: fractional DIP or scale drift could exceed the path.
    private (double Grown, double Spare) GrowForHistory(double more, bool instant, Action done)
    {
        var was = _historyStop != null;
        _historyStop?.Invoke();
        _widening?.Invoke();
        if (PageHost.Content is not IPaneRoom far || _filling)
        {
            // Clobbering a running glide would leak its growth: paid but never given back.
            _historyGrowth = default;
            _historyGivingBack = null;
            done();
            return (0, 0);
        }
        if (more < 0)
        {
            var owed = _historyGrowth;
            _historyGrowth = default;
            if (owed.Grown <= 0) { done(); return (owed.Spare, owed.Spare / 2); }
            // Not at rest: the shrink is deferred to PayHistoryOwed, which runs when a glide ends.
            if (!AtRest) { _historyOwed = owed; done(); return (owed.Spare, owed.Spare / 2); }
            // The same growth obliges twice: once here, once at teardown. Give what still shows of it.
            // An interruption had already drawn the page under the glide; what is here stays.
            var from = was || Math.Abs(Width - owed.Width) < 1
                ? owed.Before
                : Math.Max(Floor.Width, Width - owed.Grown);
            var backTo = owed.To is {} leg && (was || Position == leg) ? (PixelPoint?)owed.From : null;
            var givenBack = Width - from;
            _historyGivingBack = owed;
            GlideHistory(from, backTo, instant, done, keepCap: true);
            return (givenBack + owed.Spare, owed.Spare / 2);
        }
        if (was && _historyGivingBack is {} back)
        {
            _historyGivingBack = null;
            // The pane's cap is what shrank the column: both saw the walk they interrupted, so they grow back together.
            _historyGrowth = back;
            var grown = back.Width - Width;
            GlideHistory(back.Width, back.To, instant, done);
            return (grown, 0);
        }
        _historyGivingBack = null;
        _historyOwed = null;
        var handedOn = _historyHandedOn;
        _historyHandedOn = null;
        // A growth handed on from the earlier page is undone first, so the new one is measured
        // from the pre-history width.
        var wantWidth = handedOn is {} hand ? Math.Abs(Width - hand.Width) < 1 ? hand.Before : Math.Max(_floorWidth, Width - hand.Grown) : Width;
        var wantPosition = handedOn is {} handed && Position == handed.To ? handed.From : Position;
        var inset = InsetFor(far);
        var parent = PageColumn.Parent as Control;
        var parentWidth = parent is null ? 0 : parent.Bounds.Width;
        var cap = parentWidth - (Width - wantWidth);
        var floor = Math.Min(LimitFor(far) - far.SideRoom, Math.Max(0, cap - inset.Left - inset.Right));
        var granted = Math.Max(0, cap - inset.Left - inset.Right - floor);
        var scaling = RenderScaling;
        // The pane width is rounded to an even number of device pixels, rounding up for the
        // request and down for the grant, so half of it, pane / 2, lands on whole pixels.
        var pane = Math.Min(Math.Ceiling(more * scaling / 2) * 2 / scaling, Math.Floor(granted * scaling / 2) * 2 / scaling);
        pane = Math.Max(0, pane);
        var screen = ScreenOf();
        var frame = FrameSize is {} frame2 ? frame2 : new Size(0, 0);
        var chromeWidth = frame is var (chromeOuter, _) ? Math.Max(0, chromeOuter - ClientSize.Width) : 0;
        var mostWidth = MostWidth();
        // Whatever the pane cannot take comes from widening the window, up to the screen width,
        // snapped to device pixels.
        var grownWidth = Math.Round(Math.Max(wantWidth, Math.Min(wantWidth + Math.Max(0, more - pane), mostWidth)) * scaling) / scaling;
        var rest = AtRest && grownWidth - wantWidth >= 0.5 ? grownWidth - wantWidth : 0;
        // Less than half a DIP of growth in total is treated as nothing to do. Any owed shrink is
        // still paid and done still runs.
        if (rest + pane < 0.5)
        {
            PayHistoryOwed();
            done();
            return (0, 0);
        }
        // The column is capped at its final width before the glide starts, so the page does not
        // reflow on every frame.
        PageColumn.MaxWidth = floor + pane + rest;
        // Landing on the canvas strike the window has already passed would overlap it;
        // the new edge is known here, so put the frame where the widened one will sit.
        PixelPoint? end = null;
        if (rest > 0 && screen is not null)
        {
            var workArea = screen.WorkingArea;
            var frameEdge = (int)Math.Round((grownWidth + chromeWidth) * screen.Scaling);
            if (wantPosition.X + frameEdge > workArea.Right)
                end = new PixelPoint(Math.Max(workArea.X, workArea.Right - frameEdge), wantPosition.Y);
        }
        end ??= wantPosition == Position ? (PixelPoint?)null : wantPosition;
        _historyGrowth = new HistoryGrowth(rest, rest > 0 ? grownWidth : wantWidth, wantWidth, pane, wantPosition, end);
        if (rest <= 0) { PayHistoryOwed(); done(); return (pane, pane / 2); }
        GlideHistory(grownWidth, end, instant, done);
        return (pane + rest, pane / 2);
    }

    private double MostWidth()
    {
        var screen = ScreenOf();
        var chromeWidth = FrameSize is {} frame ? Math.Max(0, frame.Width - ClientSize.Width) : 0;
        return WorkingWidthForTest is {} assumed ? assumed
            : screen is null ? double.PositiveInfinity : screen.WorkingArea.Width / screen.Scaling - chromeWidth;
    }

    internal bool PaneFloats(double more)
    {
        if (!AtRest || _filling) return true;
        // The later pane arrives from the earlier pane's own size at most; growing the heavier page arrives from short of it.
        var arrive = _historyHandedOn is {} hand ? Math.Abs(Width - hand.Width) < 1 ? hand.Before : Math.Max(_floorWidth, Width - hand.Grown) : Width;
        return arrive >= FloatsFrom - 0.5 || arrive + more > MostWidth() + 0.5;
    }

    /// <summary>Where the later page's arrival stops growing the window: one pane and the room for it, and never a widening taller than a screen can take.</summary>
    public double FloatsFrom => Math.Max(_floorWidth + PaneOver.Room, 0.7 * MostWidth());

    private void HistoryPageBack()
    {
        if (PageHost.Content is not IPaneRoom far || _filling) return;
        PageColumn.MaxWidth = LimitFor(far);
        PageColumn.Margin = InsetFor(far);
    }

    private void GlideHistory(double wanted, PixelPoint? place, bool instant, Action done, bool keepCap = false)
    {
        var finished = false;
        Action end = null;
        // The end handler acts once, and not after the run was stopped. It lands the width, clears
        // the widening and stop hooks, lifts the cap unless keepCap is set, and pays any owed shrink.
        end = () => { if (Volatile.Read(ref finished)) return; Volatile.Write(ref finished, true); Width = wanted; if (place is { } at) Position = at; _widening = null; _historyStop = null; if (!keepCap) PageColumn.MaxWidth = double.PositiveInfinity; PayHistoryOwed(); done(); };
        if (instant || !Motion.Enabled || ScreenOf() is null) { end(); return; }
        var from = Width;
        var fromX = Position.X;
        var top = TopLevel.GetTopLevel(this);
        var once = false;
        if (once && wanted > from)
        {
            Width = wanted;
            if (place is { } at) Position = at;
        }
        TimeSpan? start = null;
        _widening = end;
        _historyStop = () => Volatile.Write(ref finished, true);
        if (top is null) { end(); return; }
        // Its own clock: a window can be of a kind with no animation frames at all
        void Frame(TimeSpan now)
        {
            if (Volatile.Read(ref finished)) return;
            var began = start ?? (start = now).Value;
            // t runs from 0 to 1 over Motion.Widen milliseconds and is clamped, so the last frame
            // lands exactly on wanted.
            var t = Math.Min((now - began).TotalMilliseconds / Motion.Widen, 1);
            var x = Motion.Ease.Ease(t);
            if (!once) Width = from + (wanted - from) * x;
            if (place is { } target) Position = new PixelPoint((int)Math.Round(fromX + (target.X - fromX) * x), target.Y);
            if (t < 1) top.RequestAnimationFrame(Frame); else end();
        }
        top.RequestAnimationFrame(Frame);
    }

    public static double? WorkingWidthForTest { get; set; }

    private void GiveBackHistory(bool handOn = false)
    {
        _widening?.Invoke();
        var given = _historyGivingBack ?? (_historyGrowth.Grown > 0 ? (HistoryGrowth?)_historyGrowth : null);
        _historyGrowth = default;
        _historyGivingBack = _historyHandedOn = null;
        if (given is not {} g) return;
        // At rest with handOn set, the growth is kept for the next page instead of being shrunk
        // now, so it can start from the pre-history width.
        if (handOn && AtRest) { _historyHandedOn = g; return; }
        GiveBack(g);
    }

    private void GiveBack(HistoryGrowth given)
    {
        if (!AtRest) { _historyOwed = given; return; }
        var at = Position;
        // Only an untouched width returns to the exact prior width. A width the user has changed
        // loses just the grown part, held to the floor less SideRoom.
        var wasWidth = Math.Abs(Width - given.Width) < 1 ? given.Before : Math.Max(Floor.Width - SideRoom, Width - given.Grown);
        Width = wasWidth;
        if (at == given.To) Position = given.From;
    }

    private void SlideWidth(double to, Action<double> step = null)
    {
        var from = Width;
        var pageFrom = PageArea.Bounds.Width;
        object hold = _pageHold = new object();
        Action finish = null;
        finish = SlideWidth(this, to, () =>
        {
            if (ReferenceEquals(_widening, finish)) _widening = null;
            // Only the glide's own ends: a gesture's wait, and a glide widened over by another, keep the width as the last frame left it.
            if (hold != null) LetThePageGo(hold, pageFrom + to - from);
        }, done =>
        {
            if (hold != null && ReferenceEquals(_pageHold, hold))
                PageArea.Width = pageFrom + (done >= 1 ? to - from : Math.Round((to - from) * Motion.Ease.Ease(done) * RenderScaling) / RenderScaling);
            step?.Invoke(done);
        });
        _widening = finish;
    }

    private void LetThePageGo(object hold, double to)
    {
        var since = Environment.TickCount64;
        void next(TimeSpan _)
        {
            if (!ReferenceEquals(_pageHold, hold)) return;
            var delta = to - PageArea.Bounds.Width;
            // Steps the page toward its target with the eased fraction over Motion.Widen. Once it
            // is within half a DIP, the hold is released and Width goes to NaN so layout sizes the
            // page again.
            if (delta is <= -0.5 or >= 0.5)
                PageArea.Width = PageArea.Bounds.Width + Math.Round(delta * Motion.Ease.Ease((Environment.TickCount64 - since) / Motion.Widen) * RenderScaling) / RenderScaling;
            else
            { _pageHold = null; PageArea.Width = double.NaN; return; }
            // Reposted at Loaded priority, so each step sees the bounds from the previous layout
            // pass.
            Dispatcher.UIThread.Post(() => next(default), DispatcherPriority.Loaded);
        }
        next(default);
    }

    /// <summary>Glides the window's width to <paramref name="to"/> over animation frames.</summary>
    public static Action SlideWidth(Window window, double to, Action done = null, Action<double> step = null)
    {
        var from = window.Width;
        var finished = false;
        var once = false;
        if (once && to > from) window.Width = to;

        TimeSpan? start = null;
        void Finish()
        {
            if (finished) return;
            finished = true;
            step?.Invoke(1);
            window.Width = to;
            done?.Invoke();
        }
        void Frame(TimeSpan now)
        {
            if (finished) return;
            var began = start ?? (start = now).Value;
            var t = Math.Min((now - began).TotalMilliseconds / Motion.Widen, 1);
            var eased = Motion.Ease.Ease(t);
            // Intermediate widths are snapped to device pixels. The final frame sets the target
            // exactly.
            var width = t >= 1 ? to : Math.Round((from + (to - from) * eased) * window.RenderScaling) / window.RenderScaling;
            if (!once) window.Width = width;
            step?.Invoke(t);
            if (t < 1) window.RequestAnimationFrame(Frame); else Finish();
        }
        window.RequestAnimationFrame(Frame);
        return Finish;
    }

    /// <summary>Return the window to its size and place from before the fit.</summary>
    private void Unfit()
    {
        // Restores the earlier size only while the window still has the size it was fitted to. A
        // user resize keeps the user's size.
        if (_beforeFit is {} b && AtTheFit)
        {
            var moved = _fitPosition is {} asFit && Position == asFit;
            Width = b.Width;
            Height = b.Height;
            // Moves back only if the fit itself moved the window and it has not been dragged
            // since.
            if (moved) Position = b.Position;
        }
        _beforeFit = null;
        _fitPosition = null;
    }

    /// <summary>Count this departure's step, whatever name it lands under.</summary>
    private int Depart() => ++_navigation;

    private bool Returning(string where) => _returning is {} back && back.Down != null && back.Where == where;
}
