using System.Collections.Concurrent;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
{
    /// Puts the given screenshots on the timeline as picture clips, either at a time
    /// or before a clip. Each file is probed off the UI thread first; the first one
    /// that is not a readable picture is reported instead, and nothing is added.
    void AddPictures(IReadOnlyList<string> paths, int before, double at = double.NaN, int track = -1,
        bool fresh = false)
    {
        if (paths.Count == 0 || Reviewing || _still || _info is null)
        {
            return;
        }
        // Taken before the probe, so the result can tell whether another clip was opened while the
        // files were being read.
        var opened = _opening;
        var from = _path;
        Task.Run(() => paths.Select(path =>
            {
                string? problem;
                if (Clips.Probe(path, out var said, out _) is { Still: true })
                {
                    // A picture the probe accepts can still lack a decoder on this computer; that
                    // is reported as a problem too.
                    problem = PictureExtension(path, null).Item1 ? "no decoder" : null;
                }
                else
                {
                    // The probe's own words are kept when it gave any, otherwise a plain
                    // "unreadable".
                    problem = said.Length > 0 ? said : "unreadable";
                }
                // Shapes are read here, off the UI thread; TryAdd keeps a shape already known for
                // the same path.
                return (Picture: path, Problem: problem, Shaped: _pictureShapes.TryAdd(path, ReadPictureShape(path)));
            }).ToList())
            .ContinueWith(task => Dispatcher.UIThread.Post(() =>
            {
                // A clip opened since, or one no longer editable, takes none of these.
                if (opened != _opening || from != _path || _info is null || _still)
                {
                    return;
                }
                // Only the first bad file is reported; a single bad file keeps every picture off
                // the timeline.
                var bad = task.Result.FirstOrDefault(one => one.Problem is not null);
                if (bad.Picture is not null)
                {
                    // The check is run again with the problem in hand, to tell a missing decoder
                    // apart from a broken file.
                    var (needs, store) = PictureExtension(bad.Picture, bad.Problem);
                    if (needs)
                    {
                        _ = TellJoinProblemAsync(NeedsPictureExtension(bad.Picture), null, null, store,
                            Language.Of("This file can't be opened"));
                        return;
                    }
                    _ = TellJoinProblemAsync(string.Format(CultureInfo.CurrentCulture,
                            Language.Of("{0} could not be opened as a picture."), Path.GetFileName(bad.Picture)),
                        null, bad.Problem, null);
                    return;
                }
                // Each picture clip is made with a length of 10.
                var clips = paths.Select(path => Timeline.PictureClip(path, 10)).ToList();
                if (!double.IsNaN(at))
                {
                    _timeline.PlacePieces(at, clips, track, fresh);
                }
                else
                {
                    // A negative position means after the last clip.
                    _timeline.InsertPieces(before < 0 ? int.MaxValue : before, clips, track, fresh);
                }
                // Recorded as one step, so a single undo takes away the whole batch.
                RememberCut();
                ReadPicturesAhead(paths);
                ShowPieceKeys();
                Summarise();
                ShowClock(_timeline.Position);
                _redraw = true;
                PicturesAddedForTest++;
            }), TaskScheduler.Default);
    }

    public int PicturesAddedForTest { get; private set; }

    void ReadPicturesAhead(IEnumerable<string>? only = null)
    {
        // Paths are compared without case, so the same file under two spellings is read once.
        var paths = (only ?? _timeline.PicturePaths).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (only is null)
        {
            // With no list given, everything is read again: the read-ahead list is emptied first
            // so the coming pictures are all asked for afresh.
            _readAhead.Clear();
            ReadComingPictures(_timeline.Position, now: true);
        }
        else
        {
            // Files added again are given another chance, even if an earlier read had failed.
            _unreadable.ExceptWith(paths);
            // Only the first six go to the player at once, the same cap the read-ahead list keeps.
            ReadForThePlayer(paths.Take(6));
        }
        foreach (var path in paths.Where(p => !_pictureThumbs.ContainsKey(p)))
        {
            // Registered before the load runs, so the release for a clip let go in the
            // meantime sees it and puts it away.
            var holder = new object();
            _pictureThumbs[path] = (null, holder);
            _ = LoadPictureThumbAsync(path, holder);
        }
        ReadShapes(paths);
    }

    /// The pictures in the next few seconds after <paramref name="at"/>, handed to the
    /// player to read ahead — at most every quarter second while playing, unless
    /// <paramref name="now"/> asks for it at once.
    void ReadComingPictures(double at, bool now = false)
    {
        if (_player is null || Reviewing || _still)
        {
            // A throttled call just returns; the next call after a quarter second catches up.
            return;
        }
        var ticks = Environment.TickCount64;
        if (!now && ticks - _readAheadAt < 250)
        {
            return;
        }
        _readAheadAt = ticks;
        var coming = _timeline.PicturesBetween(at, at + 8)
            .Where(path => !_unreadable.Contains(path))
            .Take(6)
            .ToList();
        // Pictures that fell out of the coming window are forgotten, so they are asked for again
        // if playback comes back to them.
        _readAhead.RemoveAll(path => !coming.Contains(path, StringComparer.OrdinalIgnoreCase));
        // Only pictures not already asked for go to the player, so a steady play does not read the
        // same file every quarter second.
        ReadForThePlayer(coming.Where(path => !_readAhead.Contains(path, StringComparer.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Reading a few of the pictures (<see cref="Player.ReadPicture"/>) off the thread
    /// that asks, so each is already decoded by the time the clip reaches it.
    /// </summary>
    void ReadForThePlayer(IEnumerable<string> paths)
    {
        var fresh = paths.ToList();
        if (fresh.Count == 0 || _player is not { } player)
        {
            return;
        }
        foreach (var path in fresh)
        {
            // Moved to the end of the list, so the most recently asked-for picture is the last to
            // be dropped.
            _readAhead.RemoveAll(one => string.Equals(one, path, StringComparison.OrdinalIgnoreCase));
            _readAhead.Add(path);
        }
        // At most six are remembered; the oldest go first.
        while (_readAhead.Count > 6)
        {
            _readAhead.RemoveAt(0);
        }
        // The player reads on a pool thread, so the UI thread never waits on a decode.
        Task.Run(() =>
        {
            foreach (var path in fresh)
            {
                player.ReadPicture(path);
            }
        });
    }

    /// One screenshot's small picture, done off the UI thread — a decode for each, so
    /// a strip of them must not do them one after another on it — and only if it is
    /// still part of the clip once it is ready.
    async Task LoadPictureThumbAsync(string path, object holder)
    {
        var version = 0L;
        // A file gone or unreadable is left without a version.
        try { version = Thumbnails.VersionOf(new FileInfo(path)); } catch (Exception) { }
        var bitmap = await Thumbnails.GetAsync(path, 256, version);
        // The holder must still be the one in the table: if the clip was let go and added again, a
        // newer load owns the entry and this result is dropped.
        if (bitmap is not null
            && _pictureThumbs.TryGetValue(path, out var now) && now.Holder == holder)
        {
            // From the cache the pixels are shared, so the holder moves over to this
            // picture for the cache to put away when the clip lets go.
            Thumbnails.Hold(holder, Thumbnails.Key(path, 256, version), bitmap);
            _pictureThumbs[path] = (bitmap, holder);
            _timeline.InvalidateVisual();
        }
    }

    /// Lets go of the thumbnails and shapes of pictures the timeline no longer holds.
    void TidyPictureThumbs()
    {
        var kept = new HashSet<string>(_timeline.PicturePaths, StringComparer.OrdinalIgnoreCase);
        // The keys are copied with ToList because the dictionary is changed inside the loop.
        foreach (var path in _pictureThumbs.Keys.Where(path => !kept.Contains(path)).ToList())
        {
            // Releasing through the holder lets the cache put away the shared pixels.
            Thumbnails.Release(_pictureThumbs[path].Holder);
            _pictureThumbs.Remove(path);
        }
        foreach (var path in _pictureShapes.Keys.Where(path => !kept.Contains(path)).ToList())
        {
            _pictureShapes.TryRemove(path, out _);
        }
    }

    /// Whether the clips can be put into one file, and whether they have to be made
    /// again rather than copied — settled in full before asking where to save it.
    /// <param name="canEncode">Whether a video encoder is there to make the clips again.</param>
    static JoinCheck CheckJoin(IReadOnlyList<string> paths, bool canEncode)
    {
        var infos = new List<ClipInfo>();
        foreach (var path in paths)
        {
            var name = Path.GetFileName(path);
            string Named(string said) => string.Format(CultureInfo.CurrentCulture, said, name);

            // Pictures are refused before any file check, so a missing screenshot is still
            // reported as a picture.
            if (FileKinds.IsPicture(path))
            {
                return new JoinCheck(Named(Language.Of("{0} is a picture, and only videos can be edited together.")),
                    null, null, null, false, "");
            }
            if (!File.Exists(path))
            {
                return new JoinCheck(Named(Language.Of("{0} is no longer where it was.")),
                    Language.Of("It may have been moved, renamed or deleted."), null, null, false, "");
            }
            if (!FileKinds.IsVideo(path))
            {
                return new JoinCheck(CantOpen(path), WhatOpens(), null, null, false, "");
            }
            // A failed probe is reported as interrupted when the recording was cut short,
            // otherwise with the probe's own problem text.
            if (Clips.Probe(path, out var problem, out var interrupted) is not { } info)
            {
                return interrupted
                    ? new JoinCheck(Named(Language.Of("{0} was interrupted before it was finished, and can't be edited.")),
                        null, null, null, false, "")
                    : new JoinCheck(Named(Language.Of("{0} could not be read as a video.")),
                        null, problem, null, false, "");
            }
            // A still image or a file with zero frames cannot be joined, even with a video
            // extension.
            if (info.Still || info.Frames == 0)
            {
                return new JoinCheck(Named(Language.Of("{0} has no video in it.")), null, null, null, false, "");
            }
            infos.Add(info);
        }

        // Clips that can be copied as they are need neither an encoder nor decoders.
        var same = Clips.CanJoin(paths);
        var differ = same ? "" : Differences(infos);
        // The last flag on this result says a remake would be needed, even though it cannot be
        // done.
        if (!same && !canEncode)
        {
            return new JoinCheck(Why(differ,
                Language.Of("These clips aren't the same kind of video ({0}), so they would have to be made again as one, and this computer has no video encoder to do that."),
                Language.Of("These clips can't be copied into one as they are, so they would have to be made again as one, and this computer has no video encoder to do that.")),
                null, null, null, true, differ);
        }
        // Making the clips again means playing them, so each has to be one Windows can play.
        if (!same)
        {
            // Only the first clip that cannot be decoded is reported.
            var blocked = infos.FindIndex(info => !Clips.CanDecode(info.Codec));
            if (blocked >= 0)
            {
                return new JoinCheck(string.Format(CultureInfo.CurrentCulture,
                        Language.Of("{0} is {1} video, and Windows needs an extension from the Store to play it."),
                        Path.GetFileName(paths[blocked]), infos[blocked].CodecName),
                    Why(differ,
                        Language.Of("These clips aren't the same kind of video ({0}), so GARMEZA has to play them through to make them one."),
                        Language.Of("These clips can't be copied into one as they are, so GARMEZA has to play them through to make them one.")),
                    null, CodecStore(infos[blocked]), true, differ);
            }
        }
        // No problem: the flag says whether the clips have to be made again rather than copied.
        return new JoinCheck(null, null, null, null, !same, differ);
    }

    /// <summary>
    /// Uses the message naming the differences when any were found, otherwise the general one.
    /// </summary>
    static string Why(string differ, string differs, string same)
        => differ.Length > 0 ? string.Format(CultureInfo.CurrentCulture, differs, differ) : same;

    static string Differences(IReadOnlyList<ClipInfo> infos)
    {
        var said = new List<string>();
        void Check<T>(Func<ClipInfo, T> reading, Func<T, string> words)
        {
            if (infos.Select(reading).Distinct().Count() > 1)
            {
                // The value named is the first clip's, e.g. "1920×1080" when sizes differ.
                said.Add(words(reading(infos[0])));
            }
        }

        Check(info => (info.Width, info.Height), size => size.Width + "×" + size.Height);
        // Frame rates are rounded first, so 59.94 and 60 count as the same.
        Check(info => Math.Round(info.Fps), fps => fps.ToString(CultureInfo.CurrentCulture) + " fps");
        Check(info => info.CodecName, codec => codec);
        Check(info => info.TenBit, ten => ten ? Language.Of("10-bit") : Language.Of("8-bit"));
        Check(info => info.Hdr, hdr => hdr ? "HDR" : "SDR");
        return string.Join(", ", said);
    }

    string? JoinProblemForTest { get; set; }

    public bool SkipJoinCheckForTest { get; set; }

    public Func<IReadOnlyList<string>, string?>? JoinCheckForTest { get; set; }

    public void ShowTogether(IReadOnlyList<string> paths)
    {
        if (paths.Count > 0)
        {
            OpenWith(paths[0], paths.Skip(1).ToList());
        }
    }

    /// <summary>
    /// E.g. three paths give "first.mp4 and 2 more".
    /// </summary>
    static string TogetherTitle(IReadOnlyList<string> paths)
        => string.Format(CultureInfo.CurrentCulture,
            Language.Count(paths.Count - 1, "{0} and 1 more", "{0} and {1} more"),
            Path.GetFileName(paths[0]), paths.Count - 1);

    /// True when the path is the file the held clips were joined into
    /// (<see cref="ShowTheJoins"/>).
    bool IsTheJoin(string path)
          => _together is { } held && string.Equals(held.Joined, path, StringComparison.OrdinalIgnoreCase);

    /// The join's hold on the clips, let go of once every clip is being played straight.
    void LeaveTogether()
    {
        // The clips are forgotten before the join is let go, and the held clip index goes back to
        // the start.
        ForgetClips();
        _currentClip = 0;
        var held = _together;
        if (held is null)
        {
            return;
        }
        // Cleared before disposing, so the join no longer shows as held while the hold is being
        // let go.
        _together = null;
        held.Hold?.Dispose();
    }

    /// <summary>
    /// Deletes the joined files left behind in the join folder.
    /// </summary>
    static void SweepJoins()
    {
        try
        {
            if (!Directory.Exists(JoinFolder))
            {
                return;
            }
            // Only files named like joins are deleted; anything else in the folder is left.
            foreach (var file in Directory.EnumerateFiles(JoinFolder, "Together *"))
            {
                try
                {
                    File.Delete(file);
                }
                // One still in use is left where it is.
                catch (Exception exception) when (exception is IOException
                    or UnauthorizedAccessException) { }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The lanes a clip of a join brings in where it meets the one before: its own lanes when that
    /// point lies inside the cut (or when no cut is given), none at the cut's very ends.</summary>
    static int[] MeetLines(Together together, int clip, double holds)
    {
        int[] lanes = together.Lanes is { } all && clip < all.Length ? all[clip]
            : clip < together.Played.Count ? together.Played[clip] : [];
        if (holds <= 0) return lanes;
        double at = together.Starts[clip];
        return at > 0.0005 && at < holds - 0.0005 ? lanes : [];
    }

    void ShowTheJoins(bool clear = true)
    {
        // Join marks are only shown while the joined file itself is open.
        var together = _together is { } held && IsTheJoin(_path!) ? held : null;
        var holds = together is not null ? ClipsEnd(together)
            : _info is { } info ? info.DurationNs / 1e9 : _timeline.Duration;
        var meets = together is null
            ? new List<(double At, string File, int[] Lines, bool First)>()
            : together.Starts.Select((at, clip) => (At: at,
                        File: Path.GetFileNameWithoutExtension(together.Paths[clip]),
                        Lines: MeetLines(together, clip, holds),
                        First: SoundClip(together, clip)))
                    .Where(meet => meet.Lines.Length > 0).ToList();
        if (meets.Count == 0)
        {
            _timeline.SetJoins([], null, null, null, null);
            return;
        }
        _timeline.SetJoins(meets.Select(meet => meet.At).ToArray(),
            meets.Select(meet => meet.File).ToList(),
            Path.GetFileNameWithoutExtension(together?.Paths[0] ?? _path),
            meets.Select(meet => meet.Lines).Prepend(MeetLines(together!, 0, 0)).ToList(),
            meets.Select(meet => meet.First).ToList());
        if (clear && together is not null)
        {
            _timeline.ClearPieces();
        }
    }

    /// <summary>
    /// The timeline's clips as export pieces over the joined files: a screenshot as a
    /// picture piece, and any other clip cut into one piece for each file of the join
    /// it spans.
    /// </summary>
    List<ExportPiece> PiecesOfTheClips(Together together,
        Func<Timeline.Clip, IReadOnlyList<(int, double)>> levels, int black = -1)
    {
        var pieces = new List<ExportPiece>();
        var reaches = _timeline.Duration;
        var half = _timeline.FrameSeconds / 2;
        var gaps = _timeline.Gaps;
        var pictures = _timeline.PicturePaths;
        foreach (var (clip, index) in _timeline.Clips.Select((clip, index) => (clip, index)))
        {
            if (black >= 0 && !_timeline.IsPlain(index))
            {
                pieces.Add(StandIn(clip, index, black));
            }
            else if (clip.Picture is { } picture)
            {
                pieces.Add(PictureForExport(clip, index,
                    together.Paths.Count + IndexOf(pictures, picture)));
            }
            else
            {
                // Every file of the join the clip spans gets a piece of its own; the
                // first takes the fade, gap and fade-in, the last the fade-out.
                var first = true;
                var before = pieces.Count;
                for (var clipped = 0; clipped < together.Paths.Count; clipped++)
                {
                    var starts = together.Starts[clipped];
                    // A negative start marks a file not on the timeline; it gets no piece.
                    if (starts < 0)
                    {
                        continue;
                    }
                    // A file ends where the next placed file starts, or at the end of the timeline
                    // if none follows.
                    var ended = together.Starts.Skip(clipped + 1).Where(at => at >= 0).DefaultIfEmpty(reaches).First();
                    var from = Math.Max(clip.In, starts);
                    var to = Math.Min(clip.Out, ended);
                    // Pieces shorter than half a frame are dropped, so a clip edge that only
                    // grazes a file adds no piece.
                    if (to - from < half)
                    {
                        continue;
                    }
                    pieces.Add(new ExportPiece(
                        clipped,
                        from - starts + together.Froms[clipped],
                        to - starts + together.Froms[clipped],
                        clip.Speed,
                        OwnShape ? null : clip.Window,
                        first ? clip.Fade : 0,
                        levels(clip),
                        first ? gaps[index] : 0,
                        first ? _timeline.FadeInOf(index) : 0,
                        0,
                        DeckHiddenOf(clip, index)));
                    first = false;
                }
                // The fade-out goes only to the last piece added for this clip, and only if it got
                // any.
                if (pieces.Count > before)
                {
                    var last = pieces.Count - 1;
                    pieces[last] = pieces[last] with { FadeOut = _timeline.FadeOutOf(index) };
                }
            }
        }
        return pieces;
    }

    /// <summary>
    /// A screenshot as an export piece: shown for its length with its fade, gap and
    /// fades in and out where the timeline has them. The source index continues past
    /// the video files in the input list.
    /// </summary>
    ExportPiece PictureForExport(Timeline.Clip clip, int index, int source)
        => new(source, 0, clip.Out - clip.In, 1,
            default, clip.Fade, null, _timeline.Gaps[index],
            _timeline.FadeInOf(index), _timeline.FadeOutOf(index), null);

    /// <summary>
    /// A small opaque black picture, made once in the temp folder and kept there;
    /// <c>null</c> when it can't be written.
    /// </summary>
    static string? BlackPicture()
    {
        var place = Path.Combine(Path.GetTempPath(), "GARMEZA", "black.png");
        if (File.Exists(place))
        {
            return place;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(place)!);
            using var made = new WriteableBitmap(new PixelSize(16, 16), new Vector(96, 96),
                PixelFormat.Bgra8888, AlphaFormat.Opaque);
            using (var locked = made.Lock())
            {
                // All bytes start at zero, so only every fourth byte, alpha in BGRA, is set,
                // leaving black.
                var all = new byte[locked.RowBytes * 16];
                for (var end = 3; end < all.Length; end += 4)
                {
                    all[end] = 255; // alpha: opaque
                }
                System.Runtime.InteropServices.Marshal.Copy(all, 0, locked.Address, all.Length);
            }
            // Saved under a name holding the process id, then moved over, so another instance
            // never reads a half-written file.
            var part = place + "." + Environment.ProcessId + ".part";
            made.Save(part, PngBitmapEncoderOptions.Default);
            File.Move(part, place, true);
            return place;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidOperationException)
        {
            // Another instance may have written it meanwhile; that file is used.
            return File.Exists(place) ? place : null;
        }
    }

    static int IndexOf(IReadOnlyList<string> paths, string path)
    {
        for (var index = 0; index < paths.Count; index++)
        {
            if (string.Equals(paths[index], path, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }
        // A path not in the list falls back to index 0.
        return 0;
    }

    void StartCutHistory()
    {
        _stepsBack.Clear();
        _stepsOn.Clear();
        _exportedCut = null;
        _exportedAs = null;
        // The opened cut is the baseline: the first change pushes it as the first undo step.
        _seen = CutNow();
        _openedCut = _seen;
        ShowCutSteps();
    }

    void RememberCut()
    {
        Wake();
        // The hidden boxes go with a change of the frame's size (a clip put in or taken out), as with one of its shape.
        PixelSize was = _frameShown;
        _frameShown = BlurFrame;
        _timeline.MoveHidden(part => Rescaled(part, was, _frameShown));
        // A frame of another size is then shown as one of another shape is: the player's canvas and the boxes over it.
        if (was.Width > 0 && was != _frameShown) ShowTheShape();
        var now = CutNow();
        // A cut equal to the last one seen adds no step.
        if (_seen is not null && !now.SameAs(_seen))
        {
            _stepsBack.Add(_seen);
            // At most 200 steps back are kept; the oldest goes first.
            if (_stepsBack.Count > 200)
            {
                _stepsBack.RemoveAt(0);
            }
            // A new change drops the redo steps.
            _stepsOn.Clear();
        }
        _seen = now;
        ShowCutSteps();
    }

    void UndoCut()
    {
        // While framing, undo only ends the framing without saving it, and leaves the cut history
        // alone.
        if (Framing)
        {
            EndFraming(keep: false);
        }
        else
        {
            StepCut(_stepsBack, _stepsOn);
        }
    }

    void RedoCut()
    {
        DropFraming();
        StepCut(_stepsOn, _stepsBack);
    }

    void StepCut(List<CutState> from, List<CutState> to)
    {
        Wake();
        if (from.Count == 0 || _info is null || _still)
        {
            return;
        }
        var next = from[^1];
        from.RemoveAt(from.Count - 1);
        // The current cut goes onto the other list, so the same step can be undone or redone
        // again.
        to.Add(CutNow());
        _timeline.Restore(next);
        KeepTheStripOnItsShape();
        ShowTheShape();
        ShowFormatKeys();
        LoadBlur();
        ShowHidden();
        OverlaySettingsChanged();
        ShowWebcamKey();
        ShowTheWebcam(_timeline.Position);
        ShowLayerBox();
        // Set before the audio and lanes are shown, so anything they remember compares with the
        // restored cut, not the one left.
        _seen = next;
        ChooseAudio();
        ShowLanes();
        FollowSaidEdits();
        Seek(_timeline.Position);
        Summarise();
        ShowCutSteps();
    }

    void SplitHere()
    {
        if (_info is null || _still)
        {
            return;
        }
        KeepFraming();
        // Picked captions, inputs or webcam parts split just those and add no cut step.
        if (_timeline.CaptionsPicked)
        {
            if (_timeline.SplitCaptions(_timeline.Position))
            {
                OverlayChanged();
            }
            return;
        }
        if (_timeline.InputsPicked || _timeline.WebcamPicked)
        {
            if (_timeline.WebcamPicked ? _timeline.SplitWebcam(_timeline.Position) : _timeline.SplitInputs(_timeline.Position))
            {
                OverlayChanged();
            }
            return;
        }
        if (!_timeline.OnPicked(() => _timeline.SplitAt(_timeline.Position)))
        {
            return;
        }
        Summarise();
        RememberCut();
    }

    void DeleteOverlayPart(bool webcam)
    {
        if (webcam ? _timeline.DeleteWebcamPart() : _timeline.DeleteInputsPart())
        {
            OverlayChanged();
        }
    }
}
