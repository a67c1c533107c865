/*
 * Handles key presses for the editor and paces the ticker that drives frame work. OnKeyDown passes
 * each key through an ordered chain of guards (text boxes, edit mode, ink, a held piece, file
 * keys, picture zoom) and then a per-key switch, so the first handler that claims a key decides
 * what it does. Tick, RestWhenStill and Wake share _resting, _busyAt and the ticker interval:
 * awake work keeps a fast, frame-rate-based interval, and a second with no such work switches to
 * RestTick. ReopenLostPicture, TellUnopened and OnUnopenedClip cover a player that has lost its
 * picture or a clip of a joined file that could not be opened.
 */
using System;
using System.Globalization;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System.Linq;
using Garmeza.Gui.Settings;
using Garmeza.Gui.Media;

// If Tick does any awake work (a spare frame, taking back a drag) it says awake and the next tick is soon. Otherwise it says asleep, and after a second of that it goes back to the slow tick until something wakes Tick for it.
namespace Garmeza.Gui.Views;

/// <summary>
/// The video editor: opens a file, shows a frame and draws the time steps, and lets you move and zoom them with Timeline.
/// </summary>
// A group of recordings can be held as one joined file.
public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
{
    /// <summary>
    /// The order of the checks is the precedence between modes: a key claimed by an earlier branch
    /// never reaches a later one. Returning without setting Handled lets the key go on to other
    /// handlers.
    /// </summary>
    void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys typed into a text box are left to that text box.
        if (e.Source is TextBox)
            return;
        // Edit mode gets the first claim, so its keys override every shortcut below.
        if (_editing && EditKey(e))
        {
            e.Handled = true;
            return;
        }
        if (InkKey(e))
        {
            e.Handled = true;
            return;
        }
        // While a timeline piece is in hand, keys that would change the pieces are marked handled
        // and do nothing, so the pieces can't be changed mid-drag.
        if (!Reviewing && _timeline.PieceInHand && EditsThePieces(e))
        {
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Delete && Reviewing && !_editing && HasFile)
        {
            // Key repeat sends KeyDown again while Delete is held, so the flag lets only the first
            // press delete; Shift is passed on to DeleteThisFile.
            if (!_deleteHeld)
            {
                _deleteHeld = true;
                DeleteThisFile(e.KeyModifiers == KeyModifiers.Shift);
            }
            e.Handled = true;
            return;
        }
        // KeySymbol is matched rather than Key, so any key that types "?" on the current layout
        // opens the shortcuts. Nothing opens if there is no modal layer or one is already open.
        if (e.KeySymbol == "?" && !_editing && !_still && e.Source is not TextBox)
        {
            var modal = ModalLayer.For(this);
            if (modal != null && !modal.IsOpen)
            {
                ShowShortcuts();
                e.Handled = true;
                return;
            }
        }
        if (FileKey(e))
        {
            e.Handled = true;
            return;
        }
        // Ctrl+E is excluded here, so only a plain or Shift E enters edit on a still.
        if (_still && Reviewing && !_editing && e.Key == Key.E && !e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            EnterEdit();
            e.Handled = true;
            return;
        }
        // Ctrl+Z first tries StepBackSaved; only if that returns false does the key go on to the Z
        // case in the switch.
        if (e.Key == Key.Z && e.KeyModifiers == KeyModifiers.Control && StepBackSaved())
        {
            e.Handled = true;
            return;
        }
        if (!_still && Reviewing && !_editing && HasFile && e.Key == Key.E && e.KeyModifiers == KeyModifiers.None
            && e.Source is not TextBox && _across.IsEnabled)
        {
            GoAcross();
            e.Handled = true;
            return;
        }

        // && binds tighter than ||, so this block runs for any still, or in review when CanZoom
        // holds. It zooms the shown picture, not the timeline.
        if (_still || Reviewing && CanZoom)
        {
            if (e.Key == Key.Escape && _zoomTo.Zoomed)
            {
                ResetZoom(false);
                e.Handled = true;
                return;
            }
            // Because this branch handles Ctrl+0 as well, Ctrl+0 never reaches the timeline's
            // ShowWhole in the switch while this block applies.
            if ((e.Key is Key.D0 or Key.NumPad0) && (e.KeyModifiers is KeyModifiers.None or KeyModifiers.Control)
                && e.Source is not TextBox)
            {
                ResetZoom(false);
                e.Handled = true;
                return;
            }
            if ((e.Key is Key.D1 or Key.NumPad1) && e.KeyModifiers == KeyModifiers.None && e.Source is not TextBox)
            {
                ZoomToPixels();
                e.Handled = true;
                return;
            }
            // The zoom is centred on _shownOn. The factors 1.25 and 0.8 multiply to 1, so one +
            // then one - returns to the same zoom.
            if (e.Key is Key.Add or Key.Subtract or Key.OemPlus or Key.OemMinus)
            {
                var bounds = _shownOn.Bounds;
                var centre = new Point(bounds.Width / 2, bounds.Height / 2);
                ZoomAbout(centre, e.Key is Key.Add or Key.OemPlus ? 1.25 : 0.8, false);
                e.Handled = true;
                return;
            }
            if (_still && (e.Key is Key.Left or Key.Right))
            {
                StepFile(e.Key == Key.Right);
                e.Handled = true;
                return;
            }
            // Up and Down are swallowed for stills, so they change neither the volume nor the edit
            // point.
            if (_still && (e.Key is Key.Up or Key.Down))
            {
                e.Handled = true;
                return;
            }
            // For stills these playback keys return unhandled and do nothing here.
            if (_still && (e.Key is Key.Space or Key.PageUp or Key.PageDown or Key.End or Key.Home
                or Key.M or Key.OemComma or Key.OemPeriod))
                return;
        }

        // Cases that act break and reach Handled at the end; cases that don't apply return and
        // leave the key unhandled.
        switch (e.Key)
        {
            case Key.Back:
            case Key.Delete:
                // Deleting only works while editing, with no modifier or with Shift alone. A
                // picked blur is removed first; otherwise TakeOut gets the Shift state.
                if (Reviewing || e.KeyModifiers is not (KeyModifiers.None or KeyModifiers.Shift))
                    return;
                if (HidingClip && _blurLayer.Picked >= 0)
                    RemoveBlur(_blurLayer.Picked);
                else
                    TakeOut(e.KeyModifiers == KeyModifiers.Shift);
                break;
            case Key.Enter:
                if (!Framing || e.KeyModifiers != KeyModifiers.None)
                    return;
                EndFraming(true);
                break;
            // Escape undoes one layer per press, in this order: stop loading, close menus, end
            // framing, leave hiding, drop a multi-pick, leave a closer look, unzoom the timeline,
            // leave fullscreen, go back. Only the first that applies runs.
            case Key.Escape:
                if (CanStopLoading && ModalLayer.For(this) is not { IsOpen: true })
                {
                    StopLoading();
                    break;
                }
                if (CloseMenus(e.Source))
                    break;
                if (Framing)
                {
                    EndFraming(false);
                    break;
                }
                if (HidingClip)
                {
                    ToggleHiding();
                    break;
                }
                if (!Reviewing && _timeline.PickedCount > 1)
                {
                    _timeline.PickNone();
                    ShowPieceKeys();
                    break;
                }
                if (!Reviewing && (_lookingCloser || _besideCloser))
                {
                    LookBack();
                    break;
                }
                if (!Reviewing && _timeline.Zoomed)
                {
                    _timeline.ShowWhole();
                    break;
                }
                if (Filling)
                {
                    FullscreenRequested?.Invoke();
                    break;
                }
                // If GoBack is null or returns false, Escape is left unhandled.
                if (Reviewing && ModalLayer.For(this) is not { IsOpen: true } && GoBack?.Invoke() == true)
                    break;
                return;
            case Key.Space:
                StopBackward();
                TogglePlay();
                break;
            case Key.PageUp:
                GoToMoment(false);
                break;
            case Key.PageDown:
                GoToMoment(true);
                break;
            case Key.End:
                Seek(PageLength);
                break;
            case Key.Home:
                Stop();
                break;
            // Alt steps to another file. Otherwise Ctrl steps one frame, Shift jumps 1 s and no
            // modifier jumps 5 s. Ctrl is tested before Shift, so Ctrl+Shift+Left steps one frame
            // back, while Shift+Left calls Jump(-1).
            case Key.Left:
            case Key.Right:
            {
                bool forward = e.Key == Key.Right;
                if (e.KeyModifiers.HasFlag(KeyModifiers.Alt))
                {
                    StepFile(forward);
                    break;
                }
                double seconds = e.KeyModifiers.HasFlag(KeyModifiers.Control) ? 0
                    : e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 1 : 5;
                if (seconds > 0)
                    Jump(forward ? seconds : -seconds);
                else
                    Step(forward);
                break;
            }
            case Key.Up:
            case Key.Down:
                if (!Reviewing)
                {
                    // EditPoint gives a negative value when there is no edit point in that
                    // direction, and then no seek happens.
                    double point = _timeline.EditPoint(_timeline.Position, e.Key == Key.Down);
                    if (point >= 0)
                        Seek(point);
                }
                else
                    Louder(e.Key == Key.Up);
                break;
            case Key.D0:
            case Key.NumPad0:
                if (Reviewing || !e.KeyModifiers.HasFlag(KeyModifiers.Control))
                    return;
                _timeline.ShowWhole();
                break;
            case Key.A:
                if (Reviewing || _still || e.KeyModifiers != KeyModifiers.Control)
                    return;
                _timeline.PickAll();
                ShowPieceKeys();
                break;
            case Key.B:
                if (Reviewing || e.KeyModifiers != KeyModifiers.None)
                    return;
                ToggleHiding();
                break;
            // Plain C toggles captions only in review, when SaidChoices is enabled and the view is
            // not a still. Shift+C toggles framing only while editing.
            case Key.C:
                if (e.KeyModifiers == KeyModifiers.None)
                {
                    if (!Reviewing || SaidChoices is not { Enabled: true } || _still)
                        return;
                    ToggleCaptions();
                }
                else if (Reviewing || e.KeyModifiers != KeyModifiers.Shift)
                    return;
                else
                    ToggleFraming();
                break;
            case Key.D:
                if (e.KeyModifiers != KeyModifiers.None)
                    return;
                ToggleInk();
                break;
            case Key.F:
                FullscreenRequested?.Invoke();
                break;
            case Key.I:
                if (Reviewing && e.KeyModifiers == KeyModifiers.None && _pressesFound == ClipPresses.Found.Ready)
                    ToggleInputs();
                else if (Reviewing)
                    return;
                else if (e.KeyModifiers == KeyModifiers.Shift)
                    MarkRangeStart();
                else
                    SetStart();
                break;
            case Key.J:
                if (e.KeyModifiers != KeyModifiers.None)
                    return;
                PlayBackward();
                break;
            case Key.K:
                if (e.KeyModifiers == KeyModifiers.None)
                    StopShuttle();
                else if (!Reviewing && e.KeyModifiers == KeyModifiers.Control)
                    SplitHere();
                else
                    return;
                break;
            case Key.L:
                if (e.KeyModifiers != KeyModifiers.None)
                    return;
                PlayForward();
                break;
            case Key.M:
                if (Reviewing)
                    ToggleMute();
                break;
            case Key.O:
                if (Reviewing)
                    return;
                if (e.KeyModifiers == KeyModifiers.Shift)
                    MarkRangeEnd();
                else
                    SetEnd();
                break;
            case Key.P:
                if (!Reviewing || e.KeyModifiers != KeyModifiers.None)
                    return;
                TogglePlaylist();
                break;
            case Key.Q:
                if (Reviewing || e.KeyModifiers != KeyModifiers.None)
                    return;
                SetStart();
                break;
            case Key.R:
                // The pattern reads as KeyModifiers is (None or Shift), so R turns the pieces by 1
                // and Shift+R by -1.
                if (!Reviewing && e.KeyModifiers == KeyModifiers.Control)
                    ShowSpeeds();
                else if (!Reviewing && e.KeyModifiers is KeyModifiers.None or KeyModifiers.Shift)
                    TurnPieces(e.KeyModifiers == KeyModifiers.Shift ? -1 : 1);
                else
                    return;
                break;
            // S has four meanings, told apart by mode and by the exact modifier set. Ctrl+Shift
            // must be matched before Ctrl alone.
            case Key.S:
                if (!Reviewing && e.KeyModifiers == KeyModifiers.None)
                    SplitHere();
                else if (!Reviewing && e.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Shift))
                    DetachAudio();
                else if (!Reviewing && e.KeyModifiers == KeyModifiers.Control)
                    SaveEdit();
                else if (Reviewing && !_still && e.KeyModifiers == KeyModifiers.None)
                    SaveFrameAsync();
                else
                    return;
                break;
            case Key.T:
                if (!Reviewing && e.KeyModifiers == KeyModifiers.Control)
                    ToggleFade();
                else if (Reviewing || _still || e.KeyModifiers != KeyModifiers.None)
                    return;
                else
                    AddText(_timeline.Position);
                break;
            case Key.W:
                if (!Reviewing && e.KeyModifiers == KeyModifiers.None)
                    SetEnd();
                else if (Reviewing && e.KeyModifiers == KeyModifiers.None && HasWebcam)
                    ToggleWebcam();
                else
                    return;
                break;
            case Key.X:
                if (!Reviewing && !_still && e.KeyModifiers == KeyModifiers.None)
                    MarkRangeAroundPicked();
                else if (Reviewing || e.KeyModifiers != KeyModifiers.Shift)
                    return;
                else
                    ClearRange();
                break;
            case Key.Y:
                if (Reviewing || !e.KeyModifiers.HasFlag(KeyModifiers.Control))
                    return;
                RedoCut();
                break;
            // Ctrl+Z comes here only when StepBackSaved declined it. Shift+Z shows the whole
            // timeline, Ctrl+Shift+Z redoes and Ctrl+Z undoes.
            case Key.Z:
                if (!Reviewing && e.KeyModifiers == KeyModifiers.Shift)
                    _timeline.ShowWhole();
                else if (Reviewing || !e.KeyModifiers.HasFlag(KeyModifiers.Control))
                    return;
                else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
                    RedoCut();
                else
                    UndoCut();
                break;
            case Key.Add:
            case Key.Subtract:
            case Key.OemPlus:
            case Key.OemMinus:
                if (Reviewing)
                    return;
                // 1.5 and 1/1.5 are reciprocal, so a zoom in followed by a zoom out returns the
                // timeline to the same scale.
                _timeline.ZoomAtPlayhead(e.Key is Key.Add or Key.OemPlus ? 1.5 : 1 / 1.5);
                break;
            case Key.OemPipe:
            case Key.OemBackslash:
                if (Reviewing)
                    return;
                _timeline.ShowWhole();
                break;
            case Key.OemComma:
            case Key.OemPeriod:
                // Shift with comma or period changes the deck speed only in review with a _speed
                // present; every other case steps one frame.
                if (Reviewing && _speed != null && e.KeyModifiers == KeyModifiers.Shift)
                    DeckSpeed(e.Key == Key.OemPeriod ? DeckEditorCommand.SpeedFaster : DeckEditorCommand.SpeedSlower);
                else
                    Step(e.Key == Key.OemPeriod);
                break;
            case Key.OemOpenBrackets:
                if (Reviewing)
                    return;
                SetStart();
                break;
            case Key.OemCloseBrackets:
                if (Reviewing)
                    return;
                SetEnd();
                break;
            default:
                return;
        }
        // Only cases that ended with break arrive here.
        e.Handled = true;
    }

    /// <summary>
    /// Keys from the first group count with any modifiers; A, K, T, Y and Z count only with Ctrl,
    /// and C only with Shift alone.
    /// </summary>
    static bool EditsThePieces(KeyEventArgs e) =>
        e.Key is Key.Back or Key.Enter or Key.Delete or Key.B or Key.I or Key.O or Key.Q or Key.R or Key.S or Key.W
            or Key.OemOpenBrackets or Key.OemCloseBrackets
        || e.KeyModifiers.HasFlag(KeyModifiers.Control) && (e.Key is Key.A or Key.K or Key.T or Key.Y or Key.Z)
        || e.Key == Key.C && e.KeyModifiers == KeyModifiers.Shift;

    /// <summary>
    /// Frame rates that are zero, negative, NaN or 1000 and up are replaced by 60. The interval is
    /// one over twice the rate, clamped to 90–240 ticks a second. For example, 30 fps gives 60,
    /// raised to 90 (about 11.1 ms); 60 fps gives 120 (about 8.3 ms); 144 fps gives 288, cut to 240
    /// (about 4.2 ms).
    /// </summary>
    public static TimeSpan TickFor(double clipFps)
    {
        double fps = clipFps > 0 && clipFps < 1000 ? clipFps : 60;
        return TimeSpan.FromSeconds(1 / Math.Clamp(fps * 2, 90, 240));
    }

    void PaceTheTicker()
    {
        // With no file info the rate is 0, so the fallback of 60 fps gives a 120-a-second tick.
        _ticker.Interval = TickFor(_info?.Fps ?? 0);
        _resting = false;
        _busyAt = Environment.TickCount64;
    }

    /// <summary>
    /// Setting _redraw makes the next Tick count as having drawn when a player exists, which keeps
    /// the ticker awake.
    /// </summary>
    void ShowBlank()
    {
        ShowTheListsNow();
        _redraw = true;
    }

    double LastFrameForTest { get; set; }

    public int DrawsForTest { get; private set; }

    void Tick()
    {
        // _redraw is read before TickTheFrame runs, so the request that counts is the one made
        // before this tick's work.
        bool asked = _redraw;
        TickTheFrame();
        int draws = DrawsForTest + SceneDrawsForTest;
        // A tick drew if a redraw was asked for while a player exists, or if either draw counter
        // moved since the last tick.
        bool drew = asked && _player != null || draws != _drawsSeen;
        _drawsSeen = draws;
        RestWhenStill(drew);
        // While resting, a textured scene is still followed.
        if (_resting && _scene is { Textured: true })
            FollowTheScene();
    }

    string AwakeForTest { get; set; }

    public void Wake()
    {
        // Refreshing _busyAt restarts the one-second countdown to rest. The interval is only reset
        // when resting, so it isn't rewritten on every busy tick.
        _busyAt = Environment.TickCount64;
        if (_resting)
        {
            _resting = false;
            PaceTheTicker();
        }
        if (!_sceneFollowing && _scene is { Textured: true })
            FollowTheScene();
    }

    /// <summary>
    /// Any sign of awake work wakes the ticker. Otherwise, once 1000 ms have passed since _busyAt,
    /// it switches to RestTick once. For example, with busy work at 5000 ms, an idle tick at 5600
    /// ms stays fast and one at 6000 ms rests.
    /// </summary>
    void RestWhenStill(bool drew)
    {
        if (drew || PlayingNow || _scrubbing || _spareBusy || _pausedAt != 0 || _pendingOpen != 0
            || _timeline.InHand || _player is { SeekOwed: true })
        {
            // The chain names the first reason that holds, in the order of the test above; "seek
            // owed" is the only case left at the end.
            AwakeForTest = drew ? "drew"
                : PlayingNow ? "playing"
                : _scrubbing ? "scrubbing"
                : _spareBusy ? "spare"
                : _pausedAt != 0 ? "pause"
                : _pendingOpen != 0 ? "opening"
                : _timeline.InHand ? "in hand"
                : "seek owed";
            Wake();
            return;
        }
        if (!_resting && Environment.TickCount64 - _busyAt >= 1000)
        {
            _resting = true;
            _ticker.Interval = RestTick;
        }
    }

    // Reopens the player when its picture is lost, at most once every ten seconds for the same file.
    bool ReopenLostPicture()
    {
        long now = Environment.TickCount64;
        // The path is compared ignoring case, and a reopen of the same path within 10000 ms is
        // refused.
        if (_player == null || !_showingPicture || _info == null
            || string.Equals(_reopenedLost.Item1, _path, StringComparison.OrdinalIgnoreCase) && now - _reopenedLost.Item2 < 10000)
            return false;
        // The attempt is recorded before reopening, so a picture lost again within ten seconds is
        // not reopened again.
        _reopenedLost = (_path, now);
        // The position to resume at is the player's time in review and the timeline position while
        // editing.
        _resumeAt = Reviewing ? _player.Time : _timeline.Position;
        // The scene is dropped before the player is disposed and cleared, and OpenAgain then opens
        // a new one.
        DropTheScene();
        _player.Dispose();
        _player = null;
        ReopenedLostForTest++;
        OpenAgain(false);
        ShowPlayState();
        return true;
    }

    public int ReopenedLostForTest { get; private set; }

    void TellUnopened(int clip)
    {
        var together = _together;
        // Only the joined file reports clips, and an index outside its path list is ignored.
        if (together == null || !IsTheJoin(_path) || clip < 0 || clip >= together.Paths.Count)
            return;
        string path = together.Paths[clip];
        // The clip is recorded even when no Notice handler is attached.
        UnopenedClipForTest = clip;
        var tell = Notice;
        if (tell == null)
            return;
        string? why = _player?.UnopenedWhy;
        // If the clip file still exists, the detail is the player's reason when it gave one, or
        // nothing. If the file is gone, the detail says it may have been moved, renamed or
        // deleted.
        var notice = new Notice
        {
            Title = string.Format(CultureInfo.CurrentCulture, Language.Of("{0} could not be opened."), Path.GetFileName(path)),
            Detail = File.Exists(path)
                ? !string.IsNullOrEmpty(why) ? NoticeStack.Reason(why) : null
                : Language.Of("It may have been moved, renamed or deleted."),
            Tone = NoticeTone.Problem,
        };
        tell(notice);
    }

    int UnopenedClipForTest { get; set; }

    /// <summary>
    /// True only when the joined file has more than one clip and the player cannot open the clip
    /// under the timeline position.
    /// </summary>
    bool OnUnopenedClip()
    {
        var player = _player;
        if (player == null || _together?.Paths is not { Count: > 1 } || !IsTheJoin(_path))
            return false;
        double source = _timeline.ShownSourceAt(_timeline.Position);
        // NaN from ShownSourceAt means there is no source time at that position, so the answer is
        // false. Otherwise the source time is moved 0.0005 forward before ClipIndexAt finds the
        // clip.
        return !double.IsNaN(source) && player.CannotOpen(ClipIndexAt(source + 0.0005));
    }
}
