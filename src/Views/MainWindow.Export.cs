using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

// The export card opened from a list or a view: one clip shared, or several joined; the export
// that goes on after its card is put away; and the licence card.
public partial class MainWindow
{
    private LicenseCard? _licenseCard;
    private bool _portalOpened;

    // ---- Export ----

    /// <summary>Whether the webcam shows on the clips in the window (and so in what they export).</summary>
    private bool WebcamShown => _settings.Value("window.show_webcam") != "false";

    /// <summary>The captions a clip is asked for by the settings: which track, which languages, and English.</summary>
    private (int Track, string Language, bool English) SaidAskedBySettings(ClipInfo? info)
    {
        var choices = new CaptionsChoices(_settings);
        return CaptionsStore.Asked(choices.From, choices.Language, choices.English, info?.VoiceTrack ?? -1, info?.AudioTracks ?? 0);
    }

    /// <summary>A clip with a webcam place while the window hides the webcam: the export asks about it.</summary>
    private static bool WebcamNoticeWanted(string path) => Player.WebcamPlaceAndLook(path) is not null;

    /// <summary>The input overlay of each clip, where it is switched on.</summary>
    private IReadOnlyList<OverlaySettings>? OverlayForExport(IReadOnlyList<string> paths)
    {
        var choices = new OverlayChoices(_settings);
        return choices.Enabled ? paths.Select(path => choices.SettingsFor(path, EditorView.Places)).ToList() : null;
    }

    /// <summary>Where the captions stand on the picture, where they are switched on.</summary>
    private (double Left, double Bottom)? CaptionsForExport()
    {
        var choices = new CaptionsChoices(_settings);
        return choices.Enabled ? (choices.Left, choices.Bottom) : null;
    }

    /// <summary>A still of the clip for the card, held until the card lets it go.</summary>
    private static async Task<Bitmap?> HeldStillAsync(string path, object holder)
    {
        var version = Thumbnails.VersionOf(new FileInfo(path));
        var still = await Thumbnails.GetAsync(path, 640, version);
        Thumbnails.Hold(holder, Thumbnails.Key(path, 640, version), still);
        return still;
    }

    /// <summary>The views showing a clip let go of it while the export replaces it, and take it again after.</summary>
    private void SuspendViews(string path)
    {
        foreach (var view in new[] { _editorView, _playerView }.Where(view => view.FilePath == path))
            view.Suspend();
    }

    private void ResumeViews(string path, string? now, bool ok)
    {
        foreach (var view in new[] { _editorView, _playerView }.Where(view => view.FilePath == path))
        {
            var front = ReferenceEquals(PageHost.Content, view);
            if (ok)
            {
                view.Show(now ?? path);
                if (!front) view.Suspend();
            }
            else if (front) view.Resume();
        }
    }

    /// <summary>Opens the export card for one clip, with what can be learned about it first.</summary>
    private async Task ShareAsync(string path, string? place)
    {
        long bytes;
        try { bytes = new FileInfo(path).Length; }
        catch (Exception) { return; }
        var info = await Task.Run(() => Clips.Probe(path, out _, out _));
        var seconds = info?.Duration.TotalSeconds ?? 0;
        var width = info?.Width ?? 0;
        var height = info?.Height ?? 0;
        var tracks = info?.AudioTracks ?? 0;
        string? match = null;
        try { match = await Task.Run(() => Matches.Load().IdsFor(new FileInfo(path))); }
        catch (Exception) { }
        var asking = SaidAskedBySettings(info);
        Func<string, string?> shownSaid = clip => CaptionsStore.Shown(clip, asking);
        Func<string, string?>? carried = new CaptionsChoices(_settings).Enabled ? clip => CaptionsStore.ShownWhole(clip, asking) : null;
        var clips = new[] { path };
        var presses = ExportRequest.Overlays(clips, 0, seconds, OverlayForExport(clips));
        var said = ExportRequest.Said(clips, 0, seconds, CaptionsForExport(), shownSaid);
        var laying = WebcamShown && !_noEncoder;
        var webcams = ExportRequest.Webcams(clips, seconds, laying, ExportRequest.GameSpots(_settings, clips), new[] { (width, height) });
        var webcamShare = Player.WebcamPlaceAndLook(path) is { } placed ? placed.look.Share : 1;
        var webcamOnTop = OverlayOrder.WebcamOnTop(_settings);
        var order = OverlayOrder.Of(_settings);
        var layers = webcams.Concat(presses).Concat(said).ToList();
        var askAlone = !WebcamShown && WebcamNoticeWanted(path);
        var request = ExportRequest.Head(path, 0, -1, match, layers: layers, webcamOnTop: webcamOnTop, order: order,
            captionsFile: shownSaid, carriedCaptions: carried, noWebcam: askAlone);
        string? Vertical(VerticalLayout layout) => ExportRequest.Head(path, 0, -1, match,
            layers: VerticalShare.Layers(layout, seconds, width, height, tracks,
                webcams.Count > 0 ? webcams[0] : null, presses.Count > 0 ? presses[0] : null,
                new WebcamChoices(_settings), new OverlayChoices(_settings), webcamShare,
                said.Count > 0 ? said[0] : null, new CaptionsChoices(_settings)).ToList(),
            dark: true, canvas: layout.Frame, webcamOnTop: webcamOnTop, order: order,
            captionsFile: shownSaid, carriedCaptions: carried);
        // The first cause found is why the clip cannot be copied as it is.
        string? reason = !path.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) ? Language.Of("Only MP4 videos can be copied, so this one needs encoding")
            : info?.Reordered == true ? Language.Of("Videos with B-frames cannot be copied, so this one needs encoding")
            : webcams.Count > 0 ? Language.Of("The webcam needs encoding")
            : presses.Count > 0 ? Language.Of("The input overlay needs encoding")
            : said.Count > 0 ? Language.Of("Captions shown on the picture need encoding")
            : null;
        var still = new object();
        string? replacedAs = null;
        var source = new ExportSource(path, request, seconds, bytes, AskAsync,
            () => SuspendViews(path), ok => ResumeViews(path, replacedAs, ok),
            width, height, info?.Fps ?? 0, info?.CodecToken ?? "", _codecs.ToList(), info?.Hdr ?? false, info?.TenBit ?? false,
            () => HeldStillAsync(path, still), !_noEncoder, true, tracks == 0, false, reason, bytes,
            now =>
            {
                replacedAs = now;
                _libraryView.Stars.Rename(path, now);
            },
            webcams.Count > 0, presses.Count > 0, width > 0 && height > 0 ? Vertical : null, said.Count > 0, true);
        var card = new ExportCard(source, place);
        card.Exported += _ => _libraryView.RefreshFiles();
        try { await Modals.ShowAsync(card); }
        finally
        {
            // A card going on in the background still shows the still; it is let go with the card.
            if (card.InBackground) card.Gone += () => Thumbnails.Release(still);
            else Thumbnails.Release(still);
        }
    }

    /// <summary>Opens the export card for several clips joined into one, with fades between them if asked.</summary>
    private async Task CombineAsync(IReadOnlyList<string> paths, bool fades)
    {
        if (paths.Count == 0) return;
        // Clips that differ cannot be copied one after the other: only encoding joins them.
        var copies = await Task.Run(() => Clips.CanJoin(paths));
        var infos = (await Task.Run(() => paths.Select(path => Clips.Probe(path, out _, out _)).ToList()))
            .Select(info => info ?? default).ToList();
        var lengths = infos.Select(info => info.Duration.TotalSeconds).ToList();
        var seconds = lengths.Sum();
        long bytes = 0;
        foreach (var path in paths)
        {
            try { bytes += new FileInfo(path).Length; }
            catch (Exception) { }
        }
        string? match = null;
        try
        {
            var read = Matches.Load();
            match = ExportRequest.MatchesOf(paths, Enumerable.Range(0, paths.Count), path => read.IdsFor(new FileInfo(path)));
        }
        catch (Exception) { }
        // Half a second of fade between clips, less when either is short.
        var pieces = paths.Select((_, i) => new ExportPiece(i, 0, -1, 1, null,
            fades && i > 0 ? Math.Min(0.5, Math.Min(lengths[i - 1], lengths[i]) / 2) : 0)).ToList();
        var asked = paths.Select((path, i) => (path, SaidAskedBySettings(infos[i])))
            .ToDictionary(one => one.path, one => one.Item2);
        Func<string, string?> shownSaid = clip => asked.TryGetValue(clip, out var asking) ? CaptionsStore.ShownWhole(clip, asking) : null;
        var laying = WebcamShown && !_noEncoder;
        var sizes = infos.Select(info => (info.Width, info.Height)).ToList();
        var webcams = ExportRequest.Webcams(paths, seconds, laying, ExportRequest.GameSpots(_settings, paths), sizes);
        var askAlone = !WebcamShown && paths.Any(WebcamNoticeWanted);
        var request = ExportRequest.Head(paths[0], 0, -1, match, pieces: pieces, also: paths.Skip(1).ToList(),
            layers: webcams, webcamOnTop: OverlayOrder.WebcamOnTop(_settings), order: OverlayOrder.Of(_settings),
            captionsFile: shownSaid, noWebcam: askAlone);
        var first = infos[0];
        var source = new ExportSource(paths[0], request, seconds, bytes, AskAsync, () => { }, _ => { },
            first.Width, first.Height, first.Fps, first.CodecToken, _codecs.ToList(), first.Hdr, first.TenBit,
            null, !_noEncoder, true, infos.All(info => info.AudioTracks == 0), true,
            !copies ? Language.Of("These clips differ, so only encoding can join them")
                : webcams.Count > 0 ? Language.Of("The webcam needs encoding") : null, bytes,
            HasWebcam: webcams.Count > 0, Others: paths.Skip(1).ToList());
        var card = new ExportCard(source);
        card.Exported += _ => _libraryView.RefreshFiles();
        await Modals.ShowAsync(card);
    }

    /// <summary>The title strip's chip for an export put in the background; it brings the card back.</summary>
    private void ShowExportAway()
    {
        var away = ExportCard.Away;
        ExportAway.IsVisible = away is not null;
        if (away is not null)
            ExportAway.Content = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Language.Of("Exporting {0:0}%"), away.Fraction * 100);
    }

    /// <summary>Brings the export put in the background back to the front.</summary>
    private async Task ShowExportAwayAsync()
    {
        if (ExportCard.Away is not { } away) return;
        await Modals.ShowAsync(away);
    }

    /// <summary>The export's progress on the taskbar button, and on the chip.</summary>
    private void ExportOnTaskbar()
    {
        _taskbarButtons.Exporting(ExportCard.Running is { } running && ReferenceEquals(running.Home, this) ? running.Fraction : null);
        if (ExportCard.Away is not null) ShowExportAway();
    }

    // ---- The licence ----

    /// <summary>
    /// The licence card stands over the window while the licence stops recording; it goes when the
    /// licence is fine again. Put off ("Not now"), it comes back only when what it would say changes.
    /// </summary>
    private async void ShowLicenseCard()
    {
        var license = _license;
        bool stops = license.State is "expired" or "elsewhere" or "invalid" or "none"
            || license.Lapsed || license.HeldUntil > 0 || license.OfflineTooLong(DateTimeOffset.UtcNow);
        if (!stops)
        {
            _licenseCard?.Lift();
            return;
        }
        if (_licenseCard is { } open)
        {
            open.Show(license);
            return;
        }
        var card = new LicenseCard(license)
        {
            Buy = BuyAsync,
            UseHere = UseHereAsync,
            Manage = ManageAsync,
            Activate = async key => await LicenseReplyAsync($"LICENSE_ACTIVATE {key.Trim()}"),
            TryAgain = async () => await LicenseReplyAsync(license.State == "none" ? "LICENSE_TRIAL" : "LICENSE_CHECK"),
            AddDays = AddDaysAsync,
        };
        if (card.Summary == _licensePutOffTitle && license.State == _licensePutOff) return;
        _licenseCard = card;
        try { await Modals.ShowAsync(card); }
        finally { _licenseCard = null; }
        if (card.PutOff)
        {
            _licensePutOff = license.State;
            _licensePutOffTitle = card.Summary;
        }
    }

    /// <summary>Runs a licence verb for the card: null when it went through, else why not. The licence is read again either way.</summary>
    private async Task<string?> LicenseReplyAsync(string verb)
    {
        var reply = await AskAsync(verb);
        await LoadLicenseStatusAsync();
        return reply.Ok ? null : NoticeStack.Reason(reply.ErrorMessage);
    }

    /// <summary>Opens where a licence is bought.</summary>
    private Task BuyAsync()
    {
        var address = _license.BuyUrl.Length > 0 ? _license.BuyUrl : "https://garmeza.com/buy";
        if (ExternalLink.Open(address) != LinkOpened.Opened)
            Say(new Notice { Title = Language.Of("The page could not be opened."), Detail = address, Tone = NoticeTone.Problem, Copyable = true, Copied = address });
        return Task.CompletedTask;
    }

    /// <summary>Opens the subscription's own page, whose link the service asks for; the licence is read again on coming back.</summary>
    private async Task ManageAsync()
    {
        var reply = await AskAsync("LICENSE_PORTAL");
        var address = reply.Ok ? reply.Lines().FirstOrDefault(line => line.StartsWith("url=", StringComparison.Ordinal))?[4..] : null;
        if (address is null)
        {
            Say(new Notice
            {
                Title = Language.Of("The subscription page could not be opened."),
                Detail = NoticeStack.Reason(reply.Ok ? Language.Of("Paddle answered without a portal link") : reply.ErrorMessage),
                Tone = NoticeTone.Problem,
                Key = "license",
            });
            return;
        }
        _portalOpened = ExternalLink.Open(address) == LinkOpened.Opened;
    }

    /// <summary>Moves the licence to this PC from the one it is in use on.</summary>
    private async Task UseHereAsync()
        => await LicenseActionAsync("LICENSE_USE_HERE", Language.Of("GARMEZA is now in use on this PC."), Language.Of("GARMEZA could not be moved to this PC."));

    /// <summary>Adds days to an ended trial: null when they were added, else why not.</summary>
    private Task<string?> AddDaysAsync() => LicenseReplyAsync("LICENSE_EXTEND");

    /// <summary>Back from the subscription page: what was done there shows in the licence.</summary>
    private async Task RecheckAfterPortalAsync()
    {
        if (!_portalOpened) return;
        _portalOpened = false;
        await LicenseReplyAsync("LICENSE_CHECK");
    }
}
