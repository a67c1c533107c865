/*
 * Small classes that each hold the fields one set of Avalonia event handlers needs on the overlay
 * settings page of SettingsView. Handlers mostly act on an OverlayScope's deck or its webcam, keys
 * and captions choices, then call the scope's Repaint, Load or ToggleCard so the preview follows.
 * PlacesPicker fills a game combo box from a background folder scan and writes the pick into
 * static SettingsView._placesGame, which the webcam and key choices then follow.
 * TestBackgroundLoad numbers each preview request so that an older, slower lookup cannot overwrite
 * a newer one, and it caches the last result per key in SettingsView.StoodOn. The choice, flip and
 * colour classes read the current value through a delegate and mark the matching control.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public partial class SettingsView : UserControl
{
    private sealed partial class OverlayRedraw
    {
        internal void Redraw()
        {
            // Redraw only while the view still shows the same category and the same overlay deck,
            // so a late call cannot rebuild a page the user has already left.
            if (scope.view._category != open || scope.view._overlayDeck != scope.deck) return;
            scope.view.Show(open, settings);
        }
    }

    private sealed class StageMoves
    {
        public PreviewStage stage;
        public OverlayScope scope;

        /// <summary>
        /// Each Moved/Unmove pair passes the same portrait rectangle and blur to its choice object,
        /// so the check and the reset measure the same preview element.
        /// </summary>
        internal bool CameraMoved() => scope.webcam.Moved(stage.Camera.Portrait, SettingsView._portraitBlur);

        internal void UnmoveCamera() => scope.webcam.Unmove(stage.Camera.Portrait, SettingsView._portraitBlur);

        internal bool KeysMoved() => scope.presses.Moved(stage.Keys.Portrait, SettingsView._portraitBlur);

        internal void UnmoveKeys() => scope.presses.Unmove(stage.Keys.Portrait, SettingsView._portraitBlur);

        internal bool SaidMoved() => scope.talk.Moved(stage.Said.Portrait, SettingsView._portraitBlur);

        internal void UnmoveSaid() => scope.talk.Unmove(stage.Said.Portrait, SettingsView._portraitBlur);
    }

    private sealed class MoveRow
    {
        public Action unmove;
        public MenuItem row;
        public Func<bool> moved;
        public OverlayScope scope;

        internal void Unmove(object? sender, RoutedEventArgs e)
        {
            // Undo first, then repaint so the preview shows the restored placement.
            unmove();
            scope.Repaint();
        }

        internal void Check(object? sender, ContextRequestedEventArgs e)
        {
            // Recomputed on every context-menu request, so the reset row is disabled whenever
            // nothing has been moved.
            row.IsEnabled = moved();
        }
    }

    private sealed class ShownRow
    {
        public Func<bool> shows;
        public Control row;

        internal void Update()
        {
            row.IsVisible = shows();
        }
    }

    private sealed class ShownLine
    {
        public Border line;
        public ShownRow shownRow;

        internal void Update()
        {
            // The divider reuses its row's predicate, so a hidden row never leaves its line
            // behind.
            line.IsVisible = shownRow.shows();
        }
    }

    private sealed class CaptionLook
    {
        public string value;
        public OverlayScope scope;

        internal CaptionsLook Sample()
        {
            // Starts from the live captions look so other settings carry into the sample; only the
            // style and a fixed 0.13 size are overridden.
            var look = scope.talk.LookNow();
            // For example, "big" gives 2, and any unlisted string falls back to 0.
            look.Look = value switch
            {
                "bar" => 1,
                "big" => 2,
                "plain" => 3,
                _ => 0,
            };
            look.Size = 0.13f;
            return look;
        }

        internal void Pick(object? sender, RoutedEventArgs e)
        {
            scope.talk.Set("look", value);
        }
    }

    private sealed class PieceShown
    {
        public Control piece;
        public string id;

        internal void Update()
        {
            // Compares against the static SettingsView._overlayPicked, so Update must be called
            // again after that field changes.
            piece.IsVisible = SettingsView._overlayPicked == id;
        }
    }

    private sealed class CardGrip
    {
        public Grip grip;
        public OverlayCard card;
        public Point? pressed;
        public OverlayScope scope;

        internal void Press(object? sender, PointerPressedEventArgs e)
        {
            // Only a left press inside a window starts a drag; capturing the pointer keeps move
            // and release events coming to the grip even after the pointer leaves it.
            if (e.GetCurrentPoint(grip).Properties.IsLeftButtonPressed && TopLevel.GetTopLevel(grip) is { } start)
            {
                e.Pointer.Capture(grip);
                e.Handled = true;
                scope.deck.Take(card, e.GetPosition(start));
            }
        }

        internal void Drag(object? sender, PointerEventArgs e)
        {
            // Moves only while the deck reports this card as carried, using top-level coordinates
            // like the press did.
            if (!scope.deck.Carrying(card) || TopLevel.GetTopLevel(grip) is not { } top) return;
            scope.deck.Carry(e.GetPosition(top));
            scope.Load(true);
        }

        internal void End(object? sender, PointerReleasedEventArgs e)
        {
            if (!scope.deck.Carrying(card)) return;
            // Capture is released before Drop so later pointer events go back to normal routing.
            e.Pointer.Capture(null);
            scope.deck.Drop();
        }

        internal void Step(object? sender, KeyEventArgs e)
        {
            // Left or Up steps back one place and Right or Down forward; any other key stays
            // unhandled so normal navigation still works.
            var one = e.Key switch { Key.Left or Key.Up => -1, Key.Right or Key.Down => 1, _ => 0 };
            if (one == 0) return;
            e.Handled = true;
            // Focus returns to the grip only when Step returns true.
            if (scope.deck.Step(card, one)) grip.Focus(NavigationMethod.Directional);
        }

        internal void GripKeys(object? sender, KeyEventArgs e)
        {
            // Taken only when the card itself is the source, so Enter or Space pressed inside a
            // child control is left alone.
            if (ReferenceEquals(e.Source, card) && e.Key is Key.Enter or Key.Space)
            {
                e.Handled = true;
                scope.ToggleCard(card.Id);
            }
        }

        /// <summary>
        /// Walks from the source up its visual ancestors, stopping at the card head, and reports
        /// whether the grip or toggle lies on that path so their clicks are not treated as card
        /// clicks.
        /// </summary>
        internal bool Underneath(object? source) =>
            source is Visual v && v.GetSelfAndVisualAncestors().TakeWhile(one => one != card.Head).Any(one => one == card.Grip || one == card.Toggle);

        internal void CaptureCard(object? sender, PointerPressedEventArgs e)
        {
            // A non-left press, or one on the grip or toggle, clears the stored point so the
            // matching release cannot toggle.
            if (!e.GetCurrentPoint(card.Head).Properties.IsLeftButtonPressed || Underneath(e.Source))
            {
                pressed = null;
                return;
            }
            pressed = e.GetPosition(card.Head);
        }

        internal void OpenCard(object? sender, PointerReleasedEventArgs e)
        {
            // The stored point is cleared before any check, so one press can toggle at most once.
            var at = pressed;
            pressed = null;
            if (at is not { } rested || e.InitialPressMouseButton != MouseButton.Left || Underneath(e.Source)) return;
            var now = e.GetPosition(card.Head);
            // A click counts only if the pointer moved at most 4 pixels on each axis; a press at
            // (10,10) released at (13,15) is rejected because Y moved 5.
            if (Math.Abs(now.X - rested.X) > 4 || Math.Abs(now.Y - rested.Y) > 4) return;
            scope.ToggleCard(card.Id);
        }
    }

    private sealed class CardHover
    {
        public OverlayCard card;

        internal void Card(object? sender, PointerEventArgs e) => card.Over(true);

        internal void Leave(object? sender, PointerEventArgs e) => card.Over(false);
    }

    private sealed class PlacesPicker
    {
        public Dictionary<string, string> gameByTitle;
        public ComboBox picker;
        public List<string?> options;
        public HashSet<string> games;
        public bool showing;
        public string defaultSaid;
        public WebcamChoices webcam;
        public OverlayChoices presses;
        public Button reset;
        public SettingsView view;
        public SettingsModel model;
        public List<string> roots;

        internal Control Where(string title, INameScope scope)
        {
            var head = new DockPanel();
            // A known title shows its game picture at size 18; a null or unknown title gets the
            // default picture.
            Border picture = title is not null && gameByTitle.GetValueOrDefault(title) is { } game ? PlayRows.GamePicture(game, 18) : DefaultPicture(18);
            picture.Margin = new Thickness(0, 0, 8, 0);
            DockPanel.SetDock(picture, Dock.Left);
            head.Children.Add(picture);
            head.Children.Add(new TextBlock { Text = title ?? "", VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            return head;
        }

        internal void FitPlacesPicker()
        {
            // Width follows the selected item's text as measured by SettingRow.WidthOf, plus 26.
            picker.Width = SettingRow.WidthOf([SettingRow.Chosen(picker)], 70) + 26;
        }

        internal void FillPicker()
        {
            options.Clear();
            // The leading null entry stands for the default choice and is shown as defaultSaid.
            options.Add(null);
            options.AddRange(games.OrderBy(PlayRows.GameTitle, StringComparer.CurrentCultureIgnoreCase));
            gameByTitle.Clear();
            // TryAdd keeps the first game for a repeated title, so two games sharing a title map
            // to the earlier one in sort order.
            foreach (var game in options.OfType<string>()) gameByTitle.TryAdd(PlayRows.GameTitle(game), game);
            // The flag is set around programmatic selection so PlacesPicked ignores the
            // SelectionChanged it raises.
            showing = true;
            picker.ItemsSource = options.Select(game => game is null ? defaultSaid : PlayRows.GameTitle(game)).ToList();
            // A game missing from the list gives -1, which is clamped to 0, the default entry.
            picker.SelectedIndex = Math.Max(0, options.IndexOf(SettingsView._placesGame));
            showing = false;
            FitPlacesPicker();
        }

        internal void PlacesPicked(object? sender, SelectionChangedEventArgs e)
        {
            // Also guards the index against the range of options while the items are being
            // replaced.
            if (showing || picker.SelectedIndex < 0 || picker.SelectedIndex >= options.Count) return;
            SettingsView._placesGame = options[picker.SelectedIndex];
            webcam.Game = presses.Game = SettingsView._placesGame;
            reset.IsVisible = SettingsView.pih(SettingsView._placesGame);
            view._overlaysBackground?.Load();
            FitPlacesPicker();
        }

        internal void Reset(object? sender, RoutedEventArgs e)
        {
            // The default entry has nothing to reset.
            if (SettingsView._placesGame is not { } game) return;
            // Which store forgets the game depends on pig(); afterwards the change is announced
            // and both choices reload their places.
            if (SettingsView.pig()) EditorView.Places.Forget(game);
            else EditorView.WebcamGames.Forget(game);
            EditorView.SayPlacesChanged();
            webcam.FollowPlaces();
            presses.FollowPlaces();
            reset.IsVisible = SettingsView.pih(SettingsView._placesGame);
        }

        internal void FinishPlacesPick()
        {
            var wasCam = webcam.Game;
            webcam.Game = presses.Game = SettingsView._placesGame;
            // The background reloads only when the webcam's game really changed, compared
            // case-insensitively.
            if (!string.Equals(wasCam, webcam.Game, StringComparison.OrdinalIgnoreCase)) view._overlaysBackground?.Load();
            showing = true;
            picker.SelectedIndex = Math.Max(0, options.IndexOf(SettingsView._placesGame));
            showing = false;
            reset.IsVisible = SettingsView.pih(SettingsView._placesGame);
        }

        internal string? ResolvePreviewPath(FileKind kind) => FileKinds.FolderFor(model, kind);

        internal async Task Games()
        {
            // The folder scan runs off the UI thread; afterwards the result is dropped if the view
            // has since built a different picker.
            var found = await Task.Run(() => SettingsView.GameFolders(roots));
            if (ReferenceEquals(view._placesPicker, picker))
            {
                // InstalledForTest takes precedence; otherwise stores are read only when
                // StoresRead is set.
                var shelves = SettingsView.InstalledForTest ?? (SettingsView.StoresRead ? await GameShelf.UnsavedAsync(found, CancellationToken.None) : null);
                if (shelves is not null)
                {
                    // Checked again because the store read awaited and the picker may have been
                    // replaced meanwhile.
                    if (!ReferenceEquals(view._placesPicker, picker)) return;
                    found.AddRange(shelves.Select(shelf => shelf.Game));
                }
                games.Clear();
                games.UnionWith(found);
                games.UnionWith(EditorView.Places.Games);
                games.UnionWith(EditorView.WebcamGames.Games);
                // A picked game no longer in the set falls back to the default, clearing both
                // choices and hiding reset.
                if (SettingsView._placesGame is { } picked && !games.Contains(picked))
                {
                    SettingsView._placesGame = null;
                    webcam.Game = presses.Game = null;
                    reset.IsVisible = false;
                }
                FillPicker();
                // Filled at once, then again only if LearnNames returns true, so titles update
                // once names are learned.
                if (await PlayRows.LearnNames(games)) FillPicker();
            }
        }
    }

    private sealed class TestBackgroundLoad // the closure of the TestBackground record's loading (SettingsView.OverlayParts.cs), renamed from its twin
    {
        public int asked;
        public Func<string?>? game;
        public SettingsModel model;
        public string key;
        public Action<Bitmap?> show;
        public TextBlock said;
        public bool chosen;
        public SettingsView view;

        // A picture stands in text once it has loaded, never instead of it.
        internal async void Preview()
        {
            // Each call takes a new ticket; after every await the result is discarded if another
            // Preview or Choose has bumped asked since.
            var mine = ++asked;
            var picked = game?.Invoke();
            var place = PreviewPictures.PlaceOf(model, key, picked);
            // The cached result is shown at once only while the caption is still empty and the
            // cache was made for the same place.
            if (string.IsNullOrEmpty(said.Text) && SettingsView.StoodOn.TryGetValue(key, out var stood) && stood.Item1 == place)
            {
                show(stood.Item2);
                said.Text = stood.Item3;
                chosen = stood.Item4;
            }
            var result = await PreviewPictures.FindAsync(model, key, picked);
            if (mine != asked) return;
            // When nothing is found for a specific game, its store art is tried next, then the
            // lookup with no game.
            if (result.Picture is null && picked is not null)
            {
                var artwork = await PreviewPictures.GameArtAsync(picked);
                if (mine != asked) return;
                if (artwork is not null)
                {
                    Stand(artwork, string.Format(CultureInfo.CurrentCulture, Garmeza.Gui.Settings.Language.Of("Nothing saved of {0} yet, so its picture from the store"), PlayRows.GameTitle(picked)), false);
                    return;
                }
                result = await PreviewPictures.FindAsync(model, key, null);
                if (mine != asked) return;
            }
            Stand(result.Picture, result.Said, result.Chosen);
            return;

            // Shows the result, restores the normal text colour after a possible error, and caches
            // it under key together with its place.
            void Stand(Bitmap? picture, string words, bool own)
            {
                show(picture);
                said.Text = words;
                said.Foreground = Palette.TextSecondary;
                chosen = own;
                SettingsView.StoodOn[key] = (place, picture, words, own);
            }
        }

        internal async void Choose(object? sender, RoutedEventArgs e)
        {
            var (file, removed) = await view.ChooseTestBackgroundAsync(model, chosen);
            if (removed)
            {
                // Removing stores an empty string and previews again.
                model.Set(key, "");
                Preview();
            }
            else if (file is not null && await PreviewPictures.TryAsync(file) is not null)
            {
                model.Set(key, file);
                Preview();
            }
            else if (file is not null)
            {
                // Bumping asked makes any running Preview discard its result, so the error text
                // stays.
                asked++;
                said.Text = PreviewPictures.Unreadable(file);
                said.Foreground = Palette.Red;
                said.Opacity = 1;
            }
        }
    }

    private sealed class FlipPick
    {
        public Action<string> picked;
        public IReadOnlyList<(string value, string words)> options;
        public Func<string> current;

        internal void Pick(int at) => picked(options[at].value);
    }

    private sealed class FlipMark
    {
        public Segments flips;
        public FlipPick pick;

        internal void Mark()
        {
            var now = pick.current();
            // Only the first two options are compared; a value matching neither gives -1, so no
            // segment is marked.
            flips.On = pick.options[0].value == now ? 0 : pick.options[1].value == now ? 1 : -1;
        }
    }

    private sealed class ChoiceClick
    {
        public string value;
        public FlipPick pick;

        internal void Click(object? sender, RoutedEventArgs e)
        {
            pick.picked(value);
        }
    }

    private sealed class ChoiceLine
    {
        public Func<string> current;
        public List<(string value, Button button, Control pill)> buttons;
        public Border line;
        public (double at, double width)? placed;
        public StackPanel row;

        internal void Run(bool animate)
        {
            var now = current();
            var at = buttons.FindIndex(one => one.value == now);
            // A value not among the buttons hides the underline and forgets its position, so its
            // next appearance jumps instead of sliding.
            if (at < 0)
            {
                line.IsVisible = false;
                placed = null;
                return;
            }
            var (_, button, pill) = buttons[at];
            // Skipped until layout has given the button a width; Laid runs this again after
            // layout.
            if (button.Bounds.Width <= 0) return;
            if (pill.TranslatePoint(new Point(), row) is not { } where) return;
            var x = where.X;
            var width = pill.Bounds.Width;
            // Without animation a shift under half a pixel is ignored, so repeated layout passes
            // do not reset the underline.
            if (!animate && placed is { } had && Math.Abs(had.at - x) < 0.5 && Math.Abs(had.width - width) < 0.5) return;
            // Slides only when animation is asked and the line was already visible at a known
            // spot; otherwise transitions are cleared and it jumps.
            var slides = animate && placed is not null && line.IsVisible;
            line.Transitions = slides ? Motion.On(Layoutable.WidthProperty, Visual.RenderTransformProperty, Motion.Normal) : null;
            line.Width = width;
            // Invariant formatting keeps a dot as decimal separator; x of 12.5 gives
            // translateX(12.5px) and 3 gives translateX(3px).
            line.RenderTransform = Avalonia.Media.Transformation.TransformOperations.Parse(FormattableString.Invariant($"translateX({x:0.##}px)"));
            line.IsVisible = true;
            placed = (x, width);
        }

        internal void Mark()
        {
            var now = current();
            foreach (var one in buttons)
            {
                one.button.Classes.Set("picked", one.value == now);
            }
            // Marking animates the underline to the newly picked button.
            Run(true);
        }

        internal void Laid(object? sender, EventArgs e) => Run(false);
    }

    private sealed class ColorRings
    {
        public Action<string> picked;
        public Func<string> current;
        public IReadOnlyList<(string hex, string name)> colors;
        public List<(string? hex, Ellipse ring)> rings;

        internal void Pick(string hex) => picked(hex);

        internal void Mark()
        {
            var now = current();
            var known = colors.Any(color => color.hex == now);
            foreach (var (hex, ring) in rings)
            {
                // The null-hex ring marks a custom colour and shows when the current value matches
                // no listed hex exactly, so a difference in letter case also counts as custom.
                ring.IsVisible = hex is null ? !known : hex == now;
            }
        }
    }

    private sealed class ColorClick
    {
        public string hex;
        public ColorRings rings;

        internal void Click(object? sender, RoutedEventArgs e)
        {
            rings.picked(hex);
        }
    }

    private sealed class ColorChooserShow
    {
        public ColorChooser chooser;
        public ColorRings rings;

        internal void Show(object? sender, EventArgs e)
        {
            // Opens the chooser starting from the current value.
            chooser.Show(rings.current());
        }
    }
}
