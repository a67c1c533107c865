/*
 * Drives playback in the editor and the reviewer: it places the input overlay per clip, runs the
 * clock across gaps between pieces, and sets volume, mute and per-lane audio levels. It also walks
 * between cuts, frames and the folder's files, and sets or resets the range and the blur. Shared
 * fields hold what was last sent to the player (_inputsSent, _inputsHeld, _heardLevels,
 * _pieceRate), so repeated calls only send changes. A NaN _crossingFrom means no crossing is
 * running. _stepOwed with _pendingOpen queues file steps that arrive while an open is still under
 * way.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
{
    // ------------------------------------------------------------------
    // The input overlay.
    // ------------------------------------------------------------------
    private void OverlaySettingsChanged()
    {
        // Cached overlay settings and words are dropped so they are rebuilt from the new settings.
        // Then each held clip whose device changed under them gets a fresh entry.
        _overlaySettings.Clear();
        _pressesWords = null;
        IReadOnlyList<string> page = OnThePage();
        bool moved = false;
        // A copy of the keys is looped over, so entries can be replaced during the loop.
        foreach (int clip in _clipsHeld.Keys.ToList())
        {
            // Clips past the page's end, or without presses, keep their held entry unchanged.
            if (clip >= page.Count || PressesOf(clip) is not { } presses)
            {
                continue;
            }

            if (PressesSettings(clip, true) is not { } settings)
            {
                continue;
            }

            // The device comes from the look under the new settings; only a changed device
            // replaces the pair with that device and its stretches.
            int device = presses.LookOf(settings).Device;
            if (device != _clipsHeld[clip].Item1)
            {
                _clipsHeld[clip] = (device, presses.Stretches(device));
                moved = true;
            }
        }

        // The track is redrawn once after the loop, however many clips changed.
        if (moved)
        {
            ShowTheTrack();
        }

        _pressesStylePopover?.Follow();
        // Each overlay gets a pair of visibility answers, one for each value of
        // OverlayOrder.ShownOn's flag.
        _timeline.InputsShownAtFirst = ShownAtFirst("input_overlay");
        _timeline.WebcamShownAtFirst = ShownAtFirst("webcam");
        _timeline.CaptionsShownAtFirst = ShownAtFirst("captions");
        ShowTheCaptions();

        Timeline.ShownOn ShownAtFirst(string name)
        {
            return new Timeline.ShownOn(OverlayOrder.ShownOn(_recentSettings, name, false),
                OverlayOrder.ShownOn(_recentSettings, name, true));
        }
    }

    private void ToggleInputsTrack() => FlipEye(PressesPiece);

    /// <summary>
    /// Each cached presses object is disposed, skipping null entries. Clearing _inputsSent makes
    /// the next ShowTheInputs compare every clip against defaults again.
    /// </summary>
    private void ForgetMorePresses()
    {
        foreach (ClipPresses? presses in _morePresses.Values)
        {
            presses?.Dispose();
        }

        _morePresses.Clear();
        _inputsSent.Clear();
        ForgetCaptions();
    }

    private void ShowTheInputs(double at)
    {
        at = Shown(at);
        IReadOnlyList<string> page = OnThePage();
        // While reviewing nothing counts as pressed, so no clip is held and no paused clip is
        // found below.
        var pressed = Reviewing ? (-1, true, double.NaN) : _timeline.PressedAt(at);
        // The held clip is the one under a press whose second part is false. It is placed without
        // a window; other clips are placed in their piece's window.
        int held = pressed.Item1 >= 0 && !pressed.Item2 ? ClipOfSource(pressed.Item3) : -1;
        for (int clip = 0; clip < page.Count; clip++)
        {
            ClipPresses? presses = PressesOf(clip);
            (double, double, double, double, double) place = default;
            OverlayLook look = default;
            // A clip is placed only with presses, a moving picture, the overlay shown here and at
            // this time, settings, and a spot on the frame. Otherwise place stays default, with a
            // leading 0 meaning hidden.
            if (presses is not null && !_still && PressesShownAnywhere && PressesShowAt(at)
                && PressesSettings(clip, true) is { } settings
                && PlaceOnTheFrame(presses, settings) is { } spot)
            {
                PixelRect? window = clip != held ? WindowOfClip(clip, at) : null;
                var (x, y, width, height) = OnTheDecodersFrame(window, spot.Item1, spot.Item2, spot.Item3, spot.Item4);
                place = (1d, x, y, width, height);
                look = presses.LookOf(settings);
            }

            // The sent list grows with defaults, so every clip on the page has a slot to compare
            // against.
            while (_inputsSent.Count <= clip)
            {
                _inputsSent.Add(default);
            }

            var sent = _inputsSent[clip];
            // A new presses object for the same clip counts as a change, even when place and look
            // are equal. Only changes reach the player and ask for a redraw.
            if (place != sent.Item1 || !look.Equals(sent.Item2) || !ReferenceEquals(presses, sent.Item3))
            {
                _inputsSent[clip] = (place, look, presses);
                // When hidden, null is passed instead of the presses.
                _player?.Inputs(clip, place.Item1 > 0 ? presses : null, look,
                    place.Item1, place.Item2, place.Item3, place.Item4, place.Item5);
                _redraw = true;
            }
        }

        bool paused = !Reviewing && !PlayingNow && pressed.Item1 >= 0;
        // The held clip wins; otherwise a clip is taken only when editing, paused and something is
        // pressed. The pair (-1, 0) means none.
        int clipAt = held >= 0 ? held : paused ? ClipOfSource(pressed.Item3) : -1;
        (int, double) holding = clipAt >= 0 ? (clipAt, FileSecondsOf(clipAt, pressed.Item3)) : (-1, 0d);
        // InputsAt is sent only when the pair changes; a redraw is asked for only while not
        // playing.
        if (holding != _inputsHeld)
        {
            _inputsHeld = holding;
            _player?.InputsAt(holding.Item1, holding.Item2);
            if (!PlayingNow)
            {
                _redraw = true;
            }
        }

        ShowTheCaptions();
    }

    /// The window of the picture a clip of the join plays in: the one at the playhead, else its next,
    /// else its last.
    private PixelRect? WindowOfClip(int clip, double at)
    {
        // A picture with its own shape gives no window.
        if (OwnShape)
        {
            return null;
        }

        // Outside the join there is one start at 0, so ClipOf returns 0 for every source time.
        double[] starts = _together is { } together && IsTheJoin(_path) ? together.Starts : new double[1];
        IReadOnlyList<Timeline.Clip> clips = _timeline.Clips;
        int playing = _timeline.VideoAt(at);
        // The piece playing at the time wins when it belongs to this clip. The bounds check guards
        // an index from VideoAt that is out of the list.
        if (playing >= 0 && playing < clips.Count && ClipOf(clips[playing].In) == clip)
        {
            return clips[playing].Window;
        }

        Timeline.Clip? next = null;
        Timeline.Clip? last = null;
        // Pieces carrying a Picture are skipped. last ends as the clip's last piece in list order;
        // next as the earliest-starting one that has not ended by `at`.
        foreach (Timeline.Clip one in clips)
        {
            if (one.Picture != null || ClipOf(one.In) != clip)
            {
                continue;
            }

            last = one;
            if (one.At + one.Length > at && (next is null || one.At < next.Value.At))
            {
                next = one;
            }
        }

        return (next ?? last)?.Window;

        // The last start not after the source time wins, with half a millisecond of slack, and
        // negative starts are ignored. With starts [0, 12.5, 30], source 12.4996 gives 1 and 29
        // gives 1.
        int ClipOf(double source)
        {
            int found = 0;
            for (int r = 0; r < starts.Length; r++)
            {
                if (starts[r] >= 0 && source >= starts[r] - 0.0005)
                {
                    found = r;
                }
            }

            return found;
        }
    }

    private void ToggleInputs()
    {
        // Nothing happens without settings, or before the presses are Ready.
        if (_recentSettings is not { } settings || _pressesFound != ClipPresses.Found.Ready)
        {
            return;
        }

        // While editing, the key flips the timeline's eye, as the webcam's key does.
        if (!Reviewing)
        {
            FlipEye(PressesPiece);
            return;
        }

        // The setting is stored as the text "true" or "false", the opposite of what is shown now.
        settings.Set("window.show_input_overlay", InputsShown ? "false" : "true");
        ShowInputsKey();
        ShowTheInputs(_timeline.Position);
    }

    /// The input overlay's key: its glyph, whether it can be clicked, and its tip.
    private void ShowInputsKey()
    {
        if (_inputsKey is null)
        {
            return;
        }

        // Presses found Elsewhere count as shown, so the glyph stays open while the key is
        // disabled.
        bool silenced = _pressesFound == ClipPresses.Found.Elsewhere;
        bool shown = (Reviewing ? InputsShown : _timeline.InputsShownOn(MainIsPortrait)) || silenced;
        if (_inputsKey.Content is TextBlock glyph)
        {
            // the eye opens while the view is shown: the words and the drawing agree
            glyph.Text = shown ? "\uEAB1" : "\uEABD";
            Snug(glyph);
        }

        // clicking it changes nothing while another account silences the overlay: dead, not silently refused
        _inputsKey.IsEnabled = !silenced;
        ToolTip.SetTip(_inputsKey, silenced
            ? Language.Of("These inputs were recorded on another Windows account, so they can't be shown.")
            : Reviewing ? Language.Of(shown ? "Hide the input overlay (I)" : "Show the input overlay (I)")
            // In the editor I trims the start, so the tip names no key there, as the webcam's does.
            : Language.Of(shown ? "Hide the input overlay" : "Show the input overlay"));
        FitTransport();
    }

    // ------------------------------------------------------------------
    // Playing, and crossing the gaps between pieces.
    // ------------------------------------------------------------------
    private void PlayAtThePiecesSpeed(double at)
    {
        // Only the editor follows piece speeds. The rate is sent only when it differs from the
        // last sent by more than 1e-9.
        if (Reviewing || _player is null)
        {
            return;
        }

        double rate = _timeline.SpeedAt(at);
        if (Math.Abs(rate - _pieceRate) > 1e-9)
        {
            _pieceRate = rate;
            _player.SetRate(rate);
        }
    }

    private bool Crossing => !double.IsNaN(_crossingFrom);

    /// <summary>
    /// A crossing counts as playing, although the player itself is paused during it.
    /// </summary>
    private bool PlayingNow => (_player?.Playing ?? false) || Crossing;

    private void PlayOn()
    {
        Wake();
        if (_player is null)
        {
            return;
        }

        double at = _timeline.Position;
        // In a gap more than half a frame before the content's end, the editor crosses instead of
        // playing. With 1/30 s frames and an end at 10, a playhead at 9.99 just plays.
        if (!Reviewing && _timeline.VideoAt(at) < 0 && at < _timeline.ContentEnd - _timeline.FrameSeconds / 2)
        {
            StartCrossing(at, _timeline.VideoFrom(at));
        }
        else
        {
            _player.Play();
        }

        // The flag is true only during this ShowTheLayers call.
        _startingThePage = true;
        ShowTheLayers(at);
        _startingThePage = false;
    }

    private void PauseAll()
    {
        _crossingFrom = double.NaN;
        _player?.Pause();
        // The tick count records when the pause happened; Step clears it to 0 afterwards.
        _pausedAt = Environment.TickCount64;
    }

    /// Runs the clock on from a gap toward the next piece (or the end), starting that piece's
    /// picture a little ahead so it is moving when the clock reaches it.
    private void StartCrossing(double at, int next)
    {
        // No crossing without a player, past the last piece, or with no next piece at or past the
        // end.
        if (_player is null || next >= _timeline.PieceCount || (next < 0 && at >= _timeline.ContentEnd))
        {
            return;
        }

        _player.Pause();
        ForgetSpare();
        _playing = next;
        // The frame shown before the seek is kept, so CrossOn can tell when a new frame has
        // appeared.
        _crossingOld = _player.Shown;
        _crossingLead = 0;
        if (next >= 0)
        {
            Timeline.Clip clip = _timeline.Clips[next];
            PlayAtThePiecesSpeed(clip.At);
            // The lead is at most 0.2 s, at most the source time before clip.In (divided by
            // speed), and at most the time until the piece starts. With In 5, clip start 4.9,
            // speed 2, At 8 and at 7.95, the lead is 0.05 and the seek goes to 4.9.
            _crossingLead = Math.Max(0, Math.Min(Math.Min(0.2, (clip.In - ClipStartAt(clip.In)) / clip.Speed), clip.At - at));
            _player.Seek(clip.In - _crossingLead * clip.Speed);
        }

        // Every lane is silenced during the gap; HearThePiece restores the levels when the piece
        // begins.
        HearNothing();
        _crossingRuns = false;
        _crossingFrom = at;
        _crossingSince = Stopwatch.GetTimestamp();
        CrossingsForTest++;
        ShowPlayState();
    }

    private void CrossOn()
    {
        // Each call moves the clock by stopwatch time since the crossing began, counted from
        // _crossingFrom.
        if (_player is null || _playing >= _timeline.PieceCount)
        {
            _crossingFrom = double.NaN;
            return;
        }

        // With no next piece, the clock runs to the content's end, clamps there and ends the
        // crossing.
        if (_playing < 0)
        {
            double gone = Math.Min(_crossingFrom + Stopwatch.GetElapsedTime(_crossingSince).TotalSeconds, _timeline.ContentEnd);
            if (gone >= _timeline.ContentEnd)
            {
                _crossingFrom = double.NaN;
                ShowPlayState();
            }

            _timeline.Position = gone;
            _seekbar.Position = gone;
            ShowClock(gone);
            ShowPieceKeys();
            return;
        }

        double starts = _timeline.StartOf(_playing);
        double now = _crossingFrom + Stopwatch.GetElapsedTime(_crossingSince).TotalSeconds;
        // The player starts once, the lead ahead of the piece's start.
        if (!_crossingRuns && now >= starts - _crossingLead)
        {
            _crossingRuns = true;
            _player.Play();
        }

        // At the start the clock holds until a new frame within a quarter of a frame of clip.In
        // shows, or 0.25 s pass. With starts 8, now 8.1 and an unchanged frame, the position stays
        // 8; at 8.26 the crossing ends anyway.
        if (now >= starts)
        {
            Timeline.Clip clip = _timeline.Clips[_playing];
            double shown = _player.Shown;
            if ((shown != _crossingOld && shown >= clip.In - _timeline.FrameSeconds * clip.Speed / 4) || now > starts + 0.25)
            {
                _crossingFrom = double.NaN;
                // The gain of the pictures at the start is taken before the forced levels are
                // sent.
                _pictureGain = GainUnder(_timeline.PicturesAt(starts));
                HearThePiece(true);
            }

            now = starts;
        }

        _timeline.Position = now;
        _seekbar.Position = now;
        ShowClock(now);
        ShowPieceKeys();
    }

    private void HearNothing()
    {
        if (_player is null)
        {
            return;
        }

        // Zeros are stored, so later level comparisons start from silence.
        _heardLevels = Enumerable.Repeat(0f, _timeline.LaneCount).ToArray();
        int[] tracks = PlayerTracks();
        for (int lane = 0; lane < _heardLevels.Length; lane++)
        {
            _player.SetLevel(tracks[lane], 0f);
        }
    }

    /// <summary>
    /// Counts crossings that got past StartCrossing's guard.
    /// </summary>
    public int CrossingsForTest { get; private set; }

    public int ClockHandoversForTest { get; private set; }

    // ------------------------------------------------------------------
    // Sound.
    // ------------------------------------------------------------------
    private void WheelVolume(PointerWheelEventArgs e, bool onSlider = false)
    {
        // While editing, only the slider takes the wheel. Deltas under 0.01 are ignored, and each
        // notch moves 0.05 within 0 to 1, so 0.98 up gives 1.
        if ((!Reviewing && !onSlider) || _volume is null || Math.Abs(e.Delta.Y) < 0.01)
        {
            return;
        }

        _volume.Value = Math.Clamp(_volume.Value + (e.Delta.Y > 0 ? 0.05 : -0.05), 0, 1);
        e.Handled = true;
        Rouse();
    }

    /// A step up or down, like the wheel's.
    private void Louder(bool up)
    {
        if (_volume is not null)
        {
            _volume.Value = Math.Clamp(_volume.Value + (up ? 0.05 : -0.05), 0, 1);
            Rouse();
        }
    }

    /// The slider moved: raising it ends a mute.
    private void ChooseVolume()
    {
        if (_volume is null)
        {
            return;
        }

        // Raising the slider above 0 while muted unmutes the player before the volume is sent.
        if (_muted && _volume.Value > 0)
        {
            _muted = false;
            _player?.SetMuted(false);
        }

        _player?.SetVolume(_volume.Value);
        ShowSound();
    }

    /// M: mute, or back to what it was.
    private void ToggleMute()
    {
        if (_volume is null)
        {
            return;
        }

        // A slider at 0 counts as muted. Unmuting restores the remembered level, or 1 when none
        // was kept.
        if (_muted || _volume.Value <= 0)
        {
            _muted = false;
            _volume.Value = _wasLoud > 0 ? _wasLoud : 1;
        }
        else
        {
            _wasLoud = _volume.Value;
            _muted = true;
            _volume.Value = 0;
        }

        _player?.SetMuted(_muted);
        ShowSound();
    }

    public double Loudness
    {
        // While muted or at 0, the remembered level is reported instead, so this never reads 0.
        get => _volume is null ? 1 : _muted || _volume.Value <= 0 ? (_wasLoud > 0 ? _wasLoud : 1) : _volume.Value;
        set
        {
            if (_volume is null)
            {
                return;
            }

            double clamped = Math.Clamp(value, 0, 1);
            // Setting 0 stores and shows 1.
            _wasLoud = clamped > 0 ? clamped : 1;
            _volume.Value = _wasLoud;
        }
    }

    private void ShowSound()
    {
        if (_mute?.Content is TextBlock glyph)
        {
            glyph.Text = _muted || _volume is { Value: <= 0 } ? "\uF113" : "\uF109";
            Snug(glyph);
        }

        SayMute();
    }

    private void SayMute()
    {
        if (_mute is not null)
        {
            // The tip names the M key only while reviewing.
            bool off = _muted || _volume is { Value: <= 0 };
            ToolTip.SetTip(_mute, Reviewing
                ? Language.Of(off ? "Unmute (M)" : "Mute (M)")
                : Language.Of(off ? "Unmute playback" : "Mute playback"));
        }
    }

    // ------------------------------------------------------------------
    // The cuts between moves, the cut you stand at counting as the nearest.
    // ------------------------------------------------------------------
    private void GoToMoment(bool forward)
    {
        if (_player is null)
        {
            return;
        }

        // before any landing on record, follow the cut the way the cursor meets it
        double at = _landedAt >= 0 ? _landedAt : _timeline.Position;
        // If the last landing stopped short of a cut, starting from that cut stops the next press
        // from finding it again. With a cut at 10 and a landing at 9.8, a press at 9.9 searches
        // from 10.
        if (_ledTo >= 0 && at >= _ledFrom - 0.25 && at <= _ledTo + 1)
        {
            at = _ledTo;
        }

        double cut = _timeline.NextMoment(at, forward);
        if (cut < 0)
        {
            return;
        }

        double landed = _timeline.LandingFor(cut);
        Seek(landed);
        _landedAt = landed;
        (_ledFrom, _ledTo) = landed < cut ? (landed, cut) : (-1, -1);
        Focus();
    }

    private void ShowMoments()
    {
        if (_frameBack is not null)
        {
            _frameBack.IsEnabled = _player is not null;
            _frameOn.IsEnabled = _player is not null;
        }
    }

    // ------------------------------------------------------------------
    // The folder's files in their own order.
    // ------------------------------------------------------------------
    private void SetOrder(IReadOnlyList<string> order)
    {
        _order = order;
        // The editor keeps only video files. Files going away or gone from disk are rejected by
        // the given test.
        _steps = new FileOrder(Reviewing ? order : order.Where(FileKinds.IsVideo).ToList(),
            one => !_goingAway.Contains(one) && File.Exists(one));
        ShowFileKeys();
        ShowPlaylist();
    }

    private void ShowFileKeys()
    {
        if (_fileBack is not null && _fileOn is not null)
        {
            _fileBack.IsEnabled = HasFile && _steps.Previous(_path) is not null;
            _fileOn.IsEnabled = HasFile && _steps.Next(_path) is not null;
        }
    }

    private void ShowFileTips()
    {
        if (_fileBack is not null && _fileOn is not null)
        {
            ToolTip.SetTip(_fileBack, _still ? Language.Of("Previous file (Left)") : Language.Of("Previous file (Alt+Left)"));
            ToolTip.SetTip(_fileOn, _still ? Language.Of("Next file (Right)") : Language.Of("Next file (Alt+Right)"));
        }
    }

    // forward steps asked for less backward ones (a holding repeat counts), whether or not a file moved
    public int FileStepsForTest { get; private set; }

    private void StepFile(bool forward)
    {
        if (!Reviewing)
        {
            return;
        }

        // Every request is counted before the check for an open file.
        FileStepsForTest += forward ? 1 : -1;
        if (!HasFile)
        {
            return;
        }

        // holding repeats will arrive before the first move lands: count from where it is going
        var from = _stepOwed ?? _path!;
        string? wanted = forward ? _steps.Next(from) : _steps.Previous(from);
        if (wanted is null)
        {
            return; // the ends are ends
        }

        if (_pendingOpen != 0)
        {
            _stepOwed = wanted;
            return; // an open is under way: this one follows when it lands
        }

        // a move's notice is not the same act as the reader naming a file
        Stepping(() => Show(wanted));
    }

    /// Runs an open that is the arrows' own move, with that known while it runs.
    private void Stepping(Action open)
    {
        // The old flag comes back in finally, so nested steps and throwing opens leave it as it
        // was.
        bool was = _openingStep;
        _openingStep = true;
        try
        {
            open();
        }
        finally
        {
            _openingStep = was;
        }
    }

    /// The step the arrows asked for while a file was opening, now that it is back. True when one
    /// was owed; then the landed player is disposed and the owed file opened.
    private bool OpenTheStepOwed(Player? landed)
    {
        string? owed = _stepOwed;
        if (owed is null)
        {
            return false;
        }

        // The owed step is cleared before opening, so a new one can be owed during this open. The
        // landed player is disposed on the thread pool.
        _stepOwed = null;
        if (landed is not null)
        {
            _ = Task.Run(landed.Dispose);
        }

        Stepping(() => Show(owed));
        return true;
    }

    /// One frame back or on.
    private void Step(bool forward) => Step(forward ? 1 : -1);

    /// Whole frames away from where the last step landed, pausing.
    private void Step(int frames)
    {
        Wake();
        double frame = _timeline.FrameSeconds;
        if (frame <= 0 || frames == 0)
        {
            return;
        }

        // While playing, the shown frame replaces the last landing if within 0.25 s, mapped to
        // edit time in the editor.
        double from = _landedAt >= 0 ? _landedAt : _timeline.Position;
        double shown = _player is { Shown: >= 0 } player && PlayingNow
            ? (Reviewing ? player.Shown : EditTimeOf(player.Shown))
            : from;
        if (double.IsFinite(shown) && Math.Abs(shown - from) < 0.25)
        {
            from = shown;
        }

        // The time is snapped to the frame grid, then moved. With 1/30 s frames, 1.01 rounds to
        // frame 30, one on gives 31/30 s, clamped to 0 to PageLength.
        double step = Math.Clamp((Math.Round(from / frame) + frames) * frame, 0, PageLength);
        if (_player is not null)
        {
            PauseAll(); // the held frame settles where the cursor lands
            // PauseAll's tick count is set back to 0 after a step.
            _pausedAt = 0;
            ShowPlayState();
        }

        Seek(step);
        _landedAt = step;
        _steppedAt = Environment.TickCount64;
    }

    private void MuteAsTheFileSays(ClipInfo info)
    {
        for (int x = 0; x < _timeline.LaneCount; x++)
        {
            // Each lane takes the muted state the file gives its track.
            _timeline.SetMuted(x, info.StartsMuted(TrackOfLane(x)));
        }
    }

    /// What to hear, on the piece playing and on the spare.
    private void ChooseAudio()
    {
        if (_player is null)
        {
            return;
        }

        HearThePiece(force: true);
        HearTheSpare();
    }

    /// One lane's heard level at a piece: 0 when muted, whole while reviewing, else the piece's own level.
    private float HeardAt(int piece, int lane)
    {
        if (_timeline.IsMuted(lane))
        {
            return 0;
        }

        // Example: unmuted, editing, a piece level of 0.8 gives 0.8.
        double bar = Reviewing ? 1 : _timeline.LevelOf(piece, lane);
        return (float)bar;
    }

    /// The playing piece's lanes at their heard levels under the picture's gain; only changed ones are
    /// sent unless forced.
    private void HearThePiece(bool force = false)
    {
        if (_player is null)
        {
            return;
        }

        int lanes = _timeline.LaneCount;
        if (_heardLevels.Length != lanes)
        {
            // A size change refills with -1, so every lane differs and is sent.
            _heardLevels = Enumerable.Repeat(-1f, lanes).ToArray();
        }

        int[] tracks = PlayerTracks();
        for (int lane = 0; lane < lanes; lane++)
        {
            // The picture's gain scales the lane: 0.8 under a gain of 0.5 sends 0.4.
            float level = HeardAt(_playing, lane) * _pictureGain;
            if (force || Math.Abs(_heardLevels[lane] - level) > 1e-6f)
            {
                _player.SetLevel(tracks[lane], level);
                _heardLevels[lane] = level;
            }
        }
    }

    /// The player's track for each lane: the join's own tracks while it is open, else each lane's.
    private int[] PlayerTracks()
    {
        int lanes = _timeline.LaneCount;
        var together = _together;
        if (together is { Tracks: { Length: > 0 } } && IsTheJoin(_path))
        {
            // Lanes past the join's track list use their own index, so the result always has one
            // track per lane.
            return Enumerable.Range(0, lanes)
                .Select(lane => lane < together.Tracks.Length ? together.Tracks[lane] : lane)
                .ToArray();
        }

        return Enumerable.Range(0, lanes).Select(TrackOfLane).ToArray();
    }

    /// The spare's lanes at their levels for the piece it holds, while editing.
    private void HearTheSpare()
    {
        // The spare is heard only while editing, once it is ready, and without the picture's gain.
        if (_player is null || Reviewing || _spareFor < 0 || !_spareReady)
        {
            return;
        }

        int[] tracks = PlayerTracks();
        for (int x = 0; x < _timeline.LaneCount; x++)
        {
            _player.SetSpareLevel(tracks[x], HeardAt(_spareFor, x));
        }
    }

    // ------------------------------------------------------------------
    // The range.
    // ------------------------------------------------------------------
    private void SetStart()
    {
        SetStartAt(_timeline.Position);
    }

    private void SetStartAt(double at)
    {
        KeepFraming();
        // The piece is found before its start is moved. NaN means StartPieceAt refused, and then
        // nothing seeks.
        double start = _timeline.OnPicked(() =>
        {
            int piece = _timeline.PieceAt(at);
            return _timeline.StartPieceAt(at) ? _timeline.StartOf(piece) : double.NaN;
        });
        if (double.IsNaN(start))
        {
            return;
        }

        Seek(start);
        Summarise();
        RememberCut();
    }

    private void SetEnd()
    {
        SetEndAt(_timeline.Position);
    }

    private void SetEndAt(double at)
    {
        KeepFraming();
        double went = double.NaN;
        if (!_timeline.OnPicked(() =>
            {
                int piece = _timeline.PieceAt(at);
                // The piece's end is read before EndPieceAt moves it.
                went = piece >= 0 ? _timeline.EndOf(piece) : double.NaN;
                return _timeline.EndPieceAt(at);
            }))
        {
            return;
        }

        // A playhead after the cut but before the old end moves back to the cut. With an end of
        // 20, a cut at 15 and the playhead at 17, it seeks 15; at 22 it stays.
        Seek(_timeline.Position > at && _timeline.Position < went ? at : _timeline.Position);
        Summarise();
        RememberCut();
    }

    private void ResetRange()
    {
        DropFraming();
        _timeline.ClearPieces();
        _timeline.SetRange(null);
        ShowTheJoins(true);
        _timeline.ResetLanes();
        _timeline.ResetFrame();
        ShowTheShape();
        LoadBlur();
        ShowHidden();
        LanesAsOpened();
        if (_info is { } info)
        {
            // The file's mutes are applied again before ChooseAudio, so the levels sent include
            // them.
            MuteAsTheFileSays(info);
        }

        ChooseAudio();
        ShowLanes();
        Seek(PageStart);
        Summarise();
        RememberCut();
    }

    // ------------------------------------------------------------------
    // The blur.
    // ------------------------------------------------------------------
    private PixelSize BlurFrame => EditFrame;
    /// <summary>The frame last shown or remembered: the one the hidden boxes are kept in pixels of.</summary>
    private PixelSize _frameShown;

    private PixelRect[] ShownParts(IReadOnlyList<PixelRect> parts)
    {
        return parts.Select(part => Rescaled(part, BlurFrame, MainFrame)).ToArray();
    }

    private PixelRect StoredPart(PixelRect part)
    {
        return Rescaled(part, MainFrame, BlurFrame);
    }

    /// <summary>
    /// Equal or empty sizes return the part as it is. The edges are scaled and rounded on their
    /// own, with Math.Round taking halves to even, and sides are at least 1. (10,10,5,5) from
    /// 100x100 to 50x50 gives x 5 and right 8, so width 3.
    /// </summary>
    private static PixelRect Rescaled(PixelRect part, PixelSize from, PixelSize to)
    {
        if (from == to || from.Width <= 0 || from.Height <= 0 || to.Width <= 0 || to.Height <= 0)
        {
            return part;
        }

        double sideways = (double)to.Width / from.Width;
        double upright = (double)to.Height / from.Height;
        int x = (int)Math.Round(part.X * sideways);
        int y = (int)Math.Round(part.Y * upright);
        return new PixelRect(x, y, Math.Max(1, (int)Math.Round(part.Right * sideways) - x),
            Math.Max(1, (int)Math.Round(part.Bottom * upright) - y));
    }

    private void ToggleHiding()
    {
        // Hiding is only toggled while editing a moving picture that has file info.
        if (Reviewing || _still || _info == null)
        {
            return;
        }

        _hiding = !_hiding;
        if (_hiding)
        {
            // Turning hiding on ends framing with its result kept and moves into the blur piece.
            EndFraming(keep: true);
            IntoTheBlurPiece();
        }

        _blurWith = null;
        LoadBlur();
        ShowPictureBlur();
        ShowThePiecesView(glide: false);
        Focus();
    }

    /// Not inside the blur piece at the playhead: go to its middle.
    private void IntoTheBlurPiece()
    {
        if (_timeline.BlurPieceAt(_timeline.Position) is not (int track, int piece))
        {
            return;
        }

        if (_timeline.SpanOfPiece(track, piece) is not (double starts, double ends))
        {
            return;
        }

        // A playhead at the span's end, within 0.0005, counts as outside it. A span from 4 to 6
        // seeks 5.
        if (_timeline.Position < starts - 0.0005 || _timeline.Position >= ends - 0.0005)
        {
            Seek((starts + ends) / 2);
        }
    }
}
