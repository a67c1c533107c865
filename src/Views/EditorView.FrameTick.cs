namespace Garmeza.Gui.Views;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Skia;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;

using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools {
    /// <summary>
    /// Runs once per displayed frame. The order of steps matters: settling what the reader wants,
    /// then pictures, layers, webcam and inputs, then blanking, then handing the picture on, then
    /// clip handover. Every early return skips everything after it for this frame.
    /// </summary>
    private void TickTheFrame() {
        if(_player == null) {
            return;
        }
        FollowTheClip();
        FollowSaidWaiting();
        _player.NoticeLostDevice();
        if(_player.Failed) {
            // A still whose picture can be reopened goes on as it was. Everything below is only
            // for a player that stays failed.
            if(_still && ReopenLostPicture()) {
                return;
            }
            // A clip whose kind cannot be read - a damaged file, or one Windows cannot open at all -
            // still gets cut: the failure already kept what it could.
            bool still = _still;
            bool foreign = _info is ClipInfo failedClip && failedClip.Foreign;
            Explain(() => still ? Language.Of("This picture could not be shown.") : foreign
                ? Language.Of("Windows could not play this video.")
                : Language.Of("The clip could not be played, though it can still be cut."), null, null);
            DropTheScene();
            // The player is disposed and then nulled. From the next frame on, the check at the top
            // returns at once until another player is set.
            _player.Dispose();
            _player = null;
            ShowPlayState();
            return;
        }
        // Interest: settle what the reader wants before this frame reads anything - an aim that only
        // moves play waiting is put aimed at what is shown now, before a single picture is picked. A
        // finished swap with nothing left wanted is dropped: checking it again each frame decides
        // nothing different, and it reads the swap like a mutex every frame of a held pause could wait
        // on.
        int dropped = _player.Settle();
        // A negative result means nothing was dropped. Any other value is passed on as the index
        // to tell about.
        if(dropped >= 0) {
            TellUnopened(dropped);
        }
        // Layers are laid first, because a webcam picture shows at the edge a layer does not cover,
        // and whether a layer carries a picture at the moment shown is part of that decision.
        bool videoCarries = ShowThePictures(ShownMoment);
        bool layersCarry = ShowTheLayers(ShownMoment);
        ShowTheWebcam(ShownMoment);
        ShowTheInputs(ShownMoment);
        // Playing is what makes the lists true to a second: their times are counted in source seconds,
        // and while paused the moment can rest between two frames, where the lists would show the zoom
        // of the frame before. A pause - including one that is only settling just now - gets the lists
        // again once it passes.
        if(!PlayingNow || _spareMixed > 0) {
            _listsDue = true;
        }
        ShowTheLists(ShownMoment);
        ShowTheBlur(ShownMoment);
        if(HidingClip) {
            LoadBlur();
        }
        ShowLayerBox();
        // Past a webcam run mid-video, the glass is seen through as before; past a blur, the game
        // behind works again.
        ReadComingPictures(ShownMoment);
        // A moment under a drawn layer with no video under it is not blanked: it is laid on black.
        bool blankLayerBack = !Reviewing && !videoCarries
            && (_timeline.VideoAt(ShownMoment) < 0 || Crossing || _timeline.StorylineHidden || OnUnopenedClip());
        // If a layer carries a picture there, it is laid on black. Otherwise the screen is
        // blanked.
        _laidOnBlack = blankLayerBack && layersCarry;
        bool blank = blankLayerBack && !layersCarry;
        // ShowBlank runs only when the blank state changes, not on every frame.
        if(blank != _blank) {
            _blank = blank;
            ShowBlank();
        }
        // The moment's picture is handed over only while shown on - hidden frames are neither decoded
        // nor drawn - and the room it is fitted to is checked each frame, so one reflowing under an
        // open flyout still settles.
        if(TopLevel.GetTopLevel(_shownOn) != null && _player.ShowOn(PictureOnScreen())) {
            _redraw = true;
        }
        DrawTheSceneBitmap();
        ShowTheFade(ShownMoment);
        // While scrubbing, the scrub drives the position. Clip handover and the clock-following
        // below must not move it.
        if(_scrubbing) {
            return;
        }
        int clip;
        if(!Reviewing && PlayingNow) {
            // Every clip is opened and confirmed before playing starts, so a clip's start is reached by
            // playing into it: under the playhead a clip the running piece does not cover is the next
            // one, and the swap happens with the clock's bearing kept. Nothing under the playhead at
            // all hands over too, so crossing a region the drawn storyline is hidden through arrives in
            // the clip rather than waiting for one frame a second to deliver it.
            bool handoverDue = !Crossing
                ? _playing >= 0 && _playing < _timeline.PieceCount
                    && !_timeline.IsVideo(_playing)
                    && _timeline.VideoAt(_timeline.Position) < 0
                : (clip = _timeline.VideoAt(_timeline.Position)) >= 0 && clip != _playing
                    && _timeline.Position < _timeline.EndOf(clip) - 0.0005;
            if(handoverDue) {
                ClockHandoversForTest++;
                Seek(_timeline.Position);
                return;
            }
        }
        // Paused, a landing on a clip's opening frame is handed over too, so a keystep across the clip's
        // start shows its first frame rather than the frame before while the player still holds.
        bool onDeck = !Reviewing && _timeline.VideoAt(_timeline.Position) >= 0;
        // This is true only on the first frame the playhead is over a clip, and only if the
        // position has not moved since the last frame (within 0.0005 s) while paused. A position
        // that merely passes over a clip does not qualify.
        bool landedOnDeck = onDeck && !_wasOnDeck && Math.Abs(_timeline.Position - _onDeckAt) < 0.0005 && !PlayingNow;
        _wasOnDeck = onDeck;
        _onDeckAt = _timeline.Position;
        if(landedOnDeck) {
            ClockHandoversForTest++;
            Seek(_timeline.Position);
            return;
        }
        if(Crossing) {
            CrossOn();
            return;
        }
        if(Reviewing && _showsPlaying && !_player.Playing && _player.Ended && AtTheClipsEnd()) {
            // The played clip ran out at its end: it plays once, and the picture holds its last frame
            // until something asks otherwise.
            return;
        }
        // A player that has ended still counts as playing while there is more to reach. That means
        // a later piece exists, or the content runs more than half a frame past this piece's end.
        // The transport then stays on Pause across the handover.
        bool paused = !Reviewing && _showsPlaying && !_player.Playing && _player.Ended
            && _playing >= 0 && _playing < _timeline.PieceCount
            && (_playing < _timeline.PieceCount - 1
                || _timeline.ContentEnd > _timeline.EndOf(_playing) + _timeline.FrameSeconds / 2);
        bool playing = _player.Playing || paused;
        if(playing != _showsPlaying) {
            ShowPlayState();
        }
        if(!playing) {
            ShowThePausedBlend();
        }
        // Paused with nothing finishing - opening, or drained with nothing left to play - the whole
        // deferred pass is skipped until the slow tick: one property get and one compare here.
        if(!playing) {
            // While paused, the rest of the frame runs only every eighth tick. The counter is
            // reset below once it gets through.
            if(++_idleTicks < 8) {
                return;
            }
        }
        _idleTicks = 0;
        double shown = _player.Time;
        double at = Reviewing ? shown : EditTimeOf(shown);
        if(playing) {
            // Only a clock that stays visibly apart from what the playhead last asked for is trusted
            // as a real arrival.
            if(_landedAt >= 0 && Math.Abs(at - _landedAt) > 1d) {
                _landedAt = -1;
            }
            if(!Reviewing) {
                KeepTheSpareReady(at);
            }
            // Past the end of the current piece the clock's reading is replaced rather than followed: a
            // played clip can outlast its span, so its clock keeps reading past the piece edge, which
            // would leave the playhead and the seekbar parked at the piece's cut until the clock finally
            // passed it. The cut is crossed by opening the next piece, or by holding at the end of the
            // last clip.
            if(!Reviewing && _playing >= 0 && _playing == _timeline.PieceCount - 1) {
                // The cut counts as reached half a frame early, so the final frame of the piece is
                // not shown twice.
                if(shown >= _timeline.Clips[_playing].Out - _timeline.FrameSeconds / 2
                    && _timeline.ContentEnd > _timeline.EndOf(_playing) + _timeline.FrameSeconds / 2) {
                    double edge = _timeline.EndOf(_playing);
                    StartCrossing(edge, -1);
                    _timeline.Position = edge;
                    _seekbar.Position = edge;
                    ShowClock(edge);
                    ShowPieceKeys();
                    return;
                }
            }
            if(!Reviewing && _playing >= 0 && _playing < _timeline.PieceCount) {
                if(shown >= _timeline.Clips[_playing].Out - _timeline.FrameSeconds / 2
                    && _playing + 1 < _timeline.PieceCount) {
                    Timeline.Clip next = _timeline.Clips[_playing + 1];
                    double edge = _timeline.EndOf(_playing);
                    // A next clip that starts more than half a frame after this edge is a gap. A
                    // next piece that is not video is a picture. Both are crossed rather than
                    // joined.
                    if(next.At > edge + _timeline.FrameSeconds / 2 || !_timeline.IsVideo(_playing + 1)) {
                        // A gap, or a picture: the clock crosses the cut like any other transition
                        // rather than meeting it bare.
                        StartCrossing(edge, _timeline.NextVideo(_playing));
                        _timeline.Position = edge;
                        _seekbar.Position = edge;
                        ShowClock(edge);
                        ShowPieceKeys();
                        return;
                    }
                    // The next clip joins this one: play on into it, from the spare when it is ready.
                    double resumeAt = Math.Max(edge, next.At);
                    JoinStateForTest = $"ran out {paused}, playing {_player.Playing}, ended {_player.Ended}, spare running {_spareRunning}";
                    // TakeSpare is only called when the spare belongs to the next piece and is
                    // ready. The && chain short-circuits, so a spare for any other piece is never
                    // taken.
                    bool ready = _spareFor == _playing + 1 && _spareReady && _player.TakeSpare();
                    // _playing moves on before the spare is forgotten and the piece is heard. Both
                    // of those act on the new piece.
                    _playing++;
                    ForgetSpare();
                    HearThePiece(ready);
                    if(ready) {
                        _pieceRate = next.Speed;
                        JoinsTakenForTest++;
                        SpareTakenAtForTest = System.Diagnostics.Stopwatch.GetTimestamp();
                    }
                    else {
                        PlayAtThePiecesSpeed(resumeAt);
                        // The seek skips the fade-in, counted in source seconds. For example, with
                        // In 10, Fade 0.5 and Speed 2, the seek goes to 11.
                        _player.Seek(next.In + next.Fade * next.Speed);
                        JoinsSoughtForTest++;
                    }
                    if(paused) {
                        // The swap carried the finished bearing into the new piece; resume from there.
                        _player.Play();
                    }
                    _timeline.Position = resumeAt;
                    ShowTheWebcam(resumeAt);
                    ShowTheListsNow();
                    ShowClock(resumeAt);
                    ShowPieceKeys();
                    return;
                }
            }
            // The transport - the seekbar, the playhead and the clock - shows the playing clip's clock.
            _timeline.Position = at;
            _seekbar.Position = at;
            ShowClock(at);
            ShowPieceKeys();
            PlayAtThePiecesSpeed(at);
            // While editing, the hold point is reached half a frame early, matching the cut test
            // above. While reviewing, the clock must reach it exactly.
            double heldAt = StopsAt();
            // The clip has run its span: hold the player on its last frame and hold the transport on the
            // same frame. A player's clock can be restated just over its own length, so the due point
            // allows half the closing tick at the cut.
            if(Reviewing ? at >= heldAt : at >= heldAt - _timeline.FrameSeconds / 2) {
                if(AtTheClipsEnd()) {
                    // A held cut ends on the clip's last frame, which is part of the span - there is
                    // nothing past it to hold - so the end hands over to whatever follows.
                    return;
                }
                _player.Pause();
                // The seek lands half a frame before the held end so the last frame is the one
                // shown. It is never earlier than PageStart.
                _player.Seek(FileTime(Math.Max(PageStart, heldAt - _timeline.FrameSeconds / 2)));
                _timeline.Position = heldAt;
                ShowPlayState();
            }
        }
        else if(Math.Abs(at - _timeline.Position) > 0.001 && (Reviewing || _timeline.VideoAt(_timeline.Position) >= 0)
            && Environment.TickCount64 - _steppedAt > 400) {
            // Paused, the playhead follows the clock once a recent step has had time to land.
            _timeline.Position = at;
            ShowClock(at);
            ShowPieceKeys();
        }
        SettleThePause();
    }
    private void SettleThePause() {
        // _pausedAt of 0 means no pause is waiting. The settle waits 40 ms after the pause so the
        // player's clock has come to rest.
        if(_pausedAt == 0 || Environment.TickCount64 - _pausedAt < 40 || _player is not { IsOpen: true } player) {
            return;
        }
        // This is cleared before the checks, so each pause is settled at most once, even when the
        // checks below return.
        _pausedAt = 0;
        // Paused, the clock can rest a little past the frame the kept picture is for: that frame is
        // seeked back to itself, and the playhead follows it when the two are close.
        double sought = player.Shown;
        double drift = player.Time - sought;
        if(player.Playing || Crossing || _spareRunning || _spareMixed > 0 || !double.IsFinite(sought) || sought < 0
            || drift < _timeline.FrameSeconds * 0.25 || drift > 0.25) {
            return;                                     // Only a settle-time skew reads true here.
        }
        player.Seek(sought);
        if(!Reviewing) {
            double clock = EditTimeOf(sought);
            // The playhead only moves to the settled frame when it is within 0.3 s, so a pause
            // made far from the clock does not jump.
            if(double.IsFinite(clock) && Math.Abs(clock - _timeline.Position) < 0.300) {
                _timeline.Position = clock;
                ShowClock(clock);
                ShowPieceKeys();
            }
        }
    }

    /// <summary>The play key shows what pressing it will do - and says as much, since the mirrored
    /// glyphs only suggest it.</summary>
    private void ShowPlayState() {
        _showsPlaying = PlayingNow;
        string glyph = _showsPlaying ? "\uED5B" : "\uEE8D";
        // When the glyph is unchanged, the re-measure and the new tip are skipped.
        if(_playGlyph.Text == glyph) {
            return;
        }
        _playGlyph.Text = glyph;
        Snug(_playGlyph);
        SayPlay();
    }

    /// <summary>The play key's tip, chosen by what pressing it does.</summary>
    private void SayPlay() => ToolTip.SetTip(_playKey, Language.Of(_showsPlaying ? "Pause (Space)" : "Play (Space)"));
    /// <summary>
    /// Layout moves between _body and _stack in both directions. Seek is the seekbar while
    /// reviewing and the timeline while editing, so the same control is taken out and put back.
    /// </summary>
    public void Fill(bool filling) {
        if(Filling == filling || _body == null || _card == null || _head == null) {
            return;
        }
        Filling = filling;
        if(filling) {
            ShowTheVersions();
        }
        else {
            _fillingPortrait = false;
        }
        if(_leavingClip != null) {
            DropLeaving();
        }
        // _unfilling is true only for the rest of this call, and only when leaving full screen. It
        // is cleared near the end.
        _unfilling = !filling;
        if(_editing) {
            ShowEditRow();
        }
        Control seek = Reviewing ? _seekbar : _timeline;
        if(filling) {
            _body.Children.Remove(_transport);
            _body.Children.Remove(seek);
            if(_playRow != null) {
                _body.Children.Remove(_playRow);
                _stack.Children.Add(_playRow);
            }
            _stack.Children.Add(seek);
            _stack.Children.Add(_transport);
            _floating.IsVisible = true;
            _head.IsVisible = false;
            ShowRail();
            _matchSide.IsVisible = false;
            ShowKinds();
            if(_matchKey != null) {
                _matchKey.IsVisible = false;
            }
            _card.Padding = default;
            _card.Margin = default;
            _card.CornerRadius = default;
            _card.BorderThickness = default;
            _card.Background = Brushes.Black;
            _screen.CornerRadius = default;
            ShowGround();
            OnVideo(true);
            ShowFullscreen();
            Rouse();
        }
        else {
            _fade.Stop();
            _floating.IsVisible = false;
            _screen.Cursor = Cursor.Default;
            OnVideo(false);
            // Everything moved into _stack is cleared at once and added back to _body in
            // transport, seek, play-row order.
            _stack.Children.Clear();
            _body.Children.Add(_transport);
            _body.Children.Add(seek);
            if(_playRow != null) {
                _body.Children.Add(_playRow);
            }
            _head.IsVisible = true;
            ShowRail();
            ShowMatch(_match);
            ShowTheVersions();
            ShowFormatKeys();
            _card.Padding = CardPadding;
            _card.Margin = default;
            _card.CornerRadius = new CornerRadius(3);
            _screen.CornerRadius = new CornerRadius(4);
            _card.BorderThickness = default;
            _card.Background = Brushes.Transparent;
            ShowGround();
            ShowFullscreen();
        }
        if(_middleKeys != null) {
            _middleKeys.IsVisible = !filling;
        }
        ShowPortraitKeys();
        ShowFullName();
        ShowPlaylist();
        _factsBox.IsVisible = !filling;
        _unfilling = false;
        if(!filling && _editRoomGiven != _lookSide.IsVisible) {
            // The edit room is settled later, at background priority, after the restored layout
            // has had a chance to run. SettleEditRoom checks again before acting.
            Dispatcher.UIThread.Post(SettleEditRoom, DispatcherPriority.Background);
        }
        base.Focus();
    }

    /// <summary>Edit's corner keys compete with the bin stack for the room it sits beside: the gauge
    /// is taken only while the panel column is there to give room to.</summary>
    private void SettleEditRoom() {
        if(Filling || _editRoomGiven == _lookSide.IsVisible) {
            return;
        }
        if(_lookSide.IsVisible) {
            // No room is asked for when both the match side and the panel slot are showing.
            double want = _matchSide.IsVisible && _panelSlot.IsVisible ? 0 : 319;
            _editGain = 0;
            _editRoomGiven = true;
            _editRoom = want;
            SideMoved?.Invoke(want);
        }
        else {
            double taken = _editRoom;
            _editGain = 0;
            _editRoomGiven = false;
            _editRoom = 0;
            // The room given earlier is handed back as a negative amount, so the side returns to
            // where it was.
            SideMoved?.Invoke(-taken);
        }
    }

    /// <summary>Unfades the keys and reveals the cursor, and restarts the fade's timer.</summary>
    private void Rouse() {
        if(!Filling) {
            return;
        }
        _floating.Opacity = 1;
        _floating.IsHitTestVisible = true;
        _screen.Cursor = Cursor.Default;
        _fade.Stop();
        _fade.Start();
    }
    private void Settle() {
        if(!Filling) {
            return;
        }
        _floating.Opacity = 0;
        _floating.IsHitTestVisible = false;
        _screen.Cursor = Hidden;
    }
    private void ShowFullscreen() {
        if(_fullscreen.Content is TextBlock glyph) {
            glyph.Text = Filling ? "\uE11D" : "\uE117";
            Snug(glyph);
        }
        ToolTip.SetTip(_fullscreen, Filling ? Language.Of("Exit full screen (F/Esc)") : Language.Of("Full screen (F)"));
    }
    private void OnVideo(bool filling) {
        // Dark over either theme: secondary text and a surface brush that stay readable on it.
        foreach(TemplatedControl control in new[] { _transport, _editRow, _playRow }.OfType<Grid>()
            .SelectMany(row => row!.Children.OfType<Panel>()).SelectMany(side => side.Children).OfType<TemplatedControl>()) {
            // Accent buttons keep their own look on video.
            if(control is Button or ComboBox && !control.Classes.Contains("accent")) {
                Wash(control, filling);
            }
        }
    }
    internal static void Wash(TemplatedControl control, bool filling) {
        control.Classes.Set("onvideo", filling);
        if(filling) {
            control.Background = OnVideoFill;
            control.BorderBrush = OnVideoEdge;
        }
        else {
            control.ClearValue(TemplatedControl.BackgroundProperty);
            control.ClearValue(TemplatedControl.BorderBrushProperty);
        }
    }

    /// <summary>Shows a still: editing's clip-only tools drop away.</summary>
    private void ShowStill(bool still) {
        _still = still;
        _unopened = false;
        ShowFileTips();
        _screen.ContextMenu = Reviewing ? FileMenu() : null;
        foreach(Control one in _notForStills) {
            one.IsVisible = !still;
        }
        foreach(Control one in _onlyForStills) {
            one.IsVisible = still;
        }
        ShowRail();
        if(still) {
            ShowBar(false);
            ShowMatch(null);
            if(_matchKey != null) {
                _matchKey.IsVisible = false;
            }
        }
        else {
            LeaveEdit(false);
        }
        FitTransport();
    }

    /// <summary>An unopened clip's window: the file's tools are withheld.</summary>
    private void ShowUnopened() {
        _unopened = true;
        foreach(Control one in _notForStills.Concat(_onlyForStills)) {
            one.IsVisible = false;
        }
        FitTransport();
    }

    /// <summary>Whether zooming the view means anything in the current state.</summary>
    private bool CanZoom => !_editing && HasFile && _info is ClipInfo clip
        && clip.Width > 0 && clip.Height > 0 && !Framing && (Reviewing || (!_still && !Inking));
    private void LookCloser(Point at, double notches, bool atOnce = false) {
        // Each notch scales by 1.25. One notch in is ×1.25, one out is ×0.8, two in is ×1.5625.
        ZoomAbout(at, Math.Pow(1.25, notches), atOnce);
        _lookingCloser = _zoomTo.Zoomed;
        ShowPasteboard(FittedPicture());
    }
    private void LookBack() {
        _lookingCloser = false;
        AimAtTheView(true);
        LookBackBeside(false);
    }

    /// <summary>Menus are transient: while one is open, Escape, a timing hit or an outside press closes
    /// it instead of leaving Edit or doing whatever the key would do.</summary>
    private bool CloseMenus(object? source) {
        // A source inside a popup counts as handled even when no menu was open to close.
        bool over = source is Visual v && v.GetSelfAndVisualAncestors().Any(one => one is PopupRoot or OverlayPopupHost);
        // A flyout opens inside its own popup, so "a menu is open" is asked of each one - a menu
        // sharing the surface is not enough. The key popups the file actions open join them.
        List<PopupFlyoutBase?> flyouts = new() { _speedMenu, _tracksMenu, _blurSettings, _kindsFlyout };
        flyouts.AddRange(this.GetVisualDescendants().Concat<ILogical>(_headerTools.GetLogicalDescendants())
            .OfType<Button>().Select(key => key.Flyout as PopupFlyoutBase));
        bool any = false;
        // Distinct matters because a flyout can be listed both by field and as a key's flyout. It
        // must be hidden only once.
        foreach(PopupFlyoutBase? one in flyouts.OfType<PopupFlyoutBase>().Where(menu => menu.IsOpen).Distinct()) {
            one.Hide();
            any = true;
        }
        foreach(ContextMenu? one in new[] { _overlayMenu, _fileMenu, _pieceMenu, _trackMenu }
            .Where(menu => menu is { IsOpen: true })) {
            one!.Close();
            any = true;
        }
        return any || over;
    }

    /// <summary>The picture's frame on screen: the centred rectangle of exactly the video's aspect,
    /// fitted into the room it is shown on.</summary>
    private Rect FittedPicture() {
        Rect room = _shownOn.Bounds;
        PixelSize frame = MainFrame;
        // A zero or missing frame, or a room under one pixel, gives an empty rect. Callers test
        // Width >= 1 before using it.
        if(frame.Width <= 0 || frame.Height <= 0 || room.Width < 1 || room.Height < 1) {
            return default;
        }
        Size size = Compositing.Fit(new Size(frame.Width, frame.Height), room.Size);
        // The fitted size is centred. A 1000×500 room fitted to 800×450 starts at (100, 25).
        return new Rect((room.Width - size.Width) / 2, (room.Height - size.Height) / 2, size.Width, size.Height);
    }
    private void Aim() {
        Rect fitted = FittedPicture();
        PixelSize frame = MainFrame;
        _zoomTo.Fit(fitted, frame);
        _zoomNow.Fit(fitted, frame);
        ShowPasteboard(fitted);
        RoundThePicture();
        PlacePlayRow();
        FitRail();
        if(InkShown) {
            _ink.InvalidateVisual();
            _inkHost?.InvalidateArrange();
        }
    }

    /// <summary>The play row's sides are inset to the picture's edges, as far as the keys in the
    /// middle leave room for them.</summary>
    private void PlacePlayRow() {
        if(_playNear == null || _playFar == null || Reviewing) {
            return;
        }
        double inset = 0;
        if(!Filling && !MainIsPortrait && !OtherShown) {
            Rect fitted = FittedPicture();
            if(fitted.Width >= 1
                && _shownOn.TranslatePoint(fitted.TopLeft, _screen) is { } at) {
                // The picture's own edge, floored to whole pixels so the keys never crowd the frame.
                inset = Math.Max(0, Math.Floor(Math.Min(at.X, _screen.Bounds.Width - (at.X + fitted.Width))));
            }
        }
        // Each side must still fit beside the keys centred in the middle; otherwise no inset.
        if(inset > 0) {
            if(_middleKeys is not { IsVisible: true } || _middleKeys.Bounds.Width <= 0
                || _versionKeys is not { } portrait || portrait.Bounds.Width <= 0
                || _screen.Bounds.Width <= 0) {
                inset = 0;
            }
            else {
                double center = _screen.Bounds.Width / 2 - portrait.Bounds.Width / 2;
                if(Whole(_playNear) is { } leftWidth && Whole(_playFar) is { } rightWidth) {
                    // The near side must leave 12 px before the centred version keys. The far side
                    // must leave 12 px after the middle keys. The smaller of the two limits wins.
                    inset = Math.Max(0, Math.Floor(Math.Min(inset, Math.Min(
                        center - 12 - leftWidth, _screen.Bounds.Width - center - _middleKeys.Bounds.Width
                        - 12 - rightWidth))));
                }
                else {
                    inset = 0;
                }
                double? Whole(StackPanel side) {
                    double width = 0;
                    foreach(Control one in side.Children.Where(Allowed)) {
                        if(!_widths.TryGetValue(one, out double each)) {
                            // Cached widths are used first. A control without a cached width that
                            // is hidden or not yet measured makes the whole side unknown, which
                            // gives no inset.
                            if(!one.IsVisible || (each = one.DesiredSize.Width) <= 0) {
                                return null;
                            }
                        }
                        width += each;
                    }
                    return width;
                }
            }
        }
        // Changes under half a pixel are ignored, so margins do not flicker between layouts.
        if(Math.Abs(inset - _playInset) < 0.5) {
            return;
        }
        _playInset = inset;
        _playNear.Margin = new Thickness(inset, 0, 0, 0);
        _playFar.Margin = new Thickness(0, 0, inset, 0);
        FitTransport();
    }

    /// <summary>The screen's ground: black while nothing is open, transparent otherwise.</summary>
    private void ShowGround() {
        _screen.Background = _path.Length == 0 ? Brushes.Black : Brushes.Transparent;              // _path doubles as "an edit is open".
        ShowEmpty(_path.Length == 0 && _empty.Child != null);
        _canvasEdge.Black = Filling;
        RoundThePicture();
    }

    /// <summary>The picture is clipped to its frame: with rounded corners in the normal, unzoomed view,
    /// square otherwise.</summary>
    private void RoundThePicture() {
        Rect broad = _path.Length != 0 ? MainBox().Frame : default;
        Rect cut = !Filling && !_zoomNow.Zoomed && !_lookingCloser ? broad : default;
        // Both the rounded and broad rects are compared. A change to either rebuilds the clip
        // geometry.
        if(cut == _rounded && broad == _cut) {
            return;
        }
        (_rounded, _cut) = (cut, broad);
        // With no frame there is no clip at all. Otherwise corners are rounded by 4 when the
        // rounded cut is present, and square when it is not.
        _shownOn.Clip = broad.Width < 1 || broad.Height < 1 ? null
            : cut.Width >= 1 && cut.Height >= 1 ? new RectangleGeometry(cut, 4, 4) : new RectangleGeometry(broad);
    }

    /// <summary>The canvas's edge matches the picture's frame, rounded to whole pixels.</summary>
    private void ShowPasteboard(Rect fitted) {
        _canvasEdge.IsVisible = !_still && !Reviewing && _info is { } && !_lookingCloser && fitted.Width >= 1;
        if(_canvasEdge.IsVisible) {
            // The edges are rounded, not the size, so width and height follow from the rounded
            // edges and the box does not drift by a pixel.
            double left = Math.Round(fitted.X), top = Math.Round(fitted.Y);
            _canvasEdge.Frame = new Rect(left, top, Math.Round(fitted.Right) - left, Math.Round(fitted.Bottom) - top);
        }
    }

    /// <summary>The wheel zooms the view wherever it points over the picture.</summary>
    private bool WheelZoom(PointerWheelEventArgs e) {
        if(!CanZoom || Math.Abs(e.Delta.Y) < 0.01) {
            return false;
        }
        // While reviewing a clip, the wheel zooms only with Control held; a still has no such need.
        if(Reviewing && !_still && !e.KeyModifiers.HasFlag(KeyModifiers.Control)) {
            return false;
        }
        // The same 1.25-per-notch scale as LookCloser, so wheel and keys zoom alike.
        ZoomAbout(e.GetPosition(_shownOn), Math.Pow(1.25, e.Delta.Y));
        e.Handled = true;
        Rouse();
        return true;
    }
}
