using System.Text;

namespace Garmeza.Gui.Settings;

/// <summary>
/// One text for reading and writing the whole of a PC's settings — config,
/// game list, saved games, and the library lists.
/// </summary>
public static class SettingsBundle
{
    /// <summary>The config, the game list, the saved games when given, then the library text, the library folders and the library tabs when given.</summary>
    public static string Build(string config, string gameList, string library = "", string folders = null, string tabs = null, string games = null)
    {
        var text = new StringBuilder("### GARMEZA SETTINGS\n\n");
        Append(text, "config.ini", config);
        Append(text, "gamelist.ini", gameList);
        if (games != null)
        {
            Append(text, "games.ini", games);
        }

        // The library text is written as given, with no header of its own, so it must carry its
        // own file headers; whitespace-only text is dropped.
        if (library.Trim().Length > 0)
        {
            text.Append(library);
            if (!library.EndsWith('\n'))
            {
                text.Append('\n');
            }
        }

        if (folders != null)
        {
            Append(text, "library-folders.txt", folders);
        }

        if (tabs != null)
        {
            Append(text, "library-tabs.txt", tabs);
        }

        return text.ToString();
    }

    private static void Append(StringBuilder text, string name, string body)
    {
        text.Append("### GARMEZA FILE ").Append(name).Append('\n');
        text.Append(body);
        // An empty body gets no added newline, leaving just the header and the blank separator
        // line.
        if (body.Length > 0 && !body.EndsWith('\n'))
        {
            text.Append('\n');
        }

        text.Append('\n');
    }

    /// <summary>
    /// Splits a bundle into its named parts. One that is not a bundle at all —
    /// a config.ini written before the bundle existed — comes back as a
    /// config.ini part of its own, so older service still reads as it did.
    /// </summary>
    public static Dictionary<string, string> Parse(string text)
    {
        var parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var lines = text.Replace("\r\n", "\n").Split('\n');
        string name = null;
        var body = new StringBuilder();
        foreach (var line in lines)
        {
            if (line.StartsWith("### GARMEZA FILE ", StringComparison.Ordinal))
            {
                // Each header closes the part before it; lines before the first header belong to
                // no part and are dropped.
                Flush(parts, name, body);
                name = line["### GARMEZA FILE ".Length..].Trim();
                body.Clear();
            }
            else if (name != null)
            {
                body.Append(line).Append('\n');
            }
        }

        Flush(parts, name, body);
        // Only text with no header at all becomes config.ini, kept whole and unnormalised.
        if (parts.Count == 0 && text.Trim().Length > 0)
        {
            parts["config.ini"] = text;
        }

        return parts;
    }

    public static IEnumerable<string> LinesOf(string part) => part.Replace("\r", "").Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    private static void Flush(Dictionary<string, string> parts, string name, StringBuilder body)
    {
        if (name is { Length: > 0 })
        {
            // Trailing blank lines, including Append's separator, are cut and exactly one newline
            // is restored, so "a" and "a\n\n" both parse as "a\n".
            parts[name] = body.ToString().TrimEnd('\n') + "\n";
        }
    }
}
