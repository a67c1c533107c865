namespace Garmeza.Gui.Views;

/// <summary>What a window is to open, and on what terms.</summary>
public sealed record Opening(string Path, IReadOnlyList<string> Order)
{
    /// <summary>
    /// No order given, so the window has nothing to step to.
    /// </summary>
    public Opening(string path) : this(path, []) { }

    /// <summary>Where the clock is to stand, in seconds from the clip's start.</summary>
    public double? At { get; init; }

    /// <summary>Whether the clock is to run the moment the window stands.</summary>
    public bool? Playing { get; init; }

    /// <summary>The range a window opened into — its start and end — so the clock can be
    /// promised the moment it runs; null where the opener had no such range.</summary>
    public (double Start, double End)? Range { get; init; }
}
