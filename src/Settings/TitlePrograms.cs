namespace Garmeza.Gui.Settings;

/// <summary>
/// What program a window title rule last turned out to name, and what program an
/// executable's folder last did — one register, so every list asks the same place.
/// </summary>
public static class TitlePrograms
{
    /// <summary>
    /// Told whenever the register changes its answers, so a list already drawn
    /// re-derives.
    /// </summary>
    public static event Action Changed;

    private static Dictionary<string, string> _caught = new(StringComparer.Ordinal);

    /// <summary>
    /// The whole register as one text, and read back from one.
    /// </summary>
    public static string Kept
    {
        // A vertical tab separates entries and a tab separates key from program, so neither may
        // appear in a program.
        get => string.Join("\x0B", _caught.Select(pair => pair.Key + "\t" + pair.Value));
        set
        {
            var fresh = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var each in (value ?? "").Split('\x0B', StringSplitOptions.RemoveEmptyEntries))
            {
                // The last tab is the split, since keys can hold tabs from a rule's value. end > 1
                // rejects keys too short to carry a prefix and text, and end < Length - 1 rejects
                // an empty program.
                var end = each.LastIndexOf('\t');
                if (end > 1 && end < each.Length - 1)
                {
                    fresh[each[..end]] = each[(end + 1)..];
                }
            }

            _caught = fresh;
        }
    }

    /// <summary>
    /// Example: an exact, case-sensitive rule "Foo" keys as "=CFoo", a substring rule ignoring case
    /// as "~cFoo". Folder keys start with "f" and so can never clash.
    /// </summary>
    private static string Key(GameListEntry entry) => (entry.Kind == TargetKind.WindowExact ? "=" : "~") + (entry.MatchCase ? "C" : "c") + entry.Value;

    /// <summary>
    /// What program this title rule names, when the register has caught one. Only
    /// title rules ask.
    /// </summary>
    public static string Of(GameListEntry entry)
    {
        return entry.Kind is TargetKind.WindowSubstring or TargetKind.WindowExact
            && entry.Value.Length > 0
            && _caught.TryGetValue(Key(entry), out var program)
                ? program
                : null;
    }

    /// <summary>
    /// The programs of all of a listing's rules, once each.
    /// </summary>
    public static IEnumerable<string> All(IEnumerable<GameListEntry> entries) =>
        entries.Select(Of).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Whether a title matches a rule — case respected for case-sensitive
    /// matching, ignored without it.
    /// </summary>
    public static bool Names(GameListEntry entry, string title)
    {
        var matched = entry.Value.Length > 0 && entry.Kind switch
        {
            TargetKind.WindowSubstring => entry.MatchCase
                ? title.Contains(entry.Value, StringComparison.Ordinal)
                : Lower(title).Contains(Lower(entry.Value), StringComparison.Ordinal),
            TargetKind.WindowExact => entry.MatchCase
                ? title == entry.Value
                : Lower(title) == Lower(entry.Value),
            _ => false,
        };
        return matched;
    }

    private static string Lower(string text) => string.Create(text.Length, text, static (into, from) =>
    {
        for (var i = 0; i < from.Length; i++)
        {
            // Only ASCII A–Z is folded, so case-insensitive matches do not depend on culture.
            into[i] = from[i] is >= 'A' and <= 'Z' ? (char)(from[i] + 32) : from[i];
        }
    });

    /// <summary>
    /// What program the executable's folder last caught, when it has. The folder's
    /// path is kept upper-cased.
    /// </summary>
    public static string OfFolder(string folder) => folder.Length > 0 && _caught.TryGetValue("f" + folder.ToUpperInvariant(), out var program) ? program : null;

    /// <summary>
    /// Folds a window's title into the register under the first enabled title rule
    /// it matches — none when an executable rule for the program comes first — and
    /// the folder with it.
    /// </summary>
    /// <param name="folder">
    /// The executable's directory, when known.
    /// </param>
    public static bool Learn(IReadOnlyList<GameListEntry> entries, string title, string program, string folder = "")
    {
        if (title.Length == 0 || program.Length == 0 || entries.Count == 0)
        {
            return false;
        }

        // Pruning runs first so that its removals alone still count as a change.
        var folded = Prune(entries);
        GameListEntry match = null;
        foreach (var each in entries.Where(entry => entry.Enabled))
        {
            // An enabled executable rule for this program found before any matching title rule
            // ends the search with no match.
            if (each.Kind == TargetKind.ExecutablePath && String.Equals(each.Value, program, StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            if (Names(each, title))
            {
                match = each;
                break;
            }
        }

        if (match is not null && !string.Equals(Of(match), program, StringComparison.OrdinalIgnoreCase))
        {
            _caught[Key(match)] = program;
            folded = true;
        }

        if (match is not null && folder.Length > 0 && !string.Equals(OfFolder(folder), program, StringComparison.OrdinalIgnoreCase))
        {
            // Oldest out at sixty-four; key order is insertion order.
            var folders = _caught.Keys.Where(key => key.StartsWith("f", StringComparison.Ordinal)).ToList();
            // Removing one folder on reaching 64 keeps at most 64. This relies on the dictionary
            // returning keys in insertion order, which holds only while nothing is removed and
            // re-added in between.
            if (folders.Count >= 64)
            {
                _caught.Remove(folders[0]);
            }

            _caught["f" + folder.ToUpperInvariant()] = program;
            folded = true;
        }

        if (folded)
        {
            Changed?.Invoke();
        }

        return folded;
    }

    /// <summary>
    /// Drops what the register holds for title rules no longer on the list; the
    /// folders stay.
    /// </summary>
    private static bool Prune(IReadOnlyList<GameListEntry> entries)
    {
        var rules = entries.Where(entry => entry.Kind is TargetKind.WindowSubstring or TargetKind.WindowExact)
            .Select(Key).ToHashSet(StringComparer.Ordinal);
        var stale = _caught.Keys.Where(key => !key.StartsWith("f", StringComparison.Ordinal) && !rules.Contains(key)).ToList();
        foreach (var key in stale)
        {
            _caught.Remove(key);
        }

        return stale.Count > 0;
    }
}
