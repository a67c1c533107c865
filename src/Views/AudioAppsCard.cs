/*
 * A modal card edits the list of apps whose audio is recorded with the game. The constructor
 * parses the saved value into _entries, draws one row per entry, and starts LoadAsync. LoadAsync
 * fetches running and installed programs through the static Running and Installed delegates and
 * maps each file name to a full path in _paths. Each row takes its name and icon from that path,
 * and AddAsync opens a picker, appends the chosen file name and redraws, while Value joins the
 * entries back into a string. NameAsync separately names entries outside the card, trying each
 * entry once per process.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>Pick apps whose audio is recorded along with the game's.</summary>
public sealed class AudioAppsCard : ModalCard
{
    /// <summary>
    /// When these delegates are null, the card works only from saved entries and cached paths;
    /// their failures are swallowed by the callers below.
    /// </summary>
    public static Func<Task<IReadOnlyList<OpenProgram>>>? Running { get; set; }
    public static Func<Task<IReadOnlyList<InstalledGame>>>? Installed { get; set; }
    private readonly StackPanel _rows = new() { Spacing = 6 };
    private readonly TextBlock _empty;
    private readonly List<string> _entries;
    /// <summary>The app paths behind the entries, by file name.</summary>
    private readonly Dictionary<string, string> _paths = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<OpenProgram> _running = [];
    private IReadOnlyList<InstalledGame> _installed = [];
    /// <summary>
    /// Kept so InstalledAsync can wait for the first load before deciding whether to fetch the
    /// installed list again.
    /// </summary>
    private readonly Task _loading;

    public AudioAppsCard(string value)
    {
        // Rows, AddAsync and the remove buttons all edit this list in place, so Value always
        // reflects the current edits.
        _entries = AudioApps.Parse(value);
        Width = 560;
        FitToContent(260);

        _empty = new TextBlock
        {
            Text = Language.Of("Only the game's audio is recorded. Audio from apps added here is recorded with it."),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 400, Opacity = 0.7, FontSize = 13,
        };
        // A Panel stacks its children, so the message lies over the scroller and is visible only
        // while the list is empty.
        var shelf = new Panel
        {
            Children =
            {
                new ScrollViewer
                    {
                        Classes = { "card" },
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                        Content = _rows,
                    },
                _empty,
            },
        };
        var add = new Button { Classes = { "addrow" }, Margin = new(0, 6, 0, 0) };
        var icon = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Opacity = 0.85 };
        Icons.Dress(icon, "\uE00D", 13);
        add.Content = new Grid
        {
            Height = 32,
            Children =
            {
                new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 10,
                        VerticalAlignment = VerticalAlignment.Center, Margin = new(4, 0, 0, 0),
                        Children =
                        {
                            icon,
                            new TextBlock { Text = Language.Of("Add"), VerticalAlignment = VerticalAlignment.Center },
                        },
                    },
            },
        };
        add.Click += async (_, _) => await AddAsync();
        // The add button is docked first, so the shelf, as the last child, fills the space that
        // remains above it.
        DockPanel.SetDock(add, Dock.Bottom);
        var body = new DockPanel { Children = { add, shelf } };

        var done = Primary(Language.Of("Done", "dismiss"), true);
        // Done only dismisses; the edits already live in _entries and are read through Value.
        done.Click += (_, _) => Cancel();
        Build(Language.Of("Also record audio from"), body, null, null, new Control[] { done });

        // The apps behind saved entries are looked up now, so the rows are named.
        foreach (var entry in _entries)
        {
            // The cached value is a path, stored by LoadAsync or AddAsync under the same key.
            var name = ProgramCache.Name(WhereKey(entry));
            if (name != null) _paths[Path.GetFileName(entry)] = name;
        }
        Draw();
        _loading = LoadAsync();
    }

    /// <summary>
    /// The key lowercases just the file name, so "C:\Tools\Chat.exe" and "chat.exe" both give
    /// "where:chat.exe".
    /// </summary>
    private static string WhereKey(string entry) => "where:" + Path.GetFileName(entry).ToLowerInvariant();

    /// <summary>Read what is running and what is installed once, so an add is one pick, not two.</summary>
    private async Task LoadAsync()
    {
        // If Installed throws, _running may already be filled while _installed stays empty; the
        // loop below works with whatever arrived.
        try
        {
            if (Running != null) _running = await Running();
            if (Installed != null) _installed = Take(await Installed());
        }
        catch (Exception) { }

        // Which app each entry is, remembered for the entries it covers.
        var learned = false;
        // Running paths come first, and a mapped path is kept while it still exists on disk, so
        // later paths with the same file name replace it only when it is gone.
        foreach (var path in _running.Select(one => one.Path).Concat(_installed.Select(one => one.Path)))
        {
            var file = Path.GetFileName(path);
            if (_paths.TryGetValue(file, out var seen) && (seen == path || File.Exists(seen))) continue;
            _paths[file] = path;
            // Only paths that match an entry are saved to ProgramCache; the other programs stay in
            // this card's map.
            if (!AudioApps.Covers(_entries, file)) continue;
            ProgramCache.Remember(WhereKey(file), path);
            learned = true;
        }

        // and whether a known name differs from the one shown
        learned |= _entries.Any(entry =>
        {
            // A redraw is also needed when a known name for an entry's path differs from the name
            // stored with the entry, so the row relabels.
            var read = PathOf(entry);
            return read != null && ProgramNames.Known(read) is { } name && name != AudioApps.Name(entry);
        });
        // Draw rebuilds every row and restarts its icon and name loads, so it runs only when
        // something was learned.
        if (learned) Draw();
    }

    /// <summary>The app an entry was picked from, if its path is known.</summary>
    private string? PathOf(string entry) => _paths.GetValueOrDefault(Path.GetFileName(entry)) ?? _paths.GetValueOrDefault($"{entry}.exe");

    /// <summary>Names the installed apps from their stores and keeps the list.</summary>
    internal static IReadOnlyList<InstalledGame> Take(IReadOnlyList<InstalledGame> installed)
    {
        // Only apps that report a store get their name registered, but the whole list is kept
        // under "apps", which NameAsync reads.
        foreach (var app in installed.Where(app => app.Store.Length > 0))
            ProgramNames.FromStore(app.Path, app.Name);
        ProgramCache.Keep("apps", installed);
        return installed;
    }

    public string Value => AudioApps.Join(_entries);

    private void Draw()
    {
        _rows.Children.Clear();
        _empty.IsVisible = _entries.Count == 0;
        // With no rows, the card keeps a 260 minimum height for the centered message; with rows,
        // it sizes to them.
        MinHeight = _entries.Count == 0 ? 260 : 0;
        foreach (var entry in _entries) _rows.Children.Add(Row(entry));
    }

    private Control Row(string entry)
    {
        // The label starts as the entry's stored name and is replaced by a known name right away,
        // or later by one looked up from the file.
        var path = PathOf(entry);
        var name = new TextBlock
        {
            Text = AudioApps.Name(entry),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        if (path != null)
        {
            var known = ProgramNames.Known(path);
            if (known is { Length: > 0 }) { name.Text = known; AudioApps.Learn(entry, known); }
            else _ = WalkIn(path);
        }

        async Task WalkIn(string program)
        {
            // The lookup runs unawaited; if Draw rebuilt the rows meanwhile, it sets a detached
            // label, but Learn still records the name.
            var walked = await ProgramNames.OfAsync(program);
            if (walked is { Length: > 0 }) { name.Text = walked; AudioApps.Learn(entry, walked); }
        }

        var body = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                name,
                new TextBlock { Text = entry, FontSize = 11, Foreground = Palette.TextSecondary, TextTrimming = TextTrimming.CharacterEllipsis },
            },
        };
        var remove = Chrome.IconButton("\uE6D3", Language.Of("Remove this entry"), 12);
        remove.Width = remove.Height = 32;
        remove.Padding = new(0);
        remove.Margin = new(8, 0, 0, 0);
        remove.HorizontalContentAlignment = HorizontalAlignment.Center;
        remove.VerticalContentAlignment = VerticalAlignment.Center;
        ((TextBlock)remove.Content!).Margin = new(1, 1, 0, 0);
        // The handler captures this row's entry string, and List.Remove drops its first equal
        // occurrence.
        remove.Click += (_, _) => { _entries.Remove(entry); Draw(); };
        // The icon and remove columns size to their content, and the text column takes the rest,
        // where long names trim with an ellipsis.
        var grid = new Grid
        {
            ColumnDefinitions = new("Auto,*,Auto"),
        };
        grid.Children.Add(Mark(path));
        Grid.SetColumn(body, 1);
        grid.Children.Add(body);
        Grid.SetColumn(remove, 2);
        grid.Children.Add(remove);
        return new Border
        {
            Background = Palette.Filled, BorderBrush = Palette.Edge, BorderThickness = new(1),
            CornerRadius = new(3), Padding = new(12, 7, 8, 7), Child = grid,
        };
    }

    /// <summary>Names the entries not yet named, each looked up only once.</summary>
    private static readonly HashSet<string> Looked = new(StringComparer.OrdinalIgnoreCase);
    public static async Task NameAsync(IEnumerable<string> entries)
    {
        // Looked.Add runs inside the filter and ToList runs it once per entry, so an entry counts
        // as looked up even if the lookup finds nothing or throws, and it is not retried.
        var todo = entries.Where(entry => !AudioApps.IsNamed(entry) && Looked.Add(entry)).ToList();
        if (todo.Count == 0) return;
        try
        {
            IReadOnlyList<OpenProgram>? running = null;
            // It starts from the cached list; Running and Installed are queried at most once per
            // call, the first time an entry has no cached or installed path.
            var installed = ProgramCache.List("apps") ?? [];
            var asked = false;
            foreach (var entry in todo)
            {
                var app = installed.FirstOrDefault(one => AudioApps.Covers([entry], Path.GetFileName(one.Path)));
                var path = ProgramCache.Name(WhereKey(entry)) ?? app?.Path;
                if (path == null && !asked)
                {
                    asked = true;
                    running = Running != null ? await Running() : null;
                    installed = Installed != null ? Take(await Installed()) : installed;
                    app = installed.FirstOrDefault(one => AudioApps.Covers([entry], Path.GetFileName(one.Path)));
                }

                // A running copy is preferred over the installed app's path.
                path ??= running?.FirstOrDefault(one => AudioApps.Covers([entry], Path.GetFileName(one.Path)))?.Path
                         ?? app?.Path;
                if (path == null) continue;
                var name = ProgramNames.Known(path) ?? await ProgramNames.OfAsync(path);
                // It falls back to the installed app's own name, or to an empty string when
                // neither source gives one.
                AudioApps.Learn(entry, name is { Length: > 0 } ? name : (app?.Name ?? ""));
            }
        }
        catch (Exception) { }
    }

    /// <summary>The app's icon, with a placeholder shown until it loads.</summary>
    private static Control Mark(string? path)
    {
        var box = new Panel { Width = 24, Height = 24, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 12, 0) };
        var note = Icons.Ink("\uF5B7", 16);
        note.Opacity = 0.7;

        box.Children.Add(note);
        // The note glyph stays as the placeholder, and it remains when the icon load returns null.
        if (path is { Length: > 0 }) _ = Fill();

        async Task Fill()
        {
            // A 48-pixel icon is drawn at 24 with high-quality interpolation, so it is downscaled
            // rather than stretched.
            var loaded = await AppIcons.LoadAsync(path!, 48);
            if (loaded == null) return;
            box.Children.Clear();
            var image = new Image { Source = loaded, Width = 24, Height = 24 };
            RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
            box.Children.Add(image);
        }
        return box;
    }

    private async Task AddAsync()
    {
        // The running list is refreshed on every add; a failure keeps the previous list.
        if (Running != null) { try { _running = await Running(); } catch (Exception) { } }

        // This process is left out of the offered list, and the predicate is true for it and for
        // any file an entry already covers.
        var picker = new GamePicker(_running.Where(program => !IsOwn(program.Path)).ToList(), [],
            null, null, null, null,
            InstalledAsync, program => IsOwn(program) || AudioApps.Covers(_entries, Path.GetFileName(program)));
        // The picker opens in the modal layer that holds this card when there is one, otherwise in
        // a new layer on the card's window.
        var host = ModalLayer.For(this);
        if (host != null) await host.ShowAsync(picker);
        else await ModalLayer.HostAsync(picker, TopLevel.GetTopLevel(this) as Window);

        // A cancelled pick or an empty value leaves the list unchanged.
        if (picker.Result is not { Value.Length: > 0 } picked) return;

        var file = Path.GetFileName(picked.Value);
        // A file an existing entry already covers is not added twice.
        if (file.Length == 0 || AudioApps.Covers(_entries, file)) return;
        _paths[file] = picked.Value;
        ProgramCache.Remember(WhereKey(file), picked.Value);

        // the app's own name rather than the exe's file name
        var name = ProgramNames.Known(picked.Value)
                   ?? _installed.FirstOrDefault(app => app.Path.Equals(picked.Value, StringComparison.OrdinalIgnoreCase))?.Name;
        if (name is { Length: > 0 }) AudioApps.Learn(file, name);

        // Only the file name is stored; its full path lives in _paths and in ProgramCache.
        _entries.Add(file);
        Draw();
    }

    /// <summary>The installed apps offered by the picker, read once.</summary>
    private async Task<IReadOnlyList<InstalledGame>> InstalledAsync()
    {
        // Waiting on the first load means a pick made during loading does not fetch the installed
        // list a second time; it is fetched again only when that load produced nothing.
        await _loading;
        if (_installed.Count == 0 && Installed != null) _installed = Take(await Installed());
        return _installed;
    }

    /// <summary>This program itself is not offered for recording.</summary>
    private static bool IsOwn(string path) => string.Equals(path, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase);
}
