using System.Collections.Concurrent;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>One game's shelf: its days of recordings and plays, and when the store last saw it played.</summary>
public sealed class GameShelf
{
    /// <summary>
    /// Each game's ask is kept with when it was made and the install change count it was made
    /// under, so a later change makes it stale without clearing the map.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (Task<(string? Launcher, GameLaunch? Start)> Task,
        DateTime Added, int Stale)> Starts =
        new(StringComparer.Ordinal);
    /// <summary>
    /// An ask that found no way to start the game is trusted for this long only; one that found a
    /// start, or is still running, is kept regardless of age.
    /// </summary>
    private static readonly TimeSpan Again = TimeSpan.FromMinutes(10);

    public required string Game { get; init; }
    /// <summary>When this shelf was read.</summary>
    public DateTime ReadAt { get; set; }
    public List<PlayEntry> Days { get; } = [];
    /// <summary>The entries of the sessions grouped apart that belong to this game.</summary>
    public List<PlayEntry> Rows { get; } = [];
    /// <summary>When the store last saw the game played; the minimum when it says nothing.</summary>
    public DateTime StorePlayed { get; init; } = DateTime.MinValue;
    /// <summary>
    /// The first day is taken as the latest, so this relies on the days arriving newest first from
    /// the day grouping.
    /// </summary>
    public DateTime Last => Days.Count > 0 ? Days[0].End : DateTime.MinValue;
    public bool Saved => Days.Count > 0;
    public IEnumerable<MatchSummary> Matches => Days.SelectMany(day => day.Matches);
    public IEnumerable<SavedFile> Files => Days.SelectMany(day => day.Files);
    public int Count(FileKind kind) => Days.Sum(day => day.Files.Count(file => file.Kind == kind));

    /// <summary>The character played most in league matches, the latest played winning a tie; none when there
    ///  are no such matches.</summary>
    public string? Champion => Matches
        .Where(match => match.League && match.Me?.Key is { Length: > 0 })
        .GroupBy(match => match.Me!.Key)
        .OrderByDescending(group => group.Count())
        .ThenByDescending(group => group.Max(match => match.StartedMs))
        .Select(group => group.Key)
        .FirstOrDefault();

    /// <summary>The programs added to the game list by hand.</summary>
    public static Func<IReadOnlyList<string>>? AddedPrograms { get; set; }

    /// <summary>One shelf per recorded game, holding its days, with the entries of the sessions grouped apart
    ///  added as its rows.</summary>
    public static List<GameShelf> Of(IReadOnlyList<PlaySession> apart, IReadOnlyList<PlaySession> together)
    {
        var shelves = new List<GameShelf>();
        var byGame = new Dictionary<string, GameShelf>(StringComparer.Ordinal);
        // Days come only from the sessions grouped together; shelves are made in the order their
        // first day appears, and a game with an empty name gets no shelf.
        foreach (var day in PlayHistory.OneADay(together.SelectMany(session => session.Entries)))
        {
            if (day.Game.Length == 0) continue;
            if (!byGame.TryGetValue(day.Game, out var shelf))
            {
                byGame[day.Game] = shelf = new GameShelf { Game = day.Game };
                shelves.Add(shelf);
            }
            shelf.Days.Add(day);
        }
        // Entries of the apart sessions for a game with no recorded day are dropped, since only
        // existing shelves take rows.
        foreach (var entry in apart.SelectMany(session => session.Entries))
            if (byGame.TryGetValue(entry.Game, out var shelf))
                shelf.Rows.Add(entry);
        return shelves;
    }

    /// <summary>Where a game's program lives and how to start it, kept per game: asked again after a failure,
    ///  after the installs changed, or when nothing was found ten minutes ago or more.</summary>
    public static Task<(string? Launcher, GameLaunch? Start)> StartOfAsync(string game)
    {
        // A faulted ask is never reused, so a failure is retried on the next call.
        if (Starts.TryGetValue(game, out var known) && !known.Task.IsFaulted
            && known.Stale == InstalledGames.Changes
            && (!known.Task.IsCompleted || known.Task.Result.Start is not null || DateTime.UtcNow - known.Added < Again))
            return known.Task;
        // The change count is read before the ask starts, so installs changing during the scan
        // leave this entry stale.
        var stale = InstalledGames.Changes;
        var task = StartOf(game);
        Starts[game] = (task, DateTime.UtcNow, stale);
        return task;
    }

    /// <summary>A game is gone when the ask for its program has answered with nothing and the list, if any,
    ///  holds neither an entry nor an exclusion for it.</summary>
    public static bool Gone(string game, GameListModel? list)
    {
        var known = StartOfAsync(game);
        // Only a finished ask counts; while it is still running, or if it failed, the game is not
        // gone.
        if (!known.IsCompletedSuccessfully || known.Result is not { Launcher: null, Start: null }) return false;
        return list is null
            || list.EntryFor(game) is null && list.ExclusionFor(game) is null;
    }

    private static async Task<(string? Launcher, GameLaunch? Start)> StartOf(string game)
    {
        // With no program known for the game there is nothing to match against the installs, so
        // both parts stay empty.
        if (await LibraryView.GameOf(game) is not (var program, _)) return (null, null);
        var installs = await InstalledGames.ScanOnce();
        var store = installs.FirstOrDefault(one => string.Equals(one.Path, program, StringComparison.OrdinalIgnoreCase));
        // A program with no matching install keeps its path but gets no start.
        return (program, store is null ? null : await Task.Run(() => GameLaunch.For(store)));
    }

    /// <summary>Every shelf: the recorded games, then the installed and added games nothing has recorded.</summary>
    public static async Task<List<GameShelf>> ReadAsync(SettingsModel settings, CancellationToken cancel)
    {
        var writing = LibraryView.BeingRecorded;
        var started = DateTime.UtcNow;
        // Starts a fresh scan early so it runs alongside the history read; its result is awaited
        // later in the unsaved pass.
        InstalledGames.ScanFresh();
        var (apart, together) = await Task.Run(() => Sessions(settings, writing), cancel);
        var shelves = Of(apart, together);
        shelves.AddRange(await UnsavedAsync(shelves.Select(shelf => shelf.Game), cancel));      // about games nothing has recorded
        // Every shelf gets the time the read began rather than when it finished, so anything
        // recorded during the read counts as newer.
        foreach (var shelf in shelves) shelf.ReadAt = started;
        await PlayRows.LearnNames(shelves.Select(shelf => shelf.Game));
        return shelves;
    }

    /// <summary>The saved files joined to the matches, as sessions grouped apart and together.</summary>
    internal static (List<PlaySession> Apart, List<PlaySession> Together) Sessions(SettingsModel settings, string? writing)
    {
        var files = PlayHistory.Scan(settings, writing);
        var library = Garmeza.Gui.Settings.Matches.Load();
        var read = PlayHistory.MatchesOf(files, library);
        var saved = PlayHistory.Saved(files, library.All, read);
        HiddenMatches.TidyNowAndThen(settings, files, library, read);
        // The same files, saved set and matches are grouped twice, apart and together, so both
        // views agree.
        return (PlayHistory.Sessions(PlayHistory.Group(files, saved, read, false)),
                PlayHistory.Sessions(PlayHistory.Group(files, saved, read, true)));
    }

    /// <summary>One shelf for each installed game and each added program that none of the played games runs,
    ///  with when Steam last saw an installed one played; none at all when the installs or Steam cannot be
    ///  read.</summary>
    public static async Task<List<GameShelf>> UnsavedAsync(IEnumerable<string> played, CancellationToken cancel)
    {
        var unsaved = new List<GameShelf>();
        IReadOnlyList<InstalledGame> installed;
        IReadOnlyList<(string Path, DateTime Played)> steam;
        // Either failing drops all unsaved shelves instead of showing installs without played
        // times.
        try
        {
            installed = await InstalledGames.ScanFresh();
            steam = await Task.Run(InstalledGames.SteamPlayed, cancel);
        }
        catch (Exception)
        {
            return unsaved;
        }
        var games = played.Where(game => game.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        // The names already taken, compared ignoring case, so an install named like a recorded
        // game, or like an earlier install, is skipped.
        var named = new HashSet<string>(games, StringComparer.CurrentCultureIgnoreCase);
        var programs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var game in games)
            if (await LibraryView.GameOf(game) is (var program, _)) programs.Add(program);
        foreach (var game in installed)
        {
            var name = LibraryView.Foldered(game.Name);          // the place the way a recording's is
            // An install is skipped when its path is a played game's program even if its name
            // differs.
            if (name.Length == 0 || programs.Contains(game.Path) || !named.Add(name)) continue;
            // A Steam folder matches only when the install path continues with a separator after
            // it, so a folder ending in "Game" does not match "Games2"; with no match the played
            // time is the minimum value.
            var last = steam.Where(one => game.Path.Length > one.Path.Length
                                && game.Path[one.Path.Length] is '/' or '\\'
                                && game.Path.StartsWith(one.Path, StringComparison.OrdinalIgnoreCase))
                              .Select(one => one.Played).DefaultIfEmpty().Max();
            unsaved.Add(new GameShelf { Game = name, StorePlayed = last });
        }
        // the added programs that are neither a played game's program nor an install: named by the program
        // itself, else by its file name.
        foreach (var program in AddedPrograms?.Invoke() ?? [])
        {
            // Added programs already covered by a played game or an install get no second shelf.
            if (programs.Contains(program) || installed.Any(game => string.Equals(game.Path, program, StringComparison.OrdinalIgnoreCase)))
                continue;
            var given = await ProgramNames.OfAsync(program);
            var name = LibraryView.Foldered(given.Length > 0 ? given : Path.GetFileNameWithoutExtension(program));
            if (name.Length != 0 && named.Add(name)) unsaved.Add(new GameShelf { Game = name });
        }
        return unsaved;
    }
}
