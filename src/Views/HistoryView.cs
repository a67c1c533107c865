using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// The play history of one game (of every game for ""): its days newest first, each with its plays
/// and their matches, scrolled to the day it was opened at. A play or match opens in the side pane.
/// </summary>
public sealed class HistoryView : UserControl, IKeepsPlace, IPaneRoom
{
    readonly ScrollViewer _scroll = new() { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    readonly StackPanel _rows = new() { Margin = new Thickness(0, 12, 0, 20), MaxWidth = PlayRows.RowsCap };
    readonly BackToTop _back;
    readonly LibraryView _menus = new();
    readonly FilePicks _picks;
    readonly FilePicks _panePicks;
    readonly MatchPane _pane = new() { Flush = true };
    readonly Border _paneHost = new() { IsVisible = false };
    FileActions? _actions;
    SettingsModel? _settings;
    /// <summary>The game shown; "" for every game.</summary>
    string _game = "";
    /// <summary>Cancels an older reading and what it drew: a fresh list must not be overtaken by the one still going.</summary>
    CancellationTokenSource _reading = new();
    CancellationTokenSource _paneShown = new();
    string? _paneKey;
    /// <summary>What the pane's open put on the window, given back when it closes.</summary>
    double _paneMade;

    public event Action<string>? RevealRequested;
    public event Action<string>? PageRequested;

    /// <summary>The window's growth request - how much room is wanted, and what to do once it is free
    /// again - answered as that much grown and how much came.</summary>
    public Func<double, bool, Action, (double, double)>? GrowWindow { get; set; }
    /// <summary>Runs when a closed pane has handed the page back.</summary>
    public Action? PageBack { get; set; }

    public BackToTop TopOfList => _back;
    public double SideRoom => _paneHost.IsVisible ? PaneOver.Room : 0;
    /// <summary>The pane is not kept when the page is left: it closes with it.</summary>
    public bool PaneKept => false;

    public HistoryView()
    {
        _scroll.Content = _rows;
        _back = new BackToTop(_scroll);
        var reaches = new Canvas();
        _picks = new FilePicks(_scroll, reaches, _menus, this);
        _panePicks = new FilePicks(_pane.Scroller, _pane.Banded(), _menus, _pane);
        _paneHost.Child = new Border { Child = _pane, Margin = new Thickness(0, 0, 0, 8) };
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        grid.Children.Add(new Panel { Children = { _scroll, reaches, _back.Card } });
        Grid.SetColumn(_paneHost, 1);
        grid.Children.Add(_paneHost);
        Content = grid;
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None && _paneHost.IsVisible)
            {
                e.Handled = true;
                ClosePane();
            }
        };
        // Leaving the page shuts the pane quietly: the window takes its room back itself.
        DetachedFromVisualTree += (_, _) => Shut(false);
        // While shown, the list follows the matches folder, as the game page does.
        AttachedToVisualTree += (_, _) => Matches.Changed += MatchesChanged;
        DetachedFromVisualTree += (_, _) => Matches.Changed -= MatchesChanged;
    }

    public void Use(FileActions actions)
    {
        _actions = actions;
        _menus.Use(actions);
    }

    public void ToTop() => _back.ToTop();

    /// <summary>A match saved or removed: the list is read again (a newer reading overtakes an older one).</summary>
    void MatchesChanged() => Dispatcher.UIThread.Post(() => { if (_settings is { } settings) Show(_game, null, settings); });

    /// <summary>Reads the history again and draws <paramref name="game"/>'s ("" every game's), at the day of <paramref name="from"/>.</summary>
    public async void Show(string game, DateTime? from, SettingsModel settings)
    {
        _settings = settings;
        if (game != _game)
        {
            ClosePane();
            ScrollBars.MoveQuietly(_scroll, 0);
        }
        _game = game;
        _reading.Cancel();
        _reading = new CancellationTokenSource();
        var cancel = _reading.Token;
        List<PlaySession> apart, together;
        try
        {
            (apart, together) = await Task.Run(() => GameShelf.Sessions(settings, LibraryView.BeingRecorded), cancel);
        }
        catch (Exception)
        {
            return;
        }
        if (cancel.IsCancellationRequested) return;
        await PlayRows.LearnNames(together.SelectMany(session => session.Entries).Select(run => run.Game).Distinct());
        if (cancel.IsCancellationRequested) return;
        Draw(game, from, apart, together, cancel);
    }

    void Draw(string game, DateTime? from, List<PlaySession> apart, List<PlaySession> together, CancellationToken cancel)
    {
        bool Ours(PlayEntry run) => game.Length == 0 || run.Game == game;
        var inside = PlayRows.Insides(apart.SelectMany(session => session.Entries).Where(Ours).ToList());
        var hands = Hands();
        Thumbnails.LetGo(_rows);
        _rows.Children.Clear();
        _picks.Clear();
        // Sessions come newest first with their plays newest first, so the days do too.
        var days = together.SelectMany(session => session.Entries).Where(Ours).GroupBy(run => run.Start.Date).ToList();
        Control? landing = null;
        var picked = new List<PickedMatch>();
        foreach (var day in days)
        {
            var line = PlayRows.DayLine(day.Key, day.ToList(), _rows.Children.Count == 0);
            _rows.Children.Add(line);
            // The day asked for, else the newest day before it.
            if (from is { } wanted && landing is null && day.Key <= wanted.Date) landing = line;
            foreach (var run in day)
            {
                var rows = inside(run);
                var filesOf = PlayRows.FilesOf(rows);
                picked.AddRange(rows.Where(row => row.Match != null).Select(row => new PickedMatch(row.Match!, filesOf(row.Match!), () => OpenPane(row))));
                _rows.Children.Add(PlayRows.Card(run, rows, hands, true, cancel, named: game.Length == 0));
            }
        }
        _picks.Listed(picked);
        if (days.Count == 0)
            _rows.Children.Add(NothingCard.Middle(NothingCard.Make(_settings, token => PageRequested?.Invoke(token)), _scroll));
        if (landing is not null) Land(landing);
    }

    /// <summary>Scrolls the day's line to the top once the new rows are laid out.</summary>
    void Land(Control line)
    {
        _rows.LayoutUpdated += Landed;

        void Landed(object? sender, EventArgs e)
        {
            _rows.LayoutUpdated -= Landed;
            if (line.TranslatePoint(default, _rows) is { } at) ScrollBars.MoveQuietly(_scroll, at.Y);
        }
    }

    /// <summary>The row work of the list: play, edit, reveal on disk, the file menus when actions and
    /// settings are in place, and opening a play in the pane.</summary>
    PlayHands Hands() => Hands(_picks, OpenPane);

    PlayHands Hands(FilePicks picks, Action<PlayEntry>? open)
    {
        bool menus = _actions != null && _settings != null;
        if (menus)
            _menus.ShowOnly(_settings!, () => { if (_settings is { } settings) Show(_game, null, settings); }, path => RevealRequested?.Invoke(path));
        return new PlayHands(
            (file, order) => _actions?.Play(new Opening(file.Path, order.Select(one => one.Path).ToList())),
            file => _actions?.Edit(new Opening(file.Path)),
            path => RevealRequested?.Invoke(path),
            _actions?.Stars ?? Favorites.Load(null),
            _settings,
            menus ? _menus.BorrowedMenu : null,
            menus ? (file, order) => picks.MenuOn(file, order) : null,
            menus ? picks : null,
            open);
    }

    /// <summary>Opens a play or match in the side pane, beside the list when the window can grow by its
    /// room; asking again for the open one closes it.</summary>
    void OpenPane(PlayEntry row)
    {
        var key = PlayRows.OpenKey(row);
        if (_paneHost.IsVisible && key == _paneKey)
        {
            ClosePane();
            return;
        }
        _paneKey = key;
        _paneShown.Cancel();
        _paneShown = new CancellationTokenSource();
        _panePicks.Clear();
        var content = PlayRows.PaneContent(row, Hands(_panePicks, null), _paneShown.Token, ClosePane, chips: row.Match == null && row.Matches.Count > 0);
        _pane.Show(content);
        if (!_paneHost.IsVisible)
        {
            _paneHost.IsVisible = true;
            _paneMade = IsEffectivelyVisible ? (GrowWindow?.Invoke(PaneOver.Room, false, () => { }).Item1 ?? 0) : 0;
        }
        _pane.UpdateLayout();
        // The clips fit what the page leaves below the pane's padding and its frame's foot.
        PlayRows.FitClips(content, Math.Max(0, Bounds.Height - 2 - 24 - 8));
        Marked(key);
        Focus(NavigationMethod.Pointer);
    }

    /// <summary>Shuts the pane and gives back what its open put on the window.</summary>
    void ClosePane() => Shut(true);

    void Shut(bool handBack)
    {
        if (!_paneHost.IsVisible) return;
        _paneShown.Cancel();
        _paneKey = null;
        _pane.Clear();
        _paneHost.IsVisible = false;
        if (handBack && _paneMade > 0) GrowWindow?.Invoke(-1, false, () => { });
        _paneMade = 0;
        Marked(null);
        if (handBack) PageBack?.Invoke();
    }

    /// <summary>Nothing is kept when the page is left, so there is no pane to bring back.</summary>
    public void PaneBack(bool atOnce)
    {
    }

    /// <summary>Marks the open play's row, and only it.</summary>
    void Marked(string? key)
    {
        _picks.OpenMatch = key;
        foreach (var face in _rows.GetVisualDescendants().OfType<Control>().Where(face => face.Tag is string))
            PlayRows.MarkOpened(face, (string)face.Tag! == key);
    }
}
