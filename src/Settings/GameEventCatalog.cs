namespace Garmeza.Gui.Settings;

/// <summary>
/// The games whose events are read, the events each one reports with the names
/// they are shown under, and the actions an event can drive.
/// </summary>
public static class GameEventCatalog
{
    /// <summary>Whether any game's events are read — off and none of them are,
    /// without losing which games are on.</summary>
    public static bool ReadsGames(SettingsModel settings) => !settings.Value("game_events.read_games").Equals("false", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether <paramref name="game"/>'s events are read: the master
    /// switch above and the game's own.</summary>
    public static bool IsRead(SettingsModel settings, ReadableGame game) => ReadsGames(settings) && settings.Value(game.EnabledKey).Equals("true", StringComparison.OrdinalIgnoreCase);

    /// <summary>Every event Counter-Strike 2 reports, named as the game shows
    /// them.</summary>
    public static IReadOnlyList<GameEventType> CounterStrike { get; } =
    [
        new GameEventType("cs2.kill", "Kill", ""),
        new GameEventType("cs2.death", "Death", ""),
        new GameEventType("cs2.assist", "Assist", ""),
        new GameEventType("cs2.mvp", "Round MVP", ""),
        new GameEventType("cs2.bomb_planted", "Bomb planted", ""),
        new GameEventType("cs2.bomb_defused", "Bomb defused", ""),
        new GameEventType("cs2.bomb_exploded", "Bomb exploded", ""),
        new GameEventType("cs2.match_start", "Match start", ""),
        new GameEventType("cs2.match_end", "Match end", ""),
        new GameEventType("cs2.round_start", "Round start", "Around thirty a match, which fills the timeline without saying much."),
        new GameEventType("cs2.round_end", "Round end", "One for every round start, and the same crowding."),
        new GameEventType("cs2.halftime", "Halftime", "Once a match, and the round either side of it already says where it is."),
    ];

    /// <summary>Every event League of Legends reports, named as the game shows
    /// them.</summary>
    public static IReadOnlyList<GameEventType> League { get; } =
    [
        new GameEventType("lol.kill", "Kill", ""),
        new GameEventType("lol.death", "Death", ""),
        new GameEventType("lol.assist", "Assist", ""),
        new GameEventType("lol.ace", "Ace", ""),
        new GameEventType("lol.dragon", "Dragon", ""),
        new GameEventType("lol.baron", "Baron Nashor", ""),
        new GameEventType("lol.herald", "Rift Herald", ""),
        new GameEventType("lol.voidgrubs", "Voidgrubs", ""),
        new GameEventType("lol.first_turret", "First turret", ""),
        new GameEventType("lol.turret", "Turret", ""),
        new GameEventType("lol.inhibitor", "Inhibitor", ""),
        new GameEventType("lol.match_start", "Match start", ""),
        new GameEventType("lol.match_end", "Match end", ""),
        new GameEventType("lol.minions_spawning", "Minions spawning", "Once a game, and the match start above already says where that is."),
        new GameEventType("lol.inhibitor_respawn", "Inhibitor respawn", "Two more marks for every inhibitor taken, neither of them a thing that happens anywhere somebody was looking."),
    ];

    /// <summary>Every event Rocket League reports.</summary>
    public static IReadOnlyList<GameEventType> RocketLeague { get; } =
    [
        new GameEventType("rl.goal", "Goal", ""),
        new GameEventType("rl.assist", "Assist", ""),
        new GameEventType("rl.save", "Save", ""),
        new GameEventType("rl.demo", "Demolition", ""),
        new GameEventType("rl.demolished", "Demolished", ""),
        new GameEventType("rl.accolade", "Accolade", ""),
        new GameEventType("rl.goal_for", "Goal for your team", ""),
        new GameEventType("rl.goal_against", "Goal against", ""),
        new GameEventType("rl.match_start", "Match start", ""),
        new GameEventType("rl.match_end", "Match end", ""),
        new GameEventType("rl.overtime", "Overtime", ""),
        new GameEventType("rl.kickoff", "Kickoff", "One to start and one after every goal, which the goals above already say."),
        new GameEventType("rl.shot", "Shot on goal", "Several a match, and most of them a shot the keeper had covered."),
        new GameEventType("rl.crossbar", "Crossbar", "Any touch of the bar counts, including a ball rolling along it."),
    ];

    /// <summary>Dota 2's events, named as the game shows them.</summary>
    public static IReadOnlyList<GameEventType> Dota { get; } =
    [
        new GameEventType("dota.kill", "Kill", ""),
        new GameEventType("dota.death", "Death", ""),
        new GameEventType("dota.assist", "Assist", ""),
        new GameEventType("dota.roshan", "Roshan", ""),
        new GameEventType("dota.match_start", "Match start", ""),
        new GameEventType("dota.match_end", "Match end", ""),
    ];

    /// <summary>Deadlock's events, named as the game shows them.</summary>
    public static IReadOnlyList<GameEventType> Deadlock { get; } =
    [
        new GameEventType("deadlock.match_start", "Match start", ""),
        new GameEventType("deadlock.match_end", "Match end", ""),
    ];

    /// <summary>Every event, most important first.</summary>
    public static IReadOnlyList<string> Importance { get; } =
    [
        "cs2.kill", "cs2.death", "cs2.assist", "cs2.mvp", "cs2.bomb_exploded", "cs2.bomb_defused", "cs2.bomb_planted",
        "cs2.match_end", "cs2.match_start", "cs2.halftime", "cs2.round_end", "cs2.round_start",
        "lol.kill", "lol.death", "lol.assist", "lol.ace", "lol.baron", "lol.dragon", "lol.herald", "lol.voidgrubs",
        "lol.inhibitor", "lol.first_turret", "lol.turret", "lol.match_end", "lol.match_start", "lol.inhibitor_respawn", "lol.minions_spawning",
        "rl.goal", "rl.assist", "rl.goal_for", "rl.goal_against", "rl.save", "rl.demo", "rl.demolished", "rl.accolade", "rl.match_end", "rl.overtime", "rl.match_start", "rl.crossbar", "rl.shot", "rl.kickoff",
        "dota.kill", "dota.death", "dota.assist", "dota.roshan", "dota.match_end", "dota.match_start",
        "deadlock.match_end", "deadlock.match_start",
    ];

    /// <summary>Every game whose events are read, with what detection looks for.</summary>
    public static IReadOnlyList<ReadableGame> Games { get; } =
    [
        new ReadableGame("cs2", "Counter-Strike 2", "game_events.enabled", "Steam", 730, "cs2.exe", CounterStrike, "", ""),
        new ReadableGame("dota", "Dota 2", "game_events.dota_enabled", "Steam", 570, "dota2.exe", Dota, "-gamestateintegration", ""),
        new ReadableGame("lol", "League of Legends", "game_events.league_enabled", "Riot", 0, "", League, "", ""),
        new ReadableGame("rl", "Rocket League", "game_events.rocket_league_enabled", "Steam", 252950, "RocketLeague.exe", RocketLeague, "", ""),
        new ReadableGame("deadlock", "Deadlock", "game_events.deadlock_enabled", "Steam", 1422450, "deadlock.exe", Deadlock, "-condebug", "game_events.deadlock_results"),
    ];

    /// <summary>Every action an event can drive, including none of them.</summary>
    public static IReadOnlyList<GameEventAction> Actions { get; } =
    [
        new GameEventAction("none", "Nothing"),
        new GameEventAction("save_clip", "Save clip"),
        new GameEventAction("save_replay", "Save replay"),
        new GameEventAction("screenshot", "Take a screenshot"),
        new GameEventAction("start_recording", "Start recording"),
        new GameEventAction("stop_recording", "Stop recording"),
    ];
}
