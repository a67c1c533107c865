using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed partial class EditorView {
    private void WireBesideWheel(Border frame) {
        frame.AddHandler(InputElement.PointerWheelChangedEvent,
            (_, e) => {
                // Tiny wheel deltas below 0.01 are ignored, as are wheel events while framing or
                // when zoom is not allowed.
                if (Framing || !CanZoom || Math.Abs(e.Delta.Y) < 0.01 || _otherHost is not { } host)
                    return;
                e.Handled = true;
                LookCloserBeside(e.GetPosition(host), e.Delta.Y, false);
                Rouse();
            }, RoutingStrategies.Tunnel);
        CtrlZoom.PinchesFreely(frame,
            (at, factor) => {
                if (Framing || !CanZoom || _otherHost is not { } host ||
                    frame.TranslatePoint(at, host) is not { } now)
                    return false;
                // The pinch factor is turned into wheel steps of 1.25. For example, a factor of
                // 1.5625 equals 2 steps.
                LookCloserBeside(now, Math.Log(factor) / Math.Log(1.25), true);
                Rouse();
                return true;
            },
            () => { _besideDragging = null; _click.Stop(); });
        frame.PointerMoved += (_, e) => {
            if (_besideDragging is not { } then || _otherHost is not { } host)
                return;
            var now = e.GetPosition(host);
            _besideDragging = now;
            // Movement more than 4 pixels on either axis from the drag start marks a pan. A
            // release after that does not count as a click.
            _besidePanned |= Math.Abs(now.X - _besideDragFrom.X) > 4 || Math.Abs(now.Y - _besideDragFrom.Y) > 4;
            if (_besideZoomTo.PanBy(now - then))
                _besideZoomNow.PutAt(_besideZoomNow.Zoom, _besideZoomTo.Pan);
            e.Handled = true;
        };
        frame.PointerReleased += (_, e) => {
            if (_besideDragging is null)
                return;
            _besideDragging = null;
            e.Pointer.Capture(null);
            e.Handled = true;
            if (!_besidePanned)
                ClickBeside();
        };
        frame.PointerCaptureLost += (_, _) => _besideDragging = null;
    }

    /// <summary>The user's caption choices as the settings hold them. Null when the settings are not there.</summary>
    private CaptionsChoices? SaidChoices => _recentSettings is not { } settings ? null : new CaptionsChoices(settings, null);

    /// <summary>The overlay order the settings hold; null when the settings are not there.</summary>
    private IReadOnlyList<string>? OrderNow => _recentSettings is not { } saidOrderSettings ? null : OverlayOrder.Of(saidOrderSettings);

    /// <summary>Whether the captions are wanted: the setting the toggle turns.</summary>
    private bool SaidShown => _recentSettings?.Value("window.show_captions") != "false";

    /// <summary>Whether this page's captions are on the screen: the choice made and wanted, and the page with a clip in it.</summary>
    private bool SaidOn => SaidMade && SaidShownHere;

    /// <summary>The choice made and a clip in the editor.</summary>
    private bool SaidMade => SaidChoices is { Enabled: true } && !_still && HasFile;

    /// <summary>
    /// Whether any page will show captions: while reviewing, whether they are wanted; else whether the timeline shows them
    /// on either side.
    /// </summary>
    private bool SaidShownAnywhere =>
        Reviewing ? SaidShown : _timeline.CaptionsShownOn(portrait: false) || _timeline.CaptionsShownOn(portrait: true);

    /// <summary>The track of one clip for one caption source: the mix when the mix is asked for, else the track that clip uses.</summary>
    private int SaidTrack(int clip, string path, string from) {
        // The track is remembered per clip path, not per clip index, so the same file keeps its
        // track wherever it sits on the page until ForgetCaptions clears the map.
        if (!_saidTracks.TryGetValue(path, out var track)) {
            var paths = OnThePage();
            // The first clip reuses the editor's own info when its path matches, and a joined clip
            // reuses the join's infos when index and path both match. Only otherwise is the file
            // probed from disk.
            var info = clip == 0 && _info is { } one && string.Equals(path, paths[0], StringComparison.OrdinalIgnoreCase)
                ? one
                : _together?.Infos is { } made && IsTheJoin(_path) && clip < made.Length &&
                  clip < paths.Count && string.Equals(path, paths[clip], StringComparison.OrdinalIgnoreCase)
                    ? made[clip]
                    : Clips.Probe(path, out _, out _);
            // Uses the clip's marked voice track when one is known (VoiceTrack is not negative);
            // otherwise a clip with exactly two audio tracks takes track 1 and any other count
            // takes track 0. A clip that cannot be probed also takes track 0.
            track = info is { } i ? i.VoiceTrack >= 0 ? i.VoiceTrack : i.AudioTracks == 2 ? 1 : 0 : 0;
            _saidTracks[path] = track;
        }
        // The lookup above runs even when the mix is asked for, so the track stays remembered for
        // a later change of source.
        return from == "mix" ? 0 : track;
    }

    /// <summary>
    /// The caption choices this page's captions are made by: while reviewing, the settings' own; else the page's own,
    /// falling back to the settings'.
    /// </summary>
    private CaptionsChoices? SaidMaking => Reviewing ? SaidChoices : SaidHere ?? SaidChoices;

    /// <summary>By which choice a clip is made: its track, the word naming the languages and whether English is wanted besides.</summary>
    private (int track, string languages, bool english) SaidAsk(int clip, string path, CaptionsChoices choices) =>
        (SaidTrack(clip, path, choices.From), choices.LanguagesWord, choices.English && choices.LanguagesWord != "en");

    /// <summary>The local caption file of one clip in this page's tracks, else nothing.</summary>
    private string? SaidFile(string path) {
        var at = OnThePage().ToList().FindIndex(one => string.Equals(one, path, StringComparison.OrdinalIgnoreCase));
        if (SaidMaking is not { } choices) return null;
        var (track, languages, english) = SaidAsk(Math.Max(at, 0), path, choices);
        return CaptionsStore.PathOf(path, track, languages, english);
    }

    /// <summary>Whether the page is up: attached to a window and visible.</summary>
    private bool InSight =>
        TopLevel.GetTopLevel(this) is not null && IsEffectivelyVisible;

    /// <summary>Asks for this page's captions when the choice is on: starts the speech model's download and has the first clip that needs them made.</summary>
    private void AskForCaptions() {
        var made = SaidMaking;
        if (SaidChoices is not { Enabled: true } || made is null || !HasFile || _still) {
            // The choice was switched off: stop the download and let the store go.
            if (_saidAsked.Length > 0 && SaidChoices is { Enabled: false }) {
                SpeechDownload.Stop();
                CaptionsStore.LetGo();
            }
            _saidAsked = "";
            return;
        }
        var paths = OnThePage();
        // The key joins every clip path with the source, the languages word and the English flag.
        // Asking again with the same page and choices does nothing, and a change to any of them
        // asks anew.
        var mind = string.Join("|", paths) + "|" + made.From + "|" + made.LanguagesWord + "|" + made.English;
        if (mind == _saidAsked)
            return;
        // The key is kept even when speech is unable, so the same page does not retry on every
        // refresh.
        _saidAsked = mind;
        if (Speech.Unable)
            return;
        SpeechDownload.StartAsync(made.English && made.LanguagesWord != "en");
        // Only the first clip that still needs captions is sent to the store. When it is written,
        // the Written handler clears the key and the next call moves on to the following clip.
        for (var g = 0; g < paths.Count; g++) {
            var (track, language, english) = SaidAsk(g, paths[g], made);
            if (CaptionsStore.Needs(paths[g], track, language, english))
            {
                CaptionsStore.Ensure(paths[g], track, language, english, InSight);
                return;
            }
        }
    }

    /// <summary>Notices the captions as they are made, as they fail and when the speech model arrives.</summary>
    private void ListenForCaptions() {
        // Subscriptions are added once for the life of the view. Adding them on every refresh
        // would stack up handlers.
        if (_saidListening)
            return;
        _saidListening = true;
        CaptionsStore.Written += clip => {
            // Any write can change what every clip needs, so the whole needs cache is dropped, not
            // just this clip's entry.
            _saidNeeds.Clear();
            // The opened player captions are disposed before their entry is removed, so a
            // rewritten file is opened again on the next read.
            if (_saidRead.Remove(clip, out var read))
                read.Item1?.Dispose();
            _saidHeard.Remove(clip);
            _saidPlayed.Remove(clip);
            // The key is cleared only for clips on this page, so the loop in AskForCaptions can
            // move on to the next clip still owed.
            if (OnThePage().Contains(clip, StringComparer.OrdinalIgnoreCase)) {
                _saidAsked = "";
                ShowTheCaptions();
            }
        };
        CaptionsStore.Failed += (clip, why) => {
            _saidNeeds.Clear();
            if (OnThePage().Contains(clip, StringComparer.OrdinalIgnoreCase)) {
                _saidTrouble = why;
                ShowSaidKey();
            }
        };
        SpeechDownload.Arrived += _ => {
            // The model is here: what the page owes is judged again and asked for anew.
            _saidNeeds.Clear();
            _saidAsked = "";
            _saidTrouble = null;
            ShowTheCaptions();
        };
        SpeechDownload.Changed += () => {
            if (SaidDownloadTrouble is not { } failed)
                return;
            _saidTrouble = failed;
            ShowSaidKey();
            ShowSaidWaiting();
        };
    }

    /// <summary>A download that failed is why the captions wait: said as Settings says it.</summary>
    static string? SaidDownloadTrouble =>
        SpeechDownload.Problem is { } failed ? Language.Of("The download did not finish:") + " " + failed : null;

    /// <summary>Whether a clip owes captions not yet on disk, remembered per caption file so repeated calls do not ask the store each time.</summary>
    private bool SaidNeeds(string clip, int track, string language, bool english) {
        var made = CaptionsStore.PathOf(clip, track, language, english);
        if (made is null)
            return false;
        if (!_saidNeeds.TryGetValue(made, out var now)) {
            now = CaptionsStore.Needs(clip, track, language, english);
            _saidNeeds[made] = now;
        }
        return now;
    }

    /// <summary>The caption file made for a clip, read once per file path.</summary>
    private CaptionsFile? SaidHeard(string path) {
        var made = SaidFile(path);
        // The cache is keyed by clip path but checked against the caption file path. A change of
        // track or language therefore reads the new file, even for the same clip.
        if (!_saidHeard.TryGetValue(path, out var heard) || !string.Equals(heard.made, made, StringComparison.OrdinalIgnoreCase))
        {
            heard = (made is null ? null : CaptionsFile.Read(made), made);
            _saidHeard[path] = heard;
        }
        return heard.file;
    }

    /// <summary>
    /// The caption file to play for a clip: the made one while reviewing or while the timeline owns no lines, else one
    /// carrying the timeline's lines moved to the clip, remembered until the file, the timeline's version or the read file change.
    /// </summary>
    private string? SaidPlayed(string path) {
        var said = SaidFile(path);
        // When reviewing, when there is no caption file, or when the timeline owns no lines, the
        // made file is played as it is and any merged entry is dropped.
        if (Reviewing || said is null || !_timeline.SaidOwned) {
            _saidPlayed.Remove(path);
            return said;
        }
        var made = SaidHeard(path);
        // The merged file is reused only while the caption file, the timeline's version and the
        // read file object are all unchanged. ReferenceEquals catches a reread after Written.
        if (_saidPlayed.TryGetValue(path, out var shown) && shown.file == said && shown.version == _timeline.SaidVersion &&
            ReferenceEquals(shown.heard, made))
            return shown.cleaned;
        var paths = OnThePage();
        var at = paths.ToList().FindIndex(one => string.Equals(one, path, StringComparison.OrdinalIgnoreCase));
        var shift = SaidShift(Math.Max(at, 0));
        var lines = new List<CaptionsLine>();
        var ids = new Dictionary<(long, string), long>();
        foreach (var (id, line) in _timeline.SaidShownLines)
            if (paths.Count <= 1 || ClipOfSource((line.From + line.To) / 2) == at) {
                // Lines are moved back by the clip's shift into the clip's own seconds before they
                // are merged.
                var moved = line.MovedBy(-shift);
                lines.Add(new CaptionsLine(moved.From, moved.To, moved.Text, moved.Words));
                // Each line's id is keyed by its start and text after the move, matching how
                // SaidIdOf looks up a played line.
                ids[(Timeline.KeyOf(moved.From), moved.Text)] = id;
            }
        // When no file has been read yet, an empty one is built on the track the choices would
        // use, so the timeline's lines can still be written out.
        var merged = made ?? new CaptionsFile(SaidMaking is { } choices
            ? SaidAsk(Math.Max(at, 0), path, choices).track
            : 0, "", [], true);
        // If the edit produces nothing, the plain caption file is played instead.
        var cleaned = CaptionsStore.Edited(merged, lines) ?? said;
        _saidPlayed[path] = (said, _timeline.SaidVersion, made, cleaned, ids);
        return cleaned;
    }

    /// <summary>The timeline line a played line came from, by its start and its text; nothing once its clip or file moved.</summary>
    private long? SaidIdOf(string path, CaptionsLine played) =>
        _saidPlayed.TryGetValue(path, out var shown) && shown.ids.TryGetValue((Timeline.KeyOf(played.From), played.Text), out var id)
            ? id
            : null;

    /// <summary>A clip's caption file opened for playing and read for editing: nothing while there is none to play, opened again whenever the file to play changes.</summary>
    private (ClipCaptions? clips, CaptionsFile? file) SaidOf(string path) {
        var said = SaidPlayed(path);
        // The player captions are reopened only when the file path to play changes. The old handle
        // is disposed first, so a path change never leaks a handle.
        if (!_saidRead.TryGetValue(path, out var read) || !string.Equals(read.said, said, StringComparison.OrdinalIgnoreCase)) {
            read.clips?.Dispose();
            read = said is null
                ? (null, null, null)
                : (ClipCaptions.Open(said), CaptionsFile.Read(said), said);
            _saidRead[path] = read;
        }
        return (read.clips, read.file);
    }

    /// <summary>Forgets every clip's captions, their moving and their drawing, so the next read starts afresh.</summary>
    private void ForgetCaptions() {
        foreach (var (clips, _, _) in _saidRead.Values)
            clips?.Dispose();
        _saidRead.Clear();
        _saidHeard.Clear();
        _saidNeeds.Clear();
        _saidPlayed.Clear();
        _saidTracks.Clear();
        _saidSent.Clear();
        _saidAsked = "";
        _saidTrouble = null;
        _saidRowFor = "";
        // The per-scene sent frames are zeroed too, so the next show resends placement to every
        // scene.
        Array.Fill(_sceneSaidSent, default((double, double, double, double)));
    }

    /// <summary>Sends each clip's captions to the player, placed where the page puts them; the clip being pressed on is placed without a window of its own.</summary>
    private void ShowTheCaptions() {
        ListenForCaptions();
        AskForCaptions();
        ShowCaptionsRow();

        var paths = OnThePage();
        var position = Shown(_timeline.Position);
        // A place is worked out only when captions are made, shown somewhere, and (when not
        // reviewing) the timeline shows them at this position. Otherwise every clip is sent null
        // and cleared.
        var place = SaidMade && SaidShownAnywhere && (Reviewing || _timeline.CaptionsAt(position))
            ? SaidPlaceNow()
            : null;
        var pressed = Reviewing
            ? (ofRecord: -1, to: true, seconds: double.NaN)
            : _timeline.PressedAt(position);
        // Only a clip pressed at a start point (to false) counts as under the press. That clip is
        // placed against the whole frame, not its own window.
        var under = pressed.Item1 >= 0 && !pressed.Item2 ? ClipOfSource(pressed.Item3) : -1;
        for (var g = 0; g < paths.Count; g++) {
            var (clips, file) = place is null ? (clips: null, file: null) : SaidOf(paths[g]);
            CaptionsLook look = default;
            (double middle, double bottom, double width) frame = default;
            if (clips is not null && place is { } at) {
                look = SaidLookNow(at);
                var width = CaptionsChoices.WidthAt(at.Left);
                // The box is placed from the bottom. 1 - top - height turns the top-based setting
                // into a bottom edge, with the box centred on left.
                var height = SaidBoxHeight(look.Size);
                var (left, top, wide, high) = OnTheDecodersFrame(
                    g == under ? null : WindowOfClip(g, position),
                    at.Left - width / 2, 1 - at.Bottom - height, width, height);
                frame = (left + wide / 2, top + high, wide);
                // The font is scaled by how much the decoder's frame stretched the box. For
                // example, a box 0.1 high that maps to 0.2 doubles the size. A zero height leaves
                // it as it is.
                look.Size = (float)(look.Size * (height > 0 ? high / height : 1));
            }
            // The sent list grows to cover every clip index before use.
            while (_saidSent.Count <= g)
                _saidSent.Add(default);
            var sent = _saidSent[g];
            // Nothing is resent when the captions, look and frame match what the player last got,
            // which avoids a redraw each tick.
            if (ReferenceEquals(clips, sent.clips) && look.Equals(sent.look) && frame == sent.frame)
                continue;
            _saidSent[g] = (clips, look, frame);
            _player?.Captions(g, clips, look, clips is null ? 0 : 1, frame.middle, frame.bottom, frame.width);
            _redraw = true;
        }
        ShowBesideCaptions();
        ShowSaidKey();
    }

    /// <summary>A one-touch caption toggle in the transport row, hidden until shown otherwise.</summary>
    private Button MakeSaidKey() {
        var key = TransportKey(Glyph("\uE51C", 18), "", 32);
        key.IsVisible = false;
        key.Click += (_, _) => ToggleCaptions();
        return key;
    }

    /// <summary>Turns the wanted captions on or off, while the choice is on.</summary>
    private void ToggleCaptions() {
        if (_recentSettings is not { } settings || SaidChoices is not { Enabled: true })
            return;
        // While editing, the key flips the timeline's eye, as the overlays' keys do.
        if (!Reviewing) {
            ToggleCaptionsTrack();
            return;
        }
        settings.Set("window.show_captions", SaidShown ? "false" : "true");
        ShowTheCaptions();
    }

    /// <summary>Shows the toggle as the page is: its glyph whether the captions are wanted, its tooltip what it does, what is still being made, or why there are none.</summary>
    private void ShowSaidKey() {
        if (_saidKey is null)
            return;
        var choices = SaidChoices;
        var shown = choices is { Enabled: true } && !_still;
        var making = HasFile && CaptionsStore.Progress(_path).Now;
        var fetching = SpeechDownload.Fetching is not null;
        var state = (shown, SaidShownHere, making, fetching, _saidTrouble);
        // The tooltip and glyph are rebuilt only when one of these five inputs changes.
        if (state == _saidKeyState)
            return;
        _saidKeyState = state;
        if (_saidKey.Content is TextBlock glyph) {
            glyph.Text = SaidShownHere ? "\uE51C" : "\uE51E";
            Snug(glyph);
        }
        // The download message wins over any trouble, and trouble wins over the show or hide hint.
        ToolTip.SetTip(_saidKey, fetching
            ? Language.Of("Captions will show once the speech model has downloaded.")
            : _saidTrouble ?? (Reviewing ? Language.Of(SaidShownHere ? "Hide captions (C)" : "Show captions (C)")
                // In the editor C picks nothing, so the tip names no key there, as the overlays' do.
                : Language.Of(SaidShownHere ? "Hide captions" : "Show captions")) +
              (making ? "\n" + Language.Of("Still being made: they show as they come.") : ""));
        FitTransport();
    }

    /// <summary>Which clip the learner is at, and where in it: the reviewed clip's, else the clip pressed at the shown position.</summary>
    private (int clip, double seconds)? SaidMoment() {
        var position = _timeline.Position;
        if (Reviewing)
            return (0, position);
        var (ofRecord, to, timeline) = _timeline.PressedAt(Shown(position));
        // There is no moment when nothing is pressed or the pressed time is not a number. An index
        // outside the page also gives none.
        if (ofRecord < 0 || double.IsNaN(timeline))
            return null;
        var at = ClipOfSource(timeline);
        return at < 0 || at >= OnThePage().Count ? null : (at, FileSecondsOf(at, timeline));
    }

    /// <summary>The caption under the learner right now, with the clip it belongs to.</summary>
    private (string path, CaptionsLine line)? SaidNow() {
        if (!SaidOn || SaidMoment() is not { } moment)
            return null;
        var path = OnThePage()[moment.clip];
        return SaidOf(path).file?.LineAt(moment.seconds) is { } line ? (path, line) : null;
    }

    /// <summary>Edits the caption under the learner, in place.</summary>
    private void EditSaidLine() {
        var was = SaidNow();
        if (was is null || !SaidEditable(was.Value.path))
            return;
        var (path, line) = was.Value;
        var box = new TextBox { Text = line.Text, Width = 420, AcceptsReturn = false, TextWrapping = TextWrapping.Wrap };
        var save = new Button { Content = Language.Of("Save", "file"), Classes = { "accent" }, IsDefault = true };
        var drop = new Button { Content = Language.Of("Cancel"), IsCancel = true };
        var flyout = new Flyout
        {
            Placement = PlacementMode.Center,
            Content = new StackPanel
            {
                Margin = new Thickness(4),
                Spacing = 10,
                Children =
                {
                    new TextBlock { Text = Language.Of("Caption"), FontSize = 13, Opacity = 0.7 },
                    box,
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { drop, save } },
                },
            },
        };
        save.Click += (_, _) => {
            flyout.Hide();
            var said = box.Text ?? "";
            // Blank text and unchanged text are ignored, so nothing is saved for them.
            if (said.Trim() == "" || said == line.Text)
                return;
            SaidChanged(path, line, said);
        };
        drop.Click += (_, _) => flyout.Hide();
        flyout.ShowAt(_screen);
    }

    /// <summary>A caption line said in other words: on the timeline's own lines while editing, in the clip's
    /// caption file while reviewing; what was read of it is read again.</summary>
    private void SaidChanged(string path, CaptionsLine line, string words) {
        if (!Reviewing && SaidIdOf(path, line) is { } id) {
            if (_timeline.PutSaidRight(id, words))
                RememberCut();
        }
        else if (SaidPlayed(path) is not { } file || !CaptionsStore.PutRight(path, file, line, words))
            return;
        _saidHeard.Remove(path);
        _saidPlayed.Remove(path);
        _saidRead.Remove(path);
        ShowTheCaptions();
    }

    /// <summary>Whether the caption of a clip can be edited: always while editing, and while reviewing only once its captions are done and no longer being made.</summary>
    private bool SaidEditable(string clip) => Reviewing
        ? SaidEditable(true, CaptionsStore.Progress(clip).Now, SaidFile(clip) is { } file && CaptionsFile.Read(file) is { Done: true })
        : true;

    /// <summary>Whether a caption can be edited: outside the player always, in it only when its file is done and not being made.</summary>
    public static bool SaidEditable(bool player, bool making, bool done) => !player || (!making && done);
}
