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
/// browse may pick. Its own face is the list's two ways in: add a program, choose the screen.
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

    public GameListView()
    {
        var add = new Button { Content = Language.Of("Add a program") };
        add.Click += (_, _) => AddProgramRequested?.Invoke();
        var screen = new Button { Content = Language.Of("Choose screen") };
        screen.Click += (_, _) => ChooseScreenRequested?.Invoke();
        Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Top, Children = { add, screen, _screen } };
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
