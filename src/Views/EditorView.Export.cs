using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>The way out of the editor: the export card opened over the cut, and the request the
/// service is sent for it.</summary>
public sealed partial class EditorView
{
    /// <summary>Opens the export card for the cut as it stands, or for the range marked on it. A file
    /// replaced by the export is opened again once it is written.</summary>
    private async Task OpenExportAsync()
    {
        if (_info is null || Send is null || ModalLayer.For(this) is not { IsOpen: false } layer) return;
        await ReadClipMatchesAsync();
        // The wait above can close the file, so it is asked for again.
        if (_info is not { } info) return;
        EndFraming(true);
        // A timeline of no length counts as one second, so nothing divides by nought.
        double whole = _timeline.Duration > 0 ? _timeline.Duration : 1;
        long bytes = _together is { Bytes: > 0 } together ? together.Bytes : info.FileBytes;
        string replacing = _path!;
        string? replacedAs = null;

        ExportSource Source()
        {
            double kept = _timeline.KeptSeconds;
            string head = ExportHead();
            return new ExportSource(
                _together?.Paths[0] ?? _path!, head, kept, (long)(bytes * (_timeline.CopySeconds / whole)), Send,
                () => Suspend(), ok =>
                {
                    // Written, the file is opened again under whatever name it now has; refused,
                    // the editor carries on where it was.
                    if (ok) Show(replacedAs ?? _path!);
                    else Resume();
                },
                EditFrame.Width, EditFrame.Height, info.Fps, info.CodecToken, Encodable, info.Hdr, info.TenBit,
                StillOfTheFrame, CanEncode, _timeline.Whole && !_timeline.AnyTurned && _together is null,
                info.AudioTracks == 0, _together is not null, WhyEncode(info, head), (long)(bytes * (kept / whole)),
                now =>
                {
                    _stars?.Rename(replacing, now);
                    replacedAs = now;
                },
                false, false, null, false, !EditChanged, _together is { } joined ? OthersOf(joined) : null);
        }

        ExportVersions? Versions() => _info is not { Width: > 0, Height: > 0 } || _still
            ? null
            : new ExportVersions(_timeline.OnShape(_timeline.LandscapeAspect, Source),
                _timeline.OnShape(_timeline.PortraitAspect, Source), MainIsPortrait, PortraitStill);

        var part = _still ? null : _timeline.Range;
        var card = part is (var from, var to)
            ? new ExportCard(OnMain(Source), versions: Versions(),
                range: _timeline.OnRange(from, to, () => new ExportRange(to - from, OnMain(Source), Versions())))
            : new ExportCard(OnMain(Source), versions: Versions());
        card.Exported += path =>
        {
            // Only the whole cut, not a range of it, counts as exported.
            if (!_timeline.Range.HasValue)
            {
                _exportedCut = CutNow();
                KeptExported(path);
            }
            Exported?.Invoke(path);
        };
        card.RevealRequested += path => RevealRequested?.Invoke(path);
        card.PlayRequested += path => PlayRequested?.Invoke(path);
        card.EditRequested += path => EditRequested?.Invoke(new Opening(path));
        card.PortraitRequested += () => PickShape(1);
        await layer.ShowAsync(card);
        Focus();
    }

    /// <summary>The first reason the cut cannot simply be copied, in the order the user is told them; null
    /// where copying will do.</summary>
    private string? WhyEncode(ClipInfo info, string head) =>
        info.Foreign ? Language.Of("Only MP4 videos can be copied, so this one needs encoding")
        : info.Reordered ? Language.Of("Videos with B-frames cannot be copied, so this one needs encoding")
        : head.Contains("\nlayer=i", StringComparison.Ordinal) ? Language.Of("The input overlay needs encoding")
        : head.Contains("\nlayer=c", StringComparison.Ordinal) ? Language.Of("Captions shown on the picture need encoding")
        : _timeline.StorylineHidden ? Language.Of("A hidden main track needs encoding")
        : head.Contains("\nlayer=w", StringComparison.Ordinal) ? Language.Of("The webcam needs encoding")
        : _timeline.HasPictures ? Language.Of("Pictures need encoding")
        : _timeline.HasLaidPieces ? Language.Of("Tracks over the main track need encoding")
        : _timeline.AnyHidden ? Language.Of("Blurring needs encoding")
        : OwnShape ? Language.Of("A shape of its own needs encoding")
        : _timeline.Windows.Any(window => window.HasValue) ? Language.Of("Cropping needs encoding")
        : Fades ? Language.Of("Fades need encoding")
        : _timeline.Gaps.Any(gap => gap > 0) ? Language.Of("Gaps need encoding")
        : _together?.Encoded == true ? Language.Of("These clips differ, so only encoding can join them")
        : null;

    /// <summary>
    /// The export request for the cut: the source files (the recording or the joined files first, then
    /// the pictures, then a black picture where pieces are laid over black), the pieces of the main
    /// track with their levels, fades and gaps, the layers over it (pictures, other tracks, the webcam,
    /// the key presses and the captions), the frame, the sound that is heard and the matches it holds.
    /// </summary>
    private string ExportHead()
    {
        var together = _together;
        var files = together?.Paths.ToList() ?? [_path!];
        var pictures = _timeline.PicturePaths;
        var clips = _timeline.Clips;
        var gaps = _timeline.Gaps;
        // Main pieces that are not plain are played as layers over a black stand-in.
        bool laid = _timeline.StorylineHidden || Enumerable.Range(0, clips.Count).Any(i => !_timeline.IsPlain(i));
        string? black = laid ? BlackPicture() : null;
        int firstPicture = files.Count;
        int blackSource = firstPicture + pictures.Count;
        double storyline = _timeline.StorylineEnd;
        double ends = Math.Max(storyline, _timeline.Layers.Select(layer => layer.End).DefaultIfEmpty(0).Max());
        // Lanes whose levels are not all full, the only ones given gains.
        var uneven = Enumerable.Range(0, _timeline.LaneCount)
            .Where(lane => _timeline.IsMuted(lane) || !_timeline.EvenLevel(lane, out var level) || level < 0.9995).ToList();
        Func<int, int> trackOf = together is null
            ? TrackOfLane
            : lane => lane >= together.Tracks.Length ? lane : together.Tracks[lane];
        IReadOnlyList<(int, double)>? Levels(Timeline.Clip clip)
        {
            var gains = uneven.Select(lane => (Lane: lane, Level: _timeline.IsMuted(lane) ? 0 : clip.LevelOf(lane)))
                .Where(one => one.Level < 0.9995).Select(one => (trackOf(one.Lane), one.Level)).ToList();
            return gains.Count > 0 ? gains : null;
        }
        IReadOnlyList<(int, double)>? LayerLevels(Timeline.LayerClip layer)
        {
            var gains = uneven.Where(lane => layer.LevelOf(lane) < 0.9995).Select(lane => (trackOf(lane), layer.LevelOf(lane))).ToList();
            return gains.Count > 0 ? gains : null;
        }
        // A time on the main storyline as a file of the join and a time in it.
        (int File, double At) FileOf(double source)
        {
            if (together is null) return (0, source);
            int file = 0;
            for (int i = 0; i < together.Starts.Length; i++)
                if (together.Starts[i] >= 0 && together.Starts[i] <= source + 0.0005) file = i;
            return (file, source - together.Starts[file] + together.Froms[file]);
        }

        var pieces = together is not null
            ? PiecesOfTheClips(together, Levels, black is null ? -1 : blackSource)
            : clips.Select((clip, i) => black is not null && !_timeline.IsPlain(i) ? StandIn(clip, i, blackSource)
                : clip.Picture is { } picture ? PictureForExport(clip, i, firstPicture + IndexOf(pictures, picture))
                : new ExportPiece(0, clip.In, clip.Out, clip.Speed, OwnShape ? null : clip.Window, clip.Fade, Levels(clip),
                    gaps[i], _timeline.FadeInOf(i), _timeline.FadeOutOf(i), DeckHiddenOf(clip, i))).ToList();
        // Layers that run past the storyline play over black to their end.
        if (black is not null && ends - storyline > _timeline.FrameSeconds / 2)
            pieces.Add(new ExportPiece(blackSource, 0, ends - storyline, 1, null, 0, null, 0, 0, 0, null));

        var layers = _timeline.Layers
            .Where(layer => layer.At < ends - 0.0005 && (layer.Picture == null || !_timeline.IsHidden(layer.Track)))
            .SelectMany(layer => layer.Picture is { } picture
                ? [new ExportLayer(firstPicture + IndexOf(pictures, picture), layer.At, layer.End, layer.X, layer.Y, layer.Width, layer.Height,
                    layer.Opacity, layer.FadeIn, layer.FadeOut, double.NaN, 1, null, SharesOf(layer.Hidden, BlurFrame),
                    layer.Part, layer.Turns, layer.Backdrop, _timeline.BackdropReach, _timeline.BackdropDark,
                    false, false, null, false)]
                : WithWebcam(new ExportLayer(FileOf(layer.In).File, layer.At, layer.End, layer.X, layer.Y, layer.Width, layer.Height,
                    _timeline.IsHidden(layer.Track) || layer.Sound ? 0 : layer.Opacity, layer.FadeIn, layer.FadeOut,
                    FileOf(layer.In).At, layer.Speed, LayerLevels(layer), SharesOf(layer.Hidden, BlurFrame),
                    layer.Part, layer.Turns, layer.Backdrop, _timeline.BackdropReach, _timeline.BackdropDark,
                    false, false, null, false), ClipOfSource(layer.In), layer.Track == -1))
            // The webcam over plain main pieces (laid ones carry theirs, WithWebcam).
            .Concat(black is null ? WebcamLayers(files, ends) : [])
            .Concat(PressesForExport(ends))
            .Concat(CaptionsForExport(ends))
            .ToList();

        var also = files.Skip(1).Concat(pictures).Concat(black is null ? [] : [black]).ToList();
        var heard = Enumerable.Range(0, _timeline.LaneCount).Where(lane => !_timeline.IsMuted(lane)).Select(trackOf).ToList();
        var sources = pieces.Select(piece => piece.Source).Concat(layers.Select(layer => layer.Source));
        return ExportRequest.Head(
            files[0], 0, (long)Math.Round(ends * 1e9),
            ExportRequest.MatchesOf(files, sources, clip => _clipMatches.GetValueOrDefault(clip)),
            audio: heard, pieces: pieces, also: also, layers: layers, dark: black is not null,
            canvas: OwnShape ? EditFrame : null, inputsLook: PressesLookForExport(),
            order: _recentSettings is { } settings ? OverlayOrder.Of(settings) : null,
            captionsLook: SaidLookForExport(), captionsFile: SaidPlayed, carriedCaptions: SaidCarried);
    }
}
