namespace Garmeza.Gui.Settings;

/// <summary>
/// The Steam launch options the service is acting on — read off the service
/// rather than remembered here, so a window that opens later still explains it.
/// </summary>
public static class SteamLaunchStatus
{
    private static readonly Dictionary<string, string> States = new(StringComparer.Ordinal);

    /// <summary>Whether Steam is being restarted.</summary>
    public static bool Restarting { get; private set; }

    /// <summary>Whether Steam was closed by hand.</summary>
    public static bool ClosedByHand { get; private set; }

    public static event Action Changed;

    /// <summary>The state the service reported for a game, or none.</summary>
    public static string StateOf(string game) => States.TryGetValue(game, out var state) ? state : "none";

    public static Action Restart { get; set; }

    public static void Take(string dota, string deadlock, bool restarting, bool closedByHand = false)
    {
        // Unchanged reports return early, so Changed fires only on a real difference.
        if (StateOf("dota") == Said(dota) && StateOf("deadlock") == Said(deadlock) && Restarting == restarting && ClosedByHand == closedByHand)
        {
            return;
        }

        // Both games are always written, after Said, so StateOf only ever returns set, waiting,
        // cannot or none.
        States["dota"] = Said(dota);
        States["deadlock"] = Said(deadlock);
        Restarting = restarting;
        ClosedByHand = closedByHand;
        Changed?.Invoke();
    }

    /// <summary>A state the line can show — anything else reads as none.</summary>
    private static string Said(string state) => state is "set" or "waiting" or "cannot" ? state : "none";
}
