using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// Helpers for a game's session switch: matching executables to known games and clearing
/// the session recording that per-game rows and list entries hold for a game.
/// </summary>
public static class SessionSwitch
{
    /// <summary>The executable a game's sessions run: the game's own program name, or the
    /// known executable for League of Legends when none is set.</summary>
    public static string ProgramOf(ReadableGame game) =>
        game.Program.Length > 0 ? game.Program
            : game.Id == "lol" ? "League of Legends.exe" : "";

    /// <summary>Whether the game runs as a given file name, ignoring case, with or without
    /// the ".exe" extension of the game's program.</summary>
    public static bool RunsAs(ReadableGame game, string file)
    {
        var program = ProgramOf(game);
        // An empty program or file never matches, so games without a known executable are never
        // reported as running.
        if (program.Length == 0 || file.Length == 0)
        {
            return false;
        }

        // An exact, case-insensitive match wins; otherwise the file may be the program name
        // without its ".exe" suffix, e.g. "Game.exe" matches "game".
        if (!string.Equals(program, file, System.StringComparison.OrdinalIgnoreCase))
        {
            // A program without ".exe" yields an empty stem, and since file is non-empty here,
            // only the exact match can succeed.
            var stem = program.EndsWith(".exe", System.StringComparison.OrdinalIgnoreCase)
                ? program[..^4] : "";
            return string.Equals(stem, file, System.StringComparison.OrdinalIgnoreCase);
        }

        return true;
    }

    /// <summary>The game an executable-path entry records — the entry's file name against
    /// the games the engine knows the executables of.</summary>
    public static ReadableGame? EventGameOf(GameListEntry entry)
    {
        if (entry.Kind != TargetKind.ExecutablePath)
        {
            return null;
        }

        // Backslashes become slashes first so Windows-style paths yield their file name on any
        // platform.
        var file = Path.GetFileName(entry.Value.Replace('\\', '/'));
        return file is { Length: > 0 }
            ? SettingsView.GamesHere.FirstOrDefault(game => RunsAs(game, file))
            : null;
    }

    /// <summary>Turns off session and screenshot recording on the game's own executable-path
    /// rows (not folder rows) and session recording on every list entry for the game,
    /// marking the list as changed when anything was turned off.</summary>
    public static void SessionsOff(GameListModel list, ReadableGame game)
    {
        var touched = false;
        // ToList copies the matches before the loop clears the flags the filter reads, so changes
        // cannot disturb the enumeration.
        foreach (var own in list.Games.Games.Where(own =>
                     (own.RecordSession || own.ScreenshotsOnly)
                     && !own.ByFolder
                     && own.Kind == TargetKind.ExecutablePath
                     && RunsAs(game, Path.GetFileName(own.Value.Replace('\\', '/'))))
                 .ToList())
        {
            own.RecordSession = false;
            own.ScreenshotsOnly = false;
            // Each changed row is handed to Keep individually; the list is marked changed once,
            // after both passes.
            list.Games.Keep(own);
            touched = true;
        }

        foreach (var entry in list.Entries.Where(entry =>
                     entry.RecordSession && EventGameOf(entry) == game))
        {
            entry.RecordSession = false;
            touched = true;
        }

        if (touched)
        {
            list.Touch();
        }
    }
}
