using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
{
    /// <summary>The caption layers an export burns in: one per piece of the cut up to the end,
    /// from clips whose captions have lines.</summary>
    List<ExportLayer> CaptionsForExport(double ends)
    {
        // Layers are built only while captions are on, shown, encodable and have a place;
        // otherwise the export gets an empty list rather than null.
        List<ExportLayer> layers = [];
        if (!SaidOn || !SaidShownHere || !CanEncode || SaidPlaceNow() is not { } place) return layers;
        IReadOnlyList<string> on = OnThePage();
        // Reviewing walks the pressed spans and editing walks the captions spans; each span maps
        // strip seconds [From, To) to clip-file seconds starting at ClipFrom, advancing Speed file
        // seconds per strip second.
        IEnumerable<(double From, double To, double ClipFrom, double Speed)> spans
            = Reviewing ? _timeline.PressesSpans() : _timeline.CaptionsSpans();
        foreach ((double from, double to, double clipFrom, double speed) in spans)
        {
            // A span running past the export's end is cut at it, so no layer outlasts the export.
            double until = Math.Min(to, ends);
            int clip = ClipOfSource(clipFrom);
            // Pieces shorter than a microsecond after that cut, and spans whose source falls
            // outside the clips on the page, give no layer.
            if (until - from < 1e-6 || clip < 0 || clip >= on.Count) continue;
            // A clip with no caption file, or one with no lines, adds nothing to burn in.
            if (SaidOf(on[clip]).Item2 is not { Lines.Count: > 0 }) continue;
            layers.Add(ExportRequest.SaidLayer(clip, from, until, place.Left, place.Bottom, FileSecondsOf(clip, clipFrom), speed));
        }
        return layers;
    }

    /// <summary>The captions file an export carries along: only when the captions are shown
    /// whole and the clip's own file is finished.</summary>
    string? SaidCarried(string path)
    {
        // The file is carried only when it stands for the whole content unchanged; a cut or
        // deleted row, or a file still being made, would not match what is exported.
        if (SaidChoices is not { Enabled: true } || !SaidShownHere || !SaidWholeHere
            || SaidFile(path) is not { } file || CaptionsFile.Read(file) is not { Done: true }) return null;
        return SaidPlayed(path);
    }

    /// <summary>Whether the captions row covers the whole content, uncut and undeleted.</summary>
    bool SaidWholeHere
    {
        get
        {
            // With no row and nothing deleted, the captions are untouched and so whole.
            if (Reviewing || !_timeline.HasCaptionsRow && !_timeline.CaptionsDeleted) return true;
            IReadOnlyList<(double From, double To)> parts = _timeline.CaptionsParts;
            // One frame of slack at each end, floored at a millisecond, so a part starting at 0.02
            // s with 0.04 s frames still counts as from the start.
            double frame = Math.Max(_timeline.FrameSeconds, 0.001);
            return !_timeline.CaptionsDeleted && parts.Count == 1
                && parts[0].From <= frame && parts[0].To >= _timeline.ContentEnd - frame;
        }
    }

    /// <summary>The captions' own look for an export, with the size when it was changed here,
    /// or nothing when the settings' look holds.</summary>
    string? SaidLookForExport()
    {
        if (Reviewing || SaidHere is not { } choices || SaidPlaceNow() is not { } place) return null;
        // The size counts as changed only when it differs from the settings' scale by more than
        // 1e-6, which absorbs float round-off.
        bool scaled = place.Size is { } size && Math.Abs(size - choices.Scale) > 1e-6;
        // With neither own words nor a new size, the settings' look holds and nothing is sent.
        if (OwnSaid is null && !scaled) return null;
        string words = choices.OwnWords(CaptionsChoices.LookKeys);
        if (!scaled) return words;
        // The scale is written invariantly with up to four decimals, so 0.0512345 becomes "0.0512"
        // whatever the culture.
        return words + ";scale=" + place.Size!.Value.ToString("0.####", CultureInfo.InvariantCulture);
    }

    /// <summary>The captions' own words on the timeline, while editing.</summary>
    string? OwnSaid => Reviewing ? null : _timeline.CaptionsOwn;

    /// <summary>Whether the captions are shown now.</summary>
    bool SaidShownHere => Reviewing ? SaidShown : _timeline.CaptionsShownNow;

    /// <summary>The caption choices from the recent settings with the timeline's own words.</summary>
    CaptionsChoices? SaidHere
    {
        get
        {
            if (_recentSettings is not { } settings) return null;
            string? own = OwnSaid;
            return new CaptionsChoices(settings, own is null ? null : CaptionsChoices.ParseWords(own));
        }
    }

    /// <summary>Where the captions sit now: the settings' place, the timeline's own place while
    /// editing, and a move being made over both.</summary>
    (double Left, double Bottom, double? Size)? SaidPlaceNow()
    {
        if (SaidHere is not { } choices) return null;
        (double left, double bottom) = choices.PlaceOn(!Reviewing && _timeline.IsPortrait, PortraitWhole);
        (double Left, double Bottom, double? Size) place = (left, bottom, choices.Scale > 0 ? choices.Scale : (double?)null);
        // Later steps override earlier: the settings' place, then the timeline's own place while
        // editing, keeping the settings' size when the timeline gives none.
        if (!Reviewing && _timeline.CaptionsPlaceHere is { } here)
            place = (here.Left, here.Bottom, here.Scale ?? place.Size);
        // A move in progress wins only while the carried shape is the one being moved.
        if (_saidMoving is { } moving && _otherShape == _carriedBeside)
            place = (moving.Item1, moving.Item2, moving.Item3);
        return place;
    }

    /// <summary>The captions' look, with the place's size when it has one.</summary>
    CaptionsLook SaidLookNow((double Left, double Bottom, double? Size) place)
    {
        CaptionsLook look = SaidHere?.LookNow() ?? default;
        if (place.Size is { } size) look.Size = (float)size;
        return look;
    }

    /// <summary>The height of a box for a caption of that size.</summary>
    static double SaidBoxHeight(double size) => Math.Max(size, 0.01) * 2.6;

    /// <summary>The captions' box at a time, as shares of the picture: measured from the shown
    /// lines when that can be done, otherwise estimated from the size around the place.</summary>
    Rect? SaidBoxAt(double at)
    {
        (int pressed, _, double file) = _timeline.PressedAt(at);
        // Nothing is boxed while reviewing, when captions are off or hidden, outside the captions
        // row, or where no clip is pressed.
        if (Reviewing || !SaidOn || !SaidShownHere || !_timeline.CaptionsAt(at) || pressed < 0
            || SaidPlaceNow() is not { } place) return null;
        CaptionsLook look = SaidLookNow(place);
        double fontSize = CaptionsChoices.WidthAt(place.Left);
        int clip = ClipOfSource(file);
        IReadOnlyList<string> on = OnThePage();
        // The measured extent is used when the clip has shown lines and the frame has a size; an
        // empty measure falls back to the estimate.
        if (clip < on.Count && SaidOf(on[clip]).Item1 is { } shown && EditFrame is { Width: > 0, Height: > 0 } frame
            && shown.Extent(look, FileSecondsOf(clip, file), place.Left, 1 - place.Bottom, fontSize, frame.Width, frame.Height)
                is { Width: > 0, Height: > 0 } measured)
            return measured;
        // The estimate is 2.6 sizes tall ending at the place's bottom, centred on its left share;
        // a size of 0.05 gives a box 0.13 of the picture high.
        double boxHeight = SaidBoxHeight(look.Size);
        return new Rect(place.Left - fontSize / 2, 1 - place.Bottom - boxHeight, fontSize, boxHeight);
    }

    /// <summary>Whether the captions row is held as it is, for tests.</summary>
    public bool CaptionsRowHeldForTest { get; set; }

    /// <summary>Draws (or, with none: hides) the captions row above the shown clip.</summary>
    void ShowCaptionsRow()
    {
        // While held for tests, the row is left exactly as it is.
        if (CaptionsRowHeldForTest) return;
        if (Reviewing || SaidChoices is not { Enabled: true } || !HasFile || _still)
        {
            // Clearing happens only when something is shown, so repeated calls do not reset the
            // timeline.
            if (_saidRowFor.Length > 0 || _timeline.HasCaptionsRow)
            {
                _saidRowFor = "";
                _timeline.SetCaptions(null);
            }
            return;
        }
        ShowSaidWaiting();
        IReadOnlyList<string> on = OnThePage();
        List<CaptionsFile?> files = on.Select(SaidHeard).ToList();
        // A file read anew changes the key, so the row reads it again.
        string saidKey = string.Join("|", on) + "#"
            + string.Join(",", files.Select(static file => file is null ? 0 : RuntimeHelpers.GetHashCode(file)));
        // The same clips with the same file objects mean the row is already up to date.
        if (saidKey == _saidRowFor) return;
        _saidRowFor = saidKey;
        List<Timeline.SaidLine> said = [];
        for (int clip = 0; clip < on.Count; clip++)
        {
            CaptionsFile? file = files[clip];
            if (file is not null)
                said.AddRange(file.Lines.Select(line => SaidOnTheStrip(clip, line)).OfType<Timeline.SaidLine>());
        }
        _timeline.SetCaptions(said);
    }

    /// <summary>A caption on the strip, from the clip's file and what the clip has of it, or nothing.</summary>
    Timeline.SaidLine? SaidOnTheStrip(int clip, CaptionsLine line)
    {
        Together? join = _together is not null && IsTheJoin(_path) ? _together : null;
        double joined = join?.Starts.ElementAtOrDefault(clip) ?? 0;
        // A negative start marks a clip that joined nothing; its lines are dropped.
        if (joined < 0) return null; // this clip took none of what was asked of it
        // Shift maps file seconds to strip seconds: a clip joined at 10 s from file second 4 moves
        // each line by +6.
        double shift = joined - (join?.Froms.ElementAtOrDefault(clip) ?? 0);
        double portion = join?.Lengths.ElementAtOrDefault(clip) ?? 0;
        // Without a set portion the slot runs open-ended, and the duration falls back to the
        // file's length in seconds.
        double slotEnd = portion > 0 ? joined + portion : double.PositiveInfinity;
        double from = Math.Max(line.From + shift, joined);
        double to = Math.Min(line.To + shift, slotEnd);
        double duration = double.IsInfinity(slotEnd) && _info is { DurationNs: > 0 } i
            ? i.DurationNs / 1e9 : slotEnd;
        // Lines that fall wholly outside the clip's slot are left off the strip.
        if (to <= from) return null;
        return new(from, to, line.Text, line.Words.Select(word => word with
        {
            From = word.From + shift,
            To = word.To + shift
        }).ToList(), joined, duration);
    }

    /// <summary>How far a clip's caption times move on the strip.</summary>
    double SaidShift(int clip)
    {
        Together? join = _together;
        if (join is null || !IsTheJoin(_path)) return 0;
        // Missing entries read as 0, so a clip past the join's lists does not move.
        return join.Starts.ElementAtOrDefault(clip) - join.Froms.ElementAtOrDefault(clip);
    }

    /// <summary>The span captions would be made for: the range when there is one, otherwise
    /// what is picked, and whether it is the range.</summary>
    (double Left, double Right, bool Trimmed)? SaidMakeSpan()
    {
        if (_timeline.Range is (double from, double until)) return (from, until, true);
        if (_timeline.PickedSpan is not (double picked, double to)) return null;
        return (picked, to, false);
    }

    /// <summary>The row for making captions into; enabled is set where it can open.</summary>
    MenuItem SaidMakeRow()
    {
        MenuItem row = new();
        row.Click += (_, _) => MakeSaidForTheSpan();
        return row;
    }

    /// <summary>Decides whether and what the make row offers, where it is opened.</summary>
    void ReadySaidMakeRow(MenuItem row)
    {
        (double from, double to, bool took)? span = SaidMakeSpan();
        row.IsVisible = !Reviewing && !_still && HasFile
            && SaidChoices is { Enabled: true } && !Speech.Unable;
        row.IsEnabled = span is not null;
        row.Header = Language.Of(span is { took: false } ? "Make captions for what is picked" : "Make captions for the range");
    }

    /// <summary>Makes captions for the span: the pieces of the cut in it are merged per clip,
    /// each clip's part is made, and the strip's lines there are replaced when it is done.</summary>
    void MakeSaidForTheSpan()
    {
        if (SaidMakeSpan() is not var (left, right, _) || SaidMaking is not { } words) return;
        IReadOnlyList<string> on = OnThePage();
        List<(int Clip, double From, double To)> boxes = [];
        foreach ((double from, double to, double clipFrom, double speed) in _timeline.CaptionsSpans())
        {
            double overlapFrom = Math.Max(left, from);
            double overlapTo = Math.Min(right, to);
            // Overlaps under 0.05 s are too short to make captions for.
            if (overlapTo - overlapFrom < 0.05) continue;
            // Strip seconds are turned into file seconds through the span's speed; at speed 2, one
            // strip second past the span's start is two file seconds past ClipFrom.
            double fileFrom = clipFrom + (overlapFrom - from) * speed;
            double fileTo = clipFrom + (overlapTo - from) * speed;
            // The clip is chosen from the overlap's midpoint, so a piece straddling a boundary
            // goes to the clip holding most of it.
            int which = ClipOfSource((fileFrom + fileTo) / 2);
            double by = SaidShift(which);
            boxes.Add((which, fileFrom - by, fileTo - by));
        }
        List<(int Clip, double From, double To)> merged = [];
        foreach ((int clip, double from, double to) in boxes.OrderBy(one => one.Clip).ThenBy(one => one.From))
        {
            // Pieces of the same clip less than 0.05 s apart are merged, so one making covers
            // pieces the cut split.
            if (merged.Count > 0 && merged[^1].Clip == clip && from <= merged[^1].To + 0.05)
                merged[^1] = (clip, merged[^1].From, Math.Max(merged[^1].To, to));
            else merged.Add((clip, from, to));
        }
        foreach ((int clip, double from, double to) in merged)
        {
            if (clip < 0 || clip >= on.Count) continue;
            double by = SaidShift(clip);
            (double whole, double until) = _timeline.SaidAcross(from + by, to + by);
            (int ticket, string saidPath, bool durable) = SaidAsk(clip, on[clip], words);
            string path = on[clip];
            // The opening count is captured so a result arriving after another file was opened, or
            // after the clip left the page, is ignored.
            int opening = _opening;
            SpeechDownload.StartAsync(durable, false);
            CaptionsStore.MakeRange(path, ticket, saidPath, durable, whole - by, until - by, lines =>
            {
                if (opening != _opening || !OnThePage().Contains(path, StringComparer.OrdinalIgnoreCase)) return;
                // The strip's lines in the widened span are replaced as a whole, with the new
                // lines placed through the same shift as the rest.
                _timeline.ReplaceSaid(whole, until, lines.Select(line => SaidOnTheStrip(clip, line)).OfType<Timeline.SaidLine>().ToList());
                RememberCut();
                FollowSaidEdits();
            });
        }
        ShowTheCaptions();
    }

    /// <summary>Shows the captions again when the strip's words changed since they were last shown.</summary>
    void FollowSaidEdits()
    {
        // Showing is skipped when the strip's version has not changed since it was last shown.
        if (_saidEditsShown == _timeline.SaidVersion) return;
        _saidEditsShown = _timeline.SaidVersion;
        ShowTheCaptions();
    }

    /// <summary>Marks on the strip what is waiting on captions being made, and what the bar
    /// says about it.</summary>
    void ShowSaidWaiting()
    {
        // Stamped first, even when nothing is shown, so the refresh below waits 250 ms from any
        // call.
        _saidWaitingAsked = Environment.TickCount64;
        if (Reviewing || SaidChoices is not { Enabled: true } || SaidMaking is not { } words
            || !HasFile || _still || !_timeline.HasCaptionsRow)
        {
            _timeline.SetCaptionsWaiting(null, null, false);
            return;
        }
        IReadOnlyList<string> on = OnThePage();
        Together? join = _together is not null && IsTheJoin(_path) ? _together : null;
        List<(double From, double To)> waiting = [];
        // What the bar says, taken from the first clip being made.
        string? worksOn = null;
        bool worksDone = false;
        for (int clip = 0; clip < on.Count; clip++)
        {
            double joined = join?.Starts.ElementAtOrDefault(clip) ?? 0;
            if (joined < 0) continue; // took none of what was asked of it
            double from = join?.Froms.ElementAtOrDefault(clip) ?? 0;
            double length = join?.Lengths.ElementAtOrDefault(clip)
                ?? (_info is { DurationNs: > 0 } i ? i.DurationNs / 1e9 : 0);
            if (length <= 0) continue;
            double shift = joined - from;
            (int ticket, string path, bool durable) = SaidAsk(clip, on[clip], words);
            (bool making, double share) = CaptionsStore.Progress(on[clip], ticket, path, durable);
            if (making)
            {
                if (CaptionsStore.MakingRange(on[clip]) is (double taken, double to))
                {
                    // A range being made fills from its start by the share: 40% of 10–20 s leaves
                    // 14–20 s waiting.
                    double placed = taken + (to - taken) * Math.Clamp(share, 0, 1);
                    waiting.Add((Math.Max(placed + shift, joined), Math.Min(to + shift, joined + length)));
                    worksOn ??= Language.Of("Making captions")
                        + string.Format(CultureInfo.InvariantCulture, " · {0:0%}", share);
                    worksDone = true;
                    continue;
                }
                // Without a range the share is taken of the clip's whole file up to its end, and
                // only what is past it waits.
                double reached = Math.Clamp(share * (from + length), 0, from + length);
                waiting.Add((Math.Max(reached + shift, joined), joined + length));
                worksOn ??= Language.Of("Making captions")
                    + string.Format(CultureInfo.InvariantCulture, " · {0:0%}", share);
                worksDone = true;
                continue;
            }
            // A clip whose captions still need making waits over its whole length.
            if (SaidNeeds(on[clip], ticket, path, durable)) waiting.Add((joined, joined + length));
        }
        // Nothing being made: the bar says why the captions are still waiting.
        if (waiting.Count > 0 && worksOn is null)
            (worksOn, worksDone) = SaidWaitingSays(Speech.Unable, _saidTrouble ?? SaidDownloadTrouble, SpeechDownload.Fetching is null ? null : SpeechDownload.Done);
        _timeline.SetCaptionsWaiting(waiting, worksOn, worksDone);
    }

    /// <summary>What the bar says while captions wait with nothing being made, and whether it
    /// shows a share.</summary>
    public static (string ShowsTheLabel, bool ShowsAShare) SaidWaitingSays(bool unable, string? trouble, double? downloaded)
    {
        if (unable) return (Language.Of("Captions cannot be made on this PC."), false);
        if (downloaded is not { } done) return (trouble ?? Language.Of("Captions waiting to be made"), false);
        return (Language.Of("Downloading the speech model")
            + string.Format(CultureInfo.InvariantCulture, " · {0:0%}", done), true);
    }

    /// <summary>Refreshes the waiting marks while some are shown, at most four times a second.</summary>
    void FollowSaidWaiting()
    { if (_timeline.CaptionsWaitingForTest.Item1 > 0 && Environment.TickCount64 - _saidWaitingAsked > 250) ShowSaidWaiting(); }

    /// <summary>Shows the scene's captions, except while reviewing.</summary>
    void ShowBesideCaptions()
    { if (!Reviewing) ShowSceneCaptions(); }

    /// <summary>Remembers where the captions box is as a move begins, and forgets the last move.</summary>
    void TakeSaid()
    { _saidTaken = _laidOverlay.PlaceOf(SaidPiece).GetValueOrDefault();
        _saidMoving = null; }

    /// <summary>A move read from where the box got to being set down.</summary>
    void PlaceSaid(Rect place)
    { if (SaidMovingTo(place) is not { } moving) return;
        _saidMoving = moving;
        ShowTheCaptions(); ShowLayerBox(); }

    /// <summary>Where a move of the box puts the captions, as shares of the picture: measured
    /// against the box it started from, and resized when its height changed.</summary>
    (double X, double Y, double? Size, bool Stretched)? SaidMovingTo(Rect place)
    {
        if (_saidMoving is null)
            _saidFrom = SaidPlaceNow() is { } said
                ? (said.Left, said.Bottom, said.Size, (double)SaidLookNow(said).Size)
                : null;
        if (_saidFrom is not var (fromLeft, fromBottom, fromSize, saidNoHeight)) return null;
        // Without a starting box height, only the box's centre and bottom are used, clamped, and
        // the size is kept.
        if (_saidTaken.Height <= 0) return (Math.Clamp(place.X + place.Width / 2, .1, .9),
            Math.Clamp(1 - place.Bottom, 0, .95), fromSize, false);
        // Once stretched, a move stays stretched for the rest of the drag even if the height
        // returns.
        bool stretched = _saidMoving?.Item4 == true || Math.Abs(place.Height - _saidTaken.Height) > 1e-6;
        double scale = stretched ? place.Height / _saidTaken.Height : 1;
        double? size = stretched ? Math.Clamp(saidNoHeight * scale, .02, .15) : fromSize;
        // The scale is recomputed from the clamped size so the position follows the size that is
        // actually used.
        scale = stretched ? size!.Value / saidNoHeight : 1;
        // The offset between the box's centre and the caption's place is kept, scaled with the
        // size, so the caption moves with the box.
        double centreX = place.X + place.Width / 2 - (_saidTaken.X + _saidTaken.Width / 2 - fromLeft) * scale;
        double bottom = place.Bottom - (_saidTaken.Bottom - (1 - fromBottom)) * scale;
        return (Math.Clamp(centreX, .1, .9), Math.Clamp(1 - bottom, 0, .95), size, stretched);
    }
}
