/*
 * Builds the editor's status text and several menu and export helpers around the shared
 * `_timeline`, `_info`, `_path` and `_together` state. Edits such as a speed change end by calling
 * `Summarise`, which fills `_summary` with candidate lines from longest to shortest using `Facts`,
 * `Bitrate`, `FormatWord` and `Length`. `ShowClock` relies on `KeepClockRoom`, which caches the
 * measured total in `_clockKeptFor` so the clock is re-measured only when the page length text
 * changes. Export helpers turn key-press spans and hidden parts into layers and rectangles. Clip
 * matches are read on a worker thread into `_clipMatches`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Garmeza.Gui;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
{
    // Sets the speed of every picked piece, or of the piece in hand; pictures keep theirs.
    private void SetPieceSpeed(double speed)
    {
        // With more than one piece picked, each piece is set; otherwise only the piece in hand is
        // set, and the lambda's result tells whether anything changed.
        bool changed = _timeline.OnPicked(() =>
        {
            IReadOnlyList<int> picked = _timeline.SelectedPieces;
            if (picked is not null && picked.Count > 1)
            {
                bool any = false;
                // Pictures and pieces already within 1e-9 of the speed are skipped; `|=` still
                // runs `SetSpeed` for every remaining piece, so one success is enough.
                foreach (int piece in picked.Where(index => !_timeline.IsPicture(index) && Math.Abs(_timeline.Speeds[index] - speed) > 1e-9))
                    any |= _timeline.SetSpeed(piece, speed);
                return any;
            }
            int inHand = PieceInHand();
            // Short-circuiting means `SetSpeed` runs only when a piece is in hand, its speed
            // differs and it is not a picture.
            return inHand >= 0 && Math.Abs(_timeline.Speeds[inHand] - speed) >= 1e-9 && !_timeline.IsPicture(inHand) && _timeline.SetSpeed(inHand, speed);
        });
        // When nothing changed, playback, the summary and the remembered cut are left alone.
        if (!changed) return;
        // Playback restarts at the current position at the new speeds, and the summary is rebuilt
        // because the kept length changes with speed.
        PlayAtThePiecesSpeed(_timeline.Position);
        Summarise();
        RememberCut();
    }

    // The words of the fade row for the fade nearest the menu.
    private string FadeRowText()
    {
        // The result is a boundary index: `PieceCount` is the end, 0 the start, and values in
        // between are seams; with three pieces, 3 gives the fade-out row and 2 a crossfade row
        // read from `Fades[2]`.
        int fade = _timeline.FadeNear(MenuAt);
        if (fade == _timeline.PieceCount)
            return Language.Of(_timeline.FadeOut > 0 ? "Remove the fade out" : "Fade out to black");
        if (fade == 0)
            return Language.Of(_timeline.FadeIn > 0 ? "Remove the fade in" : "Fade in from black");
        // A negative index offers "Crossfade here" without reading `Fades`.
        return Language.Of(fade > 0 && _timeline.Fades[fade] > 0 ? "Remove the crossfade" : "Crossfade here");
    }

    // Fits the piece under the menu to the view; off any piece, zooms in at the playhead.
    private void ZoomOnThePiece()
    {
        (double start, double end) = _timeline.OnPicked<(double, double)>(() =>
        {
            int piece = _timeline.PieceIndexAt(MenuAt);
            // NaN marks that no piece is under the menu, which the check below tests.
            return piece < 0 ? (double.NaN, double.NaN) : (_timeline.StartOf(piece), _timeline.EndOf(piece));
        });
        if (!double.IsNaN(start))
        {
            _timeline.ShowAround(start, end);
            return;
        }
        _timeline.ZoomAtPlayhead(1.5);
    }

    private void ShowFavoriteRow()
    {
        if (_starItem is null) return;
        _starItem.IsVisible = _stars is not null && HasFile;
        // `??` binds tighter than `?:`, so a missing favorites list reads as "not a favorite".
        _starItem.Header = Language.Of(_stars?.Contains(_path) ?? false ? "Remove from favorites" : "Add to favorites");
    }

    // The timeline while editing, the seekbar while reviewing.
    private void ShowBar(bool shown)
    {
        // When `shown` is false both bars are hidden.
        _timeline.IsVisible = shown && !Reviewing;
        _seekbar.IsVisible = shown && Reviewing;
    }

    private void MirrorToBar()
    {
        _seekbar.Duration = _timeline.Duration;
        _seekbar.Position = _timeline.Position;
    }

    private void ShowClock(double seconds)
    {
        // Shows elapsed time, then the page length as returned by `KeepClockRoom`.
        string whole = KeepClockRoom();
        _clock.Text = Timeline.Clock(seconds) + "  /  " + whole;
    }

    // Keeps the clock wide enough for the page's length, so it does not jump while playing.
    private string KeepClockRoom()
    {
        string whole = Timeline.Clock(PageLength);
        // The clock is measured only when the total text changes and it is attached to a window,
        // so playback ticks do not re-measure it.
        if (whole != _clockKeptFor && TopLevel.GetTopLevel(_clock) is not null)
        {
            _clockKeptFor = whole;
            TextBlock probe = new()
            {
                Text = whole + "  /  " + whole,
                FontSize = _clock.FontSize,
                FontFamily = _clock.FontFamily,
                FontWeight = _clock.FontWeight,
                FontFeatures = _clock.FontFeatures
            };
            probe.Measure(Size.Infinity);
            // Rounded up so the width is never a fraction too small for the measured text.
            _clock.MinWidth = Math.Ceiling(probe.DesiredSize.Width);
        }
        return whole;
    }

    // The summary line, longest first; the summary shows the longest that fits.
    private void Summarise()
    {
        ShowReset();
        ShowFormatKeys();
        // Without clip info the summary is cleared, export is disabled and its tooltip removed.
        if (_info is null)
        {
            _summary.Say([]);
            if (_export is not null) _export.IsEnabled = false;
            if (_exportBox is not null) ToolTip.SetTip(_exportBox, null);
            return;
        }
        ClipInfo info = CurrentInfo ?? _info.Value;
        if (_still)
        {
            string pixels = info.Width + "×" + info.Height;
            CropBox? crop = _cropBox;
            // A crop that is not the whole frame shows both sizes, for example "1920×1080 →
            // 800×600".
            string shape = crop is null || crop.Whole ? pixels : pixels + " → " + crop.Box.Width + "×" + crop.Box.Height;
            string hdr = info.Hdr ? " · HDR" : "";
            string format = FormatWord(_path!);
            string formatPart = format is { Length: > 0 } ? " · " + format : "";
            string zoom = _zoomTo.Zoomed ? Zoomer.Percent(_zoomTo.Zoom) : "";
            string zoomPart = zoom.Length > 0 ? zoom + " · " : "";
            // The last candidate falls back to the zoom percentage alone, or to the pixel size
            // when not zoomed.
            _summary.Say([
                zoomPart + shape + hdr + " · " + LibraryView.Size(info.FileBytes) + formatPart,
                zoomPart + shape + hdr + formatPart,
                zoomPart + shape + hdr,
                zoomPart + shape,
                zoom.Length > 0 ? zoom : pixels]);
            return;
        }
        string height = info.Height + "p";
        // The rate is rounded to a whole number, so 29.97 shows as "30".
        string fps = info.Fps > 0 ? Math.Round(info.Fps).ToString(CultureInfo.CurrentCulture) : "";
        string fpsPart = fps.Length > 0 ? " · " + fps + " fps" : "";
        double kept = _timeline.KeptSeconds;
        // With a range set, both the range's length and the total kept length are shown.
        string length = _timeline.Range is { } span
            ? string.Format(CultureInfo.CurrentCulture, Language.Of("Range {0} of {1}"), Length(span.Item2 - span.Item1), Length(kept))
            : Length(kept);
        // While reviewing the length lead is dropped.
        string lead = Reviewing ? "" : length + " · ";
        string dynamicRange = " · " + (info.Hdr ? "HDR" : "SDR");
        string rate = Bitrate(info);
        string ratePart = rate is { Length: > 0 } ? " · " + rate : "";
        if (info.Sound)
        {
            EditorView.Together? together = _together;
            // The extension comes from the current clip of a joined set when its index is within
            // the set's paths, else from `_path`, so ".wav" shows as "WAV".
            string kind = Path.GetExtension(together is not null && _currentClip < together.Paths.Count ? together.Paths[_currentClip] : _path)
                .TrimStart('.').ToUpperInvariant();
            _summary.Say([lead + LibraryView.Size(info.FileBytes) + " · " + kind, lead + kind, length]);
        }
        else
        {
            // The shorter forms join the rate straight to the height, for example "1080p60".
            _summary.Say([
                lead + Facts(info) + " · " + info.CodecName + ratePart + dynamicRange,
                lead + height + fpsPart + " · " + info.CodecName + ratePart + dynamicRange,
                lead + height + fps + " · " + info.CodecName + ratePart + dynamicRange,
                lead + height + fpsPart + " · " + info.CodecName + dynamicRange,
                lead + height + fps + " · " + info.CodecName + dynamicRange,
                lead + height + fps + " · " + info.CodecName,
                lead + height + fps,
                Reviewing ? height : length]);
        }
        // While reviewing the export button is left as it is.
        if (Reviewing) return;
        if (_export is not null)
        {
            // Export is enabled only when something is kept.
            _export.IsEnabled = kept > 0;
            if (_exportWords is not null)
                _exportWords.Text = Language.Of(_timeline.Range is null ? "Export" : "Export range");
        }
    }

    // Whether the cut differs from the file as it is.
    private bool EditChanged
    {
        get
        {
            // Without clip info nothing counts as changed.
            if (_info is not { } first) return false;
            ClipInfo info = CurrentInfo ?? first;
            // Any timeline edit, joined set, own shape, portrait look, range or lane change from
            // the file's own lanes marks the cut as changed.
            bool changed = !(_timeline.Whole && _together is null && !_timeline.AnyHidden && !_timeline.AnyTurned
                && !_timeline.StorylineHidden && !OwnShape && _timeline.PortraitLook is null && _timeline.Range is null
                && LanesAsTheFile);
            // Each lane's mute state is compared with whether its track starts muted; `Leveled`
            // also counts, but only when there is at least one lane.
            for (int lane = 0; lane < _timeline.LaneCount && !changed; lane++)
                changed = _timeline.MutedEverywhere(lane) != info.StartsMuted(TrackOfLane(lane)) || _timeline.Leveled;
            return changed;
        }
    }

    private static string Facts(ClipInfo info)
    {
        List<string> facts = [LibraryView.Size(info.FileBytes), info.Height + "p"];
        if (info.Fps > 0) facts.Add(Math.Round(info.Fps).ToString(CultureInfo.CurrentCulture) + " fps");
        return string.Join(" · ", facts);
    }

    private static string Bitrate(ClipInfo info)
    {
        // Unknown duration or size gives no rate, which also avoids dividing by zero.
        if (info.DurationNs <= 0 || info.FileBytes <= 0) return "";
        // 6,000,000 bytes over 10 seconds gives 48,000,000 bits / 10 / 1e6 = 4.8 Mbps; rates of 10
        // and above drop the decimal.
        double megabits = info.FileBytes * 8d / (info.DurationNs / 1e9) / 1e6;
        return megabits.ToString(megabits < 10 ? "0.0" : "0", Language.Numbers) + " Mbps";
    }

    /// <summary>
    /// The extension is lower-cased so ".JPG" matches; other formats give an empty word, which
    /// `Summarise` leaves out.
    /// </summary>
    private static string FormatWord(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "PNG",
        ".jpg" or ".jpeg" => "JPEG",
        ".jxr" => "JPEG XR",
        _ => ""
    };

    private static string Length(double seconds)
    {
        CultureInfo numbers = Language.Numbers;
        // Under a minute one decimal is kept, so 42.35 becomes "42.4s".
        if (seconds < 60)
            return string.Format(numbers, Language.Of("{0}s"), seconds.ToString("0.0", numbers));
        // Minutes are truncated and the rest rounded: 125.6 gives 2 minutes and "6s".
        int minutes = (int)(seconds / 60);
        double rest = seconds - minutes * 60;
        return string.Format(numbers, Language.Of("{0} min {1}s"), minutes, rest.ToString("0", numbers));
    }

    // The key-press look for export; null without own presses or settings.
    private string? PressesLookForExport()
    {
        string? presses = OwnPresses;
        // Returns null without own presses or recent settings; otherwise only the look keys of the
        // parsed choices are written out.
        if (presses is null || _recentSettings is not { } settings) return null;
        return new OverlayChoices(settings, OverlayChoices.ParseWords(presses)).Words(OverlayChoices.LookKeys);
    }

    // A piece's hidden parts on the deck's frame; null when it hides nothing.
    private IReadOnlyList<PixelRect>? DeckHiddenOf(Timeline.Clip clip, int index)
    {
        PixelRect[]? hidden = clip.Hidden;
        // Null for no hidden parts; the list returned below can still be empty if every part falls
        // off the frame.
        if (hidden is not { Length: > 0 }) return null;
        Rect place = _timeline.PlaceOfPiece(0, index);
        PixelSize frame = BlurFrame;
        return hidden.Select(part => OnTheFrame(part, place, frame)).Where(part => part.Width > 0 && part.Height > 0).ToList();
    }

    // A piece that shows the given source for the clip's length instead of the clip.
    private ExportPiece StandIn(Timeline.Clip clip, int index, int source) =>
        new(source, 0, clip.Length, 1, null, clip.Fade, null, _timeline.Gaps[index], 0, 0, null);

    /// <summary>
    /// True when the ends fade to black or any seam has a crossfade.
    /// </summary>
    private bool Fades => _timeline.FadesToBlack || _timeline.Fades.Any(fade => fade > 0);

    /// <summary>
    /// Shown unless the setting is exactly "false", including when no settings are loaded.
    /// </summary>
    private bool InputsShown => _recentSettings?.Value("window.show_input_overlay") != "false";

    // The key-press layers to export, one per span that shows presses, cut at `ends`.
    private List<ExportLayer> PressesForExport(double ends)
    {
        List<ExportLayer> layers = [];
        // Returns an empty list when presses are not shown here, cannot be encoded or no settings
        // are loaded.
        if (!ShownHere || !CanEncode || _recentSettings is null) return layers;
        IReadOnlyList<string> clips = OnThePage();
        // Holds only the presses opened here, so they can be disposed in `finally`; those from
        // `PressesOf` are not disposed here.
        Dictionary<int, ClipPresses?> opened = [];
        try
        {
            foreach ((double start, double stop, double source, double speed) in _timeline.PressesSpans())
            {
                // Spans are cut at `ends`, and those shorter than 1e-6 or whose clip is outside
                // the page list are skipped.
                double end = Math.Min(stop, ends);
                int clip = ClipOfSource(source);
                if (end - start < 1e-6 || clip >= clips.Count) continue;
                ClipPresses? presses = PressesOf(clip);
                // A null result is cached too, so a clip whose presses fail to open is tried only
                // once.
                if (presses is null && !opened.TryGetValue(clip, out presses))
                    opened[clip] = presses = ClipPresses.Open(clips[clip], out _);
                // Spans without presses, settings or a place on the frame add no layer.
                if (presses is null || PressesSettings(clip, true) is not { } settings || PlaceOnTheFrame(presses, settings) is not { } place)
                    continue;
                layers.Add(new ExportLayer(clip, start, end, place.Item1, place.Item2, place.Item3, place.Item4, 1, 0, 0,
                    FileSecondsOf(clip, source), speed, null, null, null, 0, null, 1, 0, false, true, null, false));
            }
        }
        finally
        {
            foreach (ClipPresses? each in opened.Values) each?.Dispose();
        }
        return layers;
    }

    private async Task ReadClipMatchesAsync()
    {
        string[] clips = ClipsOfMatches();
        try
        {
            // Built on the thread pool; any failure leaves an empty, case-insensitive map.
            _clipMatches = await Task.Run(() => ClipMatchesOf(clips));
        }
        catch (Exception)
        {
            _clipMatches = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }
    // The clips that go out together; none while a still or nothing is on screen.
    private string[] ClipsOfMatches() => HasFile && !_still ? (_together?.Paths ?? [_path!]).ToArray() : [];
    // What each clip belongs to; off the UI thread.
    private static Dictionary<string, string> ClipMatchesOf(IReadOnlyList<string> clips)
    {
        Matches history = Matches.Load();
        Dictionary<string, string> matches = new(StringComparer.OrdinalIgnoreCase);
        // Paths that differ only in case share one entry, and the later clip's ids replace the
        // earlier ones.
        foreach (string clip in clips) matches[clip] = history.IdsFor(new FileInfo(clip));
        return matches;
    }
    /// <summary>
    /// Clips beyond `Infos` count as having no sound.
    /// </summary>
    private static IReadOnlyList<string>? OthersOf(EditorView.Together together) => OthersOf(together.Paths, clip => clip < together.Infos.Length && together.Infos[clip].Sound);
    // The later clips without sound, each once; null when there is no clip, the first has sound or comes again.
    public static IReadOnlyList<string>? OthersOf(IReadOnlyList<string> paths, Func<int, bool> sound)
    {
        // No clips or a first clip with sound gives null.
        if (paths.Count == 0 || sound(0)) return null;
        List<string> names = [];
        for (int clip = 1; clip < paths.Count; clip++)
        {
            // A later copy of the first path, ignoring case, gives null.
            if (string.Equals(paths[clip], paths[0], StringComparison.OrdinalIgnoreCase)) return null;
            // Each silent path is kept once, ignoring case: for ["a", "b", "B", "c"] with only "c"
            // having sound, the result is ["b"].
            if (!sound(clip) && !names.Contains(paths[clip], StringComparer.OrdinalIgnoreCase)) names.Add(paths[clip]);
        }
        return names;
    }
}
