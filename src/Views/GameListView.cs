using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Settings;

using Language = Garmeza.Gui.Settings.Language;

namespace Garmeza.Gui.Views;

/// <summary>
/// The list of things to record, as its rows are named and edited: what one rule is called, the
/// editor of one rule's target, the question before something is removed, and the programs a
/// browse may pick. Its own face is the list's ways in (add a program, choose the screen, the
/// exclusions) above the rules, one row each in the order they are tested.
/// </summary>
public sealed class GameListView : UserControl
{
    /// <summary>The reader asked to add a program to the list.</summary>
    public event Action? AddProgramRequested;

    /// <summary>The reader asked for one rule's own settings.</summary>
    public event Action<GameListEntry>? SettingsRequested;

    /// <summary>The reader asked to choose the screen the desktop source records.</summary>
    public event Action? ChooseScreenRequested;

    private readonly TextBlock _screen = new() { FontSize = 12, Foreground = Palette.TextSecondary, VerticalAlignment = VerticalAlignment.Center };
    private readonly StackPanel _rows = new() { Spacing = 6 };
    private GameListModel? _list;

    /// <summary>The list the window keeps; its rows are drawn again whenever it changes.</summary>
    public GameListModel? List
    {
        get => _list;
        set
        {
            if (_list != null)
                _list.Changed -= Draw;
            _list = value;
            if (value != null)
                value.Changed += Draw;
            Draw();
        }
    }

    /// <summary>The programs running now, which the exclusions' picker offers.</summary>
    public Func<Task<IReadOnlyList<OpenProgram>>>? Running { get; set; }

    /// <summary>The displays the service reports, which name a desktop source.</summary>
    public Func<IReadOnlyList<DisplayInfo>>? Displays { get; set; }

    public GameListView()
    {
        var add = new Button { Content = Language.Of("Add a program") };
        add.Click += (_, _) => AddProgramRequested?.Invoke();
        var screen = new Button { Content = Language.Of("Choose screen") };
        screen.Click += (_, _) => ChooseScreenRequested?.Invoke();
        var exclusions = new Button { Content = Language.Of("Exclusions") };
        exclusions.Click += async (_, _) => await ExclusionsAsync();
        var keys = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Top, Children = { add, screen, exclusions, _screen } };
        DockPanel.SetDock(keys, Dock.Top);
        var rows = new ScrollViewer { Margin = new Thickness(0, 12, 0, 0), HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Content = _rows };
        Content = new DockPanel { Children = { keys, rows } };
        // Drawn again each time the page opens, so a desktop source is named after the displays known now.
        AttachedToVisualTree += (_, _) => Draw();
    }

    /// <summary>One row a rule, top to bottom in the order they are tested.</summary>
    private void Draw()
    {
        _rows.Children.Clear();
        if (_list is null) return;
        var displays = Displays?.Invoke();
        for (var i = 0; i < _list.Entries.Count; i++)
            _rows.Children.Add(Row(_list, _list.Entries[i], i, displays));
    }

    /// <summary>A rule's switch and name, with its keys: up and down in the order, its own settings,
    /// and remove (not for Any game, which always stays).</summary>
    private Control Row(GameListModel list, GameListEntry entry, int index, IReadOnlyList<DisplayInfo>? displays)
    {
        var name = Describe(entry, displays, true);
        var words = new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, Opacity = entry.Enabled ? 1 : 0.5 };
        var enabled = new CheckBox { IsChecked = entry.Enabled, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        enabled.IsCheckedChanged += (_, _) =>
        {
            // An indeterminate box counts as off.
            entry.Enabled = enabled.IsChecked ?? false;
            list.Touch();
        };

        var up = Chrome.IconButton("\uE490", Language.Of("Move up"), 12);
        up.IsEnabled = index > 0;
        up.Click += (_, _) => list.Move(index, index - 1);
        var down = Chrome.IconButton("\uE488", Language.Of("Move down"), 12);
        down.IsEnabled = index < list.Entries.Count - 1;
        down.Click += (_, _) => list.Move(index, index + 1);
        var settings = Chrome.IconButton("\uF00F", string.Format(CultureInfo.CurrentCulture, Language.Of("Settings for {0}"), name), 12);
        settings.Click += (_, _) => SettingsRequested?.Invoke(entry);
        var keys = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Children = { up, down, settings } };
        if (entry.Kind != TargetKind.AnyGame)
        {
            var remove = Chrome.IconButton("\uE6D3", Language.Of("Remove this entry"), 12);
            remove.Click += async (_, _) =>
            {
                if (await ConfirmAsync(this, string.Format(CultureInfo.CurrentCulture, Language.Of("Remove {0}?"), name),
                    Language.Of("Its own settings are removed with it."), Language.Of("Remove")))
                    list.Remove(entry);
            };
            keys.Children.Add(remove);
        }

        DockPanel.SetDock(enabled, Dock.Left);
        DockPanel.SetDock(keys, Dock.Right);
        return new Border
        {
            Background = Palette.Filled,
            BorderBrush = Palette.Edge,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(12, 7, 8, 7),
            Child = new DockPanel { Children = { enabled, keys, words } },
        };
    }

    /// <summary>Opens the things never to record over the page; what the card changed is saved with the list.</summary>
    private async Task ExclusionsAsync()
    {
        if (_list is null) return;
        IReadOnlyList<OpenProgram> open = Running is null ? [] : await Running();
        var card = new ExclusionsCard(_list, open, Displays?.Invoke() ?? []);
        if (ModalLayer.For(this) is { } layer)
            await layer.ShowAsync(card);
        else if (TopLevel.GetTopLevel(this) is Window window)
            await ModalLayer.HostAsync(card, window);
        // The card edits the exclusions in place, so the list is told once it closes.
        if (card.Changed) _list.Touch();
    }

    /// <summary>The service now records another screen: the note beside the button says so.</summary>
    public void ScreenChanged() => _screen.Text = Language.Of("The recorded screen changed.");

    /// <summary>The programs a browse offers: programs first, then any file.</summary>
    public static IReadOnlyList<FilePickerFileType> ProgramFilter { get; } =
    [
        new FilePickerFileType(Language.Of("Programs"))
        {
            Patterns = OperatingSystem.IsWindows() ? ["*.exe"] : ["*"],
        },
        new FilePickerFileType(Language.Of("All files")) { Patterns = ["*"] },
    ];

    /// <summary>
    /// What a rule is called in a list or a card's title: Any game, the display a desktop source
    /// records, a program by its name (or its path when <paramref name="named"/> is false), a window
    /// by its title.
    /// </summary>
    public static string Describe(GameListEntry entry, IReadOnlyList<DisplayInfo>? displays, bool named)
    {
        switch (entry.Kind)
        {
            case TargetKind.AnyGame:
                return Language.Of("Any game");
            case TargetKind.Desktop:
                var shown = displays?.FirstOrDefault(entry.Captures);
                if (shown is not null)
                    return shown.Label.Length > 0 ? shown.Label
                        : string.Format(CultureInfo.CurrentCulture, Language.Of("Display {0}"), shown.Index + 1);
                // A device name with no number is named as it is written.
                return entry.DisplayNumber == 0 ? entry.MonitorText
                    : string.Format(CultureInfo.CurrentCulture,
                        Language.Of(displays is null ? "Display {0}" : "Display {0} (not connected)"), entry.DisplayNumber);
            case TargetKind.ExecutablePath:
                if (!named) return entry.Value;
                return ProgramNames.Known(entry.Value) is { Length: > 0 } known
                    ? known : Path.GetFileNameWithoutExtension(entry.Value.Replace('\\', '/'));
            default:
                return entry.Value;
        }
    }

    /// <summary>Asks before something is removed; true only when the reader confirmed.</summary>
    public static async Task<bool> ConfirmAsync(Control face, string title, string text, string button)
    {
        var card = new ConfirmCard(title, text, button);
        if (ModalLayer.For(face) is { } layer)
            await layer.ShowAsync(card);
        else if (TopLevel.GetTopLevel(face) is Window window)
            await ModalLayer.HostAsync(card, window);
        else
            return false;
        return card.Result;
    }

    /// <summary>
    /// The editor of a rule's target: a program's path with a browse, a window's title with whether
    /// the whole title must match, or the display a desktop source records. Every edit is written
    /// to the entry and told through <paramref name="changed"/>.
    /// </summary>
    public static Control RuleEditor(GameListEntry entry, IReadOnlyList<DisplayInfo> displays, Control owner, Action changed)
    {
        switch (entry.Kind)
        {
            case TargetKind.Desktop:
            {
                var pick = new ComboBox
                {
                    ItemsSource = displays.Select(display => Describe(new GameListEntry { Kind = TargetKind.Desktop, MonitorIndex = display.Index }, displays, true)).ToList(),
                    SelectedIndex = displays.ToList().FindIndex(entry.Captures),
                    MinWidth = 240,
                };
                pick.SelectionChanged += (_, _) =>
                {
                    if (pick.SelectedIndex < 0) return;
                    entry.Choose(displays[pick.SelectedIndex]);
                    changed();
                };
                return pick;
            }
            case TargetKind.ExecutablePath:
            {
                var path = new TextBox { Text = entry.Value, MinWidth = 360 };
                path.TextChanged += (_, _) => { entry.Value = path.Text ?? ""; changed(); };
                var browse = new Button { Content = Language.Of("Browse") + "..." };
                browse.Click += async (_, _) =>
                {
                    if (TopLevel.GetTopLevel(owner)?.StorageProvider is not { } storage) return;
                    var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
                    {
                        Title = Language.Of("Choose a program"), AllowMultiple = false, FileTypeFilter = ProgramFilter,
                    });
                    if (files.Count > 0 && files[0].TryGetLocalPath() is { } chosen) path.Text = chosen;
                };
                DockPanel.SetDock(browse, Dock.Right);
                return new DockPanel { Children = { browse, path } };
            }
            case TargetKind.WindowExact or TargetKind.WindowSubstring:
            {
                var title = new TextBox { Text = entry.Value, MinWidth = 360, Watermark = Language.Of("Window title") };
                title.TextChanged += (_, _) => { entry.Value = title.Text ?? ""; changed(); };
                var whole = new CheckBox { Content = Language.Of("The whole title must match"), IsChecked = entry.Kind == TargetKind.WindowExact };
                whole.IsCheckedChanged += (_, _) =>
                {
                    entry.Kind = whole.IsChecked == true ? TargetKind.WindowExact : TargetKind.WindowSubstring;
                    changed();
                };
                return new StackPanel { Spacing = 6, Children = { title, whole } };
            }
            default:
                return new TextBlock { Text = Describe(entry, displays, true) };
        }
    }
}
