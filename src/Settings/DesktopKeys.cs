using System.IO;

namespace Garmeza.Gui.Settings;

using System;
using System.Collections.Generic;
using System.Linq;
using Garmeza.Gui.Ipc;

/// <summary>
/// The answer the desktop gave about global hotkeys: Way is how keys are taken ("none" means
/// nothing takes a press), Keys maps an action id to its single accelerator.
/// </summary>
public sealed record DesktopKeys(string Way, bool Configure, IReadOnlyDictionary<string, string> Keys)
{
    // Both default to false so a payload from a garmeza that predates
    // them leaves the editor exactly as it was: still capturing the
    // portal's accelerators, still refusing to pick a device for them.
    public bool Edit { get; init; }
    public bool Asks { get; init; }

    // The portal will change an accelerator if the user says so when
    // asked. The false default keeps a payload that predates it
    // changing nothing.
    public bool Changing { get; init; }

    // Whether the editor may set keys itself: either Edit or Asks.
    public bool Sets => Edit || Asks;

    // Per action: the keys that chord for it, in the order the chord
    // has to be pressed. An action missing here is one a single
    // `accelerator` holds by itself.
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Held { get; init; } =
        new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);

    /// <summary>
    /// Reads "name=value" lines; lines without '=' or starting with it are skipped, and a later
    /// line for the same name overwrites an earlier one. Flags are true only for the exact text
    /// "true". Returns null when no non-empty "way" line arrives.
    /// </summary>
    public static DesktopKeys? Parse(string payload)
    {
        var way        = "";
        var configure  = false;
        var edit       = false;
        var asks       = false;
        var changing   = false;
        var keys       = new Dictionary<string, string>(StringComparer.Ordinal);
        var held       = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        foreach (var raw in payload.Split('\n')) {
            var line = raw.TrimEnd('\r');
            var eq   = line.IndexOf('=');
            // eq of 0 would give an empty name, so such lines are dropped with those that have no
            // '='.
            if (eq <= 0)
                continue;
            var name  = line[..eq];
            // Only the value is trimmed; the name keeps its spaces, so " way=x" lands in Keys, not
            // Way.
            var value = line[(eq + 1)..].Trim();
            switch (name) {
                case "way":       way = value; break;
                case "configure": configure = value == "true"; break;
                case "edit":      edit = value == "true"; break;
                case "asks":      asks = value == "true"; break;
                case "changing":  changing = value == "true"; break;
                default:
                    if (!name.EndsWith(".keys", StringComparison.Ordinal)) {
                        // An empty value leaves the action out rather than storing "", which
                        // KeyFor reports the same way.
                        if (value.Length > 0)
                            keys[name] = value;
                        break;
                    }
                    // A binding `accelerator` cannot hold by itself is a
                    // chord over several of the OS's keys, comma-joined in
                    // the order that chord has to be pressed.
                    var chord = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    // A ".keys" line that splits to nothing adds no chord, so the action falls
                    // back to its single key if one exists.
                    if (chord.Length > 0)
                        held[name[..^".keys".Length]] = chord;
                    break;
            }
        }
        return way.Length == 0 ? null : new(way, configure, keys) { Edit = edit, Asks = asks, Changing = changing, Held = held };
    }

    // Whether two answers say the same thing, field by field.
    public static bool Same(DesktopKeys? a, DesktopKeys? b)
    {
        // Two nulls count as the same answer; one null and one answer never do.
        if (a is null || b is null)
            return a is null && b is null;
        // Changing is compared here but not in SameFields.
        return a.Way == b.Way && a.Configure == b.Configure
            && a.Edit == b.Edit && a.Asks == b.Asks && a.Changing == b.Changing
            && a.Keys.Count == b.Keys.Count
            && a.Keys.All(pair => b.Keys.TryGetValue(pair.Key, out var v) && v == pair.Value)
            && SameHeld(a, b);
    }

    private static bool SameHeld(DesktopKeys a, DesktopKeys b)
    {
        return a.Held.Count == b.Held.Count
            && a.Held.All(pair => b.Held.TryGetValue(pair.Key, out var v) && v.SequenceEqual(pair.Value, StringComparer.Ordinal));
    }

    // Once either side has given an answer, an id it never named is one
    // that names no key, and every action holds one until it picks.
    public static bool SameFields(DesktopKeys? a, DesktopKeys? b)
    {
        // Either side unable to set keys, or absent, falls back to the strict comparison.
        if (a is null || b is null || !a.Sets || !b.Sets)
            return Same(a, b);
        // Ids held by a chord on a are skipped for single keys, since their chords are already
        // compared by SameHeld; a missing id counts as "" on both sides.
        return a.Way == b.Way && a.Configure == b.Configure && a.Edit == b.Edit && a.Asks == b.Asks && SameHeld(a, b)
            && a.Keys.Keys.Union(b.Keys.Keys).Where(id => !a.Held.ContainsKey(id))
                .All(id => a.Keys.GetValueOrDefault(id, "") == b.Keys.GetValueOrDefault(id, ""));
    }

    // What fires a Replays dotted key: the action's id, never the Dota
    // console command it would have typed.
    public IReadOnlyList<string> HeldFor(string dottedKey)
    {
        // An action with no chord gives an empty list, never null.
        return Held.TryGetValue(IdOf(dottedKey), out var chord) ? chord : [];
    }

    // A copy of this choice with one action held by a chord of its own,
    // or none; the single key for it is dropped either way, because a
    // surface that shows the chord has no second key worth showing.
    public DesktopKeys WithHeld(string id, IReadOnlyList<string> keys)
    {
        var held = new Dictionary<string, IReadOnlyList<string>>(Held, StringComparer.Ordinal);
        if (keys.Count > 0) {
            // Copied into an array so later changes to the caller's list do not reach this record.
            held[id] = keys.ToArray();
            return this with { Held = held };
        }
        held.Remove(id);
        var single = new Dictionary<string, string>(Keys, StringComparer.Ordinal);
        single.Remove(id);
        return this with { Held = held, Keys = single };
    }

    // What fires a Replays dotted key ("hotkeys.hud"), "" when the desktop
    // did not answer for it.
    public string KeyFor(string dottedKey)
    {
        return Keys.TryGetValue(IdOf(dottedKey), out var accelerator) ? accelerator : "";
    }

    // Nothing takes a press, so no row can.
    public bool None => Way == "none";

    /// <summary>
    /// "hotkeys.hud" gives "hud"; a key without the prefix is returned unchanged.
    /// </summary>
    public static string IdOf(string dottedKey)
    {
        return dottedKey.StartsWith("hotkeys.", StringComparison.Ordinal) ? dottedKey["hotkeys.".Length..] : dottedKey;
    }

    // Push-to-talk is not run through a command; every other key is run
    // by `garmeza --hotkey`.
    public static bool Commandable(string dottedKey)
    {
        return IdOf(dottedKey) != "push_to_talk";
    }

    // What bound keys end up running: inside the flatpak a path on this box
    // names nothing there, so the command is the export's `flatpak run` line.
    public static string CommandFor(string dottedKey)
    {
        var app = FlatpakId;
        // The flatpak form passes the id unquoted, so it relies on ids staying shell-safe.
        return app.Length > 0
            ? $"flatpak run --command=garmeza {app} --hotkey {IdOf(dottedKey)}"
            : $"{Quoted(ProgramForTest ?? ServiceLauncher.Locate() ?? "garmeza")} --hotkey {IdOf(dottedKey)}";
    }

    // A path has to be spelled so the shell above garmeza reads it as one
    // word, which it can do unquoted only when there is nothing in it the
    // shell would split on or surround.
    private static string Quoted(string path)
    {
        // An empty path is quoted to '' so it still reads as one word. Each ' becomes '\'' :
        // close, escaped quote, reopen; e.g. a'b gives 'a'\''b'.
        return path.Length > 0 && path.All(c => char.IsAsciiLetterOrDigit(c) || c is '/' or '.' or '_' or '-' or '+' or ',')
            ? path
            : $"'{path.Replace("'", "'\\''")}'";
    }

    public static string? FlatpakIdForTest { get; }

    public static string? ProgramForTest { get; }

    // The flatpak id the desktop preferences ride on, "" outside the
    // sandbox, and "" too when the sandbox's info file is missing.
    private static string FlatpakId
    {
        get
        {
            var testId = FlatpakIdForTest;
            if (testId is not null)
                return testId;
            var id = Environment.GetEnvironmentVariable("FLATPAK_ID");
            // Both the variable and the info file must be present; either alone gives "".
            return id is { Length: > 0 } && File.Exists("/.flatpak-info") ? id : "";
        }
    }
}
