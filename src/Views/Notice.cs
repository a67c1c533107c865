using System;
using System.Collections.Generic;

namespace Garmeza.Gui.Views;

/// <summary>
/// Closes defaults to true, so a button dismisses its notice unless it says otherwise. Accented
/// true makes this the accent button; false keeps it plain; left null, the first action is the
/// accent one unless another asks for it.
/// </summary>
public sealed record NoticeAction(string Label, Action Run, bool Closes = true, bool Navigates = false, bool? Accented = null);

public sealed class Notice
{
    public required string Title { get; init; }
    public string? Detail { get; init; }
    public NoticeTone Tone { get; init; }
    public Action? Click { get; init; }
    public bool ClickNavigates { get; init; }
    public string? Key { get; init; }
    public bool Standing { get; init; }
    public bool Copyable { get; init; }
    public bool Waiting { get; init; }
    /// <summary>
    /// Starts empty rather than null, so a notice with no buttons can be iterated without a check.
    /// </summary>
    public IReadOnlyList<NoticeAction> Actions { get; init; } = [];
    public string? Copied { get; init; }
}
