/*
 * Reverts pictures with undo and redo, opens or enters entries, copies picked paths, and pastes
 * clipboard files into this folder. Reverting first waits for the hover preview to let go of the
 * paths, then does the file work on the thread pool, refreshes the listing and reports failures as
 * a notice. Moves are queued in _starsMoved and _recordsMoved. MoveStars and TellRecordsMoved
 * drain those queues, and StopBringing calls both after cancelling the work in _working and
 * waiting briefly for it. TellMoved passes each move on to the stored edits, in call order, and
 * then to the recorder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using System.Runtime.Versioning;
using System.Text;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public partial class LibraryView : UserControl, IHeaderTools, IKeepsPlace
{
    /// <summary>Reverts the given pictures to their originals. What was set aside can be put
    /// back with undo.</summary>
    private async void RevertPictures(IReadOnlyList<string> paths)
    {
        if (paths.Count == 0) return;
        // When the task has already finished, no await happens, so the method carries on without
        // yielding.
        var letGo = HoverPreview.LetGoOf(paths.ToArray());
        if (!letGo.IsCompleted) await letGo;
        var aside = new List<(string, string, KeptPictureEdit)>();
        // ToList runs the side-effecting filter once, inside Task.Run. A non-null result from
        // Revert marks that path as failed. The aside list is filled on the pool thread and read
        // only after the await.
        var failed = await Task.Run(() => paths.Where(path =>
        {
            // The edit is set aside before reverting so that undo can put it back.
            var kept = PictureEdits.SetAside(path);
            if (PictureEdits.Revert(path) is not null) return true;
            if (kept is { } one) aside.Add((path, one.Item1, one.Item2));
            return false;
        }).ToList());
        // Counts only successes: for example, 5 paths with 2 failures adds 3.
        PicturesRevertedForTest += paths.Count - failed.Count;
        Refresh(false);
        // Only pictures that were reverted and had something set aside take part in undo. With
        // none, no step is recorded.
        if (aside.Count > 0)
        {
            UndoSteps.Done(new UndoStep
            {
                Back = () => RevertAgainAsync(aside, true),
                Forward = () => RevertAgainAsync(aside, false),
            });
        }
        if (failed.Count > 0)
        {
            // With one failure the notice names the file, otherwise it gives the count, for
            // example "3 pictures could not be reverted."
            Notice?.Invoke(new Notice
            {
                Title = string.Format(CultureInfo.CurrentCulture,
                    Language.Count(failed.Count, "{0} could not be reverted.", "{0} pictures could not be reverted."),
                    failed.Count == 1 ? Path.GetFileName(failed[0]) : failed.Count.ToString(CultureInfo.CurrentCulture)),
                Tone = NoticeTone.Problem,
            });
        }
    }

    /// <summary>Puts the kept edits back, or reverts the pictures again. True when at least one
    /// picture was done.</summary>
    private async Task<bool> RevertAgainAsync(IReadOnlyList<(string, string, KeptPictureEdit)> pictures, bool back)
    {
        var letGo = HoverPreview.LetGoOf(pictures.Select(one => one.Item1).ToArray());
        if (!letGo.IsCompleted) await letGo;
        // The || short-circuits, so a file that no longer exists counts as failed without PutBack
        // or Revert being tried.
        var failed = await Task.Run(() => pictures.Where(one =>
            !File.Exists(one.Item1)
            || (back ? PictureEdits.PutBack(one.Item1, one.Item2, one.Item3) : PictureEdits.Revert(one.Item1)) is not null).ToList());
        Refresh(true);
        if (failed.Count > 0)
        {
            Notice?.Invoke(new Notice
            {
                Title = Language.Of(back ? "Could not undo that." : "Could not redo that."),
                Detail = string.Join("\n", failed.Select(one => Path.GetFileName(one.Item1))),
                Tone = NoticeTone.Problem,
            });
        }
        // For example, with 3 pictures and 1 failure this returns true, and with 3 failures it
        // returns false.
        return failed.Count < pictures.Count;
    }

    /// <summary>How many pictures were reverted.</summary>
    public int PicturesRevertedForTest { get; private set; }

    private void Open(string path)
    {
        // When the settings do not send this path to the default app, it is played here, with
        // every file in the listing.
        if (!OpensIn.DefaultApp(_settings, path))
        {
            PlayRequested?.Invoke(Listing(path));
            return;
        }
        if (!OpensIn.Launch(path))
        {
            // If the launch is refused, a notice is shown and the listing is refreshed.
            Notice?.Invoke(OpensIn.Refused(path));
            Refresh(false);
        }
    }

    /// <summary>The path to open, with every file listed here.</summary>
    private Opening Listing(string path)
        => new(path, _files.Select(file => file.FullName).ToList());

    private void OpenPicked()
    {
        var first = FirstPicked();
        if (first is not null) OpenEntry(first);
    }

    private void OpenEntry(string path)
    {
        // Folder entries are entered by name. While picking, a file confirms the picked set
        // instead of opening.
        if (IsFolderEntry(path))
        {
            Enter(Path.GetFileName(path));
            return;
        }
        if (_picking)
        {
            ChoosePicked();
            return;
        }
        Open(path);
    }

    /// <summary>Puts the paths of what is picked on the clipboard, one to a line.</summary>
    private async void CopyPaths()
    {
        var paths = PickedPaths();
        if (paths.Count == 0) return;
        try
        {
            // With no top level there is no clipboard and nothing is copied. Any clipboard error
            // is swallowed, so a failed copy is silent.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is not null)
                await clipboard.SetTextAsync(string.Join("\r\n", paths));
        }
        catch (Exception) { }
    }

    private async Task<bool> ClipboardHasFilesAsync()
    {
        try
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is null) return false;
            var files = await clipboard.TryGetFilesAsync();
            // A null list and an empty list both mean no files, and an exception also gives false.
            return files is not null && files.Length > 0;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Whether a screenshot is HDR.</summary>
    private static async Task<bool> HdrPictureAsync(string path)
    {
        // Only screenshots are checked, and other files give false without being read.
        if (!FileKinds.Matches(FileKind.Screenshot, path)) return false;
        try
        {
            return await Task.Run(() =>
            {
                // The Ultra HDR check comes first. Otherwise the probe's Hdr flag decides, and a
                // probe with no value gives false.
                if (SdrCopy.IsUltraHdr(path)) return true;
                var info = Clips.Probe(path, out _, out _);
                return info.HasValue && info.GetValueOrDefault().Hdr;
            });
        }
        catch (Exception) { return false; }
    }

    /// <summary>Brings in the files on the clipboard, moving them when they were cut.</summary>
    private async void PastePicked()
    {
        // Nothing is pasted without settings or while the view is Mixed.
        if (_settings is null || Mixed) return;
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null) return;
        IStorageItem[]? files;
        bool cut;
        try
        {
            files = await clipboard.TryGetFilesAsync();
            // If reading either the files or the cut flag fails, the paste is abandoned.
            cut = await ClipboardFiles.IsCutAsync(clipboard);
        }
        catch (Exception) { return; }
        if (files is null || files.Length == 0) return;
        // Storage items are turned into local paths, and a cut means the files are moved rather
        // than copied.
        await BringIn(files.Select(file => file.Path.LocalPath).ToList(), cut);
    }

    private Task BringIn(IReadOnlyList<string> paths, bool moving)
        => BringInAsync(paths, moving, null, true);

    /// <summary>Whether something like this is already being brought in.</summary>
    public bool Bringing
    {
        get
        {
            // _working is read once into a local so that the null check and IsCompleted see the
            // same task.
            var bringing = _working;
            return bringing is not null && !bringing.IsCompleted;
        }
    }

    /// <summary>Renames the favorites that were moved.</summary>
    private void MoveStars()
    {
        // Each dequeued pair renames a favorite from its old path to its new one until the queue
        // is empty.
        while (_starsMoved.TryDequeue(out var moved))
            Stars.Rename(moved.Item1, moved.Item2);
    }

    /// <summary>Sends a command to the running recorder.</summary>
    public Func<string, string, Task<GarmezaResponse>>? Send { get; set; }

    private async Task TellMoved(IReadOnlyCollection<(string Old, string New)> moved)
    {
        if (moved.Count > 0)
        {
            // MovedAway is read into a local before the null check and gets only the old paths.
            var movedAway = MovedAway;
            if (movedAway is not null)
                await movedAway(moved.Select(one => one.Old).ToList());
        }
        await TellMoved(Send, moved);
    }

    /// <summary>Tells the stored edits and the running recorder which files moved where.</summary>
    internal static async Task TellMoved(Func<string, string, Task<GarmezaResponse>>? send,
                                         IReadOnlyCollection<(string Old, string New)> moved)
    {
        if (moved.Count == 0) return;
        var files = moved.ToList();
        // Each update is chained onto StoresMoved, so store updates run one at a time in call
        // order, off the UI thread. ContinueWith runs even when an earlier update faulted. The
        // copied list keeps later changes to the caller's collection out.
        StoresMoved = StoresMoved.ContinueWith(_ =>
        {
            PictureEdits.Moved(files);
            if (KeptEdits.Enabled) KeptEdits.Moved(files);
        }, TaskScheduler.Default);
        if (send is null) return;
        var body = new StringBuilder();
        // Moving a.png to b.png adds "from=" and "to=" lines holding their full paths, each ending
        // in a newline.
        foreach (var (from, to) in moved)
        {
            body.Append("from=").Append(Path.GetFullPath(from)).Append('\n');
            body.Append("to=").Append(Path.GetFullPath(to)).Append('\n');
        }
        try
        {
            // A failed send is ignored, and the store updates are already queued by then.
            await send("FILES_MOVED", body.ToString());
        }
        catch (Exception) { }
    }

    private Task TellRecordsMoved()
    {
        var moved = new List<(string Old, string New)>();
        while (_recordsMoved.TryDequeue(out var one))
            moved.Add(one);
        return TellMoved(moved);
    }

    /// <summary>Stops bringing in, waiting a little for it to end.</summary>
    public void StopBringing()
    {
        // The wait is capped at two seconds, and a timeout or the task's own exception is ignored.
        // Queued moves are handled afterwards either way, and the task from TellRecordsMoved is
        // not awaited.
        _stopBringing.Cancel();
        try
        {
            _working?.Wait(TimeSpan.FromSeconds(2));
        }
        catch (Exception) { }
        MoveStars();
        TellRecordsMoved();
    }

    /// <summary>For tests, stands in for the copying.</summary>
    public static Action<string, string, CancellationToken>? Copying { get; set; }
    /// <summary>For tests, tells whether two paths are on one drive.</summary>
    public static Func<string, string, bool>? OneDriveForTest { get; set; }

    #pragma warning disable CA1416
    /// <summary>Whether two paths are on one drive.</summary>
    private static bool OnOneDrive(string from, string into)
    {
        // A test hook, when set, replaces the volume lookup entirely.
        var test = OneDriveForTest;
        if (test is not null) return test(from, into);
        try
        {
            string? fromDrive = VolumeOf(from), intoDrive = VolumeOf(into);
            // An unknown volume or an exception gives false, so the two paths are treated as being
            // on different drives. Volume names are compared without regard to case.
            return fromDrive is not null && string.Equals(fromDrive, intoDrive, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception) { return false; }
    }
    #pragma warning restore CA1416

    /// <summary>The volume a path is on, or null.</summary>
    [SupportedOSPlatform("windows")]
    private static string? VolumeOf(string path)
    {
        var line = new StringBuilder(1024);
        // GetVolumePathNameW fills the buffer, which holds up to 1024 characters, with the volume
        // mount point, for example "C:\". On failure this returns null.
        return GetVolumePathNameW(Path.GetFullPath(path), line, line.Capacity) ? line.ToString() : null;
    }

    /// <summary>Copies a file, stopping when asked, and keeps its last write time.</summary>
    private static void CopyAside(string from, string to, CancellationToken stop)
    {
        // The source allows other readers and deletion while it is read. The destination is
        // created or truncated and locked, and both streams use 1 MiB buffers.
        using (var src = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 1 << 20,
                                        FileOptions.SequentialScan))
        using (var dst = new FileStream(to, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
        {
            var line = new byte[1 << 20];
            int read;
            while ((read = src.Read(line, 0, line.Length)) > 0)
            {
                // Cancellation is checked after each read and before its write. The using blocks
                // close both streams when it throws.
                stop.ThrowIfCancellationRequested();
                dst.Write(line, 0, read);
            }
        }
        // The write time is set after both streams are closed, so the final flush cannot change it
        // again.
        File.SetLastWriteTimeUtc(to, File.GetLastWriteTimeUtc(from));
    }
}
