using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>The overlays page's live stage: the test background with your webcam, the input overlay and
/// the captions placed on it, landscape and portrait, and the cards that hold each overlay's settings.
/// Written from the page's closures in SettingsView.RowClosures, .OverlaysPage and .OverlayClosures.</summary>
public partial class SettingsView : UserControl
{
    /// <summary>The setting the test background is kept in.</summary>
    const string TestBackgroundKey = "input_overlay.preview_picture";

    private sealed partial class OverlayCard
    {
        private bool _picked, _over;

        public OverlayCard(string id, Control body, Grip grip)
        {
            Id = id;
            Body = body;
            Grip = grip;
        }

        /// <summary>The overlay's section: webcam, input_overlay or captions.</summary>
        public string Id { get; }

        /// <summary>The card's settings, shown under the tabs while the card is picked.</summary>
        public Control Body { get; }

        public Grip Grip { get; }
        public required Grid Head { get; init; }
        public required Control Toggle { get; init; }
        public required TextBlock Title { get; init; }
        public required Border Lit { get; init; }
        public required Control Sign { get; init; }

        public void Pick(bool picked)
        {
            _picked = picked;
            Wear();
        }
    }

    /// <summary>A setting's choices, value and words.</summary>
    static IReadOnlyList<(string Value, string Label)> Options(SettingDescriptor setting) =>
        (setting.Choices ?? []).Select(choice => (choice.Value, choice.Label)).ToList();

    /// <summary>A drop-down of choices that shows the current one; a pick goes to picked, and one that
    /// is none of them shows none.</summary>
    static ComboBox ChoiceBox(IReadOnlyList<(string Value, string Label)> options, Func<string> current, Action<string> picked,
        List<Action> follow)
    {
        var box = new ComboBox { ItemsSource = options.Select(option => Language.Of(option.Label)).ToList(), MinWidth = 150 };
        // Set while the box is put to the current value, so that isn't taken as a pick.
        var showing = false;
        void show()
        {
            showing = true;
            box.SelectedIndex = options.Select(option => option.Value).ToList().IndexOf(current());
            showing = false;
        }
        box.SelectionChanged += (_, _) =>
        {
            if (!showing && box.SelectedIndex >= 0 && box.SelectedIndex < options.Count) picked(options[box.SelectedIndex].Value);
        };
        show();
        follow.Add(show);
        return box;
    }

    /// <summary>Whether a game has a place of its own for an overlay, so it can be put back.</summary>
    static bool HasOwnPlaces(string? game) => game is not null
        && (EditorView.Places.Games.Contains(game, StringComparer.OrdinalIgnoreCase)
            || EditorView.WebcamGames.Games.Contains(game, StringComparer.OrdinalIgnoreCase));

    /// <summary>The overlays page's stage and cards, and what follows the settings on them.</summary>
    private sealed class OverlayStage
    {
        readonly SettingsView _view;
        readonly SettingsModel _model;
        readonly WebcamChoices _webcam;
        readonly OverlayChoices _presses;
        readonly CaptionsChoices _talk;
        readonly List<Action> _follow;
        readonly WebcamSource _source;
        readonly OverlayClock _clock;
        readonly List<OverlayCanvas> _canvases = [];
        readonly PreviewStage _main, _beside;
        readonly PreviewStage[] _stages;
        readonly StageRow _stageRow;
        readonly bool _sideways;
        readonly Dictionary<string, OverlayCard> _cards = new(StringComparer.Ordinal);
        readonly CardDeck _deck = new();
        readonly Border _marker = new()
        {
            Height = 2, Background = Palette.Accent, HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom, IsHitTestVisible = false, IsVisible = false,
        };
        readonly Panel _bodies = new();
        readonly TextBlock _said = new() { FontSize = 12, Foreground = Palette.TextSecondary, TextWrapping = TextWrapping.Wrap };
        double _landscape = 16.0 / 9;
        bool _noPicture = true;
        (double, double)? _marked;
        (bool, bool)? _saidFetchedFor;

        public OverlayStage(SettingsView view, SettingsModel model, WebcamChoices webcam, OverlayChoices presses,
            CaptionsChoices talk, List<Action> follow)
        {
            _view = view;
            _model = model;
            _webcam = webcam;
            _presses = presses;
            _talk = talk;
            _follow = follow;
            _source = view._webcamSource = new WebcamSource(webcam, model);
            _clock = view._overlayClock = new OverlayClock();
            _sideways = Sideways(view.Bounds.Size);
            _main = NewStage();
            _beside = NewStage();
            _stages = [_main, _beside];
            _main.Slot = new Border { CornerRadius = new CornerRadius(5), ClipToBounds = true, Child = _main.Stage };
            _beside.Slot = new Border { CornerRadius = new CornerRadius(5), ClipToBounds = true, Child = _beside.Stage };
            Shape(_beside, true);
            _stageRow = new StageRow(Tallest, () => _landscape) { Children = { _main.Slot } };
            foreach (var stage in _stages)
            {
                AddReset(stage.Camera, () => stage.Camera.Portrait ? _webcam.PortraitOwnOn(_view.PortraitBlurNow) : _webcam.X is not null || _webcam.Y is not null || _webcam.Corner != "bottom_right",
                    () => _webcam.Unmove(stage.Camera.Portrait, _view.PortraitBlurNow));
                AddReset(stage.Keys, () => true, () => _presses.Unmove(stage.Keys.Portrait, _view.PortraitBlurNow));
                AddReset(stage.Said, () => true, () => _talk.Unmove(stage.Said.Portrait, _view.PortraitBlurNow));
            }
            Arrange();
        }

        public StageRow Row => _stageRow;
        public PreviewStage Main => _main;
        public PreviewStage Beside => _beside;
        public CardDeck Deck => _deck;
        public bool SidewaysLaid => _sideways;

        PreviewStage NewStage()
        {
            var one = new PreviewStage
            {
                Picture = new WebcamPreview(_webcam, _source) { Corners = new CornerRadius(5), ShowsWebcam = false },
                Camera = new WebcamPreview(_webcam, _source) { Corners = new CornerRadius(5), Bare = true },
                Keys = new OverlayPreview(_presses, _clock) { Corners = new CornerRadius(5), Bare = true },
                Said = new CaptionsPreview(_talk) { ZIndex = 3 },
                Opening = NewOpening(),
            };
            var stage = new WebcamStage { Background = Brushes.Black, ClipToBounds = true };
            stage.Children.Add(one.Picture);
            stage.Children.Add(one.Camera);
            stage.Children.Add(one.Keys);
            stage.Children.Add(one.Opening);
            stage.Children.Add(one.Said);
            one.Stage = stage;
            // Each overlay is given the area the other one shows, so the camera and the key presses
            // line up with each other.
            one.Camera.Others = one.Keys.Shown;
            one.Keys.Others = one.Camera.Shown;
            _canvases.Add(one.Keys);
            return one;
        }

        /// <summary>Shown over the stage while your camera opens.</summary>
        static Border NewOpening() => new()
        {
            IsVisible = false,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(10, 4),
            Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)),
            Child = new TextBlock { Text = Language.Of("Opening your camera…"), Foreground = Brushes.White, FontSize = 12 },
        };

        void Shape(PreviewStage one, bool portrait)
        {
            // Portrait stages are 9∶16; landscape ones take the shape of the picture.
            var aspect = portrait ? 0.5625 : _landscape;
            one.Stage!.Aspect = aspect;
            one.Picture.Portrait = one.Camera.Portrait = one.Keys.Portrait = one.Said.Portrait = portrait;
            // Portrait parts keep their own shape, so only landscape ones are reshaped here.
            if (!portrait)
            {
                one.Picture.Aspect = one.Camera.Aspect = one.Keys.Aspect = one.Said.Aspect = aspect;
                foreach (Control part in new Control[] { one.Picture, one.Camera, one.Keys, one.Said }) part.InvalidateMeasure();
                one.Keys.Redraw();
            }
            one.Stage.InvalidateMeasure();
        }

        /// <summary>A "Reset position" menu on an overlay, live only while it has been moved.</summary>
        void AddReset(Control overlay, Func<bool> moved, Action unmove)
        {
            var row = new MenuItem { Header = Language.Of("Reset position") };
            row.Click += (_, _) =>
            {
                unmove();
                Redraw();
            };
            overlay.ContextMenu = new ContextMenu { ItemsSource = new[] { row } };
            // On the tunnel, so the row is live or not before the menu opens.
            overlay.AddHandler(InputElement.ContextRequestedEvent, (_, _) => row.IsEnabled = moved(), Avalonia.Interactivity.RoutingStrategies.Tunnel);
        }

        double Tallest()
        {
            // Before the first layout the height is nought, so 900 stands in for it.
            var height = _view.Bounds.Height > 0 ? _view.Bounds.Height : 900;
            return _sideways ? BesideTallest(height) : TabbedTallest(height);
        }

        /// <summary>The stages for the view picked: landscape, portrait, or both side by side.</summary>
        public void Arrange()
        {
            Shape(_main, OverlaysView == 1);
            var besideShown = OverlaysView == 2;
            if (besideShown != _stageRow.Children.Contains(_beside.Slot!))
            {
                if (besideShown) _stageRow.Children.Add(_beside.Slot!);
                else _stageRow.Children.Remove(_beside.Slot!);
            }
            _stageRow.InvalidateMeasure();
        }

        /// <summary>The test background on every stage; a landscape stage takes its shape, between 16∶9 and 32∶9.</summary>
        public void ShowPicture(Bitmap? shown)
        {
            _noPicture = shown is null;
            var aspect = shown is { PixelSize: { Width: > 0, Height: > 0 } pixels }
                ? Math.Clamp((double)pixels.Width / pixels.Height, 16.0 / 9, 32.0 / 9)
                : 16.0 / 9;
            if (Math.Abs(aspect - _landscape) > 0.001)
            {
                _landscape = aspect;
                Arrange();
            }
            foreach (var stage in _stages)
            {
                stage.Picture.Picture = shown;
                stage.Camera.Picture = shown;
                stage.Said.Picture = shown;
                stage.Keys.Room = stage.Camera.Room;
            }
        }

        public bool NoPicture => _noPicture;

        /// <summary>The stages follow the settings: what each shows and in which order the overlays stack.</summary>
        public void FollowOverlays()
        {
            var order = OverlayOrder.Cards(_model);
            foreach (var stage in _stages)
            {
                var portrait = stage.Camera.Portrait;
                stage.Picture.Blur = stage.Camera.Blur = stage.Keys.Blur = stage.Said.Blur = _view.PortraitBlurNow;
                var showsWebcam = _webcam.Enabled && OverlayOrder.ShownOn(_model, "webcam", portrait);
                stage.Camera.ShowsWebcam = showsWebcam;
                stage.Keys.IsVisible = OverlayOrder.ShownOn(_model, "input_overlay", portrait);
                var showsSaid = _talk.Enabled && OverlayOrder.ShownOn(_model, "captions", portrait);
                if (stage.Said.IsVisible != showsSaid) stage.Said.IsVisible = stage.Said.Running = showsSaid;
                stage.Keys.Room = stage.Camera.Room;
                // The keys learn that the webcam stands low when it is in a bottom corner.
                stage.Keys.WebcamLow = showsWebcam && stage.Camera.ShownSpot.Corner.StartsWith("bottom", StringComparison.Ordinal);
                AutomationProperties.SetName(stage.Camera, Language.Of(portrait
                    ? "Where the editor puts your webcam on a portrait version"
                    : "Where your webcam goes on new clips"));
                AutomationProperties.SetName(stage.Keys, Language.Of(portrait
                    ? "Where the editor starts the overlay on a portrait version, 9:16, for every clip"
                    : "Where the overlay shows on your clips"));
                // One up keeps every overlay above the picture at the default of nought.
                stage.Camera.ZIndex = 1 + OverlayOrder.Height(order, "webcam");
                stage.Keys.ZIndex = 1 + OverlayOrder.Height(order, "input_overlay");
                stage.Said.ZIndex = 1 + OverlayOrder.Height(order, "captions");
            }
            foreach (var card in _cards.Values)
            {
                card.Body.IsVisible = card.Id == _overlayPicked;
                card.Pick(card.Id == _overlayPicked);
            }
            if (_cards.TryGetValue("input_overlay", out var presses))
            {
                presses.Body.Opacity = _presses.Enabled ? 1 : 0.4;
                presses.Body.IsEnabled = _presses.Enabled;
            }
            if (_cards.TryGetValue("captions", out var captions))
            {
                captions.Body.Opacity = _talk.Enabled ? 1 : 0.4;
                captions.Body.IsEnabled = _talk.Enabled;
            }
        }

        /// <summary>The switches follow the settings where they changed elsewhere.</summary>
        public void FollowToggles()
        {
            foreach (var (key, toggle) in _view._toggles)
            {
                var on = _model.Value(key).Equals("true", StringComparison.OrdinalIgnoreCase);
                if (toggle.IsChecked != on) toggle.IsChecked = on;
            }
        }

        /// <summary>Everything drawn again from the settings as they stand.</summary>
        public void Redraw()
        {
            _source.Follow();
            foreach (var stage in _stages)
            {
                stage.Picture.InvalidateVisual();
                stage.Camera.InvalidateVisual();
            }
            foreach (var canvas in _canvases) canvas.Redraw();
            _clock.Wake();
            FollowSaid();
        }

        /// <summary>What your camera's picture is, said under the stage, and the opening mark over it.</summary>
        public void FollowSaid()
        {
            _said.Text = _source.Said;
            _said.IsVisible = _webcam.Enabled && _said.Text.Length > 0;
            _main.Opening.IsVisible = _beside.Opening.IsVisible = _source.Opening;
        }

        public TextBlock Said => _said;

        /// <summary>The captions follow their switch on the stages; turned on, the speech model they need is
        /// fetched (once for each wish), and turned off, what was fetched is let go.</summary>
        public void FollowCaptions()
        {
            foreach (var stage in _stages)
            {
                var shown = _talk.Enabled && OverlayOrder.ShownOn(_model, "captions", stage.Said.Portrait);
                stage.Said.IsVisible = shown;
                stage.Said.Running = shown;
                if (shown) stage.Said.Redraw();
            }
            var wanted = (_talk.Enabled, _talk.English && _talk.LanguagesWord != "en");
            if (_talk.Enabled)
            {
                if ((_saidFetchedFor is not { } fetched || fetched != wanted) && SpeechDownload.Problem == null)
                    _ = SpeechDownload.StartAsync(wanted.Item2, false);
            }
            else
            {
                SpeechDownload.Stop();
                CaptionsStore.LetGo();
            }
            // Kept even when a problem held the start back, so the same wish starts nothing until it changes.
            _saidFetchedFor = wanted;
        }

        /// <summary>The webcam's framing: its picture with the crop box over it, and the way back to the whole.</summary>
        public Control Framing()
        {
            var cropper = new WebcamCropper(_webcam, _source) { Height = 200 };
            var whole = new Button { Content = Language.Of("Use the whole picture"), HorizontalAlignment = HorizontalAlignment.Left };
            whole.Click += (_, _) => cropper.Whole();
            var framing = new StackPanel
            {
                Spacing = 6,
                Margin = new Thickness(0, 10, 0, 10),
                Children =
                {
                    new TextBlock { Text = Language.Of("Framing"), FontSize = 14 },
                    new Border { CornerRadius = new CornerRadius(5), Background = Brushes.Black, ClipToBounds = true, Child = cropper },
                    whole,
                },
            };
            AutomationProperties.SetName(cropper, Language.Of("Framing"));
            _follow.Add(() =>
            {
                cropper.Follow();
                framing.Opacity = _webcam.Enabled ? 1 : 0.4;
                framing.IsEnabled = _webcam.Enabled;
            });
            return framing;
        }

        /// <summary>The portrait version's camera: the main stage's in the portrait view, else the one beside it.</summary>
        WebcamPreview PortraitCamera() => OverlaysView == 1 ? _main.Camera : _beside.Camera;

        /// <summary>The webcam's size: the landscape one (a game's own while a game is picked), and the
        /// portrait version's beside it, each shown where its view shows.</summary>
        public Control WebcamSizes()
        {
            var size = SettingRow.Spinner(10, 50, 5, _webcam.SizePercent, "%", 110);
            var portraitSize = SettingRow.Spinner(10, 100, 5, PortraitCamera().ShownSpot.SizePercent, "%", 110);
            AutomationProperties.SetName(portraitSize, Language.Of("Size on a portrait version"));
            // Set while a value is written from the settings, so it isn't saved back as an edit.
            var putting = false;
            size.ValueChanged += (_, _) =>
            {
                if (!putting && size.Value is decimal value) _webcam.Set("size_percent", ((int)value).ToString(CultureInfo.InvariantCulture));
            };
            portraitSize.ValueChanged += (_, _) =>
            {
                if (!putting && portraitSize.Value is decimal value && (int)value != PortraitCamera().ShownSpot.SizePercent)
                    _webcam.SetSpot(PortraitCamera().ShownSpot with { SizePercent = (int)value }, true, _view.PortraitBlurNow);
            };
            Control marked(string glyph, Control field)
            {
                var mark = Icons.Ink(glyph, 16);
                mark.Opacity = 0.75;
                // The marks tell the two apart where both views show.
                _follow.Add(() => mark.IsVisible = OverlaysView == 2);
                return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { mark, field } };
            }
            var landscape = marked("\uE685", size);
            var portrait = marked("\uEE2F", portraitSize);
            _follow.Add(() =>
            {
                landscape.IsVisible = OverlaysView != 1;
                portrait.IsVisible = OverlaysView != 0;
                putting = true;
                if (size.Value != _webcam.SizePercent) size.Value = _webcam.SizePercent;
                if (portraitSize.Value != PortraitCamera().ShownSpot.SizePercent) portraitSize.Value = PortraitCamera().ShownSpot.SizePercent;
                putting = false;
            });
            return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { landscape, portrait } };
        }

        /// <summary>Where an overlay shows: landscape, portrait or both. Burned into the video, it shows on
        /// both, and says so.</summary>
        public Control ShownOn(string key)
        {
            var section = key[..key.IndexOf('.')];
            bool drawnIn() => _model.Value(section + ".draw_in").Trim() == "true";
            string placement() => drawnIn() ? "both" : _model.Value(key).Trim().ToLowerInvariant() switch
            {
                "landscape" => "landscape",
                "portrait" => "portrait",
                _ => "both",
            };
            var segments = Segments([("landscape", "Landscape"), ("portrait", "Portrait"), ("both", "Both")], placement, value =>
            {
                _model.Set(key, value);
                // The stages pick up the new placement.
                Follow();
            }, _follow);
            ToolTip.SetShowOnDisabled(segments, true);
            _follow.Add(() => ToolTip.SetTip(segments, drawnIn() ? Language.Of("Burned into the video, it shows on both.") : null));
            return segments;
        }

        /// <summary>Said under the captions' source while they would be made from a microphone that isn't
        /// recorded, with the way to the page that turns it on.</summary>
        public Control MicNote()
        {
            var turnOn = new Button
            {
                Content = Language.Of("Turn it on in Audio"),
                Classes = { "link" },
                Padding = default,
                MinWidth = 0,
                MinHeight = 0,
                FontSize = 12,
                Cursor = new Cursor(StandardCursorType.Hand),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            turnOn.Click += (_, _) => _view.PageRequested?.Invoke("audio");
            var note = new StackPanel
            {
                Spacing = 2,
                Margin = new Thickness(0, 0, 0, 10),
                Children =
                {
                    new TextBlock { Text = Language.Of("Your microphone isn't recorded, so captions can't hear you."), FontSize = 12, Foreground = Palette.WarningText, TextWrapping = TextWrapping.Wrap },
                    turnOn,
                },
            };
            _follow.Add(() => note.IsVisible = MicUnheard(_talk.From, _model.Value("audio.microphone")));
            return note;
        }

        /// <summary>One overlay's card: its switch and name on a tab, its rows in the body.</summary>
        public OverlayCard Card(string id, string name, string glyph, SettingDescriptor enabled, Control rows)
        {
            var card = _view.BuildOverlayCard(id, name, glyph, enabled, rows);
            _cards[id] = card;
            Wire(card);
            card.Head.PointerPressed += (_, e) =>
            {
                // A press on the switch is the switch's own.
                if (e.Source is Visual pressed && pressed.GetSelfAndVisualAncestors().Contains(card.Toggle)) return;
                PickCard(id);
            };
            card.KeyDown += (_, e) =>
            {
                if (ReferenceEquals(e.Source, card) && e.Key is Key.Enter or Key.Space)
                {
                    e.Handled = true;
                    PickCard(id);
                }
            };
            _bodies.Children.Add(card.Body);
            return card;
        }

        /// <summary>A card is dragged by its grip to restack the overlays, or stepped with the arrow keys.</summary>
        void Wire(OverlayCard card)
        {
            var grip = card.Grip;
            grip.PointerPressed += (_, e) =>
            {
                if (!e.GetCurrentPoint(grip).Properties.IsLeftButtonPressed || TopLevel.GetTopLevel(grip) is not { } top) return;
                e.Pointer.Capture(grip);
                e.Handled = true;
                _deck.Take(card, e.GetPosition(top));
            };
            grip.PointerMoved += (_, e) =>
            {
                if (!_deck.Carrying(card) || TopLevel.GetTopLevel(grip) is not { } top) return;
                _deck.Carry(e.GetPosition(top));
                MoveMarker(false);
            };
            grip.PointerReleased += (_, e) =>
            {
                if (!_deck.Carrying(card)) return;
                e.Pointer.Capture(null);
                _deck.Drop();
            };
            // A lost capture ends the drag, so a carried card isn't left hanging.
            grip.PointerCaptureLost += (_, _) => _deck.Drop();
            grip.KeyDown += (_, e) =>
            {
                var by = e.Key switch { Key.Left or Key.Up => -1, Key.Right or Key.Down => 1, _ => 0 };
                if (by == 0) return;
                e.Handled = true;
                _deck.Step(card, by);
                grip.Focus(NavigationMethod.Directional);
            };
        }

        public void PickCard(string id)
        {
            if (!_cards.ContainsKey(id) || _overlayPicked == id) return;
            _overlayPicked = id;
            Follow();
        }

        /// <summary>The cards' order, left to right, is the overlays' from top to bottom.</summary>
        public void KeepOrder()
        {
            _model.Set("overlays.order", OverlayOrder.Word(OverlayOrder.Keeping(OverlayOrder.Cards(_model),
                _deck.Order.OfType<OverlayCard>().Select(card => card.Id))));
            Follow();
        }

        /// <summary>The accent line under the picked card; it slides to a newly picked one.</summary>
        public void MoveMarker(bool animate)
        {
            if (!_cards.TryGetValue(_overlayPicked, out var card) || card.Bounds.Width <= 0) return;
            var carrying = _deck.Carrying(card);
            // A carried card's drag offset is its transform's; the line stays under it.
            var shift = carrying && card.RenderTransform is { } moved ? moved.Value.M31 : 0;
            var left = card.Bounds.X + shift;
            var width = card.Bounds.Width;
            if (_marked is { } was && Math.Abs(was.Item1 - left) < 0.5 && Math.Abs(was.Item2 - width) < 0.5) return;
            var slide = animate && !carrying && _marked.HasValue && _marker.IsVisible;
            _marker.Transitions = slide ? Motion.On(Layoutable.WidthProperty, Visual.RenderTransformProperty, Motion.Normal) : null;
            _marker.Width = width;
            _marker.RenderTransform = TransformOperations.Parse(
                string.Format(CultureInfo.InvariantCulture, "translateX({0:0.##}px)", left));
            _marker.IsVisible = true;
            _marked = (left, width);
        }

        /// <summary>The tabs: the cards in the overlays' order with the line under the picked one.</summary>
        public Border Tabs(IEnumerable<OverlayCard> cards)
        {
            var order = OverlayOrder.Cards(_model);
            _deck.Deal(cards.OrderBy(card => order.ToList().IndexOf(card.Id) is var at && at < 0 ? int.MaxValue : at));
            _deck.Reordered += KeepOrder;
            _deck.LayoutUpdated += (_, _) => MoveMarker(_deck.Moving);
            var edge = new Border
            {
                Height = 3, VerticalAlignment = VerticalAlignment.Bottom, Background = Palette.Surface,
                BorderBrush = Palette.SurfaceEdge, BorderThickness = new Thickness(1, 1, 1, 0),
            };
            _deck.Margin = _marker.Margin = new Thickness(0, 0, 0, 2);
            var tabs = new Border { Margin = new Thickness(0, 12, 0, 0), Child = new Panel { Children = { edge, _deck, _marker } } };
            Dress(tabs);
            _follow.Add(() => MoveMarker(true));
            return tabs;
        }

        /// <summary>The picked card's rows, under the tabs.</summary>
        public Border Body()
        {
            var body = new Border
            {
                CornerRadius = new CornerRadius(0, 0, 3, 3),
                Background = Palette.Surface,
                BorderBrush = Palette.SurfaceEdge,
                BorderThickness = new Thickness(1, 0, 1, 1),
                Padding = new Thickness(0, 3, 0, 0),
                Child = _bodies,
            };
            Dress(body);
            return body;
        }

        public void Follow()
        {
            foreach (var action in _follow.ToList()) action();
        }

        /// <summary>Which view of the stage shows: landscape, portrait or both.</summary>
        public Control Versions()
        {
            var versions = Segments([("landscape", "Landscape"), ("portrait", "Portrait"), ("both", "Both")],
                () => OverlaysViewWord, word =>
                {
                    OverlaysViewWord = word;
                    Arrange();
                    Follow();
                }, _follow);
            AutomationProperties.SetName(versions, Language.Of("Preview"));
            versions.HorizontalAlignment = HorizontalAlignment.Left;
            return versions;
        }

        /// <summary>Fill or fit for the portrait version; only where a portrait shows.</summary>
        public Control Looks()
        {
            var looks = PortraitLooks(() =>
            {
                Follow();
                Redraw();
            });
            _follow.Add(() =>
            {
                looks.IsVisible = OverlaysView != 0;
                looks.On = _view.PortraitBlurNow ? 1 : 0;
            });
            return looks;
        }

        /// <summary>The foot of the stage: snapping on the left, the views under the stages and the test
        /// background on the right.</summary>
        public Control Foot(Button background, TextBlock backgroundWords)
        {
            var snapWords = new TextBlock { Text = Language.Of("Snapping"), VerticalAlignment = VerticalAlignment.Center };
            var snapMark = Icons.Ink("\uEFED", 16);
            var snapping = new Button
            {
                Padding = new Thickness(10, 0, 12, 0),
                MinHeight = 30,
                Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { snapMark, snapWords } },
            };
            AutomationProperties.SetName(snapping, Language.Of("Snapping"));
            void showSnap()
            {
                if (OverlaySnap.On)
                {
                    snapMark.Foreground = Palette.Accent;
                    if (Application.Current is { } app && app.TryFindResource("ButtonHoverBrush", out var found) && found is IBrush brush)
                        snapping.Background = brush;
                }
                else
                {
                    snapMark.ClearValue(TextBlock.ForegroundProperty);
                    snapping.ClearValue(TemplatedControl.BackgroundProperty);
                }
            }
            snapping.Click += (_, _) =>
            {
                OverlaySnap.On = !OverlaySnap.On;
                showSnap();
            };
            showSnap();
            var versions = Versions();
            var looks = Looks();
            var foot = (PreviewFoot?)null;
            double? anchor(Control? slot) => slot is { IsVisible: true, Bounds.Width: > 0 } && foot is not null
                && slot.TranslatePoint(new Point(slot.Bounds.Width / 2, 0), foot) is { } point ? point.X : null;
            foot = new PreviewFoot
            {
                Leading = snapping,
                Middle = versions,
                Second = looks,
                Trailing = background,
                FirstCentre = () => anchor(_main.Slot),
                SecondCentre = () => _stageRow.Children.Contains(_beside.Slot!) ? anchor(_beside.Slot) : null,
                Compact = (key, compact) =>
                {
                    var words = key == snapping ? snapWords : backgroundWords;
                    words.IsVisible = !compact;
                    ((Button)key).Padding = compact ? new Thickness(9, 0, 9, 0) : new Thickness(10, 0, 12, 0);
                    ToolTip.SetTip(key, compact ? Language.Of(key == snapping ? "Snapping" : "Change test background") : null);
                },
                Margin = new Thickness(0, 8, 0, 0),
                Children = { snapping, versions, looks, background },
            };
            // The runs are centred under the stages, so the foot follows the stages' size.
            _stageRow.PropertyChanged += (_, e) =>
            {
                if (e.Property == Visual.BoundsProperty) foot.InvalidateArrange();
            };
            return foot;
        }

        /// <summary>The stage's strip: the stages side by side at the width a 16∶9 frame takes.</summary>
        public Control Strip() => new StageFrame(Tallest) { Children = { _stageRow } };

        /// <summary>The test background: the words saying what it is, the button that changes it, and how it
        /// loads — the chosen file, the newest screenshot or clip, or the picked game's own picture.</summary>
        public TestBackground Background(TextBlock words, Button choose, Func<string?> game)
        {
            var asked = 0;
            var chosen = false;
            var said = new TextBlock { FontSize = 12, Foreground = Palette.TextSecondary, TextWrapping = TextWrapping.Wrap };

            void showSaid() => said.IsVisible = said.Foreground == Palette.Red || _noPicture && !string.IsNullOrEmpty(said.Text);

            async void load()
            {
                // Only the newest load writes: an older one finds its number gone after each wait.
                var mine = ++asked;
                var picked = game();
                var place = PreviewPictures.PlaceOf(_model, TestBackgroundKey, picked);
                // What was shown here last comes at once, before the slower look.
                if (string.IsNullOrEmpty(said.Text) && StoodOn.TryGetValue(TestBackgroundKey, out var stood) && stood.Place == place)
                {
                    ShowPicture(stood.Picture);
                    said.Text = stood.Words;
                    chosen = stood.Own;
                }
                var result = await PreviewPictures.FindAsync(_model, TestBackgroundKey, picked);
                if (mine != asked) return;
                // A game with nothing saved shows its store picture, else the one with no game.
                if (result.Picture is null && picked is not null)
                {
                    var art = await PreviewPictures.GameArtAsync(picked);
                    if (mine != asked) return;
                    if (art is not null)
                    {
                        stand(art, string.Format(CultureInfo.CurrentCulture, Language.Of("Nothing saved of {0} yet, so its picture from the store"), PlayRows.GameTitle(picked)), false);
                        return;
                    }
                    result = await PreviewPictures.FindAsync(_model, TestBackgroundKey, null);
                    if (mine != asked) return;
                }
                stand(result.Picture, result.Said, result.Chosen);

                void stand(Bitmap? picture, string text, bool own)
                {
                    ShowPicture(picture);
                    said.Text = text;
                    said.Foreground = Palette.TextSecondary;
                    chosen = own;
                    StoodOn[TestBackgroundKey] = (place, picture, text, own);
                    showSaid();
                }
            }

            choose.Click += async (_, _) =>
            {
                var (file, removed) = await _view.ChooseTestBackgroundAsync(_model, chosen);
                if (removed)
                {
                    // Back to the latest screenshot.
                    _model.Set(TestBackgroundKey, "");
                    load();
                }
                else if (file is not null && await PreviewPictures.TryAsync(file) is not null)
                {
                    _model.Set(TestBackgroundKey, file);
                    load();
                }
                else if (file is not null)
                {
                    // A load still under way would write over the reason.
                    asked++;
                    said.Text = PreviewPictures.Unreadable(file);
                    said.Foreground = Palette.Red;
                    showSaid();
                }
            };
            AutomationProperties.SetName(choose, Language.Of("Change test background"));
            return new TestBackground(said, choose, load);
        }

        /// <summary>Where the overlays stand for each game: the games with clips or places of their own, the
        /// one picked, and the way back to the places every game shares.</summary>
        public Control PlacesPicker()
        {
            var options = new List<string?>();
            var games = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var picker = new ComboBox { MinWidth = 96, VerticalAlignment = VerticalAlignment.Center };
            var reset = new Button { Content = Language.Of("Reset"), VerticalAlignment = VerticalAlignment.Center };
            ToolTip.SetTip(reset, Language.Of("Forget this game's own places"));
            AutomationProperties.SetName(picker, Language.Of("Positions for"));
            var showing = false;
            _view._placesPicker = picker;

            void fill()
            {
                options.Clear();
                // Slot nought is every game: no game of its own.
                options.Add(null);
                options.AddRange(games.OrderBy(PlayRows.GameTitle, StringComparer.CurrentCultureIgnoreCase));
                showing = true;
                picker.ItemsSource = options.Select(game => game is null ? Language.Of("Every game") : PlayRows.GameTitle(game)).ToList();
                picker.SelectedIndex = Math.Max(0, options.IndexOf(_placesGame));
                showing = false;
                reset.IsVisible = HasOwnPlaces(_placesGame);
            }

            picker.SelectionChanged += (_, _) =>
            {
                if (showing || picker.SelectedIndex < 0 || picker.SelectedIndex >= options.Count) return;
                _placesGame = options[picker.SelectedIndex];
                _webcam.Game = _presses.Game = _placesGame;
                reset.IsVisible = HasOwnPlaces(_placesGame);
                _view._overlaysBackground?.Load();
                Redraw();
            };
            reset.Click += (_, _) =>
            {
                if (_placesGame is not { } game) return;
                EditorView.Places.Forget(game);
                EditorView.WebcamGames.Forget(game);
                EditorView.SayPlacesChanged();
                _webcam.FollowPlaces();
                _presses.FollowPlaces();
                reset.IsVisible = HasOwnPlaces(_placesGame);
                Redraw();
            };
            // A place moved for a game shows the way back to the shared ones.
            void moved() => reset.IsVisible = HasOwnPlaces(_placesGame);
            picker.AttachedToVisualTree += (_, _) => EditorView.PlacesChanged += moved;
            picker.DetachedFromVisualTree += (_, _) => EditorView.PlacesChanged -= moved;

            async Task find()
            {
                var roots = new[] { FileKind.Replay, FileKind.Recording, FileKind.Screenshot }
                    .Select(kind => FileKinds.FolderFor(_model, kind)).ToList();
                var found = await Task.Run(() => GameFolders(roots));
                if (!ReferenceEquals(_view._placesPicker, picker)) return;
                found.AddRange(InstalledForTest.Select(shelf => shelf.Game));
                games.Clear();
                games.UnionWith(found);
                games.UnionWith(EditorView.Places.Games);
                games.UnionWith(EditorView.WebcamGames.Games);
                // A game no longer found anywhere falls back to every game's places.
                if (_placesGame is { } picked && !games.Contains(picked))
                {
                    _placesGame = null;
                    _webcam.Game = _presses.Game = null;
                }
                fill();
                // Names learned later reorder the list.
                if (await PlayRows.LearnNames(games) && ReferenceEquals(_view._placesPicker, picker)) fill();
            }

            _webcam.Game = _presses.Game = _placesGame;
            fill();
            _ = find();
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children = { new TextBlock { Text = Language.Of("Positions for"), VerticalAlignment = VerticalAlignment.Center }, picker, reset },
            };
            _view._placesRow = row;
            return row;
        }

        /// <summary>Lets go of the camera, the clock and what the stage listened to.</summary>
        public void Leave()
        {
            _webcam.Listen(false);
            if (ReferenceEquals(_view._webcamSource, _source)) _view._webcamSource = null;
            if (ReferenceEquals(_view._overlayClock, _clock)) _view._overlayClock = null;
        }
    }

    /// <summary>Captions made from your voice hear nothing while your microphone isn't recorded.</summary>
    static bool MicUnheard(string from, string microphone) =>
        from == "voice" && !microphone.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);

    /// <summary>Fill or fit, as picked for the portrait version.</summary>
    bool PortraitBlurNow => _portraitBlur;
}
