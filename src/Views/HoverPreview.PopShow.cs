using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public static partial class HoverPreview
{
    private sealed partial class Pop
    {
        private void Eat(PointerPressedEventArgs e, Action<PointerReleasedEventArgs>? released = null)
        {
            e.Handled = true;
            _eaten = e;
            var pointer = e.Pointer;
            var top = TopLevel.GetTopLevel(_overlay);
            // Tunnelling with handledEventsToo lets the release be seen even when a control under
            // the pointer marks it handled first.
            top?.AddHandler(InputElement.PointerReleasedEvent, Released, RoutingStrategies.Tunnel, handledEventsToo: true);

            void Released(object? sender, PointerReleasedEventArgs up)
            {
                // Releases from any other pointer are ignored, so a second finger or button cannot
                // end this press early.
                if (!ReferenceEquals(up.Pointer, pointer)) return;
                // The handler removes itself on the matching release, so each eaten press
                // subscribes once and leaves nothing behind.
                top!.RemoveHandler(InputElement.PointerReleasedEvent, Released);
                released?.Invoke(up);
            }
        }

        // Stepping: only inside an album that holds more than one file.
        private bool Steps => _album != null && (_order?.Invoke().Count ?? 0) > 1;

        private void Counted()
        {
            var order = _album != null ? _order?.Invoke() : null;
            int at = order == null ? -1 : IndexOf(order, _path);
            _count.IsVisible = order != null && order.Count > 1 && at >= 0;
            if (_count.IsVisible)
                _counted.Text = (at + 1).ToString(CultureInfo.CurrentCulture) + " / " + order!.Count.ToString(CultureInfo.CurrentCulture);
        }

        private static int IndexOf(IReadOnlyList<string> order, string path)
        {
            for (int i = 0; i < order.Count; i++)
                if (string.Equals(order[i], path, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        // Widths and heights land on whole, even device pixels.
        private double Whole(double wide) => Math.Max(2, Math.Round(wide * _scale / 2) * 2) / _scale;

        private double Tall(double wide) => Tall(wide, _aspect);

        /// <summary>
        /// The height is derived from the width and rounded the same way, never below 2 device
        /// pixels. At 300 wide, a 16:9 shape and a scale of 1, the card is 168 tall.
        /// </summary>
        private double Tall(double wide, double aspect) => Math.Max(2, Math.Round(wide / aspect * _scale / 2) * 2) / _scale;

        private Size Room => RoomOf(_overlay);

        /// <summary>
        /// The opening is the largest card that fits three quarters of the width and 85% of the
        /// height. In a 1600 by 900 room a 16:9 file opens at min(1200, 1360) = 1200 wide.
        /// </summary>
        private double Opening(double aspect) => Whole(Math.Min(Room.Width * 0.75, Room.Height * 0.85 * aspect));

        private Size Sized(double aspect)
        {
            // The same shape within 0.001 keeps the card as it is, so small rounding drift never
            // resizes it.
            if (Math.Abs(aspect - _aspect) < 0.001) return new(_card.Width, _card.Height);
            double opening = Opening(aspect);
            // The current zoom of the card against its opening carries over to the new shape. The
            // result is held between min(opening, 320) and MostFor(aspect), and the floor wins if
            // the two cross.
            double wide = Whole(Math.Clamp(opening * _card.Width / _wide,
                Math.Min(opening, 320), Math.Max(Math.Min(opening, 320), MostFor(aspect))));
            return new(wide, Tall(wide, aspect));
        }

        private static double? ShapeKnown(string path, long version) =>
            MediaInfo.TryKnown(path, version, out MediaDetails details) ? ShapeOf(details) : null;

        private static double ShapeOf(MediaDetails? details) =>
            Math.Clamp(details != null && details.Width > 0 && details.Height > 0
                ? (double)details.Width / details.Height : 16.0 / 9.0, 0.45, 4);

        private int StillSize(bool play, double aspect)
        {
            // A pinned picture gets the 3840 still whatever its card size, since it may be zoomed
            // in on.
            if (_pinned && !play) return 3840;
            var size = Sized(aspect);
            return Stepped((int)Math.Round(Math.Max(size.Width, size.Height) * _scale));
        }

        /// <summary>
        /// The size rounds up to the first standard still step. Past the largest step it stays as
        /// asked, and it is never below 1.
        /// </summary>
        private static int Stepped(int size) => StillSteps.FirstOrDefault(step => step >= size, Math.Max(size, 1));

        public void Load(string path, long version, bool play)
        {
            // Stepping in an album only happens once the popup is up and not yet gone. Before
            // that, a new file simply replaces the old one.
            bool album = _put && !_gone;
            if (_clip is { } retiring)
            {
                if (ReferenceEquals(_showing?.Clip, retiring)) _showing = null;
                if (!album) retiring.Stop(false, false);
                else if (retiring.LeaveUp())
                {
                    // Its rise was cut short: the leave now hands over from exactly that point.
                    LetGoOfLeaving();
                    _leaving = retiring;
                }
                else
                {
                    // Still loading, so its last rendering is still up: it is kept with the sheet.
                    if (_sheet != null) _sheet.Kept = retiring;
                }
                _clip = null;
            }
            if (album)
            {
                // The turn number lets a later Load cancel this fallback, because only the latest
                // wait is acted on.
                int wait = ++_stepTurn;
                DispatcherTimer.RunOnce(() => ToNextIfNothingElseDid(wait), LeavingLatest);
            }
            if (_controls != null)
            {
                _body.Children.Remove(_controls);
                _controls = null;
            }

            var sheet = new Sheet();
            // Stepping within an album keeps the last sheet under the new one until it is ready.
            bool underway = album && _leaving == null;
            if (underway && _sheet is { } retained)
            {
                // Only one old sheet is kept. Stepping again before the new one is ready frees the
                // one in between.
                if (_old == null) _old = retained;
                else Remove(retained);
                // The new sheet goes in at the bottom and hidden; Swap reveals it once it is
                // ready.
                sheet.Root.IsVisible = false;
                _view.Children.Insert(0, sheet.Root);
            }
            else
            {
                if (_old is { } fading)
                {
                    Remove(fading);
                    _old = null;
                }
                if (_sheet is { } kept) Remove(kept);
                _view.Children.Add(sheet.Root);
            }
            _sheet = sheet;
            (_path, _version, _play) = (path, version, play);
            Hovered = path;
            if (_album != null) _album.At = path;
            Counted();
            // Every file starts at its own size.
            _zoom = 1;
            _pan = default;
            Zoomed();
            bool first = !_put;
            _ready = false;
            _waiting.IsVisible = false;
            // Bumping the turn stops any pending Hide or Rising timer from unhiding the previous
            // file.
            _underTurn++;
            _view.Opacity = 1;
            _shapeNext = null;
            // A shape the library has already seen is used at once; otherwise it is read.
            if (ShapeKnown(path, version) is { } seen) Shaped(seen);
            else ReadShape(path, version, sheet);
            var size = Sized(_shapeNext ?? _aspect);
            var (stillIn, stillDone, broken) = (false, false, false);
            // Only a picture shown without play waits on its still; anything else is not held back
            // by it.
            bool settled = play || !FileKinds.IsPicture(path);
            // A picture is ready with its still, or without one once the still could not be had;
            // a clip is made ready by its first frame, or by its end when it will not play.
            void MaybeReady()
            {
                if (_gone || !ReferenceEquals(_sheet, sheet) || !stillDone) return;
                broken = !stillIn;
                _stillSaid = broken ? "not to be had" : "in";
                if (!_ready && !settled) Ready();
            }
            _stillSaid = "being read";
            // A video card's still draws under its player; a picture's still is the picture.
            Show(sheet.Still, path, version, StillSize(play, _shapeNext ?? _aspect), _cancel,
                filled => { (stillIn, stillDone) = (filled, true); MaybeReady(); },
                () => !sheet.Gone && Still(path, version));
            var shown = OnScreen(_target, new(_target.Bounds.Size));
            var fade = _leaving != null ? TimeSpan.Zero
                : _put ? Motion.Quick
                : OpenFade;
            var lighting = new Lighting(_lit, Spot, shown, _scale, !play, Rouse,
                fade, () => _sheet != null && _lit.Children.OfType<Image>().Any(one => ReferenceEquals(one.Source, _sheet.Image.Source)) && Legible(_sheet.Image.Source));
            // A player opened ahead for this path is taken out of the map, so Drop in Ahead will
            // not dispose it.
            var ahead = _ahead.Remove(path, out var ready) ? ready : null;
            if (!play)
            {
                // A picture is stepped through like a moving file, without its controls; one
                // that is not a picture has nothing to show, and what was read ahead is let go.
                var picture = FileKinds.IsPicture(path) ? new Clip(path, sheet.Image,
                    size.Width * _scale, Asked, false, 0, lighting, ahead, false, true, null) : null;
                _clip = picture;
                // Nothing will use a player opened ahead for a file that cannot be shown, so it is
                // disposed of.
                if (picture == null) Drop(path, ahead);
                return;
            }
            var clip = new Clip(path, sheet.Image, size.Width * _scale, Asked, Sound,
                size.Height * _scale, lighting, ahead, !_appeared, !album,
                Ended);
            _clip = clip;
            // The counter is measured first, so the control band can leave room for it.
            _count.Measure(Size.Infinity);
            _controls = new Band(clip, Clock, Pin,
                _count.IsVisible ? _count.DesiredSize.Width + 8 : 0);
            _controls.Opacity = _resting ? 0 : 1;
            _controls.IsHitTestVisible = !_resting;
            _body.Children.Add(_controls);

            if (_put) Rouse();
        }

        private void Shaped(double aspect)
        {
            // A popup already up takes the shape later, when the card is swapped.
            if (_put) _shapeNext = aspect;
            else Reshape(aspect);
        }

        /// <summary>
        /// Reads the shape from the library, since it is not already known. When the shape
        /// differs from the one the still was asked for, the still is asked for again.
        /// </summary>
        private async void ReadShape(string path, long version, Sheet sheet)
        {
            MediaDetails details;
            try { details = await MediaInfo.GetAsync(path, version, _cancel); }
            catch (Exception) { return; }
            // A reply for a sheet that has since been replaced, or for a popup that is gone, is
            // ignored.
            if (_gone || !ReferenceEquals(_sheet, sheet)) return;
            double shape = ShapeOf(details);
            double before = _aspect;
            // While the card is up and the new file not yet ready, the size is only passed to the
            // clip. The window takes the shape in Swap, so the old picture is not stretched.
            if (_put && !_ready)
            {
                _shapeNext = shape;
                var size = Sized(shape);
                _clip?.Resize(size.Width * _scale, size.Height * _scale);
            }
            else Reshape(shape);
            // Only when the size has actually changed is the still asked for again.
            if (Math.Abs(shape - before) >= 0.001)
                Show(sheet.Still, path, version, StillSize(_play, shape), _cancel, _ => { }, () => !sheet.Gone);
        }

        /// <summary>
        /// Carries a shape that came in while the card was up onto the window.
        /// </summary>
        private void TakeShape()
        {
            if (_shapeNext is { } shape) { _shapeNext = null; Reshape(shape); }
        }

        private void Reshape(double aspect)
        {
            if (Math.Abs(aspect - _aspect) < 0.001) return;
            var size = Sized(aspect);
            var opening = Opening(aspect);
            // The remembered width scales with the opening, keeping its ratio to the card.
            if (_before is { } before) _before = before * opening / _wide;
            (_aspect, _wide, _card.Width, _card.Height) = (aspect, opening, size.Width, size.Height);
            if (_put)
            {
                // A pinned card, or one with a remembered width, stays centred where it was;
                // otherwise it moves back beside the thumbnail.
                if (_pinned || _before.HasValue) Place(_anchor);
                else PlaceBeside();
            }
            _clip?.Resize(size.Width * _scale, size.Height * _scale);
            _zoom = 1;
            _pan = default;
            Zoomed();
        }

        private void Ready()
        {
            _ready = true;
            if (_said)
            {
                _said = false;
                Say(FormattableString.Invariant($"popup: {Named(_path)} came {Rested:0.0} s into the rest: clip ") + (_clip?.Said() ?? "none"));
            }
            TakeShape();
            ReadyForTest?.Invoke(_path);
            StartForTest?.Invoke("ready");
            // The files either side of this one are read ahead now.
            Ahead();
            if (_clip?.Lighted != true) LetGoOfLeaving();
            // When the clip already lights the card, the new picture stays under the cover and
            // rises later through Hide.
            if (_put && _clip?.Lighted == true && _leaving == null) Hide();
            else Swap();
            _waiting.IsVisible = false;
            if (_put) return;
            // The popup is held back until the pointer has rested long enough.
            var left = _soon ? TimeSpan.Zero : PopupSoonest - _restedBefore - _rested.Elapsed;
            if (left <= TimeSpan.Zero) { Put(); return; }
            _soonest = new(){ Interval = left };
            _soonest.Tick += (_, _) => Put();
            _soonest.Start();
        }

        private void Put()
        {
            // A thumbnail no longer in the overlay's tree cannot be placed beside, so the popup is
            // not put up.
            if (_put || _gone || _target.TranslatePoint(new(), _overlay) is not { }) return;

            _put = true;
            StartForTest?.Invoke("put");
            _soonest?.Stop();
            _latest?.Stop();
            _waiting.IsVisible = !_ready;
            // A card narrower than the floor opens at its full opening size instead.
            if (_card.Width < 64 && Opening(_aspect) is var opening && opening >= 64)
            {
                (_wide, _card.Width, _card.Height) = (opening, opening, Tall(opening));
                _clip?.Resize(_card.Width * _scale, _card.Height * _scale);
            }

            PlaceBeside();
            _overlay.Children.Add(_card);
            HoverPreview._card = _card;
            _card.Tag = _target;
            var window = TopLevel.GetTopLevel(_overlay);
            if (window != null)
            {
                _keys = window;
                window.AddHandler(InputElement.KeyDownEvent, TopKeys, RoutingStrategies.Tunnel);
                window.AddHandler(InputElement.PointerPressedEvent, OnPicture, RoutingStrategies.Tunnel);
            }
            if (_ready && _clip?.Lighted == true) Hide();
            else Appear();
            // The rest point is noted only when the pointer is over the thumbnail itself, so
            // Roused can ignore jitter.
            _quietAt = _pointer is ({ } control, var location) && control == _target
                ? _target.TranslatePoint(location, _overlay) : null;
            Rest(true);
            // After PutCheck, anything still stuck on a popup that is up is logged.
            DispatcherTimer.RunOnce(SayTrouble, PutCheck);
        }

        /// <summary>
        /// Steering the viewer with the keys. Window-wide; deferred while a text field has
        /// focus, except for Escape.
        /// </summary>
        private void TopKeys(object? sender, KeyEventArgs e)
        {
            if (_gone || e.Handled) return;
            // Escape is checked before the focus test, so it closes the popup even from a text
            // field.
            if (e.Key == Key.Escape && e.KeyModifiers == 0 && !_pinned)
            { e.Handled = true; _dismiss(); return; }
            // Space and Enter belong to a focused text field.
            if (_keys?.FocusManager?.GetFocusedElement() is TextBox) return;
            if (e.Key == Key.Space && e.KeyModifiers == 0 && !_pinned)
            { e.Handled = true; _dismiss(); return; }
            // Enter hands the file over to the player.
            if (e.Key == Key.Return && e.KeyModifiers == 0 && !_pinned)
            { e.Handled = true; Open(); return; }
            if (_hands is { } hands && LibraryView.IsFileKey(e) && hands.Take(_path))
            {
                // Copying leaves the popup open; every other file key closes it before the action
                // runs.
                if (!LibraryView.IsCopyKey(e)) Shut("a file key on it");
                hands.Keys(e);
                e.Handled = true;
            }
        }

        private void Open()
        {
            // Where the picture was left goes with it, so the player can continue from there.
            if (_clip?.At is { } left) HoverPreview._left = (_path, left, DateTime.UtcNow);
            var open = _path;
            Shut("it was opened in the player");
            _open?.Invoke(open);
        }

        /// <summary>
        /// Files on either side are opened behind the one being read, so stepping finds them
        /// ready; ones no longer next to it are let go.
        /// </summary>
        private void Ahead()
        {
            if (_gone || !Steps || _order?.Invoke() is not { } order) return;
            int at = IndexOf(order, _path);
            // Only the immediate neighbours are read ahead, and none when the current file is not
            // in the order. Videos are only read ahead when clips can play.
            var wanted = new[] { at - 1, at + 1 }
                .Where(one => at >= 0 && one >= 0 && one < order.Count)
                .Select(one => order[one])
                .Where(one => FileKinds.IsPicture(one) || FileKinds.IsVideo(one) && Clips.Available)
                .ToList();
            // The list is copied before removal, since the loop changes the map it reads.
            foreach (var drop in _ahead.Keys.Where(one => !wanted.Contains(one, StringComparer.OrdinalIgnoreCase)).ToList())
            { _ahead.Remove(drop, out var opened); Drop(drop, opened); }
            if (!AheadOn) return;
            foreach (var next in wanted)
            {
                // The file being recorded is skipped, as is anything already opening.
                if (_ahead.ContainsKey(next) || string.Equals(next, LibraryView.BeingRecorded, StringComparison.OrdinalIgnoreCase))
                    continue;
                long nextVersion;
                // A file that cannot be read is skipped, so one bad neighbour does not stop the
                // other.
                try { nextVersion = Thumbnails.VersionOf(new FileInfo(next)); }
                catch (Exception) { continue; }
                bool wide = FileKinds.IsVideo(next) && Clips.Available;
                Thumbnails.GetAsync(next, StillSize(wide, ShapeKnown(next, nextVersion) ?? _aspect), nextVersion, _cancel);
                var path = next;
                _ahead[path] = Task.Run(() =>
                {
                    try { return Player.Open(path, 0, Output, out _); }
                    catch (Exception) { return null; }
                });
            }
        }

        private static void Drop(string path, Task<Player?>? opened)
        {
            if (opened == null) return;
            Closes(path, opened.ContinueWith(done =>
            {
                // A failed or cancelled open has no player to free.
                if (done.IsCompletedSuccessfully) done.Result?.Dispose();
            }, TaskScheduler.Default));
        }

        private void Appear()
        {
            if (_gone || _appeared) return;
            _appeared = true;
            StartForTest?.Invoke("appear");
            _card.Opacity = 1;
            _clip?.Go();
        }

        /// <summary>
        /// Hides the picture under the cover, and brings it back after a while unless
        /// something else took over in between.
        /// </summary>
        private void Hide()
        {
            int turn = ++_underTurn;
            Under(0);
            DispatcherTimer.RunOnce(() =>
            {
                // A newer turn means another file or fade took over, so this one must not unhide.
                if (turn != _underTurn) return;
                Appear();
                Unhide();
            }, RiseLatest);
        }

        /// <summary>
        /// Gives the window back to the picture on it.
        /// </summary>
        private void Unhide()
        {
            Under(1);
            Swap();
        }

        /// <summary>Drops or restores the picture under the cover, together with its lighting.</summary>
        private void Under(double opacity)
        {
            if (_sheet != null) _sheet.Root.Opacity = opacity;
            _lit.Opacity = opacity;
        }

        private void Swap()
        {
            // A shape that came in while the previous picture was showing takes effect now.
            TakeShape();
            // The retained frame is a frozen copy of the old picture: gone, and its rendering freed.
            if (_old is { } retained)
            {
                _old = null;
                Remove(retained);
            }
            if (_sheet is { } arrived) arrived.Root.IsVisible = true;
        }

        private void Remove(Sheet sheet)
        {
            _view.Children.Remove(sheet.Root);
            sheet.LetGo();
        }

        /// <summary>
        /// Brings the picture in under its cover, after the fade when motion is on.
        /// </summary>
        private void Rising(TimeSpan fade)
        {
            if (_gone) return;
            LetGoOfLeaving();
            StartForTest?.Invoke("rising");
            int turn = ++_underTurn;
            Under(0);
            Appear();
            if (!Motion.Enabled || fade <= TimeSpan.Zero)
            {
                Unhide();
                return;
            }
            DispatcherTimer.RunOnce(() =>
            {
                if (turn != _underTurn) return;
                Unhide();
            }, fade + TimeSpan.FromMilliseconds(30));
        }

        /// <summary>
        /// Gives up the leaving clip: the picture it is leaving is not coming back.
        /// </summary>
        private void LetGoOfLeaving()
        {
            // Bumping the turn voids any callback still waiting on the leaving clip.
            _leavingTurn++;
            if (_leaving is { } leaving) { _leaving = null; leaving.Stop(false, false); }
        }

        // A pointer still within a couple of pixels of where it rested does not rouse the card.
        private void Roused(PointerEventArgs e)
        {
            if (_quietAt is { } quiet)
            {
                var at = e.GetPosition(_overlay);
                if (Math.Abs(at.X - quiet.X) < 2 && Math.Abs(at.Y - quiet.Y) < 2) return;
                _quietAt = null;
            }
            Rouse();
        }

        private void Place(Point middle)
        {
            _anchor = middle;
            var room = Room;
            // The card keeps an 8-pixel margin from each edge. In a room narrower than the card it
            // pins to 8.
            double left = Math.Clamp(middle.X - _card.Width / 2, 8, Math.Max(8, room.Width - _card.Width - 8));
            double top = Math.Clamp(middle.Y - _card.Height / 2, 8, Math.Max(8, room.Height - _card.Height - 8));
            // Positions snap to device pixels so the card's edges stay sharp.
            Canvas.SetLeft(_card, Math.Round(left * _scale) / _scale);
            Canvas.SetTop(_card, Math.Round(top * _scale) / _scale);
        }

        private void PlaceBeside()
        {
            if (_target.TranslatePoint(new(), _overlay) is not { } topLeft
                || _target.TranslatePoint(new(_target.Bounds.Width, _target.Bounds.Height), _overlay) is not { } bottomRight)
            {
                Place(_anchor);
                return;
            }
            var spot = Beside(Room, new Rect(topLeft, bottomRight), new Size(_card.Width, _card.Height));
            _anchor = spot.Center;
            Canvas.SetLeft(_card, Math.Round(spot.X * _scale) / _scale);
            Canvas.SetTop(_card, Math.Round(spot.Y * _scale) / _scale);
        }

        private Point Middle => new(Canvas.GetLeft(_card) + _card.Width / 2, Canvas.GetTop(_card) + _card.Height / 2);
    }
}
