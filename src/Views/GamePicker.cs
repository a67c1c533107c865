using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Garmeza.Gui.Views;

/// <summary>
/// The card that adds something to record: a game or app (running or installed), a window title, or a
/// display. Each choice is a page that slides in; going back slides too. Given a source of apps instead,
/// the card picks an app's audio in one step.
/// </summary>
public sealed class GamePicker : ModalCard
{
    public GameListEntry? Result { get; private set; }
    private readonly GameListEntry _entry = new();
    private readonly IReadOnlyList<OpenProgram> _open;
    private readonly IReadOnlyList<DisplayInfo> _displays;
    private readonly bool _everyDisplayListed;
    private readonly SettingsModel? _settings;
    private Step _step;
    private Step _last = Step.Game;
    private Source _source = Source.Open;

    private readonly Panel _body;
    private readonly Dictionary<Step, Control> _pages = new();
    private readonly Button _customise;
    private readonly Button _add;
    private bool _built;

    // Page one's two ways to say it, each its own surface: running programs and installed ones.
    private ListBox? _openList, _installedList;
    private TextBlock? _installedEmpty;
    private ContentControl? _sourceHost;
    private readonly Dictionary<Source, Control> _sources = new();
    private readonly List<(ToggleButton, Source)> _sourceTabs = new();
    private bool _scanned;
    private readonly Browsed _browsed = new();

    /// <summary>The path browsed to, carried by the row that appears for it.</summary>
    sealed class Browsed
    {
        public string Path = "";
        public TextBlock? Name, Where;
    }

    private TextBox? _title;           // by name
    private ComboBox? _how;
    private CheckBox? _matchCase;
    private bool _exact;
    private ListBox? _displayList;     // by display
    private NumericUpDown? _displayNumber;

    // Every program already on the list, by its path, and every display already listed: neither is
    // offered twice.
    private readonly HashSet<string> _listedPrograms = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<GameListEntry> _listedDisplays = new();
    private DisplayInfo? _chosenDisplay;

    // Every window title already on the list, by how it matches, so the same title is not added twice.
    private readonly HashSet<(TargetKind, string)> _listedTitles = new();
    private readonly AudioDevices _devices;
    private readonly Func<Task<IReadOnlyList<InstalledGame>>>? _installedApps;
    private readonly Func<string, bool>? _taken;
    private readonly EncoderLimits? _limits;

    /// <summary>
    /// Whether this card adds a program's audio (path, label and track) rather than a thing to record.
    /// The same widget underneath, so the two kinds of list cannot drift apart.
    /// </summary>
    private bool Apps => _installedApps != null;

    /// <summary>Whether the card skips the first page: an app's audio is always a program.</summary>
    private bool OneStep => Apps;

    private TextBox? _filter;           // the search above the list you are choosing from
    private string _filterText = "";
    private List<StackPanel>? _openRows, _installedRows;
    private TextBlock? _openEmpty;

    // The installs found so far, and the ones the list last showed.
    private IReadOnlyList<InstalledGame>? _scanFound;
    private IReadOnlyList<InstalledGame>? _offered;

    // Set while the rows are rebuilt or a key is handled, so a selection change then opens no file picker.
    private bool _reoffering;
    private bool _keying;

    public GamePicker(IReadOnlyList<OpenProgram> open, IReadOnlyList<DisplayInfo> displays,
                      SettingsModel? settings, IEnumerable<GameListEntry>? listed = null,
                      AudioDevices? devices = null, EncoderLimits? limits = null,
                      Func<Task<IReadOnlyList<InstalledGame>>>? installedApps = null,
                      Func<string, bool>? taken = null)
    {
        _installedApps = installedApps;
        _taken = taken;
        _limits = limits;
        _devices = devices ?? AudioDevices.None;
        foreach (var entry in listed ?? Enumerable.Empty<GameListEntry>())
        {
            switch (entry.Kind)
            {
                case TargetKind.ExecutablePath:
                    // An empty path is never recorded. Otherwise Taken("") would be true, and
                    // every program known only by its title would drop out of the open list.
                    if (entry.Value.Length > 0) _listedPrograms.Add(entry.Value);
                    break;
                case TargetKind.Desktop:
                    _listedDisplays.Add(entry);
                    break;
                case TargetKind.WindowSubstring or TargetKind.WindowExact:
                    // Titles are kept trimmed and lower-cased, so the duplicate check in
                    // Reconsider ignores case and surrounding spaces even when the new entry
                    // matches case.
                    _listedTitles.Add((entry.Kind, entry.Value.Trim().ToLowerInvariant()));
                    break;
            }
        }
        // With no displays reported and one shared screen, that screen is the one to offer.
        if (displays.Count == 0 && SettingsView.OneScreen) displays = new[] { SettingsView.SharedScreen };
        // Programs already listed, or claimed by the caller's taken test, never become rows.
        _open = open.Where(program => !Taken(program.Path)).ToList();
        _displays = displays.Where(display =>
            !_listedDisplays.Any(item => item.Captures(display))).ToList();
        // True only when displays were reported and every one is already listed. With none
        // reported, the page falls back to the number spinner instead of the "every display" note.
        _everyDisplayListed = displays.Count > 0 && _displays.Count == 0;
        _settings = settings;

        Width = 660;

        // Customise lives on the games card, off to the left: a choice it belongs with, not one the
        // way forward is measured from.
        _customise = ModalCard.Quiet(Language.Of("Settings"));
        _customise.Click += async (_, _) => await CustomiseAsync();

        var cancel = ModalCard.Quiet(Language.Of("Cancel"), primary: true);
        cancel.Click += (_, _) => Cancel();
        _add = ModalCard.Primary(Language.Of("Add"), primary: true);
        _add.Click += (_, _) => Accept();

        _body = new Panel { Height = 240, ClipToBounds = true };
        Dress();
        Build(Apps ? Language.Of("Add an app's audio") : Language.Of("What should GARMEZA record?"), _body,
            null, _customise, cancel, _add);
        AddHandler(PointerPressedEvent, OnAnyPointerPressed, RoutingStrategies.Tunnel);
        AttachedToVisualTree += (_, _) => FitGames(animate: false);

        // The cached installs show at once; the rescan starts here, so the rows it finds arrive while
        // the card is up.
        _scanFound = Apps ? ProgramCache.List("apps") : InstalledGames.Recent();
        // The scan counts as started from here, so switching tabs or pages does not start a second
        // one.
        _scanned = true;
        _ = ScanAsync();

        // Until this is set, Reconsider does nothing, so events raised while the card is still
        // being built cannot read half-set fields.
        _built = true;
        Go(OneStep ? Step.Game : Step.Choose, forward: true, animate: false);
    }

    private bool Taken(string path) => _listedPrograms.Contains(path) || (_taken?.Invoke(path) == true);

    private void Go(Step step, bool forward, bool animate = true)
    {
        // Remembers the last real page so the forward thumb button can return to it from the first
        // page.
        if (step != Step.Choose) _last = step;
        _step = step;
        // Pages are built once and kept, so a selection or a typed title survives going back and
        // forth.
        if (!_pages.TryGetValue(step, out var page))
        {
            page = step switch
            {
                Step.Game => GamePage(),
                Step.ByName => ModalCard.Scrolling(ByNamePage()),
                Step.Display => ModalCard.Scrolling(DisplayPage()),
                _ => ModalCard.Scrolling(ChoosePage()),
            };
            _pages[step] = page;
        }
        Slide(page, forward, animate);
        // Only the games page gets a height cap; the others are fitted to their measured height at
        // the 612 width.
        ModalCard.FitBody(_body, page, 612, animate, step == Step.Game ? GamesRoom(page) : null);
        if (step == Step.Game) FitGames(animate);
        Retitle(Apps ? Language.Of("Add an app's audio") : step switch
        {
            Step.Game => Language.Of("Add a game or app"),
            Step.ByName => Language.Of("Match a window title"),
            Step.Display => Language.Of("Add a display"),
            _ => Language.Of("What should GARMEZA record?"),
        }, step == Step.Choose || OneStep ? null : () => Go(Step.Choose, forward: false, animate: true));
        var onStep = step != Step.Choose;
        _customise.IsVisible = onStep && !OneStep;
        _add.IsVisible = onStep;

        // Paging across for installed games is when the scan is wanted: it runs then, and the list that
        // opened ready is the one that changes underneath its selection.
        if (step == Step.Game && _source == Source.Installed && !_scanned)
        {
            _scanned = true;
            _ = ScanAsync();
        }

        Reconsider();

        // The page's first control takes focus once it is laid out.
        Dispatcher.UIThread.Post(() =>
        {
            Control? first = step switch
            {
                Step.Game => _source == Source.Open ? _openList : _installedList,
                Step.ByName => _title,
                Step.Display => (Control?)_displayList ?? _displayNumber,
                _ => _pages[Step.Choose].GetLogicalDescendants().OfType<Button>().FirstOrDefault(),
            };
            first?.Focus(NavigationMethod.Unspecified);
        }, DispatcherPriority.Loaded);
    }

    // The two ways to say which game: running now, or installed.
    private enum Source { Open, Installed }

    private enum Step { Choose, Game, ByName, Display }

    private enum Note { Line }

    /// <summary>The mouse's two thumb buttons page back and forward like they do elsewhere.</summary>
    private void OnAnyPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var pointer = e.GetCurrentPoint(this).Properties;

        // A one-step card has no pages to move between.
        if (OneStep) return;

        // XButton1 goes back only from a page, and XButton2 goes forward only from the first page;
        // other presses pass through unhandled.
        if (pointer.IsXButton1Pressed && _step != Step.Choose)
        {
            Go(Step.Choose, forward: false);
            e.Handled = true;
        }
        else if (pointer.IsXButton2Pressed && _step == Step.Choose)
        {
            Go(_last, forward: true);
            e.Handled = true;
        }
    }

    /// <summary>The incoming page starts over to the side and crosses once, without bouncing.</summary>
    private void Slide(Control page, bool forward, bool animate)
    {
        // The body holds exactly one page at a time.
        _body.Children.Clear();
        // Transitions are cleared first so that placing the page at its starting offset is not
        // itself animated.
        page.Transitions = null;
        if (!animate || !Motion.Enabled)
        {
            page.Opacity = 1;
            page.RenderTransform = TransformOperations.Parse("translateX(0px)");
            _body.Children.Add(page);
            return;
        }

        page.Opacity = 0;
        page.RenderTransform = TransformOperations.Parse(forward ? "translateX(48px)" : "translateX(-48px)");
        _body.Children.Add(page);
        // The transitions are attached after the offset has been laid out; otherwise the page
        // would appear already in place with nothing to animate.
        Dispatcher.UIThread.Post(() =>
        {
            page.Transitions = Motion.On(Visual.OpacityProperty, Visual.RenderTransformProperty, Motion.Normal);
            page.Opacity = 1;
            page.RenderTransform = TransformOperations.Parse("translateX(0px)");
        }, DispatcherPriority.Loaded);
    }

    // --- The first page: the three ways to say what to record ---

    private Control ChoosePage()
    {
        var page = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        page.Children.Add(StepRow(Language.Of("Add a game or app"), Chrome.Controller(18), Step.Game));
        page.Children.Add(StepRow(Language.Of("Match a window title"), Glyph("\uF5B7", 18), Step.ByName));
        page.Children.Add(StepRow(Language.Of("Add a display"), Glyph("\uE685", 18), Step.Display));
        return page;
    }

    /// <summary>A whole row is the button: its icon, its title, and a chevron.</summary>
    private Button StepRow(string title, Control icon, Step step)
    {
        var chevron = Glyph("\uE48E", 12);
        chevron.Foreground = Palette.TextSecondary;
        chevron.Margin = new Thickness(12, 0, 4, 0);

        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        var mark = new Panel { Width = 22, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 16, 0) };
        mark.Children.Add(icon);
        content.Children.Add(mark);
        var label = new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeight.Normal, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(label, 1);
        content.Children.Add(label);
        Grid.SetColumn(chevron, 2);
        content.Children.Add(chevron);

        var button = new Button { Content = content };
        button.Classes.Add("steprow");
        button.Click += (_, _) => Go(step, forward: true);
        return button;
    }

    // --- The games page: Open and Installed, as tabs over one body ---

    private Control GamePage()
    {
        // Open and Installed, and running is the thing you are usually after.
        var tabs = new TabStrip { Margin = new Thickness(0, 0, 0, 12) };
        Tab(tabs, Language.Of("Open", "running"), Source.Open);
        Tab(tabs, Language.Of("Installed"), Source.Installed);
        // Selects the tab for the current source, so a rebuilt page opens on the surface last
        // shown.
        tabs.Select(_sourceTabs.First(one => one.Item2 == _source).Item1);
        DockPanel.SetDock(tabs, Dock.Top);

        _filter = new TextBox { PlaceholderText = Language.Of("Search"), Margin = new Thickness(0, 0, 14, 10) };
        _filter.TextChanged += (_, _) =>
        {
            _filterText = _filter.Text?.Trim() ?? "";
            Refilter(_openList, _openRows, _openEmpty);
            // With a browse row the installed list is never empty, so its empty text is left
            // alone.
            Refilter(_installedList, _installedRows, Browses ? null : _installedEmpty);
            FitGames(animate: false);
            Reconsider();
        };
        // Enter and Esc leave the field, as everywhere else in this window.
        Chrome.LeaveFieldOnEnterOrEscape(_filter);
        DockPanel.SetDock(_filter, Dock.Top);

        _sourceHost = new ContentControl();
        var page = new DockPanel();
        page.Children.Add(tabs);
        page.Children.Add(_filter);
        page.Children.Add(_sourceHost);
        ShowSource(_source);
        return page;
    }

    /// <summary>A tab swaps what the body carries; opening Installed starts the scan if it has not run.</summary>
    private void Tab(TabStrip strip, string text, Source source)
    {
        var tab = strip.Add(text, () =>
        {
            _source = source;
            ShowSource(source);
            if (source == Source.Installed && !_scanned)
            {
                _scanned = true;
                _ = ScanAsync();
            }
            Reconsider();
        });
        _sourceTabs.Add((tab, source));
    }

    private void ShowSource(Source source)
    {
        if (_sourceHost == null) return;
        if (!_sources.TryGetValue(source, out var surface))
        {
            surface = source == Source.Open ? OpenSource() : InstalledSource();
            _sources[source] = surface;
        }
        _sourceHost.Content = surface;
        FitGames(animate: true);
    }

    /// <summary>
    /// The games page's height: as measured once it is in a window, and never more than 460.
    /// </summary>
    private double GamesRoom(Control page)
    {
        // Before the card is in a window, nothing can be measured, so the cap itself is used.
        if (TopLevel.GetTopLevel(_body) == null) return 460;
        return Math.Min(460, ModalCard.MeasuredHeight(page, 612) + 4);
    }

    /// <summary>Re-fits the card to the games page at the room it should have.</summary>
    private void FitGames(bool animate)
    {
        if (!_pages.TryGetValue(Step.Game, out var page)) return;
        Dispatcher.UIThread.Post(() =>
        {
            // Runs only if the games page is still the one showing by the time the post runs.
            if (_step == Step.Game && _body.Children.Contains(page) && TopLevel.GetTopLevel(_body) != null)
                ModalCard.FitBody(_body, page, 612, animate, GamesRoom(page));
        }, DispatcherPriority.Loaded);
    }

    private Control OpenSource()
    {
        _openRows = _open.Select(OpenRow).ToList();
        _openList = List(Filtered(_openRows));
        if (_openList.ItemCount > 0) _openList.SelectedIndex = 0;
        var page = ListOrEmpty(_openList, Language.Of("No app found."));
        // Depends on ListOrEmpty putting the list first and the empty text second.
        _openEmpty = (TextBlock)page.Children[1];
        return page;
    }

    /// <summary>Keeps what the words match, by the words the row shows; the browse row always stays.</summary>
    private List<StackPanel> Filtered(List<StackPanel> rows)
    {
        // An empty search returns the same list instance, not a copy.
        if (_filterText.Length == 0) return rows;
        // The browse row survives any search, so a program can always be browsed for.
        return rows.Where(row => (row.Tag is Browsed)
            || Words(row).Any(text => text.Contains(_filterText, StringComparison.CurrentCultureIgnoreCase)))
            .ToList();
    }

    /// <summary>The words a row shows; a note under it is not one of them.</summary>
    private static IEnumerable<string> Words(Panel panel) => panel.Children.SelectMany(child => child switch
    {
        TextBlock { Tag: Note } => Enumerable.Empty<string>(),
        TextBlock { Text: { } text } => new[] { text },
        Panel nested => Words(nested),
        _ => Enumerable.Empty<string>(),
    });

    private void Refilter(ListBox? list, List<StackPanel>? rows, TextBlock? empty)
    {
        if (list == null || rows == null) return;
        var was = list.SelectedItem as StackPanel;
        var shown = Filtered(rows);
        // Replacing ItemsSource fires selection changes, and this flag keeps them from opening the
        // file picker.
        _reoffering = true;
        list.ItemsSource = shown;
        // If the row that was chosen is now filtered out, IndexOf gives -1 and the selection is
        // cleared.
        list.SelectedIndex = was == null ? -1 : shown.IndexOf(was);
        _reoffering = false;
        if (empty != null) empty.IsVisible = shown.Count == 0;
    }

    private StackPanel OpenRow(OpenProgram program)
    {
        var file = program.File.Length > 0 ? program.File : Path.GetFileName(program.Path);
        // The known program name comes first, then the window title. Below it is the file name, or
        // the full path when the file name is empty.
        var row = Row(ProgramIcon(program.Path), ProgramNames.Known(program.Path) is { Length: > 0 } known ? known : program.Title, file.Length > 0 ? file : program.Path, program);
        if (ByTitleOnly(program))
        {
            // A program without a path can only be added by its window title; the row says so.
            ((StackPanel)row.Children[1]).Children.Add(new TextBlock
            {
                Text = Language.Of("Added by its window title"), FontSize = 11,
                Foreground = Palette.TextSecondary, TextTrimming = TextTrimming.CharacterEllipsis,
                Tag = Note.Line,
            });
        }
        // The name a row presents is a guess until the program's own record is read, off the row's way
        // to the screen; the row keeps its place where it is.
        if (file.Length > 0 && ProgramNames.Known(program.Path) == null)
        {
            // Row children are [icon, words], and the words panel starts with the primary text.
            var words = (TextBlock)((StackPanel)row.Children[1]).Children[0];
            _ = RefineAsync();
            async Task RefineAsync()
            {
                // The name is replaced in place, and the list is not re-sorted or re-filtered.
                var known = await ProgramNames.OfAsync(program.Path);
                if (known is { Length: > 0 }) words.Text = known;
            }
        }
        return row;
    }

    /// <summary>A running program whose path is unknown can only be added by its window title.</summary>
    private bool ByTitleOnly(OpenProgram program) => !Apps && program.Path.Length == 0 && program.Title.Length > 0;

    /// <summary>The chosen open program, when it can only be added by its window title.</summary>
    private OpenProgram? PickedByTitle
    {
        get
        {
            if (_step != Step.Game || _source != Source.Open) return null;
            return (_openList?.SelectedItem as StackPanel)?.Tag is OpenProgram program && ByTitleOnly(program)
                ? program : null;
        }
    }

    /// <summary>The machine's installs as the scan finds them, with a row to browse for another.</summary>
    private Control InstalledSource()
    {
        _installedList = List(Enumerable.Empty<StackPanel>());
        _installedList.SelectionChanged += async (_, _) => await OnInstalledPickedAsync();
        _installedList.AddHandler(KeyDownEvent, (_, e) =>
        {
            // Set on the tunnel pass and cleared on the bubble pass, even for handled keys. Arrow
            // keys that move onto the browse row therefore do not open the picker.
            _keying = true;
            // Enter on the browse row is the row being asked for, not a pick that closes the card.
            if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None
                && _browsed.Path.Length == 0 && (_installedList.SelectedItem as StackPanel)?.Tag is Browsed)
            {
                e.Handled = true;
                _keying = false;
                _ = OnInstalledPickedAsync();
            }
        }, RoutingStrategies.Tunnel);
        // Once the key has passed, a selection change is no longer the keyboard's.
        _installedList.AddHandler(KeyDownEvent, (_, _) => _keying = false, RoutingStrategies.Bubble, handledEventsToo: true);

        // A click on the row that is already chosen raises no event, so the picker would never open and
        // the only way to change which program sits in a track was to choose a different one first.
        _installedList.AddHandler(PointerPressedEvent, (_, e) =>
        {
            // Only a left click on the browse row that is already selected, and only on the row
            // itself, reopens the picker.
            if (!e.GetCurrentPoint(_installedList).Properties.IsLeftButtonPressed) return;
            if (_installedList.SelectedItem is not StackPanel { Tag: Browsed }) return;
            if (e.Source is not Visual source || source.FindAncestorOfType<ListBoxItem>(true)?.Content
                != _installedList.SelectedItem) return;
            // Posted so that the press finishes its own selection handling first.
            Dispatcher.UIThread.Post(() => _ = OnInstalledPickedAsync());
        }, RoutingStrategies.Tunnel);

        // The empty text starts as a "looking" message; OfferInstalled replaces it once results
        // arrive, except when a browse row exists.
        var page = ListOrEmpty(_installedList, Apps ? Language.Of("Looking for installed apps") + "..." : Language.Of("Looking for installed games") + "...");
        _installedEmpty = (TextBlock)page.Children[1];

        // Whatever the first build knew is on the list already; the scan that follows is the rest.
        OfferInstalled();
        return page;
    }

    /// <summary>Match a window title by what it contains, or only by what it is named exactly.</summary>
    private Control ByNamePage()
    {
        _how = new ComboBox
        {
            ItemsSource = new[] { Language.Of("Title contains"), Language.Of("Title matches") },
            SelectedIndex = 0, FontSize = 15, MinHeight = 40, Width = 190,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0),
        };
        // Index 1 is "Title matches", which means an exact match.
        _how.SelectionChanged += (_, _) => { _exact = _how.SelectedIndex == 1; Reconsider(); };
        _title = new TextBox
        {
            PlaceholderText = Language.Of("Part of the window's title"),
            FontSize = 15, MinHeight = 40, HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
        };
        _title.TextChanged += (_, _) => Reconsider();
        Chrome.LeaveFieldOnEnterOrEscape(_title);
        _matchCase = new CheckBox { Content = Language.Of("Match case"), FontSize = 14, Margin = new Thickness(0, 12, 0, 0) };
        _matchCase.IsCheckedChanged += (_, _) => Reconsider();

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        row.Children.Add(_how);
        // The title takes the rest of the row.
        Grid.SetColumn(_title, 1);
        row.Children.Add(_title);
        // The controller mark at the block's left.
        var label = Chrome.Controller(22);
        label.Margin = new Thickness(4, 0, 18, 0);

        // The mark on the left; the match choice, the title and the case box beside it.
        var left = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        left.Children.Add(label);
        var stack = new StackPanel();
        stack.Children.Add(row);
        stack.Children.Add(_matchCase);
        Grid.SetColumn(stack, 1);
        left.Children.Add(stack);

        return new Border
        {
            Background = Palette.Filled, BorderBrush = Palette.Edge, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3), VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(18), Child = left
        };
    }

    // --- The display page: a whole desktop ---

    private Control DisplayPage()
    {
        if (_everyDisplayListed)
        {
            return new TextBlock
            {
                Text = Language.Of("Every display is already on the list."),
                Foreground = Palette.TextSecondary,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            };
        }
        if (_displays.Count > 0)
        {
            _displayList = List(_displays.Select(display => Row(Glyph("\uE685", 22), display.Label, "", display)));
            _displayList.Classes.Add("roomy");
            _displayList.FontSize = 15;
            _displayList.VerticalAlignment = VerticalAlignment.Center;
            _displayList.SelectedIndex = 0;
            return _displayList;
        }
        // Without a window or screen count, 16 is used. The spinner's maximum is always between 1
        // and 16.
        var displayCount = TopLevel.GetTopLevel(this)?.Screens?.ScreenCount ?? 16;
        _displayNumber = SettingRow.Spinner(1, Math.Clamp(displayCount, 1, 16), 1, 1, "", width: 110);
        _displayNumber.HorizontalAlignment = HorizontalAlignment.Left;
        _displayNumber.VerticalAlignment = VerticalAlignment.Top;
        _displayNumber.ValueChanged += (_, _) => Reconsider();
        return _displayNumber;
    }

    private static TextBlock Glyph(string glyph, double size)
    {
        var text = Icons.Ink(glyph, size);
        text.TextAlignment = TextAlignment.Center;
        return text;
    }

    /// <summary>
    /// A program's own icon through the cache, or the controller at the size the row is allowed: the
    /// fixed box means a program with no icon of its own wants no row rearranged.
    /// </summary>
    private static Control ProgramIcon(string path)
    {
        // The 24 by 24 box keeps the row from reflowing when the icon replaces the controller.
        var box = new Panel { Width = 24, Height = 24 };
        var fallback = Chrome.Controller(16);
        fallback.Opacity = 0.7;
        box.Children.Add(fallback);
        _ = ApplyAsync();

        async Task ApplyAsync()
        {
            var bitmap = await AppIcons.LoadAsync(path, 48);
            // The icon is requested at 48 and drawn at 24 with high-quality interpolation.
            if (bitmap == null) return; // no icon: the controller stays
            box.Children.Clear();
            var icon = new Image { Source = bitmap, Width = 24, Height = 24 };
            RenderOptions.SetBitmapInterpolationMode(icon, BitmapInterpolationMode.HighQuality);
            box.Children.Add(icon);
        }
        return box;
    }

    /// <summary>What shows in place of an empty list. The panel children are [list, empty], in that order.</summary>
    private static Panel ListOrEmpty(ListBox list, string empty)
    {
        var nothing = new TextBlock
        {
            Text = empty, Foreground = Palette.TextTertiary,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            IsVisible = list.ItemCount == 0
        };
        var stack = new Panel();
        stack.Children.Add(list);
        stack.Children.Add(nothing);
        return stack;
    }

    private static StackPanel Row(Control icon, string primary, string secondary, object tag)
    {
        var words = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(new TextBlock { Text = primary, TextTrimming = TextTrimming.CharacterEllipsis });
        if (secondary.Length > 0) words.Children.Add(new TextBlock
        {
            Text = secondary, FontSize = 11, Foreground = Palette.TextSecondary,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        icon.Margin = new Thickness(0, 0, 12, 0);
        icon.VerticalAlignment = VerticalAlignment.Center;
        return new StackPanel { Orientation = Orientation.Horizontal, Tag = tag, Children = { icon, words } };
    }

    private ListBox List(IEnumerable<StackPanel> rows)
    {
        // ToList gives each list its own copy of the rows.
        var list = new ListBox
        {
            ItemsSource = rows.ToList(),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            ItemsPanel = new FuncTemplate<Panel>(() => new StackPanel()),
            Padding = new Thickness(0, 0, 14, 0)
        };
        list.SelectionChanged += (_, _) => Reconsider();
        list.DoubleTapped += (_, _) => Accept();
        return list;
    }

    private void Dress()
    {
        // Rows are drawn the way a choice is drawn: filled, edged, and a little faded until selected.
        Styles.Add(new Style(x => x.OfType<ListBoxItem>()) { Setters =
        {
            new Setter(BackgroundProperty, Palette.Filled),
            new Setter(BorderBrushProperty, Palette.Edge),
            new Setter(BorderThicknessProperty, new Thickness(1)),
            new Setter(CornerRadiusProperty, new CornerRadius(3)),
            new Setter(PaddingProperty, new Thickness(12, 7)),
            new Setter(MarginProperty, new Thickness(0, 0, 0, 6)),
            new Setter(OpacityProperty, 0.85),
        }});

        Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected")) { Setters =
        {
            new Setter(OpacityProperty, 1.0),
        }});

        // The largest rows keep the breath they were laid out with.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("roomy").Descendant().OfType<ListBoxItem>()) { Setters =
        {
            new Setter(PaddingProperty, new Thickness(18, 16)),
            new Setter(MarginProperty, new Thickness(0, 0, 0, 10)),
        }});

        foreach (var which in new[] { new[] { ":pointerover" }, new[] { ":pressed" },
                                      new[] { ":selected" }, new[] { ":selected", ":pointerover" },
                                      new[] { ":selected", ":focus" }, new[] { ":selected", ":pressed" } })
        {
            // Any state that includes selected uses the accent colours; hover and press alone use
            // the hover wash.
            var selected = Array.IndexOf(which, ":selected") >= 0;
            Styles.Add(new Style(x =>
            {
                Selector item = x.OfType<ListBoxItem>();
                foreach (var state in which) item = item.Class(state);
                return item.Template().OfType<ContentPresenter>().Name("PART_ContentPresenter");
            }) { Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, selected ? Palette.AccentWash : Palette.Hover),
                new Setter(ContentPresenter.BorderBrushProperty, selected ? Palette.Accent : Palette.Edge),
                new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextControlForeground")),
            }});
        }

        // The first page's rows are framed like the list rows, and do not move when pressed.
        Styles.Add(new Style(x => x.OfType<Button>().Class("steprow")) { Setters =
        {
            new Setter(BackgroundProperty, Palette.Filled),
            new Setter(BorderBrushProperty, Palette.Edge),
            new Setter(BorderThicknessProperty, new Thickness(1)),
            new Setter(CornerRadiusProperty, new CornerRadius(3)),
            new Setter(PaddingProperty, new Thickness(18, 19, 14, 19)),
            new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
            new Setter(RenderTransformProperty, TransformOperations.Identity),
        }});
        foreach (var state in new[] { ":pointerover", ":pressed" })
        {
            Styles.Add(new Style(x => x.OfType<Button>().Class("steprow").Class(state).Template()
                .OfType<ContentPresenter>().Name("PART_ContentPresenter")) { Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Palette.Hover),
                new Setter(ContentPresenter.BorderBrushProperty, Palette.Edge),
                new Setter(TemplatedControl.ForegroundProperty,
                    new DynamicResourceExtension("TextControlForeground")),
            }});
            // Pressing a step row leaves it in place rather than shifting it.
            Styles.Add(new Style(x => x.OfType<Button>().Class("steprow").Class(state)) { Setters =
            {
                new Setter(RenderTransformProperty, TransformOperations.Identity),
            }});
        }
    }

    private async Task ScanAsync()
    {
        // Whichever of the caller's app source or the game scan applies replaces the cached list.
        try { _scanFound = _installedApps != null ? await _installedApps() : await InstalledGames.ScanAndKeep(); }
        // A failed scan leaves what the cache knew.
        catch { _scanFound ??= Array.Empty<InstalledGame>(); }
        OfferInstalled();
    }

    /// <summary>Whether the list ends with a row to browse for a program.</summary>
    private bool Browses => Apps || Platform.WindowPrograms;

    private void OfferInstalled()
    {
        // Nothing is rebuilt until the list exists and the scan has produced a list. Nothing is
        // rebuilt either if Same reports that list unchanged from the one last offered.
        if (_installedList == null || _scanFound == null || ProgramCache.Same(_offered, _scanFound)) return;
        var found = _scanFound;
        var held = (_installedList.SelectedItem as StackPanel)?.Tag;

        // The first rows land moments after the page does; they fade in rather than pop.
        var fade = _offered == null && _installedList.IsVisible && _step == Step.Game
            && _source == Source.Installed && Motion.Enabled;
        if (fade)
        {
            _installedList.Opacity = 0;
            _installedList.Transitions = Motion.On(Visual.OpacityProperty, Motion.Normal);
        }

        // Installs already listed, or taken, are left out, just as running programs are.
        var rows = found.Where(game => !Taken(game.Path)).Select(game =>
            Row(ProgramIcon(game.Path), game.Name,
                game.Store.Length > 0 ? $"{game.Store} · {Path.GetFileName(game.Path)}"
                  : Path.GetFileName(game.Path), game)).ToList();

        // After the scan's rows, one more: browse for a program the scan did not find.
        if (Browses)
        {
            // The browse row is rebuilt each time, but it keeps the path chosen earlier.
            var chosen = _browsed.Path.Length > 0;
            _browsed.Name = new TextBlock
            {
                Text = chosen ? Path.GetFileName(_browsed.Path) : Language.Of("Browse") + "...",
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            _browsed.Where = new TextBlock
            {
                Text = _browsed.Path, FontSize = 11, Foreground = Palette.TextSecondary,
                TextTrimming = TextTrimming.CharacterEllipsis, IsVisible = chosen,
            };
            var browseIcon = Glyph("\uE8EB", 18);
            browseIcon.Margin = new Thickness(0, 0, 12, 0);
            rows.Add(new StackPanel { Orientation = Orientation.Horizontal, Tag = _browsed, Children =
            {
                browseIcon,
                new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center,
                    Children = { _browsed.Name, _browsed.Where } },
            }});
        }

        _installedRows = rows;
        var shown = Filtered(rows);
        _reoffering = true;
        _installedList.ItemsSource = shown;

        // The same game is still chosen if there at all, and the browse row counts as the same choice.
        _installedList.SelectedIndex = held switch
        {
            InstalledGame game when shown.FindIndex(row => row.Tag is InstalledGame other
                                       && other.Path.Equals(game.Path, StringComparison.OrdinalIgnoreCase)) is var at => at,
            Browsed => shown.Count - 1,
            _ => -1,
        };
        _reoffering = false;
        _offered = found;

        if (_installedEmpty != null)
        {
            // Without a browse row, the empty text says why nothing is listed.
            if (!Browses) _installedEmpty.Text = Language.Of(found.Count > 0 && rows.Count == 0
                ? "Every game found is already on the list." : "No game found.");
            _installedEmpty.IsVisible = shown.Count == 0;
        }

        FitGames(animate: true);

        if (fade)
            Dispatcher.UIThread.Post(() => _installedList.Opacity = 1, DispatcherPriority.Loaded);
        Reconsider();
    }

    /// <summary>Choosing the browse row asks for a program; the file picked becomes that row.</summary>
    private async Task OnInstalledPickedAsync()
    {
        // Selection changes caused by rebuilding the rows or by keys do not open the picker.
        if (_reoffering || _keying) return;
        if ((_installedList?.SelectedItem as StackPanel)?.Tag is not Browsed) return;
        var top = TopLevel.GetTopLevel(this);
        if (top == null) return;
        var picked = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Language.Of("Choose a program"), AllowMultiple = false, FileTypeFilter = GameListView.ProgramFilter
        });
        // A picked file with no local path counts as a cancel.
        var path = picked.Count > 0 ? picked[0].TryGetLocalPath() ?? "" : "";
        if (path.Length > 0)
        {
            _browsed.Path = path;
            if (_browsed.Name != null && _browsed.Where != null)
            {
                _browsed.Name.Text = Path.GetFileName(path);
                _browsed.Where.Text = path;
                _browsed.Where.IsVisible = true;
            }
        }
        else if (_browsed.Path.Length == 0)
        {
            // After a cancel with nothing browsed yet, the browse row is deselected so Add stays
            // off.
            _installedList!.SelectedIndex = -1;
        }
        Reconsider();
    }

    // --- The answer ---

    private void Reconsider()
    {
        if (!_built) return;
        switch (_step)
        {
            // A title-only program leaves Value empty here; Add is allowed through PickedByTitle
            // instead.
            case Step.Game when _source == Source.Open:
                _entry.Kind = TargetKind.ExecutablePath;
                _entry.Value = (_openList?.SelectedItem as StackPanel)?.Tag is OpenProgram program ? program.Path : "";
                break;
            case Step.Game:
                _entry.Kind = TargetKind.ExecutablePath;
                _entry.Value = (_installedList?.SelectedItem as StackPanel)?.Tag switch
                {
                    InstalledGame game => game.Path, Browsed browsed => browsed.Path, _ => "",
                };
                break;
            case Step.ByName:
                _entry.Kind = _exact ? TargetKind.WindowExact : TargetKind.WindowSubstring;
                _entry.Value = _title?.Text?.Trim() ?? "";
                _entry.MatchCase = _matchCase?.IsChecked == true;
                break;
            case Step.Display:
                _entry.Kind = TargetKind.Desktop;
                // Value is cleared because a display is described by its choice or monitor number,
                // not by text.
                _entry.Value = "";
                if ((_displayList?.SelectedItem as StackPanel)?.Tag is DisplayInfo display)
                {
                    _entry.Choose(display);
                    _chosenDisplay = display;
                }
                else
                {
                    // The spinner counts from 1 and MonitorIndex from 0. A missing value counts as
                    // 1, and the result is never below 0. For example, 3 becomes 2, and no value
                    // becomes 0.
                    _entry.MonitorIndex = (uint)Math.Max(0, (long)(_displayNumber?.Value ?? 1) - 1);
                    _chosenDisplay = null;
                }
                break;
            // On the first page there is no choice, so Value is cleared.
            default: _entry.Value = ""; break;
        }

        // By what it captures, not by the row that said it first: a display chosen by its screen pair is
        // the same desktop as one listed by an old monitor number, and one way to say it is enough.
        var taken = _entry.Kind switch
        {
            TargetKind.ExecutablePath => Taken(_entry.Value),
            TargetKind.Desktop => _chosenDisplay is { } chosen
                ? _listedDisplays.Any(listed => listed.Captures(chosen))
                : _listedDisplays.Any(listed => listed.MonitorText.Length == 0 && listed.MonitorIndex == _entry.MonitorIndex),
            _ => _listedTitles.Contains((_entry.Kind, _entry.Value.ToLowerInvariant())),
        };
        var allListed = _step == Step.Display && _everyDisplayListed;
        // A display is always addable unless taken. Otherwise Add needs a value, or a chosen
        // program that can only be added by its title.
        _add.IsEnabled = _step != Step.Choose && !taken && !allListed
            && (_entry.Kind == TargetKind.Desktop || _entry.Value.Length > 0 || PickedByTitle != null);
        // Customise also needs settings to write to, and a real value. A title-only program alone
        // does not enable it.
        _customise.IsEnabled = _settings != null && _step != Step.Choose && !allListed
            && (_entry.Kind == TargetKind.Desktop || _entry.Value.Length > 0);
    }

    /// <summary>Opens the same settings card as an entry already on the list, for the choice so far.</summary>
    private async Task CustomiseAsync()
    {
        if (_settings == null) return;
        // Brings the entry up to date with the current page before it is edited.
        Reconsider();
        // The card edits _entry in place, so whatever is changed there is what Add returns.
        var card = new GameSettingsCard(_entry, _settings, GameListView.Describe(_entry, _displays, true),
            changed: () => { }, _devices, limits: _limits);

        // Over the games card when there is one; otherwise it is this card that is covered, since two
        // cards on the window at once is what the layer exists to prevent.
        if (ModalLayer.For(this) is { } layer) await layer.ShowAsync(card);
        else await ModalLayer.HostAsync(card, TopLevel.GetTopLevel(this) as Window);
        // Settings may have changed the entry, so the buttons are worked out again.
        Reconsider();
    }

    private void Accept()
    {
        // Acts on the current controls even if no change event has run yet.
        Reconsider();
        if (!_add.IsEnabled) return;

        // A program known only by its window title goes on to the title page, filled in with its title.
        if (PickedByTitle is { } last)
        {
            Go(Step.ByName, forward: true);
            if (_how != null && _title != null && _matchCase != null)
            {
                // A title taken from a running program starts as a case-insensitive "contains"
                // match.
                _how.SelectedIndex = 0;
                _matchCase.IsChecked = false;
                _title.Text = last.Title;
                _title.CaretIndex = last.Title.Length;
            }
            Reconsider();
            return;
        }
        // Result is the same instance as _entry.
        Result = _entry;
        Close();
    }
}
