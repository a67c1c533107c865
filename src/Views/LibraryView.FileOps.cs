/*
 * Brings dropped or picked files and folders into a library folder by copying or moving them, and
 * renames, deletes and undoes, reporting each result as a Notice. Bring runs on plain paths and
 * returns a Brought tally, which SayBrought turns into one notice. A rename goes from RenamePicked
 * through Renamed, which checks the name, to MoveNameAsync, which does it; RenameAgainAsync is
 * then recorded in UndoSteps for both directions. Deletes go through Remove, which uses the
 * settable Removing routine or Erase, and Said and Bin turn the Erasure or Binned result into a
 * notice and an undo step. The end of the file builds the filter flyout and works out which
 * narrowings the current tab already implies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public partial class LibraryView : UserControl, IHeaderTools, IKeepsPlace
{
    /// <summary>
    /// Take handles one file, and the loop below feeds it single paths or every file of a folder
    /// tree. Each file adds to exactly one counter, or to none when it is skipped: Refused for
    /// kinds the library does not hold, Failed, Stayed, or Written. Made gets the from and to paths
    /// of what now exists at the target, with a flag saying whether the source was removed.
    /// Cancellation stops at the next file and does not undo earlier ones.
    /// </summary>
    private static Brought Bring(IReadOnlyList<string> paths, string folder, bool moving, Action<string, string> moved, CancellationToken stop) {
        Brought brought = new();
        // The copy routine can be replaced through Copying; CopyAside is used when nothing is set.
        var copy = Copying ?? CopyAside;
        void Take(string from, string into)
        {
            if (stop.IsCancellationRequested)
                return;
            if (!FileKinds.IsKnown(from))
            {
                brought.Refused++;
                return;
            }
            if (IsBeingRecorded(new(from)))
            {
                brought.Failed++;
                return;
            }
            string target = Path.Combine(into, Path.GetFileName(from));
            // A file dropped onto its own folder is already where a move would put it, so nothing
            // happens; a copy goes to a free name instead, such as "clip (2).mp4".
            if (string.Equals(Path.GetFullPath(from), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
            {
                if (moving)
                    return;
                target = FreeName(into, Path.GetFileName(from));
            }
            else if (File.Exists(target) || Directory.Exists(target))
                target = FreeName(into, Path.GetFileName(from));
            // On OneDrive a move is tried first; the copy below is what is left
            // when it does not take.
            if (moving && OnOneDrive(from, into))
            {
                try
                {
                    Directory.CreateDirectory(into);
                    File.Move(from, target);
                }
                catch (Exception)
                {
                    // Anti-virus has the file, or it is read-only, or there is no
                    // such folder. The copy below is tried instead.
                }
                // Success is judged by what is on disk rather than by the exception: the source
                // must be gone and the target present.
                if (!File.Exists(from) && File.Exists(target))
                {
                    moved(from, target);
                    brought.Made.Add((from, target, true));
                    brought.Written++;
                    return;
                }
            }
            // The copy is written as "name.ext.part" and renamed once complete, so an interrupted
            // copy never sits under the final name; on failure the part file is removed.
            string part = target + ".part";
            try
            {
                Directory.CreateDirectory(into);
                copy(from, part, stop);
                File.Move(part, target);
            }
            catch (Exception)
            {
                try { File.Delete(part); } catch (Exception) { /* the half-made file is not worth more */ }
                brought.Failed++;
                return;
            }
            // A move outside OneDrive is a copy followed by deleting the source. The moved
            // callback runs only once the source is really gone.
            if (moving)
            {
                try
                {
                    File.Delete(from);
                }
                catch (Exception)
                {
                    // It is there in both places now, which is all that was asked.
                    brought.Stayed++;
                    // The false flag records that the source still exists, and Written is not
                    // counted, so SayBrought reports it as Stayed.
                    brought.Made.Add((from, target, false));
                    return;
                }
                moved(from, target);
            }
            brought.Made.Add((from, target, moving));
            brought.Written++;
        }
        foreach (string picked in paths)
        {
            if (stop.IsCancellationRequested)
                break;
            // Trailing separators are trimmed so that GetFileName of a folder path gives the
            // folder's own name; null or empty entries are skipped.
            string path = Path.TrimEndingDirectorySeparator(picked ?? "");
            if (path.Length == 0)
                continue;
            // With no target folder, every path counts as a failure.
            if (folder.Length == 0)
            {
                brought.Failed++;
                continue;
            }
            if (File.Exists(path))
            {
                Take(path, folder);
                continue;
            }
            // Paths that are neither file nor folder are skipped without being counted.
            if (!Directory.Exists(path))
                continue;
            // The folder and its whole tree.
            string named = Path.GetFullPath(path);
            string cap = Path.GetFullPath(folder);
            // When a folder of that name already exists in the target, the tree is merged into it,
            // and clashing files get free names through Take.
            string taken = Path.Combine(cap, Path.GetFileName(named));
            if (string.Equals(named, taken, StringComparison.OrdinalIgnoreCase))
            {
                if (moving)
                    continue;
                taken = FreeFolderName(cap, Path.GetFileName(named));
            }
            else if (File.Exists(taken))
                taken = FreeFolderName(cap, Path.GetFileName(named));
            // A separator is appended to both paths so that "C:\Clips2" does not look like it is
            // inside "C:\Clips". For example, named "C:\Clips" and cap "C:\Clips\Sub" give
            // "C:\Clips\Sub\", which starts with "C:\Clips\", so the drop is refused. Dropping a
            // folder into itself is refused the same way.
            if ((cap + Path.DirectorySeparatorChar).StartsWith(named + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                // Into its own subfolder, which is asking for a tree of infinite depth.
                brought.Failed++;
                continue;
            }
            try
            {
                // Folders lists only the directories created here, not existing ones that were
                // merged into.
                if (!Directory.Exists(taken))
                    // The folders made here.
                    brought.Folders.Add(taken);
                Directory.CreateDirectory(taken);
                // The file list is taken in full before any file is moved, so the walk does not
                // run over a tree that is changing under it.
                foreach (string from in Directory.EnumerateFiles(named, "*", SearchOption.AllDirectories).ToList())
                {
                    // Each file keeps its subfolder. For named "C:\A" and the file "C:\A\x\y.mp4"
                    // this gives "x", so the file goes to taken\x; a file at the top gives "".
                    string relative = Path.GetDirectoryName(Path.GetRelativePath(named, from)) ?? "";
                    Take(from, Path.Combine(taken, relative));
                }
                if (moving)
                {
                    // Whatever still holds a file is kept; Delete only takes an empty one.
                    foreach (string gone in Directory.EnumerateDirectories(named, "*", SearchOption.AllDirectories).OrderByDescending((string one) => one.Length).Append(named).ToList())
                    {
                        try
                        {
                            if (!Directory.EnumerateFileSystemEntries(gone).Any())
                                Directory.Delete(gone);
                        }
                        catch (Exception) { /* anti-virus has one open, or it is the cloud's */ }
                    }
                }
            }
            catch (Exception)
            {
                // An error while walking the tree counts the whole folder as a single failure,
                // even if some of its files were already taken.
                brought.Failed++;
            }
        }
        return brought;
    }

    private void SayBrought(Brought brought, bool moving, string? key, UndoStep? undo = null)
    {
        // Only one notice is shown, chosen in this order: failures (with the Stayed note as
        // detail), Stayed alone, the written count with Undo when a step is given, everything
        // refused, and finally the in-progress wording when a key is given. With nothing counted
        // and no key, nothing is shown.
        string? detail = brought.Stayed > 0 ? string.Format(CultureInfo.CurrentCulture, Language.Of("{0} of them were copied here, but the originals are in use and stay where they were."), brought.Stayed) : null;
        if (brought.Failed > 0)
            Notice?.Invoke(new()
            {
                Title = string.Format(CultureInfo.CurrentCulture, Language.Of("{0} of them could not be copied here."), brought.Failed),
                Detail = detail,
                Tone = NoticeTone.Problem,
                Key = key,
            });
        else if (detail is not null)
            Notice?.Invoke(new() { Title = detail, Tone = NoticeTone.Problem, Key = key });
        else if (brought.Written > 0)
            Notice?.Invoke(new()
            {
                Title = string.Format(CultureInfo.CurrentCulture, Language.Of(moving ? "Moved {0} here." : "Copied {0} here."), string.Format(CultureInfo.CurrentCulture, Language.Count(brought.Written, "1 file", "{0} files"), brought.Written)),
                Key = key,
                Actions = undo is null ? [] : [new(Language.Of("Undo"), () => UndoSteps.Back(undo))],
            });
        else if (brought.Refused > 0)
            Notice?.Invoke(new() { Title = Language.Of("The Library holds clips and screenshots. Nothing dropped was one."), Tone = NoticeTone.Problem, Key = key });
        else if (key is not null)
            Notice?.Invoke(new() { Title = Language.Of(moving ? "Moving here." : "Copying here."), Key = key });
    }

    private async void RenamePicked()
    {
        if (AskForName is null || _settings is null)
            return;
        string? path = FirstPicked();
        if (path is null || IsAllEntry(path))
            return;
        bool folder = IsFolderEntry(path);
        string name = Path.GetFileName(path);
        // A file's name is offered without its extension, which Renamed puts back; a folder's name
        // is offered whole.
        string selected = folder ? name : Path.GetFileNameWithoutExtension(path);
        string? typed = await AskForName(Language.Of("Rename"), Language.Of("New name"), selected);
        var (to, problem) = Renamed(path, typed, folder);
        // A problem is shown even though to is null in that case; a null to with no problem means
        // nothing changed.
        if (problem is not null)
            Notice?.Invoke(problem);
        if (to is null || !await MoveNameAsync(path, to, folder))
            return;
        // The undo step only exists once the rename has worked, and it renames in either direction
        // through RenameAgainAsync.
        UndoSteps.Done(new UndoStep
        {
            Back = () => RenameAgainAsync(to, path, folder, back: true),
            Forward = () => RenameAgainAsync(path, to, folder, back: false),
        });
    }

    // Undoing and redoing name the file the old way round, and it may no longer be
    // there or may have somewhere to go to.
    private async Task<bool> RenameAgainAsync(string from, string to, bool folder, bool back)
    {
        // The file may have been moved or deleted since, or another item may now hold the old
        // name; either way nothing is renamed and a notice explains it.
        if ((folder ? Directory.Exists(from) : File.Exists(from)) && !Taken(from, to))
            return await MoveNameAsync(from, to, folder);
        Notice?.Invoke(new()
        {
            Title = Language.Of(back ? "Could not undo that." : "Could not redo that."),
            Detail = string.Format(CultureInfo.CurrentCulture, Language.Of("{0} could not be renamed."), Path.GetFileName(from)),
            Tone = NoticeTone.Problem,
        });
        return false;
    }

    /// <summary>
    /// A change of case alone, such as "clip.mp4" to "Clip.mp4", is the same path and is not
    /// counted as taken.
    /// </summary>
    internal static bool Taken(string from, string to) =>
        !string.Equals(Path.GetFullPath(from), Path.GetFullPath(to), StringComparison.OrdinalIgnoreCase) && (File.Exists(to) || Directory.Exists(to));

    private async Task<bool> MoveNameAsync(string path, string to, bool folder)
    {
        // The preview lets go of the file first, so that it can be renamed, and
        // the renamed file's poster is dropped.
        await HoverPreview.LetGoOf([path]);
        // After the move, a file's poster is forgotten in the background and favourites follow the
        // new path. Afterwards only the renamed item stays picked, the list is refreshed and the
        // anchor moves to its new index.
        try
        {
            if (folder)
                Directory.Move(path, to);
            else
            {
                File.Move(path, to);
                _ = Task.Run(() => Posters.Forget([path]));
            }
            Stars!.Rename(path, to);
        }
        catch (Exception)
        {
            Notice?.Invoke(new()
            {
                Title = string.Format(CultureInfo.CurrentCulture, Language.Of("{0} could not be renamed."), Path.GetFileName(path)),
                Tone = NoticeTone.Problem,
            });
            return false;
        }
        await TellMoved([(path, to)]);
        if (folder)
            _forward.Clear();
        _picked.Clear();
        _picked.Add(to);
        Refresh(true);
        _anchor = IndexOf(to);
        return true;
    }

    internal static (string? To, Notice? Problem) Renamed(string path, string? typed, bool folder)
    {
        // The extension is always kept. For "clip.mp4": typed "Best.MP4" ends with ".mp4" ignoring
        // case, so it is cut and re-added, giving "Best.mp4"; "Best" also gives "Best.mp4"; typed
        // ".mp4" or a blank entry changes nothing.
        typed = typed?.Trim();
        string name = Path.GetFileName(path);
        string ext = folder ? "" : Path.GetExtension(path);
        if (string.IsNullOrEmpty(typed) || typed == ext)
            return (null, null);
        string to = (typed.EndsWith(ext, StringComparison.OrdinalIgnoreCase) ? typed[..^ext.Length] : typed) + ext;
        if (to == name)
            return (null, null);
        if (to.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return (null, new() { Title = Language.Of("A file name cannot contain any of \\ / : * ? \" < > |"), Tone = NoticeTone.Problem });
        string targ = Path.Combine(Path.GetDirectoryName(path) ?? "", to);
        // A rename that only changes case is the same path, so the reserved-name and
        // already-exists checks are skipped for it.
        bool same = string.Equals(targ, path, StringComparison.OrdinalIgnoreCase);
        if (!same && FileKinds.DeviceName(to))
            return (null, new() { Title = Language.Of("Windows keeps this name for itself. Give it another."), Tone = NoticeTone.Problem });
        if (!same && (File.Exists(targ) || Directory.Exists(targ)))
            return (null, new()
            {
                Title = string.Format(CultureInfo.CurrentCulture, Language.Of(Directory.Exists(targ) ? "There is already a folder called {0}." : "There is already a file called {0}."), to),
                Tone = NoticeTone.Problem,
            });
        return (targ, null);
    }

    /// <summary>
    /// Tries "stem (2).ext" through "stem (999).ext", checking only for an existing file; for
    /// "clip.mp4" the first try is "clip (2).mp4". After that, six hex characters from a new GUID
    /// take the place of the number.
    /// </summary>
    private static string FreeName(string folder, string name)
    {
        string stem = Path.GetFileNameWithoutExtension(name);
        string ext = Path.GetExtension(name);
        for (int n = 2; n < 1000; n++)
        {
            string candidate = Path.Combine(folder, stem + " (" + n.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")" + ext);
            if (!File.Exists(candidate))
                return candidate;
        }
        return Path.Combine(folder, stem + " (" + Guid.NewGuid().ToString("N")[..6] + ")" + ext);
    }

    // A folder keeps its whole name: "Nope" becomes "Nope (2)", and a name taken
    // by a file is taken for a folder too, since the two live in one place.
    private static string FreeFolderName(string folder, string name)
    {
        for (int n = 2; n < 1000; n++)
        {
            string candidate = Path.Combine(folder, name + " (" + n.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
                return candidate;
        }
        // After 998 taken names, a short GUID piece is used, as in FreeName.
        return Path.Combine(folder, name + " (" + Guid.NewGuid().ToString("N")[..6] + ")");
    }

    private void OnOpenFolder(object? sender, RoutedEventArgs e)
    {
        if (_settings is not null)
            Chrome.ShowInExplorer(CurrentFolder());
    }

    /// <summary>
    /// The work's result or exception completes the task. RunContinuationsAsynchronously keeps
    /// awaiting code from running on this thread, and the single-threaded apartment is only set on
    /// Windows.
    /// </summary>
    private static Task<T> OnItsOwnThread<T>(Func<T> work)
    {
        // A background thread of its own, in the single-threaded apartment.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { done.SetResult(work()); }
            catch (Exception ex) { done.SetException(ex); }
        }) { IsBackground = true, Name = "Delete" };
        if (OperatingSystem.IsWindows()) thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    private static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    // The routine every way of deleting goes through, when one is set.
    public static Func<IReadOnlyList<string>, bool, bool>? Removing { get; set; }

    // Falls back to Erase when Removing is not set.
    internal static Erasure Remove(IReadOnlyList<string> paths, bool toBin, nint owner) {
        // Removing is read once, so the check and the call see the same routine.
        var asked = Removing;
        return asked is null
            ? Erase(paths, toBin, owner)
            : Erasure.Of(paths, toBin, asked(paths, toBin));
    }

    // What a delete says: what could not be deleted, or what was, with Undo when
    // everything went to the Recycle Bin.
    public static Notice? Said(Erasure erased, Func<IReadOnlyList<string>, string> what, Action? undo = null) {
        // When the user declined, the kept list is ignored, so no failure is reported. Otherwise
        // the notice names what was kept, else what was destroyed, else what was binned, and
        // offers Undo only when nothing was kept or destroyed.
        IReadOnlyList<string> kept = erased.Declined ? [] : erased.Kept;
        IReadOnlyList<string> moves = kept.Count > 0 ? kept : erased.Destroyed.Count > 0 ? erased.Destroyed : erased.Binned;
        if (moves.Count == 0)
            return null;
        return new()
        {
            Title = string.Format(CultureInfo.CurrentCulture, Language.Of(kept.Count switch
            {
                > 0 => "Could not delete {0}.",
                _ when erased.Destroyed.Count > 0 => moves.Count == 1 ? "{0} has been permanently deleted." : "{0} have been permanently deleted.",
                _ => moves.Count == 1 ? "{0} has been deleted." : "{0} have been deleted.",
            }), what(moves)),
            Tone = kept.Count > 0 ? NoticeTone.Problem : NoticeTone.Done,
            Actions = undo is not null && kept.Count == 0 && erased.Destroyed.Count == 0 ? [new(Language.Of("Undo"), undo)] : [],
        };
    }

    private UndoStep Bin(Binned binned)
    {
        // held is the entry Undo restores; each redo deletes again, replaces it with the new
        // Binned entry and moves the deadline to UndoFor after the new deletion. step is assigned
        // before either lambda can run.
        Binned held = binned;
        UndoStep? step = null;
        step = UndoSteps.Done(new UndoStep
        {
            Until = binned.At + UndoFor,
            Back = () => Unbin(held),
            Forward = async () =>
            {
                Binned? again = await DeleteAgainAsync(held);
                if (again is null)
                    return false;
                held = again;
                step!.Until = again.At + UndoFor;
                return true;
            },
        });
        return step;
    }

    internal static bool UndoKey(KeyEventArgs e)
    {
        // Modifiers must match exactly: Ctrl+Z goes back, and Ctrl+Y or Ctrl+Shift+Z goes forward.
        // The return tells whether a step was taken.
        if (e.Key == Key.Z && e.KeyModifiers == KeyModifiers.Control)
            return UndoSteps.Back();
        if ((e.Key == Key.Y && e.KeyModifiers == KeyModifiers.Control)
            || (e.Key == Key.Z && e.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Shift)))
            return UndoSteps.Forward();
        return false;
    }

    public event Action<IReadOnlyList<PickedMatch>>? MatchesDeleting;

    private static string MatchesDeleted(int count) =>
        string.Format(CultureInfo.CurrentCulture, Language.Count(count, "Match deleted.", "{0} matches deleted."), count);

    private void ForgetMatches(IReadOnlyList<PickedMatch> matches)
    {
        // Only matches that Take still returns are recorded, each with no file paths, and they go
        // into the same undo history as binned files.
        var forgotten = new List<((string, byte[]), IReadOnlyList<string>)>();
        foreach (PickedMatch one in matches)
        {
            if (Matches.Take(one.Match) is { } match)
                forgotten.Add((match, Array.Empty<string>()));
        }
        if (forgotten.Count == 0)
            return;
        UndoStep step = Bin(new Binned(Array.Empty<string>(), DateTime.UtcNow, DateTime.UtcNow, forgotten));
        Notice?.Invoke(new()
        {
            Title = MatchesDeleted(forgotten.Count),
            Tone = NoticeTone.Done,
            Actions = [new(Language.Of("Undo"), () => UndoSteps.Back(step))],
        });
        Refresh(true);
    }

    internal static Notice NotPutBack(IReadOnlyList<string> missing) => new()
    {
        Title = string.Format(CultureInfo.CurrentCulture,
            Language.Of(missing.Count == 1 ? "Could not put {0} back. It is still in the Recycle Bin." : "Could not put {0} back. They are still in the Recycle Bin."),
            missing.Count == 1 ? Path.GetFileName(missing[0]) : string.Format(CultureInfo.CurrentCulture, Language.Count(missing.Count, "1 file", "{0} files"), missing.Count)),
        Tone = NoticeTone.Problem,
    };

    internal static Erasure Erase(IReadOnlyList<string> paths, bool toBin, nint owner)
    {
        const uint FO_DELETE = 3;
        const int FOF_SILENT = 0x4;
        const int FOF_NOCONFIRMATION = 0x10;
        const int FOF_ALLOWUNDO = 0x40;
        const int FOF_NOERRORUI = 0x400;
        // ERROR_CANCELLED means the user said no to the shell's prompt, which is kept as declined.
        const int ERROR_CANCELLED = 1223;
        // Taken before the delete, so RecycleBin.Holding looks only at what was binned from this
        // moment on.
        DateTime since = DateTime.UtcNow;
        var operation = new ShFileOpStruct
        {
            hwnd = owner,
            wFunc = FO_DELETE,
            pFrom = string.Join("\0", paths) + "\0\0",
            fFlags = (ushort)((toBin ? FOF_ALLOWUNDO : FOF_NOCONFIRMATION) | FOF_NOERRORUI | FOF_SILENT),
        };
        bool declined = false;
        // Linux has no shell to ask: what goes to the bin goes to the freedesktop trash.
        if (!OperatingSystem.IsWindows())
            foreach (var path in paths)
                try { if (toBin) Trash.Put(path); else if (Directory.Exists(path)) Directory.Delete(path, true); else File.Delete(path); }
                catch (Exception) { /* what is left is judged below */ }
        else
        try
        {
            declined = SHFileOperationW(ref operation) == ERROR_CANCELLED;
        }
        catch (Exception) { /* what is left is judged below */ }
        Func<string, bool> holding = RecycleBin.Holding(paths, since);
        // A path counts as not deleted when it still exists or its drive is missing. Exceptions
        // above are swallowed, so the outcome is judged only by this check.
        return Erasure.Sort(paths, toBin, declined, path => DriveMissing(path) || Exists(path), holding);
    }

    public static string Size(long bytes)
    {
        // Below 1 MiB the size is shown in KB with no decimals, so 500 bytes shows as 0 KB. Below
        // 1 GiB it is whole MB, so 5,242,880 bytes is 5 MB. Above that, GB have two decimals.
        if (bytes < 1024L * 1024)
            return FileSizes.Said((bytes / 1024d).ToString("N0", Language.Numbers), FileSizes.Unit.KB);
        if (bytes < 1024L * 1024 * 1024)
            return FileSizes.Said((bytes / (1024d * 1024)).ToString("N0", Language.Numbers), FileSizes.Unit.MB);
        return FileSizes.Said((bytes / (1024d * 1024 * 1024)).ToString("N2", Language.Numbers), FileSizes.Unit.GB);
    }

    /// <summary>
    /// These narrowings are already implied by the current tab, so Filtering ignores them:
    /// Favorites on the favorites tab, Videos and Pictures on a kind tab, and Replays and
    /// Recordings unless this is the videos tab.
    /// </summary>
    private LibraryView.Narrowing Moot => (_favorites ? LibraryView.Narrowing.Favorites : 0)
        | (KindTab ? LibraryView.Narrowing.Videos | LibraryView.Narrowing.Pictures : 0)
        | (VideosTab ? 0 : LibraryView.Narrowing.Replays | LibraryView.Narrowing.Recordings);

    /// <summary>
    /// A kind tab is one that is not favorites, recent or a folder.
    /// </summary>
    private bool KindTab => !_favorites && _recent == 0 && _folderTab is null;

    private bool VideosTab => KindTab && _kind == FileKind.Replay && FileKinds.OneTab(_settings);

    private FileKind KindWritten(FileInfo file)
    {
        // The kind comes from the written record when there is one, else from the file's name,
        // else the default kind.
        var named = Named(_settings!, _written, file);
        return named?.Kind ?? FileKinds.EarlierKindOf(file.Name) ?? default;
    }

    /// <summary>
    /// The filter shows as active only outside the strip, and only when a narrowing beyond the moot
    /// ones is set.
    /// </summary>
    private bool Filtering => !_strip && (_narrowing & ~Moot) != 0;

    private void BuildFilters()
    {
        // Each row toggles its flag against the current state, so clicking a checked row clears
        // it.
        foreach (var (flag, _) in Narrowings)
        {
            var item = FilterRow(() => Narrow(flag, !_narrowing.HasFlag(flag)));
            _filterRows.Add((flag, item));
        }

        _matchAllRow = FilterRow(ToggleMatchAny);
        _filterWord = new() { FontSize = 12, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        FilterButton.Content = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 6,
            Children = { Icons.Ink("\uECFA", 14), _filterWord },
        };

        var flyout = new MenuFlyout
        {
            ItemsSource = new List<Control>(_filterRows.Select(static one => one.Item2)) { new Separator(), _matchAllRow },
        };
        // _filtersHeld stays true while the flyout is open, and the rows' wording is refreshed
        // when it opens and again when it closes.
        flyout.Opening += (_, _) => SayFilters();
        flyout.Opened += (_, _) => _filtersHeld = true;
        flyout.Closed += (_, _) => { _filtersHeld = false; SayFilters(); };
        FilterButton.Flyout = flyout;

        ClearFiltersButton.Content = Icons.Ink("\uE6D3", 12);
        ClearFiltersButton.Click += (_, _) => ClearFilters();
        SayFilters();
    }

    private static void SayRow(MenuItem row, string words, bool on)
    {
        MenuRows.Say(row, words);
        MenuRows.Mark(row, on);
    }
}
