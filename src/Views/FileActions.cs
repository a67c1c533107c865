using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// What can be done with files from any window, handed to each window as
/// callbacks, so that the work doesn't live on one window alone.
public sealed record FileActions
{
    /// <summary>
    /// Every member is required, so a window can't be handed a bundle with a callback left out.
    /// </summary>
    public required Action<Notice> Notice { get; init; }

    /// <summary>
    /// Three strings in; the task gives the user's yes or no.
    /// </summary>
    public required Func<string, string, string, Task<bool>> Confirm { get; init; }

    /// <summary>
    /// Gives null when no name is given.
    /// </summary>
    public required Func<string, string, string, Task<string?>> AskForName { get; init; }
    public required Favorites Stars { get; init; }
    public required Action<Opening> Play { get; init; }

    public required Action<Opening> Edit { get; init; }
    public required Action<IReadOnlyList<string>> EditTogether { get; init; }

    public required Action<IReadOnlyList<string>> AddToEdit { get; init; }
    public required Func<bool> EditHasClip { get; init; }

    public required Action<string, string> Share { get; init; }

    /// <summary>
    /// The flag is passed through as is to whatever does the combining.
    /// </summary>
    public required Action<IReadOnlyList<string>, bool> Combine { get; init; }
    public required Func<bool> CanEncode { get; init; }

    public required Func<IReadOnlyList<string>> Encodable { get; init; }

    /// <summary>
    /// Gives null when there is no response to hand back.
    /// </summary>
    public required Func<string, string, Task<GarmezaResponse?>> Send { get; init; }

    /// <summary>
    /// Files that no longer exist, reported together so views can drop them.
    /// </summary>
    public required Action<IReadOnlyList<string>> Gone { get; init; }

    /// Files moved out of the folder, reported together.
    public required Func<IReadOnlyList<string>, Task> MovedAway { get; init; }
}
