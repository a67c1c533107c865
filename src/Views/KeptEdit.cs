
namespace Garmeza.Gui.Views;

/// <summary>
/// An accepted join, as another process needs to read it.
/// </summary>
public sealed record KeptEdit(
IReadOnlyList<string> Paths,
CutState Cut,
bool[] Eyes,
(double First, double Span)? Range)
{
/// <summary>
/// Redeclared as get-only, so Eyes and Range cannot be replaced through a with-expression.
/// </summary>
public bool[] Eyes { get; } = Eyes;

public (double First, double Span)? Range { get; } = Range;

/// <summary>
/// Stamped in UTC when the record is created, unless an init sets it.
/// </summary>
public DateTime Saved { get; init; } = DateTime.UtcNow;

public (long Seconds, long Source)? Expected { get; init; }

public int[]? LaneTracks { get; init; }

/// <summary>The joined file, with its time stamp.</summary>
public (DateTime Stamp, string File)? Exported { get; init; }
}
