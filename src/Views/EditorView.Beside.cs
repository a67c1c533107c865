/*
 * Routes hardware deck commands to this editor, keeps the seekbar's filmstrip for the reviewed
 * clip, and runs the overlay drawn over the other aspect's picture, including its zoom. The
 * overlay is rehung to whichever panel shows that picture and is wired once. Its pieces are layer
 * places plus three special boxes: presses, webcam and captions. A carry runs through TakeBeside,
 * PlaceBeside and LetBeside. TakeBeside clears the moving fields, PlaceBeside fills them on each
 * move, and LetBeside commits whichever is set, or treats the press as a click when none is. The
 * other picture's zoom keeps an aimed state and a shown state, and a timer eases the shown one
 * toward the aimed one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Garmeza.Gui.Settings;
using Garmeza.Gui.Media;
namespace Garmeza.Gui.Views
{
    public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
    {
        /// <summary>Runs a deck command on this editor. Player-only keys act only
        /// while reviewing, editing keys only outside it.</summary>
        public void RunDeckCommand(DeckEditorCommand command)
        {
            // Without a file, or while the modal layer over this view is open, the deck does
            // nothing.
            if (!HasFile || (ModalLayer.For(this) is { } layer && layer.IsOpen)) return;
            // While _editing is set, only Fullscreen gets through.
            if (_editing && command != DeckEditorCommand.Fullscreen) return;
            // On a still, only stepping between files and fullscreen pass; every other key acts on
            // time.
            if (_still && command is not (DeckEditorCommand.FileBack or DeckEditorCommand.FileForward
                or DeckEditorCommand.Fullscreen)) return;
            switch (command)
            {
                case DeckEditorCommand.PlayPause: StopBackward(); TogglePlay(); break; // a deck Pause resumes forward
                case DeckEditorCommand.Stop: Stop(); break;
                // Both frame keys share Step, with true meaning forward.
                case DeckEditorCommand.FrameBack: case DeckEditorCommand.FrameForward:
                    Step(command == DeckEditorCommand.FrameForward); break;
                case DeckEditorCommand.Back5: Jump(-5); break;
                case DeckEditorCommand.Forward5: Jump(+5); break;
                case DeckEditorCommand.MomentBack: case DeckEditorCommand.MomentForward:
                    GoToMoment(command == DeckEditorCommand.MomentForward); break;
                case DeckEditorCommand.FileBack: case DeckEditorCommand.FileForward:
                    StepFile(command == DeckEditorCommand.FileForward); break;
                case DeckEditorCommand.SpeedNext: case DeckEditorCommand.SpeedFaster:
                case DeckEditorCommand.SpeedSlower: case DeckEditorCommand.SpeedNormal:
                    DeckSpeed(command); break;
                // Sound keys act only in review; the trim, split, undo and redo keys below act
                // only outside it.
                case DeckEditorCommand.Mute:
                    if (Reviewing) ToggleMute(); break;
                case DeckEditorCommand.VolumeUp:
                    if (Reviewing) Louder(up: true); break;
                case DeckEditorCommand.VolumeDown:
                    if (Reviewing) Louder(up: false); break;
                case DeckEditorCommand.TrimStart:
                    if (!Reviewing) SetStart(); break;
                case DeckEditorCommand.TrimEnd:
                    if (!Reviewing) SetEnd(); break;
                case DeckEditorCommand.Split:
                    if (!Reviewing) SplitHere(); break;
                case DeckEditorCommand.Undo:
                    if (!Reviewing) UndoCut(); break;
                case DeckEditorCommand.Redo:
                    if (!Reviewing) RedoCut(); break;
                case DeckEditorCommand.Fullscreen:
                    FullscreenRequested?.Invoke(); break;
                case DeckEditorCommand.OpenEditor:
                    // Follows the on-screen _across key, so the deck can't open what that key
                    // couldn't.
                    if (Reviewing && _across.IsEnabled) GoAcross(); break;
                case DeckEditorCommand.Export:
                    // Export also needs the export key to exist and be enabled; the returned task
                    // is discarded.
                    if (!Reviewing && _export is { IsEnabled: true }) _ = OpenExportAsync(); break;
            }
        }

        // The player's speed keys answer like the keys on a hardware transport:
        // each tap steps one notch along, the way repeated notch keys already did.
        private void DeckSpeed(DeckEditorCommand command)
        {
            // With no speed box there is no notch to move.
            if (_speed is null) return;
            // normal is the index of 1.0 in Speeds, or -1 if Speeds lacks it.
            int normal = Array.IndexOf(Speeds, 1.0);
            // With nothing selected, counting starts from normal speed.
            int now = _speed.SelectedIndex >= 0 ? _speed.SelectedIndex : normal;
            // With five speeds and now at 4, SpeedNext wraps to 0 while SpeedFaster stays at 4.
            // SpeedSlower at 0 stays at 0. SpeedNormal, and any other command, selects normal.
            _speed.SelectedIndex = command switch
            {
                DeckEditorCommand.SpeedNext => (now + 1) % Speeds.Length,
                DeckEditorCommand.SpeedFaster => Math.Min(now + 1, Speeds.Length - 1),
                DeckEditorCommand.SpeedSlower => Math.Max(now - 1, 0),
                _ => normal,
            };
        }

        /// <summary>Whether — and in which state — the deck may light this editor's keys.</summary>
        public DeckEditorState DeckState => !HasFile ? DeckEditorState.None
            : new DeckEditorState(
                _still ? "picture" : Reviewing ? "player" : "editor",
                !_still && PlayingNow,
                _speed?.SelectedIndex is int index && index >= 0 && index < Speeds.Length ? Speeds[index] : 1.0,
                !_still && Reviewing && (_muted || (_volume?.Value ?? 1) <= 0),
                Filling,
                !_still && !Reviewing && (_stepsBack.Count > 0 || Framing),
                !_still && !Reviewing && _stepsOn.Count > 0,
                !_still && _timeline.HasMoments,
                _volume?.Value ?? 1d);

        /// <summary>The tests' stand-in for the seekbar's filmstrip. Null renders the real one.</summary>
        public Func<string, ClipInfo, IReadOnlyList<double>, Filmstrip?>? BarFilmForTest { get; }

        /// <summary>Remembers the clip whose pictures the seekbar may show; a still
        /// or a clip outside review keeps none.</summary>
        void KeepBarPictures(string? path, ClipInfo? info, IReadOnlyList<double> keyframes)
        {
            // Any strip already on the seekbar is disposed before another clip is remembered.
            ForgetBarPictures();
            // Only a non-still clip in review with a path is kept; the tuple waits for
            // OpenBarPictures to render it.
            _barPicturesOf = Reviewing && path is not null && info is { Still: false } clip
                ? (path, clip, keyframes)
                : null;
        }

        /// <summary>
        /// Clears the seekbar's reference first, then disposes the old strip; does nothing when
        /// there is none.
        /// </summary>
        void ForgetBarPictures()
        {
            var strip = _seekbar.Film;
            _seekbar.Film = null;
            strip?.Dispose();
        }

        /// <summary>Renders the seekbar's pictures on first need, at the preview's height.</summary>
        void OpenBarPictures()
        {
            // Renders at most once per remembered clip: an existing film, no remembered clip, a
            // still or no file all stop it here.
            if (_seekbar.Film is not null || _barPicturesOf is not (var path, var info, var keyframes) || _still || !HasFile) return;
            // The clip's width over height, e.g. 1920×1080 gives about 1.78, or 0 when either side
            // is unknown.
            var cell = Seekbar.PreviewPicture(info.Width > 0 && info.Height > 0 ? (double)info.Width / info.Height : 0);
            // Without a top level, a scale of 1 is used.
            double scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
            // The preview's height in device pixels, never below 16.
            int rate = Math.Max(16, (int)Math.Ceiling(cell.Height * scale));
            // The test hook is used when it is set and returns a strip; otherwise a real Filmstrip
            // is built.
            var strip = BarFilmForTest?.Invoke(path, info, keyframes)
                ?? new Filmstrip(path, info.Width, info.Height, keyframes, rate, 400);
            _seekbar.Film = strip;
            strip.MakeAhead(info.DurationNs / 1e9); // the whole clip is in reach
        }

        /// <summary>Wires the other picture's overlay once: picking, carrying,
        /// clicks, menus and style boxes.</summary>
        void WireBeside()
        {
            // HangBesideBox calls this on every rehang, so the flag keeps the handlers from
            // stacking.
            if (_besideWired) return;
            _besideWired = true;
            // The three special indices pick their own boxes, and any other index picks that layer
            // on the other aspect. The piece keys and layer box are then refreshed.
            _besideOverlay.PickRequested += index =>
            {
                if (index == PressesPiece) _timeline.PickTheInputs();
                else if (index == WebcamPiece) _timeline.PickTheWebcam();
                else if (index == SaidPiece) _timeline.PickTheCaptions();
                else _timeline.PickLayerOn(OtherAspect, index);
                ShowPieceKeys();
                ShowLayerBox();
            };
            _besideOverlay.Took += TakeBeside;
            _besideOverlay.Placing += PlaceBeside;
            _besideOverlay.Let += LetBeside;
            _besideOverlay.Clicked += ClickBeside;
            // Only the three special pieces have menus here; a layer index opens none.
            _besideOverlay.MenuRequested += (index, _) =>
            {
                if (index == PressesPiece) OpenOverlayMenu(PressesMenuFor(false, true));
                else if (index == WebcamPiece) OpenOverlayMenu(WebcamMenuFor(false, true));
                else if (index == SaidPiece) OpenOverlayMenu(SaidMenuFor(false, true));
            };
            // Returns whether a style box opened; any layer index yields false.
            _besideOverlay.OpenBox = index => index == PressesPiece ? OpenPressesStyle()
                : index == SaidPiece ? OpenSaidStyle()
                : index == WebcamPiece && OpenWebcamStyle();
        }

        /// <summary>Shows the other aspect's boxes over its picture, or puts them away.</summary>
        void ShowBesideBox()
        {
            // The overlay is first moved to the panel now showing the other picture, even when it
            // then gets put away.
            HangBesideBox();
            // && binds tighter than ||, so the first clause means neither the other picture is
            // shown nor the main one is portrait. The zoom flag checked depends on which picture
            // hosts the overlay, so any zoom-in hides the boxes.
            if (!OtherShown && !MainIsPortrait || Reviewing || _still || Framing || HidingClip ||
                PlayingNow || (MainIsPortrait ? _lookingCloser : _besideCloser) || !HasFile ||
                _info is not { } info || info.Width <= 0 || info.Height <= 0)
            { PutAwayBesideBox(); return; }
            // A canvas with no width or height leaves nothing to draw on.
            var canvas = CanvasOf(info, OtherAspect, 0);
            if (canvas.Width <= 0 || canvas.Height <= 0) { PutAwayBesideBox(); return; }
            double at = _timeline.Position;
            List<LayerOverlay.Shown> pictures;
            (int what, Rect place)? inputs, webcam;
            Rect? captions;
            // The flag is raised only around the OnShape call, and finally lowers it even if that
            // call throws.
            _otherShape = true;
            try
            {
                (pictures, inputs, webcam, captions) = _timeline.OnShape(
                    OtherAspect,
                    () => (_timeline.LayerPlacesAt(at)
                            .Select(one => new LayerOverlay.Shown(one.Order, new Rect(one.X, one.Y, one.W, one.H),
                                _timeline.IsGroundLayer(one.Order), false, false))
                            .ToList(),
                        PressesBoxAt(at),
                        WebcamBoxAt(at),
                        SaidBoxAt(at)));
            }
            finally { _otherShape = false; }
            // When webcamOnTop is false, the webcam goes right after the last ground layer; with
            // no ground layer, FindLastIndex gives -1 and it goes to index 0. Otherwise it is
            // appended after the presses. Captions always come last.
            bool webcamOnTop = OverlayOrder.WebcamOverKeys(_recentSettings);
            // Unless set over the presses, the webcam goes just above the ground layers.
            if (webcam is { } camera && !webcamOnTop)
                pictures.Insert(pictures.FindLastIndex(one => one.Ground) + 1, new LayerOverlay.Shown(WebcamPiece, camera.place, false, true, false));
            if (inputs is { } presses) pictures.Add(new LayerOverlay.Shown(PressesPiece, presses.place, false, true, false));
            if (webcam is { } topCamera && webcamOnTop) pictures.Add(new LayerOverlay.Shown(WebcamPiece, topCamera.place, false, true, false));
            if (captions is { } said) pictures.Add(new LayerOverlay.Shown(SaidPiece, said, false, true, false));
            _besideOverlay.Frame = canvas;
            _besideOverlay.Snapping = _timeline.Snapping;
            _besideOverlay.PickOnHover = false;
            // Pictures is replaced only when the list really changed.
            if (!pictures.SequenceEqual(_besideOverlay.Pictures)) _besideOverlay.Pictures = pictures;
            // Priority: presses, then webcam, then captions, each only if its box exists here.
            // Next comes the lone selected layer, and -1 picks nothing.
            _besideOverlay.Picked = _timeline.InputsPicked && inputs is not null ? PressesPiece
                : _timeline.WebcamPicked && webcam is not null ? WebcamPiece
                : _timeline.CaptionsPicked && captions is not null ? SaidPiece
                : _timeline.PickedCount == 1 ? _timeline.SelectedLayerOn(OtherAspect) : -1;
            // Presses get their own label, webcam and captions a shared one, and layers none.
            _besideOverlay.Tag = _besideOverlay.Picked == PressesPiece && inputs is { } pressesWas ? PressesWords(pressesWas.what).Item1
                : _besideOverlay.Picked is WebcamPiece or SaidPiece ? Language.Of("This edit") : null;
            _besideOverlay.IsVisible = true;
            // Runs on both the shown and the put-away path.
            FollowBoxOverPicture();
        }

        /// <summary>Moves the overlay to wherever the other picture stands now.</summary>
        void HangBesideBox()
        {
            // During review the overlay stays where it is.
            if (Reviewing) return;
            bool main = MainIsPortrait;
            // The host is the stage when the main picture is portrait, else the panel inside the
            // other frame. If it is missing or already the parent, nothing moves.
            var home = (main ? _stage : _otherFrame?.Child as Panel) as Panel;
            if (home is null || _besideOverlay.Parent == home) return;
            WireBeside();
            (_besideOverlay.Parent as Panel)?.Children.Remove(_besideOverlay);
            if (main)
            {
                // Above the main outlines, which follow their layers' places and
                // would otherwise stand in front of the place being carried.
                home.Children.Insert(_stage.Children.IndexOf(_laidOverlay) + 1, _besideOverlay);
                return;
            }
            home.Children.Add(_besideOverlay);
        }

        /// <summary>Nothing to show: empty list, nothing picked, hidden.</summary>
        void PutAwayBesideBox()
        {
            // Writes only when something is still showing, so repeated calls change no properties;
            // the follow-up always runs.
            if (_besideOverlay.Pictures.Count > 0 || _besideOverlay.Picked != -1 || _besideOverlay.IsVisible)
            {
                _besideOverlay.Pictures = Array.Empty<LayerOverlay.Shown>();
                _besideOverlay.Picked = -1;
                _besideOverlay.Tag = null;
                _besideOverlay.IsVisible = false;
            }
            FollowBoxOverPicture();
        }

        /// <summary>Puts the lists' boxes back and draws the picture's over them.</summary>
        void ShowBesideAgain()
        {
            // The lists are redrawn first, so the picture's boxes land over them.
            ShowTheListsNow();
            ShowBesideBox();
        }

        void TakeBeside()
        {
            // Stays raised until LetBeside's finally lowers it.
            _carriedBeside = true;
            _besideOverlay.Home = HomeFor(_besideOverlay.Picked, true);
            if (_besideOverlay.Picked == PressesPiece)
            {
                // Nulling the moving field here means a press let go without any move reaches
                // LetBeside's click branch.
                _pressesClip = ClipAt(_timeline.Position);
                // An empty rect is stored when the overlay has no place for the piece.
                _pressesTaken = _besideOverlay.PlaceOf(PressesPiece).GetValueOrDefault();
                _pressesMoving = null;
            }
            else if (_besideOverlay.Picked == WebcamPiece)
            {
                _webcamTaken = _besideOverlay.PlaceOf(WebcamPiece).GetValueOrDefault();
                _webcamMoving = null;
            }
            else if (_besideOverlay.Picked == SaidPiece)
            {
                _saidTaken = _besideOverlay.PlaceOf(SaidPiece).GetValueOrDefault();
                _saidMoving = null;
            }
        }

        void PlaceBeside(int index, Rect place)
        {
            // Presses and captions work out their new place in the other aspect's shape; a null
            // result keeps the previous moving value.
            if (index == PressesPiece)
            {
                _otherShape = true;
                try { _pressesMoving = _timeline.OnShape(OtherAspect, () => PressesMovingTo(place)) ?? _pressesMoving; }
                finally { _otherShape = false; }
            }
            else if (index == WebcamPiece) _webcamMoving = place;
            else if (index == SaidPiece)
            {
                _otherShape = true;
                try { _saidMoving = _timeline.OnShape(OtherAspect, () => SaidMovingTo(place)) ?? _saidMoving; }
                finally { _otherShape = false; }
                // Captions are redrawn on every move, not only on let-go.
                ShowTheCaptions();
            }
            else _timeline.KeepOnShape(OtherAspect, () => _timeline.PlaceLayer(index, place.X, place.Y, place.Width, place.Height));
            // Layers are placed on the timeline at every move, while the three special boxes wait
            // for LetBeside to commit.
            ShowBesideAgain();
        }

        void LetBeside()
        {
            try
            {
                // Only the first set moving value is committed, and it is cleared before being
                // kept.
                if (_pressesMoving is { } moved) { _pressesMoving = null; _timeline.KeepOnShape(OtherAspect, () => KeepPressesHere(moved)); RememberCut(); }
                else if (_saidMoving is { } saidMoved) { _saidMoving = null; _timeline.KeepOnShape(OtherAspect, () => KeepSaidHere(saidMoved)); RememberCut(); ShowTheCaptions(); }
                else if (_webcamMoving is { } carried)
                {
                    _webcamMoving = null;
                    // The webcam is kept only if X, Y or width moved more than 1e-6; height isn't
                    // compared. Values round to 4 places, e.g. 0.123456 to 0.1235.
                    if (Math.Abs(carried.X - _webcamTaken.X) > 1e-6 || Math.Abs(carried.Y - _webcamTaken.Y) > 1e-6 || Math.Abs(carried.Width - _webcamTaken.Width) > 1e-6)
                    {
                        _timeline.KeepOnShape(OtherAspect, () => _timeline.WebcamPlaceHere = new Rect(Math.Round(carried.X, 4), Math.Round(carried.Y, 4), Math.Round(carried.Width, 4), Math.Round(carried.Height, 4)));
                        RememberCut();
                    }
                }
                else { Summarise(); RememberCut(); } // Clicked, not moved
            }
            finally { _carriedBeside = false; }
            // Runs after finally has lowered _carriedBeside, so the redraw sees the carry as over.
            ShowBesideAgain();
            ShowLayerBox();
        }

        /// <summary>Puts the presses' box where it lets go — the pile's tracking at
        /// the rising the drawing uses, or a draw-together's canvas place, with the
        /// size left out where nothing adjusts it.</summary>
        void KeepPressesHere((int what, double x, double y, double? width, bool sized) moved)
        {
            // With a frame aspect set, the place is written directly: x and y round to 3 places
            // (0.12345 to 0.123). Width rounds to 4 when sized, otherwise the previous Pitch is
            // kept, or null if there was none.
            if (_timeline.FrameAspect > 0)
            {
                var keep = _timeline.InputsPlaceHere;
                _timeline.InputsPlaceHere = new Timeline.PressesPlace(
                    Math.Round(moved.x, 3), Math.Round(moved.y, 3),
                    moved.sized && moved.width is { } width ? Math.Round(width, 4) : keep?.Pitch,
                    false);
                return;
            }
            // Without settings the presses' words can't be rebuilt, so nothing is kept.
            if (_recentSettings is not { } shown) return;
            var own = _timeline.InputsOwn;
            // Starts from the clip's own words if any, else from the defaults for moved.what.
            var words = (own is not null ? OverlayChoices.ParseWords(own) : OwnToBegin(moved.what))!;
            // Invariant culture keeps a dot as the separator, and "0.###" drops trailing zeros:
            // 0.500 becomes "0.5".
            words["left"] = Math.Round(moved.x, 3).ToString("0.###", CultureInfo.InvariantCulture);
            words["bottom"] = Math.Round(moved.y, 3).ToString("0.###", CultureInfo.InvariantCulture);
            if (moved.sized && moved.width is { } widthOfPitch) words["pitch"] = Math.Round(widthOfPitch, 4).ToString("0.####", CultureInfo.InvariantCulture);
            // The edited words are written back as the clip's own presses setting.
            _timeline.InputsOwn = new OverlayChoices(shown, words).Words(null);
        }

        Button BesideFullKey()
        {
            var key = TransportKey(Glyph("\uEE59", 20), "", 32);
            // Names the state the click will bring.
            void SayWhat() => key.Tag = Language.Of(BigOnTop ? "Define Video" : "Watch Video");
            Says(SayWhat);
            // Marked handled so the click goes no further.
            key.Click += (_, args) => { FlipBigSmall(); args.Handled = true; };
            return key;
        }

        // The key fills the screen with the other picture; with it filling, it brings the editor's own back.
        void FlipBigSmall()
        {
            if (BigOnTop) FullscreenRequested?.Invoke();
            else FillBeside();
        }

        void WireBesideFrame(Border frame)
        {
            // A double-click fills the screen with the other picture; a press drags
            // it while zoomed in and otherwise counts as a click.
            frame.AddHandler(PointerPressedEvent, (_, e) =>
            {
                // The handler is added with handledEventsToo, so it also sees presses a child
                // already handled. Only left presses count, and never in review, on a still, while
                // framing or while hiding the clip.
                var properties = e.GetCurrentPoint(frame).Properties;
                if (!properties.IsLeftButtonPressed || Reviewing || _still || Framing || HidingClip) return;
                // Stopping _click drops the single click the first press started in ClickBeside.
                if (e.ClickCount >= 2 && !e.Handled) { _click.Stop(); e.Handled = true; FillBeside(); return; }
                if (e.Handled) return;
                e.Handled = true;
                // When zoomed in, the press starts a pan: start point stored, panned flag cleared,
                // pointer captured so moves outside the frame still arrive.
                if (_besideCloser && _otherHost is { } host)
                { _besideDragging = e.GetPosition(host); _besideDragFrom = _besideDragging.Value; _besidePanned = false; e.Pointer.Capture(frame); return; }
                ClickBeside();
            }, RoutingStrategies.Bubble, handledEventsToo: true);
        }

        void ClickBeside()
        {
            // Nothing is counted while _pressClosedCard is set.
            if (_pressClosedCard) return;
            // Takes the focus from any entry before the click is counted.
            Focus();
            // Stop then Start restarts the click timer from zero.
            _click.Stop();
            _click.Start();
        }

        void ArrangeBoth()
        {
            // Reshapes the other picture only when its panel exists; the lists and drawing are
            // only marked as due.
            if (_otherPanel is not null) ShapeTheOther();
            _listsDue = true;
            _redraw = true;
        }

        CutState CutNow() => _timeline.Snapshot();

        /// <summary>
        /// Width over height, e.g. 1080×1920 gives 0.5625.
        /// </summary>
        static double BesideShape(PixelSize other) => (double)other.Width / other.Height;

        /// <summary>Fills the screen with the other picture.</summary>
        void FillBeside()
        {
            // Has effect only when the other picture is shown and nothing else fills the screen or
            // holds the editor.
            if (!OtherShown || Filling || _still || Reviewing || Framing || HidingClip) return;
            // Set before the request so its handler sees it, then cleared if the request didn't
            // bring fullscreen.
            _fillingPortrait = true;
            FullscreenRequested?.Invoke();
            if (!Filling) _fillingPortrait = false;
        }

        /// <summary>Fits both zooms of the other picture to its host and canvas.</summary>
        void AimBeside()
        {
            // Needs the host and a clip with real dimensions.
            if (_otherHost is not { } host || _info is not { } info || info.Width <= 0 || info.Height <= 0) return;
            var canvas = CanvasOf(info, OtherAspect, 0);
            if (canvas.Width <= 0) return;
            var room = new Rect(host.Bounds.Size);
            // Aimed and shown zoom are fitted to the same room and canvas, so they start out
            // matching.
            _besideZoomTo.Fit(room, canvas);
            _besideZoomNow.Fit(room, canvas);
        }

        /// <summary>
        /// Each notch scales by 1.25: two notches give 1.5625, one notch back gives 0.8.
        /// </summary>
        void LookCloserBeside(Point at, double notches, bool atOnce = false)
        {
            if (!CanZoom || !OtherShown) return;
            AimBeside();
            // Only a zoom that changed moves the view; atOnce stops any glide and copies the aim
            // straight into the shown state.
            if (_besideZoomTo.ZoomAbout(at, Math.Pow(1.25, notches)))
            {
                if (atOnce)
                {
                    _besideGlide?.Stop();
                    _besideZoomNow.PutAt(_besideZoomTo.Zoom, _besideZoomTo.Pan);
                }
                else GlideBeside();
            }
            // Follows the aimed zoom, so ShowBesideBox hides the boxes as soon as a zoom-in is
            // aimed.
            _besideCloser = _besideZoomTo.Zoomed;
            ShowBesideBox();
        }

        void LookBackBeside(bool atOnce = false)
        {
            _besideCloser = false;
            _besideDragging = null;
            // A glide starts only if the reset changed anything; atOnce resets the shown zoom at
            // once as well.
            bool moved = _besideZoomTo.Reset();
            if (atOnce)
            {
                _besideGlide?.Stop();
                _besideZoomNow.Reset();
            }
            else if (moved) GlideBeside();
            ShowBesideBox();
        }

        /// <summary>One step of the other picture's glide, eased over the normal motion time; there, it stops.</summary>
        void GlideBesideOn()
        {
            // The elapsed fraction of the motion time, clamped to 0–1; at 50 ms of a 200 ms time
            // it is 0.25 before easing.
            double done = Math.Clamp((DateTime.UtcNow - _besideGlideAt).TotalMilliseconds / Motion.Normal.TotalMilliseconds, 0, 1);
            double eased = Ease(done);
            // Zoom and pan are blended from where this glide started toward the aimed values.
            _besideZoomNow.PutAt(_besideGlideFrom + (_besideZoomTo.Zoom - _besideGlideFrom) * eased,
                _besideGlidePan + (_besideZoomTo.Pan - _besideGlidePan) * eased);
            // The timer stops once the full time has passed; the boxes and picture redraw on every
            // step.
            if (done >= 1) _besideGlide?.Stop();
            ShowBesideBox();
            _redraw = true;
        }

        /// <summary>Eases the shown zoom toward the aimed one, or jumps there when motion is off.</summary>
        void GlideBeside()
        {
            // With motion off, the shown zoom jumps to the aim and any running glide stops.
            if (!Motion.Enabled)
            {
                _besideGlide?.Stop();
                _besideZoomNow.PutAt(_besideZoomTo.Zoom, _besideZoomTo.Pan);
                return;
            }
            // The 8 ms timer is created once and reused by every later glide.
            if (_besideGlide is null)
            {
                _besideGlide = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(8) };
                _besideGlide.Tick += (_, _) => GlideBesideOn();
            }
            // The glide starts from the shown values, so an aim changed mid-glide continues from
            // where the picture stands.
            _besideGlideFrom = _besideZoomNow.Zoom;
            _besideGlidePan = _besideZoomNow.Pan;
            _besideGlideAt = DateTime.UtcNow;
            _besideGlide.Start();
            // The first step runs now, not one tick later.
            GlideBesideOn();
        }

        /// <summary>The part of the other picture in view, as fractions of its size.</summary>
        Rect BesideView()
        {
            var whole = new Rect(0, 0, 1, 1);
            // Unzoomed, or without a host, the whole picture is in view.
            if (!_besideZoomNow.Zoomed || _otherHost is not { } host) return whole;
            var shown = _besideZoomNow.Shown;
            // Written negated so that NaN sizes also fall back to the whole picture.
            if (!(shown.Width >= 1 && shown.Height >= 1)) return whole;
            // Shown at (-100, -50) sized 400×200 in a 200×100 host gives seen (0, 0, 200, 100),
            // and so (0.25, 0.25, 0.5, 0.5).
            var seen = shown.Intersect(new Rect(host.Bounds.Size));
            if (seen.Width < 1 || seen.Height < 1) return whole;
            return new Rect((seen.X - shown.X) / shown.Width, (seen.Y - shown.Y) / shown.Height,
                seen.Width / shown.Width, seen.Height / shown.Height);
        }
    }
}
