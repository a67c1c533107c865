namespace Garmeza.Gui.Linux;

/// <summary>
/// The desktop's link handlers: whether some program opens a URL scheme, read the way xdg-mime reads
/// it — the <c>mimeapps.list</c> associations and the <c>MimeType=</c> of the desktop entries in the
/// user's and the system's application folders (XDG_DATA_HOME, XDG_DATA_DIRS, and Flatpak's exports).
/// </summary>
public static class Links
{
    /// <summary>Whether a program is set to open <c>scheme://</c> links (a launcher's
    /// <c>x-scheme-handler</c>); false when none is.</summary>
    public static bool Handles(string scheme)
    {
        var type = "x-scheme-handler/" + scheme;
        try
        {
            foreach (var folder in Folders())
            {
                // An association names the handler outright.
                foreach (var list in new[] { Path.Combine(folder, "mimeapps.list"), Path.Combine(Path.GetDirectoryName(folder) ?? "", "mimeapps.list") })
                    if (File.Exists(list) && File.ReadLines(list).Any(line => line.StartsWith(type + "=", StringComparison.Ordinal) && line.Length > type.Length + 1))
                        return true;
                if (!Directory.Exists(folder)) continue;
                // Otherwise any program that says it takes the scheme.
                foreach (var entry in Directory.EnumerateFiles(folder, "*.desktop", new EnumerationOptions { RecurseSubdirectories = true }))
                    if (File.ReadLines(entry).Any(line => line.StartsWith("MimeType=", StringComparison.Ordinal)
                            && line["MimeType=".Length..].Split(';').Contains(type, StringComparer.Ordinal)))
                        return true;
            }
        }
        catch (Exception)
        {
            // An unreadable folder leaves the scheme unhandled.
        }
        return false;
    }

    /// <summary>The application folders, the user's first; the user's config folder's mimeapps.list sits beside them.</summary>
    private static IEnumerable<string> Folders()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } set ? set : Path.Combine(home, ".config");
        yield return Path.Combine(config, "applications");
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } own ? own : Path.Combine(home, ".local", "share");
        yield return Path.Combine(data, "applications");
        yield return Path.Combine(data, "flatpak", "exports", "share", "applications");
        var shared = Environment.GetEnvironmentVariable("XDG_DATA_DIRS") is { Length: > 0 } dirs ? dirs : "/usr/local/share:/usr/share";
        foreach (var dir in shared.Split(':', StringSplitOptions.RemoveEmptyEntries))
            yield return Path.Combine(dir, "applications");
        yield return "/var/lib/flatpak/exports/share/applications";
    }
}
