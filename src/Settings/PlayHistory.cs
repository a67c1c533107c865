using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Garmeza.Gui.Views;

namespace Garmeza.Gui.Settings;

/// Gathers the saved files and the watched matches into the rows, sessions and
/// days the play history shows.
public static class PlayHistory
{
  /// How long play must stop for the run to end; the session a pile lands in uses the same gap.
  public static readonly TimeSpan Pause = TimeSpan.FromHours(6);

  /// Folds the listed files and matches into rows by time. Files of no match join
  /// the previous file row of their game while play paused for less than `Pause`;
  /// each match makes a row holding its files, and together a file row of the same
  /// game takes the match in instead. A match's row is named by the folder its
  /// files most often sit under, else by its game.
  public static List<PlayEntry> Group(
    IReadOnlyList<SavedFile> files,
    IReadOnlyList<MatchSummary> matches,
    Func<SavedFile, IReadOnlyList<MatchSummary>> matchesOf,
    bool together)
  {
    var fileOf = new Dictionary<string, List<SavedFile>>(StringComparer.Ordinal);
    var loose = new List<SavedFile>();
    var dupes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var spare = new HashSet<(string Id, string Path)>(); // a file listed under a match other than its first
    foreach (var file in files)
    {
      var mine = matchesOf(file);
      if (mine.Count == 0) { loose.Add(file); continue; }
      // Files recording more than one match cast no vote for a game's folder name.
      if (mine.Count > 1) dupes.Add(file.Path);
      // Apart, a file is listed under every match it records; together, the row of its first match
      // alone lists it, so no file shows twice.
      var limit = together ? 1 : mine.Count; // together: a file goes under its first match only
      for (var i = 0; i < limit; i++)
      {
        if (!fileOf.TryGetValue(mine[i].Id, out var theirs)) fileOf[mine[i].Id] = theirs = [];
        theirs.Add(file);
        // A file from its second match on is marked so the rows of those matches list it without
        // widening their span.
        if (i > 0) spare.Add((mine[i].Id, file.Path));
      }
    }
    var folders = FoldersOf(matches, fileOf, dupes);

    var at = new List<(DateTime Time, SavedFile? File, MatchSummary? Match)>();
    at.AddRange(loose.Select(file => (file.Written, (SavedFile?)file, (MatchSummary?)null)));
    at.AddRange(matches.Select(match => (
      Local(match.StartedMs != 0 ? match.StartedMs : match.SeenMs), (SavedFile?)null, (MatchSummary?)match)));
    // Files of no match and matches are walked in one time order, so a file can join the row just
    // before it.
    at.Sort((a, b) => a.Time.CompareTo(b.Time));

    var all = new List<PlayEntry>();
    PlayEntry? last = null;
    foreach (var (time, file, match) in at)
    {
      if (file is not null)
      {
        // Without a match in between, a file joins the previous file row of its game only when it
        // was written less than Pause after that row's end; a match row in between always starts a
        // new row.
        if (last is { IsMatch: false } row && row.Game == file.Game && time - row.End < Pause)
        { Add(row, file); continue; }
        all.Add(last = new PlayEntry
        {
          Game = file.Game, Start = Earlier(file), End = file.Written
        });
        Add(last, file);
        continue;
      }
      var logged = folders.TryGetValue(match!.Game, out var folder);
      var theirs = fileOf.TryGetValue(match.Id, out var archive) ? archive : [];
      // With no end time, the later of the seen and start times stands in; both zero gives the
      // epoch after the clamp.
      var ended = Local(match.EndedMs != 0 ? match.EndedMs : Math.Max(match.SeenMs, match.StartedMs));
      // A file written long after its match ended still lists under it, but it moves the row's end
      // to this time at most.
      var until = ended + Matches.Grace; // the match's files stretch the row no further than this
      // Together, a match is taken into the file row before it when that row names the same game
      // and the match starts less than Pause after the row ends; the match goes first in the row's
      // list.
      if (together && last is { IsMatch: false } filed && filed.Game == (logged ? folder! : GameName(match.Game))
        && time - filed.End < Pause)
      {
        filed.Matches.Insert(0, match);
        foreach (var one in theirs) Add(filed, one, until);
        filed.End = Max(filed.End, ended);
        continue;
      }
      all.Add(last = together
        ? new() { Game = logged ? folder! : GameName(match.Game), Start = time, End = ended }
        : new() { Game = logged ? folder! : GameName(match.Game), Match = match, Start = time, End = ended });
      if (together) last.Matches.Add(match);
      // A file under a match other than its first is listed without stretching the row
      foreach (var one in theirs)
        if (spare.Contains((match.Id, one.Path))) Listed(last, one);
        else Add(last, one, until);
    }

    return all;
  }

  /// Splits the rows into sessions wherever play stopped for `Pause` or longer;
  /// the newest session first, each with its rows newest first.
  public static List<PlaySession> Sessions(IReadOnlyList<PlayEntry> rows)
  {
    var all = new List<PlaySession>();
    var run = new List<PlayEntry>();
    var last = DateTime.MinValue;
    foreach (var row in rows.OrderBy(row => row.Start))
    {
      // A gap is measured from the latest end in the run so far, not from the previous row's end,
      // since an earlier long row can outlast a later short one.
      if (run.Count > 0 && row.Start - last >= Pause)
      {
        all.Add(new(Newest(run)));
        run = [];
      }
      run.Add(row);
      // The first row of a run sets the end outright; MinValue would win no Max, but resetting
      // keeps a new run from inheriting the last one's end.
      last = run.Count == 1 ? row.End : Max(last, row.End);
    }
    if (run.Count > 0) all.Add(new(Newest(run)));
    // Runs were built oldest first; this puts the newest session first.
    all.Reverse();
    return all;
  }

  /// One entry per game and day: all runs of a game that start on the same day
  /// are merged into one, with their files and matches newest first, in the place
  /// of the first of them.
  public static List<PlayEntry> OneADay(IEnumerable<PlayEntry> runs)
  {
    var all = new List<PlayEntry>();
    var whole = new Dictionary<(string Game, DateTime Day), List<PlayEntry>>();
    foreach (var run in runs)
    {
      var day = (run.Game, run.Start.Date);
      // The first run of a game and day keeps its place in the list; later runs that day only join
      // its group.
      if (!whole.TryGetValue(day, out var these)) { whole[day] = these = []; all.Add(run); }
      these.Add(run);
    }
    for (var i = 0; i < all.Count; i++)
    {
      var these = whole[(all[i].Game, all[i].Start.Date)];
      // A group of one run is kept as it stands, with no new entry built for it.
      if (these.Count == 1) continue;
      var merged = new PlayEntry
      {
        Game = all[i].Game,
        Start = these.Min(run => run.Start),
        End = these.Max(run => run.End)
      };
      merged.Files.AddRange(these.SelectMany(run => run.Files).OrderByDescending(file => file.Written));
      merged.Matches.AddRange(these.SelectMany(run => run.Matches).OrderByDescending(match
        => match.StartedMs != 0 ? match.StartedMs : match.SeenMs));
      all[i] = merged;
    }
    return all;
  }

  /// Every day one recorded or saved something - the days the previous-day
  /// control steps between.
  public static List<PlayEntry> DaysWithFiles(IEnumerable<PlaySession> together)
    => [.. OneADay(together.SelectMany(session => session.Entries)).Where(run => run.Files.Count > 0)];

  /// Lists the files of every kind's folder and its subfolders, leaving out the
  /// one still being written; each file's kind comes from the record of written
  /// files where it is known, else from its folder and name.
  public static List<SavedFile> Scan(SettingsModel settings, string? writing)
  {
    // The record of what was written, read before the folders.
    var known = WrittenRecord.Load(Matches.Record.Length > 0 ? Matches.Record : null);
    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var all = new List<SavedFile>();
    var same = Shared(settings);
    var explorer = new EnumerationOptions
    {
      RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System
    };
    // The longer prefix first, so the one under the other folder claims the file.
    foreach (var kind in FileKinds.All.OrderByDescending(kind => FileKinds.FolderFor(settings, kind).Length))
    {
      var root = FileKinds.FolderFor(settings, kind);
      if (root.Length == 0 || !Directory.Exists(root)) continue;
      try
      {
        foreach (var found in new DirectoryInfo(root).EnumerateFiles("*", explorer))
        {
          // A file is listed once even when two kind folders reach it, and the file being written
          // now is left out.
          if (!FileKinds.Matches(kind, found.Name) || !seen.Add(found.FullName)
            || string.Equals(found.FullName, writing, StringComparison.OrdinalIgnoreCase)) continue;
          var written = found.LastWriteTime;
          // A start read as later than the last write is replaced by the write time, so Start
          // never falls after Written.
          var started = Garmeza.Gui.Views.FileTimes.StartOf(found).ToLocalTime();
          all.Add(new(found.FullName, GameFolder(root, found.FullName),
            known.KindOf(found.FullName) ?? ByName(settings, kind, found.Name, same),
            started < written ? started : written, written, found.Length,
            found.Length * 31 + found.LastWriteTimeUtc.Ticks, known.IsClip(found.FullName)));
        }
      }
      catch (Exception) { } // unreadable right now; it shows once readable
    }
    return all;
  }

  /// The matches with a file on disk; what the filter's tallies and its own list use.
  public static IReadOnlyList<MatchSummary> Saved(IReadOnlyList<SavedFile> files, IReadOnlyList<MatchSummary> matches,
    Func<SavedFile, IReadOnlyList<MatchSummary>> matchesOf)
  {
    var saved = new HashSet<string>(StringComparer.Ordinal);
    foreach (var file in files)
      foreach (var match in matchesOf(file)) saved.Add(match.Id);
    // With no match on disk, the list of matches is not walked at all.
    return saved.Count == 0 ? [] : matches.Where(match => saved.Contains(match.Id)).ToList();
  }

  /// The matches each file records, read once for the listed files; any other
  /// file is read when asked for.
  public static Func<SavedFile, IReadOnlyList<MatchSummary>> MatchesOf(IReadOnlyList<SavedFile> files, Matches matches)
  {
    var known = new Dictionary<string, IReadOnlyList<MatchSummary>>(StringComparer.OrdinalIgnoreCase);
    foreach (var file in files) known[file.Path] = matches.AllFor(new(file.Path));
    // A file outside the listed ones is read on every call, as its result is not stored.
    return file => known.TryGetValue(file.Path, out var found) ? found : matches.AllFor(new(file.Path));
  }

  /// The game folder a file sits under - the first folder after the kind folder;
  /// a file a kind folder holds directly has none.
  public static string GameFolder(string root, string path)
  {
    var relative = Path.GetRelativePath(root, path);
    var cut = relative.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]);
    // A path outside the root starts with "..", and a file held directly by root has no separator
    // in its relative path; both give no game folder.
    return cut <= 0 || relative.StartsWith("..", StringComparison.Ordinal) ? "" : relative[..cut];
  }

  /// What a file in a folder both kinds share counts as, from its name: a name
  /// starting with one kind's own prefix is that kind; with neither kind having a
  /// prefix, the earlier manager's names may tell the other kind; else the folder's.
  private static FileKind ByName(SettingsModel settings, FileKind kind, string name, bool shared)
  {
    // Only in a folder both kinds share, and for a kind that can be mistaken, does the name
    // decide.
    if (!shared || !FileKinds.Ambiguous(kind)) return kind;
    var other = kind == FileKind.Replay ? FileKind.Recording : FileKind.Replay;
    var mine = FileKinds.PatternPrefix(settings, kind);
    var theirs = FileKinds.PatternPrefix(settings, other);
    // A prefix both kinds share tells nothing, so it counts only when it differs from the other's.
    if (mine.Length > 0 && !mine.Equals(theirs, StringComparison.OrdinalIgnoreCase)
      && name.StartsWith(mine, StringComparison.OrdinalIgnoreCase)) return kind;
    if (theirs.Length > 0 && !theirs.Equals(mine, StringComparison.OrdinalIgnoreCase)
      && name.StartsWith(theirs, StringComparison.OrdinalIgnoreCase)) return other;
    // Neither has a prefix: the earlier manager's names, else the folder.
    return mine.Length == 0 && theirs.Length == 0 && FileKinds.EarlierKindOf(name) == other ? other : kind;
  }

  /// Whether both folders are one folder - one install watching and saving into
  /// the same place - so a file there holds both kinds' names.
  private static bool Shared(SettingsModel settings)
  {
    try
    {
      var replays = FileKinds.FolderFor(settings, FileKind.Replay);
      var recordings = FileKinds.FolderFor(settings, FileKind.Recording);
      return replays.Length > 0 && recordings.Length > 0
        && string.Equals(Path.GetFullPath(replays).TrimEnd('\\', '/'),
          Path.GetFullPath(recordings).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
    }
    catch (Exception) { return false; }
  }

  /// A readable name for a match's game, from the catalog of games; the id itself
  /// when the catalog has none.
  public static string GameName(string id) => GameEventCatalog.Games.FirstOrDefault(game => game.Id == id)?.Name ?? id;

  /// For each game, the folder its matches' files most often sit under; files
  /// that record more than one match do not count.
  private static Dictionary<string, string> FoldersOf(IReadOnlyList<MatchSummary> matches,
    Dictionary<string, List<SavedFile>> inMatch, ISet<string> shared)
  {
    var named = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
    foreach (var match in matches)
    {
      if (!inMatch.TryGetValue(match.Id, out var theirs)) continue;
      if (!named.TryGetValue(match.Game, out var votes)) named[match.Game] = votes = new(StringComparer.Ordinal);
      foreach (var file in theirs)
        if (!shared.Contains(file.Path))
          votes[file.Game] = votes.GetValueOrDefault(file.Game) + 1;
    }
    // A game whose matches' files all record more than one match gets no folder and is named from
    // the catalog.
    return named.Where(pair => pair.Value.Count > 0)
      .ToDictionary(pair => pair.Key, pair => pair.Value.OrderByDescending(folder => folder.Value).First().Key, StringComparer.Ordinal);
  }

  /// Lists a file in the row, newest first, and widens the row's span by it -
  /// at the end no further than `until`.
  private static void Add(PlayEntry row, SavedFile file, DateTime? until = null)
  {
    // Files stay in newest-first order; a file as new as one already listed goes after it.
    var before = row.Files.FindIndex(other => other.Written < file.Written);
    row.Files.Insert(before < 0 ? row.Files.Count : before, file);
    row.Start = Min(row.Start, Earlier(file));
    // The row's start is never clamped; only its end is held to until.
    row.End = Max(row.End, until is { } cut ? Min(file.Written, cut) : file.Written);
  }

  /// A file listed beside its match, left out of the span.
  private static void Listed(PlayEntry row, SavedFile file)
  {
    var before = row.Files.FindIndex(other => other.Written < file.Written);
    row.Files.Insert(before < 0 ? row.Files.Count : before, file);
  }

  /// <summary>
  /// A recording spans from its start to its last write; any other file marks a single moment, its
  /// write time.
  /// </summary>
  private static DateTime Earlier(SavedFile file) => file.Kind == FileKind.Recording ? file.Started : file.Written;

  /// A play's rows, newest first, in one list.
  private static List<PlayEntry> Newest(List<PlayEntry> rows) => rows.OrderByDescending(row => row.Start).ToList();

  /// Milliseconds since the epoch as local time; the clamp keeps a file whose
  /// clock is wildly off loading rather than throwing.
  public static DateTime Local(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(Math.Clamp(ms, 0, 253_402_128_000_000))
    .LocalDateTime;

  private static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;

  private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;
}
