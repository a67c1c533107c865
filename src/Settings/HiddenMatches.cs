using System.Globalization;
using Garmeza.Gui.Views;

namespace Garmeza.Gui.Settings;

/// <summary>
/// The list of match ids found nowhere the Library looks, with the day each was first
/// seen missing.
/// </summary>
public static class HiddenMatches
{
    /// <summary>How long a missing match is kept before it is removed.</summary>
    public static readonly TimeSpan Keep = TimeSpan.FromDays(30);

    /// <summary>Whether the tidy runs now and then at all.</summary>
    public static bool On { get; set; }

    /// <summary>
    /// The gap between runs; _last is shared by every caller and guarded by Gate.
    /// </summary>
    private static readonly TimeSpan Every = TimeSpan.FromHours(6);
    private static DateTime _last = DateTime.MinValue;
    private static readonly object Gate = new();

    /// <summary>Where the list lives: beside the matches themselves.</summary>
    public static string ListPath => Path.Combine(Matches.Folder, "hidden.ini");

    /// <summary>
    /// At most once every six hours, off the UI thread and swallowing every error: housekeeping
    /// must never reach the app that asked for it.
    /// </summary>
    public static void TidyNowAndThen(
        SettingsModel settings,
        IReadOnlyList<SavedFile> files,
        Matches matches,
        Func<SavedFile, IReadOnlyList<MatchSummary>> matchesOf)
    {
        if (!On)
        {
            return;
        }
        lock (Gate)
        {
            // The time is stamped before the work starts, so a run that fails still waits the full
            // six hours.
            if (DateTime.UtcNow - _last < Every)
            {
                return;
            }
            _last = DateTime.UtcNow;
        }
        // Not awaited; failures end in the catch below and never reach the caller.
        _ = Task.Run(() =>
        {
            try
            {
                // Local date, so days are counted on the user's calendar.
                Tidy(settings, files, matches, matchesOf, DateTime.Now.Date);
            }
            catch (Exception)
            {
                // Housekeeping: never worth the app.
            }
        });
    }

    /// <summary>
    /// Stamps newly missing ids with <paramref name="today"/>, keeps the day of ids already
    /// listed, removes matches missing for <see cref="Keep"/> or longer, and drops ids that
    /// were found again. Nothing runs while a storage folder or a recorded file's drive is
    /// away, since every match would read as missing at once.
    /// </summary>
    public static List<string> Tidy(
        SettingsModel settings,
        IReadOnlyList<SavedFile> files,
        Matches matches,
        Func<SavedFile, IReadOnlyList<MatchSummary>> matchesOf,
        DateTime today)
    {
        var removed = new List<string>();
        // With the matches folder or a storage folder's drive gone, every match would look
        // missing, so nothing is stamped or removed.
        if (Matches.Folder.Length == 0 || !Directory.Exists(Matches.Folder) ||
            FileKinds.All.Any(kind => Away(FileKinds.FolderFor(settings, kind))))
        {
            return removed;
        }
        // Ids still tied to a file the caller passed in.
        var open = new HashSet<string>(StringComparer.Ordinal);
        foreach (var file in files)
        {
            foreach (var match in matchesOf(file))
            {
                open.Add(match.Id);
            }
        }
        // The written record's files still have their matches, whatever the selection has
        // made of the library list: a clip no longer selected is not a clip that is gone.
        var selected = new HashSet<string>(
            files.Select(file => file.Path),
            StringComparer.OrdinalIgnoreCase);
        foreach (var path in WrittenRecord.Load(Matches.Record.Length > 0 ? Matches.Record : null).Paths)
        {
            if (!selected.Contains(path))
            {
                if (Away(path))
                {
                    // One drive that has gone away stops the whole run, for the same reason as the
                    // check above.
                    return removed;
                }
                if (File.Exists(path))
                {
                    foreach (var match in matches.AllFor(new FileInfo(path)))
                    {
                        open.Add(match.Id);
                    }
                }
            }
        }
        var since = Read();
        var next = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        foreach (var match in matches.All.Where(match => !open.Contains(match.Id)))
        {
            // A stored day later than today, such as one written after a clock change, starts the
            // count again from today. Kept from 1 March, a match is removed on 31 March.
            var first = since.TryGetValue(match.Id, out var recorded) && recorded <= today ? recorded : today;
            // When Remove fails, the id stays listed with its first day and is tried again on the
            // next run.
            if (today - first >= Keep && Matches.Remove(match))
            {
                removed.Add(match.Id);
            }
            else
            {
                next[match.Id] = first;
            }
        }
        // The file is only rewritten when an id or a day has changed.
        if (next.Count != since.Count || next.Any(pair => !since.TryGetValue(pair.Key, out var kept) || kept != pair.Value))
        {
            Write(next);
        }
        return removed;
    }

    /// <summary>The list; unreadable or missing reads as nothing recorded yet.</summary>
    public static Dictionary<string, DateTime> Read()
    {
        var list = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        try
        {
            foreach (var line in File.ReadAllLines(ListPath))
            {
                // The last equals sign splits the line, so an id that itself holds one is kept
                // whole.
                var split = line.LastIndexOf('=');
                if (split > 0 && DateTime.TryParseExact(
                    line[(split + 1)..].Trim(),
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var day))
                {
                    // A later line for the same id replaces an earlier one.
                    list[line[..split].Trim()] = day;
                }
            }
        }
        catch (Exception)
        {
        }
        return list;
    }

    /// <summary>Written atomically; an empty list deletes the file rather than leaving an empty one.</summary>
    private static void Write(Dictionary<string, DateTime> since)
    {
        var path = ListPath;
        if (since.Count == 0)
        {
            // Deleting a file that does not exist does not throw.
            File.Delete(path);
            return;
        }
        // The list is written beside the file and then moved over it, so a reader never sees half
        // a list.
        var temp = path + ".part";
        File.WriteAllLines(
            temp,
            since.OrderBy(pair => pair.Value).ThenBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => pair.Key + "=" + pair.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        File.Move(temp, path, true);
    }

    /// <summary>
    /// An empty path counts as present, so an unset folder does not stop the run.
    /// </summary>
    private static bool Away(string path) => path.Length > 0 && LibraryView.DriveMissing(path);
}
