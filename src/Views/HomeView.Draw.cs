using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>Home: the list of recent play, each game under a banner of its own.</summary>
public sealed partial class HomeView : UserControl, IHeaderTools, IPaneRoom, IKeepsPlace
{
    /// <summary>The body the page wraps: the backdrop behind the list, the list itself, the layer the
    /// picks draw on, the way back to the top, the empty card and the menus.</summary>
    private Control BuildSession()
    {
        _sessionScroll.Content = _sessionRows;
        _sessionRows.Children.Add(_hero);
        Reach();

        var reaches = new Canvas();
        _picks = new FilePicks(_sessionScroll, reaches, _menus, this) { MatchesMarked = _openMarks.Picked };
        _back = new BackToTop(_sessionScroll);
        _sessionScroll.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Home && e.KeyModifiers == KeyModifiers.None && _homeRoom > 0)
            {
                e.Handled = true;
                _back.ToTop();
            }
        }, RoutingStrategies.Tunnel);
        Says(_back.Relabel);
        _back.Card.Margin = new Thickness(_back.Card.Margin.Left, _back.Card.Margin.Top + 12, _back.Card.Margin.Right, _back.Card.Margin.Bottom);
        _empty.Margin = new Thickness(0, 12, 0, 8);
        _sessionScroll.ScrollChanged += (_, _) =>
        {
            if (!_stagePaned)
                _backdrop.RenderTransform = new TranslateTransform(0, -_sessionScroll.Offset.Y);
            _scrolled?.Invoke(_sessionScroll.Offset.Y);
            RealizeDays();
        };
        _sessionRows.LayoutUpdated += (_, _) => RealizeDays();
        _behind = new Decorator { ClipToBounds = true, Margin = new Thickness(-12, 0, -24, 0), Child = _backdrop };
        FoldSweep.Stretches(_behind);
        _backdrop.Margin = new Thickness(12, 0, 0, 0);
        _backdrop.ClipToBounds = false;
        return new Panel
        {
            Margin = new Thickness(0, -12, 0, -8),
            Children = { _behind, _sessionScroll, reaches, _back.Card, _empty, _menus },
        };
    }

    /// <summary>The session's way back to the top.</summary>
    public BackToTop TopOfList => _back;

    public void ToTop() => _back?.ToTop();

    /// <summary>The ways a play row answers: play, edit and reveal, and, when actions and settings are
    /// there, the menus and the picks.</summary>
    private PlayHands Hands()
    {
        bool kept = _actions != null && _settings != null;
        if (kept) _menus.ShowOnly(_settings!, RefreshRecent, path => RevealRequested?.Invoke(path));
        return new PlayHands(
            play: (file, order) => _actions?.Play(new Opening(file.Path, order.Select(one => one.Path).ToList())),
            edit: file => _actions?.Edit(new Opening(file.Path)),
            reveal: path => RevealRequested?.Invoke(path),
            stars: Stars,
            settings: _settings,
            openMenu: kept ? _menus.BorrowedMenu : null,
            otherDay: kept ? Menu : null,
            picks: kept ? _picks : null);
    }

    private void Menu(SavedFile file, IReadOnlyList<SavedFile> order)
    {
        if (_picks is { } list) list.MenuOn(file, order);
        else _menus.MenuOn(file.Path, order.Select(one => one.Path).ToList());
    }

    /// <summary>Reads the folder and shows what it holds, sorted into play. The first draw waits at most
    /// 300ms for the game names and the lead art; when the names arrive later, the list is drawn again.</summary>
    private async void LoadSessions()
    {
        var settings = _settings;
        if (settings == null) return;
        _reading.Cancel();
        // Replacing the source makes any earlier read still running see its own token cancelled,
        // so only the newest read ever draws.
        var reading = _reading = new CancellationTokenSource();
        var cancel = reading.Token;
        var writing = LibraryView.BeingRecorded;
        DateTime started = DateTime.UtcNow;
        if (_lastDrawn == null) ShowWaiting();

        bool missing = false;
        List<PlaySession> apart, together;
        try
        {
            (apart, together) = await Task.Run(() =>
            {
                // A folder that merely does not exist yet is not "missing"; only a drive that
                // cannot be reached counts.
                missing = AnyDriveMissing(settings);
                // The same reading the games list makes.
                return GameShelf.Sessions(settings, writing);
            }, cancel);
        }
        catch (Exception)
        {
            // The waiting card is taken down only while nothing is shown yet.
            if (_lastDrawn == null && _empty.Content is Loader) _empty.Content = null;
            return;
        }
        // Task.Run given a cancelled token may still finish normally, so the token is checked
        // again here.
        if (cancel.IsCancellationRequested) return;

        var games = apart.SelectMany(session => session.Entries).Select(row => row.Game).ToList();
        // The store is asked for unsaved games only when no day has files; otherwise the list
        // stays empty.
        var unsaved = PlayHistory.DaysWithFiles(together).Count == 0
            ? await GameShelf.UnsavedAsync(games, cancel) : new();
        if (cancel.IsCancellationRequested) return;

        var learning = PlayRows.LearnNames(games.Concat(unsaved.Select(shelf => shelf.Game)));

        var run = PlayHistory.DaysWithFiles(together).FirstOrDefault();
        Task art = run != null ? ArtOf(run) : FreshRun(unsaved) is { } unplayed ? ArtOf(unplayed) : Task.CompletedTask;
        // Whichever comes first, the names and art or 300ms, lets the first draw go ahead; a slow
        // lookup never holds the page longer.
        await Task.WhenAny(Task.WhenAll(learning, art), Task.Delay(300));
        // Taken before drawing, so a second draw happens only when the names were still pending at
        // this point.
        var settled = learning.IsCompleted;
        if (cancel.IsCancellationRequested) return;    // A newer read is already coming; show nothing of this one

        _readAt = started;
        _unsaved = unsaved;
        _driveMissing = missing;
        Draw(apart, together);
        Readings++;
        // The names finished late, so the same reading is drawn again with the learned titles; the
        // key changes with the titles, so it is not skipped.
        if (!settled && await learning && !cancel.IsCancellationRequested) Draw(apart, together); // again, renamed
    }

    /// <summary>The shelf of one game as last drawn, stamped with when its reading began; null before
    /// the first draw or for an empty name.</summary>
    public GameShelf? ShelfOf(string game)
    {
        // An empty game name never matches a shelf, so it returns null rather than searching.
        if (_lastDrawn is not var (apart, together) || game.Length == 0) return null;
        var one = GameShelf.Of(apart, together).FirstOrDefault(one => one.Game == game);
        // The shelf carries the start time of the reading it came from, not the time of the draw.
        if (one != null) one.ReadAt = _readAt;
        return one;
    }

    /// <summary>
    /// Shows a reading: the recent play, the games played but never saved, or the empty card. Nothing is
    /// rebuilt when the reading says the same as the one last drawn.
    /// </summary>
    public void Draw(List<PlaySession> apart, List<PlaySession> together)
    {
        // Stored even when the key matches, so ShelfOf always answers from the newest reading.
        _lastDrawn = (apart, together);
        var runs = PlayHistory.DaysWithFiles(together);
        // Idle means nothing saved yet but games played; a missing drive takes precedence and
        // shows the drive card instead.
        bool idle = runs.Count == 0 && _unsaved.Count > 0 && !_driveMissing;

        // With no runs the hotkey and duration settings join the key, because the empty card shows
        // them and must redraw when they change.
        string key = Said(runs) +
                     (runs.Count == 0
                         ? string.Join("|", new[]
                         {
                             "hotkeys.save_replay", "hotkeys.save_clip", "hotkeys.toggle_recording",
                             "hotkeys.screenshot", "replay.duration_seconds", "service.save_seconds",
                         }.Select((Func<string, string>)Value))
                         : "") +
                     (idle
                         ? "|" + string.Join("|", _unsaved.Select(shelf => PlayRows.GameTitle(shelf.Game) + shelf.StorePlayed.Ticks))
                         : "") +
                     (_driveMissing ? "|gone" : "");
        // An identical key means the page would look the same, so nothing is torn down or rebuilt.
        if (key == _drawn) return;
        _drawn = key;

        // An empty list leaves nothing picked, and files gone from the list are picked no more.
        if (runs.Count == 0) _picks?.Listed([]);
        _picks?.Keep(runs.SelectMany(run => run.Files).Select(file => file.Path).ToHashSet(StringComparer.OrdinalIgnoreCase));
        Sessions = apart;
        // Cancelling here stops thumbnails of the list being replaced; the new token goes to the
        // rows built below.
        _shown.Cancel();                          // The previous reading's thumbnails need not be finished
        _shown = new CancellationTokenSource();
        var shown = _shown.Token;
        PlayHands hands = Hands();                // One set of the ways, fixed for the rows this list builds
        // Exactly one of the empty card and the list is visible: the list when there are runs or
        // an idle shelf.
        _empty.IsVisible = runs.Count == 0 && !idle;
        _sessionScroll.IsVisible = runs.Count > 0 || idle;
        if (runs.Count == 0)
        {
            _backdrop.Content = null;
            _stageBanner = null;
        }
        _scrolled = null;
        _stagePaned = false;
        _stagePlace = null;
        _restage = null;
        _feature = null;
        _staged = null;
        // The hero's old content is handed to Thumbnails before it is replaced, so its images are
        // let go.
        if (_hero.Content is Control held) Thumbnails.LetGo(held);
        // The room is reset unless the idle shelf has a fresh run to show as a banner.
        if (runs.Count == 0 && (!idle || FreshRun(_unsaved) == null))
            HomeRoom(0);

        if (idle)
        {
            _empty.Content = null;
            _hero.Content = Fresh(_unsaved, shown);
            ClosePane();
            Reshare();
            return;
        }
        if (runs.Count == 0)
        {
            _hero.Content = null;
            _empty.Content = NothingCard.Middle(Nothing());
            ClosePane();
            Reshare();
            return;
        }

        _empty.Content = null;
        var replays = apart.SelectMany(session => session.Entries).ToList();
        // Must run before Recent so the rows it builds can see which keys are new.
        Note(runs);
        _hero.Content = Recent(runs, replays, hands, shown);
        Refill(runs, replays);
        Reshare();
    }

    /// <summary>Tells the next drawing what is in the list now, and marks what is new since the last.</summary>
    private void Note(List<PlayEntry> runs)
    {
        var now = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (PlayEntry run in runs)
        {
            // The prefixes keep session, file and match keys apart when they share the same text.
            now.Add(SessionKey(run));
            now.UnionWith(run.Files.Select(FileKey));
            now.UnionWith(run.Matches.Select(MatchKey));
        }
        // The first reading marks nothing as new.
        _keysNew = _keysWere == null
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : now.Where(key => !_keysWere.Contains(key)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        _keysWere = now;
    }

    /// <summary>One key per session, however many captures it holds.</summary>
    private static string SessionKey(PlayEntry run) => "s|" + PlayRows.OpenKey(run);

    private static string FileKey(SavedFile file) => "f|" + file.Path;

    private static string MatchKey(MatchSummary match) => "m|" + match.Id;

    private void Reshare() => (Content as Layoutable)?.InvalidateMeasure();

    /// <summary>
    /// What this listing is of: the wording, the day and the theme, and for each play its game, times,
    /// file count, match versions and files, so a reading that says the same is not drawn again.
    /// </summary>
    private static string Said(List<PlayEntry> runs)
    {
        // The day and theme are part of the key, so a change of date or theme redraws even with
        // the same files.
        var said = new System.Text.StringBuilder(Language.Wording)
            .Append('|').Append(DateTime.Today.Ticks).Append('|').Append(Application.Current?.ActualThemeVariant);
        foreach (PlayEntry run in runs)
        {
            said.Append('|').Append(PlayRows.GameTitle(run.Game)).Append(run.Start.Ticks).Append(run.End.Ticks)
                .Append(run.Files.Count).Append(string.Join(",", run.Matches.Select(match => match.Version)));
            if (run.Files.Count > 0)
            {
                // The paths are hashed without regard to case, so a file renamed only in case does
                // not force a redraw.
                var files = new HashCode();
                foreach (SavedFile one in run.Files)
                    files.Add(one.Path, StringComparer.OrdinalIgnoreCase);
                // Only the first file's version is added; the count and path hash cover the rest.
                said.Append(run.Files[0].Version).Append('#').Append(files.ToHashCode());
            }
        }
        return said.ToString();
    }

    private Control Nothing()
    {
        if (!_driveMissing)
        {
            // The folder is there: show the engine's status while it fills.
            var status = new HomeStatus();
            // The card keeps a reference in _live so later Status calls update it in place.
            status.Show(_stats);
            _live = status;
            return NothingCard.Make(_settings, token => PageRequested?.Invoke(token), null, null, status);
        }
        // Out of reach: offer the way to the storage settings instead of waiting.
        var to = new Button { Content = Language.Of("Storage"), Classes = { "accent" }, HorizontalAlignment = HorizontalAlignment.Left };
        to.Click += (_, _) => PageRequested?.Invoke("Storage");
        return new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            BorderBrush = Palette.SurfaceEdge,
            Background = Palette.Filled,
            Padding = new Thickness(24, 20, 24, 22),
            MaxWidth = 560,
            Child = new StackPanel
            {
                Spacing = 14,
                Children =
                {
                    new TextBlock
                    {
                        Text = Language.Of("This folder cannot be found. If it is on another drive, check that the drive is plugged in."),
                        FontSize = 14,
                        TextWrapping = TextWrapping.Wrap,
                    },
                    to,
                },
            },
        };
    }

    public void Status(EngineStats stats)
    {
        // Kept so a status card built later starts from the latest stats.
        _stats = stats;
        _live?.Show(stats);
    }

    /// <summary>
    /// Whether the folder of any kind of file lies on a drive that cannot be reached now.
    /// </summary>
    private static bool AnyDriveMissing(SettingsModel settings) =>
        FileKinds.All.Select(kind => FileKinds.FolderFor(settings, kind))
            .Any(folder => folder.Length > 0 && !Directory.Exists(folder) && LibraryView.DriveMissing(folder));

    /// <summary>
    /// Half the picture height plus 8; for 180 the fade runs over 98.
    /// </summary>
    private static double StageFadeOver(double pictures) => pictures / 2 + 8;

    private static double PicturesMost(Columned grid) =>
        Math.Round((grid.Most + (grid.Least + (grid.Least + 12) / 3 - grid.Most) / 2) * 9 / 16);

    /// <summary>
    /// One play row as a stage: the banner's head over the row's side, with the art behind the list.
    /// </summary>
    private Control Stage(PlayEntry run, List<PlayEntry> inside, PlayHands hands, CancellationToken cancel, bool again = false, CancellationToken? artCancel = null)
    {
        (string game, DateTime start, bool theme, string classGuess) = Wanted(run);
        // A settled answer for this same game, start, theme and champion is reused; otherwise the
        // art is looked up again.
        bool has = _artFound is var (claim, settled) && claim == Wanted(run) ? settled : HasArt(run);
        Control? logo = has ? StageLogo(run) : null;
        // Waiting only when art exists, the logo is absent and one is still expected.
        bool wait = has && logo == null && LogoComing(run.Game);
        bool fade = has && (_stageBanner == null || _stageFor != Wanted(run)); // Fades in when it appears or the game changes
        _stageKnew = (has, logo != null);
        // Asks for the logo once it is known, so the head can be drawn again with it.
        if (has && logo == null) LogoWhenKnown(run, cancel);

        var matches = PickedOf(run, inside);
        Fit along = Along(run, inside, matches, hands, cancel);
        string session = run.Game + "|" + run.Start.Ticks;

        var inset = new Thickness(12, 0, 12, 0);
        // The column is restored only for the same game and start, so another session starts at
        // column 0.
        var side = new SideRow(along, along, _sideAt.session == session ? _sideAt.column : 0,
            column => _sideAt = (session, column), inset);

        Control head = StageHead(run, logo, wait || fade);
        _headWaitsForLogo = wait;
        // Without art the head itself is the band; with art the band is empty and the head goes to
        // the banner.
        Control band = has == false ? head : new Panel();
        var place = new StagePlace(side, band, has, has ? head : null, tall => { _stageTall = tall; _stageBanner?.Place(tall); })
        {
            Background = Brushes.Transparent,   // Hit-testable, so the banner's own pointer work runs here
            Edges = StageEdge,
            WholeHead = true,
        };
        hands.Picks?.Card(place, run.Files, matches: () => matches);
        Paned(place, has);
        // A restage keeps the existing backdrop, so the art is not loaded again.
        if (again) return place;
        // The art uses its own token when given, so it can outlive the rows' token.
        Backdrop(run, (game, start, theme, classGuess), artCancel.GetValueOrDefault(cancel));
        return place;
    }

    /// <summary>What a banner is drawn for: the run's game and start, whether the theme is light, and the
    /// champion the art is named after.</summary>
    private static (string game, DateTime start, bool theme, string classGuess) Wanted(PlayEntry run) =>
        (run.Game, run.Start, Application.Current?.ActualThemeVariant == ThemeVariant.Light, Champion(run));

    /// <summary>
    /// Draws the open play's head again with the logo as it stands now. Without an open play that has
    /// art, the stage is set again through <see cref="_restage"/>.
    /// </summary>
    private void Rehead()
    {
        // Without an open play that has art, there is no head to swap, so the whole stage is
        // rebuilt instead.
        if (_staged is not { } run || _stagePlace is not { } place || !_stageKnew.has)
        {
            _restage?.Invoke();
            return;
        }
        Control? logo = StageLogo(run);
        bool wait = logo == null && LogoComing(run.Game);
        bool fade = _stageBanner == null || _stageFor != Wanted(run);
        _stageKnew = (true, logo != null);
        Control head = StageHead(run, logo, wait || fade);
        _headWaitsForLogo = wait;
        place.Rehead(head);
    }

    /// <summary>
    /// Sets out an open play one of two ways: with the art, the backdrop stays put and the banner is held
    /// at rest; without it, the backdrop follows the list and the banner follows the scroll.
    /// </summary>
    private void Paned(StagePlace place, bool art)
    {
        _stagePaned = art;
        _stagePlace = place;
        _stagePaneAt = default;
        // The handler stays on an old place after a restage, so it acts only while that place is
        // the current one.
        place.LayoutUpdated += (_, _) => { if (_stagePlace == place) StagePane(); };
        if (!art)
        {
            _stageBanner?.FrostFrom(null);
            HomeRoom(0);
        }
        // Without art the backdrop is moved by the current offset at once, so it is in step before
        // the next scroll.
        _backdrop.RenderTransform = art ? null : new TranslateTransform(0, -_sessionScroll.Offset.Y);
        _scrolled = offset =>
        {
            if (_stagePaned)
            {
                _stageBanner?.Scrolled(0);
                StagePane();
            }
            else
            {
                // Progress is the offset over the stage height, clamped to 0 to 1; Max(1, …)
                // avoids dividing by zero before the height is known.
                _stageBanner?.Scrolled(Math.Clamp(offset / Math.Max(1, _stageTall), 0, 1));
            }
        };
    }
}
