/*
 * Groups play entries into a session running from the earliest entry start to the latest entry
 * end.
 */
namespace Garmeza.Gui.Settings;

public sealed record PlaySession(IReadOnlyList<PlayEntry> Entries)
{
    /// <summary>
    /// An empty Entries list makes both Min and Max throw.
    /// </summary>
    public DateTime Start => Entries.Min((entry) => entry.Start);
    public DateTime End => Entries.Max((entry) => entry.End);
}
