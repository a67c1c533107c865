using System;
using System.Collections.Generic;
using System.Linq;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// A match's moments as one player saw them: seen as someone else, only what involves them or names no
/// one is kept, and their side is ours when they played for the other team.
/// </summary>
public static class Perspective
{
    /// <summary>The moments as the champion <paramref name="seenBy"/> saw them; as recorded when seen as yourself.</summary>
    public static IReadOnlyList<GameEvent> Of(IReadOnlyList<GameEvent>? events, MatchSummary? match, string? seenBy)
    {
        if (events is null) return [];
        if (seenBy is null || match is null) return events;
        var seen = match.Players.FirstOrDefault(player => string.Equals(player.Champion, seenBy, StringComparison.OrdinalIgnoreCase));
        bool across = seen is not null && match.Me is { } me && seen.Team != me.Team;
        return events
            .Where(one => one.Who.Length == 0 || string.Equals(one.Who, seenBy, StringComparison.OrdinalIgnoreCase))
            .Select(one => across && one.Side != EventSide.Unknown
                ? one with { Side = one.Side == EventSide.Ours ? EventSide.Theirs : EventSide.Ours }
                : one)
            .ToList();
    }

    /// <summary>One moment of each kind there is, the first of each.</summary>
    public static IReadOnlyList<GameEvent> Kinds(IReadOnlyList<GameEvent> events)
        => events.GroupBy(one => one.Id, StringComparer.Ordinal).Select(kind => kind.First()).ToList();

    /// <summary>The moments whose kind is not hidden.</summary>
    public static IReadOnlyList<GameEvent> Hide(IReadOnlyList<GameEvent> events, IReadOnlySet<string> hidden)
        => events.Where(one => !hidden.Contains(one.Id)).ToList();

    /// <summary>Whether the moments name the players they involve, so the match can be seen as any of them.</summary>
    public static bool KnowsEveryone(IReadOnlyList<GameEvent>? events) => events?.Any(one => one.Who.Length > 0) == true;
}
