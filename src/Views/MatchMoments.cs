/*
 * Finds the other player in a kill or death event, and works out the second at which each round of
 * a Rocket League or CS2 match began. For the rounds, events that carry a round number are used
 * first, through ByNumber. If there are none, Counted lines up sorted goal or round-end times
 * against the rounds. Any round that cannot be placed stays null, and any inconsistency leaves the
 * whole array null.
 */
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public static class MatchMoments
{
    /// <summary>
    /// For "lol.kill" this returns the second '|'-separated part of Who, and for "lol.death" the
    /// first. For example, "A|B" gives "B" for a kill and "A" for a death. Any other id, an empty
    /// Who, or a Who without '|' gives "".
    /// </summary>
    public static string Other(GameEvent moment)
    {
        if (moment.Id is not ("lol.kill" or "lol.death") || moment.Who.Length == 0)
        {
            return "";
        }
        var who = moment.Who.Split('|');
        return who.Length >= 2 ? moment.Id == "lol.kill" ? who[1] : who[0] : "";
    }

    /// <summary>The other player as shown: a Riot ID ("Name#TAG") by its name alone.</summary>
    public static string Called(string other)
    {
        var hash = other.IndexOf('#');
        // Requiring hash > 0 means a string that begins with '#' is returned whole.
        return hash > 0 ? other[..hash].Trim() : other;
    }

    /// <summary>
    /// The result always has one slot per entry in match.Rounds. All slots stay null unless the
    /// match is Rocket League or the game is "cs2".
    /// </summary>
    public static double?[] Rounds(MatchSummary match, IReadOnlyList<GameEvent> events)
    {
        var found = new double?[match.Rounds.Count];
        if (found.Length == 0 || (!match.Rocket && match.Game != "cs2"))
        {
            return found;
        }
        // Sorting by Seconds lets later steps treat list order as time order.
        var numbered = events.Where(moment => moment.Round > 0 && (match.Rocket ? Goal(moment) : RoundsOwn(moment))).OrderBy(moment => moment.Seconds).ToList();
        if (numbered.Count > 0)
        {
            return ByNumber(match, events, numbered, found);
        }
        return Counted(match, events, found);
    }

    private static double?[] ByNumber(MatchSummary match, IReadOnlyList<GameEvent> events, List<GameEvent> numbered, double?[] found)
    {
        // Round numbers must never fall as time goes on. A single drop means the numbering can't
        // be used, so every slot stays null.
        for (var index = 1; index < numbered.Count; index++)
        {
            if (numbered[index].Round < numbered[index - 1].Round)
            {
                return found;
            }
        }
        // If any numbered event comes after a match end but carries a different round, the
        // numbering is rejected.
        foreach (var over in events.Where(moment => moment.Id is "cs2.match_end" or "rl.match_end"))
        {
            if (numbered.Any(moment => moment.Seconds > over.Seconds && moment.Round != over.Round))
            {
                return found;
            }
        }
        if (match.Rocket && events.Any(moment => moment.Id == "rl.match_start" && numbered[0].Seconds < moment.Seconds))
        {
            return found;
        }
        if (match.Rocket)
        {
            // This is how many goals the score has beyond the listed rounds. For example, a score
            // of 3–2 with 4 rounds gives 1, so a goal numbered 2 goes to index 1 of 0.
            var overtime = match.Ours + match.Theirs - found.Length;
            if (match.Ours < 0 || match.Theirs < 0 || overtime < 0)
            {
                return found;
            }
            foreach (var call in numbered)
            {
                var index = call.Round - 1 - overtime;
                // Events are in time order, so the earliest goal for a slot keeps it.
                if (index < 0 || index >= found.Length || found[index] != null)
                {
                    continue;
                }
                var own = call.Id != "rl.goal_against";
                // If a goal's side contradicts a round whose Ours is not -1, every placement is
                // discarded.
                if (match.Rounds[index].Ours != -1 && match.Rounds[index].Ours != (own ? 1 : 0))
                {
                    return new double?[found.Length];
                }
                found[index] = call.Seconds;
            }
            return found;
        }
        var first = numbered[0].Round;
        for (var index = 0; index < found.Length; index++)
        {
            var round = index + 1;
            if (!numbered.Any(moment => moment.Round == round))
            {
                continue;
            }
            // A round starts at its last "cs2.round_start". Failing that, it starts at the
            // previous round's last "cs2.round_end". Failing both, the first numbered round starts
            // at 0.
            var start = numbered.LastOrDefault(moment => moment.Round == round && moment.Id == "cs2.round_start");
            var previous = numbered.LastOrDefault(moment => moment.Round == round - 1 && moment.Id == "cs2.round_end");
            if (start.Id != null)
            {
                found[index] = start.Seconds;
            }
            else if (previous.Id != null)
            {
                found[index] = previous.Seconds;
            }
            else if (round == first)
            {
                found[index] = 0d;
            }
        }
        return found;
    }

    private static double?[] Counted(MatchSummary match, IReadOnlyList<GameEvent> events, double?[] found)
    {
        if (match.Rocket)
        {
            // Assists are left out. Goals are used only when there is exactly one per round, taken
            // in time order.
            var goals = events.Where(moment => Goal(moment) && moment.Id != "rl.assist").Select(moment => moment.Seconds).Order().ToList();
            if (goals.Count == found.Length)
            {
                for (var index = 0; index < found.Length; index++)
                {
                    found[index] = goals[index];
                }
            }
            return found;
        }
        var ends = events.Where(moment => moment.Id == "cs2.round_end").Select(moment => moment.Seconds).Order().ToList();
        var starts = events.Where(moment => moment.Id == "cs2.round_start").Select(moment => moment.Seconds).Order().ToList();
        var used = 0;
        // This counts the trailing rounds whose Ours is not -1. For example, outcomes
        // [-1,-1,1,0,1] give used 3 and open 2.
        while (used < found.Length && match.Rounds[^(used + 1)].Ours != -1)
        {
            used++;
        }
        var open = found.Length - used;
        // When exactly one round end is missing, the first "cs2.match_end" after the last start or
        // end is used in its place.
        if (ends.Count == used - 1)
        {
            var after = Math.Max(ends.Count > 0 ? ends[^1] : double.NegativeInfinity, starts.Count > 0 ? starts[^1] : double.NegativeInfinity);
            var ended = events.Where(moment => moment.Id == "cs2.match_end" && moment.Seconds > after).Select(moment => moment.Seconds).Order().FirstOrDefault(double.NaN);
            if (!double.IsNaN(ended))
            {
                ends.Add(ended);
            }
        }
        if (used == 0 || ends.Count != used || match.Rounds.Take(open).Any(round => round.Ours != -1))
        {
            return found;
        }
        for (var index = 0; index < used; index++)
        {
            var after = index > 0 ? ends[index - 1] : double.NegativeInfinity;
            var started = starts.LastOrDefault(at => at > after && at <= ends[index], double.NaN);
            // Each counted round starts at the last round start in the range (previous end, its
            // end]. If there is none, it starts at the previous end, or at 0 for the first round.
            // For example, ends [40,90] with starts [5,50] give 5 and 50.
            found[open + index] = double.IsNaN(started) ? index > 0 ? ends[index - 1] : 0d : started;
        }
        return found;
    }

    private static bool Goal(GameEvent moment) =>
        moment.Id is "rl.goal" or "rl.goal_for" or "rl.goal_against" or "rl.assist";

    private static bool RoundsOwn(GameEvent moment) =>
        moment.Id is "cs2.round_start" or "cs2.round_end" or "cs2.match_end";
}
