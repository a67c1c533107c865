using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Microsoft.Win32;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
{
    bool ShowTheLayers(double at)
    {
        // Shown may move the time asked for, so every lookup below uses its result rather than the
        // caller's value.
        at = Shown(at);
        if (Reviewing || _still) return false;
        var laid = _timeline.LayersAt(at);
        var used = laid.Where(one => one.Opacity > 0).ToList();
        // Only the last eight visible layers get a slot; with eleven overlapping, the first three
        // are skipped and slots 0 to 7 hold the top eight.
        var shown = used.Skip(Math.Max(0, used.Count - 8)).ToList();

        // Invisible playing pieces are still passed on, so a piece faded to zero keeps its decoder
        // instead of having it dropped and readied again.
        PlayTheLaidPieces(at, shown.Where(one => one.Plays)
            .Concat(laid.Where(one => one.Plays && one.Opacity <= 0)).ToList());

        // The note about too many layers is given once, not on every tick the overlap lasts.
        if (used.Count > 8 && !_toldMostLaid)
        {
            _toldMostLaid = true;
            Notice?.Invoke(new Notice
            {
                Title = string.Format(CultureInfo.CurrentCulture,
                    Language.Of("More than {0} layers overlap here."), 8),
                Detail = string.Format(CultureInfo.CurrentCulture,
                    Language.Of("The preview shows the top {0}. The export has them all."), 8),
                Tone = NoticeTone.Done
            });
        }

        var window = _timeline.WindowAt(at);
        var source = BlurFrame;
        // All eight slots are visited every time, so a slot with nothing left in it is cleared in
        // the player instead of keeping its last picture.
        for (var slot = 0; slot < 8; slot++)
        {
            string? path = null;
            var opacity = 0d;
            double sourceX = 0, sourceY = 0, sourceW = 0, sourceH = 0;
            var playsIn = -1;
            Rect[] hidden = [];
            Rect? part = null;
            var turns = 0;
            Rect? backdrop = null;
            (double X, double Y, double Width, double Height, WebcamLook Look) webcam = default;
            if (slot < shown.Count)
            {
                var one = shown[slot];
                // A piece that plays is shown once its decoder is ready; a
                // clip that could not be read is left out.
                bool showing;
                if (!one.Plays)
                {
                    showing = !_unreadable.Contains(one.Path);
                }
                else
                {
                    var playing = SlotOf(one.Key);
                    showing = playing >= 0 && _overlays[playing].Ready;
                }
                if (showing)
                {
                    var rect = new Rect(one.X, one.Y, one.Width, one.Height);
                    part = one.Part;
                    turns = one.Turns;
                    if (one.Backdrop is { } reference)
                    {
                        var there = OnTheDecodersFrame(window, reference.X, reference.Y,
                            reference.Width, reference.Height);
                        backdrop = new Rect(there.X, there.Y, there.Width, there.Height);
                    }
                    if (_framed is { } held && one.Key == held.Clip)
                    {
                        rect = held.Shows;
                        part = null;
                    }
                    // A clip held by an edit in progress is drawn at the rect being dragged, with
                    // no crop, so the preview follows the handle.
                    var locus = OnTheDecodersFrame(window, rect.X, rect.Y, rect.Width, rect.Height);
                    path = one.Path;
                    opacity = one.Opacity;
                    sourceX = locus.X;
                    sourceY = locus.Y;
                    sourceW = locus.Width;
                    sourceH = locus.Height;
                    playsIn = one.Plays ? SlotOf(one.Key) : -1;
                    hidden = SharesOf(one.Hidden, source);
                    if (one.Plays && WebcamShownAnywhere && WebcamHereAt(at))
                    {
                        var clipNumber = ClipOfSource(one.Source);
                        if (WebcamOfClip(clipNumber) is { } camera)
                        {
                            var (place, look) = camera;
                            var over = WebcamOver(rect, clipNumber, place, _timeline.IsPortrait,
                                _timeline.OnMainTrack(one.Key), EditWebcamPlace, FrameAspectHere);
                            var dot = OnTheDecodersFrame(window, over.X, over.Y, over.Width, over.Height);
                            webcam = (dot.X, dot.Y, dot.Width, dot.Height, look);
                        }
                    }
                }
            }

            _player?.LayerHide(slot,
                opacity > 0 ? hidden : Array.Empty<Rect>());
            _player?.LayerPart(slot,
                opacity > 0 ? part : null,
                opacity > 0 ? turns : 0);
            // The whole frame in decoder terms is sent with every backdrop, so the player can
            // measure the backdrop's reach against it.
            var wholeThere = OnTheDecodersFrame(window, 0, 0, 1, 1);
            _player?.LayerBackdrop(slot, opacity > 0 ? backdrop : null,
                new Rect(wholeThere.X, wholeThere.Y, wholeThere.Width, wholeThere.Height),
                _timeline.BackdropReach, _timeline.BackdropDark);

            // Only what changes is handed over a second time.
            var had = _laidShown[slot];
            // Small tolerances keep tiny drifts in opacity and place from resending the layer on
            // every tick; the path compares without case, as file paths do.
            if (!string.Equals(path, had.Path, StringComparison.OrdinalIgnoreCase) || playsIn != had.Slot
                || Math.Abs(opacity - had.Opacity) > 0.002 || Math.Abs(sourceX - had.X) > 0.00001
                || Math.Abs(sourceY - had.Y) > 0.00001 || Math.Abs(sourceW - had.Width) > 0.00001
                || Math.Abs(sourceH - had.Height) > 0.00001)
            {
                // A layer that is invisible, or that has neither a path nor a decoder, is stored
                // as all zeros, so any later empty state compares as equal and is not sent again.
                if (opacity <= 0 || (path == null && playsIn < 0))
                {
                    path = null; opacity = 0; sourceX = 0; sourceY = 0; sourceW = 0; sourceH = 0; playsIn = -1;
                }

                var clip = _player;
                // With no open player, the new state is still recorded as shown, so it is not sent
                // to a player that opens later unless it changes again.
                if (clip is { IsOpen: true })
                {
                    if (playsIn >= 0)
                    {
                        clip.LayOverlay(slot, playsIn, opacity, sourceX, sourceY, sourceW, sourceH);
                    }
                    else if (!clip.Layer(slot, path, opacity, sourceX, sourceY, sourceW, sourceH))
                    {
                        // A clip the player cannot lay is not asked for again.
                        if (path is { } bad)
                        {
                            _unreadable.Add(bad);
                            // The slot is recorded as empty, so the next tick does not try the
                            // same path again.
                            path = null; opacity = 0; sourceX = 0; sourceY = 0; sourceW = 0; sourceH = 0; playsIn = -1;
                        }
                    }
                }
                _laidShown[slot] = (path, opacity, sourceX, sourceY, sourceW, sourceH, playsIn);
            }

            // A camera picture goes only with a playing, visible piece; anything else clears the
            // camera in that slot.
            if (playsIn < 0 || opacity <= 0)
            {
                webcam = default;
            }

            // The camera state is recorded only when the player takes it, so a refused call is
            // tried again on the next tick.
            if (!webcam.Equals(_laidWebcamShown[slot])
                && _player is { IsOpen: true } clips
                && clips.LayerWebcam(slot,
                    webcam.X, webcam.Y, webcam.Width, webcam.Height,
                    webcam.Look))
            {
                _laidWebcamShown[slot] = webcam;
                // The decoded camera moves on in its own time, so the page
                // is asked for a picture while it is stopped as well.
                _redraw = true;
            }
        }

        // True while any slot still shows a layer, which tells the caller the overlays need
        // drawing.
        return _laidShown.Any(one => one.Opacity > 0);
    }

    // The slot of a clip, or of one of its pieces.
    int SlotOf(object key)
    {
        // Keys compare by reference, the same as the wanted set in PlayTheLaidPieces.
        for (var one = 0; one < _overlays.Length; one++)
        {
            if (_overlays[one].Key == key) return one;
        }
        return -1;
    }

    // The slot for a clip or one of its pieces, so a moved playhead keeps
    // each clip's own decoder; a new one takes a free slot.
    int SlotFor(object key)
    {
        var had = SlotOf(key);
        if (had >= 0) return had;
        for (var one = 0; one < _overlays.Length; one++)
        {
            // A slot still readying is not reused, even after its key is cleared, because its
            // worker would otherwise finish into the new piece's slot.
            if (_overlays[one].Key == null && !_overlays[one].Readying)
            {
                _overlays[one] = new Overlay { Key = key };
                return one;
            }
        }
        // Minus one when every slot is taken; callers skip that piece for this tick.
        return -1;
    }

    // Plays what the playhead is sitting inside from the videos themselves,
    // and starts a piece about to come on ready for it, so it is here when
    // it comes on.
    void PlayTheLaidPieces(double at,
        IReadOnlyList<Timeline.LaidShown> playing)
    {
        Player? clip = _player;
        if (clip == null || !clip.IsOpen) return;
        var running = PlayingNow;
        // Read once for the whole tick, so the time put on one player and
        // the ticks read off the others agree.
        var now = Stopwatch.GetTimestamp();
        // Taken before _laidClockAt is moved on.
        var skipped = false;
        // The clock pairs the playhead with a timestamp, so the next tick can tell normal playback
        // from a jump of more than a quarter second.
        if (running)
        {
            if (!double.IsNaN(_laidClockAt))
            {
                var expected = _laidClockAt + Stopwatch.GetElapsedTime(_laidClockSince).TotalSeconds;
                skipped = Math.Abs(at - expected) > 0.25;
            }
            _laidClockAt = at;
            _laidClockSince = now;
        }
        else
        {
            // NaN while stopped, so the first tick after playing starts again never counts as a
            // skip.
            _laidClockAt = double.NaN;
        }

        // One comes on inside the next couple of seconds: it is readied now, so
        // it is here and started at the dot.
        var coming = running
            ? _timeline.PiecesLaidBetween(at + 0.0005, at + 2)
                .Where(one => one.Item2 > at + 0.0005).ToList()
            : [];
        // Reference comparison keeps two pieces that compare as equal in separate slots.
        var wanted = new HashSet<object>(playing.Select(one => one.Key)
            .Concat(coming.Select(one => one.Item1)), ReferenceEqualityComparer.Instance);
        for (var slot = 0; slot < _overlays.Length; slot++)
        {
            var one = _overlays[slot].Key;
            // Slots that no longer match a shown or coming piece are freed, except those still
            // readying, which are left to finish first.
            if (one != null && !wanted.Contains(one) && !_overlays[slot].Readying)
            {
                clip.DropOverlay(slot);
                _overlays[slot] = new Overlay();
                _redraw = true;
            }
        }

        foreach (Timeline.LaidShown one in playing)
        {
            var slot = SlotFor(one.Key);
            if (slot < 0) continue;
            Overlay overlay = _overlays[slot];
            // A failed piece is not tried again while its slot is kept; only dropping it or
            // forgetting the overlays allows another try.
            if (overlay.Readying || overlay.Failed) continue;
            if (!overlay.Ready)
            {
                ReadyOverlay(slot, one.Source, one.Speed);
            }
            else
            {
                HearTheOverlay(slot, one);
                if (running)
                {
                    if (!overlay.Running)
                    {
                        // While the page is starting, the clip is not moved on
                        // by the time a join has been learned to cost.
                        var follows = !_startingThePage;
                        // The start is pushed ahead by the learned join cost times speed; at speed
                        // 2 with a join of 0.05 s, the clip starts 0.1 s further into the source.
                        var want = one.Source + (follows ? _joinLatency * one.Speed : 0);
                        // A seek is made only if the readied point is more than one frame from
                        // where it should start, since a seek costs a fresh decode.
                        if (Math.Abs(want - overlay.ReadyAt) > _timeline.FrameSeconds * one.Speed)
                            clip.SeekOverlay(slot, want, false);
                        clip.RunOverlay(slot, true);
                        overlay.Running = true;
                        // Learning 2 measures the join cost and learning 1 measures the early
                        // start; 0 means nothing is measured, as while the page is starting.
                        overlay.Learning = follows ? 2 : 0;
                        overlay.CheckedAt = now;
                        overlay.SoughtAt = double.NaN;
                    }
                    else
                    {
                        // It runs on its own clock, so it is looked at every
                        // quarter-second and no more, unless the playhead skipped.
                        if (!skipped && !(Stopwatch.GetElapsedTime(overlay.CheckedAt).TotalSeconds > 0.25))
                            continue;
                        var overlayAt = clip.OverlayTime(slot);
                        if (overlay.Learning > 0 && !double.IsNaN(overlayAt) && !skipped)
                        {
                            // Learn how far behind a started clip comes up,
                            // measured against the clip's own time.
                            var missed = (one.Source - overlayAt) / one.Speed;
                            // Each error adds to the running estimate, kept between 0 and 0.15 s
                            // so one bad reading cannot throw later starts far off.
                            if (overlay.Learning == 1)
                                _overlayLatency = Math.Clamp(_overlayLatency + missed, 0,
                                    0.15);
                            else
                                _joinLatency = Math.Clamp(_joinLatency + missed, 0,
                                    0.15);
                            overlay.Learning = 0;
                        }
                        // A running clip is sought back only after a skip or a drift of more than
                        // 0.08 s, so small clock differences do not cause repeated seeks.
                        if (skipped || (!double.IsNaN(overlayAt) && Math.Abs(overlayAt - one.Source) > 0.08))
                        {
                            clip.SeekOverlay(slot, one.Source, false);
                            OverlaySeeksForTest++;
                        }
                        overlay.CheckedAt = now;
                    }
                }
                else
                {
                    if (overlay.Running)
                    {
                        clip.RunOverlay(slot, false);
                        overlay.Running = false;
                    }
                    // Sought again only when the frame asked for moves.
                    if (double.IsNaN(overlay.SoughtAt) || Math.Abs(overlay.SoughtAt - one.Source) > 0.0005)
                    {
                        // While scrubbing, the seek is passed the scrub flag so the player can
                        // choose a cheaper seek.
                        clip.SeekOverlay(slot, one.Source, _scrubbing);
                        overlay.SoughtAt = one.Source;
                        _redraw = true;
                    }
                }
            }
        }

        // A piece coming on is readied up to 0.2 of its own speed ahead of its
        // start, though never before its clip starts.
        foreach ((object key, var start, var source, var speed) in coming)
        {
            var slot = SlotFor(key);
            if (slot < 0) continue;
            Overlay overlay = _overlays[slot];
            if (overlay is { Ready: false, Readying: false, Failed: false })
            {
                // A piece at source 1.0 and speed 2 is readied from 0.6, or from the clip's start
                // if that is later; EarlyBy is then 0.2 s of wall time.
                var from = Math.Max(ClipStartAt(source), source - 0.2 * speed);
                ReadyOverlay(slot, from, speed);
                overlay.EarlyBy = (source - from) / speed;
            }
            else if (overlay is { Ready: true, Running: false })
            {
                // Started early by what it was readied ahead, plus what a
                // start has been learned to cost.
                if (start - at <= overlay.EarlyBy + _overlayLatency)
                {
                    clip.RunOverlay(slot, true);
                    overlay.Running = true;
                    overlay.Learning = 1;
                    overlay.CheckedAt = now;
                    overlay.SoughtAt = double.NaN;
                }
            }
        }
    }

    // A clip is readied on a worker: the decoding can take more than a
    // slice. What comes up is put into the player on the page's own thread
    // when it is done.
    void ReadyOverlay(int slot, double source, double speed)
    {
        Player? player = _player;
        if (player == null || !player.IsOpen) return;
        Overlay overlay = _overlays[slot];
        // Levels and volume are reset to values that never match, so the first HearTheOverlay
        // sends them all.
        overlay.Readying = true;
        overlay.Ready = false;
        overlay.Running = false;
        overlay.ReadyAt = source;
        overlay.Levels = [];
        overlay.Volume = -1;
        _ = Task.Run(() => player.ReadyOverlay(slot, source, speed)).ContinueWith(task =>
            Dispatcher.UIThread.Post(() =>
            {
                overlay.Readying = false;
                // A page that went while this was being read must not keep a
                // clip that belongs to the old one.
                if (_player != player || _overlays[slot] != overlay) return;
                // A worker that throws counts as a failure, the same as one that returns false.
                overlay.Ready = task.IsCompletedSuccessfully && task.Result;
                overlay.Failed = !overlay.Ready;
                overlay.SoughtAt = source;
                OverlaysReadiedForTest++;
                _redraw = true;
            }));
    }

    // The piece's loudness in the content, levels and all, handed to the
    // clip only when it moves.
    void HearTheOverlay(int slot, Timeline.LaidShown one)
    {
        Player? clip = _player;
        if (clip == null || !clip.IsOpen) return;
        Overlay overlay = _overlays[slot];
        var lanes = _timeline.LaneCount;
        // A change in lane count starts the levels over at -1, so every lane is sent again.
        if (overlay.Levels.Length != lanes)
            overlay.Levels = Enumerable.Repeat(-1f, lanes).ToArray();
        int[] tracks = PlayerTracks();
        for (int lane = 0; lane < lanes; lane++)
        {
            // Each timeline lane is sent to the player track at the same index in PlayerTracks.
            var level = (float)one.LevelOf(lane);
            if (Math.Abs(overlay.Levels[lane] - level) > 1e-6f)
            {
                clip.SetOverlayLevel(slot, tracks[lane], level);
                overlay.Levels[lane] = level;
            }
        }

        var loudness = one.Sound;
        if (Math.Abs(overlay.Volume - loudness) > 0.002)
        {
            clip.SetOverlayVolume(slot, loudness);
            overlay.Volume = loudness;
        }
    }

    void ForgetOverlays()
    {
        for (int slot = 0; slot < _overlays.Length; slot++) _overlays[slot] = new Overlay();
        // Clearing the clock keeps a reopened page from seeing a false skip against the old
        // playhead.
        _laidClockAt = double.NaN;
    }

    // How many preview layers have been readied, for the tests.
    public int OverlaysReadiedForTest { get; private set; }

    // How many times a running layer was sought back into step, for the tests.
    public int OverlaySeeksForTest { get; private set; }

    ClipPresses? PressesOf(int clip)
    {
        // Clip 0 is the open clip; other numbers are clips added to a join, looked up by number
        // and null if not read.
        if (clip != 0) return _morePresses.GetValueOrDefault(clip);
        return _presses;
    }

    OverlaySettings? OverlaySettingsFor(string clip)
    {
        var settings = _recentSettings;
        if (settings == null) return null;
        if (!_overlaySettings.TryGetValue(clip, out var found))
        {
            // Settings are worked out once for each clip and cached until ReadPresses clears the
            // cache.
            found = new OverlayChoices(settings).SettingsFor(clip, Places);
            _overlaySettings[clip] = found;
        }
        return found;
    }

    // The presses recorded with the clip are read on a worker and kept only
    // if the same clip is still open when they come back.
    void ReadPresses(ClipInfo info)
    {
        _presses?.Dispose();
        _presses = null;
        _pressesFound = ClipPresses.Found.None;
        ForgetMorePresses();
        _overlaySettings.Clear();
        ShowInputsKey();
        // Held stretches are kept when the same clip is read again, so the track does not flash
        // empty while it reloads; a still image always clears them.
        if (!string.Equals(_heldFor, _path, StringComparison.OrdinalIgnoreCase) || info.Still)
        {
            _clipsHeld.Clear();
            _heldFor = _path;
            ShowTheTrack();
        }
        OverlaySettingsChanged();
        if (info.Still) return;

        var path = _path;
        var ticket = _opening;
        var settings = OverlaySettingsFor(path);
        Task.Run(() =>
        {
            var presses = ClipPresses.Open(path, out var found);
            return (presses, found, HeldOf(presses, settings));
        }).ContinueWith(task =>
        {
            if (task.Status != TaskStatus.RanToCompletion) return;
            var (presses, found, held) = task.Result;
            // The opening ticket and path both have to match; a stale result is disposed, since
            // nothing else owns it.
            if (ticket != _opening || !string.Equals(path, _path, StringComparison.OrdinalIgnoreCase) || _player == null)
            {
                presses?.Dispose();
                return;
            }
            _presses?.Dispose();
            _presses = presses;
            _pressesFound = found;
            KeepHeld(0, held);
            ShowInputsKey();
            ShowTheInputs(_timeline.Position);
            ArrangePressesAgain();
        }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());

        if (_together is { } together && IsTheJoin(_path))
        {
            ReadMorePresses(Enumerable.Range(1, together.Paths.Count - 1).ToList());
        }
    }

    static (int, IReadOnlyList<InputStretch>)? HeldOf(ClipPresses? presses, OverlaySettings? settings)
    {
        if (presses == null) return null;
        // Without settings, device 0 is used.
        var device = settings is { } chosen ? presses.LookOf(chosen).Device : 0;
        return (device, presses.Stretches(device));
    }

    /// <summary>Reads the key presses of the other clips of a join, off the UI thread; each is kept by its
    /// clip while the same file is still open, and the strip and the picture follow.</summary>
    void ReadMorePresses(IReadOnlyList<int> clips)
    {
        if (_together is not { } together || _still) return;
        var path = _path;
        var ticket = _opening;
        foreach (int clip in clips.Where(clip => clip > 0 && clip < together.Paths.Count))
        {
            var file = together.Paths[clip];
            var settings = OverlaySettingsFor(file);
            Task.Run(() =>
            {
                var presses = ClipPresses.Open(file, out _);
                return (presses, HeldOf(presses, settings));
            }).ContinueWith(task =>
            {
                if (task.Status != TaskStatus.RanToCompletion) return;
                var (presses, held) = task.Result;
                // A read for a file no longer open is let go, since nothing else owns it.
                if (ticket != _opening || !string.Equals(path, _path, StringComparison.OrdinalIgnoreCase))
                {
                    presses?.Dispose();
                    return;
                }
                if (_morePresses.Remove(clip, out var was)) was.Dispose();
                if (presses is not null) _morePresses[clip] = presses;
                KeepHeld(clip, held);
                ShowTheInputs(_timeline.Position);
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }

    void KeepHeld(int clip, (int, IReadOnlyList<InputStretch>)? held)
    {
        if (held is { } kept)
        {
            _clipsHeld[clip] = kept;
        }
        else
        {
            _clipsHeld.Remove(clip);
        }
        ShowTheTrack();
    }

    // The held stretches of every clip on the page, moved to where each clip
    // sits on the timeline and cut to its length.
    void ShowTheTrack()
    {
        var onThePage = OnThePage();
        var together = _together is { } joined && IsTheJoin(_path) ? joined : null;
        List<InputStretch>? stretches = null;
        for (var clip = 0; clip < onThePage.Count; clip++)
        {
            if (!_clipsHeld.TryGetValue(clip, out var held)) continue;
            // A clip not in the join starts at 0 with no shift and no end; a negative start leaves
            // the clip off the track.
            var start = together == null ? 0 : together.Starts.ElementAtOrDefault(clip);
            if (start < 0) continue;
            // A stretch recorded at 3 s in a clip that starts at 10 s on the timeline, read from 2
            // s, moves to 11 s.
            var shift = start - (together == null ? 0 : together.Froms.ElementAtOrDefault(clip));
            var length = together == null ? 0 : together.Lengths.ElementAtOrDefault(clip);
            var end = length > 0 ? start + length : double.PositiveInfinity;
            stretches ??= new List<InputStretch>();
            foreach (var stretch in held.Item2)
            {
                var from = Math.Max(stretch.From + shift, start);
                var to = Math.Min(stretch.To + shift, end);
                if (to > from)
                {
                    stretches.Add(stretch with { From = from, To = to });
                }
            }
        }
        // Null, not an empty list, is sent when no clip has held stretches.
        _timeline.SetInputs(stretches);
    }
}
