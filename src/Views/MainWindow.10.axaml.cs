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
        // What one press means to a game running in front of the window.
        public enum GameMove
        {
            Nothing,
            Minimize,
            CloseToTray,
            Reopen,
            ReopenMinimized,
        }

        struct Edges
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        // An item with a thin mark at its left edge, the content centred beside it.
        static readonly FuncControlTemplate<ContentControl> MarkedTemplate = new((owner, scope) =>
        {
            // ClipToBounds stays off here and on the grid, because the mark's -2 left margin draws
            // it past the item's edge.
            var root = new Border { Name = "Root", ClipToBounds = false };
            scope.Register("Root", root);
            root.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            root.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
            var grid = new Grid { ClipToBounds = false };
            root.Child = grid;
            var mark = new Border
            {
                Name = "Mark",
                Width = 3,
                CornerRadius = new CornerRadius(0, 2, 2, 0),
                Margin = new Thickness(-2, 1, 0, 1),
                Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Stretch,
                IsHitTestVisible = false,
            };
            scope.Register("Mark", mark);
            grid.Children.Add(mark);
            var presenter = new ContentPresenter { VerticalAlignment = VerticalAlignment.Center };
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            presenter.Bind(Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
            grid.Children.Add(presenter);
            return root;
        });

        // Opens the export card for one clip, with what can be learned about it first.
        async Task CaptionsChosen(string path, string? place)
        {
            long fileSize;
            // Without a readable file size there is nothing to export, so the card is never
            // opened.
            try { fileSize = new FileInfo(path).Length; }
            catch (Exception) { return; }
            double seconds = 0;
            int width = 0, height = 0;
            double fps = 0;
            string codec = "";
            bool hdr = false, tenBit = false, noAudio = false;
            int tracks = 0;
            ClipInfo? info = null;
            // The shared lookup runs off the UI thread; any failure leaves info null and falls
            // through to a direct probe.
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
                try
                {
                    // Every field stays at its zero default when the probe returns null, so the
                    // card still opens with unknown size, rate and codec.
                    var probed = await MediaInfo.GetAsync(path, Thumbnails.VersionOf(new FileInfo(path)));
                    seconds = probed?.Duration.TotalSeconds ?? 0;
                    width = probed?.Width ?? 0;
                    height = probed?.Height ?? 0;
                    fps = probed?.Fps ?? 0;
                    codec = probed?.Codec ?? "";
                    hdr = probed?.Hdr ?? false;
                    tenBit = probed?.TenBit ?? false;
                    // A null probe gives false here, not true, so unknown audio is treated as
                    // present.
                    noAudio = probed?.AudioTracks == 0;
                    tracks = probed?.AudioTracks ?? 0;
                }
                catch (Exception) { }
            }
            string? match = null;
            try { match = await Task.Run(() => Catalogue.CharacterFromFile(path)); }
            catch (Exception) { }
            var drawn = OverlayForExport(new[] { path });
            var saidAt = CaptionsForExport();
            var asking = SaidAskedBySettings(info);
            Func<string, string> shownSaid = text => ApplyTranscription(path, text);
            // Captions are carried into the export only when the caption choices are enabled and
            // the window setting is anything but "false".
            Func<string, string>? carried = new CaptionsChoices(_settings).Enabled && _settings.Value("window.show_captions") != "false"
                ? text => _client.TranscribeFile(path, text) : null;
            var (presses, said) = await Task.Run(() => InputDisplay.Shared.Events(
                path, tracks, File.GetLastWriteTimeUtc(path), _settings.Value("window.input_display")));
            var overlays = presses.Concat(said).ToList();
            // One token shared by StillAsync and both Release calls, so the still is tied to this
            // card alone.
            var still = new object();
            // The webcam is laid onto the picture only when it is shown and an encoder is
            // available.
            var laying = WebcamShown && !_noEncoder;
            var spots = ExportRequest.GameSpots(_settings, new[] { path });
            var (webcams, anchor) = await Task.Run(() =>
                Webcam.Shared.Events(path, WebcamShown ? replacedWebcam : null, laying ? spot => AnchorInUse(path, spot) : null));
            // Without an anchor the webcam takes the whole share, 1.
            double webcamShare = anchor?.Item2.Share ?? 1;
            // A webcam that is hidden in the window but has an anchor makes the export ask about
            // it separately.
            var askAlone = !WebcamShown && anchor != null;
            string? replacedAs = null;
            bool webcamOnTop = OverlayOrder.WebcamOnTop(_settings);
            var end = webcams.Concat(overlays).ToList();
            Func<VerticalLayout, string> frontPressSide = webcam => ExportRequest.LayoutAndTracks(webcam, presses, said, false, tenBit, webcamOnTop, width, height);
            var request = ExportRequest.Head(path, 0, -1, match, null, null, null, null, null, 0, end, false, null, null, webcamOnTop, OverlayOrder.Of(_settings), null, shownSaid, carried, askAlone);
            // The first matching cause wins, in this order: a non-MP4 container, B-frames, webcam,
            // input overlay, then burned-in captions. A null reason means the clip can be copied
            // without encoding.
            string? reason = !path.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) ? Language.Of("Only MP4 videos can be copied, so this one needs encoding")
                : info?.Reordered == true ? Language.Of("Videos with B-frames cannot be copied, so this one needs encoding")
                : webcams.Count > 0 ? Language.Of("The webcam needs encoding")
                : presses.Count > 0 ? Language.Of("The input overlay needs encoding")
                : said.Count > 0 ? Language.Of("Captions shown on the picture need encoding")
                : null;
            var source = new ExportSource(path, request, seconds, fileSize, AskAsync,
                () => SayCaptions(path, asking), shown => ShowCaptions(path, shown, saidAt),
                width, height, fps, codec, _codecs.ToList(), hdr, tenBit,
                () => Thumbnails.StillAsync(path, still), !_noEncoder, true, noAudio, false, reason, 0,
                req => OnMain(() => CardRequestRaised(req)),
                webcams.Count > 0, presses.Count > 0,
                webcams.Count + overlays.Count > 0 && width > 0 && height > 0 ? frontPressSide : null,
                said.Count > 0, false, null);
            // With no place given, the card opens under "Custom".
            var card = new ExportCard(source, place ?? "Custom");
            card.Exported += exported =>
            {
                _browser.Upsert(new ClipData(exported, new FileInfo(exported).Length,
                    DateTime.UtcNow, seconds,
                    LibraryModel.Game(exported), History.IsFavourite(exported),
                    null, null, width, height));
                // Runs after the library entry is upserted, so listeners see the exported clip
                // already present.
                CardRequestRaised(new GarmezaRequest("EXPORTED"));
            };
            card.RevealRequested += RevealInLibrary;
            card.PlayRequested += ShowPlayer;
            card.EditRequested += ShowEditor;
            try { await Modals.ShowAsync(card); }
            finally
            {
                // A card still running in the background keeps using the still, so it is released
                // only when the card is gone; otherwise it is released as soon as the modal
                // closes.
                if (card.InBackground) card.Gone += () => Thumbnails.Release(still);
                else Thumbnails.Release(still);
            }
        }

        // Asks for the Stream Deck software to open the plugin's install
        // prompt. True when it was asked for.
        async Task<bool> InstallStreamDeck(bool remind)
        {
            // Only an unprompted install, not a reminder, skips the confirmation card, and only
            // while the plugin is still Behind.
            var firstTime = !remind && SettingsView.Deck == DeckPlugin.Behind;
            // The app is checked before the package so the message names the first thing missing.
            if (!StreamDeck.SoftwareInstalled)
            {
                Say(new Notice { Title = Language.Of("The Stream Deck app was not found on this computer."), Tone = NoticeTone.Problem });
                return false;
            }
            if (StreamDeck.Package == null)
            {
                Say(new Notice { Title = Language.Of("The Stream Deck plugin was not found next to GARMEZA."), Tone = NoticeTone.Problem });
                return false;
            }
            if (!firstTime)
            {
                var card = new StreamDeckCard(remind);
                await Modals.ShowAsync(card);
                if (!card.Install) return false;
            }
            if (!StreamDeck.Install())
            {
                Say(new Notice { Title = Language.Of("The Stream Deck app could not be opened."), Tone = NoticeTone.Problem });
                return false;
            }
            return true;
        }

        // Tells the client the window stepped beside a game, or came back.
        // Best-effort: a client that is not running needs nothing.
        async void SendAway(bool away)
        {
            // A failed send clears _awaySaid, so the away state counts as not yet told.
            try { await _client.SendAsync("WINDOW_AWAY " + (away ? "1" : "0")); }
            catch (Exception) { _awaySaid = null; }
        }

        // The settings page open in the settings, kept while another page of the window shows.
        private SettingCategory? _category;

        // The settings page on screen, or null while the window shows another page.
        private SettingCategory? SettingsShown => ReferenceEquals(PageHost.Content, _settingsPage) ? _category : null;

        // Shows one page of the settings, asked for by the sidebar, a link or the window's history.
        private async Task SelectCategoryAsync(SettingCategory category)
        {
            _category = category;
            if (category.Id != "search") _lastSettingsPage = category.Id;
            // The capture page is the list of what is recorded; every other page is the settings view's.
            _settingsPage.Body = category.Id == "capture" ? _gameListView : _settingsView;
            if (!_settingsLoaded) await LoadSettingsAsync();
            _settingsView.Show(category, _settings, _audioDevices, _presets, _hdrAvailable, _tenBitCodecs, _library, null, _target, _codecs, null, _displays);
        }

        // Shows what a search of every setting finds; leaving the search goes back to the page it left.
        private async Task SearchSettingsAsync(string text)
        {
            if (text.Length == 0)
            {
                await SelectCategoryAsync(SettingCatalog.Categories.FirstOrDefault(one => one.Id == _lastSettingsPage) ?? SettingCatalog.FirstOpened);
                return;
            }
            await SelectCategoryAsync(SettingCatalog.Search(text));
        }
    }
}
