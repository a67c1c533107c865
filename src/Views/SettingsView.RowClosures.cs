/*
 * Holds the state that the settings rows' event handlers and lambdas close over, so each handler
 * can reach its row's controls and the view's model. Most rows write a changed value with
 * _model.Set and then RefreshDetails, unless a HeldNumber is attached, in which case the change
 * goes to it and the model is left alone. Delete confirmations build a one-entry dictionary from
 * the row's key and the value and give it to a deleting callback, either directly or wrapped in
 * the view's AskAsync. Pickers raise a showing flag while they update their own controls, so their
 * selection and click handlers skip those updates. OverlaysPage builds the overlay preview stages
 * and shapes them to the current picture's aspect.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public partial class SettingsView : UserControl
{
    /// <summary>A whole-number row: what it shows, and how it is stored or held back.</summary>
    private sealed class NumberRow
    {
        /// <summary>
        /// Receives a map from setting key to value and answers true or false.
        /// </summary>
        public Func<IReadOnlyDictionary<string, string>, Task<bool>> deleting;
        public decimal? shown;
        public HeldNumber held;
        public SettingRow row;

        /// <summary>
        /// Wraps the deleting callback in the view's AskAsync, passing only this row's key mapped
        /// to the given value.
        /// </summary>
        internal Task<bool> ConfirmDeleteAsync(string value) =>
            row.view.AskAsync<bool>(() => deleting(new Dictionary<string, string> { [row.key] = value }));

        /// <summary>
        /// Returns whatever shown holds, which stays null until something assigns it.
        /// </summary>
        internal decimal? Value() => shown;

        internal void SetValue(decimal value)
        {
            shown = value;
            // Rounds half away from zero before truncating to a whole number, so 2.5 is stored as
            // "3" and -2.5 as "-3"; the invariant culture keeps the text free of group separators.
            string text = ((long)Math.Round(value, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture);
            // A held row passes the text to its HeldNumber and returns early, so neither the model
            // nor the details are touched.
            if (held != null)
            {
                held.Change(text);
                return;
            }
            // Writes the model before RefreshDetails so that the refresh reads the new value.
            row.view._model.Set(row.key, text);
            row.view.RefreshDetails();
        }
    }

    /// <summary>
    /// Pairs a value with its number row so that a delete can run through the row's deleting
    /// callback without the AskAsync wrapper.
    /// </summary>
    private sealed class NumberDelete
    {
        public string value;
        public NumberRow number;

        internal Task<bool> DeleteAsync() =>
            number.deleting(new Dictionary<string, string> { [number.row.key] = value });
    }

    /// <summary>A text row: stored at once, or held back until it is confirmed.</summary>
    private sealed class TextRow
    {
        public HeldNumber held;
        public Func<IReadOnlyDictionary<string, string>, Task<bool>> deleting;
        public SettingRow row;

        /// <summary>
        /// Works like NumberRow.SetValue, but the text is passed on unchanged, with no rounding and
        /// no shown copy kept.
        /// </summary>
        internal void Set(string value)
        {
            if (held != null)
            {
                held.Change(value);
                return;
            }
            row.view._model.Set(row.key, value);
            row.view.RefreshDetails();
        }

        internal Task<bool> ConfirmDeleteAsync(string value) =>
            row.view.AskAsync<bool>(() => deleting(new Dictionary<string, string> { [row.key] = value }));
    }

    /// <summary>
    /// Pairs a value with its text row for a direct delete, like NumberDelete.
    /// </summary>
    private sealed class TextDelete
    {
        public string value;
        public TextRow text;

        internal Task<bool> DeleteAsync() =>
            text.deleting(new Dictionary<string, string> { [text.row.key] = value });
    }

    /// <summary>The update switch and how often it looks.</summary>
    private sealed class UpdatesRow
    {
        /// <summary>
        /// The value to compare against in IsStored, matched case-insensitively, so a stored
        /// "Daily" matches a choice "daily".
        /// </summary>
        public string stored;
        public ComboBox every;
        public IReadOnlyList<SettingChoice> choices;
        public ToggleSwitch on;
        public SettingRow row;

        internal bool IsStored(SettingChoice choice) => choice.Value.Equals(stored, StringComparison.OrdinalIgnoreCase);

        internal void OnFrequencyChanged(object? sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, so the range check skips that case;
            // the write goes to the fixed key "updates.frequency", not to row.key.
            if (every.SelectedIndex >= 0 && every.SelectedIndex < choices.Count)
            {
                row.view._model.Set("updates.frequency", choices[every.SelectedIndex].Value);
            }
        }

        internal void OnToggled(object? sender, RoutedEventArgs e)
        {
            // A null IsChecked counts as off, and the setting is stored as lowercase "true" or
            // "false".
            bool isOn = on.IsChecked.GetValueOrDefault();
            row.view._model.Set(row.key, isOn ? "true" : "false");
            // Runs after the Set so the cascade sees the new switch value.
            row.view.ApplyUpdateCascade();
        }
    }

    /// <summary>A file name pattern and the example name it gives.</summary>
    private sealed class PatternRow
    {
        public TextBlock example;
        public TextBox box;
        public FileKind kind;
        public SettingsView view;
        /// <summary>
        /// The moment the example name is built for, passed to PatternExample each time.
        /// </summary>
        public DateTime @when;

        internal void ShowExample() =>
            example.Text = PatternExample(box.Text ?? "", kind, view._model?.Value("screenshot.format") ?? "", @when);

        internal void OnTextChanged(object? sender, TextChangedEventArgs e) => ShowExample();
    }

    /// <summary>Saving the changes, with what may have to be asked on the way.</summary>
    private sealed class SaveRun
    {
        public SettingsModel model;
        public Func<IReadOnlyDictionary<string, string>, Task<bool>> deleting;
        public Dictionary<string, string> changes;
        public Func<FileKind, string, string, Task<OldFolderCard.Choice>> old;
        public string was;
        public SettingsView view;

        /// <summary>
        /// Compares case-insensitively with "true", the same text the update switch writes.
        /// </summary>
        internal bool IsOn(string dotted) => model.Value(dotted).Equals("true", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Hands the whole change set to the deleting callback in a single call.
        /// </summary>
        internal Task<bool> DeleteAsync() => deleting(changes);

        /// <summary>
        /// Asks about the old recordings folder, passing the previous folder held in was and the
        /// current replay directory from the model.
        /// </summary>
        internal Task<OldFolderCard.Choice> AskOldFolderAsync() =>
            old(FileKind.Recording, was, model.Value("storage.replay_directory"));

        internal void Redraw()
        {
            // Redraws only if the view still shows the model this run saved; if the view has since
            // switched to another model, nothing is redrawn.
            if (ReferenceEquals(view._model, model))
            {
                view.Draw();
            }
        }
    }

    /// <summary>The caption languages: ticks in a drop-down whose closed face sums them up.</summary>
    private sealed class LanguagesPicker
    {
        /// <summary>
        /// True while Show is setting ticks and the selection, so OnSelectionChanged and
        /// LanguageTick.OnClick ignore those changes.
        /// </summary>
        public bool showing;
        public Func<IReadOnlyList<string>> languages;
        public List<CheckBox> ticks;
        /// <summary>
        /// most and least bound the closed box's width; a most of zero or less turns off width
        /// fitting.
        /// </summary>
        public double most;
        public ComboBox box;
        public double least;
        public AvaloniaList<object> items;
        public Action<string> picked;

        internal void Show()
        {
            showing = true;
            IReadOnlyList<string> on = languages();
            foreach (CheckBox tick in ticks)
            {
                // Each tick's Tag holds the language code compared against the list of languages
                // that are on.
                tick.IsChecked = on.Contains((string)tick.Tag!);
            }
            // Names follow the order of CaptionsChoices.Offered, not the order of the list that is
            // on, and are translated for display.
            List<string> names = CaptionsChoices.Offered
                .Where(one => on.Contains(one.Item1))
                .Select(one => Language.Of(one.Item2, "language"))
                .ToList();

            // Lists the first shown names and counts the rest; for five names and shown 2 it gives
            // "A, B and 3 more", while at or below shown it lists them all.
            string Summary(int shown) =>
                names.Count > shown
                    ? string.Format(CultureInfo.CurrentCulture, Language.Of("{0} and {1} more"),
                        string.Join(", ", names.Take(shown)), names.Count - shown)
                    : string.Join(", ", names);

            // Three or fewer names are listed in full; with more, only two are listed, so four
            // names give "A, B and 2 more".
            string text = Summary(names.Count <= 3 ? 3 : 2);
            if (most > 0)
            {
                // Drops one name at a time, down to a single name, while the text is wider than
                // most; with two names the loop begins at one and gives "A and 1 more" only if "A,
                // B" does not fit.
                for (int shown = Math.Min(names.Count, 3) - 1;
                     shown >= 1 && Chrome.WidthFor(new[] { text }, 0, double.MaxValue) > most;
                     shown--)
                {
                    text = Summary(shown);
                }
                // Sizes the box to the chosen text, kept between least and most.
                box.Width = Chrome.WidthFor(new[] { text }, least, most);
            }
            // Item 0 is the closed face of the box; keeping it selected makes the summary show
            // when the box is closed.
            items[0] = text;
            box.SelectedIndex = 0;
            showing = false;
        }

        internal void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // The entries are ticks rather than choices, so any selection the user makes is pulled
            // back to the summary item.
            if (!showing && box.SelectedIndex != 0)
            {
                box.SelectedIndex = 0;
            }
        }

        internal void OnKeyDown(object? sender, KeyEventArgs e)
        {
            // Space on a highlighted entry toggles that entry's checkbox and marks the key
            // handled, so the ComboBox does not act on it as well.
            if (box.IsDropDownOpen && e.Key == Key.Space && e.KeyModifiers == KeyModifiers.None
                && (e.Source as ComboBoxItem)?.Content is CheckBox tick)
            {
                e.Handled = true;
                tick.IsChecked = !tick.IsChecked.GetValueOrDefault();
            }
        }
    }

    private sealed class LanguageTick
    {
        public CheckBox tick;
        public LanguagesPicker list;

        internal void OnClick(object? sender, RoutedEventArgs e)
        {
            if (!list.showing)
            {
                // Ticked works out the new language list from the current one and this tick's code
                // and state; picked receives it, then Show redraws the ticks and the summary.
                list.picked(CaptionsChoices.Ticked(list.languages(), (string)tick.Tag!, tick.IsChecked.GetValueOrDefault()));
                list.Show();
            }
        }
    }

    /// <summary>Whether captions can be made here, and the download that would make them possible or better.</summary>
    private sealed class SpeechPanel
    {
        public CaptionsChoices talk;
        public StackPanel shell;
        /// <summary>
        /// asked records that the card was requested; askedWithLibrary records whether the captions
        /// library was present at that time.
        /// </summary>
        public bool asked;
        public bool askedWithLibrary;
        public Speech.Card card;
        public ProgressBar bar;
        public Button button;
        public TextBlock line;

        internal void StartDownload()
        {
            // The returned task is not awaited; progress comes back through
            // SpeechDownload.Changed, which calls Show.
            SpeechDownload.StartAsync(EnglishOnly(), true);
        }

        internal bool EnglishOnly() => talk.English && talk.LanguagesWord != "en";

        internal void Show()
        {
            if (!talk.Enabled)
            {
                shell.IsVisible = false;
                return;
            }
            bool library = SpeechEngine.Present;
            // Fetches the card once, and once more when the library has appeared since the last
            // request, because the card result may differ when the library is present.
            if (!asked || library && !askedWithLibrary)
            {
                asked = true;
                askedWithLibrary = library;
                // Not awaited: this pass uses the card already held, which may still be null, and
                // FetchCardAsync calls Show again once the card arrives.
                FetchCardAsync();
            }
            SpeechModel model = Speech.ModelFor(card, EnglishOnly());
            SpeechModel? fetching = SpeechDownload.Fetching;
            bool unable = Speech.Unable;
            // missing is true when either the model or the library is absent; better is true only
            // when both are present but the model wanted for this card is not.
            bool missing = !model.Present || !library;
            SpeechModel wanted = Speech.WantedFor(card, EnglishOnly());
            bool better = library && !missing && !wanted.Present;

            // The panel shows only when there is something to report or to offer.
            shell.IsVisible = unable || fetching != null || missing || better;
            bar.IsVisible = fetching != null;
            // Done is a fraction, so 0.4 gives 40 on the bar.
            bar.Value = 100 * SpeechDownload.Done;
            button.IsVisible = fetching == null && (missing || better) && !unable;
            button.Content = Language.Of(SpeechDownload.Problem == null ? "Download" : "Try again");

            SpeechModel offered = better ? wanted : model;
            // Counts only what is absent: a missing model of 500 MB plus a packed library of 100
            // MB gives 600 MB, and anything already present adds 0.
            long bytes = (offered.Present ? 0 : offered.Bytes) + (library ? 0 : SpeechEngine.Pinned?.Packed ?? 0);

            // The message follows a fixed priority: unable, then downloading, then a failed
            // download, then a better model, and otherwise the plain download size.
            if (unable)
            {
                line.Text = Language.Of(Speech.Refused
                    ? "The captions library could not start on this PC."
                    : "Captions cannot be made on this PC.");
            }
            else if (fetching != null)
            {
                line.Text = string.Format(CultureInfo.CurrentCulture, Language.Of("Downloading: {0} of {1}"),
                    LibraryView.Size((long)(SpeechDownload.Done * SpeechDownload.Bytes)),
                    LibraryView.Size(SpeechDownload.Bytes));
            }
            else if (SpeechDownload.Problem is { } problem)
            {
                line.Text = Language.Of("The download did not finish:") + " " + problem;
            }
            else if (better)
            {
                line.Text = string.Format(CultureInfo.CurrentCulture,
                    Language.Of("A better model for your graphics card: a {0} download"), LibraryView.Size(bytes));
            }
            else
            {
                line.Text = string.Format(CultureInfo.CurrentCulture, Language.Of("A {0} download"), LibraryView.Size(bytes));
            }
        }

        internal async Task FetchCardAsync()
        {
            card = await Speech.CardAsync();
            Show();
        }

        internal void OnDownloadChanged() => Show();

        internal void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            // Subscribes while the panel is attached and redraws at once, since the download may
            // have changed while it was detached.
            SpeechDownload.Changed += OnDownloadChanged;
            Show();
        }

        internal void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            // Unsubscribing on detach stops the static event from reaching a panel that is no
            // longer shown.
            SpeechDownload.Changed -= OnDownloadChanged;
        }
    }

    /// <summary>A row of buttons of which the current one is marked as picked.</summary>
    private sealed class PickRow
    {
        public Action<string> picked;
        public Func<string> current;
        public List<(string Value, Button Button)> buttons;

        internal void Show()
        {
            string now = current();
            foreach (var (value, button) in buttons)
            {
                // Marks exactly the buttons whose value equals the current one with an exact
                // string match, and unmarks the rest.
                button.Classes.Set("picked", value == now);
            }
        }
    }

    private sealed class PickButton
    {
        public string value;
        public PickRow picker;

        internal void OnClick(object? sender, RoutedEventArgs e) => picker.picked(value);
    }

    /// <summary>A drop-down of choices that shows the current one.</summary>
    private sealed class ChoiceRow
    {
        public string stored;
        public bool showing;
        public ComboBox box;
        public IReadOnlyList<(string Value, string Label)> options;
        public Func<string> current;
        public Action<string> picked;

        /// <summary>
        /// True for every option except the stored one.
        /// </summary>
        internal bool IsNotStored((string Value, string Label) option) => option.Value != stored;

        internal void Show()
        {
            showing = true;
            // IndexOf gives -1 when the current value is not among the options, which clears the
            // selection.
            box.SelectedIndex = options.Select(option => option.Value).ToList().IndexOf(current());
            showing = false;
        }

        internal void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // The showing flag stops Show's own selection from being reported back through picked.
            if (!showing && box.SelectedIndex >= 0 && box.SelectedIndex < options.Count)
            {
                picked(options[box.SelectedIndex].Value);
            }
        }
    }

    /// <summary>The overlays page: its preview stages, the cards beside them and the buttons over them.</summary>
    private sealed partial class OverlaysPage
    {
        public SettingsModel model;
        public List<Action> follow;
        public Dictionary<string, SettingDescriptor> setting;
        public SettingsView view;
        public WebcamChoices webcam;
        public WebcamSource source;
        public OverlayChoices presses;
        public OverlayClock clock;
        public CaptionsChoices talk;
        public List<OverlayCanvas> canvases;
        public double landscape;
        public bool sideways;
        public PreviewStage main;
        public StageRow stageRow;
        public PreviewStage beside;
        public TextBlock snapMark;
        public Button snapping;
        public bool noPicture;
        public PreviewStage[] stages;
        public Action<IImage> alsoShown;
        public TextBlock snapWords;
        public TextBlock backgroundWords;
        public PreviewFoot foot;
        public TestBackground background;
        public WebcamCropper cropper;
        public bool puttingPortrait;
        public NumericUpDown portraitSize;
        public Control rounding;
        public Control color;
        public Control strong;
        public Dictionary<string, Control> pictures;
        public NumericUpDown plates;
        public List<(string, Button, CaptionsPicture)> saidTileKeys;
        public (bool, bool)? saidFetchedFor;
        public StackPanel micNote;
        public StackPanel placeBlock;
        public StackPanel pressesRows;
        public StackPanel webcamRows;
        public Dictionary<string, OverlayCard> cards;
        public CardDeck deck;
        public (double, double)? marked;
        public Border marker;
        public Panel bodies;
        public Segments versions;
        public Segments looks;
        public NumericUpDown size;
        public OverlayCard webcamCard;
        public OverlayCard pressesCard;
        public OverlayCard captionsCard;
        public StackPanel framing;
        public TextBlock said;
        public Border cameraOpening;

        /// <summary>
        /// The key must contain a dot; section is the text before the first one, so "a.b" gives
        /// "a".
        /// </summary>
        internal Control PlaceRow(string key)
        {
            var place = new PlaceChoice { overlays = this, key = key };
            place.section = place.key.Substring(0, place.key.IndexOf('.'));
            Control segments = Segments(
                new[] { ("landscape", "Landscape"), ("portrait", "Portrait"), ("both", "Both") },
                place.Current, place.Pick, follow);
            AutomationProperties.SetName(segments, setting[place.key].Name);
            place.row = view.BuildRow(setting[place.key], segments);
            ToolTip.SetShowOnDisabled(place.row, true);
            // Follow runs now and is also added to follow, so the row updates on every later
            // follow pass.
            place.Follow();
            follow.Add(place.Follow);
            return place.row;
        }

        /// <summary>
        /// Children are added in this order: picture, camera, keys, opening, then captions, with
        /// captions also given ZIndex 3.
        /// </summary>
        internal PreviewStage NewStage()
        {
            var one = new PreviewStage
            {
                Picture = new WebcamPreview(webcam, source) { Corners = new CornerRadius(5), ShowsWebcam = false },
                Camera = new WebcamPreview(webcam, source) { Corners = new CornerRadius(5), Bare = true },
                Keys = new OverlayPreview(presses, clock) { Corners = new CornerRadius(5), Bare = true },
                Said = new CaptionsPreview(talk) { ZIndex = 3 },
                Opening = NewOpening(),
            };
            var stage = new WebcamStage { Background = Brushes.Black, ClipToBounds = true };
            stage.Children.Add(one.Picture);
            stage.Children.Add(one.Camera);
            stage.Children.Add(one.Keys);
            stage.Children.Add(one.Opening);
            stage.Children.Add(one.Said);
            one.Stage = stage;
            // Each overlay receives the other's Shown so that the two overlays can take each other
            // into account.
            one.Camera.Others = one.Keys.Shown;
            one.Keys.Others = one.Camera.Shown;
            // Only the key-press canvases are collected into canvases.
            canvases.Add(one.Keys);
            return one;
        }

        internal void Shape(PreviewStage one, bool portrait)
        {
            // Portrait uses 0.5625, that is 9 by 16; landscape uses the aspect taken from the
            // current picture.
            double aspect = portrait ? 0.5625 : landscape;
            one.Stage.Aspect = aspect;
            one.Picture.Portrait = one.Camera.Portrait = one.Keys.Portrait = one.Said.Portrait = portrait;
            // In portrait only the Portrait flag changes, and the parts keep their earlier aspect.
            if (!portrait)
            {
                one.Picture.Aspect = one.Camera.Aspect = one.Keys.Aspect = one.Said.Aspect = aspect;
                foreach (Control part in new Control[] { one.Picture, one.Camera, one.Keys, one.Said })
                {
                    part.InvalidateMeasure();
                }
                one.Keys.Redraw();
            }
            one.Stage.InvalidateMeasure();
        }

        internal void AddReset(Control overlay, Func<bool> moved, Action unmove)
        {
            var row = new MenuItem { Header = Language.Of("Reset position") };
            row.Click += (_, _) =>
            {
                unmove();
                Refresh();
            };
            overlay.ContextMenu = new ContextMenu { ItemsSource = new[] { row } };
            // Listens in the tunnel phase so that the reset entry is enabled, only when moved() is
            // true, before the menu opens.
            overlay.AddHandler(InputElement.ContextRequestedEvent,
                (_, _) => row.IsEnabled = moved(), RoutingStrategies.Tunnel);
        }

        internal double Tallest()
        {
            // Uses 900 as the height before the view has been laid out and its height is still
            // zero.
            double height = view.Bounds.Height > 0 ? view.Bounds.Height : 900;
            return sideways ? BesideTallest(height) : TabbedTallest(height);
        }

        internal double Landscape() => landscape;

        internal void Arrange()
        {
            // OverlaysView 1 puts the main stage in portrait, 2 adds the side stage, and any other
            // value shows the main stage alone in landscape.
            Shape(main, OverlaysView == 1);
            bool besideShown = OverlaysView == 2;
            // Changes the row's children only when the side stage's presence has to change.
            if (besideShown != stageRow.Children.Contains(beside.Slot))
            {
                if (besideShown)
                {
                    stageRow.Children.Add(beside.Slot);
                }
                else
                {
                    stageRow.Children.Remove(beside.Slot);
                }
            }
            stageRow.InvalidateMeasure();
        }

        internal void PickView(int index)
        {
            OverlaysView = index;
            Refresh();
        }

        internal void OnSnapClick(object? sender, RoutedEventArgs e)
        {
            OverlaySnap.On = !OverlaySnap.On;
            Refresh();
        }

        internal void ShowSnap()
        {
            if (OverlaySnap.On)
            {
                snapMark.Foreground = Palette.Accent;
                Application? app = Application.Current;
                // The hover brush comes from the application resources, and if it is not found the
                // background is left as it was.
                if (app != null && app.TryFindResource("ButtonHoverBrush", out object? found) && found is IBrush brush)
                {
                    snapping.Background = brush;
                }
            }
            else
            {
                snapMark.ClearValue(TextBlock.ForegroundProperty);
                snapping.ClearValue(TemplatedControl.BackgroundProperty);
            }
        }

        internal void ShowPicture(Bitmap? shown)
        {
            noPicture = shown == null;
            // The ratio is clamped between 16/9 and 32/9, so a 4:3 picture gives 1.78 and
            // 3840×1080 gives 3.56; with no picture, or a zero-sized one, it is 16/9.
            double aspect = shown is { PixelSize: { Width: > 0, Height: > 0 } pixels }
                ? Math.Clamp((double)pixels.Width / pixels.Height, 16.0 / 9, 32.0 / 9)
                : 16.0 / 9;
            // Re-arranges only when the aspect moves by more than 0.001, and the new landscape
            // value is stored first so Shape uses it.
            if (Math.Abs(aspect - landscape) > 0.001)
            {
                landscape = aspect;
                Arrange();
            }
            foreach (PreviewStage stage in stages)
            {
                stage.Picture.Picture = shown;
                stage.Camera.Picture = shown;
                // Keys takes its Room from Camera after Camera has been given the new picture.
                stage.Keys.Room = stage.Camera.Room;
            }
            alsoShown?.Invoke(shown);
        }

        internal string Game() => webcam.Game;

        internal double? MainWidth() => SlotWidth(main.Slot);

        /// <summary>
        /// Null while the side stage is not in the row.
        /// </summary>
        internal double? BesideWidth() =>
            stageRow.Children.Contains(beside.Slot) ? SlotWidth(beside.Slot) : null;

        internal void Compact(Control key, bool compact)
        {
            // key is either the snapping button or the test background button; compact mode hides
            // its words, narrows its padding and moves the words into a tooltip.
            TextBlock words = key == snapping ? snapWords : backgroundWords;
            words.IsVisible = !compact;
            ((Button)key).Padding = compact ? new Thickness(9, 0, 9, 0) : new Thickness(10, 0, 12, 0);
            ToolTip.SetTip(key, compact ? Language.Of(key == snapping ? "Snapping" : "Change test background") : null);
        }
    }
}
