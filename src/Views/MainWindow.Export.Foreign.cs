// Another version's export opener for one clip (CaptionsChosen), moved here from MainWindow.Settings.cs.
// It is written against names this program does not have (_browser, ClipData, LibraryModel, History,
// GarmezaRequest, CardRequestRaised, Catalogue, InputDisplay, Webcam.Shared, MediaInfo.Shared); the
// program's own opener is ShareAsync in MainWindow.Export.cs. Kept out of the build (see the csproj).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Threading;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views
{
    public partial class MainWindow : Window
    {
        // Opens the export card for one clip, with what can be learned about it first.
        async Task CaptionsChosen(string path, string? place)
        {
            // A file whose size cannot be read ends the opener before any card is built; the size
            // also goes to the export source as the clip's byte count.
            long fileSize;
            try { fileSize = new FileInfo(path).Length; }
            catch (Exception) { return; }
            double seconds = 0;
            int width = 0, height = 0;
            double fps = 0;
            string codec = "";
            bool hdr = false, tenBit = false, noAudio = false;
            int tracks = 0;
            ClipInfo? info = null;
            // The lookup runs on the thread pool; a throw is swallowed and leaves info null, so
            // the else branch probes the file instead.
            try { info = await Task.Run(() => MediaInfo.Shared.Get(path, Thumbnails.VersionOf(new FileInfo(path)))); }
            catch (Exception) { }
            if (info is { } clip)
            {
                width = clip.Width;
                height = clip.Height;
                fps = clip.Fps;
                codec = clip.CodecToken;
                hdr = clip.Hdr;
                tenBit = clip.TenBit;
                noAudio = clip.AudioTracks == 0;
                tracks = clip.AudioTracks;
                seconds = clip.Duration.TotalSeconds;
            }
            else
            {
                // If this probe returns null or throws, every value keeps its zero default: 0
                // seconds, 0 by 0, and an empty codec. A zero width or height later withholds the
                // vertical layout builder.
                try
                {
                    var probed = await MediaInfo.GetAsync(path, Thumbnails.VersionOf(new FileInfo(path)));
                    seconds = probed?.Duration.TotalSeconds ?? 0;
                    width = probed?.Width ?? 0;
                    height = probed?.Height ?? 0;
                    fps = probed?.Fps ?? 0;
                    codec = probed?.Codec ?? "";
                    hdr = probed?.Hdr ?? false;
                    tenBit = probed?.TenBit ?? false;
                    // When probed is null, null == 0 is false, so an unknown clip counts as having
                    // audio, while tracks still reads 0.
                    noAudio = probed?.AudioTracks == 0;
                    tracks = probed?.AudioTracks ?? 0;
                }
                catch (Exception) { }
            }
            // A failed lookup leaves match null, and Head receives it as it is.
            string? match = null;
            try { match = await Task.Run(() => Catalogue.CharacterFromFile(path)); }
            catch (Exception) { }
            var drawn = OverlayForExport(new[] { path });
            var saidAt = CaptionsForExport();
            var asking = SaidAskedBySettings(info);
            Func<string, string> shownSaid = text => ApplyTranscription(path, text);
            // Captions are carried into the export only when the captions choices are enabled and
            // window.show_captions is not exactly "false"; otherwise carried stays null.
            Func<string, string>? carried = new CaptionsChoices(_settings).Enabled && _settings.Value("window.show_captions") != "false"
                ? text => _client.TranscribeFile(path, text) : null;
            // The presses and captions come back as two lists. They are joined into the layers,
            // and each is also counted on its own below to pick the reason and the source's flags.
            var (presses, said) = await Task.Run(() => InputDisplay.Shared.Events(
                path, tracks, File.GetLastWriteTimeUtc(path), _settings.Value("window.input_display")));
            var overlays = presses.Concat(said).ToList();
            var still = new object();
            // Laying the webcam needs both that the window shows it and that an encoder is
            // available.
            var laying = WebcamShown && !_noEncoder;
            var spots = ExportRequest.GameSpots(_settings, new[] { path });
            var (webcams, anchor) = await Task.Run(() =>
                Webcam.Shared.Events(path, WebcamShown ? replacedWebcam : null, laying ? spot => AnchorInUse(path, spot) : null));
            double webcamShare = anchor?.Item2.Share ?? 1;
            // The export asks about the webcam alone when the window hides it yet an anchor was
            // found.
            var askAlone = !WebcamShown && anchor != null;
            string? replacedAs = null;
            bool webcamOnTop = OverlayOrder.WebcamOnTop(_settings);
            // Webcam layers come first, then presses, then captions.
            var end = webcams.Concat(overlays).ToList();
            Func<VerticalLayout, string> frontPressSide = webcam => ExportRequest.LayoutAndTracks(webcam, presses, said, false, tenBit, webcamOnTop, width, height);
            var request = ExportRequest.Head(path, 0, -1, match, null, null, null, null, null, 0, end, false, null, null, webcamOnTop, OverlayOrder.Of(_settings), null, shownSaid, carried, askAlone);
            // The first true test in this chain gives why the clip must be encoded. For example, a
            // .mkv with a webcam gets the MP4 message, not the webcam one; null means the clip can
            // be copied.
            string? reason = !path.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) ? Language.Of("Only MP4 videos can be copied, so this one needs encoding")
                : info?.Reordered == true ? Language.Of("Videos with B-frames cannot be copied, so this one needs encoding")
                : webcams.Count > 0 ? Language.Of("The webcam needs encoding")
                : presses.Count > 0 ? Language.Of("The input overlay needs encoding")
                : said.Count > 0 ? Language.Of("Captions shown on the picture need encoding")
                : null;
            // The vertical layout builder is offered only when there is at least one layer and the
            // size is known and positive.
            var source = new ExportSource(path, request, seconds, fileSize, AskAsync,
                () => SayCaptions(path, asking), shown => ShowCaptions(path, shown, saidAt),
                width, height, fps, codec, _codecs.ToList(), hdr, tenBit,
                () => Thumbnails.StillAsync(path, still), !_noEncoder, true, noAudio, false, reason, 0,
                req => OnMain(() => CardRequestRaised(req)),
                webcams.Count > 0, presses.Count > 0,
                webcams.Count + overlays.Count > 0 && width > 0 && height > 0 ? frontPressSide : null,
                said.Count > 0, false, null);
            var card = new ExportCard(source, place ?? "Custom");
            // After an export, the new file goes into the browser with its own size, the current
            // time, and this clip's length, width and height; then an EXPORTED request is raised.
            card.Exported += exported =>
            {
                _browser.Upsert(new ClipData(exported, new FileInfo(exported).Length,
                    DateTime.UtcNow, seconds,
                    LibraryModel.Game(exported), History.IsFavourite(exported),
                    null, null, width, height));
                CardRequestRaised(new GarmezaRequest("EXPORTED"));
            };
            card.RevealRequested += RevealInLibrary;
            card.PlayRequested += ShowPlayer;
            card.EditRequested += ShowEditor;
            try { await Modals.ShowAsync(card); }
            finally
            {
                // A card left in the background still shows the still, so releasing it waits for
                // the card's Gone event; otherwise it is released as soon as the modal returns.
                if (card.InBackground) card.Gone += () => Thumbnails.Release(still);
                else Thumbnails.Release(still);
            }
        }

    }
}
