using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>A file arriving: what its open found, placed on the editor once it has come.</summary>
public sealed partial class EditorView
{
    /// <summary>Opens a file and, once it is open, brings the others in after it.</summary>
    private void OpenWith(string first, IReadOnlyList<string> rest)
    {
        Show(first);
        if (rest.Count > 0) _afterOpen = (first, rest);
    }

    /// <summary>
    /// Places what an open found, unless another open has begun since: the picture or the clip with its lanes,
    /// marks, moments and kept edits; or, where nothing could be read, why — gone, not readable, not a kind it
    /// opens, a picture needing an extension, an unfinished recording, or unreadable.
    /// </summary>
    private void Landed(Opened result, string path, string source, int ticket)
    {
        // The pending ticket is cleared before the staleness check, so even an overtaken open stops
        // the waiting it started.
        if (_pendingOpen == ticket) _pendingOpen = 0;
        if (ticket != _opening || _path != path)
        {
            // Disposal may block, so it runs on a worker thread.
            if (result.Player is { } stale) Task.Run(stale.Dispose);
            return;
        }
        // A step owed on arrival takes the open over.
        if (OpenTheStepOwed(result.Player)) return;

        // While ink is being put down the player is let go and the editor parks.
        bool marking = _putDown;
        bool parked = marking && result.Player is not null;
        if (parked) result.Player!.Dispose();

        if (result.Info is not ClipInfo info)
        {
            _timeline.Duration = 0;
            if (Reviewing) ShowUnopened();
            else ShowKeyRows(false);
            ShowBar(false);
            if (!File.Exists(path)) ExplainGone();
            else if (!Readable(path)) Explain(static () => Language.Of("Permission needed to read this file."), null, null);
            else if (!FileKinds.CanOpen(path)) Explain(() => CantOpen(path), WhatOpens(), null);
            else if (FileKinds.IsPicture(path) && PictureExtension(path, result.Problem) is (true, var alters))
                Explain(() => NeedsPictureExtension(path), null, alters);
            else if (result.Unfinished && !FileKinds.IsPicture(path)) ExplainUnfinished(path, null, true);
            else Explain(() => FileKinds.IsPicture(path)
                ? Language.Of("This picture could not be opened.")
                : Language.Of("This file could not be read as a video."), null, null);
            return;
        }

        _info = info;
        _timeline.ClipShape = info.Width > 0 && info.Height > 0 ? (double)info.Width / info.Height : 0;
        _timeline.FirstPixels = new PixelSize(Math.Max(0, info.Width), Math.Max(0, info.Height));
        ShowStill(info.Still);
        // The shape is said on every open outside the player, and in it only when a fit is owed.
        if (!Reviewing || _fitOwed)
        {
            _fitOwed = false;
            PictureShaped?.Invoke();
        }

        if (_still)
        {
            // A picture has no length or lanes: placed and finished here.
            _timeline.Duration = 0;
            ShowLanes();
            if (parked) Park();
            else Attach(info, result.CanDecode, result.Player, result.PlayerProblem, null);
            Summarise();
            if (marking)
            {
                // An edit asked for on open waits only while the player was parked.
                _editOnOpen &= parked;
                return;
            }
            PaceTheTicker();
            _ticker.Start();
            LookForKeptPicture(path);
            if (_editOnOpen)
            {
                _editOnOpen = false;
                EnterEdit();
            }
            Focus();
            ReadAhead();
            return;
        }

        double total = info.DurationNs / 1e9;
        _timeline.Duration = total;
        // Without a frame rate, a frame is a sixtieth of a second.
        _timeline.FrameSeconds = info.Fps > 0 ? 1.0 / info.Fps : 1.0 / 60;
        // What the clip before left on the timeline goes before this one's lanes and marks.
        _timeline.SetJoins([], null, null, null, null);
        _timeline.ClearPieces();
        _timeline.SetRange(null);
        _timeline.ShowWhole();
        _timeline.Position = 0;
        _playing = 0;
        _laneTracks = Array.Empty<int>();
        _timeline.SetLanes(LaneNames(info.AudioTracks, LaneRoom));
        MuteAsTheFileSays(info);
        TakeTrackNames(result.AudioNames);
        ShowLanes();
        _timeline.SetKeyframes(result.Keyframes);
        ShowFilm(path, info, result.Keyframes);
        ShowTheJoins(true);
        _portraitShown = OpensOnPortrait && !Reviewing;
        _fillingPortrait = false;
        // The opposite of now, so the next placing always sees a change.
        _mainWasPortrait = !MainIsPortrait;
        if (!Reviewing) ShowTheVersions();
        StartCutHistory();
        TidyPictureThumbs();

        // Whether the editor stays on the same file is read before the waiting clips come in.
        bool staying = _afterOpen is { } after && string.Equals(after.Item1, path, StringComparison.OrdinalIgnoreCase);
        BringWaiting();

        _timeline.SetMarks(result.Marks);
        _seekbar.SetMarks(result.Marks);
        _allEvents = result.Events;
        ShowMatch(result.Match);
        MirrorToBar();
        ShowMoments();
        ShowBar(true);
        if (parked) Park();
        else Attach(info, result.CanDecode, result.Player, result.PlayerProblem, result.Webcam);
        _editOnOpen = false;
        // A resume point past the end is held to it.
        if (_resumeAt > 0) Seek(Math.Min(_resumeAt, total));
        MarkRangeOnArrival();
        ArriveKept(path, result.Kept, staying);
        if (!Reviewing)
        {
            if (marking) _wavesOwed = true;
            else ReadWaveformsLater(path, info, _shown, null);
        }
        ShowMoments();
        Summarise();
        if (marking)
        {
            _playOnArrival = null;
            return;
        }
        // An explicit request plays only while the view is in a window; without one, the player
        // plays and the editor does not. The request is used up either way.
        bool playing = _playOnArrival is { } asked ? asked && TopLevel.GetTopLevel(this) is not null : Reviewing;
        _playOnArrival = null;
        if (playing && _player is not null) PlayOn();
        ShowPlayState();
        PaceTheTicker();
        _ticker.Start();
        Focus();
    }
}
