namespace Garmeza.Gui.Settings;

/// <summary>
/// Which clips the timeline hides: one id per line, in a file in the settings
/// directory.
/// </summary>
public sealed class TimelineFilter
{
    public static string DefaultPath { get; } = Path.Combine(KnownFolders.Settings, "timeline.txt");

    private readonly string _file;
    private readonly HashSet<string> _hidden = new(StringComparer.Ordinal);

    /// <summary>
    /// A filter that hides nothing and is never written to disk.
    /// </summary>
    public TimelineFilter() { }

    private TimelineFilter(string file)
    {
        _file = file;
        try
        {
            if (File.Exists(file))
            {
                foreach (var each in File.ReadAllLines(file))
                {
                    // Lines are trimmed, blank ones skipped and duplicates merged. A read failure
                    // leaves whatever was read so far.
                    if (each.Trim().Length > 0) _hidden.Add(each.Trim());
                }
            }
        }
        catch (Exception) { }
    }

    /// <summary>The settings directory's filter by default.</summary>
    public static TimelineFilter Load(string file = null) => new(file ?? DefaultPath);

    /// <summary>The ids this filter is not showing.</summary>
    public IReadOnlySet<string> Hidden => _hidden;

    /// <summary>
    /// Shows or hides a group of clips as one decision, saving when anything changed.
    /// </summary>
    public void Set(IEnumerable<string> ids, bool shown)
    {
        var changed = false;
        foreach (var each in ids)
        {
            // Only ids that actually changed state set changed, so a no-op group never writes.
            changed |= shown ? _hidden.Remove(each) : _hidden.Add(each);
        }

        if (changed) Save();
    }

    private void Save()
    {
        if (_file is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            // Sorted ordinal so the file is the same for the same set, whatever the insertion
            // order.
            WholeFile.WriteAllLines(_file, _hidden.OrderBy(id => id, StringComparer.Ordinal));
        }
        catch (Exception) { }
    }
}
