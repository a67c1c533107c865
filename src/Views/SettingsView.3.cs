using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Garmeza.Gui.Settings;
using IO = System.IO;
using Platform = Avalonia.Platform.Storage;
namespace Garmeza.Gui.Views;

public partial class SettingsView : UserControl
{
    public static bool StoresRead => php;
    public static List<GameShelf> InstalledForTest => phq;

    /// card for drawing, with the grip on top; slim is the same card without the chip or the
    /// info mark, for the card being dragged.
    OverlayCard BuildOverlayCard(string id, string name, string glyph, SettingDescriptor enabled,
                                 Control rows, bool slim = false)
    {
        var grip = new Grip();
        AutomationProperties.SetName(grip, Language.Of("Drag left to put it on top, or right to put it under"));

        var chip = Icons.Ink(glyph, 18, null);
        chip.VerticalAlignment = VerticalAlignment.Center;
        chip.HorizontalAlignment = HorizontalAlignment.Center;
        chip.Opacity = 0.9;

        var title = new TextBlock { Text = name, FontSize = 15, FontWeight = FontWeight.SemiBold,
                                    TextTrimming = TextTrimming.CharacterEllipsis };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Children = { title } };
        // The info mark and title tooltip appear only when the setting has a description; the slim
        // card still builds the mark but hides it.
        if (enabled.Description.Length > 0)
        {
            ToolTip.SetTip(title, enabled.Explains);
            var info = Icons.Ink("\uEA88", 12, null);    // the "i" mark; the transparent wash below makes it hit-testable
            info.Foreground = Palette.QuietMark;
            info.Classes.Add("info");
            var infoHit = new Border { Height = 18, VerticalAlignment = VerticalAlignment.Center,
                                       Margin = new Avalonia.Thickness(7, 0, 0, 0),
                                       Background = Brushes.Transparent, Child = info };
            ToolTip.SetTip(infoHit, enabled.Explains);
            // The mark stays in the header while hidden, presumably so both cards hold the same
            // controls.
            infoHit.IsVisible = !slim;
            head.Children.Add(infoHit);
        }
        head.VerticalAlignment = VerticalAlignment.Center;

        Control toggle = BuildEditor(enabled);
        toggle.VerticalAlignment = VerticalAlignment.Center;
        // The toggle's accessible description is left empty when there is nothing to explain.
        SettingRow.Name(toggle, enabled.Name, enabled.Description.Length > 0 ? enabled.Explains : "");

        // The columns are grip, chip, title, toggle and a fixed 12 at the end; the transparent
        // background lets pointer events land on the whole row.
        var headGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,12"),
                                  MinHeight = 44, Background = Brushes.Transparent,
                                  // the whole row is the grip
                                  Cursor = new Cursor(StandardCursorType.Hand) };
        headGrid.Children.Add(grip);
        var chipHost = new Border { Width = 26, Margin = new Avalonia.Thickness(0, 0, 8, 0), Child = chip,
                                    IsVisible = !slim };
        Grid.SetColumn(chipHost, 1);
        headGrid.Children.Add(chipHost);
        Grid.SetColumn(head, 2);
        headGrid.Children.Add(head);
        Grid.SetColumn(toggle, 3);
        headGrid.Children.Add(toggle);
        rows.Margin = new Avalonia.Thickness(12, 0, 12, 4);

        // Lit is drawn under the header and starts hidden; Over turns it on and off as the pointer
        // enters and leaves.
        var lit = new Border { Background = Palette.Hover, IsVisible = false,
                               CornerRadius = new CornerRadius(2, 2, 0, 0) };
        var card = new OverlayCard(id, rows, grip)
        {
            Focusable = true,
            Head = headGrid,
            Toggle = toggle,
            Title = title,
            Lit = lit,
            Sign = chip,
            Background = Brushes.Transparent,   // the glass behind is seen right through the card
            CornerRadius = new CornerRadius(3, 3, 0, 0),
            BorderBrush = Palette.SurfaceEdge,
            BorderThickness = new Avalonia.Thickness(1, 1, 1, 0),
            Child = new Panel { Children = { lit, headGrid } }
        };
        card.PointerEntered += (_, _) => card.Over(true);
        card.PointerExited += (_, _) => card.Over(false);
        AutomationProperties.SetName(card, name);
        AutomationProperties.SetControlTypeOverride(card, AutomationControlType.TabItem);
        return card;
    }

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
        if (_placesGame is { } remembered)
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
            (string key, bool reset)[] shown = gameByTitle.Values.OrderBy(k => Games.Title(k)).Prepend("")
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
            picker.ItemsSource = options;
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

    static Border DefaultPicture(double size)
    {
        // The mark is sized at 62% of the box, so a 40 box gives round(24.8) = 25.
        var mark = Icons.Ink("\uE967", Math.Round(size * 0.62), null);
        mark.HorizontalAlignment = HorizontalAlignment.Center;
        mark.VerticalAlignment = VerticalAlignment.Center;
        mark.Opacity = 0.8;
        return new Border { Width = size, Height = size, CornerRadius = new CornerRadius(6),
                            Background = Palette.Hover, Child = mark };
    }

    /// The names of the folders directly under each of the given roots, hidden and system ones left out.
    public static List<string> GameFolders(IEnumerable<string> roots)
    {
        var folders = new List<string>();
        foreach (var root in roots)
        {
            try
            {
                // Empty or missing roots are skipped quietly; any other failure on a root drops
                // only that root, and the rest are still read.
                if (root.Length == 0 || !IO.Directory.Exists(root))
                {
                    continue;
                }
                // Only the folder names are returned, not full paths, so the same name under two
                // roots appears twice.
                folders.AddRange(new IO.DirectoryInfo(root)
                    .EnumerateDirectories("*", new IO.EnumerationOptions
                    {
                        AttributesToSkip = IO.FileAttributes.Hidden | IO.FileAttributes.System,
                        IgnoreInaccessible = true
                    })
                    .Select(folder => folder.Name));
            }
            catch (Exception)
            {
            }
        }
        return folders;
    }

    /// The Library's stars, and which folders the Library reads today.
    public void UseLibrary(Favorites stars, Func<LibraryFolders> folders)
    {
        _libraryStars = stars;
        _libraryFolders = folders;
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

    private async Task<(string? path, bool reset)> ChooseTestBackgroundAsync(SettingsModel model,
                                                            bool chosen = false)
    {
        // Without a top-level window there is neither a modal layer nor a file picker to show, so
        // the choice counts as cancelled.
        var head = TopLevel.GetTopLevel(this);
        if (head is null)
        {
            return (null, false);
        }
        // The choice card is only offered when Library stars have been handed over and no other
        // modal is open; otherwise the computer's file picker opens straight away.
        if (_libraryStars is { } stars)
        {
            var layer = ModalLayer.For(this);
            if (layer is not null && !layer.IsOpen)
            {
                var way = new AddChoiceCard(Language.Of("Choose a test background"),
                    chosen
                        ? Language.Of("Back to your latest screenshot.") : null);
                await layer.ShowAsync(way);
                if (way.Reset)
                {
                    return (null, true);
                }
                if (way.Library is not { } yes)  // Escape or the scrim: nothing changes
                {
                    return (null, false);
                }
                // A false answer here falls through to the computer's file picker below.
                if (yes)
                {
                    var pick = new LibraryPickCard(Language.Of("Choose a test background from the Library"),
                        _ => Language.Of("Use"), model, stars,
                        _libraryFolders?.Invoke() ?? new(), false, false);
                    await layer.ShowAsync(pick);
                    // Closing the Library card without a pick gives a null path, which the caller
                    // treats as cancelled.
                    return (pick.Result.Count > 0 ? pick.Result[0] : null, false);
                }
            }
        }
        var both = PreviewPictures.Pictures.Concat(PreviewPictures.Videos).ToList();
        var chosen_ = await head.StorageProvider.OpenFilePickerAsync(new Platform.FilePickerOpenOptions
        {
            Title = Language.Of("Choose a test background"),
            AllowMultiple = false,
            SuggestedStartLocation = await FolderAt(head, FileKinds.FolderFor(model, FileKind.Screenshot)),
            FileTypeFilter =
            [
                new (Language.Of("Pictures and videos")) { Patterns = both },
                new (Language.Of("Pictures"))            { Patterns = PreviewPictures.Pictures },
                new (Language.Of("Videos"))              { Patterns = PreviewPictures.Videos }
            ]
        });
        // A file with no local path, such as one from a non-local storage provider, comes back as
        // null and is treated as cancelled.
        return (chosen_.Count > 0 ? chosen_[0].TryGetLocalPath() : null, false);
    }

    /// One segment-style button per option, lit where "current" says; two options become a single
    /// control that flips between their faces. "picked" is handed the option's value.
    static Control Segments(IReadOnlyList<(string value, string wording)> options,
        Func<string> current, Action<string> picked, List<Action> follow)
    {
        // Exactly two options become one flipping control; any other count gets one button per
        // option.
        if (options.Count == 2)
        {
            var flips = new Segments { Flips = true, HorizontalAlignment = HorizontalAlignment.Right };
            foreach (var (_, said) in options)
            {
                flips.Add(null, () => Language.Of(said), null);
            }
            AutomationProperties.SetName(flips, Language.Of(options[0].wording)
                                                + " / " + Language.Of(options[1].wording));
            // The index from Picked selects the option in the same order the faces were added.
            flips.Picked += i => picked(options[i].value);
            // Flips shows the face of the option it flips to, so the lit state is the other
            // option: when current is the first value, the second is set. SetCurrent is only
            // called when that differs from what is selected now.
            void Lit()
            {
                var had = flips.Selected?.groupName;
                bool set = current() == options[0].value;
                if (had != (set ? options[1].value : options[0].value))
                {
                    flips.SetCurrent(options[set ? 1 : 0].value);
                }
            }
            Lit();
            follow.Add(Lit);
            return flips;
        }
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var buttons = new List<(string value, Button btn, Control face)>();
        // The option's value goes to picked, while the wording is shown and used as the accessible
        // name after translation.
        foreach ((string value, var said) in options)
        {
            // A thin divider goes between buttons, never before the first one.
            if (row.Children.Count > 0)
            {
                row.Children.Add(new Border { Width = 1, Background = SegmentLine });
            }
            var face = new TextBlock { Text = Language.Of(said), VerticalAlignment = VerticalAlignment.Center,
                                       HorizontalAlignment = HorizontalAlignment.Center,
                                       Margin = new Avalonia.Thickness(13, 0, 13, 0) };
            var b = new Button { Classes = { "segment" }, Content = face };
            AutomationProperties.SetName(b, Language.Of(said));
            b.Click += (_, _) => picked(value);
            buttons.Add((value, b, face));
            row.Children.Add(b);
        }
        var seg = SegmentFrame(row, buttons, current, follow);
        seg.HorizontalAlignment = HorizontalAlignment.Right;
        return seg;
    }

    /// Options that each carry a mark: the mark is the button's face, and the wording is its tooltip
    /// and its name.
    static Control MarkSegments(IReadOnlyList<(string value, string wording, Control mark)> options,
        Func<string> current, Action<string> picked, List<Action> follow)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var buttons = new List<(string value, Button btn, Control label)>();
        foreach ((string value, var wording, Control mark) in options)
        {
            if (row.Children.Count > 0)
            {
                row.Children.Add(new Border { Width = 1, Background = SegmentLine });
            }
            mark.HorizontalAlignment = HorizontalAlignment.Center;
            mark.VerticalAlignment = VerticalAlignment.Center;
            var b = new Button { Classes = { "segment" }, Width = 36, Content = mark };
            // The wording is used as it stands here, without translation, unlike in Segments.
            ToolTip.SetTip(b, wording);
            AutomationProperties.SetName(b, wording);
            b.Click += (_, _) => picked(value);
            buttons.Add((value, b, mark));
            row.Children.Add(b);
        }
        var seg = SegmentFrame(row, buttons, current, follow);
        seg.VerticalAlignment = VerticalAlignment.Center;
        return seg;
    }
}
