using System.Collections.Generic;

namespace Garmeza.Gui.Settings;

/// <summary>
/// One player's line in a match: who they are, their team and their statistics.
/// A statistic a game does not have is zero.
/// </summary>
public sealed record MatchPlayer(
    string Champion, string Key, string Name, string Team, string Position, int Level,
    int Kills, int Deaths, int Assists, int Cs, int Mvps, int Score, int KillsSeen,
    int Headshots, int Streak, int Goals, int Shots, int Saves, int Demos, int Touches, IReadOnlyList<int> Items,
    bool Me,
    int Subteam = 0, int Place = 0,
    string Spell1 = "", string Spell2 = "",
    int Keystone = 0,
    int PrimaryTree = 0, int SecondaryTree = 0,
    int Denies = -1, int Gpm = -1, int Xpm = -1)       // -1 where the value is not known
{
    /// <summary>
    /// Falls back to the champion where the name is empty.
    /// </summary>
    public string Who => Name.Length > 0 ? Name : Champion;
}

/// <summary>One round of a match: who won it, how, and which side was ours.</summary>
public sealed record MatchRound(string Won, string How, int Ours);
