using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>A match brought back from history, with its saved files and, where given, an action
/// tied to it in the history.</summary>
public sealed record PickedMatch(
    MatchSummary Match,
    IReadOnlyList<SavedFile> Files,
    Action? InHistory = null);
