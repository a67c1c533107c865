using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Garmeza.Gui.Settings;

/// <summary>
/// What programs call themselves: the name a store gives a program, else the one in the program's
/// own version record (on Linux, the desktop entry that starts it). Each program is read once; the
/// answers are kept in <see cref="ProgramCache"/>.
/// </summary>
public static class ProgramNames
{
    private static string Key(string path) => "name:" + path;

    /// <summary>The name already known for the program: null when it was never read, "" when it was
    /// read and gives none.</summary>
    public static string? Known(string path) =>
        path.Length == 0 ? null : ProgramCache.Name(Key(path));

    /// <summary>Takes the name a store lists the program under; it wins over the program's own.</summary>
    public static void FromStore(string path, string name)
    {
        if (path.Length > 0 && name.Length > 0) ProgramCache.Remember(Key(path), name);
    }

    /// <summary>The program's name, read from the program when it is not known yet; "" when it has none.</summary>
    public static async Task<string> OfAsync(string path)
    {
        if (path.Length == 0) return "";
        if (Known(path) is { } known) return known;
        var read = await Task.Run(() => Read(path)).ConfigureAwait(false);
        ProgramCache.Remember(Key(path), read);
        return read;
    }

    private static string Read(string path)
    {
        try
        {
            if (!File.Exists(path)) return "";
            var record = FileVersionInfo.GetVersionInfo(path);
            var name = record.FileDescription?.Trim() is { Length: > 0 } description ? description
                : record.ProductName?.Trim() ?? "";
            if (name.Length > 0 || OperatingSystem.IsWindows()) return name;
            return FromDesktopEntry(path);
        }
        catch (Exception)
        {
            // A program that cannot be read is named by its file name where it shows.
            return "";
        }
    }

    /// <summary>The Name= of the first desktop entry whose Exec starts the program.</summary>
    private static string FromDesktopEntry(string path)
    {
        var home = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } set ? set
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        var dirs = (Environment.GetEnvironmentVariable("XDG_DATA_DIRS") is { Length: > 0 } list ? list : "/usr/local/share:/usr/share")
            .Split(':', StringSplitOptions.RemoveEmptyEntries);
        foreach (var dir in dirs.Prepend(home).Append("/var/lib/flatpak/exports/share"))
        {
            var folder = Path.Combine(dir, "applications");
            if (!Directory.Exists(folder)) continue;
            foreach (var entry in Directory.EnumerateFiles(folder, "*.desktop", SearchOption.AllDirectories))
            {
                string name = "", exec = "";
                bool main = false;
                foreach (var line in File.ReadLines(entry))
                {
                    // Only the [Desktop Entry] group names the program; actions come after it.
                    if (line.StartsWith('[')) { if (main) break; main = line == "[Desktop Entry]"; continue; }
                    if (!main) continue;
                    if (line.StartsWith("Name=", StringComparison.Ordinal)) name = line[5..].Trim();
                    else if (line.StartsWith("Exec=", StringComparison.Ordinal)) exec = line[5..].Trim();
                }
                if (name.Length > 0 && Starts(exec, path)) return name;
            }
        }
        return "";
    }

    /// <summary>Whether the Exec line's program is the path, written whole or quoted.</summary>
    private static bool Starts(string exec, string path)
    {
        var program = exec.StartsWith('"') ? exec[1..].Split('"')[0] : exec.Split(' ')[0];
        return program == path;
    }
}
