using System.Text.Json;

namespace Garmeza.Gui.Settings;

/// One match the app saved.
public sealed record MatchSummary(string Game, string Id, long StartedMs, long EndedMs, long SeenMs, string Result, double Length, string Mode, string Map, int Ours, int Theirs, int Pentas, IReadOnlyList<MatchPlayer> Players, IReadOnlyList<MatchRound> Rounds)
{
    public MatchPlayer? Me => Players.FirstOrDefault(player => player.Me);
    public bool League => Game == "lol";
    public bool Rocket => Game == "rl";
    public bool Dota => Game == "dota";
    public bool Deadlock => Game == "deadlock";
    public bool Heroes => Dota || Deadlock;
    public bool Arena => League && Mode == "CHERRY";
    public int Place => Me?.Place ?? 0;
    /// <summary>
    /// A negative Ours or Theirs is the unread default of -1 from Parse, so such a match has no
    /// score.
    /// </summary>
    public bool Scored => !Arena && Ours >= 0 && Theirs >= 0 && Mode is not ("deathmatch" or "gungameprogressive" or "survival");
    /// <summary>
    /// This changes whenever the id, seen or end time, result, place or queue changes, so it can
    /// tell whether a match was rewritten.
    /// </summary>
    public string Version => $"{Id}|{SeenMs}|{EndedMs}|{Result}|{Place}|{Queue}";
    public int Queue { get; init; } = -1;
}

/// The matches the app has saved (<see cref="KnownFolders.Settings"/>). These are
/// the app's own tallies; a clip groups with them only on real overlap -- the
/// recording and the match can start a minute apart and still be the same game.
/// Each file is read once and kept until it changes, so a large folder costs
/// only the sizes of the files that are new since.
public sealed partial class Matches
{
    /// Where the saved matches live.
    public static string Folder { get; set; } = DefaultFolder;

    public static string Record { get; set; } = "";

    public static readonly TimeSpan Grace = TimeSpan.FromMinutes(3);
    static readonly Dictionary<string, (long Stamp, MatchSummary Match)> Read = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// This is the empty set, returned when no folder is set or it does not exist.
    /// </summary>
    public static readonly Matches None = new([], WrittenRecord.Empty);
    static FileSystemWatcher? _watcher;
    static readonly object Lock = new();
    readonly IReadOnlyList<MatchSummary> _all;
    readonly IReadOnlyList<MatchSummary> _shown;
    readonly WrittenRecord _bound;
    Dictionary<string, MatchSummary>? _ids;
    readonly long[] _starts, _reaches;

    public static string DefaultFolder => Path.Combine(KnownFolders.Settings, "matches");

    /// Raised when the matches folder changes -- the app saves new ones over its life.
    public static event Action? Changed;

    public static void Watch()
    {
        string folder = Folder;
        // A second call does nothing once a watcher exists, and an unset folder is never watched.
        if (_watcher is not null || folder.Length == 0) return;
        try
        {
            // The folder is created first so the watcher can start before any match is saved.
            Directory.CreateDirectory(folder);
            var watcher = new FileSystemWatcher(folder, "*.json") { NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size };
            watcher.Created += (_, _) => Changed?.Invoke();
            watcher.Changed += (_, _) => Changed?.Invoke();
            watcher.Deleted += (_, _) => Changed?.Invoke();
            watcher.Renamed += (_, _) => Changed?.Invoke();
            watcher.EnableRaisingEvents = true;
            _watcher = watcher;
        }
        catch (Exception) { }
    }

    Matches(IReadOnlyList<MatchSummary> all, WrittenRecord bound)
    {
        _all = all;
        // The list is copied only when there is a practice match to filter; otherwise the same
        // list is shared.
        _shown = all.Any(IsPractice) ? all.Where(match => !IsPractice(match)).ToList() : all;
        _bound = bound;
        _starts = new long[all.Count];
        _reaches = new long[all.Count];
        long reach = long.MinValue;
        for (int i = 0; i < all.Count; i++)
        {
            // Reach is a running maximum of each match's end, or SeenMs when EndedMs is 0, so
            // _reaches never decreases. ByTime relies on this to stop its backward scan at the
            // first earlier match that cannot reach the clip.
            reach = Math.Max(reach, all[i].EndedMs != 0 ? all[i].EndedMs : all[i].SeenMs);
            _reaches[i] = reach;
            _starts[i] = all[i].StartedMs;
        }
    }

    /// Every match the library keeps -- the practice tool's never are.
    public IReadOnlyList<MatchSummary> All => _shown;

    /// Practice-tool matches carry no score or place, but their participants are
    /// real; the library keeps only their participant list.
    public static bool IsPractice(MatchSummary match) => match.Game == "lol" && match.Mode == "PRACTICETOOL";

    /// Put one back -- what the recording history does about a card it never wrote.
    public static bool Put((string File, byte[] Bytes) taken)
    {
        // An existing file is left untouched and counts as success.
        if (File.Exists(taken.File)) return true;
        // The bytes are written beside the target and then moved in. The target therefore only
        // appears once it is complete.
        string part = taken.File + ".back";
        try
        {
            File.WriteAllBytes(part, taken.Bytes);
            File.Move(part, taken.File);
            return true;
        }
        catch (Exception) { try { File.Delete(part); } catch (Exception) { } }
        // After a failure, this reports whether the file is there anyway.
        return File.Exists(taken.File);
    }

    /// Take a practice-tool match off disk -- nothing else may delete in this folder.
    public static bool Remove(MatchSummary match)
    {
        string? file = PathOf(match);
        if (file is null) return false;
        try { File.Delete(file); return true; }
        catch (Exception) { return false; }
    }

    /// Take a practice-tool match off disk, reading it back first -- the caller
    /// puts it back if the history still needs it.
    public static (string File, byte[] Bytes)? Take(MatchSummary match)
    {
        string? file = PathOf(match);
        if (file is null) return null;
        try
        {
            byte[] bytes = File.ReadAllBytes(file);
            File.Delete(file);
            return (file, bytes);
        }
        catch (Exception) { return null; }
    }

    static string? PathOf(MatchSummary match)
    {
        string folder = Folder;
        // An id with path characters or ".." gives no path, so deletes and reads stay inside the
        // folder.
        if (folder.Length == 0 || match.Id.Length == 0 || match.Id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || match.Id.Contains("..")) return null;
        return Path.Combine(folder, match.Id + ".json");
    }

    /// Every saved match, oldest first -- only new or changed files are read.
    public static Matches Load()
    {
        // The folder is watched from the first reading on, so later saves are heard of.
        Watch();
        string folder = Folder;
        if (folder.Length == 0 || !Directory.Exists(folder)) return None;
        lock (Lock)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool listed = false;
            try
            {
                foreach (FileInfo file in new DirectoryInfo(folder).EnumerateFiles("*.json"))
                {
                    // This keeps only files whose extension is exactly .json, whatever the search
                    // pattern also let through.
                    if (!file.Extension.Equals(".json", StringComparison.OrdinalIgnoreCase)) continue;
                    seen.Add(file.FullName);
                    long stamp = file.LastWriteTimeUtc.Ticks;
                    // If the write stamp is unchanged, the cached parse is reused and the file is
                    // not read again.
                    if (Read.TryGetValue(file.FullName, out var known) && known.Stamp == stamp) continue;
                    try
                    {
                        MatchSummary? match = Parse(File.ReadAllText(file.FullName));
                        // A file that fails to parse is not cached, so it is tried again on every
                        // Load until it reads.
                        if (match is not null) Read[file.FullName] = (stamp, match);
                    }
                    catch (Exception) { }
                }
                listed = true;
            }
            catch (Exception) { }
            // Stale entries are pruned only after the listing finished. Otherwise a failed
            // enumeration would leave seen partial and wipe the cache.
            if (listed)
                foreach (string path in Read.Keys.Where(path => !seen.Contains(path)).ToList())
                    Read.Remove(path);
            var record = Record.Length == 0 ? WrittenRecord.Empty : WrittenRecord.Load(Record);
            // The list is ordered oldest first, which _starts and UpTo require.
            return new Matches([.. Read.Values.Select(entry => entry.Match).OrderBy(match => match.StartedMs)], record);
        }
    }

    /// The match whose span the file overlaps most -- joined to its card over the
    /// three-minute grace. A clip with no overlapping match is an orphan; nothing
    /// is made up for it.
    public MatchSummary? For(FileInfo file) => _all.Count == 0 ? null : _bound.MatchOf(file.FullName) is { Length: > 0 } written ? Written(written).FirstOrDefault() : ByTime(file);

    /// Every saved match the file belongs to -- a card that spans one counts all
    /// of them a win or not. Overlapping matches are one play, not rivals.
    public IReadOnlyList<MatchSummary> AllFor(FileInfo file)
    {
        if (_all.Count == 0) return Array.Empty<MatchSummary>();
        if (_bound.MatchOf(file.FullName) is { Length: > 0 } written) return Written(written);
        MatchSummary? match = ByTime(file);
        return match is null ? Array.Empty<MatchSummary>() : [match];
    }

    /// The match ids as one string -- what a card matches against the library.
    public string? IdsFor(FileInfo file) => Joined(AllFor(file).Select(match => match.Id));

    /// Match ids as the one string a card stores -- one id, or several
    /// just-played single games joined with a comma.
    public static string? Joined(IEnumerable<string> ids)
    {
        var joined = new List<string>();
        foreach (string id in ids)
            if (id is { Length: > 0 } && id != "none" && id.Contains(',', StringComparison.Ordinal) is false && !joined.Contains(id, StringComparer.Ordinal)) joined.Add(id);
        return joined.Count > 0 ? string.Join(",", joined) : null;
    }

    IReadOnlyList<MatchSummary> Written(string written)
    {
        var ids = Ids();
        var found = new List<MatchSummary>();
        foreach (string id in written.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            if (ids.GetValueOrDefault(id) is { } match && !IsPractice(match) && !found.Contains(match))
                found.Add(match);
        return found;
    }

    MatchSummary? ByTime(FileInfo file)
    {
        long fileEnd, fileStart;
        int candidates;
        try
        {
            fileEnd = new DateTimeOffset(file.LastWriteTimeUtc).ToUnixTimeMilliseconds();
            // The start is clamped so the clip never begins after its own last write.
            fileStart = Math.Min(new DateTimeOffset(Views.FileTimes.StartOf(file)).ToUnixTimeMilliseconds(), fileEnd);
        }
        catch (Exception) { return null; }
        // This is the number of matches that start no later than the clip's end. It relies on
        // _starts being sorted, which Load guarantees by ordering on StartedMs.
        candidates = UpTo(_starts, fileEnd);
        // There are two passes. The first needs real overlap; the second extends each match's end
        // by the grace (180000 ms). A clip that starts shortly after its match ends only groups
        // with it if nothing overlaps it exactly.
        foreach (long probe in (long[]) [0, (long)Grace.TotalMilliseconds])
        {
            int first = candidates;
            while (first > 0 && _reaches[first - 1] >= fileStart - probe) first--;
            MatchSummary? best = null;
            long bestOverlap = long.MinValue, bestReach = long.MinValue;
            for (int i = first; i < candidates; i++)
            {
                MatchSummary match = _all[i];
                long reach = match.EndedMs != 0 ? match.EndedMs : match.SeenMs;
                // Suppose the clip runs from 1000 to 5000 and the match from 2000 to 4000; the
                // overlap is then 4000 - 2000 = 2000. An overlap of exactly 0, where the spans
                // only touch, still counts.
                long overlap = Math.Min(fileEnd, reach + probe) - Math.Max(fileStart, match.StartedMs);
                if (overlap < 0) continue;
                // On equal overlap, the match that reaches later wins.
                if (overlap > bestOverlap || overlap == bestOverlap && reach > bestReach) { best = match; bestOverlap = overlap; bestReach = reach; }
            }
            // If the best match is a practice one, the result is null rather than the runner-up.
            if (best is not null) return IsPractice(best) ? null : best;
        }
        return null;
    }

    Dictionary<string, MatchSummary> Ids()
    {
        // The lookup is built once on first use and shared by later calls on this instance.
        if (_ids is not null) return _ids;
        var ids = new Dictionary<string, MatchSummary>(StringComparer.Ordinal);
        // When ids repeat, the first one in start order, the oldest, is kept.
        foreach (var match in _all) ids.TryAdd(match.Id, match);
        return _ids = ids;
    }

    static int UpTo(long[] starts, long time)
    {
        int low = 0, high = starts.Length;
        // This is an upper bound. With starts [10, 20, 20, 30] and time 20 it returns 3, so every
        // equal start counts as a candidate.
        while (low < high) { int middle = (low + high) / 2; if (starts[middle] <= time) low = middle + 1; else high = middle; }
        return low;
    }

    /// Read one saved match. A file that is not shaped as expected is skipped.
    public static MatchSummary? Parse(string text)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(text);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            var roster = new List<MatchPlayer>();
            if (root.TryGetProperty("players", out JsonElement players) && players.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement player in players.EnumerateArray())
                {
                    var items = new List<int>();
                    if (player.TryGetProperty("items", out JsonElement list) && list.ValueKind == JsonValueKind.Array)
                        items.AddRange(list.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Number).Select(item => item.GetInt32()));
                    string champion = Text(player, "champion");
                    if (champion.Length == 0 && Text(root, "game") == "dota") champion = DotaHeroes.Name(Text(player, "key"));
                    roster.Add(new(champion, KeyOf(Text(player, "key"), Text(player, "champion")), Text(player, "name"), Text(player, "team"), Text(player, "position"), Number(player, "level"), Number(player, "kills"), Number(player, "deaths"), Number(player, "assists"), Number(player, "cs"), Number(player, "mvps"), Number(player, "score", -1), Number(player, "kills_seen", -1), Number(player, "headshots", -1), Number(player, "streak", -1), Number(player, "goals", -1), Number(player, "shots", -1), Number(player, "saves", -1), Number(player, "demos", -1), Number(player, "touches", -1), items, player.TryGetProperty("me", out JsonElement me) && me.ValueKind == JsonValueKind.True, Number(player, "subteam"), Number(player, "place"), Text(player, "spell1"), Text(player, "spell2"), Number(player, "keystone"), Number(player, "primary_tree"), Number(player, "secondary_tree"), Number(player, "denies", -1), Number(player, "gpm", -1), Number(player, "xpm", -1)));
                }
            }
            var rounds = new List<MatchRound>();
            if (root.TryGetProperty("rounds", out JsonElement list2) && list2.ValueKind == JsonValueKind.Array)
                rounds.AddRange(list2.EnumerateArray().Where(round => round.ValueKind == JsonValueKind.Object).Select(round => new MatchRound(Text(round, "won"), Text(round, "how"), Number(round, "ours", -1))));
            string id = Text(root, "id");
            // A match without an id is skipped; PathOf and Ids both key on it.
            if (id.Length == 0) return null;
            string game = Text(root, "game");
            string result = Text(root, "result");
            // Practice-tool matches keep no result.
            if (game == "lol" && Text(root, "mode") == "PRACTICETOOL") result = "";
            return new(game, id, Long(root, "started"), Long(root, "ended"), Long(root, "seen"), result, Seconds(root, "length"), Text(root, "mode"), Text(root, "map"), Number(root, "ours", -1), Number(root, "theirs", -1), Number(root, "pentas"), roster, rounds) { Queue = Number(root, "queue", -1) };
        }
        catch (Exception) { return null; }
    }

    static string Text(JsonElement from, string name) => from.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
    static long Long(JsonElement from, string name) => from.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out long number) ? number : 0;
    static double Seconds(JsonElement from, string name) => from.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number ? value.GetDouble() : 0;
    /// A player's key: the one written, else the champion's name.
    static string KeyOf(string key, string champion) => key.Length > 0 ? key : champion;
    static int Number(JsonElement from, string name, int otherwise = 0) => from.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int number) ? number : otherwise;
}
