/*
 * Turns game event records into what the timeline shows: a colour, a mark icon, a streak count, a
 * sort rank and a localized label for each event. Moments is the entry point that combines these:
 * it adds numbered user markers, converts each event through Mark, Colour, Name, Count, Against
 * and Rank, and returns one list ordered by time. The per-event methods work only from the event's
 * Id prefix (such as "cs2.", "lol.", "rl."), its Kind, Side and Detail strings. Places is built
 * once from the order of GameEventCatalog.Importance and feeds Rank.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public static class GameEventText
{
    public static readonly IBrush Well = new SolidColorBrush(Color.FromRgb(0x60, 0xC8, 0x78));

    public static readonly IBrush Ill = new SolidColorBrush(Color.FromRgb(0xE6, 0x5A, 0x5A));

    public static readonly IBrush Match = new SolidColorBrush(Color.FromRgb(0xBE, 0x8C, 0xF0));

    public static readonly IBrush Five = new SolidColorBrush(Color.FromRgb(0xF2, 0xC4, 0x40));

    public static readonly IBrush Ally = new SolidColorBrush(Color.FromRgb(0x46, 0x96, 0xF5));

    public static readonly IBrush Orange = new SolidColorBrush(Color.FromRgb(0xF5, 0x8C, 0x32));

    /// <summary>
    /// Planted has the same colour values as Orange but is a separate brush instance.
    /// </summary>
    public static readonly IBrush Planted = new SolidColorBrush(Color.FromRgb(0xF5, 0x8C, 0x32));

    public static readonly IBrush Defused = new SolidColorBrush(Color.FromRgb(0x50, 0xAA, 0xF5));

    /// <summary>
    /// Maps each id to its position in Importance, so the first id gets 0. A duplicate id there
    /// would make ToDictionary throw during static initialization.
    /// </summary>
    private static readonly Dictionary<string, int> Places = GameEventCatalog.Importance.Select((id, place) => (id, place)).ToDictionary(one => one.id, one => one.place, System.StringComparer.Ordinal);

    /// <summary>
    /// Death maps to Ill; Objective, Round and Match share the Match brush; Kill, Assist, Accolade
    /// and any other kind fall through to Well.
    /// </summary>
    public static IBrush Colour(EventKind kind) => kind switch
    {
        EventKind.Death => Ill,
        EventKind.Objective or EventKind.Round or EventKind.Match => Match,
        _ => Well
    };

    /// <summary>
    /// Arms are tried in order, so bomb and "rl.save" ids win over everything, a five-count kill
    /// beats the plain kill colour, and only the remaining events use Side. For example,
    /// "rl.goal_for" on Ours gives Ally, "rl.goal_against" on Theirs gives Orange, "lol.dragon" on
    /// Theirs gives Ill because it lacks the "rl." prefix, and a "cs2.mvp" on Ours gives Well
    /// because Sided is false.
    /// </summary>
    public static IBrush Colour(GameEvent moment)
    {
        return moment.Id switch
        {
            "cs2.bomb_planted" => Planted,
            "cs2.bomb_defused" => Defused,
            "cs2.bomb_exploded" => Ill,
            "rl.save" => Well,
            _ when moment.Kind == EventKind.Kill && Count(moment) == 5 => Five,
            _ when moment.Kind is EventKind.Kill or EventKind.Death or EventKind.Assist => Colour(moment.Kind),
            _ => moment.Side switch
            {
                EventSide.Ours => Sided(moment) ? Ally : Well,
                EventSide.Theirs => Sided(moment) && moment.Id.StartsWith("rl.", System.StringComparison.Ordinal) ? Orange : Ill,
                _ => Colour(moment.Kind)
            }
        };
    }

    /// <summary>
    /// True for League and Rocket League ids except their match-end events, which therefore keep
    /// the plain Well or Ill colour.
    /// </summary>
    private static bool Sided(GameEvent moment) => (moment.Id.StartsWith("lol.", System.StringComparison.Ordinal) || moment.Id.StartsWith("rl.", System.StringComparison.Ordinal)) && !moment.Id.EndsWith(".match_end", System.StringComparison.Ordinal);

    /// <summary>
    /// For kills, a count of five takes precedence: cs2 ids become Ace, all others Pentakill.
    /// Headshot needs Detail to equal "Headshot" exactly. "cs2.halftime" appears under both Round
    /// and Match, so Kind decides which arm applies. Match events that are not start, halftime or
    /// overtime use Detail to pick Victory, Defeat or MatchEnd.
    /// </summary>
    public static MomentMark Mark(GameEvent moment) => moment.Kind switch
    {
        EventKind.Kill => Count(moment) == 5 ? (moment.Id.StartsWith("cs2.", System.StringComparison.Ordinal) ? MomentMark.Ace : MomentMark.Pentakill) : moment.Detail == "Headshot" ? MomentMark.Headshot : moment.Id == "rl.goal" ? MomentMark.Goal : moment.Id == "rl.demo" ? MomentMark.Demolition : MomentMark.Kill,
        EventKind.Death => moment.Id == "rl.demolished" ? MomentMark.Demolition : MomentMark.Death,
        EventKind.Assist => MomentMark.Assist,
        EventKind.Objective => moment.Id switch
        {
            "lol.dragon" => MomentMark.Dragon,
            "lol.baron" => MomentMark.Baron,
            "lol.herald" => MomentMark.Herald,
            "lol.voidgrubs" => MomentMark.Voidgrubs,
            "lol.turret" or "lol.first_turret" => MomentMark.Turret,
            "lol.inhibitor" or "lol.inhibitor_respawn" => MomentMark.Inhibitor,
            "cs2.bomb_planted" or "cs2.bomb_defused" or "cs2.bomb_exploded" => MomentMark.Bomb,
            "rl.goal_for" or "rl.goal_against" => MomentMark.Goal,
            "rl.save" => MomentMark.Save,
            "rl.shot" => MomentMark.Shot,
            _ => MomentMark.Objective
        },
        EventKind.Accolade => moment.Id switch
        {
            "lol.ace" => MomentMark.Ace,
            "rl.crossbar" => MomentMark.Crossbar,
            _ => MomentMark.Mvp
        },
        EventKind.Round => moment.Id switch
        {
            "cs2.round_end" => MomentMark.RoundEnd,
            "cs2.halftime" => MomentMark.Halftime,
            _ => MomentMark.RoundStart
        },
        EventKind.Match => moment.Id switch
        {
            "cs2.halftime" => MomentMark.Halftime,
            "rl.overtime" => MomentMark.Overtime,
            _ when moment.Id.EndsWith(".match_start", System.StringComparison.Ordinal) => MomentMark.MatchStart,
            _ => moment.Detail switch
            {
                "Win" => MomentMark.Victory,
                "Lose" => MomentMark.Defeat,
                _ => MomentMark.MatchEnd
            }
        },
        _ => MomentMark.None
    };

    /// <summary>
    /// Markers get their numbering from their position in marks, starting at 1. When seenBy is
    /// given, every event label gets it appended in parentheses.
    /// </summary>
    public static IReadOnlyList<Moment> Moments(IReadOnlyList<double> marks, IReadOnlyList<GameEvent> events, string? seenBy = null)
    {
        // Sized for every marker plus every event, because each input adds exactly one Moment.
        var all = new List<Moment>(marks.Count + events.Count);

        for (var index = 0; index < marks.Count; index++)
        {
            // Markers carry count 0, are never against, and use rank 8008, which is above the 8005
            // maximum that Rank gives an id missing from Importance.
            all.Add(new Moment(marks[index], Palette.Mark, string.Format(System.Globalization.CultureInfo.CurrentCulture, Language.Of("Marker {0}"), index + 1), MomentMark.Marker, 0, false, "", 8008));
        }

        foreach (var moment in events)
        {
            var mark = Mark(moment);
            // If Other returns an empty result, the label is just the event name; otherwise the
            // text from Called is appended after a middle dot.
            var other = MatchMoments.Other(moment);
            var text = other.Length == 0 ? Name(moment) : $"{Name(moment)} · {MatchMoments.Called(other)}";
            var label = seenBy == null ? text : string.Format(System.Globalization.CultureInfo.CurrentCulture, Language.Of("{0} ({1})"), text, seenBy);
            // Ace and Pentakill marks already show the streak, so their count is passed as 0 to
            // avoid showing it twice.
            all.Add(new Moment(moment.Seconds, Colour(moment), label, mark, mark is MomentMark.Ace or MomentMark.Pentakill ? 0 : Count(moment), Against(moment), other, Rank(moment)));
        }

        // Merges markers and events by time. List.Sort is not stable, so items with equal times
        // can come out in any order.
        all.Sort((a, b) => a.At.CompareTo(b.At));
        return all;
    }

    /// <summary>
    /// Each Importance position gets a block of eight values, and a higher count gives a lower
    /// value within that block. For example, place 2 with a triple is 2*8+5-3 = 18. The clamp keeps
    /// the offset between 0 and 5, so a rank never spills into the next block. Unlisted ids use
    /// place 1000.
    /// </summary>
    public static int Rank(GameEvent moment) => ((Places.TryGetValue(moment.Id, out var place) ? place : 1000) * 8) + 5 - System.Math.Clamp(Count(moment), 0, 5);

    /// <summary>
    /// Any death counts as against, whatever its Side, as does any event on the opposing side.
    /// </summary>
    public static bool Against(GameEvent moment) => moment.Kind == EventKind.Death || moment.Side == EventSide.Theirs;

    /// <summary>
    /// Compares the whole Detail string, so a combined detail such as "Headshot, Double" yields 0.
    /// "Ace" counts as five only for cs2 ids.
    /// </summary>
    public static int Count(GameEvent moment) => moment.Detail switch
    {
        "Double" => 2,
        "Triple" => 3,
        "Quadra" or "Quad" or "Ultra" => 4,
        "Penta" or "Rampage" => 5,
        "Ace" when moment.Id.StartsWith("cs2.", System.StringComparison.Ordinal) => 5,
        _ => 0
    };

    /// <summary>
    /// Builds the label from a base name, then any translated detail words, then for objectives and
    /// accolades the owning team, all joined by " · ".
    /// </summary>
    public static string Name(GameEvent moment)
    {
        // Known ids get a fixed name; any other id is named from its Kind.
        var of = moment.Id switch
        {
            "cs2.kill" => Language.Of("Kill"),
            "cs2.death" => Language.Of("Death"),
            "cs2.assist" => Language.Of("Assist"),
            "cs2.mvp" => Language.Of("Round MVP"),
            "cs2.bomb_planted" => Language.Of("Bomb planted"),
            "cs2.bomb_defused" => Language.Of("Bomb defused"),
            "cs2.bomb_exploded" => Language.Of("Bomb exploded"),
            "cs2.round_start" => Language.Of("Round start"),
            "cs2.round_end" => Language.Of("Round end"),
            "cs2.match_start" => Language.Of("Match start"),
            "cs2.match_end" => Language.Of("Match end"),
            "cs2.halftime" => Language.Of("Halftime"),
            "lol.kill" => Language.Of("Kill"),
            "lol.death" => Language.Of("Death"),
            "lol.assist" => Language.Of("Assist"),
            "lol.ace" => Language.Of("Ace"),
            "lol.dragon" => Language.Of("Dragon"),
            "lol.baron" => Language.Of("Baron Nashor"),
            "lol.herald" => Language.Of("Rift Herald"),
            "lol.voidgrubs" => Language.Of("Voidgrubs"),
            "lol.first_turret" => Language.Of("First turret"),
            "lol.turret" => Language.Of("Turret"),
            "lol.inhibitor" => Language.Of("Inhibitor"),
            "lol.match_start" => Language.Of("Match start"),
            "lol.match_end" => Language.Of("Match end"),
            "lol.minions_spawning" => Language.Of("Minions spawning"),
            "lol.inhibitor_respawn" => Language.Of("Inhibitor respawn"),
            "rl.accolade" => Language.Of("Accolade"),
            "rl.goal" => Language.Of("Goal"),
            "rl.assist" => Language.Of("Assist"),
            "rl.save" => Language.Of("Save"),
            "rl.demo" => Language.Of("Demolition"),
            "rl.demolished" => Language.Of("Demolished"),
            "rl.goal_for" => Language.Of("Goal for your team"),
            "rl.goal_against" => Language.Of("Goal against"),
            "rl.match_start" => Language.Of("Match start"),
            "rl.match_end" => Language.Of("Match end"),
            "rl.overtime" => Language.Of("Overtime"),
            "rl.kickoff" => Language.Of("Kickoff"),
            "rl.shot" => Language.Of("Shot on goal"),
            "rl.crossbar" => Language.Of("Crossbar"),
            "dota.kill" => Language.Of("Kill"),
            "dota.death" => Language.Of("Death"),
            "dota.assist" => Language.Of("Assist"),
            "dota.roshan" => Language.Of("Roshan"),
            "dota.match_start" => Language.Of("Match start"),
            "dota.match_end" => Language.Of("Match end"),
            "deadlock.match_start" => Language.Of("Match start"),
            "deadlock.match_end" => Language.Of("Match end"),
            _ => OfKind(moment.Kind)
        };

        // An empty Detail adds nothing, so the label never ends with a dangling separator.
        var text = moment.Detail.Length == 0 ? of : of + " · " + Detail(moment.Detail);

        // Only objectives and accolades say whose they were; with a neutral side, whose stays null
        // and the text is returned unchanged.
        if (moment.Kind is EventKind.Objective or EventKind.Accolade)
        {
            var whose = moment.Side switch
            {
                EventSide.Ours => Language.Of("Your team"),
                EventSide.Theirs => Language.Of("Enemy team"),
                _ => (string?)null
            };
            if (whose != null)
                return text + " · " + whose;
        }
        return text;
    }

    /// <summary>
    /// Kill and any kind not listed here are both named "Kill".
    /// </summary>
    static string OfKind(EventKind kind) => kind switch
    {
        EventKind.Death => Language.Of("Death"),
        EventKind.Assist => Language.Of("Assist"),
        EventKind.Objective => Language.Of("Objective"),
        EventKind.Round => Language.Of("Round"),
        EventKind.Match => Language.Of("Match"),
        EventKind.Accolade => Language.Of("Accolade"),
        _ => Language.Of("Kill")
    };

    /// <summary>
    /// Detail parts are separated by ", "; for example, "Headshot, First blood" becomes "Headshot ·
    /// First blood" after each part is translated.
    /// </summary>
    static string Detail(string detail) => string.Join(" · ", detail.Split(", ").Select(Word));

    /// <summary>
    /// Most words translate to themselves, but some are renamed, such as "Win" to "Victory" and
    /// "Fire" to "Infernal". Words not listed are returned as they are, without translation.
    /// </summary>
    static string Word(string word) => word switch
    {
        "Headshot" => Language.Of("Headshot"),
        "Double" => Language.Of("Double"),
        "Triple" => Language.Of("Triple"),
        "Quad" => Language.Of("Quad"),
        "Quadra" => Language.Of("Quadra"),
        "Penta" => Language.Of("Penta"),
        "Ultra" => Language.Of("Ultra"),
        "Rampage" => Language.Of("Rampage"),
        "Ace" => Language.Of("Ace"),
        "Aced" => Language.Of("Aced"),
        "First blood" => Language.Of("First blood"),
        "Stolen" or "stolen" => Language.Of("Stolen"),
        "Win" => Language.Of("Victory"),
        "Lose" => Language.Of("Defeat"),
        "Fire" => Language.Of("Infernal"),
        "Water" => Language.Of("Ocean"),
        "Earth" => Language.Of("Mountain"),
        "Air" => Language.Of("Cloud"),
        "Hextech" => Language.Of("Hextech"),
        "Chemtech" => Language.Of("Chemtech"),
        "Elder" => Language.Of("Elder"),
        "Aerial goal" => Language.Of("Aerial goal"),
        "Backwards goal" => Language.Of("Backwards goal"),
        "Bicycle goal" => Language.Of("Bicycle goal"),
        "Long goal" => Language.Of("Long goal"),
        "Turtle goal" => Language.Of("Turtle goal"),
        "Pool shot" => Language.Of("Pool shot"),
        "Overtime goal" => Language.Of("Overtime goal"),
        "Own goal" => Language.Of("Own goal"),
        "Swish goal" => Language.Of("Swish goal"),
        "Epic save" => Language.Of("Epic save"),
        "Hat trick" => Language.Of("Hat trick"),
        "Playmaker" => Language.Of("Playmaker"),
        "Savior" => Language.Of("Savior"),
        "Center ball" => Language.Of("Center ball"),
        "Close shave" => Language.Of("Close shave"),
        "First touch" => Language.Of("First touch"),
        "High five" => Language.Of("High five"),
        "Low five" => Language.Of("Low five"),
        "Extermination" => Language.Of("Extermination"),
        "Clear" => Language.Of("Clear", "ball"),
        "Bicycle hit" => Language.Of("Bicycle hit"),
        "Breakout damage" => Language.Of("Breakout damage"),
        _ => word,
    };
}
