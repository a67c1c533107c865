/*
 * Opens a clip or picture in the editor and carries the moment shown to and from another page.
 * Show resets the per-file state, takes a matching opening read ahead or starts OpenFile on a
 * worker thread, and Land hands the result to Landed or CouldNotOpen on the window's thread.
 * Counters taken at the start of Show let later callbacks tell that a newer Show has begun.
 * Openings read ahead sit in _ahead, keyed by path, write stamp, adapter and audio device; any
 * that are dropped have their player disposed once the opening finishes. ThisMoment and
 * CarryOnFrom convert times between a single file and a join of several clips, and the rest sizes
 * the film row and the title tab.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
{
    private void GoAcross()
    {
        // Nothing is sent when no handler is attached; the moment is built at the time of the
        // request.
        OtherPageRequested?.Invoke(ThisMoment());
    }

    /// <summary>What the share dialog is told about the clip on the player. There is nothing to
    /// tell without a file, or for a picture.</summary>
    private ClipFacts? ShareFacts()
    {
        // A missing file, missing info or a picture all give null; the next-to-last flag is true
        // when the clip has no audio tracks.
        if (!HasFile || _info is not { } i || i.Still) return null;
        return new(i.Duration.TotalSeconds, i.FileBytes, true, i.Width, i.Height, i.Fps, i.CodecToken,
                   i.Hdr, i.TenBit, Encodable, i.AudioTracks == 0,
                   CanEncode && HasWebcam && WebcamShown);
    }

    /// <summary>The moment shown right now, as another page would open it. In a join that is the
    /// clip on screen and how far into it the player stands; otherwise this file and its own time.
    /// Without an open clip, or on a picture, only the path is told.</summary>
    private Opening ThisMoment()
    {
        // stilling is true only for a clip with known info that is not a picture; At and Playing
        // are filled in only then.
        var stilling = _info is not null && !_still;
        var armed = PlayingNow;
        // When paused within 1.5 frames of where a step landed, the landed time is reported
        // instead of the playhead. At 30 fps the tolerance is about 0.05 s, so with _landedAt
        // 12.00 and the position at 12.04, 12.00 is used.
        var settled = !armed && _landedAt >= 0 && Math.Abs(_landedAt - _timeline.Position) <= _timeline.FrameSeconds * 1.5;
        // The join branch needs more than one path, the join to be the open file, and the current
        // clip index to be in range.
        if (_together is { } whole && whole.Paths is { Count: > 1 } && IsTheJoin(_path)
                                   && _currentClip < whole.Paths.Count)
        {
            var here = stilling ? _timeline.ShownSourceAt(settled ? _landedAt : _timeline.Position)
                                : double.NaN;
            // A time that maps into a different clip gives 0. The 0.0005 nudge counts a time on a
            // boundary toward the clip that starts there. Otherwise, with Starts[1]=40, Froms[1]=5
            // and here=52, the time in clip 1 is 17.
            var at = double.IsNaN(here) || ClipIndexAt(here + 0.0005) != _currentClip
                ? 0d
                : here - whole.Starts[_currentClip] + whole.Froms[_currentClip];
            // The other page gets the clip's own path rather than the join, with the time clamped
            // at 0.
            return new(whole.Paths[_currentClip], _order)
            {
                At = stilling ? Math.Max(0, at) : null,
                Playing = stilling ? armed : null,
            };
        }
        // FileTime turns the timeline position into the file's own time.
        return new(_path, _order)
        {
            At = stilling ? FileTime(settled ? _landedAt : _timeline.Position) : null,
            Playing = stilling ? armed : null,
        };
    }

    /// <summary>Takes over the range, the moment and the play state another page was at.</summary>
    public void CarryOnFrom(Opening opening)
    {
        // A picture takes over neither the range nor the time.
        if (_still) return;
        // The range is marked now if the clip is already in, otherwise kept until
        // MarkRangeOnArrival runs; it is ignored while reviewing.
        if (!Reviewing && opening.Range is { } r) { _rangeOnArrival = r; if (_info is not null) MarkRangeOnArrival(); }
        // Without a time, the play state is not taken over either.
        if (opening.At is not { } at) return;
        if (!Reviewing)
        {
            var together = _together;
            if (together is not null && IsTheJoin(_path))
            {
                // Into the join: the clip is found by its path, and the time put where it sits in the whole.
                int into = Enumerable.Range(0, together.Paths.Count)
                    .FirstOrDefault(i => string.Equals(together.Paths[i], opening.Path,
                                                       StringComparison.OrdinalIgnoreCase), -1);
                // This is the inverse of ThisMoment: a time of 17 in a clip with start 40 and from
                // 5 becomes 52 in the whole. When no path matches, the time is kept unchanged.
                if (into >= 0) at = together.Starts[into] + at - together.Froms[into];
            }
        }
        // While reviewing, the time is only clamped to the duration; otherwise it becomes edit
        // time. Before info arrives, the raw time is stored.
        if (_info is not null) at = Reviewing ? Math.Min(at, _timeline.Duration) : _timeline.EditTimeAt(at);
        _resumeAt = at;
        _playOnArrival = opening.Playing;
        // Until the clip is in, _resumeAt and _playOnArrival wait to be applied at landing.
        if (_info is null) return;
        Seek(at);
        if (_player is not null)
        {
            // A null Playing leaves the play state as it is; the arrival flag is cleared because
            // it has now been applied.
            if (opening.Playing == true) PlayOn(); else if (opening.Playing == false) PauseAll();
            _playOnArrival = null;
            ShowPlayState();
        }
    }

    /// <summary>Marks the range an opening asked for once the clip is in — in edit time when the
    /// timeline has pieces cut out.</summary>
    private void MarkRangeOnArrival()
    {
        if (_rangeOnArrival is not { } range) return;
        var (through, until) = range;
        // It is cleared before SetRange so the range is applied only once.
        _rangeOnArrival = null;
        _timeline.SetRange(_timeline.PieceCount > 0
            ? (_timeline.EditTimeAt(through), _timeline.EditTimeAt(until))
            : (through, until));
    }

    /// <summary>A span of at least one second and at most <paramref name="limit"/> less one, from
    /// <paramref name="at"/> on, kept inside the clip.</summary>
    public static (double From, double To) RangeFor(double at, double length, double limit)
    {
        // With length 120, limit 30 and at 100, span is 29, from is clamped to 91, and the result
        // is (91, 120). With length 10 and limit 30, span is 10, so any at gives (0, 10).
        double span = Math.Max(1, Math.Min(length, limit - 1));
        var from = Math.Clamp(at, 0, Math.Max(0, length - span));
        return (from, from + span);
    }

    public bool Outdated
    {
        get
        {
            // With no info or an unknown size there is nothing to compare, so the answer is false.
            if (_info is not { } info || info.FileBytes <= 0) return false;
            try
            {
                var file = new FileInfo(_path);
                // Only the length is compared with what was probed; a missing file or any error
                // reading it counts as not outdated.
                return file.Exists && file.Length != info.FileBytes;
            }
            catch (Exception) { return false; }
        }
    }

    /// <summary>Brings up a clip and marks it to be edited once it is open.</summary>
    public void ShowToEdit(Opening opening)
    {
        Show(opening);
        // The flag is set after Show, because Show clears _editOnOpen.
        _editOnOpen = true;
    }

    public void Show(string path)
    {
        PutDownKept();
        _stepOwed = null;
        _ledTo = _ledFrom = -1;
        _rangeOnArrival = null;
        // _openInstead and _quietOpen apply to one Show only: each is read and cleared here.
        var openInstead = _openInstead; _openInstead = null;
        var quiet = _quietOpen; _quietOpen = false;
        if (openInstead is null) _stepBackOnEdit = false;
        // A read-ahead is taken only when the path itself will be opened; with openInstead, the
        // source differs.
        var taken = openInstead is null ? TakeAhead(path) : null;
        LetGoOfEdit();
        _keepAhead = true;
        // _keepAhead, _holdLeaving and _holdClip are set only for the Close call and reset right
        // after it.
        _holdLeaving = !_dropping && taken is { Opening.IsCompletedSuccessfully: true };
        _holdClip = !_dropping && Reviewing && Filling && !_still && !_blank
                    && _player is not null && _showingPicture && FileKinds.IsVideo(path);
        Close();
        _keepAhead = _holdLeaving = _holdClip = false;
        _original = openInstead;
        _keptFor = "";
        // Read-aheads are only for pictures, so opening anything else lets all of them go.
        if (!FileKinds.IsPicture(path)) DropAhead();
        ShowTools();
        LeaveTogether();
        _afterOpen = null;
        _putDown = false;
        _wavesOwed = false;
        _hidden.Clear();
        _toldMostLaid = false;
        _pictureShapes.Clear();
        _blurOn = null;
        _timeline.ResetFrame();
        _hiding = false;
        ForgetWebcam();
        KeepBarPictures(null, null, Array.Empty<double>());

        // The ticket is taken before any background work starts; the folder-order callback
        // compares it so that a later Show wins.
        var ticket = ++_shown;
        _path = path;
        _askedAt = Stopwatch.GetTimestamp();
        // The write stamp the read-ahead was checked against is reused; otherwise the file is read
        // now.
        _written = taken?.Written ?? Written(path);
        ShowGround();
        _resumeAt = 0;
        _playOnArrival = null;
        _editOnOpen = false;
        if (!_openingStep && !quiet) _fitOwed = true;
        // A path not in the current order gets an order of just itself at once. The folder listing
        // then replaces it only if the same Show is still current and more than one file was
        // found; a failure keeps [path].
        if (_steps.Current(path) < 0) { SetOrder([path]); _ = Task.Run(() => FileOrder.InFolder(path))
                .ContinueWith(t => Dispatcher.UIThread.Post(() =>
                {
                    if (_shown != ticket) return;
                    SetOrder(t.Status == TaskStatus.RanToCompletion && t.Result.Count > 1 ? t.Result : [path]);
                    ShowPlaylist();
                }), TaskScheduler.Default); }
        ShowFileKeys();
        ShowPlaylist();
        if (VisualRoot is not null) Focus();
        _title.Text = _together is not null && IsTheJoin(path)
            ? TogetherTitle(_together.Paths)
            : Path.GetFileName(path);
        ShowFullName();
        ShowCloseKey(true);
        ShowKeyRows(true);
        ShowStill(FileKinds.IsPicture(path));
        // For a picture, the picture is read ahead here.
        if (_still) SdrCopy.ReadAhead(path);
        ShowBar(!_still);
        _timeline.SetLanes(Array.Empty<string>());
        ShowLanes();

        _info = null;
        // Match events are cleared only when no outgoing clip is still held on screen.
        if (_leavingClip is null) { _allEvents = []; ShowMatch(null); }
        Summarise();

        // When no player can be used, an explanation is shown and a taken read-ahead is let go so
        // its player is disposed.
        if (Clips.Trouble(out var explanation) is not PlayerTrouble.None and var trouble)
        {
            Explain(() => NoPlayer(trouble), explanation, null);
            if (taken is not null) LetGo(taken.Opening);
            return;
        }

        var opening = ++_opening;
        // _pendingOpen lets the timer below tell whether this opening is still awaited.
        _pendingOpen = opening;
        // While an outgoing clip is held, the waiting text is delayed by ClipHeldFor. It appears,
        // and the held clip is dropped, only if the same opening is still pending and the clip is
        // still held.
        if (_leavingClip is not null)
            DispatcherTimer.RunOnce(() =>
            {
                // Still taken apart by then: the waiting is shown.
                if (_pendingOpen == opening && _leavingClip is not null)
                {
                    DropLeaving();
                    ShowWaiting(Garmeza.Gui.Settings.Language.Of("Opening"));
                    ShowBar(false);
                }
            }, ClipHeldFor);
        else
        {
            // No waiting text is shown when the taken read-ahead has already finished.
            if (taken?.Opening is not { IsCompletedSuccessfully: true })
                ShowWaiting(Garmeza.Gui.Settings.Language.Of("Opening"));
            ShowBar(false);
        }

        _ = AdapterAsync();
        // The adapter, device and webcam state are read here on the window's thread and handed to
        // the worker as plain values.
        ulong adapter = _adapter;
        string output = _playbackDevice;
        bool webcamShownNow = WebcamShownAnywhere;
        // The file opened may be openInstead, while the editor keeps path; Landed receives both.
        string source = openInstead ?? path;
        Land(taken?.Opening ?? Task.Run(() => OpenFile(source, adapter, output, webcamShownNow)),
             opened => Landed(opened, path, source, opening),
             failed => CouldNotOpen(path, failed));
    }

    private void CouldNotOpen(string path, Exception? why)
    {
        // A message is sent only when an exception is present.
        if (why is not null)
            Send?.Invoke("PLAYER_TROUBLE", "an opening threw: " + why.GetType().Name + ": " + why.Message);
        Explain(() => FileKinds.IsPicture(path)
                          ? Garmeza.Gui.Settings.Language.Of("This picture could not be opened.")
                          : Garmeza.Gui.Settings.Language.Of("This clip could not be opened."),
            null, null);
    }

    private void Park()
    {
        _message.IsVisible = false;
        _showingPicture = true;
        HoldControls(false);
    }

    /// <summary>The webcam's recorded place and look in a clip; with the webcam shown, the player's webcam is
    /// readied from where the clip will stand.</summary>
    private ((double, double, double, double), WebcamLook)? LookForWebcam(Player player, string path, bool webcamShown)
    {
        // This runs on a worker thread inside OpenFile, so _resumeAt, which the window's thread
        // writes, is read with Volatile.Read.
        var webcam = Player.WebcamPlaceAndLook(path);
        if (webcam.HasValue && webcamShown) player.WebcamReady(Math.Max(0, Volatile.Read(ref _resumeAt)));
        return webcam;
    }

    /// <summary>Probes and opens a file off the window's thread, with all the page reads from it.
    /// A player opened here is let go again when reading the rest fails.</summary>
    private Opened OpenFile(string path, ulong adapter, string output, bool webcamShown)
    {
        var info = Clips.Probe(path, out var probeNote, out var probeWarned);
        var still = info is { Still: true };
        // A player is opened only when probing succeeded and the file is a picture or its codec
        // can be decoded.
        var playable = info.HasValue && (still || Clips.CanDecode(info.Value.Codec));
        var playerNote = "";
        var player = playable ? OpenPlayer(path, adapter, output, out playerNote) : null;
        // The webcam look runs in parallel with the reads below and is joined before Opened is
        // built.
        var webcam = player is not null && !still
            ? Task.Run(() => LookForWebcam(player, path, webcamShown))
            : NoWebcam;
        try
        {
            var marks = info is null || still ? Array.Empty<double>() : Clips.Marks(path);
            var events = info is null || still ? Array.Empty<GameEvent>() : Clips.Events(path);
            // Keyframes and kept edits are skipped while reviewing; kept edits are also skipped
            // when they are turned off.
            var keyframes = info is null || still || Reviewing ? Array.Empty<double>() : Clips.Keyframes(path);
            MatchSummary? summary = still ? null : Matches.Load().For(new FileInfo(path));
            KeptEdit? kept = info is null || still || Reviewing || !KeptEdits.Enabled ? null : KeptEdits.Read(path);
            webcam.Wait();
            IReadOnlyList<AudioTrackSaid> audioNames = info is { Still: false, AudioTracks: > 0 }
                ? Clips.AudioNames(path)
                : Array.Empty<AudioTrackSaid>();
            return new Opened(info, probeNote, probeWarned, playable, player, playerNote, marks, [.. events], summary, keyframes, webcam)
            {
                Kept = kept,
                AudioNames = audioNames,
            };
        }
        catch (Exception) when (player is not null)
        {
            // On a failure after the player has opened, the webcam task, which uses the player, is
            // awaited first and its own error ignored. The player is then disposed and the failure
            // rethrown; without a player, nothing is caught.
            try { webcam.Wait(); } catch (Exception) { }
            player.Dispose();
            throw;
        }
    }

    /// <summary>Lands an opening at once when it is already done, otherwise on the window's
    /// thread when it is.</summary>
    private static void Land<T>(Task<T> opening, Action<T> land, Action<Exception?> failed)
    {
        // A finished task lands synchronously on the caller's thread; Show calls this on the
        // window's thread.
        if (opening.IsCompletedSuccessfully)
        {
            land(opening.Result);
            return;
        }
        opening.ContinueWith(task => Dispatcher.UIThread.Post(() =>
        {
            if (task.IsCompletedSuccessfully)
            {
                land(task.Result);
                return;
            }
            // A cancelled task has no exception, so failed receives null.
            failed(task.Exception?.GetBaseException());
        }), TaskScheduler.Default);
    }

    /// <summary>The opening read ahead for this path, if the file has not changed since and the
    /// adapter and audio device are still the same; a stale one is let go.</summary>
    private Ahead? TakeAhead(string path)
    {
        var index = _ahead.FindIndex(ahead => string.Equals(ahead.Path, path, StringComparison.OrdinalIgnoreCase));
        if (index < 0) return null;
        var ahead = _ahead[index];
        // The entry is removed either way, so it is either handed out once or let go.
        _ahead.RemoveAt(index);
        if (ahead.Written == Written(path) && ahead.Adapter == _adapter && ahead.Output == _playbackDevice)
            return ahead;
        LetGo(ahead);
        return null;
    }

    /// <summary>While reviewing pictures, opens the pictures before and after this one ahead of
    /// time, and lets go of any other opening read ahead.</summary>
    private void ReadAhead()
    {
        // At most the two neighbouring pictures are wanted, and only while reviewing a picture
        // that has a player.
        var wanted = new List<string>(2);
        if (Reviewing && _still && _player is not null)
        {
            foreach (var neighbour in new[] { _steps.Previous(_path), _steps.Next(_path) })
                if (neighbour is not null && FileKinds.IsPicture(neighbour))
                    wanted.Add(neighbour);
        }
        // The list is walked backwards so entries can be removed in place; unwanted openings are
        // let go.
        for (int i = _ahead.Count - 1; i >= 0; i--)
        {
            if (!wanted.Contains(_ahead[i].Path, StringComparer.OrdinalIgnoreCase))
            {
                LetGo(_ahead[i]);
                _ahead.RemoveAt(i);
            }
        }
        ulong adapter = _adapter;
        string output = _playbackDevice;
        foreach (var path in wanted)
        {
            // Wanted paths that already have an opening are not started again.
            if (_ahead.Exists(ahead => string.Equals(ahead.Path, path, StringComparison.OrdinalIgnoreCase))) continue;
            var written = Written(path);
            _ahead.Add(new Ahead(path, Task.Run(() => OpenFile(path, adapter, output, false)), written, adapter, output));
        }
    }

    /// <summary>Keeps an unedited picture's open player to be taken up again, while reviewing.</summary>
    private bool KeptAhead(Player player)
    {
        if (!Reviewing || _dropping || _info is not { Still: true } info || player.Edited || !player.IsOpen)
            return false;
        var opened = new Opened(info, "", false, true, player, "", Array.Empty<double>(), Array.Empty<GameEvent>(),
                                null, Array.Empty<double>(), NoWebcam);
        // The current player is stored as a finished opening with the current write stamp, adapter
        // and device, so TakeAhead can return it if this path is shown again.
        _ahead.Add(new Ahead(_path, Task.FromResult(opened), _written, _adapter, _playbackDevice));
        return true;
    }

    private void DropAhead()
    {
        foreach (var ahead in _ahead) LetGo(ahead);
        _ahead.Clear();
    }

    private void LetGo(Ahead ahead)
    {
        // If this opening's player is the one still shown as leaving, the leaving state is dropped
        // before the player is disposed.
        if (ahead.Opening is { IsCompletedSuccessfully: true } done && ReferenceEquals(done.Result.Player, _leavingPlayer))
            DropLeaving();
        LetGo(ahead.Opening);
    }

    private void DropLeaving()
    {
        var leaving = _leaving;
        _leaving = null;
        _upFrames = 0;
        var layer = _leavingLayer;
        // The layer and the clip are released only when they are not the current player; the clip
        // is disposed on a worker thread.
        if (layer is not null && !ReferenceEquals(layer, _player)) layer.ReleaseSceneLayer();
        _leavingLayer = null;
        leaving?.Dispose();
        _leavingPlayer = null;
        var clip = _leavingClip;
        if (clip is not null && !ReferenceEquals(clip, _player)) Task.Run(clip.Dispose);
        _leavingClip = null;
    }

    private static void LetGo(Task<Opened> opening)
    {
        opening.ContinueWith(task =>
        {
            // Only an opening that completed is disposed here; a failed OpenFile has already
            // disposed its own player.
            if (task.Status == TaskStatus.RanToCompletion) task.Result.Player?.Dispose();
        }, TaskScheduler.Default);
    }

    /// <summary>When the file was last written and how long it is; nothing for a missing file.</summary>
    private static (DateTime, long) Written(string path)
    {
        try
        {
            var file = new FileInfo(path);
            // A missing file or any error gives the default pair, and TakeAhead compares the whole
            // pair.
            return file.Exists ? (file.LastWriteTimeUtc, file.Length) : default;
        }
        catch (Exception) { return default; }
    }

    private void ShowFilm(string? path, ClipInfo? info, IReadOnlyList<double> keyframes)
    {
        // The previous strip is disposed before it is replaced; pictures and reviewing get no
        // strip.
        _timeline.Film?.Dispose();
        _timeline.Film = path is not null && info is { Still: false } clip && !Reviewing
            ? new Filmstrip(path, clip.Width, clip.Height, keyframes, FilmPixels, 400)
            : null;
        _timeline.Film?.MakeAhead(info?.DurationNs / 1e9 ?? 0);
        if (!Reviewing)
        {
            _filmSizedFor = default;
            // Resetting _filmSizedFor forces SizeFilmRow to measure again once layout is idle.
            Dispatcher.UIThread.Post(SizeFilmRow, DispatcherPriority.ApplicationIdle);
        }
        KeepBarPictures(path, info, keyframes);
    }

    /// <summary>Grows the film row into the room the picture leaves below it, and no further than
    /// the match panel beside it can follow.</summary>
    private void SizeFilmRow()
    {
        if (Reviewing || Filling || _still || _info is not { } info || info.Width <= 0 || info.Height <= 0
            || _timeline.Bounds.Height <= 0)
            return;
        var screen = _screen.Bounds;
        if (!(screen.Width >= 8 && screen.Height >= 8)) return;

        var size = (Math.Round(screen.Width, 2), Math.Round(Bounds.Height, 2));
        // Sizes are rounded to 2 decimals, and a size already handled is skipped.
        if (size == _filmSizedFor) return;
        _filmSizedFor = size;
        var plain = _timeline.HeightWithFilmRow(46);
        // The room is the screen height plus the timeline's height, less the plain timeline, the
        // picture's height at screen width, and 12. For a 1280×600 screen, a timeline of 120 with
        // a plain height of 100, and 1920×1080 video: 600+120−100−720−12 = −112, so the row stays
        // at 46.
        var room = screen.Height + _timeline.Bounds.Height - plain - screen.Width * info.Height / info.Width - 12;
        if (_matchSide.IsVisible && _panelSlot is { IsVisible: true } slot && slot.Child is { } child
            && child.GetLogicalDescendants().OfType<ScrollViewer>().FirstOrDefault() is { } scroller
            && scroller.Viewport.Height > 0 && scroller.Content is Control content && content.DesiredSize.Height > 0)
        {
            // The row may also grow only by the spare height in the match panel's scroller.
            room = Math.Min(room, _timeline.Bounds.Height - plain + scroller.Viewport.Height - content.DesiredSize.Height);
        }
        double row = 46;
        // The row grows by one step at a time up to 90, stopping when the extra height exceeds the
        // room or the timeline stops getting taller.
        for (; row < 90; row++)
        {
            var taller = _timeline.HeightWithFilmRow(row + 1);
            if (taller - plain > room || taller <= _timeline.HeightWithFilmRow(row) + 0.01) break;
        }
        _timeline.FilmRow = row;
        foreach (var film in _clipFilms.Prepend(_timeline.Film).OfType<Filmstrip>())
            film.Grow(FilmPixels);
    }

    /// <summary>
    /// A row above 46.5 renders at 90, times the render scaling, and never below 112. At row 46 and
    /// scale 1.5, this gives 69, so 112 is used.
    /// </summary>
    private int FilmPixels =>
        Math.Max(112, (int)Math.Ceiling((_timeline.FilmRow > 46.5 ? 90 : _timeline.FilmRow)
                                        * (TopLevel.GetTopLevel(this)?.RenderScaling ?? 1)));

    private double FilmGrown =>
        !Reviewing && _timeline.IsVisible
            ? Math.Max(0, _timeline.Bounds.Height - _timeline.HeightWithFilmRow(46))
            : 0;

    public int AttachesForTest { get; private set; }

    public int DrewCountForTest { get; private set; }

    private void Drew()
    {
        DrewCountForTest++;
        // Only the first draw after the latest request sets _drawnAt.
        if (_drawnAt < _askedAt) _drawnAt = Stopwatch.GetTimestamp();
    }

    private double PanelRoom =>
        _matchSide.IsVisible && _panelSlot.IsVisible ? 412
        : _lookSide.IsVisible ? 319
        : 0;

    private double ShortOfPanel =>
        Reviewing || !_matchSide.IsVisible || !_panelSlot.IsVisible ? 0 : 412;

    public static bool MatchPutAway { get; set; }

    private bool MatchWanted => _match is not null && !MatchPutAway && !Filling && !ListWanted;

    /// <summary>
    /// Without a match, the panel counts as shown unless it was put away.
    /// </summary>
    private bool MatchShown =>
        _match is not null
            ? MatchWanted && (OtherWanted ? _matchBeside : !_leftAway)
            : !MatchPutAway;

    private Thickness CardPadding => new(0, 0, 0, 4);

    private void ShowCloseKey(bool open)
    {
        _close.IsVisible = open;
        _titleTab.Background = open ? Palette.Filled : Brushes.Transparent;
        _titleTab.BorderBrush = open ? Palette.Edge : Brushes.Transparent;
        _titleTab.Padding = new Thickness(0);
        ShowStar();
        _across.IsEnabled = true;
    }

    private void ShowStar()
    {
        var shown = _stars is not null && HasFile && _together is null;
        _star.IsVisible = shown;
        // The tab's left padding narrows from 12 to 2 when the star is shown.
        if (_close.IsVisible) _titleTab.Padding = new Thickness(shown ? 2 : 12, 1, 2, 1);
        var starred = shown && _stars!.Contains(_path);
        if (_star.Content is TextBlock glyph)
        {
            glyph.Text = starred ? "\uF15C" : "\uF15D";
            Snug(glyph);
            if (starred)
            {
                glyph.Foreground = Palette.Accent;
                glyph.Opacity = 1;
            }
            else
            {
                glyph.ClearValue(TextBlock.ForegroundProperty);
                glyph.Opacity = 0.75;
            }
        }
        ToolTip.SetTip(_star, Garmeza.Gui.Settings.Language.Of(starred ? "Remove from favorites" : "Add to favorites"));
        ShowFavoriteRow();
    }
}
