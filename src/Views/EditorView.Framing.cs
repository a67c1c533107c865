/*
 * Runs the editor's framing mode, where a crop box over the picture sets the window and shape of a
 * piece. FrameLaid opens framing for a piece at a track spot. PickFrameShape and WheelFrame then
 * reshape or scale the shared _framing box, and PlaceFrameShapes keeps the shape picker next to
 * it. EndFraming either writes the result to the timeline or drops it. It hands pieces opened
 * through FrameLaid to EndFramingLaid, and handles main-track and portrait framing itself.
 * ZoomBackOut removes windows, ShowLayerBox rebuilds the overlay of layer, webcam, key-press and
 * caption boxes, and ReadWebcamPlace loads the webcam's place in the background.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using WsColor = Avalonia.Media.Color;

namespace Garmeza.Gui.Views;

public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools {
    /// <summary>
    /// Rebuilds the picker's labels by calling each label function again, so the text can change
    /// while the shapes stay the same.
    /// </summary>
    private void SayFrameShapes() {
        (Func<string> label, double ratio)[]? shapes = _frameShapes;
        if (shapes == null)
            return;
        // Replacing ItemsSource can reset the selection, so the index is read first and put back
        // afterwards. _settingFrameShape is raised around the swap so code that reads it can tell
        // this change from a user's pick.
        int chosen = _frameShapeBox.SelectedIndex;
        _settingFrameShape = true;
        _frameShapeBox.ItemsSource = shapes.Select(shape => shape.label()).ToArray();
        _frameShapeBox.SelectedIndex = chosen;
        _settingFrameShape = false;
    }

    private void PickFrameShape(int index) {
        CropBox? box = _framing;
        (Func<string> label, double ratio)[]? shapes = _frameShapes;
        if (box == null || shapes == null || index < 0 || index >= shapes.Length)
            return;
        // The original shape uses the picture's own width over height, with Math.Max guarding a
        // zero height. Other shapes scale their ratio by _frameShapeScale, so ratio 1.778 with
        // scale 0.5 gives 0.889. A ratio of zero or less gives aspect 0.
        double aspect = index == _frameShapeOriginal ? (double)box.Picture.Width / Math.Max(1, box.Picture.Height)
            : shapes[index].ratio > 0 ? shapes[index].ratio * _frameShapeScale : 0;
        // The portrait shape reuses the stored portrait window when one exists. A box still
        // untouched since it was opened on the original shape is fitted to the new aspect; any
        // other box is reshaped around its current window.
        if (index == _framePortrait && _framingKey is { } portraitPart && _timeline.PortraitPartOf(portraitPart, box.Picture) is { } portraitHome
            && _timeline.PortraitLook is not null)
            box.Use(portraitHome, aspect);
        else if (aspect > 0 && _framingOpened.Original && box.Box == _framingOpened.Box)
            box.Fit(aspect);
        else
            box.Reshape(aspect);
        _frameLayer.InvalidateVisual();
        PlaceFrameShapes();
        Focus();
    }

    /// <summary>
    /// Puts the shape picker 14 px under the crop box, or above it when it would come within 6 px
    /// of the layer's bottom, and centres it horizontally on the crop.
    /// </summary>
    private void PlaceFrameShapes() {
        CropBox? box = _framing;
        if (box == null || !_frameShapeLayer.IsVisible)
            return;
        Size layer = _frameShapeLayer.Bounds.Size;
        // Converts the crop's pixel corners into layer coordinates.
        Rect crop = new(_frameLayer.ToScreen(new PixelPoint(box.Box.X, box.Box.Y)),
            _frameLayer.ToScreen(new PixelPoint(box.Box.Right, box.Box.Bottom)));
        if (layer.Width < 1 || layer.Height < 1 || crop.Width <= 0 || crop.Height <= 0)
            return;
        Size shape = _frameShapeBox.DesiredSize;
        // A width under 1 means the picker has not been measured yet, so it is measured
        // unconstrained to get a real size.
        if (shape.Width < 1) {
            _frameShapeBox.Measure(Size.Infinity);
            shape = _frameShapeBox.DesiredSize;
        }
        double top = crop.Bottom + 14;
        // Example: with a layer 600 high, crop bottom 560 and a picker 40 high, top is 574, and
        // 614 passes 594, so top becomes 560 - 14 - 40 = 506.
        if (top + shape.Height > layer.Height - 6)
            top = crop.Bottom - 14 - shape.Height;
        // Math.Max keeps the upper clamp bound at least 6, because Math.Clamp throws when min
        // exceeds max on a layer narrower than the picker.
        double left = Math.Clamp(crop.Center.X - shape.Width / 2, 6, Math.Max(6, layer.Width - shape.Width - 6));
        top = Math.Clamp(top, 6, Math.Max(6, layer.Height - shape.Height - 6));
        // The negated test also catches an unset position: Canvas.GetLeft returns NaN there, every
        // comparison with NaN is false, and so the value is written. Moves under half a pixel are
        // skipped.
        if (!(Math.Abs(Canvas.GetLeft(_frameShapeBox) - Math.Round(left)) < 0.5))
            Canvas.SetLeft(_frameShapeBox, Math.Round(left));
        if (!(Math.Abs(Canvas.GetTop(_frameShapeBox) - Math.Round(top)) < 0.5))
            Canvas.SetTop(_frameShapeBox, Math.Round(top));
    }

    /// <summary>
    /// Opens framing for the piece at spot. It returns early when the piece has no key or span.
    /// </summary>
    private void FrameLaid((int Track, int Piece) spot, ClipInfo info) {
        if (_timeline.PieceKey(spot.Track, spot.Piece) is not { } key
            || _timeline.SpanOfPiece(spot.Track, spot.Piece) is not (var start, var end))
            return;
        // Moves the playhead to the middle of the piece when it sits outside the half-open span
        // [start, end).
        if (_timeline.Position < start || _timeline.Position >= end)
            Seek((start + end) / 2);
        if (HidingClip) ToggleHiding();
        int turns = _timeline.TurnsOf(spot.Track, spot.Piece);
        PixelSize seen = new(info.Width, info.Height);
        // An odd number of turns swaps width and height, so frame is the picture as it is shown.
        PixelSize frame = turns % 2 == 1 ? new(seen.Height, seen.Width) : seen;
        PixelRect? window = _timeline.WindowOf(spot.Track, spot.Piece);
        Rect place = this.OnMain(() => _timeline.WholePlaceOf(spot.Track, spot.Piece));
        CropBox box = new(seen);
        // The box starts on the piece's current window, or on the whole picture when it has none.
        // It is then turned to match the shown orientation.
        box.Use(window ?? new PixelRect(0, 0, seen.Width, seen.Height), 0);
        if (turns != 0)
            box.Turn(turns, frame);
        // place is in canvas fractions. Its overlap with the unit square is the part that is
        // actually seen.
        Rect frameRect = place.Intersect(new Rect(0, 0, 1, 1));
        // With no window and a place that sticks out of the canvas, the box shrinks to the seen
        // part. Example: X = -0.25, width 1.5 and a frame 1200 wide give x = 0.25 / 1.5 * 1200 =
        // 200 and width = 1 / 1.5 * 1200 = 800.
        if (window == null && frameRect.Width > 0 && frameRect.Height > 0
            && place.Width > 0 && place.Height > 0 && (frameRect.Width < place.Width - 1e-6 || frameRect.Height < place.Height - 1e-6))
            box.Use(new PixelRect((int)Math.Round((frameRect.X - place.X) / place.Width * frame.Width),
                (int)Math.Round((frameRect.Y - place.Y) / place.Height * frame.Height),
                (int)Math.Round(frameRect.Width / place.Width * frame.Width),
                (int)Math.Round(frameRect.Height / place.Height * frame.Height)), 0);
        _framing = box;
        _framingAt = _timeline.Position;
        // _framed marks this as piece framing, which routes EndFraming to EndFramingLaid. Its
        // stored Media box is what that method compares against to detect a change.
        _framed = (key, place, turns, box.Box);
        _framingOpened = (box.Box, false);
        _frameLayer.Over = (MainFrame, place);
        ShowThePiecesView();
        _frameLayer.Edit(box);
        PixelSize canvas = MainFrame;
        // canvasAspect is the place's width over height in canvas pixels. pictureAspect is the
        // frame's ratio over that. Example: a 1920x1080 frame in a 0.5 x 0.5 place on a 1080x1920
        // canvas gives 0.5625 and 1.778 / 0.5625 ≈ 3.16.
        double canvasAspect = place.Height > 0 && canvas.Height > 0 ? place.Width * canvas.Width / (place.Height * canvas.Height) : 0;
        double pictureAspect = canvasAspect > 0 ? (double)frame.Width / frame.Height / canvasAspect : 1;
        if (MainIsPortrait) {
            (Func<string> label, double ratio)[] shapes = PortraitShapes(info);
            int portraitAt = shapes.Length - 1;
            // A window that already matches one of the shapes keeps it; otherwise the second shape is picked.
            double shown = (double)box.Box.Width / Math.Max(1, box.Box.Height) / pictureAspect;
            int known = -1;
            // The last shape is the portrait one and is left out of matching. A match must lie
            // within 0.01.
            for (int at = 0; at < portraitAt && known < 0; ++at)
                if (shapes[at].ratio > 0 && Math.Abs(shapes[at].ratio - shown) < 0.01)
                    known = at;
            if (known >= 0) {
                // Locks the matching aspect and re-records the box, so reopening an unchanged
                // shape does not count as an edit when framing ends.
                box.Use(box.Box, shapes[known].ratio * pictureAspect);
                _framed = (key, place, turns, box.Box);
                _framingOpened = (box.Box, false);
            }
            ShowFrameShapes(shapes, known >= 0 ? known : 1, pictureAspect, portraitAt);
        } else
            ShowFrameShapes(FrameShapes(info), 1, pictureAspect, 0);
        ShowFraming();
        ShowLayerBox();
        ShowTheLayers(_timeline.Position);
        _redraw = true;
        Focus();
    }

    /// <summary>
    /// Drops framing first, then writes a crop only when keep is set, the box moved from its
    /// opening window, the clip has a size and the key still maps to a spot.
    /// </summary>
    private void EndFramingLaid(CropBox box, (object Key, Rect Place, int Turns, PixelRect Media) framed, bool keep) {
        DropFraming();
        if (keep && box.Box != framed.Media && _info is { Width: > 0, Height: > 0 } info && _timeline.SpotOfKey(framed.Key) is (var track, var piece)) {
            PixelSize seen = new(info.Width, info.Height);
            // Turning by 4 - Turns undoes the earlier rotation. One quarter turn is undone by
            // three more, which brings the box back to source pixels.
            if (framed.Turns != 0)
                box.Turn(4 - framed.Turns, seen);
            PixelRect? window = box.Whole ? null : box.Box;
            bool cropped = false;
            KeepOnMain(() => {
                Rect place = _timeline.WindowedPlace(framed.Place, window, framed.Turns);
                // CropPiece runs only when the window differs from the piece's current one. Its
                // result decides whether the playhead re-seek, summary and RememberCut follow.
                cropped = window != _timeline.WindowOf(track, piece) && _timeline.CropPiece(track, piece, window, place);
            });
            if (cropped) {
                Seek(_timeline.Position);
                Summarise();
                RememberCut();
            }
        }
        // The layers and box are refreshed whether or not anything was kept.
        ShowTheLayers(_timeline.Position);
        ShowLayerBox();
        _redraw = true;
    }

    private void KeepFraming() {
        // Commits only while framing is open, so a call outside framing does nothing.
        if (Framing) EndFraming(true);
    }

    private void EndFraming(bool keep) {
        CropBox? box = _framing;
        if (box == null)
            return;
        if (_framed is { } framed) {
            EndFramingLaid(box, framed, keep);
            return;
        }
        // These are read before DropFraming runs, so the steps below use this session's group, key
        // and portrait choice.
        IReadOnlyList<object?>? together = _framingTogether;
        object? key = _framingKey;
        bool portrait = _framePortrait >= 0 && _frameShapeBox.SelectedIndex == _framePortrait;
        DropFraming();
        // Only a key on the main track gives a piece number. Anything else gives -1 and nothing is
        // kept.
        int piece = _timeline.SpotOfKey(key) is (var track, var number) && track == _timeline.MainTrack ? number : -1;
        if (!keep || piece < 0 || _info is not { Width: > 0, Height: > 0 } info) {
            ShowThePiecesView();
            return;
        }
        if (portrait) {
            SwitchBeforePick = SwitchOnScreen;
            // The portrait window is applied through KeepOnShape with the portrait aspect. The
            // views refresh and the three events fire only when that call returns true.
            if (_timeline.KeepOnShape(_timeline.PortraitAspect,
                    () => _timeline.ShowPortraitPart(key, box.Box, new PixelSize(info.Width, info.Height)))) {
                _portraitShown = true;
                ShowTheVersions();
                ShowTheShape();
                ShowAgain();
                ShowThePiecesView();
                Summarise();
                RememberCut();
                ShowLayerBox();
                VersionPicked?.Invoke(true);
                PortraitLookPicked?.Invoke(Timeline.FrameLook.Fill);
                ViewPicked?.Invoke();
            }
            return;
        }
        PixelRect? window = box.Whole ? null : box.Box;
        // laid is the box's locked aspect, or else its pixel ratio. It becomes 0 for a whole box
        // or one within 0.01 of the clip's ratio, as a 960x540 box on a 1920x1080 clip would.
        double laid = box.Aspect > 0 ? box.Aspect : (double)box.Box.Width / Math.Max(1, box.Box.Height);
        double aspect = box.Whole || Math.Abs(laid - (double)info.Width / info.Height) < 0.01 ? 0 : laid;
        // When the shape matches the timeline's frame aspect, only the piece's window changes.
        // Pieces that are not video are redrawn with ShowAgain, and the view glides to the new
        // window.
        if (Math.Abs(aspect - _timeline.FrameAspect) < 1e-6) {
            if (window != _timeline.Windows[piece]) {
                _timeline.SetWindow(piece, window);
                if (!_timeline.IsVideo(piece))
                    ShowAgain();
                ShowThePiecesView(true);
                Summarise();
                RememberCut();
            } else
                ShowThePiecesView();
            return;
        }
        // Crops every piece framed together, or this piece alone when there is no group; the hidden parts, kept
        // in pixels of the frame, go with its new shape.
        PixelSize was = BlurFrame;
        if (_timeline.CropFrame(together ?? [key], window, aspect)) {
            _timeline.MoveHidden(part => Rescaled(part, was, BlurFrame));
            ShowTheShape();
            ShowAgain();
            ShowThePiecesView();
            Summarise();
            RememberCut();
            ShowLayerBox();
        }
    }

    private void ShowFraming() {
        // The screen clips to its bounds except while editing or framing.
        _screen.ClipToBounds = !_editing && !Framing;
        if (_cropKey == null)
            return;
        // The Contains check keeps the accent class from being added twice.
        if (Framing && !_cropKey.Classes.Contains("accent"))
            _cropKey.Classes.Add("accent");
        else if (!Framing)
            _cropKey.Classes.Remove("accent");
    }

    /// <summary>
    /// Removes a window in one of three ways, and the first case that applies wins. It can uncrop
    /// the whole framed group behind the shared main piece, remove the window of a piece that is
    /// off the main track or not video, or clear the main piece's window.
    /// </summary>
    private void ZoomBackOut() {
        DropFraming();
        if (_timeline.BlurPieceAt(_timeline.Position) is (var blurTrack, var shared) && blurTrack == _timeline.MainTrack && OwnShape && !MainIsPortrait
            && _timeline.FramesTheEdit(shared) && _timeline.Windows[shared] is not null) {
            PixelSize was = BlurFrame;
            // Clears every piece cropped together with shared back to no window and aspect 0.
            // BlurFrame is read first so hidden parts rescale from the old frame to the new one.
            if (_timeline.CropFrame(_timeline.CroppedWith(shared), null, 0)) {
                _timeline.MoveHidden(part => Rescaled(part, was, BlurFrame));
                ShowTheShape();
                ShowAgain();
                ShowThePiecesView();
                Summarise();
                RememberCut();
                ShowLayerBox();
            }
            return;
        }
        if (_timeline.BlurPieceAt(_timeline.Position) is (var track, var piece) && (track != _timeline.MainTrack || !this.OnMain(() => _timeline.IsVideo(piece))))
        {
            bool grown = false;
            // The crop happens only if the piece has a window, and it restores the piece's whole
            // place.
            KeepOnMain(() => grown = _timeline.WindowOf(track, piece) is not null && _timeline.CropPiece(track, piece, null, _timeline.WholePlaceOf(track, piece)));
            if (grown) {
                Seek(_timeline.Position);
                Summarise();
                RememberCut();
            }
            return;
        }
        int index = _timeline.PieceIndexAt(_timeline.Position);
        // With no piece here, or no window on it, only the view is re-aimed.
        if (index < 0 || _timeline.Windows[index] is null) {
            ShowThePiecesView();
            return;
        }
        _timeline.SetWindow(index, null);
        ShowThePiecesView(true);
        Summarise();
        RememberCut();
    }

    private void WheelFrame(double notches) {
        CropBox? box = _framing;
        if (box == null || Math.Abs(notches) < 0.01)
            return;
        // Each notch scales by 1.1 to the minus notches, so one notch forward gives about 0.909
        // and two back give 1.21. Deltas under 0.01 are ignored.
        box.Scale(Math.Pow(1.1, -notches));
        _frameLayer.InvalidateVisual();
        PlaceFrameShapes();
    }
    private void ShowThePiecesView(bool glide = false) {
        if (_still || Reviewing || _info is not { Width: > 0, Height: > 0 })
            return;
        // While framing or hiding, the view aims at the whole picture. It re-aims only when this
        // window differs from the last one shown.
        PixelRect? window = Framing || HidingClip ? null : _timeline.WindowAt(_timeline.Position);
        if (window == _viewShown)
            return;
        _viewShown = window;
        AimAtTheView(glide);
    }
    private void AimAtTheView(bool glide) {
        _lookingCloser = false;
        // ResetZoom receives the negation of glide.
        Aim();
        ResetZoom(!glide);
    }
    private void FitTheZoomAgain() {
        ShowZoom();
    }
    private void OpenOverlayMenu(ContextMenu? menu) {
        // Any open menu closes first, so at most one is open. A null menu only closes it.
        _overlayMenu?.Close();
        _overlayMenu = menu;
        menu?.Open(_laidOverlay);
    }

    private void ShowLayerBox() {
        ShowBesideBox();
        double when = _timeline.Position;
        if (NoLayerBox) {
            PutAwayLayerBox();
            return;
        }
        // Playing or portrait hides the box but keeps its style cards open.
        if (PlayingNow || MainIsPortrait) {
            PutAwayLayerBox(keepCards: true);
            return;
        }
        (int Track, Rect Box)? inputs = PressesBoxAt(when);
        _laidOverlay.Frame = EditFrame;
        _laidOverlay.Snapping = _timeline.Snapping;
        _laidOverlay.PickOnHover = false;
        List<LayerOverlay.Shown> pictures = _timeline.LayerPlacesAt(when).Select(one
            => new LayerOverlay.Shown(one.Order, new Rect(one.X, one.Y, one.W, one.H), _timeline.IsGroundLayer(one.Order), Boxed: false,
                Worded: _timeline.IsTextLayer(one.Order) || _timeline.IsInkLayer(one.Order))).ToList();
        (int Track, Rect Box)? webcam = WebcamBoxAt(when);
        // When the webcam is not kept over the key presses, it goes right after the last ground
        // layer. FindLastIndex returns -1 when there is none, so the webcam goes first. Otherwise
        // it is added after the presses box.
        bool lastOnBottom = OverlayOrder.WebcamOverKeys(_recentSettings);
        if (webcam is { } webcamAreaEarly && !lastOnBottom)
            pictures.Insert(pictures.FindLastIndex(one => one.Ground) + 1, new(WebcamPiece, webcamAreaEarly.Box, false, Boxed: true, Worded: false));
        if (inputs is { } pressAfter)
            pictures.Add(new(PressesPiece, pressAfter.Box, false, Boxed: true, Worded: false));
        if (webcam is { } webcamArea && lastOnBottom)
            pictures.Add(new(WebcamPiece, webcamArea.Box, false, Boxed: true, Worded: false));
        Rect? said = SaidBoxAt(when);
        if (said is { } saidAt)
            pictures.Add(new(SaidPiece, saidAt, false, Boxed: true, Worded: false));
        // The list is assigned only when an element differs, which avoids needless overlay
        // updates.
        if (!pictures.SequenceEqual(_laidOverlay.Pictures))
            _laidOverlay.Pictures = pictures;
        // Picking follows this priority: key presses, then webcam, then captions, then a single
        // picked layer. Anything else gives -1.
        _laidOverlay.Picked = _timeline.InputsPicked && inputs is not null ? PressesPiece : _timeline.WebcamPicked && webcam is not null ? WebcamPiece
            : _timeline.CaptionsPicked && said is not null ? SaidPiece : _timeline.PickedCount == 1 ? _timeline.SelectedLayer : -1;
        _laidOverlay.Tag = _laidOverlay.Picked == PressesPiece && inputs is { } pressesWas ? PressesWords(pressesWas.Track).Game
            : _laidOverlay.Picked is SaidPiece or WebcamPiece ? Language.Of("This edit") : null;
        _laidOverlay.IsVisible = true;
        FollowPressesStyle();
        FollowWebcamStyle();
        FollowSaidStyle();
        FollowText();
        FollowBoxOverPicture();
    }

    private void PutAwayLayerBox(bool keepCards = false) {
        if (!keepCards) {
            ClosePressesStyle();
            CloseWebcamStyle();
            CloseSaidStyle();
            CloseText();
        }
        // The overlay is reset only when something is still showing. FollowBoxOverPicture runs
        // either way.
        if (_laidOverlay.Pictures.Count > 0 || _laidOverlay.Picked != -1 || _laidOverlay.IsVisible) {
            _laidOverlay.Pictures = [];
            _laidOverlay.Picked = -1;
            _laidOverlay.Tag = null;
            _laidOverlay.Ghost = null;
            _laidOverlay.IsVisible = false;
        }
        FollowBoxOverPicture();
    }

    /// <summary>
    /// Maps a rectangle given in fractions of window onto fractions of the full decoded frame.
    /// Example: window (480, 270, 960, 540) on 1920x1080 turns x 0.5 into 960 / 1920 = 0.5 and
    /// width 0.5 into 480 / 1920 = 0.25. With no window or no clip size the input comes back
    /// unchanged.
    /// </summary>
    private (double X, double Y, double Width, double Height) OnTheDecodersFrame(PixelRect? window, double x, double y, double width, double height) {
        if (window is not { Width: > 0, Height: > 0 } || _info is not { Width: > 0, Height: > 0 } info)
            return (x, y, width, height);
        double fullWidth = info.Width, fullHeight = info.Height;
        return ((window.Value.X + x * window.Value.Width) / fullWidth, (window.Value.Y + y * window.Value.Height) / fullHeight,
            width * window.Value.Width / fullWidth, height * window.Value.Height / fullHeight);
    }

    private void ForgetWebcam() {
        _webcamPlace = null;
        _webcamLook = WebcamLook.AsItCame;
        _webcamRead = null;
        _webcamShown = default;
        _webcamShownLook = WebcamLook.AsItCame;
        _webcamNext = default;
        _webcamNextLook = WebcamLook.AsItCame;
        ShowWebcamKey();
    }

    private bool WebcamShown => Reviewing ? WebcamSwitchedOn : _timeline.WebcamShownNow;
    private bool WebcamShownAnywhere => !Reviewing ? _timeline.WebcamShownOn(false) || _timeline.WebcamShownOn(true) : WebcamSwitchedOn;
    /// <summary>
    /// Any value other than "false", including no setting or no settings at all, counts as switched
    /// on.
    /// </summary>
    private bool WebcamSwitchedOn => _recentSettings?.Value("window.show_webcam") != "false";

    private bool WebcamHereAt(double at) => Reviewing || _timeline.WebcamAt(at);

    private void ReadWebcamPlace(ClipInfo info, Task<((double X, double Y, double Width, double Height), WebcamLook)?>? read = null) {
        ForgetWebcam();
        if (info.Still || _path.Length == 0)
            return;
        // A read that has already finished is reused at once, without starting a new one. A null
        // result gives no place and the AsItCame look.
        if (read is { IsCompletedSuccessfully: true }) {
            _webcamRead = read;
            _webcamPlace = read.Result is (var place, _) ? place : null;
            _webcamLook = read.Result is { Item2: var learned } ? learned : WebcamLook.AsItCame;
            ShowWebcamKey();
            return;
        }
        string path = _path;
        int opening = _opening;
        // path and _opening are copied into locals so the later check compares them against the
        // clip that started this read.
        Task<((double X, double Y, double Width, double Height), WebcamLook)?> worked = Task.Run(() => Player.WebcamPlaceAndLook(path));
        _webcamRead = worked;
        worked.ContinueWith(task => Dispatcher.UIThread.Post(() => {
            // A result is dropped when another clip or opening took over, or when the task faulted
            // or was cancelled.
            if (_path != path || _opening != opening || task.Status != TaskStatus.RanToCompletion)
                return;
            _webcamPlace = task.Result is (var place, _) ? place : null;
            _webcamLook = task.Result is { Item2: var learned } ? learned : WebcamLook.AsItCame;
            ShowWebcamKey();
            ArrangePressesAgain();
            _redraw = true;
        }));
    }
}
