using System.Globalization;
using System.Text;

namespace Garmeza.Gui.Settings;

/// <summary>
/// The saved game-own settings, and the text format behind them: a key line
/// (folder:, path:, exe:, window:, title:, exact:, desktop:, display: or monitor:)
/// with indented "option = value" lines under it.
/// </summary>
public sealed partial class GameSettingsModel
{
    /// <summary>
    /// The working copies the editor changes; only Load and Keep add or remove rows, so _saved
    /// stays untouched until Commit.
    /// </summary>
    public List<GameOwnSettings> Games { get; } = new();
    private List<GameOwnSettings> _saved = new();

    public event Action? Changed;

    public void Load(string text)
    {
        // Rows are copied so that edits to Games never reach _saved, which IsDirty compares
        // against.
        _saved = Parse(text);
        Games.Clear();
        Games.AddRange(_saved.Select(g => g.Copy()));
        Changed?.Invoke();
    }

    /// <summary>True while the working copy differs from what was last saved.</summary>
    /// <remarks>Only games with settings count, so adding a row the user then empties
    /// again is not an edit.</remarks>
    public bool IsDirty
    {
        get
        {
            var current = Games.Where(g => g.HasAny).ToList();
            var saved = _saved.Where(g => g.HasAny).ToList();
            // The comparison goes row by row in order, so the same games in another order count as
            // an edit.
            return current.Count != saved.Count ||
                current.Where((g, i) => !g.SameAs(saved[i])).Any();
        }
    }

    /// <summary>A copy of the working settings, to send and later hand to
    /// <see cref="Commit"/>.</summary>
    public List<GameOwnSettings> Snapshot() =>
        Games.Select(g => g.Copy()).ToList();

    /// <summary>Takes what was sent as the saved state.</summary>
    public void Commit(List<GameOwnSettings> sent)
    {
        // Snapshot made this list from copies, so it shares no rows with Games and later edits
        // still show as dirty.
        _saved = sent;
        Changed?.Invoke();
    }

    /// <summary>
    /// The saved settings for one game, if it has any.
    ///
    /// A window or desktop entry matches by its own name first, then by folder.
    /// Otherwise a program path wins over the folder, and an entry named by a
    /// program in the same folder comes last.
    /// </summary>
    public GameOwnSettings? Find(string folder, string program,
        GameListEntry? listed = null)
    {
        // Window and desktop entries have no program path, so only their own name or the folder
        // can match them.
        if (listed is { Kind: TargetKind.WindowSubstring or TargetKind.WindowExact or TargetKind.Desktop })
        {
            return Games.FirstOrDefault(game => game.NamedBy(listed))
                ?? Games.FirstOrDefault(game => game.ByFolder && Same(game.Value, folder));
        }
        if (program is { Length: > 0 })
        {
            // Only rows keyed by a program path can match here; folder rows wait for the folder
            // pass below.
            var named = Games.FirstOrDefault(game =>
                !game.ByFolder && game.Kind == TargetKind.ExecutablePath &&
                GameOwnSettings.SamePath(game.Value, program));
            if (named != null)
            {
                return named;
            }
        }
        // The folder row comes before a program row in the same folder. Same never matches an
        // empty folder, so an empty folder finds nothing here.
        return Games.FirstOrDefault(game => game.ByFolder && Same(game.Value, folder))
            ?? Games.FirstOrDefault(game => !game.ByFolder &&
                game.Kind == TargetKind.ExecutablePath && Same(game.Folder, folder));
    }

    /// <summary>A working copy, made on first use so the editor always has one to fill
    /// in, and adopted when the game was saved without a folder so editing fills
    /// it in rather than standing beside it.</summary>
    public GameOwnSettings For(string folder, string program, GameListEntry? listed = null)
    {
        if (Find(folder, program, listed) is { } game)
        {
            // The row is changed in place, so an entry saved with only a program path picks up its
            // folder on the next save.
            if (game.Folder.Length == 0 && !game.ByFolder && folder.Length > 0)
            {
                game.Folder = folder;
            }
            return game;
        }
        if (listed is { Kind: TargetKind.WindowSubstring or TargetKind.WindowExact or TargetKind.Desktop })
        {
            // A new row is returned but not added to Games; Keep adds it once it has settings.
            return GameOwnSettings.For(listed, folder);
        }
        if (program is { Length: > 0 })
        {
            return new GameOwnSettings
            {
                Kind = TargetKind.ExecutablePath,
                Value = program,
                Folder = folder,
            };
        }
        // Otherwise named by its folder.
        return new GameOwnSettings { ByFolder = true, Value = folder, Folder = folder };
    }

    /// <summary>
    /// Adds a row that has gained settings and drops one that has lost them all, so Games only ever
    /// holds rows with something to save.
    /// </summary>
    public void Keep(GameOwnSettings game)
    {
        var listed = Games.Contains(game);
        if (game.HasAny && !listed)
        {
            Games.Add(game);
        }
        else if (!game.HasAny && listed)
        {
            Games.Remove(game);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// A first working copy per game list entry that carries settings, so configuring
    /// a game that so far has only a profile line starts from that line rather than
    /// empty. Storage options are left out.
    /// </summary>
    /// <remarks>
    /// Only the entries with something to import.
    /// </remarks>
    public static List<GameOwnSettings> FromLines(IEnumerable<GameListEntry> entries)
    {
        var games = new List<GameOwnSettings>();
        foreach (var entry in entries)
        {
            // The any-game entry is skipped, and a second entry naming the same game is dropped so
            // each game is imported once.
            if (entry.Kind != TargetKind.AnyGame
                && (entry.Overrides.Count > 0 || entry.RecordSession)
                && !games.Any(game => game.NamedBy(entry)))
            {
                // The empty folder makes this a row without a folder; For fills one in when the
                // game is next opened.
                var game = GameOwnSettings.For(entry, "");
                game.RecordSession = entry.RecordSession;
                foreach (var (key, value) in entry.Overrides
                             .Where(pair => !pair.Key.StartsWith("storage.", StringComparison.Ordinal)))
                {
                    // A later duplicate key replaces an earlier one.
                    game.Overrides[key] = value;
                }
                games.Add(game);
            }
        }
        return games;
    }

    // ----- file format -----

    public string Payload() => Text(Games);

    public static string Text(IEnumerable<GameOwnSettings> games)
    {
        var text = new StringBuilder();
        // Rows without settings are not written, which matches what IsDirty counts.
        foreach (var game in games.Where(g => g.HasAny))
        {
            text.Append(game.KeyLine()).Append('\n');
            // A folder row already names its folder in the key line, so the folder line is written
            // only when it says something more.
            if (game.Folder.Length > 0 && (!game.ByFolder || !Same(game.Folder, game.Value)))
            {
                text.Append("    game.folder = ").Append(game.Folder).Append('\n');
            }
            if (game.RecordSession)
            {
                text.Append("    game.record_session = true\n");
            }
            if (game.ScreenshotsOnly)
            {
                text.Append("    game.screenshots_only = true\n");
            }
            // Ordinal key order keeps the text the same from one save to the next for the same
            // settings.
            foreach (var key in game.Overrides.Keys.OrderBy(key => key, StringComparer.Ordinal))
            {
                text.Append("    ").Append(key).Append(" = ")
                    .Append(game.Overrides[key]).Append('\n');
            }
        }
        return text.ToString();
    }

    /// <summary>
    /// The storage caps the games in <paramref name="theirs"/> set, against the same
    /// games' caps in <paramref name="mine"/>: <c>prefix|size|megabytes</c> and
    /// <c>prefix|age|days</c> per file kind, and <c>replay|shared|megabytes</c> for a
    /// capped <c>storage.shared_cleanup</c>. Games with no rules folder are skipped.
    /// A cap <paramref name="mine"/> sets to the same or a tighter value is left out.
    /// </summary>
    public static List<(GameOwnSettings Game, List<string> Caps)> StorageChangesFrom(
        IEnumerable<GameOwnSettings> theirs, IReadOnlyList<GameOwnSettings> mine)
    {
        var changes = new List<(GameOwnSettings Game, List<string> Caps)>();
        foreach (var game in theirs)
        {
            if (game.RulesFolder.Length == 0)
            {
                continue;
            }
            // Matched by key first, then by rules folder, so a cap still finds its game under
            // another key.
            var already = mine.FirstOrDefault(own => own.SameKey(game))
                ?? mine.FirstOrDefault(own => Same(own.RulesFolder, game.RulesFolder));
            var caps = new List<string>();
            foreach (var prefix in FileKinds.All.Select(FileKinds.Prefix))
            {
                // A cap goes in when this side has none or this one is lower; an equal or looser
                // value adds nothing. With 500 here and 800 there, "video|size|500" would be
                // listed if the prefix is video.
                if (Rule(game, prefix, "_cleanup", "_limit_mb") is { } size
                    && (already is null
                        || Rule(already, prefix, "_cleanup", "_limit_mb") is not { } currentSize
                        || size < currentSize))
                {
                    caps.Add(prefix + "|size|" + size.ToString(CultureInfo.InvariantCulture));
                }
                if (Rule(game, prefix, "_age_cleanup", "_max_age_days") is { } days
                    && (already is null
                        || Rule(already, prefix, "_age_cleanup", "_max_age_days") is not { } currentDays
                        || days < currentDays))
                {
                    caps.Add(prefix + "|age|" + days.ToString(CultureInfo.InvariantCulture));
                }
            }
            // The shared cap is always reported under the replay prefix.
            if (Rule(game, "shared", "_cleanup", "_limit_mb") is { } limit
                && (already is null
                    || Rule(already, "shared", "_cleanup", "_limit_mb") is not { } current
                    || limit < current))
            {
                caps.Add("replay|shared|" + limit.ToString(CultureInfo.InvariantCulture));
            }
            // Games with nothing tighter to offer are left out, so the list holds only real
            // changes.
            if (caps.Count > 0)
            {
                changes.Add((game, caps));
            }
        }
        return changes;
    }

    /// <summary>The cap a game's own file sets on <c>storage.&lt;kind&gt;&lt;amount&gt;</c>, for
    /// one whose <c>&lt;on&gt;</c> switch is on too: a switch alone caps nothing.</summary>
    private static long? Rule(GameOwnSettings game, string kind, string on, string amount)
    {
        // The switch is read without case and with spaces trimmed, and only true, yes, 1 or on
        // turn it on.
        if (!game.Overrides.TryGetValue("storage." + kind + on, out var switches)
            || switches.Trim().ToLowerInvariant() is not "true" and not "yes" and not "1" and not "on")
        {
            return null;
        }
        // A missing, unparsable, zero or negative amount reads as no cap.
        return game.Overrides.TryGetValue("storage." + kind + amount, out var value)
            && long.TryParse(value.Trim(), System.Globalization.NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var number) && number > 0
            ? number : null;
    }

    public static List<GameOwnSettings> Parse(string text)
    {
        var list = new List<GameOwnSettings>();
        GameOwnSettings? current = null;
        // A leading byte order mark is dropped so it does not stick to the first key.
        foreach (var raw in text.TrimStart('\uFEFF').Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (GameListModel.IsOverride(line, out var name, out var value))
            {
                // Option lines before any key line, or under a key that was not taken, are
                // ignored.
                if (current == null)
                {
                    continue;
                }
                if (name == "game.folder")
                {
                    current.Folder = value;
                }
                else if (name == "game.record_session")
                {
                    current.RecordSession = value.ToLowerInvariant() is "true" or "yes" or "1" or "on";
                }
                else if (name == "game.screenshots_only")
                {
                    current.ScreenshotsOnly = value.ToLowerInvariant() is "true" or "yes" or "1" or "on";
                }
                else if (!name.StartsWith("game.", StringComparison.Ordinal))
                {
                    current.Overrides[name] = value;
                }
                continue;
            }
            line = line.Trim();
            // Hash and semicolon lines are comments.
            if (line.Length == 0 || line[0] is '#' or ';')
            {
                continue;
            }
            var colon = line.IndexOf(':');
            var key = (colon < 0 ? line : line[..colon]).Trim().ToLowerInvariant();
            // A key line with no colon gets an empty value, which skips it below unless it is a
            // desktop.
            var text_ = colon < 0 ? "" : Unquote(line[(colon + 1)..].Trim());
            var row = new GameOwnSettings();
            switch (key)
            {
                case "folder":
                    row.ByFolder = true;
                    row.Value = text_;
                    break;
                case "path":
                case "exe":
                    row.Value = text_;
                    break;
                case "window":
                case "title":
                    row.Kind = TargetKind.WindowSubstring;
                    row.Value = text_;
                    break;
                case "exact":
                    row.Kind = TargetKind.WindowExact;
                    row.Value = text_;
                    break;
                case "desktop" or "display" or "monitor":
                    // A desktop target, named by index or by its text.
                    row.Kind = TargetKind.Desktop;
                    // Only plain digits make an index; anything else, signs and spaces included,
                    // is kept as text.
                    if (uint.TryParse(text_, System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out var index))
                    {
                        row.MonitorIndex = index;
                    }
                    else
                    {
                        row.MonitorText = text_;
                    }
                    break;
                default:
                    // An unknown key also ends the block above it, so its options are not added to
                    // the previous game.
                    current = null;
                    continue;
            }
            // A desktop key may stand with no value; any other key needs one.
            if (row.Value.Length == 0 && row.Kind != TargetKind.Desktop)
            {
                current = null;
                continue;
            }
            // A game named twice is one game: a second block adds to the first
            // rather than replacing it.
            current = list.FirstOrDefault(row.SameKey);
            if (current == null)
            {
                list.Add(row);
                current = row;
            }
        }
        return list;
    }

    /// <summary>
    /// An empty string matches nothing, not even another empty one, so games with no folder never
    /// match by folder.
    /// </summary>
    private static bool Same(string a, string b) =>
        a.Length > 0 && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Strips one pair of matching double or single quotes around a value.
    /// </summary>
    private static string Unquote(string text) =>
        text.Length >= 2
            && (text[0] == '"' && text[^1] == '"' || text[0] == '\'' && text[^1] == '\'')
            ? text[1..^1]
            : text;
}
