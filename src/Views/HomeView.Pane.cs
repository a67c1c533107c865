using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Garmeza.Gui.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Garmeza.Gui.Views;

/// <summary>
/// Start: the games with replays here, as covers, and the newest play sessions below, one of
/// them staged. A playthrough opens in full in a side pane beside the page, or over it when
/// the window has no room.
/// </summary>
public sealed partial class HomeView : UserControl, IHeaderTools, IPaneRoom, IKeepsPlace
{
    /// <summary>One game's cover with its title below; a click or its key opens the game.</summary>
    private Control FreshCover(GameShelf shelf, CancellationToken cancel)
    {
        Border art = GamesParts.Cover(shelf, 8, cancel);
        string title = GameArt.Plain(PlayRows.GameTitle(shelf.Game));
        TextBlock caption = new()
        {
            Text = title,
            FontSize = 13,
            Opacity = 0.92,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 8, 0, 0)
        };
        PlayRows.TipWhenCut(caption, title);
        StackPanel cover = new()
        {
            Children = { new GamesParts.Aspect { Ratio = 1.5, Child = art }, caption }
        };
        Action open = () => GameRequested?.Invoke(shelf.Game);
        HomePieces.Lift(cover, art, open, true, null);
        PlayRows.Keyed(cover, () => title, open, null);
        return cover;
    }

    /// <summary>The window's growth request - how much room is wanted, and what to do once it
    /// is free again - answered as that much grown and how much came.</summary>
    public Func<double, bool, Action, (double made, double total)> GrowWindow
    {
        get; set;
    }

    /// <summary>Runs when a closed pane has handed the page back.</summary>
    public Action PageBack { get; set; }

    /// <summary>How much of this page the side pane still takes.</summary>
    public double SideRoom => _paneOpen && !_paneClosing ? PaneOver.Room : 0;

    /// <summary>Brings back the pane that was kept when the page was left - at once, or with
    /// its slide.</summary>
    public void PaneBack(bool atOnce)
    {
        if (_kept is not { } kept) return;
        var (row, offset, restOpen) = kept;
        _kept = null;
        _paneRestOpen = restOpen;
        if (atOnce)
        {
            _paneOpen = true;
            _paneHost.IsVisible = true;
            Fill(row, offset);
            bool floats = PaneOver.Floats(this, PaneOver.Room);
            // A pane that would float asks nothing of the window; otherwise the growth is asked
            // for with a no-op for when the room frees again.
            double made = floats ? 0
                : (GrowWindow?.Invoke(PaneOver.Room, true, () => { }) ?? (0d, 0d)).made;
            _paneMade = made;
            // Anything short of the full room by more than half a unit counts as no room, so a
            // partial growth still lays the pane over the page.
            _noRoom = floats || made < PaneOver.Room - 0.5;
            Overlaid(_noRoom || PaneOver.Filled(this));
            Settle(true);
            return;
        }
        // A laid-out page first, so the slide starts from the column's real place rather than
        // stale bounds.
        UpdateLayout();
        Fill(row);
        Reveal();
        // The scroll place goes back only after the pane has laid out its new content, or the
        // offset would be clamped to an empty extent.
        if (offset != default)
        {
            _pane.UpdateLayout();
            _pane.Offset = offset;
        }
    }

    private void Opened(string key)
    {
        _openMarks.Open(key);
        if (_picks != null) _picks.OpenMatch = key;
    }

    /// <summary>Opens the side pane for a playthrough: the match in full (files, actions),
    /// so the card stays light. Next to the page when the window has room, overlaying it
    /// when it doesn't. Asking again for the open row closes it.</summary>
    public void OpenPane(PlayEntry row)
    {
        string want = PlayRows.OpenKey(row);
        bool narrowed = _picks?.TakeNarrowed() == true;
        if (_paneOpen && !_paneClosing && _paneKey == want)
        {
            // A repeat ask that only narrowed the picks keeps the pane open and just takes focus
            // back.
            if (narrowed) { Focus(NavigationMethod.Pointer); return; }
            ClosePane();
            return;
        }
        // A different row starts with its rest section closed; the same row keeps what the user
        // left.
        if (_paneKey != want) _paneRestOpen = false;
        Fill(row);
        if (!_paneOpen || _paneClosing)
            Reveal();
        Focus(NavigationMethod.Pointer);
    }

    private void Fill(PlayEntry row, Vector? offset = null)
    {
        _paneKey = PlayRows.OpenKey(row);
        _paneRow = row;
        // Cancels work still drawing for the previous content before the new row takes the pane.
        _paneShown.Cancel();
        _paneShown = new CancellationTokenSource();
        // Clip at what the pane actually has: the host's own room once it has been laid out,
        // else the page's height above the host's bottom margin.
        double cap = _paneHost.Bounds.Height > 0 ? PaneOver.CardRoom(_paneHost, _paneFrame)
            : Bounds.Height - _paneHost.Margin.Bottom;
        // Example: with a cap of 600 the clips get 600 - 2 - 24 = 574.
        double fit = cap - 2 - 24; // the pane's vertical padding, both edges
        Control content = PlayRows.PaneContent(row, PaneHands(), _paneShown.Token,
            ClosePane, _paneRestOpen, on => _paneRestOpen = on, row.Match == null && row.Matches.Count > 0);
        _panePicks.Clear();
        _pane.Show(content);
        // A layout pass before clipping, so the clips fit the content as laid out.
        _pane.UpdateLayout();
        // Clamped at zero so a page shorter than the padding never asks for a negative clip.
        PlayRows.FitClips(content, Math.Max(0, fit));
        if (offset != null) _pane.Offset = offset.Value;
        Opened(_paneKey);
    }

    /// <summary>The row work the pane shares with the page: play, edit, reveal on disk, and
    /// the file menus when actions and settings are in place.</summary>
    private PlayHands PaneHands()
    {
        bool ready = _actions != null && _settings != null;
        return new(
            (row, order) => _actions?.Play(new Opening(row.Path,
                order.Select(one => one.Path).ToList())),
            row => _actions?.Edit(new Opening(row.Path)),
            path => RevealRequested?.Invoke(path),
            Stars, _settings, ready ? _menus.BorrowedMenu : null,
            ready
                ? (row, order) => _panePicks.MenuOn(row, order) : null,
            ready ? _panePicks : null,
            null);
    }

    /// <summary>After the page rebuilt: swap the pane's content for the open row's fresh copy,
    /// keeping its scroll place - or, where the row is gone, follow its match into the session
    /// that holds it, else close.</summary>
    private void Refill(List<PlayEntry> runs, List<PlayEntry> rows)
    {
        if (!_paneOpen || _paneClosing || _paneKey is not { } key) return;
        PlayEntry fresh = runs.FirstOrDefault(run => PlayRows.OpenKey(run) == key)
            ?? rows.FirstOrDefault(row => row.Match != null && PlayRows.OpenKey(row) == key);
        // The row itself is gone but its match may now sit in a session; the pane follows it there
        // and keeps the files it already had.
        if (fresh is null && _paneRow is { Match: { } match } paneRow
            && runs.FirstOrDefault(run => run.Matches.Any(one => one.Id == match.Id))
               is { } session)
            fresh = RowOf(session.Matches.First(one => one.Id == match.Id), session,
                PlayRows.Inside(session, rows.Where(row => row.Game == session.Game).ToList()),
                paneRow.Files);
        if (fresh is null) { ClosePane(); return; }
        // The old scroll place is carried into the fresh copy so a rebuild does not jump the pane
        // to the top.
        Fill(fresh, _pane.Offset);
    }

    /// <summary>The match's row among the session's rows, or a fresh one wrapping it with the
    /// given files.</summary>
    private static PlayEntry RowOf(MatchSummary match, PlayEntry day,
        IReadOnlyList<PlayEntry> rows, IReadOnlyList<SavedFile> own)
    {
        PlayEntry found = rows.FirstOrDefault(row => row.Match is { } one && one.Id == match.Id);
        if (found != null) return found;
        PlayEntry made = new()
        {
            Game = day.Game,
            Match = match,
            Start = PlayHistory.Local(match.StartedMs),
            End = PlayHistory.Local(match.EndedMs > 0 ? match.EndedMs : match.StartedMs)
        };
        made.Files.AddRange(own);
        return made;
    }

    /// <summary>Slides the pane in - beside the page when the window grew or had the room,
    /// over it otherwise.</summary>
    private void Reveal()
    {
        bool closing = _paneClosing;
        // Reopening mid-close picks up from however much of the pane still shows, so the slide
        // does not jump back to hidden.
        double from = closing ? Shown() : 0;
        // Stops any slide in flight; its finish would otherwise settle the pane closed under the
        // new open.
        _stopPane?.Invoke();
        _paneClosing = false;
        _paneOpen = true;
        double view = Bounds.Width;
        _paneHost.IsVisible = true;
        // Where the content column rides now - the host's real place mid-close, or the
        // page's full width on a fresh open.
        (double margin, double width) held = closing ? Held() : (0, _main.Bounds.Width);
        // A column with no width yet means no cap, so the page may take whatever the pane leaves.
        if (!closing) _openWidth = held.width > 0 ? held.width : double.PositiveInfinity;
        var grow = GrowWindow;
        // With no way to grow, or a page not shown or not laid out, the pane lands at once with
        // nothing put on the window.
        if (grow == null || !IsEffectivelyVisible || view <= 0) { _paneMade = 0; Settle(true); return; }
        // Open = growth needed to contain the pane beside the page at its width; reopening
        // mid-close asks again for what the close was about to give back.
        double want = double.IsFinite(_openWidth) ? _openWidth : held.width;
        // Example: a 900 wide column beside a 400 room in a 1100 view needs 900 + 400 - 1100 = 200
        // more.
        double need = Math.Max(0, want + PaneOver.Room - view);
        bool floats = !closing && need > 0.01 && PaneOver.Floats(this, need);
        (double made, double window) stretch = closing
            ? (_shutMade > 0 ? grow(Math.Max(need, 0.01), false, () => { }) : (0, 0))
            : need <= 0.01 || floats ? (0, 0)
            : grow(need, false, () => { });
        // Mid-close the window keeps what the first open made, so the later close still gives that
        // back.
        _paneMade = closing ? _shutMade : stretch.made;
        if (!closing)
        {
            // Over whenever the window could not deliver the room.
            _noRoom = floats || stretch.made < need - 0.5;
            Overlaid(_noRoom || PaneOver.Filled(this));
        }
        // Over the page the column stays where it is, only shifted by how far the window moved.
        var shift = _paneOver ? (held.margin + stretch.window, held.width)
            : Layout(view + stretch.made, open: true, _openWidth);
        Slide(true, (held.margin + stretch.window, held.width), shift, () => Settle(true), from);
    }

    /// <summary>Slides the pane out and gives back the room its open put on the window.</summary>
    public void ClosePane()
    {
        if (!_paneOpen || _paneClosing) return;
        double from = Shown();
        (double margin, double width) held = Held();
        _stopPane?.Invoke();
        _paneClosing = true;
        _paneKey = null;
        _paneRow = null;
        Opened(null);
        // What the open put on the window (0 when it fit as-is) goes back once the slide is over.
        double give = _paneMade;
        _paneMade = 0;
        _shutMade = give;
        double view = Bounds.Width;
        var grow = GrowWindow;
        if (grow != null && IsEffectivelyVisible && view > 0)
        {
            (double made, double window) took = give > 0
                ? grow(-1, false, () => { }) : (0, 0);
            (double margin, double width) back = Layout(view - took.made, open: false);
            Slide(false, held, (back.margin + took.window, back.width),
                () => Settle(false), from);
        }
        else Settle(false);
    }

    /// <summary>Collapses the pane without the slide, and without handing the page back.</summary>
    private void ShutQuietly()
    {
        _stopPane?.Invoke();
        _paneMade = 0;
        _paneKey = null;
        _paneRow = null;
        // Settles closed without PageBack, so leaving quietly raises no page-back callbacks.
        Settle(false, false);
    }

    /// <summary>Where the content column sits for a given page width: centered in what the
    /// pane leaves, at most <paramref name="most"/> wide, rounded to device pixels.
    /// (Margin, width).</summary>
    private (double Margin, double Width) Layout(double page, bool open,
        double most = double.PositiveInfinity)
    {
        double scale = Avalonia.Layout.LayoutHelper.GetLayoutScale(this);
        // Worked in device pixels so the column lands on whole pixels; at scale 1.5 a 1000 page is
        // a 1500 frame.
        double frame = Math.Round(page * scale);
        double pane = open ? Math.Round(PaneOver.Room * scale) : 0;
        double share = Math.Max(0, Math.Min(
            double.IsFinite(most) ? Math.Floor(most * scale + 0.01) : double.PositiveInfinity,
            frame - pane));
        // Whatever is left after pane and column is split evenly as the left margin, floored to a
        // whole pixel.
        return (Math.Max(0, Math.Floor((frame - pane - share) / 2)) / scale, share / scale);
    }

    /// <summary>The content column's place right now - its set margin and width, or its laid
    /// out bounds while it has no set width.</summary>
    private (double Margin, double Width) Held() => double.IsNaN(_main.Width)
        ? (_main.Bounds.X, _main.Bounds.Width)
        : (_main.Margin.Left, _main.Width);

    /// <summary>How much of the pane is still showing.</summary>
    private double Shown() => PaneOver.Shown(_paneHost, _paneOver);

    /// <summary>Animates the column between its two places, frame by frame while motion is
    /// on, or lands it at once.</summary>
    private void Slide(bool arriving, (double Margin, double Width) from, (double Margin, double Width) to,
        Action then, double fromShown)
    {
        double scale = Avalonia.Layout.LayoutHelper.GetLayoutScale(this);
        double shownTo = arriving ? 1d : 0d;
        // Arriving, the column takes the narrower width for the whole slide so it never overruns
        // the pane coming in.
        double width = arriving ? Math.Min(from.Width, to.Width) : from.Width;
        bool finished = false;
        TimeSpan? start = null;
        // Set before the first frame so any later open or close can stop this slide.
        _stopPane = Stop;
        // With motion off, or no top level to draw frames, the column lands at once.
        TopLevel top = Motion.Enabled ? TopLevel.GetTopLevel(this) : null;
        if (top == null)
        {
            Apply(1);
            Finish();
            return;
        }
        Apply(0);
        top.RequestAnimationFrame(Step);

        void Apply(double t) =>
            Put(Math.Round((from.Margin + (to.Margin - from.Margin) * t) * scale) / scale, width,
                fromShown + (shownTo - fromShown) * t);
        // Stop only marks the slide done; it never runs then, so a stopped slide leaves settling
        // to whoever stopped it.
        void Stop() => finished = true;
        void Finish()
        {
            // Guards then from running twice, or after the slide was stopped.
            if (finished) return;
            finished = true;
            _stopPane = null;
            then();
        }
        void Step(TimeSpan now)
        {
            if (finished) return;
            start ??= now;
            // The slide lasts 200 ms from its first frame, not from the request.
            double t = Math.Min(1, (now - start.Value).TotalMilliseconds / 200);
            Apply(t);
            if (t < 1) top.RequestAnimationFrame(Step);
            else Finish();
        }
    }

    /// <summary>One arrangement of the two cells - the page's column and the pane's. Overlaid,
    /// the page cell takes the whole row and the pane floats at its right edge.</summary>
    private void Put(double x, double width, double pane)
    {
        var columns = _beside.ColumnDefinitions;
        // Over, the page's cell fills the row and the pane's cell takes no width, as the pane sits
        // in the page's cell.
        if (_paneOver) { columns[0].Width = GridLength.Star; columns[1].Width = new GridLength(0); }
        else
        {
            // Beside, the page's cell ends just past the column, and the pane's cell takes the
            // rest.
            columns[0].Width = new GridLength(x + width);
            columns[1].Width = GridLength.Star;
        }
        _paneHost.HorizontalAlignment = _paneOver ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        _paneHost.Width = PaneOver.HostWidth(pane, _paneOver);
        _main.HorizontalAlignment = HorizontalAlignment.Left;
        _main.Width = width;
        _main.Margin = MainMargin(x);
        OverCards();
    }

    /// <summary>Applies the resting place for the given page width.</summary>
    private void Place(double page)
    {
        // A page not laid out yet has no place to rest at.
        if (page <= 0) return;
        (double margin, double width) to = Layout(page, open: !_paneOver);
        double x = to.margin, width = to.width;
        Put(x, width, 1);
    }

    /// <summary>The pane either joins the grid beside the page or floats over it.</summary>
    private void Overlaid(bool over)
    {
        _paneOver = over;
        Grid.SetColumn(_paneHost, over ? 0 : 1);
        _paneHost.ZIndex = over ? 2 : 0;
        OverCards();
    }

    private void OverCards()
    {
        PaneOver.Stand(_paneHost, _paneFrame, _paneOver);
    }

    /// <summary>Switches between beside and over when the room changed, keeping the pane
    /// where it stood on screen.</summary>
    private void Restand()
    {
        bool want = _noRoom || PaneOver.Filled(this);
        // Only a real change moves the pane, so repeat settles do not disturb it.
        if (want == _paneOver) return;
        // The pane's screen point is taken before the switch so it can be put back where it stood.
        var point = _pane.TranslatePoint(new Avalonia.Point(), this);
        Overlaid(want);
        Reflow.Restood(this, _pane, point, new Control[] { _paneHost });
    }

    private void Settle(bool open, bool pageBack = true)
    {
        if (!open)
        {
            // Closed, the page cell fills the row and the pane's cell shrinks to its content.
            _beside.ColumnDefinitions[0].Width = GridLength.Star;
            _beside.ColumnDefinitions[1].Width = GridLength.Auto;
            _main.Width = double.NaN;
            _main.HorizontalAlignment = HorizontalAlignment.Stretch;
            _main.Margin = MainMargin(0);
            _paneOpen = false;
            _paneClosing = false;
            Opened(null);
            _paneHost.IsVisible = false;
            _paneHost.Width = double.NaN;
            _paneHost.HorizontalAlignment = HorizontalAlignment.Stretch;
            Overlaid(false);
            _pane.Clear();
            // Cancels work still drawing the closed pane's content.
            _paneShown.Cancel();
            _openWidth = double.PositiveInfinity;
            if (pageBack) PageBack?.Invoke();
            return;
        }
        // Laid out first so the beside-or-over test and the resting place read current bounds.
        UpdateLayout();
        Restand();
        Place(Bounds.Width);
    }

    /// <summary>The page column's margin at a given x.</summary>
    private static Thickness MainMargin(double x) => new(x, -12, 0, -8);

    /// <summary>One run's session group against another's - the game and its start.</summary>
    private static string SessionOf(PlayEntry run) => run.Game + "|" + run.Start.Ticks;

    private bool Featured(PlayEntry run) =>
        _staged != null && SessionOf(_staged) == SessionOf(run);

    /// <summary>The stage with the featured session over the days list.</summary>
    private Control Recent(List<PlayEntry> runs, List<PlayEntry> rows, PlayHands hands, CancellationToken cancel)
    {
        _stageSwap = null;
        var games = rows.ToLookup(row => row.Game);
        _pageMatches = runs.SelectMany(run => run.Matches).Select(match => match.Id)
            .ToHashSet(StringComparer.Ordinal);
        // Hand back the run the last stage showed while the newest session is still the
        // same - else the grid's own newest, exactly like a fresh open.
        string newest = SessionOf(runs[0]);
        // A kept pick whose run is gone falls back to the newest.
        PlayEntry shown = _featured is { } picked && picked.Item3 == newest
            ? runs.FirstOrDefault(run => SessionOf(run) == picked.Item1) ?? runs[0]
            : runs[0];
        // Back on the newest, no pick is kept, matching a fresh open.
        if (ReferenceEquals(shown, runs[0])) _featured = null;
        _staged = shown;
        var inside = PlayRows.Inside(shown, games[shown.Game]);
        // Two linked sources: drawing restarts on every restage, looking only when a new session
        // is featured; both end with the page's token.
        CancellationTokenSource drawing = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        CancellationTokenSource looking = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        Border stage = new() { Child = Stage(shown, inside, hands, drawing.Token, false, looking.Token) };
        _stageHolder = stage;
        _restage = () =>
        {
            drawing.Cancel();
            drawing = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            stage.Child = Stage(shown, inside, hands, drawing.Token, false, looking.Token);
        };
        _feature = run =>
        {
            // Featuring the newest forgets the pick, as if nothing had been chosen.
            _featured = SessionOf(run) == newest ? null : (SessionOf(run), run.Start, newest);
            shown = run;
            _staged = run;
            inside = PlayRows.Inside(run, games[run.Game]);
            looking.Cancel();
            looking = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            _restage();
        };
        KeepView();
        StackPanel frame = new() { Children = { stage } };
        Control days = Days(runs, hands, cancel);
        days.Margin = new Thickness(0, 14, 0, 0);
        frame.Children.Add(days);
        return frame;
    }

    /// <summary>One subscription per view lifetime: a bring-into-view on the session rows
    /// that no keystroke asked for in the last second is swallowed.</summary>
    private void KeepView()
    {
        // Handlers are added once only; a rebuild of the page must not stack them.
        if (_viewKept) return;
        _viewKept = true;
        // Tunnel with handled events too, so every keystroke counts even where a child took it.
        AddHandler(KeyDownEvent, (_, _) => _keyedAt = Environment.TickCount64,
            RoutingStrategies.Tunnel, true);
        _sessionRows.AddHandler(RequestBringIntoViewEvent, (_, e) =>
        {
            // A bring-into-view more than a second after the last key came from no keystroke and
            // is dropped, so rebuilds do not scroll the rows.
            if (Environment.TickCount64 - _keyedAt > 1000) e.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private void Reach()
    {
        // The scroller reaches 12 past each side while the rows step back in 12, so row shadows
        // are not clipped at the edges.
        _sessionScroll.Margin = new Thickness(-12, 0, -12, 0);
        _sessionRows.Margin = new Thickness(12, 12, 12, 20);
    }

    public event Action<string, DateTime?> HistoryRequested;
    public event Action<string> PageRequested;
    public event Action<string> RevealRequested;
    public event Action<string> GameRequested;

    private IReadOnlyList<PlaySession> Sessions
    {
        set => _sessions = value;
    }

    /// <summary>How many times the stage chose its matches.</summary>
    public int Readings { get; private set; }
}
