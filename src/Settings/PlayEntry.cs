/*
 * Holds one game's play record, as either a single match or a list of matches, along with its
 * saved files and start and end times.
 */
namespace Garmeza.Gui.Settings;

public sealed class PlayEntry
{
    public required string Game { get; init; }
    public MatchSummary? Match { get; init; }
    public List<MatchSummary> Matches { get; } = new();
    public List<SavedFile> Files { get; } = new();

    public DateTime Start { get; set; } = default;
    public DateTime End { get; set; } = default;

    public bool IsMatch => Match is not null;
    /// <summary>
    /// When Match is set, only Match is yielded and Matches is ignored; otherwise Matches is
    /// returned, which may be empty.
    /// </summary>
    public IEnumerable<MatchSummary> AllMatches => (Match is { } m) ? new[] { m } : Matches;
}
