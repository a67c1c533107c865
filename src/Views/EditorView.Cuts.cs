/*
 * Carries out cut-editing commands in the editor: taking out or closing up picked pieces and gaps,
 * detaching audio, toggling fades, splitting, deleting and restoring the webcam and input
 * overlays, and mapping key presses to these actions. Each command asks the timeline to make the
 * change first and carries on only if the timeline reports one. A change is then shown by seeking
 * or by redrawing the overlays, summarised, and recorded through RememberCut. The two key handlers
 * return true when they consume a key, so a false lets the key travel on.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
{
    /// <summary>
    /// Does nothing unless the timeline reports that the webcam or input overlay actually came
    /// back. Only then is that overlay marked as shown here and the view refreshed.
    /// </summary>
    private void BringBack(bool webcam)
    {
        if (!(webcam ? _timeline.BringBackWebcam() : _timeline.BringBackInputs()))
        {
            return;
        }
        if (webcam)
        {
            _timeline.WebcamShownHere = true;
        }
        else
        {
            _timeline.InputsShownHere = true;
        }
        OverlayChanged();
    }

    /// <summary>
    /// Shared refresh after any overlay edit. It redraws the overlays at the playhead, sets _redraw
    /// and _listsDue so the next pass repaints and rebuilds the lists, then summarises and records
    /// the cut.
    /// </summary>
    private void OverlayChanged()
    {
        ShowTheInputs(_timeline.Position);
        ShowTheCaptions();
        ShowTheWebcam(_timeline.Position);
        ShowLayerBox();
        _redraw = true;
        _listsDue = true;
        Summarise();
        RememberCut();
    }

    // Where the click on a clip's menu landed counts on the strip; elsewhere the playhead does.
    private IEnumerable<Control> OverlayRows(bool webcam, bool onStrip)
    {
        int lane = webcam ? WebcamPiece : PressesPiece;
        // _menuAt is NaN when the menu was not opened from the strip, so the playhead is used
        // instead. For example, a strip click at 12.5 splits at 12.5, not at the playhead.
        double at = onStrip && !double.IsNaN(_menuAt) ? _menuAt : _timeline.Position;
        var split = new MenuItem
        {
            Header = Language.Of("Split here"),
            InputGesture = new KeyGesture(Key.S, KeyModifiers.None),
            IsEnabled = webcam ? _timeline.WebcamAt(at) : _timeline.InputsAt(at),
        };
        split.Click += (_, _) =>
        {
            // The lambda captured `at` when the menu was built, so the split lands where the menu
            // was opened even if the playhead has moved since.
            if (webcam ? _timeline.SplitWebcam(at) : _timeline.SplitInputs(at))
            {
                OverlayChanged();
            }
        };
        IEnumerable<Control> shown = ShownRows(lane, null);
        var delete = new MenuItem
        {
            Header = Language.Of("Delete"),
            InputGesture = new KeyGesture(Key.Delete, KeyModifiers.None),
        };
        delete.Click += (_, _) => DeleteOverlayPart(webcam);
        // Split comes first, then the lane's visibility rows, then Delete. ToList builds the
        // sequence once, so ShownRows is enumerated a single time.
        return new Control[] { split }.Concat(shown).Append(delete).ToList();
    }

    /// <summary>
    /// The two restore items call BringBack with true for the webcam and false for the inputs.
    /// Their headers are set through Says.
    /// </summary>
    private (MenuItem Webcam, MenuItem Inputs) RestoreRows()
    {
        var webcam = new MenuItem();
        Says(() => webcam.Header = Language.Of("Restore the webcam"));
        webcam.Click += (_, _) => BringBack(true);
        var inputs = new MenuItem();
        Says(() => inputs.Header = Language.Of("Restore the input overlay"));
        inputs.Click += (_, _) => BringBack(false);
        return (webcam, inputs);
    }

    /// <summary>
    /// Always closes up the space; cutting that leaves a hole goes through TakeOut(true).
    /// </summary>
    private void CutOrPutBack()
    {
        TakeOut(false);
    }

    /// <summary>
    /// Picks are checked in a fixed order: a picked overlay, then picked captions, then several
    /// pieces, then a single piece or gap. Only the first case that applies runs. leaveSpace
    /// chooses CutOut, which leaves a hole, over CloseUp, which pulls later pieces in.
    /// </summary>
    private void TakeOut(bool leaveSpace)
    {
        if (!_info.HasValue || _still)
        {
            return;
        }
        KeepFraming();
        if (_timeline.InputsPicked || _timeline.WebcamPicked)
        {
            DeleteOverlayPart(_timeline.WebcamPicked);
            return;
        }
        if (_timeline.CaptionsPicked)
        {
            if (_timeline.DeleteCaptionsPart())
            {
                OverlayChanged();
            }
            return;
        }
        if (_timeline.PickedCount > 1)
        {
            if (_timeline.TakeOutPicked(leaveSpace))
            {
                Seek(_timeline.Position);
                Summarise();
                RememberCut();
            }
            return;
        }
        bool changed = _timeline.OnPicked(() =>
        {
            // When neither a gap nor a piece is selected, the gap under the playhead is used, if
            // there is one.
            int gap = _timeline.SelectedGap;
            if (gap < 0 && _timeline.SelectedPiece < 0)
            {
                gap = _timeline.GapAt(_timeline.Position);
            }
            if (gap < 0)
            {
                return leaveSpace ? _timeline.CutOut(PieceInHand()) : _timeline.CloseUp(PieceInHand());
            }
            // A gap can only be closed. With leaveSpace true on a gap, nothing changes and the
            // method returns false.
            return !leaveSpace && _timeline.CloseGapBefore(gap);
        });
        // No seek or recorded step when the timeline made no change.
        if (!changed)
        {
            return;
        }
        Seek(_timeline.Position);
        Summarise();
        RememberCut();
    }

    /// <summary>
    /// Also refused while Reviewing. The condition short-circuits, so DetachSound runs only after
    /// the other checks pass.
    /// </summary>
    private void DetachAudio()
    {
        if (!_info.HasValue || _still || Reviewing ||
            !_timeline.OnPicked(() => _timeline.DetachSound(PieceInHand())))
        {
            return;
        }
        // Lets the detached sound be heard at once before the view seeks and the cut is recorded.
        HearThePiece(true);
        Seek(_timeline.Position);
        Summarise();
        RememberCut();
    }

    private void ToggleFade()
    {
        // The fade is toggled at the one nearest the playhead, not at a clicked point.
        if (!_info.HasValue || _still ||
            !_timeline.OnPicked(() => _timeline.ToggleFadeNear(_timeline.Position)))
        {
            return;
        }
        Seek(_timeline.Position);
        Summarise();
        RememberCut();
    }

    /// <summary>
    /// Each control may not exist yet, so each is null-checked. Back and forward are enabled by
    /// whether their step stacks hold anything, and reset is enabled by Edited.
    /// </summary>
    private void ShowCutSteps()
    {
        if (_backKey != null)
        {
            _backKey.IsEnabled = _stepsBack.Count > 0;
        }
        if (_onKey != null)
        {
            _onKey.IsEnabled = _stepsOn.Count > 0;
        }
        if (_resetCut != null)
        {
            _resetCut.IsEnabled = Edited();
        }
        ShowPieceKeys();
        KeepSoon();
    }

    /// <summary>The cut differs from the file as it came: lanes moved, or pieces and mutes changed.</summary>
    private bool Edited()
    {
        if (_info is not { } info || _still)
        {
            return false;
        }
        // Records, for each lane, whether its track starts muted in the file as loaded.
        bool[] muted = Enumerable.Range(0, _timeline.LaneCount)
            .Select(lane => info.StartsMuted(TrackOfLane(lane)))
            .ToArray();
        // The cut counts as edited if the lanes were rearranged, or if the current cut differs
        // from the cleared clips with zero offset and the file's original mutes.
        return !LanesAsTheFile || !CutNow().SameAs(new CutState(_timeline.ClearedClips(), 0d, muted));
    }

    private bool EditKey(KeyEventArgs e)
    {
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        switch (e.Key)
        {
            // R without Ctrl turns the picture; Shift turns it the other way.
            case Key.R when !ctrl:
                Turn(shift ? -1 : 1);
                return true;
            // Only reached with Ctrl held, so Ctrl+Shift+R resets. Ctrl+R alone falls to default
            // and returns false.
            case Key.R when shift:
                ResetEdit();
                return true;
            case Key.H when !ctrl:
                if (shift)
                {
                    FlipDown();
                }
                else
                {
                    Flip();
                }
                return true;
            case Key.B when !ctrl:
                TogglePictureBlur();
                return true;
            case Key.Delete:
            case Key.Back:
                if (_blurringPicture && _pictureBlurLayer.Picked >= 0)
                {
                    RemoveRegion(_pictureBlurLayer.Picked);
                    return true;
                }
                // Back is always consumed, even when nothing is removed. Delete is consumed only
                // when a blur region was removed.
                return e.Key == Key.Back;
            case Key.Z when ctrl:
                // Ctrl+Z steps back and Ctrl+Shift+Z steps forward, the same as Ctrl+Y.
                StepEdit(!shift);
                return true;
            case Key.Y when ctrl:
                StepEdit(false);
                return true;
            // Ctrl+F is swallowed without any action.
            case Key.F when ctrl:
                return true;
            case Key.C when ctrl && shift:
                CopyEdits();
                return true;
            case Key.V when ctrl && shift:
                PasteEdits();
                return true;
            case Key.S when ctrl:
                SaveOverAsync();
                return true;
            case Key.Escape:
                if (_blurringPicture)
                {
                    TogglePictureBlur();
                    return true;
                }
                // While Filling, Escape is not consumed, so it passes on to whatever handles it
                // next.
                if (Filling)
                {
                    return false;
                }
                CancelEdit();
                return true;
            case Key.E when !ctrl:
                // E leaves edit mode only when there are no unsaved changes, but the key is
                // consumed either way.
                if (!Changed)
                {
                    LeaveEdit(false);
                }
                return true;
            // Arrow keys are consumed here and do nothing.
            case Key.Left:
            case Key.Up:
            case Key.Right:
            case Key.Down:
                return true;
            default:
                return false;
        }
    }

    private bool FileKey(KeyEventArgs e)
    {
        // Acts only when reviewing a file outside edit mode.
        if (!Reviewing || _editing || !HasFile)
        {
            return false;
        }
        switch (e.Key)
        {
            case Key.C:
                // Modifiers must match exactly, so Ctrl+Alt+C matches neither branch.
                if (e.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Shift))
                {
                    CopyPathAsync();
                    return true;
                }
                if (e.KeyModifiers == KeyModifiers.Control)
                {
                    if (!_still)
                    {
                        CopyFileAsync();
                    }
                    else
                    {
                        // Stills copy the picture; videos copy the file itself.
                        CopyPictureAsync();
                    }
                    return true;
                }
                break;
            case Key.S:
                // Shift+S copies a frame and works only for videos.
                if (e.KeyModifiers == KeyModifiers.Shift && !_still)
                {
                    CopyFrameAsync();
                    return true;
                }
                break;
            case Key.D:
                if (e.KeyModifiers == KeyModifiers.Control)
                {
                    ToggleStar();
                    return true;
                }
                break;
            case Key.F2:
                if (e.KeyModifiers == KeyModifiers.None)
                {
                    RenameThisFile();
                    return true;
                }
                break;
        }
        // Any key or modifier combination that did not match ends here, unconsumed.
        return false;
    }
}
