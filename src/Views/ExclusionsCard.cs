/*
 * Shows the exclusion entries of a GameListModel as a modal card, one row per entry, and lets the
 * user switch an entry off, remove it or add a new one. The constructor builds the fixed layout
 * once and then calls Draw, which throws the rows away and rebuilds them from _list.Exclusions
 * after each removal or addition. Every edit goes straight into the model that was passed in and
 * sets Changed, so the caller can tell the list moved. Adding opens a GamePicker, either in this
 * card's modal layer or hosted on its window. Program names and icons arrive asynchronously and
 * are patched into the row's existing controls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Settings;
using static Garmeza.Gui.Settings.Language;

namespace Garmeza.Gui.Views;

/// <summary>Everything being left alone, with a way to add to the list,
/// switch an entry off or take it away.</summary>
public sealed class ExclusionsCard : ModalCard
{
    /// <summary>
    /// The model passed in by the caller; rows add to and remove from its Exclusions collection
    /// directly.
    /// </summary>
    private readonly GameListModel _list;
    /// <summary>
    /// Used here only to pass on to the GamePicker that AddAsync opens.
    /// </summary>
    private readonly IReadOnlyList<OpenProgram> _open;
    private readonly IReadOnlyList<DisplayInfo> _displays;
    private readonly StackPanel _rows = new() { Spacing = 6 };
    private readonly ScrollViewer _body;
    private readonly TextBlock _empty;

    /// <summary>Something was added or taken off, so the counts behind it are stale.</summary>
    public bool Changed { get; private set; }

    public ExclusionsCard(GameListModel list, IReadOnlyList<OpenProgram> open, IReadOnlyList<DisplayInfo> displays)
    {
        _list = list;
        _open = open;
        _displays = displays;
        Width = 660;

        // Held to the height a few rows need, so a short list sits with its rows.
        FitToContent(320);
        // With horizontal scrolling disabled, rows get the viewer's width as a constraint, so long
        // names trim with an ellipsis instead of widening the card.
        _body = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = _rows,
        };
        _empty = new TextBlock
        {
            Text = Of("Nothing is excluded. Anything added here is left alone by \"Any game\", and still recorded if you list it yourself."),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 400,
            Opacity = 0.7,
            FontSize = 13,
        };

        // The note sits over the empty space rather than in it, so a short list
        // can keep the card short instead of parking text in the middle of a box.
        var stack = new Panel { Children = { _body, _empty } };

        var icon = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Opacity = 0.85 };
        Icons.Dress(icon, "\uE00D", 13);
        var add = new Button
        {
            Classes = { "addrow" },
            Margin = new Thickness(0, 6, 0, 0),
            Content = new Grid
            {
                Height = 32,
                Children =
                {
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(4, 0, 0, 0),
                        Children =
                        {
                            icon,
                            new TextBlock { Text = Of("Add"), VerticalAlignment = VerticalAlignment.Center },
                        },
                    },
                },
            },
        };
        add.Click += async (_, _) => await AddAsync();
        DockPanel.SetDock(add, Dock.Bottom);

        // Child order matters: add is docked to the bottom, and stack, as the last child, fills
        // whatever space is left above it.
        var body = new DockPanel { Children = { add, stack } };

        // Done only closes the card, because edits were applied to the list as they happened.
        var done = Primary(Of("Done", "dismiss"));
        done.Click += (_, _) => Cancel();
        Build(Of("Exclusions"), body, actions: done);
        Draw();
    }

    private void Draw()
    {
        _rows.Children.Clear();
        var any = _list.Exclusions.Count > 0;
        _empty.IsVisible = !any;
        // An empty list keeps the card 320 tall so the centred note has room; with rows, zero lets
        // FitToContent size it.
        MinHeight = any ? 0 : 320;
        if (!any)
        {
            return;
        }

        // The loop walks a copy, not the live collection.
        foreach (var entry in _list.Exclusions.ToList())
        {
            _rows.Children.Add(Row(entry));
        }
    }

    private Control Row(GameListEntry rule)
    {
        // Path rules show a program name with the full path underneath, while window-title rules
        // show their text with a label for the match kind.
        var process = rule.Kind == TargetKind.ExecutablePath;

        // The known product name, else the file name, filled in afterwards if the
        // lookup did not answer yet.
        var name = new TextBlock { Text = process ? ProgramNames.Known(rule.Value) is { Length: > 0 } k ? k : Path.GetFileName(rule.Value) : rule.Value, TextTrimming = TextTrimming.CharacterEllipsis };
        // The lookup starts only when Known returns null, and it replaces the text only with a
        // non-empty answer.
        if (process && ProgramNames.Known(rule.Value) is null)
        {
            _ = FillNameAsync();
            async Task FillNameAsync()
            {
                var answer = await ProgramNames.OfAsync(rule.Value);
                if (answer is { Length: > 0 })
                {
                    name.Text = answer;
                }
            }
        }
        var words = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                name,
                new TextBlock
                {
                    Text = process ? rule.Value : Of(rule.Kind == TargetKind.WindowExact ? "Window title, exactly" : "Window title contains"),
                    FontSize = 11,
                    Opacity = 0.6,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                },
            },
        };

        var icon = Mark(rule);

        // Quietly holds the rule back for a while.
        var enabled = new CheckBox { IsChecked = rule.Enabled, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) };
        // Dim reads rule.Enabled rather than the checkbox, so the handler must store the new state
        // before calling it; a disabled rule shows its icon and text at half opacity.
        void Dim() => icon.Opacity = words.Opacity = rule.Enabled ? 1 : 0.5;
        Dim();
        enabled.IsCheckedChanged += (_, _) =>
        {
            rule.Enabled = enabled.IsChecked ?? false;
            Dim();
            Changed = true;
        };

        var remove = Chrome.IconButton("\uE6D3", Of("Remove this entry"), 12);
        remove.Width = 32;
        remove.Height = 32;
        remove.Padding = new Thickness(0);
        remove.Margin = new Thickness(8, 0, 0, 0);
        remove.HorizontalContentAlignment = HorizontalAlignment.Center;
        remove.VerticalContentAlignment = VerticalAlignment.Center;
        ((TextBlock)remove.Content!).Margin = new Thickness(1, 1, 0, 0);
        remove.Click += (_, _) =>
        {
            // Draw rebuilds every row afterwards, which is how this one disappears.
            _list.Exclusions.Remove(rule);
            Changed = true;
            Draw();
        };

        // The icon has no column set, so it lands in column 0; the star column lets the text take
        // the remaining width and trim.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto") };
        grid.Children.Add(icon);
        Grid.SetColumn(enabled, 1);
        grid.Children.Add(enabled);
        Grid.SetColumn(words, 2);
        grid.Children.Add(words);
        Grid.SetColumn(remove, 3);
        grid.Children.Add(remove);
        return new Border
        {
            Background = Palette.Filled,
            BorderBrush = Palette.Edge,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(12, 7, 8, 7),
            Child = grid,
        };
    }

    /// <summary>The icon a row shows: the thing's own art when there is any,
    /// otherwise a small mark saying what kind of rule it is.</summary>
    private static Control Mark(GameListEntry rule)
    {
        // A placeholder mark shows at once and is swapped out only if an icon actually loads.
        var box = new Panel { Width = 24, Height = 24, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        var note = rule.Kind == TargetKind.ExecutablePath ? Chrome.Controller(16) : Icons.Ink("\uEFD7", 16, null);
        note.Opacity = 0.7;
        box.Children.Add(note);
        // Only path rules with a non-empty value try to load an icon; the bitmap is requested at
        // 48 and drawn at 24 with high-quality scaling.
        if (rule.Kind == TargetKind.ExecutablePath && rule.Value.Length > 0)
        {
            _ = ShowAsync();
            async Task ShowAsync()
            {
                var bitmap = await AppIcons.LoadAsync(rule.Value, 48);
                if (bitmap is null)
                {
                    return;
                }

                box.Children.Clear();
                var image = new Image { Source = bitmap, Width = 24, Height = 24 };
                Avalonia.Media.RenderOptions.SetBitmapInterpolationMode(image, Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
                box.Children.Add(image);
            }
        }

        return box;
    }

    /// <summary>Opens the picker, seeded with what already fills the list,
    /// and adds whatever was chosen.</summary>
    private async Task AddAsync()
    {
        // The current exclusions are handed to the picker so it knows what already fills the list.
        var picker = new GamePicker(_open, _displays, null, _list.Exclusions);
        // Prefer the modal layer this card already sits in; otherwise host the picker over the
        // top-level window, which may come out null if that is not a Window.
        var layer = ModalLayer.For(this);
        if (layer is not null)
        {
            await layer.ShowAsync(picker);
        }
        else
        {
            await ModalLayer.HostAsync(picker, TopLevel.GetTopLevel(this) as Window);
        }

        var picked = picker.Result;
        // Nothing is added when the picker gives no result or one with an empty value.
        if (picked is null || picked.Value.Length == 0)
        {
            return;
        }

        _list.Exclusions.Add(picked);
        Changed = true;
        Draw();
    }
}
