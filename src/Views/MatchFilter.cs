using System;
using System.Collections.Generic;
using System.Linq;

namespace Garmeza.Gui.Views;

/// <summary>
/// Filters a pile of matches by a few dials: win or loss, and per game the
/// mode, the character or hero, and the map. Each dial holds the values that
/// are switched on; a match passes when it has one of them on every dial
/// that is up. A dial whose matches are all the same is not offered.
/// </summary>
public sealed class MatchFilter
{
    /// <summary>One dial: its key, its title, the values it offers and how a match reads on it.</summary>
    public sealed record Kind(
        string Key,
        string Title,
        IReadOnlyList<Value> Values,
        Func<Settings.MatchSummary, string?> Of
    );

    /// <summary>One of a <see cref="Kind"/>: what it is called, what it is keyed by, and how many.</summary>
    public sealed record Value(
        string Key,
        string Label,
        Settings.MatchPlayer? Face,
        int Count,
        bool Hero = false
    );

    /// <summary>
    /// Switched-on values per dial key, both compared ordinally.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _on = new(StringComparer.Ordinal);

    /// <summary>How many values are switched on across all dials.</summary>
    public int Count => _on.Values.Sum(one => one.Count);

    /// <summary>How many values are switched on for one dial.</summary>
    public int CountOf(string kind) => _on.TryGetValue(kind, out var one) ? one.Count : 0;

    /// <summary>True when the value is switched on for this dial.</summary>
    public bool IsOn(string kind, string value) => _on.TryGetValue(kind, out var one) && one.Contains(value);

    /// <summary>Puts something on a dial if it is not there and takes it off if it is.</summary>
    public void Flip(string kind, string value)
    {
        if (!_on.TryGetValue(kind, out var one))
        {
            _on[kind] = one = new HashSet<string>(StringComparer.Ordinal);
        }

        // Remove returns false when the value was not on, so one call both tests and takes it off;
        // only then is it added.
        if (!one.Remove(value))
        {
            one.Add(value);
        }

        // Dropping the emptied set keeps the rule that a dial present in _on is up; Lets skips
        // only absent dials, so an empty set left here would fail every match.
        if (one.Count == 0)
        {
            _on.Remove(kind);
        }
    }

    /// <summary>Takes every dial down.</summary>
    public void Clear() => _on.Clear();

    /// <summary>
    /// Throws away whatever is on for a dial or a value that is no longer offered.
    /// </summary>
    public void Keep(IReadOnlyList<Kind> kinds)
    {
        // The keys are copied first because the loop removes entries from _on, and changing a
        // dictionary while enumerating it throws.
        foreach (var kind in _on.Keys.ToList())
        {
            var offered = kinds.FirstOrDefault(one => one.Key == kind);
            if (offered is null)
            {
                _on.Remove(kind);
                continue;
            }

            // A dial left with nothing on is dropped, so _on only ever holds dials that are up,
            // the same rule Flip keeps.
            _on[kind].RemoveWhere(value => offered.Values.All(one => one.Key != value));
            if (_on[kind].Count == 0)
            {
                _on.Remove(kind);
            }
        }
    }

    /// <summary>True when the match should answer what you want it to be,
    /// on every dial that is up. On one of them we do not know means no.</summary>
    public bool Lets(Settings.MatchSummary match, IReadOnlyList<Kind> kinds)
    {
        foreach (var kind in kinds)
        {
            // A dial with nothing on does not restrict, so a match passes it whatever it reads
            // there.
            if (!_on.TryGetValue(kind.Key, out var one))
            {
                continue;
            }

            var value = kind.Of(match);
            // A match with no reading on a dial that is up is turned away, even though it could
            // match no value.
            if (value is null || !one.Contains(value))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The dials the pile offers and what is on each one, in the order they
    /// read the best. No dial for what is the same on all of it, and none
    /// under two things to be.
    /// </summary>
    public static IReadOnlyList<Kind> KindsOf(IEnumerable<Settings.MatchSummary> matches)
    {
        var all = matches.ToList();
        var kinds = new List<Kind>();
        // With fewer than two matches nothing can differ, so no dial is offered.
        if (all.Count < 2)
        {
            return kinds;
        }

        Add(
            kinds,
            all,
            "result",
            "Result",
            match =>
                GamesParts.Went(match) is "win" or "loss" ? GamesParts.Went(match) : null,
            key =>
                Settings.Language.Of(key == "win" ? "Wins" : "Losses"),
            null,
            Order.Fixed
        );

        // The game is read from the first match only; the rest are taken to be the same game.
        var game = all[0].Game;
        if (game == "lol")
        {
            Add(kinds, all, "mode", "Mode", MatchPanel.LeagueMode, key => key, null, Order.Most);

            var played = new Dictionary<string, Settings.MatchPlayer>(StringComparer.Ordinal);
            foreach (var dot in all)
            {
                if (dot.Me is { } me && me.Key is { Length: > 0 })
                {
                    // The first match seen for a key gives its player, and later ones are ignored.
                    // Every key the dial counts comes from a non-empty Me.Key, so the played[key]
                    // lookups below always find it.
                    played.TryAdd(me.Key!, me);
                }
            }

            Add(
                kinds,
                all,
                "champion",
                "Champion",
                match =>
                    match.Me?.Key is { Length: > 0 } key ? key : null,
                key =>
                    played[key].Champion is { Length: > 0 } name ? name : key,
                key =>
                    played[key],
                Order.Name
            );
        }
        else if (game == "dota")
        {
            var played = new Dictionary<string, Settings.MatchPlayer>(StringComparer.Ordinal);
            foreach (var end in all)
            {
                if (end.Me is { } me && me.Key is { Length: > 0 })
                {
                    played.TryAdd(me.Key!, me);
                }
            }

            Add(
                kinds,
                all,
                "hero",
                "Hero",
                match =>
                    match.Me?.Key is { Length: > 0 } key ? key : null,
                key =>
                    played[key].Champion is { Length: > 0 } name ? name : key,
                key =>
                    played[key],
                Order.Name,
                true
            );
        }
        else if (game == "deadlock")
        {
            Add(
                kinds,
                all,
                "mode",
                "Mode",
                match =>
                    MatchPanel.DeadlockMode(match.Mode) is { Length: > 0 } mode ? mode : null,
                key => key,
                null,
                Order.Most
            );

            // Unlike the other hero dial, this one is keyed by the Champion name rather than
            // Me.Key.
            Add(
                kinds,
                all,
                "hero",
                "Hero",
                match =>
                    match.Me?.Champion is { Length: > 0 } hero ? hero : null,
                key => key,
                null,
                Order.Name
            );
        }
        else if (game == "cs2")
        {
            Add(
                kinds,
                all,
                "mode",
                "Mode",
                match =>
                    MatchPanel.Mode(match.Mode) is { Length: > 0 } mode ? mode : null,
                key => key,
                null,
                Order.Most
            );
            Add(
                kinds,
                all,
                "map",
                "Map",
                match =>
                    match.Map.Length > 0 ? MatchChip.MapName(match.Map) : null,
                key => key,
                null,
                Order.Name
            );
        }
        else if (game == "rl")
        {
            Add(
                kinds,
                all,
                "mode",
                "Mode",
                match =>
                    MatchPanel.Playlist(match.Mode) is { Length: > 0 } mode ? mode : null,
                key => key,
                null,
                Order.Most
            );
            Add(
                kinds,
                all,
                "map",
                "Map",
                match =>
                    match.Map.Length > 0 ? MatchChip.ArenaName(match.Map) : null,
                key => key,
                null,
                Order.Name
            );
        }

        return kinds;
    }

    private static void Add(
        List<Kind> kinds,
        List<Settings.MatchSummary> all,
        string key,
        string title,
        Func<Settings.MatchSummary, string?> of,
        Func<string, string> label,
        Func<string, Settings.MatchPlayer?>? face,
        Order order,
        bool hero = false
    )
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var match in all)
        {
            // Null and empty readings are not counted and never become values.
            if (of(match) is { Length: > 0 } value)
            {
                counts[value] = counts.GetValueOrDefault(value) + 1;
            }
        }

        // One value or none means every match reads the same or has no reading, so the dial is not
        // offered.
        if (counts.Count < 2)
        {
            return;
        }

        var values = counts.Select(one =>
                new Value(one.Key, label(one.Key), face?.Invoke(one.Key), one.Value, hero)
            )
            .ToList();
        values = order switch
        {
            Order.Fixed => values.OrderBy(one => one.Key != "win").ToList(),
            Order.Most => values
                .OrderByDescending(one => one.Count)
                .ThenBy(one => one.Label, StringComparer.Create(System.Globalization.CultureInfo.CurrentCulture, true))
                .ToList(),
            _ => values.OrderBy(one => one.Label, StringComparer.Create(System.Globalization.CultureInfo.CurrentCulture, true)).ToList(),
        };
        kinds.Add(new Kind(key, title, values, of));
    }

    private enum Order
    {
        Fixed,

        Most,

        Name,
    }
}
