// Kept out of the build (see the csproj): SettingsView code written against APIs this program
// does not have. CaughtUp (from SettingsView.Offered.cs) reads desktop hotkeys as JSON through
// Fields, SettingsModel.DesktopJson, SettingCategory.Surfaces and Garmeza.Hotkeys, none of which
// exist; the desktop keys come as key=value lines through DesktopKeys instead. It was never called.
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public partial class SettingsView
{
    private async Task CaughtUp(SettingsModel shipped, SettingCategory category)
    {
        // Collected first, because the desktop check below awaits for each one.
        var held = new List<(string, string[])>();
        foreach (var surface in category.Surfaces)
            if (Fields.NodeIn(shipped.DesktopJson, surface) is System.Text.Json.Nodes.JsonObject one
                && one["hotkeys"] is System.Text.Json.Nodes.JsonObject keys)
                foreach (var pair in keys)
                    if ((string?)pair.Value is { } chord)
                        held.Add((pair.Key, Garmeza.Hotkeys.Accelerators.NamesOf(chord)));
        foreach (var (who, want) in held)
        {
            // A chord the desktop does not hold here is skipped.
            if (await DesktopKeysHere(who, string.Join(",", want)) is null) continue;
            // Only a hotkey set open for editing takes the held chord.
            if (DesktopKeys is { } kept && kept.Edit)
                DesktopKeys = kept.WithHeld(who, want);
        }
    }

    // Generation D (from SettingsView.Segments.cs): the game-picker row and the test background's parts,
    // rewritten against Games, Overlays, WebcamChoices.Has/Forget, FileKind.Root,
    // SettingsModel.TestBackground, PreviewPictures.Render, Ratios and Advanced, which do not
    // exist. The closures PlacesPicker and TestBackground in SettingsView.OverlayClosures.cs are the version
    // that meets the rest of the code. Neither was called.
    /// The game-picker row, and what the picker shows.
    Control GamePickerRow(SettingsModel model, WebcamChoices webcam, OverlayChoices presses,
                          List<Action> follow)
    {
        // Game keys are merged case-insensitively, so the same game named with different casing by
        // the two sources appears once.
        var games = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        games.UnionWith(EditorView.Places.Games);
        games.UnionWith(EditorView.WebcamGames.Games);
        // The game picked earlier is kept in the set even when neither source lists it any more.
        if (_placesGame is { Length: > 0 } remembered)
        {
            games.Add(remembered);
        }

        var options = new List<string>();
        var picker = new ComboBox { VerticalAlignment = VerticalAlignment.Center };
        DropDowns.Hang(picker, true);
        AutomationProperties.SetName(picker, Language.Of("Position for"));
        var reset = new Button { Content = Language.Of("Use the default position") };
        reset.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetName(reset, Language.Of("Use the default position"));
        var showing = false;
        // the title's text -> the key it names
        var gameByTitle = new Dictionary<string, string>(StringComparer.Ordinal);

        var defaultSaid = Language.Of("Default");
        picker.ItemTemplate = new FuncDataTemplate<string>(
            (key, _) => new TextBlock { Text = string.IsNullOrEmpty(key) ? defaultSaid
                                             : Games.Title(key, null) + " · "
                                             + Overlays.StartTitle(Overlays.For(key).Start),
                                        FontSize = 15, TextTrimming = TextTrimming.CharacterEllipsis });
        void Refill()
        {
            // While showing is set, SelectionChanged ignores the changes made here, so refilling
            // never overwrites the remembered game or the reset button's visibility.
            showing = true;
            // The selection is read before ItemsSource is replaced, because swapping the source
            // can clear or move it; the remembered game is the fallback when nothing is selected
            // yet, and "" (Default) when neither exists.
            var recalled = (picker.SelectedItem as string) ?? _placesGame ?? "";
            (string key, bool reset)[] shown = games.OrderBy(k => Games.Title(k)).Prepend("")
                                                    .Select(k => (k, webcam.Has(k))).ToArray();
            // When the keys are the same in the same order the list is left alone, so the open
            // dropdown and its selection are not disturbed on every follow-up refresh.
            if (shown.Select(o => o.key).SequenceEqual(options))
            {
                showing = false;
                return;   // the list didn't change
            }
            options.Clear();
            foreach ((string key, bool reset) o in shown)
            {
                options.Add(o.key);
            }
            // A fresh list each time: the picker does not see changes made inside the list it holds.
            picker.ItemsSource = options.ToList();
            // A game that is no longer offered falls back to Default rather than leaving the
            // picker with no selection.
            picker.SelectedItem = options.Contains(recalled) ? recalled : "";
            showing = false;
        }
        picker.SelectionChanged += (_, _) =>
        {
            // Changes caused by Refill, and a cleared selection, are not treated as the user's
            // pick.
            if (showing || picker.SelectedItem is not string picked)
            {
                return;
            }
            _placesGame = picked;
            // Default (the empty key) has nothing to reset, so the button is hidden for it.
            reset.IsVisible = picked.Length > 0;      // the button follows the picker
        };
        // This hands the selected key to Forget as it stands, which is null when nothing is
        // selected.
        reset.Click += (_, _) => webcam.Forget(picker.SelectedItem as string);

        var label = new TextBlock { Text = Language.Of("Position for"), FontSize = 14,
                                    FontWeight = FontWeight.Normal, VerticalAlignment = VerticalAlignment.Center,
                                    TextWrapping = TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 6, 16, 6) };
        var trailing = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                                        Margin = new Avalonia.Thickness(0, 4, 0, 4),
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Children = { reset, picker } };
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                             Children = { label } };
        row.Children.Add(trailing);
        Grid.SetColumn(trailing, 1);
        // Refill is registered to run again whenever the owner refreshes, so the list follows
        // changes made elsewhere.
        follow.Add(Refill);

        var roots = FileKinds.All.Select(kind => kind.Root(_model)).Distinct(
                        StringComparer.OrdinalIgnoreCase).ToList();
        _placesPicker = picker;
        _placesRow = row;
        // The first fill happens after the picker and row are stored in the fields, so anything
        // reached from here already sees them.
        Refill();
        return row;
    }

    /// The test background's parts: what is chosen, the button to choose, and the refresh of the wording.
    TestBackground TestBackgroundParts(string key, Action<Bitmap?> show, Func<string?>? game = null)
    {
        var model = _model;
        var said = new TextBlock { FontSize = 12, Foreground = Palette.TextSecondary, TextWrapping = TextWrapping.Wrap };
        var choose = Chrome.PathButton(Language.Of("Choose"));
        choose.VerticalAlignment = VerticalAlignment.Center;
        var asked = 0;
        var chosen = false;
        choose.Click += async (_, _) =>
        {
            (string? path, bool reset) = await ChooseTestBackgroundAsync(model, chosen);
            // Reset wins over a path; an empty or null path with no reset means the choice was
            // cancelled and nothing is redrawn.
            if (reset)
            {
                model.TestBackground = "";       // the still, then
                chosen = false;
            }
            else if (path is { Length: > 0 })
            {
                model.TestBackground = path;
                chosen = true;
            }
            else
            {
                return;
            }
            // Each render gets a fresh, increasing number, 1, 2, 3 and so on, counted per set of
            // parts.
            show(PreviewPictures.Render(model.TestBackground, game?.Invoke(), ++asked));
        };
        return new TestBackground(said, choose, () =>
        {
            var chip = Ratios.For(Advanced.KindFor(game?.Invoke(), model.TestBackground, false), model.TestBackground);
            // With no test background chosen, the wording explains the random capture instead of
            // naming a file.
            said.Text = model.TestBackground is not { Length: > 0 }
                            ? Language.Of("Captures randomly: by directory only, not picture and video")
                            : IO.Path.GetFileName(model.TestBackground) + " — " + Language.Of(chip);
        });
    }
}
