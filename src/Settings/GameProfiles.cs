using System.Collections.Generic;

namespace Garmeza.Gui.Settings;

/// <summary>A kind of moment in a game, with its label and a note.</summary>
public readonly record struct GameEventType(string Id, string Label, string Note);

/// <summary>An action to take on a game's moment, and its label.</summary>
public readonly record struct GameEventAction(string Id, string Label);

/// <summary>
/// A game the app knows how to name: <c>SteamAppId</c> is Steam's app id.
/// </summary>
public sealed record ReadableGame(string Id, string Name, string EnabledKey, string Store, uint SteamAppId,
    string Program, IReadOnlyList<GameEventType> Events, string LaunchOption = "", string ResultsKey = "");
