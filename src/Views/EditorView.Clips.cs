using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
{
    public Func<string, ClipInfo?> ProbeForTest { get; set; }

    /// <summary>Putting clips in at a point on the timeline, claiming the area across the first, once their
    /// keyframes and pictures of them have come back.</summary>
    /// <param name="before">The piece the clip is put before, or <c>-1</c> to be put at the end
    /// of everything: a drop does not find the end, and a shifted edit cannot count the pieces,
    /// so they cannot be told apart by the number alone.</param>
    /// <param name="at">The time a dropped clip's leftmost edge is dropped at, so everything after it
    /// gets out of the way, and it wins the place over what was already there rather than standing
    /// back from it the way an insert that came from a button does; <see cref="Double.NaN" /> for
    /// one that came from a button, which goes in before the piece at the playhead.</param>
    /// <param name="lay">A compiled match's sentence on a page it can be laid on: the first piece goes on that
    /// track at that time, the rest after it with no space between, instead of being put in by a
    /// drop point or by 'insert'.</param>
    /// <param name="track">The track a dropped clip goes on, which a drop says rather than finds,
    /// since what was dropped on a divider does not sit over one. <c>-1</c> for one that came
    /// from a button, which is put on the track with the piece at the playhead.</param>
    /// <param name="fresh">A clip that is <paramref name="track" /> but on a track there is no room for: given
    /// its own track, with one where the track was. A button's business only: a drag above the editor's own pile
    /// was gone from by then and never counted on coming back, so it is <c>false</c> and makes the track.</param>
    private void Bring(IReadOnlyList<string> adding, int before, double at, (int Lane, double At,
            Point? Gap)? lay = null, int track = -1, bool fresh = false)
    {
        var videos = adding.Where(FileKinds.IsClip).ToList();
        var list = PageVideos().Concat(videos.Where(Garmeza.Gui.Settings.FileKinds.IsVideo)).ToList();
        var shown = _shown;
        var canEncode = CanEncode;
        var skip = SkipJoinCheckForTest;
        var checkFor = JoinCheckForTest;
        var probe = ProbeForTest;
        // The webcam picture cast page puts its clips in with an empty page and a lay from its token, so
        // this is only a test's way of giving that page a webcam to show.
        var webcamOf = WebcamReadForTest ?? Player.WebcamPlaceAndLook;
        // With no join page open, the opening file's path is first, and only its webcam placement is
        // read below, since the page already holds the rest of its information.
        var first = _together is not null && IsTheJoin(_path) ? null : _path;
        var pictures = adding.Where(FileKinds.IsPicture).ToList();
        _ = Task.Run(() =>
        {
            // One look of the whole page up front, so neither clip is cut from the page being put in if two
            // finish on their own. A test's check gives only its reason.
            var found = skip || list.Count == 0 ? default
                : checkFor is null ? CheckJoin(list, canEncode) : new JoinCheck(checkFor(list));
            // A refused join reads no clip at all.
            var reads = found.Reason is not null ? [] : videos.Select(video =>
            {
                // A test's probe stands in for the file's, with nothing else read.
                if (probe is not null)
                {
                    return new ClipRead(probe(video), [], [], [], webcamOf(video));
                }
                return Clips.Probe(video, out _, out _) is { } info
                    ? new ClipRead(info, Clips.Keyframes(video), Clips.Marks(video), Clips.Events(video), webcamOf(video))
                    : new ClipRead(null, [], [], [], webcamOf(video));
            }).ToList();
            // A camera placement is the clip's own whatever page it is put on, read on the side rather
            // than tying the webcam picture to a video already on the page. Only while a webcam is on
            // (the webcam cast page), which says it always has one. The first pick over a webcam page
            // has no clip on it yet, so a test's picture of one is laid over it instead, like on the
            // one the webcam cast page replaces.
            var firstWebcam = found.Reason is null && first is not null ? webcamOf(first) : null;
            return (found, reads, firstWebcam);
        }).ContinueWith(task =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                // The result is dropped if the read failed, or if the page was swapped while the read
                // ran, so clips never go into a different page.
                if (task.IsFaulted || shown != _shown)
                {
                    return;
                }
                // Nothing is added to a still, to the player, or once the file is closed.
                if (_info is null || _still || Reviewing || !HasFile)
                {
                    return;
                }
                var (found, reads, firstWebcam) = task.Result;
                if (found.Reason is { } reason)
                {
                    _ = TellJoinProblemAsync(reason, found.Help, found.Detail, found.Store, null);
                    return;
                }
                // The first clip that can't be joined — unread, a still, or of no length — is named.
                int bad = reads.FindIndex(one => one.Info is not { Still: false, DurationNs: > 0 });
                if (bad >= 0)
                {
                    _ = TellJoinProblemAsync(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        FileKinds.IsSound(videos[bad]) ? Language.Of("{0} could not be read as sound.") : Language.Of("{0} could not be read as a video."),
                        Path.GetFileName(videos[bad])), null, null, null, null);
                    return;
                }
                // Passes firstWebcam into the fresh series built for the opening clip, where it
                // gives the webcam placement and look for the first path.
                PutIn(adding, reads, before, at, found, lay, track, fresh, firstWebcam);
            });
            // The pictures' shapes are read after the UI post is queued, so they never wait on the UI
            // thread; the first shape read for a path is kept.
            foreach (var path in pictures)
            {
                _pictureShapes.TryAdd(path, ReadPictureShape(path));
            }
        }, TaskScheduler.Default);
    }

    /// <summary>Lays clips as layers over the picture: the first on a track with room at the time, the rest
    /// after it with no space between; each half the frame wide at its own shape, centred where it was
    /// dropped, or in the middle.</summary>
    private void LayPieces(IReadOnlyList<Timeline.Clip> clips, IReadOnlyList<double> ratios, int lane, double at, Point? gap)
    {
        if (clips.Count == 0) return;
        double frame = EditFrame is { Width: > 0, Height: > 0 } size ? (double)size.Width / size.Height : 16.0 / 9;
        int track = _timeline.LandingTrack(lane, at, clips.Sum(clip => clip.Length));
        var centre = gap ?? new Point(0.5, 0.5);
        for (int i = 0; i < clips.Count; i++)
        {
            var clip = clips[i];
            double ratio = i < ratios.Count && ratios[i] > 0 ? ratios[i] : clip.Picture is null && _timeline.ClipShape > 0 ? _timeline.ClipShape : frame;
            double width = 0.5, height = width * frame / ratio;
            // Too tall a picture is brought down to nine tenths of the frame's height.
            if (height > 0.9) (width, height) = (width * 0.9 / height, 0.9);
            _timeline.AddLayer(new Timeline.LayerClip(track, at, clip.Length, clip.Picture!,
                centre.X - width / 2, centre.Y - height / 2, width, height,
                In: clip.In, Speed: clip.Speed, Sound: clip.Sound));
            at += clip.Length;
        }
    }

    /// <summary>Lays dropped files over the picture at a time, once they are read.</summary>
    private void LayOver(IReadOnlyList<string> paths, int lane, double at, Point? gap)
        => Bring(paths, -1, double.NaN, (lane, at, gap));

    /// <summary>Says why clips could not be joined, on a card over the editor.</summary>
    private async Task TellJoinProblemAsync(string reason, string? help, string? detail, string? store, string? title = null)
    {
        if (ModalLayer.For(this) is not { IsOpen: false } layer) return;
        await layer.ShowAsync(new JoinProblemCard(reason, help ?? "", detail ?? "", store, title));
    }

    /// <summary>Puts the read clips in once every one of them has.</summary>
    private void PutIn(IReadOnlyList<string> adding, IReadOnlyList<ClipRead> read, int before, double at,
        JoinCheck found, (int Lane, double At, Point? Gap)? lay = null, int track = -1, bool freshTrack = false,
        (
            (double X, double Y, double Width, double Height), WebcamLook Look
        )? firstWebcam = null)
    {
        var info = _info!.Value;
        var wasLanes = LaneTracks();
        // The timeline before this edit, for the clips already on it: in case the forming clips turn out not
        // to be readable only after more clips have come in below, which would put them over the one
        // underneath. Nothing has been put in yet, so this is the page as it was.
        var cutBefore = _timeline.Snapshot();
        // The page before this one is put in, so the game's sentence on how the clips at the sides of these
        // new ones fit with the ones already there is the whole page's series either way, rather than only the
        // game's own clips and resetting at the first new one. The file on its own is the series only when
        // there is no page yet, which is never the case for the sentence.
        var had = _together is not null && IsTheJoin(_path) ? _together
            : new(new[] { _path }, [0d], [0d], [], _path, null, false, null) { Played = [PlayedTracks(info)], Bytes = info.FileBytes,
                Lengths = [info.DurationNs / 1e9], Webcams = [firstWebcam?.Item1], WebcamLooks = [firstWebcam?.Look ?? WebcamLook.AsItCame],
                Hdr = [info.Hdr], Infos = [info] };
        // The page's own film strips, kept beside its path list so putting one of these clips in can ask of
        // every clip what its keyframes are without the ones not carrying it yet getting in the way.
        while (_clipFilms.Count < had.Paths.Count)
        {
            _clipFilms.Add(null);
        }
        // Trims films past the page's path count from the end backward, so RemoveAt never shifts
        // an index still to be visited; each removed strip is disposed first, since nothing else
        // holds it once it leaves the list.
        for (var c = _clipFilms.Count - 1; c >= had.Paths.Count; c--)
        {
            _clipFilms[c]?.Dispose();
            _clipFilms.RemoveAt(c);
        }
        var paths = had.Paths.ToList();
        var starts = had.Starts.ToList();
        // A page this has not put in yet has none read, so the ones that have: the rest count as starting at
        // 0, which has never been true of a later clip, so the plan under find owns is this same page read
        // only a second later.
        var played = had.Played.Count == had.Paths.Count ? had.Played.ToList()
            : had.Paths.Select(own => own == had.Paths[0] ? PlayedTracks(info) : new[] { 0 }).ToList();
        var lengths = had.Lengths.Length == had.Paths.Count ? had.Lengths.ToList()
            : had.Starts.Select((start, i) => i + 1 < had.Starts.Length ? had.Starts[i + 1] - start : info.DurationNs / 1e9).ToList();
        // A page with no byte count yet starts from the opening file's size.
        var bytes = had.Bytes > 0 ? had.Bytes : info.FileBytes;
        // A clip's own camera placement and looking, before this one is put in: each piece's placement
        // keyed by the path it was laid under and each look by that of its clip, so
        // the path list length does not have to match them while the clips above are still in
        // flight. The look is given alongside the placement rather than guessed from whether the
        // page had a placement at all, because a webcam off on a page has none to say anything about
        // even where there was a camera. The placement is a pixel aligned box inside the recorded
        // frame, so two clips cut from the same file to different places are two different ones.
        var webcams = had.Paths.Select((_, i) => had.Webcams is not null && i < had.Webcams.Count
            ? had.Webcams[i] : null).ToList();
        var looks = had.Paths.Select((_, i) => had.WebcamLooks is not null && i < had.WebcamLooks.Count
            ? had.WebcamLooks[i] : WebcamLook.AsItCame).ToList();
        // Whether each clip already on the page is the track whose switches hold the computer together,
        // which decides whether the first one laid over them is too: a picture between two such clips does
        // not take the game off the air, so a cut in sound across one never needed fading in pictures.
        // A clip not read yet is probed here, and its range read from what the probe says.
        var infos = had.Infos.Length == had.Paths.Count ? had.Infos.ToList()
            : had.Paths.Select(own => Clips.Probe(own, out _, out _) ?? default).ToList();
        var hdrs = had.Hdr.Length == had.Paths.Count ? had.Hdr.ToList()
            : infos.Select(one => one.Hdr).ToList();
        var from = _timeline.Duration;
        var mine = new List<Timeline.Clip>();
        var ratios = new List<double>();
        var fresh = new List<int>();
        var ready = 0;
        var keyframes = new List<double>();
        var marks = new List<double>();
        var events = new List<GameEvent>();
        for (var i = 0; i < adding.Count; i++)
        {
            var path = adding[i];
            if (FileKinds.IsPicture(path))
            {
                mine.Add(Timeline.PictureClip(path));
                // A clip laid on one drawn beside the video says how tall it reads, so pressing the button
                // twice over the same picture lands it just as tall as it was. Read from the image header
                // rather than the video's, since this has no probe: PNG and JPEG declare their size.
                ratios.Add(lay is null ? 0 : PictureShape(path));
                continue;
            }
            // Only clips consume a read; pictures skip this counter, so ready walks the reads in
            // the same order the clips appear in adding. This relies on reads having been built
            // from the clips of adding in that order.
            var done = read[ready++];
            var probed = done.Info!.Value;
            var length = probed.DurationNs / 1e9;
            // The index recorded is the clip's position in the full path list before it is added,
            // e.g. a page of 3 paths gets its first new clip at 3 and its second at 4.
            fresh.Add(paths.Count);
            paths.Add(path);
            starts.Add(from);
            lengths.Add(length);
            // What is read off the go shows on the clip the moment it lands, with no video open.
            played.Add(PlayedTracks(probed));
            webcams.Add(done.Webcam?.Item1);
            looks.Add(done.Webcam?.Item2 ?? WebcamLook.AsItCame);
            hdrs.Add(probed.Hdr);
            infos.Add(probed);
            bytes += probed.FileBytes;
            // The keyframes are read the moment the file is put in, so the film strip has a reason to
            // follow once one is on the page, and it is made as soon as they are, but time on the line is
            // only had from the pictures going in, so the controller dups it to where it will land.
            // A sound clip has no picture, so it gets no strip.
            _clipFilms.Add(probed.Sound ? null : new Filmstrip(path, probed.Width, probed.Height,
                done.Keyframes, FilmPixels));
            // Keyframes, marks and events come back relative to their own clip, so each is shifted
            // by the clip's start; a keyframe at 2.5 s in a clip starting at 40 s lands at 42.5 s.
            keyframes.AddRange(done.Keyframes.Select(timed => from + timed));
            marks.AddRange(done.Marks.Select(timed => from + timed));
            events.AddRange(done.Events.Select(e => e with { Seconds = e.Seconds + from }));
            mine.Add(new Timeline.Clip(from, from + length, Sound: probed.Sound));
            ratios.Add(probed.Width > 0 && probed.Height > 0 ? (double)probed.Width / probed.Height : 0);
            // Clips are laid end to end in the page's series: starting from the timeline's
            // duration, a 12 s clip then an 8 s clip get starts of from and from + 12, and from
            // ends 20 s later.
            from += length;
        }
        var (tracks, lanes) = TracksOf(played);
        _together = had with
        {
            Paths = paths,
            Starts = starts.ToArray(),
            // The plan this page opened with is over now the page is not what it was, and a clip is read's
            // own cut every time it is asked, so there is no plan kept from the game here to go with the page
            // while it is put together. Padded fresh for the new clips, which are each a from of 0, like
            // the ones already on the page were when they came in.
            Froms = [.. had.Froms.Concat(new double[paths.Count - had.Froms.Length])],
            Tracks = tracks,
            Lanes = lanes,
            // Decided when the page opens and not again while it is put together: a parts show is itself
            // remade as it is put in, and its rows being gone is not what has made the cuts.
            Encoded = had.Encoded || found.Remade,
            Played = played,
            Bytes = bytes,
            Lengths = lengths.ToArray(),
            Webcams = webcams,
            WebcamLooks = looks,
            Hdr = hdrs.ToArray(),
            Infos = infos.ToArray()
        };
        ShowWebcamKey();
        // On more than one audio track the clip is heard on several lanes rather than being squashed to fit
        // in one, but only once there really is more than one: a linked clip of one track is heard as it
        // always was. A match's sentence is not a reason to lay sound out by track: it names the tracks but
        // is read back as one continuous clip, which is heard as one.
        var want = Math.Min(tracks.Length, 2);
        // The lanes are reset when the wanted count (one or two) differs from what the timeline
        // has, or when they no longer follow the file; want is capped at 2, so three tracks still
        // ask for two lanes.
        var lanesChanged = want != _timeline.LaneCount || !LanesAsTheFile;
        if (lanesChanged)
        {
            _timeline.SetLanes(LaneNames(want));
            ShowLanes();
        }
        var nowLanes = LaneTracks();
        // The hidden-track set is in lane indexes, which a new audio track changes the meaning of, so it is
        // put back empty rather than left pointing at clips it no longer points at.
        _laneTracks = [];
        SayTheLanes();
        // The clips under the edit snapshot were mapped to the old lanes before those lanes changed, which
        // put every clip's audio into another one's and left the extra ones blank -- undo and redo both
        // undid and redid from that, so they replayed the wrong lanes too. The same mapping is applied to
        // each of them, with its switch, so each comes back to what it really was.
        cutBefore = MapLanes(cutBefore, wasLanes, nowLanes);
        for (var s = 0; s < _stepsBack.Count; s++)
        {
            _stepsBack[s] = MapLanes(_stepsBack[s], wasLanes, nowLanes);
        }
        for (var s = 0; s < _stepsOn.Count; s++)
        {
            _stepsOn[s] = MapLanes(_stepsOn[s], wasLanes, nowLanes);
        }
        // The look forward is the one that comes up on a redo, and while taken off the snapshot before
        // pieces came in, so it was never mapped along with the rest: a clip put in and then undone had
        // its lanes of sound taken just as it had been put there, and a redo of it came back with the
        // lanes taken for no reason.
        if (_seen is not null)
        {
            _seen = MapLanes(_seen, wasLanes, nowLanes);
        }
        // Every clip already on the page has its film strip cut again to where it is now, since laying the
        // new ones in pushed them along.
        ShowClips();
        // The new clips' own keyframes join the ones already here: a cut looks to where a clip meets
        // another rather than to a frame's even distance, so it is not put on until a clip is
        // there for there to be something to favour. They are read when the file is put in, anywhere on
        // the line, since they are not yet told where each one lands; the ruler dups them to where they
        // are now once the pictures come in. This page marks only its own, so the page's are added rather
        // than the rule going.
        _timeline.SetKeyframes(_timeline.Keyframes.Concat(keyframes).ToList());
        _timeline.SetMarks(_timeline.Marks.Concat(marks).ToList());
        _seekbar.SetMarks(_timeline.Marks);
        _allEvents = _allEvents.Concat(events).ToList();
        // Restore puts back the pre-edit clips, now mapped to the new lanes, before the new pieces
        // are laid, placed or inserted over them.
        _timeline.Restore(cutBefore);
        if (lay is not null)
        {
            LayPieces(mine, ratios, lay.Value.Lane, lay.Value.At, lay.Value.Gap);
        }
        // From a drop point, when there is one, where going in before the piece at the playhead stops a
        // middle of five being in by its eighth.
        else if (!double.IsNaN(at))
        {
            _timeline.PlacePieces(at, mine, track, freshTrack);
        }
        else
        {
            // A before of -1 means the end, and int.MaxValue is passed so the insert lands after
            // every piece.
            _timeline.InsertPieces(before < 0 ? int.MaxValue : before, mine, track, freshTrack);
        }
        RememberCut();
        // A picture reads its image when it is put on the page rather than alongside a clip's keyframes, since
        // the both of them are a read each rather than each costing the moment between two.
        var picturesIn = adding.Where(Garmeza.Gui.Settings.FileKinds.IsPicture).ToList();
        if (picturesIn is { Count: > 0 })
        {
            ReadPicturesAhead(picturesIn);
        }
        // Ahead by the length the timeline had already counted in, so what comes back is a clip that is
        // in view already and is let go again when it is not.
        foreach (var clip in fresh.Where(c => _together.Played[c].Any()))
        {
            // A strip is only readied ahead of time for a fresh clip that plays at least one
            // track; the length of 0 from ElementAtOrDefault covers a missing entry.
            _clipFilms[clip]?.MakeAhead(_together.Lengths.ElementAtOrDefault(clip));
        }
        // Only whole clips altered their own tracks, and a lane that has one hands it to the rest.
        ReadClipWaves(lanesChanged ? Enumerable.Range(0, paths.Count).ToList() : fresh);
        // The player learns the page once every clip is on it, so the clip after the one showing has
        // already been read before the file runs out; one already open is put right rather than reopened.
        TellThePlayerTheClips(fresh);
        // Only the clips coming in are worked out, with the track states the ones already on the page were
        // read with; far enough through the clip being looked at wins in case one comes in after it.
        ReadMorePresses(fresh);
        ShowMatchSide();
        // Markers are per clip, so the rule covering the whole page expands to let them be seen past the
        // first clip.
        ShowEvents();
        ShowMoments();
        // The keys held over a cut between this clip and the next belong to both sides fading into each other,
        // so the first joins of a page come once the page has a second clip on it.
        ShowPieceKeys();
        Summarise();
        ShowClock(_timeline.Position);
        _redraw = true;
        ClipsBroughtForTest++;
        KeptClipsIn();
    }

    /// <summary>Groups each clip's tracks into the lanes it is heard on. More than one audio track is heard on
    /// a lane of its own rather than all piled into one, so the extra lanes are drawn too, and since any clip
    /// may carry a track of its own the answer is what is on any clip rather than what is on the first; a clip
    /// with none meanwhile is silent rather than changing the lane count under its own audio. Keeping them
    /// apart is what stops a clip with more of them from landing in another clip's and being heard there too.
    /// A track another clip never has gets a lane of its own that is simply silent for that clip: it never has
    /// to be renumbered to fit anything.</summary>
    private static (int[] Tracks, int[][] Lanes) TracksOf(IReadOnlyList<int[]> played)
    {
        // Tracks are the sorted distinct track numbers across every clip, so a lane index is the
        // same for every clip. For example, clips playing [0] and [0,2] give tracks [0,2] and
        // lanes [[0],[0,1]].
        var tracks = played.SelectMany(own => own).Distinct().Order().ToArray();
        var lanes = played
            .Select(own => Enumerable.Range(0, tracks.Length).Where(lane => own.Contains(tracks[lane])).ToArray())
            .ToArray();
        return (tracks, lanes);
    }

    /// <summary>A copy of <paramref name="state" /> with its audio carried through a changed lane count: the
    /// clips trimmed off or widened away are taken off its own clips, and a hidden track stays hidden. Nothing of
    /// it is changed when the count did not, so an undo to a page with no lanes to move is the same page.</summary>
    private static CutState MapLanes(CutState state, int[] was, int[] now)
    {
        // When the lane lists are equal the same instance comes back, so the undo and redo stacks
        // are left untouched.
        if (was.SequenceEqual(now))
        {
            return state;
        }
        // A lane now came from the old lane playing the same track; -1 where it is new.
        int WasLane(int lane) => now[lane] < 0 ? -1 : Array.IndexOf(was, now[lane]);
        // An old lane now stands where a lane came from it, or keeps its number where none did.
        int NowLane(int old) => Enumerable.Range(0, now.Length).FirstOrDefault(lane => WasLane(lane) == old, old);
        // Each lane keeps the level and the mute of the lane it came from; a new lane is full and heard.
        Timeline.Clip MapPiece(Timeline.Clip piece) => piece with
        {
            Levels = piece.Levels is { } levels
                ? Enumerable.Range(0, now.Length).Select(lane => WasLane(lane) is var old && old >= 0 && old < levels.Length ? levels[old] : 1.0).ToArray()
                : null,
            Lane = piece.Lane >= 0 ? NowLane(piece.Lane) : -1,
        };
        bool[] Mutes(bool[] muted) => Enumerable.Range(0, now.Length)
            .Select(lane => WasLane(lane) is var old && old >= 0 && old < muted.Length && muted[old]).ToArray();
        Timeline.LineState[]? MapLines(Timeline.LineState[]? lines) =>
            lines?.Select(line => line with { Pieces = line.Pieces.Select(MapPiece).ToArray(), Muted = Mutes(line.Muted) }).ToArray();
        return state with
        {
            Pieces = state.Pieces.Select(MapPiece).ToArray(), Muted = Mutes(state.Muted),
            Lines = MapLines(state.Lines), Under = MapLines(state.Under),
        };
    }

    /// <summary>The page a clip is under: the page when the file it was opened on has one, otherwise that file
    /// on its own, so a picture dropped on a page of one clip lands with it rather than replacing it.</summary>
    private IReadOnlyList<string> OnThePage() => _together is not null && IsTheJoin(_path)
        ? _together.Paths : [_path];

    /// <summary>The page's clips that are something the picture can cut down rather than what the sound is
    /// taken off — a none-video piece, the same set the timeline keeps apart from the ones with a picture.</summary>
    private IEnumerable<string> PageVideos()
    {
        if (_together is null || !IsTheJoin(_path))
        {
            return [_path];
        }
        var together = _together;
        return together.Paths.Where((_, clip) => !SoundClip(together, clip));
    }

    /// <summary>Whether the clip is a sound one: what it is by its own probe, its file also decides it while
    /// the audio track has not come back with the video.</summary>
    private static bool SoundClip(Together together, int clip) =>
        clip < together.Infos.Length && together.Infos[clip].Sound || FileKinds.IsSound(together.Paths[clip]);

    private void ShowClips()
    {
        ShowTheJoins(clear: false);
        var together = _together is not null && IsTheJoin(_path) ? _together : null;
        var films = new List<Timeline.ClipFilm>();
        // Starts at clip 1, leaving the page's own first clip without a strip here. The loop also
        // stops at whichever of the path and film lists is shorter.
        for (var clip = 1; together is not null && clip < together.Paths.Count && clip < _clipFilms.Count; clip++)
        {
            // The strip runs until the next clip starts, which ends only where there is no boundary at
            // all (the last clip of all).
            var until = clip + 1 < together.Starts.Length ? together.Starts[clip + 1] : double.PositiveInfinity;
            films.Add(new Timeline.ClipFilm(together.Starts[clip], until, _clipFilms[clip]!));
        }
        _timeline.SetClipFilms(films);
        // The page ends where its last clip does rather than where the first one's file did, and a change
        // to a clip's length is made to the ruler as well, which grows to it.
        var pageEnd = together is not null ? ClipsEnd(together) : (_info?.DurationNs ?? 0) / 1e9;
        // The timeline's duration is only written when it differs by more than 1e-9 s and the end
        // is positive, so an empty page never sets it to 0.
        if (pageEnd > 0 && Math.Abs(_timeline.Duration - pageEnd) > 1e-9)
        {
            _timeline.Duration = pageEnd;
        }
        // The ruler up top is the same page, read at a glance while picking a cut when the minimap below
        // it is too small to judge the edge on.
        MirrorToBar();
        // The title follows the clip being looked at: a picture takes the picture's name rather than the
        // editor's own film's extension, and the other clips keep the editor's own film's.
        var paths = OnThePage();
        // The index is capped at the last path, so a current clip past the end of a shrunk page
        // still names a file.
        _title.Text = Path.GetFileName(paths[Math.Min(_currentClip, paths.Count - 1)]);
        // And its card comes up with the page it starts, replacing the one at the welcome from clicking
        // the gallery card rather than going over to the main menu and back, or into a clip's editor.
        ShowCloseKey(open: true);
    }

    /// <summary>Where the page's clips end: where the last one's own length puts its end.</summary>
    private double ClipsEnd(Together together) => together.Starts.Length == 0 ? 0
        : together.Starts[^1] + (together.Lengths.ElementAtOrDefault(together.Starts.Length - 1));

    /// <summary>Clip audio shape after there are extra tracks, one lane each: a clip is drawn three to sixteen times
    /// the width of the one before it and most of a page is no longer on screen, so this only got the ones in
    /// view. A whole clip of audio is read for every lane it has, which is what decides what every clip can
    /// show; and the clips it is at and next to are pulled in as well, capped, so the ruler is what was asked
    /// of rather than being cut off halfway while the page it is looking at sits grey.</summary>
    private void ReadClipWaves(IReadOnlyList<int> clips)
    {
        // The waveform read is skipped entirely under a test probe, while reviewing, or with no
        // page.
        if (ProbeForTest is not null || _together is null || Reviewing)
        {
            return;
        }
        var together = _together;
        var tracks = LaneTracks();
        var shown = _shown;
        foreach (var clip in clips)
        {
            var own = together.Played.ElementAtOrDefault(clip) ?? [];
            var lanes = Enumerable.Range(0, tracks.Length)
                .Where(lane => tracks[lane] >= 0 && own.Contains(tracks[lane])).ToList();
            if (lanes.Count == 0)
            {
                continue;
            }
            var path = together.Paths[clip];
            var from = together.Starts[clip];
            var seconds = together.Lengths.ElementAtOrDefault(clip);
            // The same shape the ruler is laid out to, so one held up against the other is the bars it was
            // read off rather than a second count on them.
            var buckets = (int)Math.Clamp(seconds * 50d, 600d, 400000d);
            _ = Task.Run(() => lanes.Select(lane => Clips.Waveform(path, tracks[lane], (long)(seconds * 1e9),
                buckets)).ToList())
                .ContinueWith(task => Dispatcher.UIThread.Post(() =>
                {
                    // A failed read or a page that has changed since the read began is dropped, so
                    // peaks never land on a different page.
                    if (task.IsFaulted || shown != _shown)
                    {
                        return;
                    }
                    for (var lane = 0; lane < lanes.Count; lane++)
                    {
                        _timeline.AddPeaks(lanes[lane], from, seconds, task.Result[lane]);
                    }
                }), TaskScheduler.Default);
        }
    }

    /// <summary>The records the player has of the clips beyond the one showing: the local player's server,
    /// fed here rather than asked for by the renderer, since a clip on the page is that file read earlier and
    /// the renderer cannot be changed. Only ever this process's file, which is the <c>webcam_recording</c>
    /// command's to check, and only while the page is what this editor has on.</summary>
    /// <param name="fresh">Only these clips, readied on a second thread one at a time after the list goes in: a
    /// clip dragged in must not have the one just showing wait for its webcam's file, which a read of it
    /// against the game being captured that moment can hold up.</param>
    private void TellThePlayerTheClips(IReadOnlyList<int>? fresh = null)
    {
        // Nothing is sent unless a player exists and the page is a join of at least two clips.
        if (_player is not { } player || _together is not { } together || !IsTheJoin(_path)
            || together.Paths.Count < 2)
        {
            return;
        }
        player.Clips(together.Paths
            .Select((path, i) => (path, together.Starts[i])).ToList());
        // With no fresh list, every clip from index 1 on is readied, leaving out the one already
        // showing.
        var ready = (fresh ?? Enumerable.Range(1, together.Paths.Count - 1).ToList()).ToList();
        _ = Task.Run(() =>
        {
            foreach (var clip in ready)
            {
                player.ReadyClip(clip);
            }
        });
    }

    /// <summary>A page no longer in use: one drawn over the pages it was, releasing the work they did, put back
    /// at the welcome or on a page of its own.</summary>
    private void ForgetClips()
    {
        ForgetMorePresses();
        // Every held entry except clip 0 is removed; the list is taken before the loop so that
        // removing keys does not disturb the enumeration.
        foreach (var clip in _clipsHeld.Keys.Where(clip => clip > 0).ToList())
        {
            _clipsHeld.Remove(clip);
        }
        // A track filtered down to the keys it was captured for was that page's track, and the next one's is
        // the game behind it (the welcome too) rather than what the game held while the last thing reopened.
        ShowTheTrack();
        // Disposes every strip but the first before clearing the list, matching ShowClips, which
        // never builds a strip from index 0.
        foreach (var film in _clipFilms.Skip(1))
        {
            film?.Dispose();
        }
        _clipFilms.Clear();
        _timeline.SetClipFilms([]);
    }
}
