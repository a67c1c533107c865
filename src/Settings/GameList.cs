using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Views;

namespace Garmeza.Gui.Settings;

/// <summary>
/// One row in the program's Games list, one line of a [games] section: what it matches on
/// (an executable path, a window title, any game, or a desktop monitor), whether it is
/// switched on, whether it records the whole session, and the game's own settings.
/// </summary>
public sealed class GameListEntry
{
    public TargetKind Kind { get; set; }

    public string Value { get; set; } = "";

    /// <summary>The monitor a <see cref="TargetKind.Desktop"/> entry records, as Windows numbers
    /// it. 0 is the primary or, with <see cref="MonitorText"/> set, the monitor named there.
    /// Setting an index clears <see cref="MonitorText"/>, which holds a GDI device name ("\\.\DISPLAY2").</summary>
    private uint _monitorIndex;
    public uint MonitorIndex
    {
        get => _monitorIndex;
        set
        {
            // Any index, 0 included, drops a device name, so Choose and Parse set MonitorText
            // after the index and never before.
            _monitorIndex = value;
            MonitorText = "";
        }
    }

    /// <summary>The device name of the monitor this desktop source records, or empty.</summary>
    public string MonitorText { get; set; } = "";

    /// <summary>True when this desktop source records the given display: the one named by
    /// MonitorText when there is one, else the monitor numbered MonitorIndex, else the primary.</summary>
    public bool Captures(DisplayInfo display)
    {
        // A device name outranks the index: Choose writes index 0 next to it, so testing the index
        // first would match the primary instead.
        if (MonitorText.Length > 0)
        {
            return SameDevice(MonitorText, display.DeviceName);
        }
        return MonitorIndex == 0 ? display.IsPrimary : display.Index == MonitorIndex;
    }

    /// <summary>Name the entry after one specific monitor, which is how a desktop source comes about.</summary>
    public void Choose(DisplayInfo display)
    {
        // An empty device name falls back to the index, which keeps the Desktop line readable as
        // "desktop:2" and not "desktop:".
        if (display.DeviceName.Length > 0)
        {
            MonitorIndex = 0;
            MonitorText = display.DeviceName;
        }
        else
        {
            MonitorIndex = display.Index;
        }
    }

    /// <summary>The number shown for the monitor this desktop source records: the index plus one,
    /// or the number in a DISPLAYn device name. 0 when the device name holds no number.</summary>
    public uint DisplayNumber
    {
        get
        {
            if (MonitorText.Length == 0)
            {
                return MonitorIndex + 1;
            }
            // "\\.\DISPLAY3" and "DISPLAY3" both read as 3; a name such as "\\.\DISPLAY" or
            // "HDMI-1" has no number and gives 0.
            string name = MonitorText.StartsWith(@"\\.\", StringComparison.Ordinal)
                ? MonitorText[4..] : MonitorText;
            return name.StartsWith("DISPLAY", StringComparison.OrdinalIgnoreCase)
                && uint.TryParse(name[7..], NumberStyles.Integer, CultureInfo.InvariantCulture, out uint number)
                ? number : 0;
        }
    }

    private static bool SameDevice(string a, string b)
    {
        static string Bare(string name) => name.StartsWith(@"\\.\", StringComparison.Ordinal)
            ? name[4..] : name;
        // An empty display name never matches, so a display that reports no device name cannot
        // match a named source.
        return b.Length > 0 && string.Equals(Bare(a), Bare(b), StringComparison.OrdinalIgnoreCase);
    }

    public bool Enabled { get; set; } = true;

    public bool RecordSession { get; set; }

    /// <summary>Match the window title case-sensitively.</summary>
    public bool MatchCase { get; set; }

    public Dictionary<string, string> Overrides { get; } =
        new(StringComparer.Ordinal);

    public GameListEntry Copy()
    {
        // MonitorIndex is set before MonitorText here, since setting the index clears the text;
        // the other order would lose the device name.
        GameListEntry copy = new()
        {
            Kind = Kind,
            Value = Value,
            MonitorIndex = MonitorIndex,
            MonitorText = MonitorText,
            Enabled = Enabled,
            RecordSession = RecordSession,
            MatchCase = MatchCase
        };
        // Overrides is read-only and made fresh for each instance, so the pairs are copied one by
        // one and the copy shares no dictionary with this entry.
        foreach ((string key, string value) in Overrides)
        {
            copy.Overrides[key] = value;
        }
        return copy;
    }

    /// <summary>True when the daemon would read this entry the way this copy does.</summary>
    public bool SameAs(GameListEntry other) =>
        Kind == other.Kind
        && Value == other.Value
        && MonitorIndex == other.MonitorIndex
        && MonitorText == other.MonitorText
        && Enabled == other.Enabled
        && RecordSession == other.RecordSession
        && MatchCase == other.MatchCase
        && Overrides.Count == other.Overrides.Count
        && Overrides.All(pair => other.Overrides.TryGetValue(pair.Key, out string? value) && value == pair.Value);

    public string ToLine()
    {
        // "!" in front of the line is how a switched-off rule is written, and Parse reads it back
        // as Enabled = false.
        string prefix = Enabled ? "" : "!";
        return Kind switch
        {
            TargetKind.AnyGame => prefix + "any-game",
            // A monitor is named by its device name when there is one, else by its index;
            // a bare "desktop" is the primary.
            TargetKind.Desktop => prefix + (MonitorText.Length > 0 ? $"desktop:{MonitorText}"
                : MonitorIndex == 0 ? "desktop"
                : $"desktop:{MonitorIndex.ToString(CultureInfo.InvariantCulture)}"),
            TargetKind.WindowExact => prefix + $"exact:{Value}",
            TargetKind.ExecutablePath => prefix + $"path:\"{Value}\"",
            _ => prefix + $"window:{Value}",
        };
    }
}

/// <summary>The program's list of things to record, as the GUI edits it: one ordered list of
/// matching rules, plus the things never to record, held apart as a list of their own.
/// Both are written back into one [games] section by <see cref="Payload"/>.
///
/// Both row lists are also kept as last sent, so an edit made since reads as a difference.</summary>
public sealed partial class GameListModel
{
    /// <summary>Every edit to what is listed or what rules hold, for the title and the footer's dot.</summary>
    public event Action? Changed;
    /// <summary>What the last send or the loaded text holds, which the rows are compared to.</summary>
    private List<GameListEntry> _saved = new();
    private List<GameListEntry> _savedExclusions = new();

    /// <summary>The matching rules, kept top to bottom in the order they are tested.</summary>
    public ObservableCollection<GameListEntry> Entries { get; } = new();

    /// <summary>The things never to record. They stay out of <see cref="Entries"/> because they
    /// are a different kind of list and are written to the section apart.</summary>
    public ObservableCollection<GameListEntry> Exclusions { get; } = new();

    /// <summary>The settings of each rule.</summary>
    public GameSettingsModel Games { get; } = new();

    public GameListModel() => Games.Changed += () => Changed?.Invoke();

    public void Load(string text)
    {
        // Parse hands back fresh lists that are kept as the saved state, and the rows get copies,
        // so editing a row never changes what it is compared against.
        _saved = Parse(text, out _savedExclusions);
        Entries.Clear();
        foreach (GameListEntry entry in _saved)
        {
            Entries.Add(entry.Copy());
        }
        Exclusions.Clear();
        foreach (GameListEntry entry in _savedExclusions)
        {
            Exclusions.Add(entry.Copy());
        }
        // There is always an Any-game rule; put a switched-off one back without saving it.
        if (!Entries.Any(entry => entry.Kind == TargetKind.AnyGame))
        {
            Entries.Add(new GameListEntry { Kind = TargetKind.AnyGame, Enabled = false });
        }
        // A switched-off rule for a program or a window becomes a "never record this" rule.
        foreach (GameListEntry off in Entries.Where(entry => !entry.Enabled
            && entry.Kind is TargetKind.ExecutablePath or TargetKind.WindowExact or TargetKind.WindowSubstring).ToList())
        {
            Entries.Remove(off);
            // A switched-off rule whose target is already excluded is only removed, so the same
            // target is not listed twice.
            if (!Exclusions.Any(rule => rule.Enabled && rule.Kind == off.Kind
                && string.Equals(rule.Value, off.Value, StringComparison.OrdinalIgnoreCase)))
            {
                // The exclusion is made switched on. Enabled defaults to true, and switched-off
                // exclusions are dropped just below.
                Exclusions.Add(new GameListEntry { Kind = off.Kind, Value = off.Value, MatchCase = off.MatchCase });
            }
        }
        // Switched-off exclusions are dropped.
        foreach (GameListEntry back in Exclusions.Where(rule => !rule.Enabled).ToList())
        {
            Exclusions.Remove(back);
        }
        Changed?.Invoke();
    }

    public bool IsDirty => ListDirty || Games.IsDirty;

    /// <summary>The rules and the things never to record, which is what apply sends; the game
    /// settings have the Settings footer's own apply.</summary>
    public bool ListDirty =>
        Entries.Count != _saved.Count || Exclusions.Count != _savedExclusions.Count
        || Entries.Where((entry, i) => !entry.SameAs(_saved[i])).Any()
        || Exclusions.Where((rule, i) => !rule.SameAs(_savedExclusions[i])).Any();

    /// <summary>Reorder the matching rules: a drag across the row, or one step up or down.</summary>
    public void Move(int from, int to)
    {
        if (from < 0 || from >= Entries.Count || to < 0 || to >= Entries.Count || from == to)
        {
            return;
        }
        Entries.Move(from, to);
        Changed?.Invoke();
    }

    /// <summary>Add a rule at the top of the order. A desktop source sits under Any-game instead:
    /// the title rules are what records a running game, while the desktop is only the fallback for
    /// while none of them matches, so it has to be tested after them and not before.</summary>
    public void Add(GameListEntry entry)
    {
        if (entry.Kind == TargetKind.Desktop)
        {
            // With no Any-game rule the desktop source goes to the end. Otherwise it goes directly
            // below Any-game.
            int standing = Entries.ToList().FindIndex(listed => listed.Kind == TargetKind.AnyGame);
            Entries.Insert(standing < 0 ? Entries.Count : standing + 1, entry);
        }
        else
        {
            Entries.Insert(0, entry);
            // Recording a target takes it off the list of things never to record.
            foreach (GameListEntry rule in Exclusions.Where(rule =>
                rule.Kind == entry.Kind && string.Equals(rule.Value, entry.Value, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                Exclusions.Remove(rule);
            }
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Insert a rule just above the Any-game entry, or at the end when there is none.
    /// </summary>
    public void AddAboveAnyGame(GameListEntry entry)
    {
        int i = 0;
        while (i < Entries.Count && Entries[i].Kind != TargetKind.AnyGame)
        {
            i++;
        }
        Entries.Insert(i, entry);
        Changed?.Invoke();
    }

    /// <summary>The first matching rule that names a target.</summary>
    public GameListEntry? EntryFor(string game, string program) =>
        Entries.FirstOrDefault(entry => Names(entry, game, program));

    /// <summary>The first matching rule that names a game, by its title alone.</summary>
    public GameListEntry? EntryFor(string game) => EntryFor(game, null!);

    /// <summary>The switched-on "never record this" rule a game's title matches.</summary>
    public GameListEntry? ExclusionFor(string game) => ExclusionFor(game, null!);

    /// <summary>The switched-on "never record this" rule a target matches. A switched-off rule is nothing.</summary>
    public GameListEntry? ExclusionFor(string game, string program) =>
        Exclusions.FirstOrDefault(rule => rule.Enabled && Names(rule, game, program));

    /// <summary>Whether a rule is about this game or its program: an executable by path, a title
    /// by its folded form, exactly or as a part of it.</summary>
    internal static bool Names(GameListEntry entry, string game, string program)
    {
        static StringComparison Case(GameListEntry rule) =>
            rule.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        // The game title and the rule's value are both folded, so comparisons happen between
        // folded forms.
        string title = LibraryView.Foldered(game);
        return entry.Kind switch
        {
            TargetKind.ExecutablePath => program is not null
                && string.Equals(entry.Value, program, StringComparison.OrdinalIgnoreCase),
            TargetKind.WindowExact => entry.Value.Length > 0
                && string.Equals(LibraryView.Foldered(entry.Value), title, Case(entry)),
            TargetKind.WindowSubstring => LibraryView.Foldered(entry.Value) is { Length: > 0 } needle
                && title.Contains(needle, Case(entry)),
            _ => false,
        };
    }

    /// <summary>How a game is recorded: by a switched-on rule of its own, not at all because it is
    /// excluded or has a switched-off rule, or else by Any-game when that is switched on.</summary>
    public GameRecorded RecordedHow(string game, string program)
    {
        // A switched-on own rule wins over an exclusion. After that, an exclusion or a
        // switched-off own rule wins over Any-game.
        if (!Entries.Any(entry => entry.Enabled && Names(entry, game, program)))
        {
            if (ExclusionFor(game, program) is null && !Entries.Any(entry =>
                entry is { Enabled: false, Kind: TargetKind.ExecutablePath or TargetKind.WindowExact or TargetKind.WindowSubstring }
                && Names(entry, game, program)))
            {
                return Entries.Any(entry => entry.Kind == TargetKind.AnyGame && entry.Enabled)
                    ? GameRecorded.AnyGame : GameRecorded.Off;
            }
            return GameRecorded.Excluded;
        }
        return GameRecorded.OwnEntry;
    }

    /// <summary>Drop a rule. The Any-game rule stays.</summary>
    public void Remove(GameListEntry entry)
    {
        // Entries.Remove returns false for a row that is not listed, and then no change is
        // announced.
        if (entry.Kind != TargetKind.AnyGame && Entries.Remove(entry))
        {
            Changed?.Invoke();
        }
    }

    /// <summary>Tell the screen a rule changed outside the list itself.</summary>
    public void Touch() => Changed?.Invoke();

    /// <summary>Copies of what is being sent, to be handed to <see cref="Commit"/> once it went through:
    /// the rules, then the things never to record.</summary>
    public (List<GameListEntry> Rules, List<GameListEntry> Exclusions) Snapshot() =>
        (Entries.Select(entry => entry.Copy()).ToList(), Exclusions.Select(rule => rule.Copy()).ToList());

    public void Commit((List<GameListEntry> Rules, List<GameListEntry> Exclusions) sent)
    {
        // This takes the lists as they were when they were sent, not the current rows, so edits
        // made while the send was in flight still count as changes.
        _saved = sent.Rules;
        _savedExclusions = sent.Exclusions;
        Changed?.Invoke();
    }

    /// <summary>The [games] section text: rules first, each with its own settings beneath it,
    /// then the things never to record.</summary>
    public string Payload()
    {
        StringBuilder text = new();
        foreach (GameListEntry entry in Entries)
        {
            // A program or window rule with an empty value is skipped, because Parse would drop it
            // when reading the file back.
            if (entry.Value.Length == 0 && entry.Kind is not TargetKind.Desktop and not TargetKind.AnyGame)
            {
                continue;
            }
            text.Append(entry.ToLine()).Append('\n');
            if (entry.RecordSession)
            {
                text.Append("    entry.record_session = true\n");
            }
            // Case matching is written for paths and exact titles only.
            if (entry.MatchCase && entry.Kind is TargetKind.ExecutablePath or TargetKind.WindowExact)
            {
                text.Append("    entry.match_case = true\n");
            }
            // Keys are sorted ordinally so the same settings always produce the same text.
            foreach (string key in entry.Overrides.Keys.OrderBy(key => key, StringComparer.Ordinal))
            {
                text.Append("    ").Append(key).Append(" = ").Append(entry.Overrides[key]).Append('\n');
            }
        }
        foreach (GameListEntry entry in Exclusions)
        {
            if (entry.Value.Length == 0)
            {
                continue;
            }
            string on = entry.ToLine();
            text.Append(entry.Enabled ? "" : "!").Append("except ")
                .Append(on.StartsWith('!') ? on[1..] : on).Append('\n');
            if (entry.MatchCase && entry.Kind is TargetKind.ExecutablePath or TargetKind.WindowExact)
            {
                text.Append("    entry.match_case = true\n");
            }
        }
        return text.ToString();
    }

    /// <summary>Read a [games] section into the ordered list of rules it holds, with each rule's
    /// own settings beneath it, and the "except" lines into <paramref name="exclusions"/>. A section
    /// with no rules starts from Any-game and a switched-off desktop source.</summary>
    public static List<GameListEntry> Parse(string text, out List<GameListEntry> exclusions)
    {
        List<GameListEntry> entries = new();
        exclusions = new();
        GameListEntry? current = null;
        foreach (string raw in text.Split('\n'))
        {
            // The override test runs on the raw line, before trimming, because the indentation is
            // what marks a setting line.
            if (IsOverride(raw, out string key, out string value))
            {
                // Indented settings after an entry are that entry's own overrides.
                if (current is not null)
                {
                    if (key == "entry.record_session")
                    {
                        current.RecordSession = IsTrue(value);
                        continue;
                    }
                    if (key == "entry.match_case")
                    {
                        current.MatchCase = IsTrue(value);
                        continue;
                    }
                    current.Overrides[key] = value;
                }
                continue;
            }
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#' || line[0] == ';')
            {
                continue;
            }
            GameListEntry entry = new();
            if (line[0] == '!')
            {
                entry.Enabled = false;
                line = line[1..].Trim();
                if (line.Length == 0)
                {
                    continue;
                }
            }
            // A "never record this" rule, read like any other rule and kept on its own list.
            bool excluded = false;
            // "except" needs a space, a tab or a colon after it, so a bare title such as
            // "exceptional" stays a window rule.
            if (line.Length > 6 && line.StartsWith("except", StringComparison.OrdinalIgnoreCase)
                && line[6] is ' ' or '\t' or ':')
            {
                excluded = true;
                line = line[7..].Trim();
                if (line.Length == 0)
                {
                    continue;
                }
            }
            // A kind written out before a colon ("window: Some Game"), or a bare name.
            int colon = line.IndexOf(':');
            // Only the first colon splits the kind from the value, so "window: A: B" looks for "A:
            // B".
            string head = (colon < 0 ? line : line[..colon]).Trim().ToLowerInvariant();
            // A bare path is still a path rather than a window named after one.
            string rest = colon < 0 ? "" : Unquote(line[(colon + 1)..].Trim());
            string bare = Unquote(line);
            // This check comes before the kind is chosen, because a drive path like "C:\x.exe"
            // would otherwise be split at the drive colon into a kind of "c".
            if (LooksLikePath(bare))
            {
                head = "path";
                rest = bare;
            }
            switch (head)
            {
                case "any-game" or "anygame" or "game":
                    entry.Kind = TargetKind.AnyGame;
                    break;
                case "desktop" or "display" or "monitor":
                    entry.Kind = TargetKind.Desktop;
                    // A number is the monitor's index; anything else is its device name.
                    if (uint.TryParse(rest, NumberStyles.None, CultureInfo.InvariantCulture, out uint number))
                    {
                        entry.MonitorIndex = number;
                    }
                    else
                    {
                        entry.MonitorText = rest;
                    }
                    break;
                case "exact":
                    entry.Kind = TargetKind.WindowExact;
                    entry.Value = rest;
                    break;
                case "path" or "exe":
                    entry.Kind = TargetKind.ExecutablePath;
                    entry.Value = rest;
                    break;
                case "title" or "window":
                    entry.Kind = TargetKind.WindowSubstring;
                    entry.Value = rest;
                    break;
                default:
                    entry.Kind = TargetKind.WindowSubstring;
                    // A bare line keeps its own text verbatim.
                    entry.Value = line;
                    break;
            }
            if (entry.Value.Length == 0 && entry.Kind is not TargetKind.Desktop and not TargetKind.AnyGame)
            {
                continue;
            }
            if (excluded)
            {
                // A source with nothing of its own to look for has nothing to hide either.
                if (entry.Kind is not TargetKind.Desktop and not TargetKind.AnyGame)
                {
                    exclusions.Add(entry);
                    // Setting lines after an except line belong to that exclusion, so its
                    // entry.match_case is read back.
                    current = entry;
                }
                continue;
            }
            entries.Add(entry);
            current = entry;
        }
        // The default also applies to a file that has only exclusions.
        if (entries.Count == 0)
        {
            // Nothing listed: start from Any-game, with a switched-off desktop source below it.
            entries.Add(new GameListEntry { Kind = TargetKind.AnyGame });
            entries.Add(new GameListEntry { Kind = TargetKind.Desktop, Enabled = false });
        }
        return entries;
    }

    /// <summary>Put back a name a file wrote inside double quotes, which keep it whole where an
    /// apostrophe or a colon inside one would break it, or single quotes, which set one off the
    /// same way.</summary>
    private static string Unquote(string text) =>
        text.Length >= 2
        && ((text[0] == '"' && text[^1] == '"') || (text[0] == '\'' && text[^1] == '\''))
        ? text[1..^1] : text;

    /// <summary>A bare rule that names an executable: a drive letter followed by ":\" or ":/",
    /// or a network path starting with two backslashes.</summary>
    private static bool LooksLikePath(string text) =>
        text.Length >= 3 && char.IsAsciiLetter(text[0]) && text[1] == ':' && (text[2] == '/' || text[2] == '\\')
        || text.StartsWith(@"\\", StringComparison.Ordinal);

    /// <summary>An indented <c>key = value</c> line: a setting of the rule above it. Blank,
    /// comment and unindented lines are not.</summary>
    internal static bool IsOverride(string raw, out string key, out string value)
    {
        key = value = "";
        string line = raw.TrimEnd('\r');
        if (line.Length == 0 || line[0] is not (' ' or '\t'))
        {
            return false;
        }
        line = line.Trim();
        int equals = line.IndexOf('=');
        if (equals <= 0 || line[0] is '#' or ';')
        {
            return false;
        }
        key = line[..equals].Trim();
        value = line[(equals + 1)..].Trim();
        return key.Length > 0;
    }

    private static bool IsTrue(string value)
    {
        string lower = value.ToLowerInvariant();
        return lower is "true" or "yes" or "1" or "on";
    }
}
