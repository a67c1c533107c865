/*
 * Deletes picked library items and reverses two earlier operations. DeletePicked takes the held
 * matches and picked paths and asks for confirmation before a permanent delete. It then waits for
 * the hover preview to let go of the files and removes them, either inline through Removing or on
 * a separate thread chained behind _erasing. Afterwards it updates stars, thumbnails and matches,
 * records an undo step when everything went to the bin, and posts a notice. Unbring moves brought
 * files back, bins copies and deletes emptied folders. Unbin first waits on _erasing, so it runs
 * only after any erasure in progress, and then puts binned files and their forgotten matches back.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Rendering;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garmeza.Gui.Settings;
using Color = Avalonia.Media.Color;

namespace Garmeza.Gui.Views;

public partial class LibraryView : UserControl, IHeaderTools, IKeepsPlace
{
    /// <summary>
    /// Which facets are narrowing the items.
    /// </summary>
    [Flags]
    private enum Narrowing
    {
        /// <summary>
        /// Each facet is its own bit, so facets combine with OR; for example Favorites | Videos is
        /// 1 + 4 = 5, and None (0) means nothing narrows.
        /// </summary>
        None = 0,
        Favorites = 1 << 0,
        Hdr = 1 << 1,
        Videos = 1 << 2,
        Pictures = 1 << 3,
        Replays = 1 << 4,
        Recordings = 1 << 5
    }

    /// <summary>
    /// Deletes the picked items, to the Recycle Bin or, once the user agrees, permanently.
    /// </summary>
    private async void DeletePicked(bool permanent)
    {
        // The held matches are taken and cleared at once, so a later call cannot reuse them; null
        // becomes an empty list.
        IReadOnlyList<PickedMatch> matches = _heldMatches ?? Array.Empty<PickedMatch>();
        _heldMatches = null;
        if (matches.Count > 0)
            MatchesDeleting?.Invoke(matches);

        IReadOnlyList<string> paths = PickedPaths();
        // Held matches with nothing picked are only forgotten, and no file is touched.
        if (matches.Count > 0 && paths.Count == 0)
        {
            ForgetMatches(matches);
            return;
        }

        HashSet<string> matchFiles = matches.SelectMany(one => one.Files).Select(file => file.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // This is true only when every picked path belongs to a held match, and it switches the
        // prompt to match wording.
        bool wholeMatches = matches.Count > 0 && paths.All(matchFiles.Contains);
        if (paths.Count == 0)
            return;

        // A single folder among the paths switches the prompt from file wording to item wording.
        int folders = paths.Count(IsFolderEntry);
        string named = Named(paths);
        if (permanent)
        {
            // Without a Confirm callback a permanent delete does not go ahead at all.
            if (Confirm == null)
                return;

            string text = wholeMatches
                ? string.Format(CultureInfo.CurrentCulture, Language.Count(matches.Count, "Delete this match permanently?", "Delete these {0} matches permanently?"), matches.Count)
                : string.Format(CultureInfo.CurrentCulture, folders > 0
                    ? Language.Count(paths.Count, "Delete this folder permanently?", "Delete these {0} items permanently?")
                    : Language.Count(paths.Count, "Delete this file permanently?", "Delete these {0} files permanently?"), paths.Count);
            string gone = string.Format(CultureInfo.CurrentCulture, Language.Of("{0} will not go to the Recycle Bin. This cannot be undone."), named);
            // The singular answer is used for one path or one whole match; two files of one match
            // give paths.Count 2 but still "Delete permanently".
            string answer = paths.Count == 1 || wholeMatches && matches.Count == 1 ? "Delete permanently" : "Delete them permanently";

            if (!await Confirm(text, gone, answer))
                return;

            // Paths that vanished while the dialog was open are dropped, and if none remain the
            // view only refreshes.
            paths = paths.Where(Exists).ToList();
            if (paths.Count == 0)
            {
                Refresh(true);
                return;
            }
        }

        // When the preview cannot release the files at once, this waits and then drops paths that
        // vanished meanwhile.
        Task letGo = HoverPreview.LetGoOf(paths);
        if (!letGo.IsCompleted)
        {
            await letGo;
            paths = paths.Where(Exists).ToList();
        }

        nint owner = TopLevel.GetTopLevel(this)?.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        // The start time, together with the end time, is stored in the Binned record for the undo
        // step.
        DateTime started = DateTime.UtcNow;
        Erasure erased;
        // With a Removing hook, Remove runs inline on this thread and is not chained through
        // _erasing.
        if (Removing != null)
        {
            erased = Remove(paths, !permanent, owner);
        }
        else
        {
            // Each erasure waits for the task of the one before it and publishes its own, so
            // erasures run one after another.
            Task before = _erasing;
            var done = new TaskCompletionSource();
            _erasing = done.Task;
            try
            {
                await before;
                paths = paths.Where(Exists).ToList();
                if (paths.Count == 0)
                {
                    Refresh(true);
                    return;
                }

                bool toBin = !permanent;
                erased = await OnItsOwnThread(() => Remove(paths, toBin, owner));
            }
            finally
            {
                // Completing in finally releases the next waiter even after an early return or an
                // exception from Remove.
                done.SetResult();
            }
        }

        // Stars are dropped only for paths that are actually gone.
        Stars.Remove(paths.Where(path => erased.Gone.Contains(path)));
        IReadOnlyList<string> removed = erased.Gone;
        Task.Run(() => Thumbnails.Forget(removed));
        if (removed.Count > 0)
            FilesGone?.Invoke(removed);

        var taken = new List<((string, byte[]), IReadOnlyList<string>)>();
        foreach (PickedMatch match in matches)
        {
            List<string> files = match.Files.Select(file => file.Path).ToList();
            // A match is forgotten only when none of its files exist any more, and its record is
            // kept with its file list for undo.
            if (!files.Any(Exists) && Matches.Take(match.Match) is { } record)
                taken.Add((record, files));
        }

        Action? undo = null;
        // Undo is offered only when everything went to the bin; any destroyed or kept path means
        // no undo step.
        if (erased.Binned.Count > 0 && erased.Destroyed.Count == 0 && erased.Kept.Count == 0)
        {
            UndoStep step = Bin(new Binned(erased.Binned, started, DateTime.UtcNow, taken));
            undo = () => UndoSteps.Back(step);
        }

        Notice? said = Said(erased, Named, undo);
        if (said != null)
        {
            // When matches were forgotten, the headline counts the matches and the file message
            // moves into Detail.
            Notice?.Invoke(taken.Count != 0
                ? new Notice
                {
                    Title = MatchesDeleted(taken.Count),
                    Detail = said.Title,
                    Tone = said.Tone,
                    Actions = said.Actions
                }
                : said);
        }

        _picked.Clear();
        _anchor = -1;
        Refresh(true);

        // The trailing separator is trimmed so a folder gives its own name; for example
        // "C:\Clips\Day1\" gives "Day1".
        string Named(IReadOnlyList<string> list) => list.Count == 1
            ? System.IO.Path.GetFileName(list[0].TrimEnd(System.IO.Path.DirectorySeparatorChar))
            : string.Format(CultureInfo.CurrentCulture, Language.Count(list.Count, "This item", "These {0} items"), list.Count);
    }

    /// <summary>
    /// Takes back what was brought in: moved files go back where they came from, copies are removed and emptied
    /// folders are tidied away.
    /// </summary>
    /// <returns>Whether anything at all was undone.</returns>
    private async Task<bool> Unbring(Brought made)
    {
        // Releases the preview's hold on the destination files and waits for any bringing still in
        // progress.
        await HoverPreview.LetGoOf(made.Made.Select(one => one.Item2).ToArray());
        await _bringing;

        Action<string, string, CancellationToken> copy = Copying ?? CopyAside;
        var back = new List<(string, string)>();
        int failed = 0;
        // Item3 marks a move: Item1 is where the file came from and Item2 is where it went.
        List<(string, string, bool)> moves = made.Made.Where(one => one.Item3).ToList();
        if (moves.Count > 0)
        {
            await Task.Run(() =>
            {
                foreach ((string from, string to, _) in moves)
                {
                    try
                    {
                        // On the same root the file moves straight back; across roots it is copied
                        // back and the brought file deleted.
                        if (string.Equals(System.IO.Path.GetPathRoot(from), System.IO.Path.GetPathRoot(to), StringComparison.OrdinalIgnoreCase))
                        {
                            File.Move(to, from);
                        }
                        else
                        {
                            copy(to, from, CancellationToken.None);
                            File.Delete(to);
                        }

                        // Only successful moves are recorded, as (to, from) pairs, for stars and
                        // thumbnails.
                        back.Add((to, from));
                    }
                    catch (Exception)
                    {
                        // A failure is counted and not rethrown, and the count is read only after
                        // the task has been awaited.
                        failed++;
                    }
                }
            });
        }

        // Copies that still exist are removed to the bin, with true matching the to-bin flag
        // DeletePicked passes.
        List<string> copies = made.Made.Where(one => !one.Item3 && File.Exists(one.Item2)).Select(one => one.Item2).ToList();
        if (copies.Count > 0)
        {
            nint owner = TopLevel.GetTopLevel(this)?.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
            Erasure erased = Removing != null
                ? Remove(copies, true, owner)
                : await OnItsOwnThread(() => Remove(copies, true, owner));
            // Every copy not reported gone counts as a failure; for example 3 copies with 2 gone
            // adds 1.
            failed += copies.Count - erased.Gone.Count;
            IReadOnlyList<string> gone = erased.Gone;
            if (gone != null && gone.Count > 0)
            {
                Task.Run(() => Thumbnails.Forget(gone));
                FilesGone?.Invoke(gone);
            }
        }

        foreach (string folder in made.Folders.Where(Directory.Exists).ToList())
        {
            try
            {
                // Ordering by descending length visits deeper folders before their parents and the
                // root folder last, so a parent emptied by deleting its children is removed in the
                // same pass.
                foreach (string inner in Directory.EnumerateDirectories(folder, "*", SearchOption.AllDirectories).OrderByDescending(one => one.Length).Append(folder).ToList())
                {
                    if (!Directory.EnumerateFileSystemEntries(inner).Any())
                        Directory.Delete(inner);
                }
            }
            catch (Exception)
            {
                // A folder that cannot be tidied is left as it is.
            }
        }

        // Stars follow each file from its destination back to its origin.
        foreach ((string from, string to) in back)
            Stars.Rename(from, to);

        if (back.Count > 0)
        {
            Task.Run(() => Thumbnails.Move(back));
            await TellMoved(back);
        }

        Refresh(true);
        if (failed > 0)
        {
            Notice?.Invoke(new Notice
            {
                Title = Language.Of("Could not undo that."),
                Detail = string.Format(CultureInfo.CurrentCulture, Language.Of("{0} of them could not be put back."), failed),
                Tone = NoticeTone.Problem
            });
        }

        // This returns false only when every entry failed; 4 entries with 4 failures gives false.
        return failed < made.Made.Count;
    }

    /// <summary>
    /// Puts what went to the Recycle Bin back, together with the matches that were forgotten with it.
    /// </summary>
    /// <returns>Whether anything came back.</returns>
    private async Task<bool> Unbin(Binned binned)
    {
        nint owner = TopLevel.GetTopLevel(this)?.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        // Waits for any erasure in progress so the files have reached the bin before they are
        // restored.
        await _erasing;

        IReadOnlyList<string> back = await PutBackAsync(binned.Paths, binned.Since, owner);
        int restored = 0;
        foreach (((string, byte[]) record, IReadOnlyList<string> files) in binned.Matches)
        {
            // A match with files is restored only when at least one file exists again; a match
            // with an empty list is always put back.
            if (files.Count != 0 && !files.Any(Exists))
                continue;

            if (Matches.Put(record))
                restored++;
        }

        // Paths that PutBackAsync did not return are reported in a notice.
        List<string> missing = binned.Paths.Where(path => !back.Contains(path)).ToList();
        if (missing.Count > 0)
            Notice?.Invoke(NotPutBack(missing));

        Refresh(true);
        // Success means a match came back or any binned path exists now.
        return restored > 0 || binned.Paths.Any(Exists);
    }
}
