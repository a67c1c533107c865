using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Garmeza.Gui.Media;

namespace Garmeza.Gui.Views;

public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
{
    /// <summary>Zoom this much about this point of the looking-at box, gliding but keeping its place.</summary>
    private void ZoomAbout(Point at, double factor, bool atOnce = false)
    {
        if (!CanZoom)
        {
            return;
        }
        Aim();
        // Nothing glides or redraws when the target zoom didn't move, for example already at its
        // limit, so an unchanged target costs no animation.
        if (!_zoomTo.ZoomAbout(at, factor))
        {
            return;
        }
        // At once, the glide is stopped before the zoom on screen is snapped, so a glide still
        // running can't carry the view back toward its old starting point.
        if (atOnce)
        {
            _glide.Stop();
            _zoomNow.PutAt(_zoomTo.Zoom, _zoomTo.Pan);
            if (_still)
            {
                Summarise();
            }
            ShowZoom();
        }
        else
        {
            Glide();
        }
    }

    /// <summary>To the whole picture, gliding; or, at once, at once.</summary>
    private void ResetZoom(bool atOnce)
    {
        _dragging = null;
        _lookingCloser = false;
        // Reset reports whether the target moved; a glide starts only then, and only when not
        // snapping.
        if (_zoomTo.Reset() && !atOnce)
        {
            Glide();
        }
        // Snapping stops the glide and resets the zoom on screen even when the target was already
        // whole, so a glide still under way can't be left half done.
        if (atOnce)
        {
            _glide.Stop();
            _zoomNow.Reset();
            ShowZoom();
        }
    }

    /// <summary>The zoom that shows one frame of the clip one screen pixel to a pixel.</summary>
    public double PixelZoomForTest
    {
        get
        {
            Aim();
            // A fitted width under one pixel or an unmeasured picture gives 1, not a division by
            // almost nothing. Otherwise the zoom is picture pixels over fitted pixels, held to 1
            // to 8: a 3840-wide frame fitted into 1280 gives 3.
            return _zoomTo.Fitted.Width < 1 || _zoomTo.Picture.Width <= 0
                ? 1
                : Math.Clamp(_zoomTo.Picture.Width / _zoomTo.Fitted.Width, 1, 8);
        }
    }

    /// <summary>To a pixel of the clip per pixel of the screen, about the middle of the screen.</summary>
    private void ZoomToPixels()
    {
        // A zoom of nought would divide by zero just below.
        if (!CanZoom || _zoomTo.Zoom <= 0)
        {
            return;
        }
        Rect looking = ((Visual)_shownOn).Bounds;
        // The factor is relative to the zoom now: at 1.5, aiming for 3, this zooms by 2 about the
        // middle.
        ZoomAbout(new Point(looking.Width / 2, looking.Height / 2), PixelZoomForTest / _zoomTo.Zoom);
    }

    /// <summary>Glide to where <c>_zoomTo</c> is — or snap there, Motion being off.</summary>
    private void Glide()
    {
        if (_still)
        {
            Summarise();
        }
        // With Motion off, the glide is replaced by an immediate snap to the target, so this still
        // ends on the target zoom.
        if (!Settings.Motion.Enabled)
        {
            _glide.Stop();
            _zoomNow.PutAt(_zoomTo.Zoom, _zoomTo.Pan);
            ShowZoom();
            return;
        }
        // The glide runs from where the screen is now, not from where the last target was, so a
        // glide cut off midway carries on smoothly.
        _glideFrom = _zoomNow.Zoom;
        _glidePan = _zoomNow.Pan;
        _glideAt = DateTime.UtcNow;
        _glide.Start();
        GlideOn();
    }

    /// <summary>One step of the glide: the zoom on screen eased from where the glide began towards
    /// <c>_zoomTo</c>, over the normal motion time; there, the glide stops.</summary>
    private void GlideOn()
    {
        double done = Math.Clamp((DateTime.UtcNow - _glideAt).TotalMilliseconds / Settings.Motion.Normal.TotalMilliseconds, 0, 1);
        double eased = Ease(done);
        _zoomNow.PutAt(_glideFrom + (_zoomTo.Zoom - _glideFrom) * eased, _glidePan + (_zoomTo.Pan - _glidePan) * eased);
        if (done >= 1)
        {
            _glide.Stop();
        }
        ShowZoom();
    }

    /// <summary>Act on the zoom on screen now: the blur's shown box, or none at all.</summary>
    private void ShowZoom()
    {
        Aim();
        _blurLayer.Shown = _zoomNow.Zoomed ? _zoomNow.Shown : null;
    }

    // ----- Editing a picture ----------------------------------------------------

    /// <summary>
    /// Whether anything's been done to the picture: since it was opened for editing,
    /// or, with no original kept, at all.
    /// </summary>
    private bool Changed
    {
        get
        {
            // With no original kept, anything away from the neutral values counts as changed. With
            // one, only a difference from the opened snapshot counts, plus unsaved edits that were
            // resumed.
            if (_original == null)
            {
                return _turns != 0 || _flip || _flipDown || _exposure != 0 || _tilt != 0
                    || _regions.Count > 0 || _cropBox is { Whole: false } || _look.None == false;
            }
            return ChangedSinceOpened || _resumedUnsaved;
        }
    }

    /// <summary>Start editing the still on screen: a crop box over all of it, and nothing to undo yet.</summary>
    private void EnterEdit()
    {
        // Editing needs a reviewed still with a known, non-empty size, and the edit row built; a
        // second call while editing does nothing.
        if (!Reviewing || !_still || _editing || _editRow == null
            || _info is not { Width: > 0, Height: > 0 } info)
        {
            return;
        }
        // When the edits are taken up again from a kept original, that path does the opening, and
        // this one stops here.
        if (ResumeOnOriginal())
        {
            return;
        }
        // The crop box is laid over the whole picture, so the view is put back to whole at once
        // first, with no glide under the new box.
        ResetZoom(true);
        _editing = true;
        if (_saveKey != null)
        {
            ToolTip.SetTip(_saveKey, SaveTip());
        }
        var size = new PixelSize(info.Width, info.Height);
        _editSize = size;
        _cropBox = new CropBox(size);
        _cropBox.Use(new PixelRect(0, 0, size.Width, size.Height), AspectOf(-1));
        _cropLayer.Edit(_cropBox);
        ShowAspectKeys();
        _undo.Clear();
        _redo.Clear();
        _coalescing = "";
        // Kept edits are taken up before the opened snapshot is taken, so they count as the start
        // that Reset goes back to.
        TakeUpKept();
        _opened = Snapshot();
        ShowEditRow();
        ShowPictureBlur();
        ShowPasteRow();
        Summarise();
        Focus();
        StepBackIfAsked();
    }

    /// <summary>Stop editing; reverting puts the player's picture back as it was.</summary>
    private void LeaveEdit(bool revert)
    {
        if (!_editing)
        {
            return;
        }
        _editing = false;
        _cropBox = null;
        _cropLayer.Edit(null);
        _cropLayer.Guiding = false;
        _undo.Clear();
        _redo.Clear();
        _opened = null;
        _coalescing = "";
        _blurringPicture = false;
        _regions.Clear();
        // Reverting sends neutral values to the player, and sends the now cleared regions too. The
        // fields are zeroed below either way, so on a plain leave the player keeps what was done.
        if (revert)
        {
            _turns = 0;
            _flip = false;
            _flipDown = false;
            _player?.Turn(0, false);
            SetExposure(0);
            SetTilt(0);
            SetLook(new PictureLook());
            _player?.Pixelate(_regions, 0);
            Reshape();
        }
        _look = new PictureLook();
        _autoBefore = null;
        _autoMade = null;
        _lookControls?.Show(_look);
        _turns = 0;
        _flip = false;
        _flipDown = false;
        _exposure = 0;
        _tilt = 0;
        ShowTiltAndExposure();
        ShowEditRow();
        ShowPictureBlur();
        Summarise();
        Focus();
        LeftEdit();
    }

    /// <summary>Put the exposure and tilt sliders, and what they say, on the values in hand.</summary>
    private void ShowTiltAndExposure()
    {
        // The old flag is restored rather than cleared, so a caller that was already setting the
        // sliders stays guarded. The slider handlers see it and don't take these values as user
        // moves.
        bool setting = _settingSlider;
        _settingSlider = true;
        if (_exposureSlider != null)
        {
            _exposureSlider.Value = _exposure;
        }
        if (_tiltSlider != null)
        {
            _tiltSlider.Value = _tilt;
        }
        _settingSlider = setting;
        if (_exposureSaid != null)
        {
            LookControls.Say(_exposureSaid, PictureSave.Stops(_exposure), _exposure == 0);
        }
        if (_exposureBack != null)
        {
            LookControls.ShowBack(_exposureBack, _exposure != 0);
        }
        if (_tiltSaid != null)
        {
            LookControls.Say(_tiltSaid, Degrees(_tilt), _tilt == 0);
        }
        if (_tiltBack != null)
        {
            LookControls.ShowBack(_tiltBack, _tilt != 0);
        }
    }

    private void CancelEdit()
    {
        LeaveEdit(true);
    }

    /// <summary>Back to the picture as it was opened for editing, as one step to undo.</summary>
    private void ResetEdit()
    {
        // A reset with nothing changed would push a snapshot to undo that's the same as now.
        if (!_editing || _opened is not { } opened || !ChangedSinceOpened)
        {
            return;
        }
        // The reset is its own undo step, not folded into a run of slider moves.
        _coalescing = "";
        Remember();
        Restore(opened);
        Focus();
    }

    /// <summary>Whether the edits differ from the picture as it was opened for editing.</summary>
    private bool ChangedSinceOpened => _editing && _opened is { } opened && !opened.SameAs(Snapshot());

    private void ShowReset()
    {
        if (_resetKey != null)
        {
            _resetKey.IsEnabled = ChangedSinceOpened;
        }
        KeepUnsavedLater();
    }

    /// <summary>Put the tilt, or the exposure, back to nought.</summary>
    private void Nought(bool tilt)
    {
        var slider = tilt ? _tiltSlider : _exposureSlider;
        if (!_editing || slider == null || (tilt ? _tilt : _exposure) == 0)
        {
            return;
        }
        _coalescing = "";
        Remember();
        // Setting the slider raises its change handler; the flag keeps that handler from
        // remembering a second step and setting the value again.
        _settingSlider = true;
        slider.Value = 0;
        _settingSlider = false;
        if (tilt)
        {
            SetTilt(0);
        }
        else
        {
            SetExposure(0);
        }
        Summarise();
        Focus();
    }

    /// <summary>Grow or shrink the crop box by the wheel; a quick run of notches is one step to undo.</summary>
    private bool WheelCrop(double notches)
    {
        // Notches under 0.01 are ignored, so touchpad jitter leaves no undo steps.
        if (!_editing || _blurringPicture || _cropBox is not { } box || Math.Abs(notches) < 0.01)
        {
            return false;
        }
        DateTime now = DateTime.UtcNow;
        // Wheel notches more than half a second apart start a new undo step; closer ones join the
        // last.
        if (now - _wheeledAt > TimeSpan.FromSeconds(0.5))
        {
            _coalescing = "";
        }
        _wheeledAt = now;
        Remember("crop wheel");
        // Each notch scales by 1.1: three notches give about 1.331, and minus one gives about
        // 0.909.
        box.Scale(Math.Pow(1.1, notches));
        _cropLayer.InvalidateVisual();
        ShowAspectKeys();
        Summarise();
        return true;
    }

    // ----- The keys editing shows, round the timeline ---------------------------

    /// <summary>
    /// What editing a picture wears: the action row the transport's put away, the
    /// aspect picker, and the look's side panel where there's room.
    /// </summary>
    private void ShowEditRow()
    {
        if (_editRow == null)
        {
            return;
        }
        // The transport goes away while editing, and its height comes back to the picture.
        double transportGone = _editing && _transport.IsVisible
            ? _transport.Bounds.Height + _transport.Margin.Top + _transport.Margin.Bottom
            : 0;
        _transport.IsVisible = HasFile && !_editing;
        _editRow.IsVisible = _editing;
        bool half = _editing && _lookControls != null && !Filling;
        // Side room is only worked out and given back when the look panel actually shows or hides,
        // so repeated calls don't keep moving the layout.
        if (_lookSide.IsVisible != half)
        {
            double before = SideRoom;
            _lookSide.IsVisible = half;
            if (Reviewing && _match == null)
            {
                bool list = ListWanted;
                if (list && _panelSlot.Child != PlaylistNow().View)
                {
                    _panelSlot.Child = PlaylistNow().View;
                }
                _panelSlot.IsVisible = list;
                _matchSide.IsVisible = list;
            }
            FlushSide();
            PlaceHead();
            // The width the picture gains from the transport's height, at its aspect —
            // only as much as is needed to keep the picture inside the room there is.
            double gain = half && transportGone > 0 && PictureAspect > 0
                && _screen.Bounds is { Width: > 0, Height: > 0 } b
                ? Math.Clamp((b.Height + transportGone) * PictureAspect - b.Width, 0, transportGone * PictureAspect)
                : 0;
            // The change in side room, plus the width gained from the transport when showing; when
            // hiding, the gain that was given is taken back instead.
            double give = SideRoom - before + (half ? gain : -_editGain);
            // While filling or unfilling, nothing is given to the layout and nothing is recorded,
            // so the amounts recorded stay matched with the ones given.
            if (!Filling && !_unfilling)
            {
                _editGain = half ? gain : 0;
                _editRoomGiven = half;
                _editRoom = half ? give : 0;
                SideMoved?.Invoke(give);
            }
        }
        // Clipping is off while editing, so crop handles at the picture's edge can draw outside
        // the screen box.
        _screen.ClipToBounds = !_editing;
        if (_exposureRow != null)
        {
            _exposureRow.IsVisible = _info?.Hdr == true;
        }
        if (_sdrItem != null)
        {
            _sdrItem.IsVisible = _info?.Hdr == true;
        }
        if (_discordItem != null)
        {
            _discordItem.IsVisible = _still
                && (_info?.FileBytes > 20L * 1024 * 1024
                    || PictureSave.FormatOf(_path) == StillFormat.JpegXr);
        }
        ShowAspectKeys();
        FitTransport();
    }

    /// <summary>Blur parts of the picture, or go back to the crop.</summary>
    private void TogglePictureBlur()
    {
        if (!_editing)
        {
            return;
        }
        _blurringPicture = !_blurringPicture;
        ShowPictureBlur();
        Focus();
    }

    /// <summary>Show the picture's blur layer or the crop layer, and the clip's blur, as things stand.</summary>
    private void ShowPictureBlur()
    {
        bool hidingClip = HidingClip;
        bool blurring = _editing && _blurringPicture;
        _pictureBlurLayer.Picture = _cropBox?.Picture ?? default;
        _pictureBlurLayer.Tilt = _tilt;
        // The layer gets a copy of the list, so later changes to the list don't reach it until
        // it's pushed again.
        _pictureBlurLayer.Parts = _regions.ToArray();
        if (_pictureBlurLayer.Using != blurring)
        {
            _pictureBlurLayer.Using = blurring;
        }
        _blurLayer.Picture = hidingClip ? MainFrame : default;
        LoadBlur();
        _blurLayer.Parts = ShownParts(_hidden);
        _blurLayer.Using = hidingClip;
        ShowHideKey();
        _cropLayer.IsVisible = _editing && !blurring;
        _cropLayer.IsHitTestVisible = _editing && !blurring;
        if (_pictureBlurKey == null)
        {
            return;
        }
        if (blurring)
        {
            // The check keeps "accent" from being added twice.
            if (!_pictureBlurKey.Classes.Contains("accent"))
            {
                _pictureBlurKey.Classes.Add("accent");
            }
        }
        else
        {
            _pictureBlurKey.Classes.Remove("accent");
        }
    }

    /// <summary>Hide a region of the picture — or, hiding the clip, of the clip.</summary>
    private void Hide(PixelRect region)
    {
        if (HidingClip)
        {
            HideOfClip(region);
            return;
        }
        // Up to 64 regions are held; further ones are ignored.
        if (!_editing || _regions.Count >= 64)
        {
            return;
        }
        Remember();
        _regions.Add(region);
        ShowRegions();
        _pictureBlurLayer.Pick(_regions.Count - 1); // the new box is picked
        Summarise();
    }

    private void MoveRegion(int index, PixelRect region)
    {
        // An index out of range is ignored, not thrown on.
        if (!_editing || index < 0 || index >= _regions.Count)
        {
            return;
        }
        // A drag of one part remembers once for the whole run of moves.
        Remember("part");
        _regions[index] = region;
        ShowRegions();
    }

    private void RemoveRegion(int index)
    {
        if (!_editing || index < 0 || index >= _regions.Count)
        {
            return;
        }
        _coalescing = ""; // a new step, not part of the last
        Remember();
        _regions.RemoveAt(index);
        ShowRegions();
        _pictureBlurLayer.Pick(-1);
        Summarise();
    }

    /// <summary>Push the regions to the player to pixelate, and to the layer to outline.</summary>
    private void ShowRegions()
    {
        _player?.Pixelate(_regions, 0);
        _pictureBlurLayer.Parts = _regions.ToArray();
        _redraw = true;
    }

    /// <summary>How far the picture is leaning, said in degrees — one decimal when it isn't straight.</summary>
    private static string Degrees(double tilt)
    {
        // Anything under 0.05 degrees rounds to nought, so it is said as "0°" with no sign and no
        // "-0".
        if (Math.Abs(tilt) < 0.05)
        {
            return 0.ToString("0", System.Globalization.CultureInfo.CurrentCulture) + "°";
        }
        return (tilt > 0 ? "+" : "-") + Math.Abs(tilt).ToString("0.#", Settings.Language.Numbers) + "°";
    }

    /// <summary>The crop's guide lines, lit while the tilt is held.</summary>
    private void HoldingTilt(bool held)
    {
        _cropLayer.Guiding = held && _editing;
        _coalescing = "";
    }

    /// <summary>Push the crop's lean over.</summary>
    private void MovedTilt()
    {
        if (_tiltSlider == null || _settingSlider)
        {
            return;
        }
        // The tilt moves in half degrees: a slider at 1.3 gives 1.5.
        double a = Math.Round(_tiltSlider.Value * 2) / 2;
        Remember("tilt");
        SetTilt(a);
    }

    /// <summary>Lean the crop, and ask the player to match.</summary>
    private void SetTilt(double tilt)
    {
        TiltsAskedForTest++;
        _tilt = tilt;
        _player?.Tilt(tilt);
        // The blur's too — the blocks it lays over follow the picture's lean.
        _pictureBlurLayer.Tilt = tilt;
        _redraw = true; // the picture moved though the clock didn't

        if (_tiltSaid != null)
        {
            LookControls.Say(_tiltSaid, Degrees(tilt), tilt == 0);
        }
        if (_tiltBack != null)
        {
            LookControls.ShowBack(_tiltBack, tilt != 0);
        }
        ShowReset();
    }

    /// <summary>How many times the tilt was set.</summary>
    public int TiltsAskedForTest { get; private set; }

    // ----- Undo and redo --------------------------------------------------------

    /// <summary>The edits as they stand, to step back to.</summary>
    private PictureEditState Snapshot()
    {
        return new PictureEditState(_turns, _flip, _flipDown, _cropBox?.Box ?? default, _cropBox?.Aspect ?? 0,
            _tilt, _regions.ToArray(), _exposure, _look.Copy());
    }

    /// <summary>Keep the edits for undo — once for a run of the same named move.</summary>
    private void Remember(string what = "")
    {
        // Nothing is remembered while undoing or redoing, so restoring a state doesn't push
        // another one.
        if (!_editing || _stepping)
        {
            return;
        }
        // A named move that repeats the last one joins its step. An empty name always makes a new
        // step.
        if (what.Length > 0 && what == _coalescing)
        {
            return;
        }
        _undo.Add(Snapshot());
        _redo.Clear();
        _coalescing = what;
        // Undo is held to 64 steps; the oldest is dropped first.
        if (_undo.Count > 64)
        {
            _undo.RemoveAt(0);
        }
    }

    /// <summary>Undo, or redo.</summary>
    private void StepEdit(bool back)
    {
        List<PictureEditState> from = back ? _undo : _redo;
        List<PictureEditState> to = back ? _redo : _undo;
        if (!_editing || from.Count == 0)
        {
            return;
        }
        PictureEditState state = from[from.Count - 1];
        from.RemoveAt(from.Count - 1);
        // The state now goes on the other list before restoring, so the step can be undone or
        // redone back.
        to.Add(Snapshot());
        _coalescing = "";
        _stepping = true;
        Restore(state);
        _stepping = false;
    }

    /// <summary>Put the edits back as they were kept, on the player and on the layers.</summary>
    private void Restore(PictureEditState state)
    {
        // This is worked out before the fields are overwritten, so Reshape runs only when the turn
        // or the flips really change.
        bool turned = _turns != state.Turns || _flip != state.Flip || _flipDown != state.FlipDown;
        _turns = state.Turns;
        _flip = state.Flip;
        _flipDown = state.FlipDown;
        _player?.Turn(ForDll.Item1, ForDll.Item2);
        _regions.Clear();
        _regions.AddRange(state.Regions);
        ShowRegions();
        SetTilt(state.Tilt);
        SetExposure(state.Exposure);
        SetLook(state.Look.Copy());
        ShowTiltAndExposure();
        if (turned)
        {
            Reshape();
        }
        // The crop box is built again on the player's size now, because a restored turn may have
        // swapped the width and height.
        if (_player is { Width: > 0, Height: > 0 } player)
        {
            _cropBox = new CropBox(new PixelSize(player.Width, player.Height));
            _cropBox.Use(state.Crop, state.Aspect);
            _cropLayer.Edit(_cropBox);
        }
        else
        {
            _cropBox?.Use(state.Crop, state.Aspect);
        }
        _cropLayer.InvalidateVisual();
        ShowAspectKeys();
        ShowPictureBlur();
        Summarise();
    }

    public int TurnsAskedForTest { get; private set; }

    public int FlipsAskedForTest { get; private set; }

    public int FlipDownsAskedForTest { get; private set; }

    /// <summary>Turn it by quarters, and the regions with it.</summary>
    private void Turn(int quarters)
    {
        // The count is kept even when not editing.
        TurnsAskedForTest += quarters;
        if (!_editing)
        {
            return;
        }
        Remember();
        // Regions are turned within the size before the turn, so this is read before the player
        // turns.
        PixelSize shown = Shown();
        // The turns are kept in the range 0 to 3 even for negative quarters: 1 turned by -2 gives
        // 3.
        _turns = ((_turns + quarters) % 4 + 4) % 4;
        for (int i = 0; i < _regions.Count; i++)
        {
            _regions[i] = Pixelate.Turned(_regions[i], shown, quarters);
        }
        Turned(quarters);
    }

    /// <summary>The picture as shown: the crop box's, else the player's, else an empty size.</summary>
    private PixelSize Shown()
    {
        if (_cropBox is { } box)
        {
            return box.Picture;
        }
        return _player is { Width: > 0, Height: > 0 } player
            ? new PixelSize(player.Width, player.Height)
            : default;
    }

    /// <summary>Mirror it side to side, and the regions and crop with it.</summary>
    private void Flip()
    {
        FlipsAskedForTest++;
        if (!_editing)
        {
            return;
        }
        Remember();
        PixelSize shown = Shown();
        for (int i = 0; i < _regions.Count; i++)
        {
            _regions[i] = Pixelate.Mirrored(_regions[i], shown);
        }
        _cropBox?.Mirror();
        (_turns, _flip) = Mirrored(_turns, _flip);
        Turned(0);
    }

    /// <summary>Mirror it top to bottom, and the regions and crop with it.</summary>
    private void FlipDown()
    {
        FlipDownsAskedForTest++;
        if (!_editing)
        {
            return;
        }
        Remember();
        PixelSize shown = Shown();
        for (int i = 0; i < _regions.Count; i++)
        {
            _regions[i] = Pixelate.MirroredDown(_regions[i], shown);
        }
        _cropBox?.MirrorDown();
        (_turns, _flipDown) = Mirrored(_turns, _flipDown);
        Turned(0);
    }

    /// <summary>A mirror as turns and a flip: the turns run the other way, and the flip toggles.</summary>
    public static (int Turns, bool Flip) Mirrored(int turns, bool flip)
    {
        // (turns mod 4) is kept non-negative first, so -1 gives 1, and 0 stays 0 rather than 4.
        return ((4 - ((turns % 4) + 4) % 4) % 4, !flip);
    }

    private void Turned(int quarters)
    {
        ShowReset();
        // When the player doesn't take the turn, the crop and regions stay shown as they were.
        if (_player == null || !_player.Turn(ForDll.Item1, ForDll.Item2))
        {
            return;
        }
        _cropBox?.Turn(quarters, new PixelSize(_player.Width, _player.Height));
        ((Visual)_cropLayer).InvalidateVisual();
        ShowAspectKeys();
        ShowRegions();
        ShowPictureBlur();
        Reshape();
        Focus();
    }

    /// <summary>Take the turned picture's size from the player into the clip's info, and say it's changed shape.</summary>
    private void Reshape()
    {
        if (_player == null || _info is not { } shown)
        {
            return;
        }
        // The info's width and height follow the player's, since a quarter turn swaps them.
        shown.Width = _player.Width;
        shown.Height = _player.Height;
        _info = shown;
        _redraw = true;
        PictureShaped?.Invoke();
        Summarise();
    }

    /// <summary>Fresh edits for a freshly opened picture.</summary>
    private void ResetStillEdits()
    {
        _turns = 0;
        _flip = false;
        _flipDown = false;
        _exposure = 0;
        _tilt = 0;
        _editing = false;
        _blurringPicture = false;
        _regions.Clear();
        _cropBox = null;
        _cropLayer.Edit(null);
        _cropLayer.Guiding = false;
        _undo.Clear();
        _redo.Clear();
        _opened = null;
        _coalescing = "";
        ShowTiltAndExposure();
        ShowEditRow();
        ShowPictureBlur();
    }

    // ----- Aspect -----------------------------------------------------------------

    /// <summary>
    /// The aspect a shape asks for: itself, or, below nought, the picture's own —
    /// 0 when there's no picture to measure.
    /// </summary>
    private double AspectOf(double shape)
    {
        if (shape >= 0)
        {
            return shape;
        }
        // Without a crop box the picture size comes from the info; with neither, the size is
        // empty.
        PixelSize picture = _cropBox?.Picture ?? (_info is { } i && i.Width > 0 && i.Height > 0
            ? new PixelSize(i.Width, i.Height)
            : default);
        return picture.Width <= 0 || picture.Height <= 0 ? 0 : (double)picture.Width / picture.Height;
    }

    /// <summary>The shapes in order, labels as the combo shows them.</summary>
    public static string[] AspectLabels()
    {
        return [.. Shapes.Select(shape => shape.Ratio <= 0 ? Settings.Language.Of(shape.Label) : shape.Label)];
    }

    /// <summary>The picker: every shape, and — chosen — cuts the screen to it.</summary>
    private ComboBox BuildAspectBox()
    {
        var box = new ComboBox
        {
            VerticalAlignment = VerticalAlignment.Center,
            Width = 84,
            ItemsSource = AspectLabels(),
            SelectedIndex = 0,
        };
        Says(() => Avalonia.Automation.AutomationProperties.SetName(box, Settings.Language.Of("Aspect")));
        box.SelectionChanged += (_, _) =>
        {
            // A change made while the control is being set, or with no valid pick, is not taken as
            // a choice.
            if (_settingAspect || box.SelectedIndex < 0 || box.SelectedIndex >= Shapes.Length)
            {
                return;
            }
            ChooseAspect(Shapes[box.SelectedIndex].Ratio);
        };
        // After choosing, hand the keys back: the box keeps focus, and arrow keys
        // would keep stepping the shapes inside it.
        box.DropDownClosed += (_, _) => FocusView();
        return box;
    }

    /// <summary>Cut to a shape; nothing when there's no cut to be had.</summary>
    private void ChooseAspect(double aspect)
    {
        _aspect = aspect;
        if (_cropBox is not { } box)
        {
            return;
        }
        Remember();
        box.Reshape(AspectOf(aspect));
        ((Visual)_cropLayer).InvalidateVisual();
        ShowAspectKeys();
        Summarise();
        Focus();
    }

    /// <summary>Hold the control on the shape the crop box's kept.</summary>
    private void ShowAspectKeys()
    {
        if (_aspectBox == null)
        {
            return;
        }
        double chosen = _cropBox?.Aspect ?? AspectOf(_aspect);
        // A chosen aspect above nought matches only a fixed shape, and nought matches only the
        // free one.
        int index = Array.FindIndex(Shapes, shape => (shape.Ratio != 0) == (chosen > 0)
            && Math.Abs(AspectOf(shape.Ratio) - chosen) < 0.001);
        _settingAspect = true;
        // With no match, the free shape is chosen.
        _aspectBox.SelectedIndex = index >= 0 ? index : Array.FindIndex(Shapes, shape => shape.Ratio == 0);
        _settingAspect = false;
    }

    /// <summary>Which shape's the crop box showing? "free" when it's none.</summary>
    public string CropAspect
    {
        get => Shapes.FirstOrDefault(shape => Math.Abs(shape.Ratio - _aspect) < 0.001).Item2 ?? "free";
        set
        {
            // Names are matched trimmed and ignoring case; null is taken as empty; an unknown name
            // gives free.
            int index = Array.FindIndex(Shapes, shape => string.Equals(shape.Item2, (value ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            _aspect = index >= 0 ? Shapes[index].Ratio : 0;
            ShowAspectKeys();
        }
    }

    /// <summary>A slider's word — the strength of the look, nothing of the picture's own.</summary>
    private void MovedLook(LookKind kind, double value)
    {
        if (!_editing)
        {
            return;
        }
        // Every look kind has its own run name, so sweeping one slider is one undo step, and
        // moving another starts a new one.
        Remember("look " + kind);
        var look = _look.Copy();
        look[kind] = value;
        SetLook(look);
    }

    private void NoughtLook(LookKind kind)
    {
        if (!_editing || _look[kind] == 0)
        {
            return;
        }
        _coalescing = ""; // the nought isn't another of the slider's sweeps
        Remember();
        var look = _look.Copy();
        look[kind] = 0;
        SetLook(look);
        Focus();
    }

    /// <summary>Turn the picture black and white, or back.</summary>
    private void SetMono(bool on)
    {
        if (!_editing || _look.Mono == on)
        {
            return;
        }
        _coalescing = "";
        Remember();
        var look = _look.Copy();
        look.Mono = on;
        SetLook(look);
        Focus();
    }

    /// <summary>Put the picture right, or take it back out.</summary>
    private void AutoLook()
    {
        if (!_editing)
        {
            return;
        }
        _coalescing = ""; // a different one touched between isn't another of the slider's sweeps
        Remember();
        // A second press takes the look back to before Auto, but only while the look is still the
        // one Auto made.
        if (AutoOn && _autoBefore is { } before)
        {
            SetLook(before.Copy());
        }
        else
        {
            _autoBefore = _look.Copy();
            var auto = _look.Copy();
            // With no levels from the player, nothing is changed, but the look before is still
            // kept.
            foreach ((LookKind kind, double value) in AutoFor(_player?.Levels()))
            {
                auto[kind] = value;
            }
            _autoMade = auto.Copy();
            SetLook(auto);
        }
        Focus();
    }

    /// <summary>Whether the look is still the one Auto made.</summary>
    private bool AutoOn => _autoMade != null && _look.Same(_autoMade);

    /// <summary>
    /// The look Auto sets for the picture's levels: contrast to spread its range,
    /// brightness and shadows to lift a dark middle, highlights to hold back a bright
    /// top, and a little saturation.
    /// </summary>
    public static IEnumerable<(LookKind, double)> AutoFor(PictureLevels? levels)
    {
        if (levels is not { } seen)
        {
            yield break;
        }
        // The span is held to at least 0.05, so the contrast never divides by nought.
        double span = Math.Max(0.05, seen.High - seen.Low);
        // A span of 0.6 gives (1.5 − 1) × 60 = 30 contrast; any span of 0.9 or more gives none.
        yield return (LookKind.Contrast, Math.Clamp((0.9 / span - 1) * 60, 0, 40));
        // A middle of 0.35 gives 8 brightness and 8.4 shadows.
        yield return (LookKind.Brightness, Math.Clamp((0.45 - seen.Middle) * 80, -25, 25));
        yield return (LookKind.Shadows, Math.Clamp((0.42 - seen.Middle) * 120, 0, 30));
        // Highlights only hold back: a high of 0.97 gives −15, and anything under 0.92 gives
        // nought.
        yield return (LookKind.Highlights, Math.Clamp((seen.High - 0.92) * -300, -30, 0));
        yield return (LookKind.Saturation, 10);
    }

    /// <summary>Hold it to see the picture without the look's own colour work.</summary>
    private void CompareLook(bool held)
    {
        if (!_editing)
        {
            return;
        }
        // The picture without its own colour work, and without its exposure move —
        // both at once.
        _player?.SetLook(held ? new PictureLook().ForDll() : _look.ForDll());
        // Letting go puts back the look and exposure in hand; nothing here is remembered for undo.
        _player?.SetExposure(held ? 0 : _exposure);
        _redraw = true;
    }

    /// <summary>Push a look to the panel and to the picture, and say it's been changed.</summary>
    private void SetLook(PictureLook look)
    {
        _look = look;
        _lookControls?.Show(look);
        if (_lookControls != null)
        {
            LookControls.SetLit(_lookControls.AutoKey, AutoOn);
        }
        _player?.SetLook(look.ForDll());
        _redraw = true;
        ShowReset();
    }

    /// <summary>Push the exposure slider over.</summary>
    private void MovedExposure()
    {
        if (_exposureSlider == null || _settingSlider)
        {
            return;
        }
        // Thirds of a stop.
        double a = Math.Round(_exposureSlider.Value * 3) / 3;
        Remember("exposure");
        SetExposure(a);
    }

    /// <summary>Light the picture up or down, and ask the clip to match.</summary>
    private void SetExposure(double stops)
    {
        _exposure = stops;
        _player?.SetExposure(stops);
        _redraw = true;
        if (_exposureSaid != null)
        {
            LookControls.Say(_exposureSaid, PictureSave.Stops(stops), stops == 0);
        }
        if (_exposureBack != null)
        {
            LookControls.ShowBack(_exposureBack, stops != 0);
        }
        ShowReset();
    }

    /// <summary>The area to keep, or nothing when it covers it all.</summary>
    private PixelRect Cut => _cropBox is not { Whole: false } box ? default : box.Box;
}
