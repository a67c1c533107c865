/*
 * Handles the input, geometry and teardown of a hover popup card that shows a picture or a clip
 * over a target control. While the popup is unpinned, moving off the picture or turning the wheel
 * shuts it, or the wheel steps through the order when Steps allows. A press pins it, and pinning
 * adds a tunnel handler on the top level so clicks outside can close it. Once pinned, double
 * clicks toggle a filled size, the wheel resizes the card and then zooms, dragging pans a zoomed
 * view, and keys drive playback and stepping. The handlers share _zoom, _pan, _pinned, _before and
 * _panFrom, along with static slots on HoverPreview that Close clears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views
{
    public static partial class HoverPreview
    {
        private sealed partial class Pop
        {
            /// <summary>
            /// Cursors chosen by ShowPointer: a hand normally, size-all while zoomed so the view
            /// can be dragged, and none while the controls rest.
            /// </summary>
            static readonly Cursor Hand = new(StandardCursorType.Hand);
            static readonly Cursor Moving = new(StandardCursorType.SizeAll);
            static readonly Cursor Hidden = new(StandardCursorType.None);

            static readonly TimeSpan PeekLatest = TimeSpan.FromMilliseconds(300);
            static readonly int[] StillSteps = { 480, 640, 800, 960, 1280, 1600, 1920, 2560, 3840 };
            /// <summary>
            /// Any value of the variable other than exactly "0", including no variable at all,
            /// leaves this on.
            /// </summary>
            static readonly bool AheadOn = Environment.GetEnvironmentVariable("GARMEZA_ALBUM_AHEAD") != "0";
            static readonly TimeSpan RiseLatest = TimeSpan.FromMilliseconds(300);
            static readonly TimeSpan LeavingLatest = TimeSpan.FromMilliseconds(600);

            // Where the picture shows inside the card (after zoom and pan), which part of
            // it is seen, and which controls lie over it.
            HoverPreview.Spot? Spot(double aspect)
            {
                // Card size in layout units; a card with no size, or an aspect that is zero or
                // negative, yields no spot.
                double wide = _card.Width, tall = _card.Height;
                if (wide < 1 || tall < 1 || aspect <= 0)
                    return null;
                // If the fitted picture misses the card by at most 2 device pixels on both axes,
                // it is snapped to the full card. For example, a 400x300 card at scale 1 with
                // aspect 1.34 fits to 400x298.5, and it snaps because 1.5 <= 2.
                var fit = Compositing.Fit(new Size(aspect, 1), new Size(wide, tall));
                if (Math.Abs(fit.Width - wide) * _scale <= 2 && Math.Abs(fit.Height - tall) * _scale <= 2)
                    fit = new Size(wide, tall);
                double left = (wide - fit.Width) / 2, top = (tall - fit.Height) / 2;
                // Applies the same scale-then-translate as the RenderTransform set in Zoomed. For
                // example, a 400x300 fit with zoom 2 and pan (-100,-50) gives shown
                // (-100,-50,800,600).
                var shown = new Rect(_pan.X + left * _zoom, _pan.Y + top * _zoom, fit.Width * _zoom, fit.Height * _zoom);
                var seen = shown.Intersect(new Rect(0, 0, wide, tall));
                if (seen.Width < 1 || seen.Height < 1)
                    return null;
                // Fractions of the picture that are visible. In the example above, seen is
                // (0,0,400,300), so part is (0.125, 0.083, 0.5, 0.5).
                var part = new Rect((seen.X - shown.X) / shown.Width, (seen.Y - shown.Y) / shown.Height,
                    seen.Width / shown.Width, seen.Height / shown.Height);
                // The spot counts as steady only once the card is put, not gone, past the loader
                // and laid out.
                bool steady = _put && !_gone && !_waiting.IsVisible && _card.Bounds.Width >= 1;
                var band = _controls;
                // Overlay controls are reported only while the band is visible and not faded out;
                // the count is added under the same test.
                IReadOnlyList<Control> over = band == null || !(band.Opacity > 0) || !band.IsVisible
                    ? Array.Empty<Control>()
                    : band.Over;
                if (_count != null && _count.Opacity > 0 && _count.IsVisible)
                    over = over.Append<Control>(_count).ToArray();
                return new HoverPreview.Spot(seen, part, over, steady);
            }

            void Resize(double wide)
            {
                // Keeps the current centre so the card grows or shrinks around it.
                LetGoOfLeaving();
                var middle = Middle;
                _card.Width = Whole(wide);
                _card.Height = Tall(_card.Width);
                // Shrinks the width by 2 device pixels at a time until the height fits the room
                // less a 16-unit margin, or the width falls to 64.
                while (_card.Height > Room.Height - 16 + 0.01 && _card.Width > 64)
                {
                    _card.Width -= 2 / _scale;
                    _card.Height = Tall(_card.Width);
                }
                Place(middle);
                // The clip is sized in device pixels, so the layout size is multiplied by _scale.
                _clip?.Resize(_card.Width * _scale, _card.Height * _scale);
                // Any resize drops the zoom and pan.
                _zoom = 1;
                _pan = default;
                Zoomed();
            }

            double Most => MostFor(_aspect);

            /// <summary>
            /// Widest card that fits the room less 16 on each axis at this aspect. For example, a
            /// 1000x700 room at aspect 1.5 gives min(984, 684*1.5 = 1026) = 984.
            /// </summary>
            double MostFor(double aspect) => Math.Min(Room.Width - 16, (Room.Height - 16) * aspect);

            void Pin()
            {
                // Pinning happens only once; repeated presses do nothing here.
                if (_pinned)
                    return;
                _pinned = true;
                HoverPreview._held = this;
                // Focus lets Keys receive key presses.
                _card.Focus();
                if (!_play && _sheet is { } sheet)
                    HoverPreview.Show(sheet.Still, _path, _version, 3840, _cancel, _ => { }, () => !sheet.Gone);
                if (TopLevel.GetTopLevel(_overlay) is { } top)
                {
                    _top = top;
                    // Tunnel routing with handledEventsToo set lets Outside see every press in the
                    // window first, including presses that are already handled.
                    top.AddHandler(InputElement.PointerPressedEvent, Outside, RoutingStrategies.Tunnel, true);
                }
            }

            void Outside(object? sender, PointerPressedEventArgs e)
            {
                // Ignores presses while the menu is up, and the press this popup has already
                // eaten.
                if (_menuUp || e == _eaten)
                    return;
                var source = e.Source as Visual;
                if (source != null && (source == _card || _card.IsVisualAncestorOf(source)))
                    return;
                // A double left click on the picture after pinning through it is left for
                // OnPicture, which turns it into Fill.
                if (_pinnedOnPicture && e.ClickCount >= 2
                    && e.GetCurrentPoint(_target).Properties.IsLeftButtonPressed && PressedOnPicture(e))
                    return;
                Eat(e, null);
                Shut("a click outside it");
            }

            void Rouse()
            {
                // Shows the controls and restarts the fade timer, so Faded fires a full interval
                // after the last activity.
                Rest(false);
                _fade.Stop();
                _fade.Start();
            }

            void Rest(bool resting)
            {
                _resting = resting;
                if (_controls != null)
                {
                    _controls.Opacity = resting ? 0 : 1;
                    // Hidden controls also stop taking hits, so they cannot be clicked while
                    // invisible.
                    _controls.IsHitTestVisible = !resting;
                }
                _count.Opacity = resting ? 0 : 1;
                ShowPointer();
            }

            void ShowPointer()
            {
                // Resting wins over zoom, and zoom wins over the plain hand.
                _card.Cursor = _resting ? Hidden : _zoom > 1 ? Moving : Hand;
            }

            void Pressed(object? sender, PointerPressedEventArgs e)
            {
                var point = e.GetCurrentPoint(_card);
                if (point.Properties.IsRightButtonPressed)
                {
                    // A right press pins the card and returns without marking the event handled.
                    Pin();
                    return;
                }
                // Presses on the controls band are left to the controls.
                if (!point.Properties.IsLeftButtonPressed || (_controls?.IsPointerOver ?? false))
                    return;
                e.Handled = true;
                if (e.ClickCount >= 2)
                {
                    Fill();
                    return;
                }
                if (!_pinned)
                {
                    Pin();
                    return;
                }
                // When pinned and zoomed, a left press starts a pan; capture keeps moves and the
                // release coming to the card even off its edge.
                if (_zoom > 1)
                {
                    _panFrom = e.GetPosition(_card);
                    _dragging = true;
                    e.Pointer.Capture(_card);
                    return;
                }
                if (_play)
                    _single.Start();
            }

            // Toggles between the widest card the window gives and the size it had before.
            void Fill()
            {
                _single.Stop();
                Pin();
                // _before holds the width from before filling, so a second Fill restores it; Wheel
                // clears it when it resizes.
                if (_before is double before)
                {
                    _before = null;
                    Resize(before);
                    return;
                }
                _before = _card.Width;
                Resize(Most);
                // A filled card is centred in the room.
                Place(new Point(Room.Width / 2, Room.Height / 2));
            }

            void OnPicture(object? sender, PointerPressedEventArgs e)
            {
                // Handles presses on the target picture itself, registered on _keys, before the
                // popup has been put or while a menu is up.
                if (_gone || !_put || _menuUp || !PressedOnPicture(e))
                    return;
                var buttons = e.GetCurrentPoint(_target).Properties;
                if (_pinned)
                {
                    // When pinned, only a double left click that follows a pin made on the picture
                    // fills; the flag is cleared so that happens once.
                    if (_pinnedOnPicture && e.ClickCount >= 2 && buttons.IsLeftButtonPressed)
                    {
                        _pinnedOnPicture = false;
                        Eat(e, null);
                        Fill();
                    }
                    return;
                }
                if (buttons.IsRightButtonPressed)
                {
                    // An unpinned right press is eaten, and a context request is raised on the
                    // card at the release, unless the popup is gone by then.
                    Eat(e, up =>
                    {
                        if (!_gone)
                            _card.RaiseEvent(new ContextRequestedEventArgs(up));
                    });
                    Pin();
                    return;
                }
                if (!buttons.IsLeftButtonPressed)
                    return;
                Eat(e, null);
                if (e.ClickCount >= 2)
                {
                    Fill();
                    return;
                }
                Pin();
                // Marks that the pin came from the picture, so a following double click counts for
                // Outside and OnPicture.
                _pinnedOnPicture = true;
            }

            bool PressedOnPicture(PointerPressedEventArgs e)
            {
                // The press must land on the target or inside it, but not on
                // HoverPreview._insideKey or anything within that.
                if (e.Source is not Visual source || (source != _target && !_target.IsVisualAncestorOf(source)))
                    return false;
                var key = HoverPreview._insideKey;
                return key == null || (source != key && !key.IsVisualAncestorOf(source));
            }

            /// <summary>
            /// Lets other handlers tell whether this popup consumed a press.
            /// </summary>
            public bool Took(PointerPressedEventArgs e) => e == _eaten;

            void Moved(object? sender, PointerEventArgs e)
            {
                Roused(e);
                // A left-button drag moves the pan by the pointer's change since the last move,
                // then clamps it in Zoomed.
                if (_panFrom is Point from && _zoom > 1 && e.GetCurrentPoint(_card).Properties.IsLeftButtonPressed)
                {
                    LetGoOfLeaving();
                    var at = e.GetPosition(_card);
                    _pan += at - from;
                    _panFrom = at;
                    Zoomed();
                    return;
                }
                // Outside of a pan, only an unpinned popup that is up and not being dragged reacts
                // to moves.
                if (_pinned || _dragging || _menuUp || !_put)
                    return;
                if (_target.TranslatePoint(default, _overlay) is not Point topLeft
                    || _target.TranslatePoint(new Point(_target.Bounds.Width, _target.Bounds.Height), _overlay) is not Point bottomRight)
                    return;
                var picture = new Rect(topLeft, bottomRight);
                // If the card overlaps the picture in overlay space and the pointer is more than 6
                // units outside the picture, the popup shuts.
                if (picture.Intersects(new Rect(Canvas.GetLeft(_card), Canvas.GetTop(_card), _card.Width, _card.Height))
                    && !picture.Inflate(6).Contains(e.GetPosition(_overlay)))
                    Shut("the pointer moved on its popup off the picture");
            }

            void Zoomed()
            {
                double wide = _card.Width, tall = _card.Height;
                // Clamps the pan so the zoomed view always covers the card. For example, width 400
                // at zoom 2 allows pan.X in [-400, 0]; at zoom 1 the pan is forced to 0.
                _pan = new Point(Math.Clamp(_pan.X, wide - wide * _zoom, 0), Math.Clamp(_pan.Y, tall - tall * _zoom, 0));
                _view.RenderTransform = new MatrixTransform(Matrix.CreateScale(_zoom, _zoom) * Matrix.CreateTranslation(_pan.X, _pan.Y));
                ShowPointer();
            }

            // Unzoomed, the wheel resizes the card; once it is as wide as it gets, or
            // already zoomed, it zooms into the picture around the pointer.
            void Wheel(PointerWheelEventArgs e)
            {
                // Each notch scales by 1.15: a delta of 1 gives 1.15 and a delta of -1 gives about
                // 0.87.
                double by = Math.Pow(1.15, e.Delta.Y);
                double least = Math.Min(_wide, 320);
                var at = e.GetPosition(_card);
                // && binds before ||, so the card resizes when growing unzoomed below Most, or
                // when shrinking unzoomed; every other case zooms.
                if (by > 1 && _zoom <= 1 && _card.Width < Most - 0.5 || by < 1 && _zoom <= 1)
                {
                    _before = null;
                    Resize(Math.Clamp(_card.Width * by, least, Most));
                    return;
                }
                // Zoom stays within 1 to 6; zooming out at 1 is handled above as a resize.
                double zoom = Math.Clamp(_zoom * by, 1, 6);
                LetGoOfLeaving();
                // Keeps the point under the pointer fixed. For example, with the pointer at x 200,
                // pan 0 and zoom 1 going to 1.15, pan.X becomes 200 - 200*1.15 = -30.
                _pan = new Point(at.X - (at.X - _pan.X) * zoom / _zoom, at.Y - (at.Y - _pan.Y) * zoom / _zoom);
                _zoom = zoom;
                Zoomed();
            }

            void Keys(object? sender, KeyEventArgs e)
            {
                // Keys apply only to a pinned card.
                if (!_pinned)
                    return;
                bool alt = e.KeyModifiers.HasFlag(KeyModifiers.Alt);
                switch (e.Key)
                {
                    case Key.Escape:
                        _dismiss();
                        break;
                    case Key.Space:
                        if (!_play)
                            return;
                        _clip?.PlayOrPause();
                        Rouse();
                        break;
                    case Key.M:
                        if (_controls == null)
                            return;
                        _controls.Mute();
                        Rouse();
                        break;
                    case Key.Enter:
                        Open();
                        break;
                    case Key.Left:
                    case Key.Right:
                        // Alt, or a still, steps through the order. Otherwise the clip jumps 5
                        // seconds, or 1 second with Shift.
                        if (alt || !_play)
                        {
                            Step(e.Key == Key.Right);
                            break;
                        }
                        _clip?.Jump((e.Key == Key.Right ? 1 : -1) * (e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 1d : 5d));
                        Rouse();
                        break;
                    default:
                        // Unlisted keys and refused actions return without marking the event
                        // handled.
                        return;
                }
                e.Handled = true;
            }

            // Moves to the next (or previous) picture or video in the order, skipping
            // files that are neither or can no longer be read.
            bool Step(bool forward)
            {
                var order = _order?.Invoke();
                if (order == null || order.Count <= 0)
                    return false;
                int by = forward ? 1 : -1;
                // Walks from the current path's index in the chosen direction and stops at either
                // end of the list.
                for (int i = IndexOf(order, _path) + by; i >= 0 && i < order.Count; i += by)
                {
                    string path = order[i];
                    bool video = FileKinds.IsVideo(path);
                    if (!video && !FileKinds.IsPicture(path))
                        continue;
                    long version;
                    try
                    {
                        // Files whose version cannot be read are skipped.
                        version = Thumbnails.VersionOf(new FileInfo(path));
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    // A video is loaded as a clip only when Clips.Available is true.
                    Load(path, version, video && Clips.Available);
                    return true;
                }
                return false;
            }

            public bool For(Control target) => _target == target;

            /// <summary>
            /// Rest time is the time carried over plus what the stopwatch has run.
            /// </summary>
            double Rested => (_restedBefore + _rested.Elapsed).TotalSeconds;

            // Null while the preview is up and seen; otherwise a line saying what went wrong.
            public string? Trouble(bool last = true)
            {
                double card = _card.Opacity;
                double sheet = _sheet?.Root is { IsVisible: true } root ? root.Opacity : 0;
                bool layered = _clip?.Layered ?? false;
                double x = Canvas.GetLeft(_card), y = Canvas.GetTop(_card);
                double wide = _card.Bounds.Width, tall = _card.Bounds.Height;
                var room = Room;
                // In sight means the card is on the overlay, effectively visible, at least 32x18,
                // and overlapping the room.
                bool inSight = _card.Parent == _overlay && _card.IsEffectivelyVisible && wide >= 32 && tall >= 18
                    && x < room.Width && y < room.Height && x + wide > 0 && y + tall > 0;
                // Seen adds full opacity on the card and view, and an opaque sheet unless the clip
                // is layered.
                bool seen = inSight && card >= 0.99 && _view.Opacity >= 0.99 && (sheet >= 0.99 || layered);
                string? unseen = _play && _put && _ready && _appeared && seen ? _clip?.Unseen() : null;
                // Once _told is set, every later call returns null, so a problem is reported at
                // most once.
                if (_told || _put && _ready && _appeared && !_waiting.IsVisible && !_gone && seen && unseen == null)
                    return null;
                // A call with last false that is not gone defers with "later" rather than
                // reporting.
                if (!last && !_gone)
                    return "later";
                _said = true;
                _told = true;
                // Names the first condition that failed, in the order in which the popup comes up.
                string state = _gone ? "gone"
                    : !_put ? "still loading unseen"
                    : _waiting.IsVisible ? "up with the loader"
                    : !_appeared ? "up, not faded in"
                    : !_ready ? "up, not ready"
                    : !inSight ? "up, out of sight"
                    : !seen ? "up, not seen"
                    : "up, its clip " + unseen;
                return FormattableString.Invariant($"{HoverPreview.Named(_path)} {state} {Rested:0.0} s into the rest: picture {_stillSaid}, card {card:0.00}, view {_view.Opacity:0.00}, sheet {sheet:0.00}, ")
                    + (_put
                        ? FormattableString.Invariant($"layer copy {_lit.Opacity:0.00}{(layered ? " on the layer" : "")}, at {x:0},{y:0} {wide:0}x{tall:0} in {room.Width:0}x{room.Height:0}{(_card.Parent == _overlay ? "" : ", off the window's overlay")}{(_card.IsEffectivelyVisible ? "" : ", hidden")}, ")
                        : "")
                    + (_play ? "clip " + (_clip?.Said() ?? "none") : "a still");
            }

            void Shut(string why)
            {
                // The reason is set on HoverPreview only for the duration of _close.
                HoverPreview._shut = why;
                _close();
                HoverPreview._shut = null;
            }

            public bool IsUp => _put;

            // The pointer moved on the picture before the popup came up: its waits start over.
            public void Stirred()
            {
                // Only acts before the popup is up and while not already coming soon.
                if (_put || _gone || _soon)
                    return;
                _restedBefore = TimeSpan.Zero;
                _rested.Restart();
                var soonest = _soonest;
                // Each timer restarts at its base interval only if it was already running.
                if (soonest != null && soonest.IsEnabled)
                {
                    soonest.Stop();
                    soonest.Interval = HoverPreview.PopupSoonest;
                    soonest.Start();
                }
                var latest = _latest;
                if (latest != null && latest.IsEnabled)
                {
                    latest.Stop();
                    latest.Interval = HoverPreview.PopupLatest;
                    latest.Start();
                }
            }

            /// <summary>
            /// Paths loading ahead plus the current one.
            /// </summary>
            public IEnumerable<string> Opened => _ahead.Keys.Append(_path);

            public void Close()
            {
                // Marked gone first, so the context request callback and SayTrouble stop acting.
                _gone = true;
                if (HoverPreview._up == this)
                    HoverPreview._up = null;
                _keys?.RemoveHandler(InputElement.KeyDownEvent, TopKeys);
                _keys?.RemoveHandler(InputElement.PointerPressedEvent, OnPicture);
                foreach (var (path, task) in _ahead)
                    Drop(path, task);
                _ahead.Clear();
                _soonest?.Stop();
                _latest?.Stop();
                _single.Stop();
                _fade.Stop();
                if (HoverPreview._showing is { } showing && showing.Item2 == _clip)
                    HoverPreview._showing = null;
                if (_leaving != null || _play && (_clip?.Layered ?? false))
                    _view.Opacity = 0;
                // Bumping the turn counters marks leaving and stepping work already under way as
                // stale.
                _leavingTurn++;
                _stepTurn++;
                _leaving?.Stop(true, false);
                _leaving = null;
                _clip?.Stop(true, true);
                if (_sheet != null && _clip != null)
                    _sheet.Kept = _clip;
                if (HoverPreview._card == _card)
                    HoverPreview._card = null;
                if (HoverPreview._held == this)
                    HoverPreview._held = null;
                _top?.RemoveHandler(InputElement.PointerPressedEvent, Outside);
                _card.IsHitTestVisible = false;
                // The card fades out, and is removed Motion.Quick plus 30 ms later when it was put
                // and motion is on; otherwise it is removed at once.
                _card.Transitions = Motion.On(Visual.OpacityProperty, Motion.Quick);
                _card.Opacity = 0;
                if (_put && Motion.Enabled)
                {
                    DispatcherTimer.RunOnce(Away, Motion.Quick + TimeSpan.FromMilliseconds(30));
                    return;
                }
                Away();

                void Away()
                {
                    _overlay.Children.Remove(_card);
                    Thumbnails.LetGo(_card);
                    _old?.LetGo();
                    _sheet?.LetGo();
                    _card.ContextMenu = null;
                }
            }

            void PutNow(object? sender, EventArgs e)
            {
                // Timer handler that puts the popup.
                Put();
            }

            void ClickedOnce(object? sender, EventArgs e)
            {
                // Fires only if no double click stopped _single first.
                _single.Stop();
                _clip?.PlayOrPause();
            }

            void Faded(object? sender, EventArgs e)
            {
                _fade.Stop();
                // While the pointer is on the controls or a pan is under way, the fade is pushed
                // back by another interval.
                if ((_controls?.IsPointerOver ?? false) || _dragging)
                {
                    _fade.Start();
                    return;
                }
                Rest(true);
            }

            void Entered(object? sender, PointerEventArgs e)
            {
                _onCard(true);
                Roused(e);
            }

            void Exited(object? sender, PointerEventArgs e)
            {
                if (_dragging || _menuUp)
                    return;
                // Unpinned, leaving the card is reported to the owner; pinned, the controls rest
                // unless PlayRows finds the cursor still over the card.
                if (!_pinned)
                {
                    _onCard(false);
                    return;
                }
                if (!PlayRows.CursorChecked || !PlayRows.UnderCursor(_card))
                {
                    _fade.Stop();
                    Rest(true);
                }
            }

            void Released(object? sender, PointerReleasedEventArgs e)
            {
                // Ends a pan only if one was started by Pressed.
                if (_panFrom == null)
                    return;
                _panFrom = null;
                _dragging = false;
                e.Pointer.Capture(null);
            }

            void Wheeled(object? sender, PointerWheelEventArgs e)
            {
                if (!_pinned && Steps)
                {
                    e.Handled = true;
                    // Deltas add up so fractional wheels still step: a delta of 2.5 takes two
                    // steps and keeps 0.5. Turning up steps backward, and hitting an end drops the
                    // rest.
                    _wheeled += e.Delta.Y;
                    while (Math.Abs(_wheeled) >= 1)
                    {
                        bool up = _wheeled > 0;
                        _wheeled -= Math.Sign(_wheeled);
                        if (!Step(!up))
                            _wheeled = 0;
                    }
                    Rouse();
                    return;
                }
                // Any other wheel on an unpinned popup shuts it; on a pinned one it resizes or
                // zooms.
                if (!_pinned)
                {
                    Shut("the wheel turned on its popup");
                    return;
                }
                e.Handled = true;
                Wheel(e);
            }

            void SayTrouble()
            {
                if (_gone)
                    return;
                var trouble = Trouble(true);
                // Reports only when Trouble finds a problem, with the window's state appended.
                if (trouble != null)
                    HoverPreview.Say("popup: " + trouble + HoverPreview.WindowSaid(TopLevel.GetTopLevel(_overlay)));
            }
        }
    }
}
