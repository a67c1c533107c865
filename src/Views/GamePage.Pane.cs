using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed partial class GamePage : UserControl, IHeaderTools, IDrawnLater, IKeepsPlace, IPaneRoom
{
    void Opened(string? key)
    {
        _openMarks.Open(key);
        _picks.OpenMatch = key;
    }

    /// A card's drawer: opened, or closed when it is already the open one.
    void OpenMatch(PlayEntry row)
    {
        string key = PlayRows.OpenKey(row);
        // Taken on every call, so a pending narrowed flag never carries over to a later click.
        bool narrowed = _picks.TakeNarrowed();
        // A click on the drawer already open closes it, unless a narrowing was just taken, where
        // it only takes focus back.
        if (_paneOpen && !_paneClosing && _paneKey == key)
        {
            if (narrowed) Focus(NavigationMethod.Pointer);
            else ClosePane();
            return;
        }
        Fill(row);
        // A closing drawer is revealed again, so a click during the close slide turns it around
        // rather than waiting.
        if (!_paneOpen || _paneClosing) Reveal();
        Focus(NavigationMethod.Pointer);
    }

    /// Put a row's drawer in the pane, its clips fitted to the room there is.
    void Fill(PlayEntry row, Vector? offset = null)
    {
        _paneKey = PlayRows.OpenKey(row);
        _paneRow = row;
        // A fresh token per fill; cancelling the old one lets work started for the previous drawer
        // know it is no longer shown.
        _paneShown.Cancel();
        _paneShown = new CancellationTokenSource();
        // Room for the clips: the pane's settled height when it has been laid out, else the page
        // height less the pane's bottom margin, then less 2 and 24 more; never below zero when
        // handed to FitClips.
        double room = (_paneHost.Bounds.Height > 0
            ? PaneOver.CardRoom(_paneHost, _paneFrame!)   // what the heights settled with
            : Bounds.Height - _paneHost.Margin.Bottom)   // not laid yet: counting it
            - 2 - 24;
        Control drawer = PlayRows.PaneContent(row, PaneHands(), _paneShown.Token,
            new Action(ClosePane), false, null, false);
        _panePicks.Clear();
        _pane.Show(drawer);
        _pane.UpdateLayout();
        PlayRows.FitClips(drawer, System.Math.Max(0, room));
        if (offset is { } held) _pane.Offset = held;   // keep the slide where it was
        Opened(_paneKey);
    }

    /// The drawer's hands on files: play one, open its file, list them, the
    /// same as the menu beside it.
    PlayHands PaneHands()
    {
        bool menus = _actions != null && _settings != null;
        return new PlayHands(
            (file, order) => _actions?.Play(new Opening(
                file.Path, order.Select(one => one.Path).ToList())),
            file => _actions?.Edit(new Opening(file.Path)),
            path => RevealRequested?.Invoke(path),
            _actions?.Stars ?? Favorites.Load(null), _settings,
            menus ? _menus.BorrowedMenu : null,
            menus ? (file, order) => _panePicks.MenuOn(file, order) : null,
            menus ? _panePicks : null,
            null);
    }

    /// The window comes out for the drawer, catching up to anything still
    /// in flight from the slide that let this one go.
    void Reveal()
    {
        // Reopening during a close starts from where the close slide has got to: its shown share
        // and the page's held place, not from rest.
        bool settling = _paneClosing;
        double shown = settling ? Shown() : 0;
        // Clears the closing flag before stopping the slide in flight, so a close slide's settle
        // sees it is no longer closing and leaves the freshly filled drawer alone.
        _paneClosing = false;
        _stopPane?.Invoke();
        _paneOpen = true;
        double before = Bounds.Width;
        _paneHost.IsVisible = true;
        (double X, double Width) held = settling ? Held()
            : (0, _main!.Bounds.Width);
        if (!settling)
            _openWidth = held.Width > 0 ? held.Width : double.PositiveInfinity;
        // Without a grow callback, while hidden, or before a first layout there is nothing to
        // animate: settle straight away.
        if (GrowWindow is not { } grow || !IsEffectivelyVisible || before <= 0)
        {
            _paneMade = 0;
            Settle(true);
            return;
        }
        double needed = double.IsFinite(_openWidth) ? _openWidth : held.Width;
        // How much wider the window must get for the page plus the drawer; zero when it already
        // fits. The 0.01 tests keep rounding from asking for a grow.
        double lessFit = System.Math.Max(0, needed + PaneOver.Room - before);
        bool over = !settling && lessFit > 0.01
            && PaneOver.Floats(this, lessFit);
        double widened, turn;
        if (settling)
            (widened, turn) = _shutMade > 0
                ? grow(System.Math.Max(lessFit, 0.01), false, () => { })
                : (0, 0);
        else
            (widened, turn) = lessFit > 0.01 && !over
                ? grow(lessFit, false, () => { })
                : (0, 0);
        // Remembers what the window grew, so a close can ask for exactly that back.
        _paneMade = settling ? _shutMade : widened;
        if (!settling)
        {
            // Lays the drawer over the page when the window refused, or gave more than half a
            // pixel less than asked.
            _noRoom = over || widened < lessFit - 0.5;
            Overlaid(_noRoom || PaneOver.Filled(this));
        }
        (double X, double Width) to = _paneOver ? (held.X + turn, held.Width)
            : Layout(before + widened, true, _openWidth);
        Slide(arriving: true, (held.X + turn, held.Width), to, () => Settle(true), shown);
    }

    /// The drawer folds away, giving back what the window grew for it.
    public void ClosePane()
    {
        // Closing twice, or while already closing, does nothing.
        if (!_paneOpen || _paneClosing) return;
        double fromShown = Shown();
        (double X, double Width) held = Held();
        _stopPane?.Invoke();
        _paneClosing = true;
        _paneKey = null;
        _paneRow = null;
        Opened(null);
        double kept = _paneMade;
        _paneMade = 0;
        // Kept for a reopen during this slide, which takes over the width already grown.
        _shutMade = kept;
        double page = Bounds.Width;
        if (GrowWindow is { } shrink && IsEffectivelyVisible && page > 0)
        {
            (double back, double turn) = kept > 0 ? shrink(-1, false, () => { }) : (0.0, 0.0);
            (double x, double width) ends = Layout(page - back, false);
            Slide(false, held, (ends.x + turn, ends.width),
                () => { if (_paneClosing) Settle(false); }, fromShown);
            return;
        }
        Settle(false);
    }

    /// Closed at once, without asking the page back.
    void ShutQuietly()
    {
        _stopPane?.Invoke();
        _paneMade = 0;
        Settle(false, pageBack: false);
    }

    /// The page's place and width for a page that wide, on whole device
    /// pixels. Flooring keeps it from rounding a hair past the page.
    (double X, double Width) Layout(double page, bool open,
        double most = double.PositiveInfinity)
    {
        // Example: at scale 1.5 a page of 801 is 1202 device pixels; with Room subtracted the
        // width is floored and the page centred in what is left, both divided back by 1.5.
        double s = LayoutHelper.GetLayoutScale(this);
        double pagePixels = Math.Round(page * s);
        double avoid = open ? Math.Round(PaneOver.Room * s) : 0;
        double width = Math.Max(0, Math.Min(
            double.IsFinite(most) ? Math.Floor(most * s + 0.01) : double.PositiveInfinity,
            pagePixels - avoid));
        return (Math.Max(0, Math.Floor((pagePixels - avoid - width) / 2)) / s, width / s);
    }

    (double X, double Width) Held() =>
        !double.IsNaN(_main!.Width)
            ? (_main.Margin.Left, _main.Width)
            : (_main.Bounds.X, _main.Bounds.Width);

    double Shown() => PaneOver.Shown(_paneHost, _paneOver);

    void Slide(bool arriving, (double X, double Width) from, (double X, double Width) to,
        Action then, double fromShown)
    {
        double scale = LayoutHelper.GetLayoutScale(this);
        double shownTo = arriving ? 1 : 0;
        // Arriving, the narrower width is used throughout so the page never overlaps the incoming
        // drawer.
        double width = arriving ? Math.Min(from.Width, to.Width) : from.Width;
        bool finished = false;
        void Step(double eased) => Put(
            Math.Round((from.X + (to.X - from.X) * eased) * scale) / scale,
            width,
            fromShown + (shownTo - fromShown) * eased);
        void Finish()
        {
            finished = true;
            then();
        }
        // Stop finishes the slide at once; once finished it does nothing, so then runs only once.
        void Stop()
        {
            if (finished) return;
            Step(1);
            Finish();
        }
        _stopPane = Stop;
        TopLevel? top = Motion.Enabled ? TopLevel.GetTopLevel(this) : null;
        // With motion off or no top level the slide ends at once, on its final frame.
        if (top == null)
        {
            Step(1);
            Finish();
            return;
        }
        Step(0);
        TimeSpan? start = null;
        void Frame(TimeSpan time)
        {
            if (finished) return;
            // The first frame's time is the start, so the slide begins at zero however late that
            // frame comes.
            start ??= time;
            double eased = Motion.Ease.Ease(Math.Min(1,
                (time - start.Value).TotalMilliseconds / 200));
            Step(eased);
            if (eased < 1) top.RequestAnimationFrame(Frame);
            else Finish();
        }
        top.RequestAnimationFrame(Frame);
    }

    /// The page goes to a place and width, with the drawer beside it or
    /// over it.
    void Put(double x, double width, double pane)
    {
        ColumnDefinitions cols = _grid.ColumnDefinitions;
        if (_paneOver)
        {
            cols[0].Width = GridLength.Star;
            cols[1].Width = new GridLength(0);
        }
        else
        {
            cols[0].Width = new GridLength(x + width);
            cols[1].Width = GridLength.Star;
        }
        _paneHost.HorizontalAlignment = _paneOver ? HorizontalAlignment.Right
            : HorizontalAlignment.Left;
        _paneHost.Width = PaneOver.HostWidth(pane, _paneOver);
        _main!.HorizontalAlignment = HorizontalAlignment.Left;
        _main.Width = width;
        _main.Margin = MainMargin(x);
        OverCards();
    }

    /// The drawer set at rest for a page that wide.
    void Place(double page)
    {
        if (page <= 0) return;
        (double x, double width) = Layout(page, !_paneOver);
        Put(x, width, 1);
    }

    /// The drawer over the page or beside it.
    void Overlaid(bool over)
    {
        _paneOver = over;
        Grid.SetColumn(_paneHost, over ? 0 : 1);
        _paneHost.ZIndex = over ? 2 : 0;
        OverCards();
    }

    void OverCards() => PaneOver.Stand(_paneHost, _paneFrame, _paneOver);

    /// Moves the drawer to whichever slot the window now calls for, over
    /// the page or beside it, keeping the pane in place.
    void Restand()
    {
        bool over = _noRoom || PaneOver.Filled(this);
        if (over == _paneOver) return;
        // Where the pane stands on the page now, so it can be put back after moving between grid
        // slots.
        Point? held = _pane.TranslatePoint(new Point(), this);
        Overlaid(over);
        Reflow.Restood(this, _pane, held, _paneHost);
    }

    /// Out of the slide: at rest with the drawer open, or back to the page
    /// without it.
    void Settle(bool open, bool pageBack = true)
    {
        if (open)
        {
            // Lays out first so Filled and Bounds reflect the drawer just shown.
            UpdateLayout();
            Restand();
            Place(Bounds.Width);
            return;
        }
        ColumnDefinitions cols = _grid.ColumnDefinitions;
        cols[0].Width = GridLength.Star;
        cols[1].Width = GridLength.Auto;
        _main!.Width = double.NaN;
        _main.HorizontalAlignment = HorizontalAlignment.Stretch;
        _main.Margin = MainMargin(0);
        _paneOpen = false;
        _paneClosing = false;
        Opened(null);
        // Hidden before Overlaid(false), so moving the host back to column 1 is not seen.
        _paneHost.IsVisible = false;
        _paneHost.Width = double.NaN;
        Overlaid(false);
        _pane.Clear();
        _paneShown.Cancel();
        _openWidth = double.PositiveInfinity;
        if (pageBack) PageBack?.Invoke();
    }

    static Thickness MainMargin(double x) => new(x, -12, 0, -8);

    /// A match's row when this section listed it as one, else one made from
    /// the match with the day's game and the given files.
    static PlayEntry RowOf(MatchSummary match, PlayEntry day,
        IReadOnlyList<PlayEntry> rows, IReadOnlyList<SavedFile> own)
    {
        // The listed row is preferred so an open drawer keeps the same entry as its card.
        PlayEntry? listed = rows.FirstOrDefault(row => row.Match?.Id == match.Id);
        if (listed != null) return listed;
        var made = new PlayEntry
        {
            Game = day.Game, Match = match, Start = PlayHistory.Local(match.StartedMs),
            End = PlayHistory.Local(match.EndedMs > 0
                ? match.EndedMs : match.StartedMs),
        };
        made.Files.AddRange(own);
        return made;
    }

    /// The revealed band above the page takes a height, at most a share of
    /// the scroll's, and the scroll keeps its place or the band's top.
    void Revealed(double room)
    {
        double lay = LayoutHelper.GetLayoutScale(this);
        double high = _scroll.Bounds.Height;
        // Capped at 45% of the scroll's height and floored to whole device pixels; at scale 2 and
        // height 400, 300 becomes 180.
        room = Math.Floor(Math.Min(room, high > 0 ? high * 0.45 : room) * lay) / lay;
        // Changes under half a pixel are skipped unless a rest was asked for.
        if (Math.Abs(room - _revealRoom) < 0.5 && !_toRest) return;
        double old = _revealRoom;
        double held = _scroll.Offset.Y;
        // A scroll resting at the band's old top follows to the new top; otherwise it moves by the
        // change so the content stays put.
        bool atTop = _toRest || Math.Abs(held - old) < 1;
        _toRest = false;
        _revealRoom = room;
        _revealSpacer!.Height = room;
        _back.Rest = room;
        Roomy();
        double to = atTop ? room : Math.Max(0, held + room - old);
        // Posted at render priority so the spacer's new height is laid before the offset is moved.
        Dispatcher.UIThread.Post(() =>
        {
            if (Math.Abs(_scroll.Offset.Y - to) > 0.5)
                ScrollBars.MoveQuietly(_scroll, to);
            Scrolled();
        }, DispatcherPriority.Render);
    }

    /// Out to the true rest, band and banner both.
    public void ToRest()
    {
        _toRest = true;
        _scroll.Offset = new Vector();
        _banner?.InvalidateArrange();
    }

    /// The panel holding the band is kept at least a page plus the band
    /// high, so the band can scroll out of sight.
    void Roomy()
    {
        if (_revealSpacer!.Parent is StackPanel panel)
        {
            double page = _scroll.Bounds.Height - _body.Margin.Top - _body.Margin.Bottom;
            panel.MinHeight = _paned && _revealRoom > 0
                ? Math.Max(0, page + _revealRoom) : 0;
        }
    }

    /// The backdrop follows the scroll; with a band revealed the banner is
    /// told how much of it shows instead.
    void Scrolled()
    {
        double offset = _scroll.Offset.Y;
        double band = _paned ? _revealRoom : 0;
        if (_paned)
        {
            // Set to null only when not already, to avoid needless invalidation.
            if (_backdrop.RenderTransform != null) _backdrop.RenderTransform = null;
            double high = _scroll.Bounds.Height;
            // The banner gets the band's still-visible height, capped at the same 45% share.
            _banner?.Reveal(band - offset, high > 0 ? high * 0.45 : double.PositiveInfinity);
        }
        else
        {
            _backdrop.RenderTransform = new TranslateTransform(0, -offset);
            _banner?.Reveal(0, 0);
        }
    }

    /// Home goes back to the top when a band is revealed.
    void HomeToRest(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Home && e.KeyModifiers == KeyModifiers.None && _paned && _revealRoom > 0)
        {
            e.Handled = true;
            _back.ToTop();
        }
    }

    static double TileLeast => LibraryView.ZoomedWidth;

    /// <summary>
    /// Match tiles never go narrower than 208, nor than the zoomed tile width.
    /// </summary>
    static double MatchLeast => Math.Max(TileLeast, 208);

    void ZoomTiles(int steps)
    {
        if (_run is { } run && LibraryView.StepZoom(steps)) run.Rezoom(_scroll);
    }

    public event Action<string>? PageRequested;

    /// <summary>Opens a settings page at a setting, for a profile.</summary>
    public Action<string, string>? OpenSettingsPage { get; set; }

    /// Which tab to go to when the open one goes: its own kind's tab, then
    /// the tabs after it, then those before it.
    string? Beside(string gone, IReadOnlyList<(string Prefix, string Page, int Count)> kinds)
    {
        // Compares the Page of a default tuple, which is null when no kind has that prefix.
        bool has(string key) => kinds.FirstOrDefault(kind => kind.Prefix == key).Page != null;
        if (FileKinds.Named(gone) is { } kind)
        {
            string tab = FileKinds.Prefix(FileKinds.TabOf(_settings, kind));
            if (tab != gone && has(tab)) return tab;
        }
        int at = _tabKeys.IndexOf(gone);
        // A tab not in the list has no neighbour.
        if (at < 0) return null;
        return _tabKeys.Skip(at + 1).FirstOrDefault(has)
            ?? _tabKeys.Take(at).Reverse().FirstOrDefault(has);
    }

    /// The card for a day with nothing in it: with a set-up game that
    /// matches, one offering its game events (saying when they are off);
    /// else the plain empty card.
    Control EmptyCard()
    {
        SettingsModel? settings = _settings;
        ReadableGame? readable = settings != null ? EventGame(Game, _program) : null;
        if (settings == null || readable == null) return GamesParts.Empty(_settings,
            profile => OpenSettingsPage?.Invoke(SettingsView.ProfilesKey, profile));
        string? off = GameEventCatalog.IsRead(settings, readable) ? null
            : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Language.Of("Game Events are off for {0}."), readable.Name);
        return NothingCard.Make(settings,
            profile => OpenSettingsPage?.Invoke(SettingsView.ProfilesKey, profile),
            ("Game Events", () => { _ = ShowEventsAsync(readable, settings); }), off);
    }

    /// The game's events card, in the page's modal layer where there is
    /// one, else in a window of its own; the page is drawn again once it
    /// closes.
    async System.Threading.Tasks.Task ShowEventsAsync(ReadableGame readable, SettingsModel settings)
    {
        var card = new GameEventsCard(readable, settings);
        ModalLayer? layer = ModalLayer.For(this);
        if (layer != null) await layer.ShowAsync(card);
        else await ModalLayer.HostAsync(card, TopLevel.GetTopLevel(this) as Window, false);
        // Clearing the drawn marker makes Draw rebuild the page even if nothing else changed.
        _drawn = ""; Draw();
    }

    /// The set-up game for a played game: one that runs as its program,
    /// else one named like it, else one whose folder name is the game.
    public static ReadableGame? EventGame(string game, string? program)
    {
        // Backslashes become slashes so a Windows path's file name is found on any platform.
        string file = program is { Length: > 0 }
            ? Path.GetFileName(program.Replace('\\', '/')) : "";
        string named = GameArt.Plain(PlayRows.GameTitle(game));
        return SettingsView.GamesHere.FirstOrDefault(readable =>
            SessionSwitch.RunsAs(readable, file) ||
            string.Equals(readable.Name, named, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(LibraryView.Foldered(readable.Name), game,
                StringComparison.OrdinalIgnoreCase));
    }
}
