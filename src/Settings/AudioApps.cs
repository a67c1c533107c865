using System;
using System.Collections.Generic;
using System.Linq;

namespace Garmeza.Gui.Settings;

/// <summary>
/// An application that is sounding, or has been, as reported to Settings.
/// </summary>
/// <param name="Path">What the application is, the full path of its executable where it is known.</param>
/// <param name="Playing">Whether it is sounding at this instant.</param>
public sealed record SoundingApp(string Path, bool Playing)
{
    /// The file's own name, taken from the path.
    public string File => System.IO.Path.GetFileName(Path);
}

/// <summary>
/// The comma-separated entries GarmeZa keeps as what to record sound of. Entries are matched
/// without regard to case, with or without their .exe extension, and this is the one place
/// where that matching is carried out.
/// </summary>
public static class AudioApps
{
    /// The saved value's entries in order, trimmed, each entry once.
    public static List<string> Parse(string value)
    {
        var names = new List<string>();
        foreach (var raw in value.Split(','))
        {
            var entry = raw.Trim();
            // Duplicates are dropped by the same rule as matching, so "game" after "Game.exe" is
            // not kept twice; the first spelling stays.
            if (entry.Length > 0 && !names.Any(one => Same(one, entry)))
            {
                names.Add(entry);
            }
        }

        return names;
    }

    /// Saves the list back the way the recorder reads it.
    public static string Join(IEnumerable<string> entries) => string.Join(", ", entries);

    /// Whether a sounding application's file is one of the entries, matched with or without
    /// its .exe extension.
    public static bool Covers(IEnumerable<string> entries, string file)
        => entries.Any(entry => Same(entry, file));

    /// Raised when a new name for an entry has been recorded.
    public static event Action? NamesLearnt;

    /// <summary>
    /// Records the name answered for an entry, unless it is empty or already the recorded one,
    /// and tells whoever listens.
    /// </summary>
    public static void Learn(string entry, string name)
    {
        // Names are filed under the .exe form of the entry, so "game" and "game.exe" share one
        // recorded name.
        var key = ProgramCache.FileKey(entry.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? entry : entry + ".exe");
        // An empty answer never overwrites a name, and an unchanged one raises no event, so
        // listeners only hear of real changes.
        if (name.Length == 0 || ProgramCache.Name(key) == name)
        {
            return;
        }

        ProgramCache.Remember(key, name);
        NamesLearnt?.Invoke();
    }

    /// <summary>
    /// Whether a name has been recorded for an entry.
    /// </summary>
    public static bool IsNamed(string entry)
    {
        return ProgramCache.Name(ProgramCache.FileKey(entry.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? entry : entry + ".exe")) is not null;
    }

    /// <summary>
    /// What an entry is to be called: the recorded name if there is one, otherwise its file's
    /// name without the extension.
    /// </summary>
    public static string Name(string entry)
    {
        // Without a recorded name, "C:\\Games\\game.exe" shows as "game".
        return ProgramCache.Name(ProgramCache.FileKey(entry.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? entry : entry + ".exe")) ?? System.IO.Path.GetFileNameWithoutExtension(entry);
    }

    /// What an entry list shows: names, or a note when there are none.
    public static string Summary(string value)
    {
        var entries = Parse(value);
        // Every entry is shown by display name, in saved order, after duplicates are removed.
        return entries.Count == 0 ? Language.Of("No apps") : string.Join(", ", entries.Select(Name));
    }

    private static bool Same(string a, string b) => WithExe(a).Equals(WithExe(b), StringComparison.OrdinalIgnoreCase);

    private static string WithExe(string entry) => entry.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? entry : entry + ".exe";
}
