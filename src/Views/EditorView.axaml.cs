using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>Play a recording back, and cut it: watcher·clips·editor, in one place.</summary>
public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
{
    public bool SpareForTest { get; set; }
    public int JoinsTakenForTest { get; private set; }
    public int JoinsSoughtForTest { get; private set; }
    /// <summary>The far-end anchor of the spare decode — when the task that did it ran, and when
    /// its frame came in. Process timestamps, comparable with the tick a test saved before.</summary>
    private long SpareRanAtForTest { get; set; }
    private long SpareTakenAtForTest { get; set; }
    private string JoinStateForTest { get; set; }

    // The second decode that carries the next clip in, while the first still shows through it.
    // _spareIn is where that picture comes from, in source time, so moving the clip's start
    // clears it; _spareAt is where the spare reads from. _spareReady says the spare can run -
    // until then there is nothing to mix under the clip. ClipStartAt(in) is the start of the
    // joined recording holding that source - zero unless the edit joins several recordings.
    private double ClipStartAt(double source)
    {
        EditorView.Together? links = _together;
        if (links is null || !IsTheJoin(_path)) return 0;
        double start = 0;
        var starts = links.Starts;
        foreach (double each in starts)
            if (each >= 0 && each <= source + 0.0005) start = each;
        return start;
    }
    private void KeepTheSpareReady(double now)
    {
        Player? player = _player;
        int next = _playing + 1;
        double at;
        if (player is null || next <= 0 || next >= _timeline.PieceCount || !SpareForTest || !_timeline.IsVideo(next))
            return;
        Timeline.Clip clip = _timeline.Clips[next];
        if (clip.At > _timeline.EndOf(_playing) + _timeline.FrameSeconds / 2) return;

        double start = Math.Min(clip.At, _timeline.EndOf(_playing));
        // How far ahead of the edit the spare starts reading: a fifth of a second, or less where
        // the clip opens right at the start of its recording.
        double reach = Math.Min(0.2, (clip.In - ClipStartAt(clip.In)) / clip.Speed);
        // A spare read for an older start or speed reads the wrong source, so it is dropped and
        // asked for again below.
        if (_spareFor == next && (clip.In != _spareIn || clip.Speed != _spareSpeed))
            ForgetSpare();
        // Asked at most once at a time, and only from a second and a half before the edit; a spare
        // already asked for this clip is never asked twice.
        if (_spareFor != next && !_spareBusy && now >= start - 1.5)
        {
            // Where the clock will be once the open and the seek behind it have had their time:
            // if it has already passed the edit, read it from there, and if it has reached the
            // tail, there is nothing left that needs reading.
            double caughtUp = now + SpareCatchUp();
            bool overHere = caughtUp > start - reach;
            double holding = overHere ? caughtUp : start - reach;
            // Once the catch-up reaches within half a frame of the outgoing piece's end, there is
            // no spare left worth reading.
            if (overHere && holding >= _timeline.EndOf(_playing) - _timeline.FrameSeconds / 2) return;
            // Edit time turns into source time through the clip's speed: with In at 10, At at 20,
            // speed 2 and holding at 20.8, the spare reads from 11.6.
            at = clip.In + (holding - clip.At) * clip.Speed;
            _spareFor = next; _spareIn = clip.In; _spareAt = at;
            _spareEditAt = holding; _spareSpeed = clip.Speed; _spareReady = false; _spareRunning = false; _spareBusy = true;
            // Each ask takes a fresh number, so a reply that comes back after a newer ask or after
            // ForgetSpare finds its number stale and does nothing.
            int ask = ++_spareAsked;
            Stopwatch clock = Stopwatch.StartNew();
            Task.Run(() => player.ReadySpare(at, clip.Speed)).ContinueWith(task => Dispatcher.UIThread.Post(() =>
            {
                _spareBusy = false;
                _spareTook = clock.Elapsed.TotalSeconds;
                // The busy flag is cleared before this check, so a stale reply still frees the
                // next ask.
                if (ask != _spareAsked || player != _player) return;
                if (PlayingNow && _timeline.Position > _spareEditAt + Math.Max(_timeline.FrameSeconds, 0.03))
                {
                    // The clock went past the edit while the decode ran: this spare is too late.
                    // Throw it away so the next call asks from where the clock is now.
                    ForgetSpare();
                    SpareLateForTest++;
                    return;
                }
                // A faulted or cancelled read leaves the spare not ready; the task's result is
                // only read once it completed.
                _spareReady = task?.IsCompletedSuccessfully == true && task.Result;
                HearTheSpare();
            }), TaskScheduler.Default);
        }
        if (!_spareReady || _spareFor != next) return;
        // The spare starts running only once the clock reaches the edit time it was read for, so
        // its first frame lines up with the cut.
        if (!_spareRunning && now >= _spareEditAt)
        {
            _spareRunning = true; player.RunSpare();
            SpareRanAtForTest = Stopwatch.GetTimestamp();
        }
        if (clip.Fade > 0 && now >= start && _spareRunning)
        {
            // The mix climbs from 0 at the start of the fade to 1 at its end: a 0.5 second fade is
            // half mixed at 0.25 seconds in.
            _spareMixed = Math.Clamp((now - start) / clip.Fade, 0, 1);
            player.MixSpare(_spareMixed);
        }
    }

    // Paused, nothing else runs the spare: a seek into the fade between two clips would show only
    // the first one. When the paused timeline lands inside the next clip's fade, ready the spare
    // decode and mix on it - the same path playback takes, run here so the blend shows before playing.
    private void ShowThePausedBlend()
    {
        Player? player = _player;
        if (player is null || Reviewing || _still || PlayingNow || _scrubbing || !SpareForTest || _spareBusy || _pendingOpen != 0) return;
        double position = _timeline.Position;
        int next = _playing + 1;
        if (_playing < 0 || next >= _timeline.PieceCount || !_timeline.IsVideo(_playing) || !_timeline.IsVideo(next)) return;
        Timeline.Clip clip = _timeline.Clips[next];
        double end = _timeline.EndOf(_playing), start = Math.Min(clip.At, end);
        // Only inside the fade and before the last half frame of the outgoing piece; before
        // clip.At the incoming clip has no source to read.
        if (clip.Fade <= 0 || position < start || position >= end - _timeline.FrameSeconds / 2 || position < clip.At) return;
        if (_spareFor == next && _spareReady && _spareRunning) return;   // the mix below owns the frames

        double source = clip.In + (position - clip.At) * clip.Speed;     // where the incoming clip reads at now
        double second = Math.Clamp((position - start) / clip.Fade, 0, 1);
        // A spare already ready within half a frame of the wanted source only needs its mix moved,
        // not a new decode.
        if (_spareFor == next && _spareReady && Math.Abs(_spareAt - source) < _timeline.FrameSeconds / 2)
        {
            // A mix within a ten-thousandth of what is shown is left alone, so resting on one spot
            // does not redraw.
            if (Math.Abs(second - _spareMixed) > 1e-4)
            {
                _spareMixed = second; player.MixSpare(second);
                _listsDue = true; _redraw = true;
            }
            return;
        }
        long now = Environment.TickCount64;
        // At most one ask per 150 ms, and never again for the source a file just refused, so a
        // seek held on a bad frame does not ask over and over.
        if (now - _pausedBlendAt < 150 || Math.Abs(source - _pausedBlendRefused) < _timeline.FrameSeconds / 2) return;
        _pausedBlendAt = now;
        // The old mix is cleared first so the previous spare does not show through while the new
        // one decodes.
        if (_spareMixed > 0) { _spareMixed = 0; player.MixSpare(0); }
        _spareFor = next; _spareIn = clip.In; _spareAt = source;
        _spareEditAt = position; _spareSpeed = clip.Speed; _spareReady = false; _spareRunning = false; _spareBusy = true;
        int ask = ++_spareAsked;
        Task.Run(() => player.ReadySpare(source, clip.Speed)).ContinueWith(task => Dispatcher.UIThread.Post(() =>
        {
            _spareBusy = false;
            if (ask != _spareAsked || player != _player) return;
            if (PlayingNow || task?.IsCompletedSuccessfully != true || !task.Result)
            {
                // Started playing, or the file will not give up the frame: stop asking.
                _spareFor = -1; _pausedBlendRefused = PlayingNow ? double.NaN : source;
                return;
            }
            _spareReady = true;
            HearTheSpare();
            // The mix is taken from the position when the decode ends, not when it was asked,
            // since the timeline may have moved since.
            _spareMixed = Math.Clamp((_timeline.Position - start) / clip.Fade, 0, 1);
            player.MixSpare(_spareMixed);
            PausedBlendsForTest++;
            _listsDue = true;
            _redraw = true;
        }), TaskScheduler.Default);
    }

    public int PausedBlendsForTest { get; private set; }

    /// <summary>How long the open-and-seek behind a start time takes, learned from the last one.</summary>
    private double SpareCatchUp() => _spareTook > 0 ? Math.Clamp(_spareTook * 1.5 + 0.05, 0.15, 1) : 0.3;
    public int SpareLateForTest { get; private set; }
    private void ForgetSpare()
    {
        // Bumping the ask number makes any read still on its way come back stale.
        _spareFor = -1; _spareReady = false; _spareRunning = false; _spareAsked++;
        _spareMixed = 0;
        _listsDue = true;
        _player?.MixSpare(0);
    }

    private void ShowTheFade(double at)
    {
        double dark = Reviewing || _still ? 0 : _timeline.DarknessAt(at);
        // Small changes wait, but the last step back to no darkness at all is always taken.
        if (Math.Abs(dark - _dark) < 0.002 && (dark > 0 || _dark == 0)) return;
        _dark = dark;
        DarknessForTest = dark;
        _player?.Fade(dark);
        _redraw = true;
    }

    private double DarknessForTest { get; set; }

    private bool ShowThePictures(double at)
    {
        // The picture checks use the shown moment, not the moment passed in.
        at = Shown(at);
        if (Reviewing || _still) return false;
        // With the storyline hidden there are no pictures over it.
        IReadOnlyList<(string Path, double Opacity)> pictures = _timeline.StorylineHidden ? [] : _timeline.PicturesAt(at);
        // Nothing over this moment while crossing into the piece: what is shown stays.
        if (pictures.Count == 0 && Crossing && _playing >= 0 && at >= _timeline.StartOf(_playing) - 0.0005 &&
            _picturesShown.Any(one => one.Opacity > 0)) return true;   // the take that is still shown
        // Two screens, for the last two pictures at this moment.
        int from = Math.Max(0, pictures.Count - 2);
        for (int screen = 0; screen < 2; screen++)
        {
            string? found = from + screen < pictures.Count ? pictures[from + screen].Path : null;
            double opacity = from + screen < pictures.Count ? pictures[from + screen].Opacity : 0;
            if (found is not null && _unreadable.Contains(found)) { found = null; opacity = 0; }
            (string? Path, double Opacity) old = _picturesShown[screen];
            // A screen is only told again when its file changes or its opacity moves by more than
            // 0.002.
            if (!string.Equals(found, old.Path, StringComparison.Ordinal) || Math.Abs(opacity - old.Opacity) > 0.002)
            {
                Player? player = _player;
                if (player is { IsOpen: true } && !player.Picture(screen, opacity > 0 ? found : null, opacity))
                {
                    // Not a picture the player can show: it is never asked for again.
                    if (opacity > 0 && found is not null) { _unreadable.Add(found); found = null; opacity = 0; }
                }
                // A screen at zero opacity keeps no path, so the same file coming back later is
                // sent again.
                _picturesShown[screen] = (opacity > 0 ? found : null, opacity > 0 ? opacity : 0);
            }
        }
        float level = GainUnder(pictures);
        if (Math.Abs(level - _pictureGain) > 0.002)
        {
            _pictureGain = level;
            // While crossing, the sound is left to the crossing; it picks up the new gain later.
            if (!Crossing) HearThePiece(false);
        }
        return _picturesShown.Any(one => one.Opacity > 0);
    }

    private static float GainUnder(IReadOnlyList<(string Path, double Opacity)> pictures) =>
        // The sound under the pictures follows a quarter cosine of the strongest one's opacity:
        // full with none shown, silent under an opaque one.
        (float)Math.Cos((pictures.Count == 0 ? 0 : pictures.Max(one => one.Opacity)) * Math.PI / 2);

    private void OpenAgain(bool play)
    {
        if (_info is not { } info) return;
        string path = _path!;
        string source = _original ?? path;                       // joined takes share one preview's cache
        double at = _resumeAt;
        Task<((double, double, double, double), WebcamLook)?>? webcam = _webcamRead is { Status: TaskStatus.RanToCompletion } read ? read : null;
        ShowWaiting(Language.Of("Opening"));
        // The ticket marks this open; any open started later makes this one's result be thrown
        // away.
        int ticket = _pendingOpen = ++_opening; _resumeOpen = ticket;
        // Ask the system which adapter displays the screen.
        AdapterAsync();
        // The adapter is read straight after AdapterAsync is started, so this open may use the one
        // already known.
        ulong adapter = _adapter;
        string? output = _playbackDevice;
        Task.Run(() =>
        {
            bool decodes = info.Still || Clips.CanDecode(info.Codec);
            string trouble = "";
            Player? player = decodes ? OpenPlayer(source, adapter, output, out trouble) : null;
            return (decodes, player, trouble);
        }).ContinueWith(task => Dispatcher.UIThread.Post(() =>
        {
            // The pending mark is cleared only if no later open has taken it over.
            if (_pendingOpen == ticket) _pendingOpen = 0;
            (bool decodes, Player? player, string trouble) = task.IsCompletedSuccessfully ? task.Result : (false, null, "");
            // A later open, or another file, took over: this player is not needed.
            if (ticket != _opening || _path != path) { player?.Dispose(); return; }
            if (_putDown) { player?.Dispose(); Park(); return; }
            if (OpenTheStepOwed(player)) { return; }
            if (!task.IsCompletedSuccessfully) CouldNotOpen(path, task.Exception?.GetBaseException());
            else
            {
                Attach(info, decodes, player, trouble, webcam);
                if (_player is not null)
                {
                    if (!Reviewing) { _playing = PieceFor(at); HearThePiece(true); PlayAtThePiecesSpeed(at); }
                    ShowTheWebcam(at);
                    // The player is placed at the file time for the edit moment before playing is
                    // resumed.
                    _player.Seek(FileTime(at)); _placedAt = at;
                    _timeline.Position = at; _seekbar.Position = at; ShowClock(at);
                    if (play && VisualRoot is not null) PlayOn();
                    ShowPlayState();
                    // A still asked to open for editing goes straight into the edit.
                    if (_editOnOpen && info.Still) { _editOnOpen = false; EnterEdit(); }
                    ReadAhead();
                }
            }
        }), TaskScheduler.Default);
    }

    private void PlayBackward()
    {
        if (_player is null || _still) return;
        if (PlayingNow) { PauseAll(); ShowPlayState(); }
        // Each press doubles the backward speed, 1, 2, 4 then 8, and holds at 8.
        _backwards = _backwards <= 0 ? 1 : Math.Min(_backwards * 2, 8);
        _backwardsAt = DateTime.UtcNow;
        _scrubbing = true;
        if (_backwardsTimer is null)
        {
            _backwardsTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
            _backwardsTimer.Tick += (_, _) =>
            {
                DateTime now = DateTime.UtcNow;
                // The step follows wall time since the last tick, so a late timer does not slow
                // the rewind: 45 ms at 4x steps back 0.18 seconds.
                double step = (now - _backwardsAt).TotalSeconds * _backwards;
                double at = Math.Max(PageStart, _timeline.Position - step);
                _backwardsAt = now;
                Scrub(at);
                // Rewinding stops by itself at the start of the page.
                if (at <= PageStart) StopBackward();
            };
        }
        _backwardsTimer.Start();
    }

    private void StopBackward()
    {
        // Nothing to stop when not rewinding; this keeps the Seek below from running on every
        // call.
        if (_backwards <= 0) return;
        _backwards = 0;
        _backwardsTimer?.Stop();
        _scrubbing = false;
        // Rewinding only scrubbed; the seek at the end places the player exactly where it stopped.
        Seek(_timeline.Position);
    }

    /// <summary>Stop shuttling - the one place stopping is done, from the button or from an arrow key.</summary>
    
    private void StopShuttle()
    {
        StopBackward();
        if (PlayingNow) { PauseAll(); ShowPlayState(); }
    }

    private void PlayForward()
    {
        StopBackward();
        if (_player is not null && !PlayingNow) TogglePlay();
    }

    private void TogglePlay()
    {
        Wake();
        if (_player is null) return;
        StopBackward();
        if (PlayingNow)
        {
            PauseAll();
        }
        else
        {
            double at = Reviewing ? _player.Time : _timeline.Position;
            // Playing from the last frame or past the end starts over from the page start.
            if (at >= StopsAt() - _timeline.FrameSeconds || _player.Ended) { at = PageStart; Seek(at); }
            PlayAtThePiecesSpeed(at);
            PlayOn();
        }
        ShowPlayState();
    }

    private double StopsAt() => PageLength;

    /// <summary>Where the Home and End keys put the index at, in editor time - the page's own
    /// ends, end to end, because the timeline stops at the blue handle and nothing past it shows.</summary>
    private double PageLength => Reviewing ? _timeline.Duration : _timeline.ContentEnd;
    private double PageStart => 0;

    /// <summary>Which version shows the frame at a moment of the edit - a handover belongs
    /// to the incoming version, and where nothing overlaps it is the one most recently timed.</summary>
    private int PieceFor(double at)
    {
        int showing = _timeline.VideoFrom(at);
        if (showing >= 0) return showing;
        // Between pieces the last video piece in the list is used; -1 when there is none.
        for (int i = _timeline.PieceCount - 1; i >= 0; i--) if (_timeline.IsVideo(i)) return i;
        return -1;
    }

    private double FileTime(double at) => Reviewing ? at : _timeline.SourceAt(at);

    /// <summary>Where the edit shows a moment of the file, held inside the piece that is playing.</summary>
    private double EditTimeOf(double file)
    {
        if (_playing < 0 || _playing >= _timeline.PieceCount)
        {
            _playing = PieceFor(_timeline.Position);
            HearThePiece(false);
        }
        // Held inside the playing piece, so a frame just past its end does not move the clock into
        // the next one.
        return Math.Clamp(_timeline.OutputOf(_playing, file), _timeline.StartOf(_playing), _timeline.EndOf(_playing));
    }

    // Scrubbing reads the frame under the handle and says nothing stronger: committing is at
    // the gesture's end, so jittering and changing a beat later cost nothing past one decode.

    private void OnScrubbing(bool scrubbing)
    {
        _scrubbing = scrubbing;
        // A peek pending when the gesture ends is put right by a full seek to the clock.
        if (!scrubbing && !double.IsNaN(_peekAt)) Seek(_timeline.Position);
        if (scrubbing)
        {
            _wasPlayingBeforeScrub = PlayingNow;
            PauseAll();
        }
        else if (_wasPlayingBeforeScrub)
        {
            _wasPlayingBeforeScrub = false;
            PlayOn();
            ShowPlayState();
        }
    }

    private void Seek(double seconds)
    {
        Wake();
        bool wasPlaying = !Reviewing && PlayingNow;
        // A seek ends any crossing, landing or peek in progress.
        _crossingFrom = double.NaN; _landedAt = -1; _placedAt = seconds; _peekAt = double.NaN;
        // The spare was read for the old place; it is dropped here.
        if (!Reviewing) { _playing = PieceFor(seconds); HearThePiece(false); ForgetSpare(); PlayAtThePiecesSpeed(seconds); }
        ShowTheWebcam(seconds);
        // Reviewing the source has no cuts: the clip's own picture from its own file.
        _player?.Seek(FileTime(seconds));
        _timeline.Position = seconds;
        _seekbar.Position = seconds;
        ShowClock(seconds);
        ShowPieceKeys();
        if (wasPlaying) PlayOn();
    }

    private void Scrub(double seconds)
    {
        Wake();
        _placedAt = seconds;
        _peekAt = double.NaN;
        _timeline.Position = seconds;
        _seekbar.Position = seconds;
        if (!Reviewing)
        {
            // While an edge is held, the frame comes from the piece whose edge it is, if that
            // piece is video.
            _playing = _timeline.IsVideo(_timeline.EdgeHeld) ? _timeline.EdgeHeld : PieceFor(seconds);
            HearThePiece(false); ForgetSpare();
        }
        ShowClock(seconds);
        ShowPieceKeys();
        if (_player == null) return;
        DateTime now = DateTime.UtcNow;
        // Fast seeks are at most one per 60 ms; the clock and the bar still follow every move.
        if ((now - _lastScrubSeek).TotalMilliseconds < 60) return;
        _lastScrubSeek = now;
        _player.SeekFast(Reviewing ? seconds : _timeline.SourceOf(_playing, seconds));
    }

    /// <summary>Where the index is showing: the peeked time while one is up, the page
    /// clock the rest of the time.</summary>
    private double ShownMoment => double.IsNaN(_peekAt) ? _timeline.Position : _peekAt;

    /// <summary>The picture at a moment without moving the clock: only a fast seek, the
    /// timeline and the seek bar stay where they are.</summary>
    private void Peek(double seconds)
    {
        Wake();
        _peekAt = seconds;
        _listsDue = true;
        if (!Reviewing)
        {
            _playing = _timeline.IsVideo(_timeline.EdgeHeld) ? _timeline.EdgeHeld : PieceFor(seconds);
            HearThePiece(false);
            ForgetSpare();
        }
        PeeksForTest++;
        if (_player is null) return;
        DateTime now = DateTime.UtcNow;
        // This shares the 60 ms limit with Scrub, so peeks and scrubs together never seek faster
        // than that.
        if ((now - _lastScrubSeek).TotalMilliseconds < 60) return;
        _lastScrubSeek = now;
        _player.SeekFast(Reviewing ? seconds : _timeline.SourceOf(_playing, seconds));
    }
    public int PeeksForTest { get; private set; }

    private void Stop()
    {
        PauseAll();
        Seek(PageStart);
        ShowPlayState();
    }

    private double JumpedForTest { get; set; }

    private void Jump(double seconds)
    {
        JumpedForTest = seconds;
        if (_player is null) return;
        // Held between zero and the end of the page.
        Seek(Math.Clamp(_timeline.Position + seconds, 0, PageLength));
        Focus(NavigationMethod.Unspecified);   // keep Space and the rest working after a click
    }

    /// <summary>The labels the editor's speed menu shows, one per rate.</summary>
    public static string[] SpeedLabels() =>
        Speeds.Select(rate => rate.ToString("0.##", Language.Numbers) + "x").ToArray();

    private void ChooseSpeed()
    {
        int chosen = _speed?.SelectedIndex ?? -1;
        if (chosen >= 0 && chosen < Speeds.Length) _player?.SetRate(Speeds[chosen]);
    }
}
