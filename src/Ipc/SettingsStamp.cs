using System;
using System.Collections.Generic;
using System.Globalization;

namespace Garmeza.Gui.Ipc;

public static class SettingsStamp
{
    /// <summary>
    /// The file's own stamp before our write, and the one just after. The written stamp is taken only 
    /// when the reply's stamp from before the write is the known one. `known` stands when the service 
    /// says nothing, so an older service stays as it was.
    /// </summary>
    public static long AfterSave(long known, IEnumerable<string> reply, string file = "settings")
    {
        // Both stay null until a matching line appears; when a prefix repeats, the last such line
        // wins.
        long? before = null, printed = null;
        foreach (var line in reply)
        {
            var b = Read(line, file + "_before=");
            if (b.HasValue)
            {
                before = b;
                continue;
            }
            var p = Read(line, file + "_written=");
            if (p.HasValue)
                printed = p;
        }
        // A missing before-stamp stays null and never equals known, and a written zero is refused.
        // Known 5, before 5, written 9 gives 9; before 4 gives 5.
        if (before != known || printed is null or 0)
            return known;
        return printed.Value;
    }

    /// <summary>
    /// True when the file moved under us with nothing unsaved of our own.
    /// </summary>
    public static bool Moved(long written, long known, bool editing)
        => written != 0 && written != known && !editing;

    static long? Read(string line, string prefix)
        => line.StartsWith(prefix, StringComparison.Ordinal)
            && long.TryParse(line.AsSpan(prefix.Length), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var value)
            ? value : null;
}
