using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public partial class LibraryView : UserControl, IHeaderTools, IKeepsPlace
{
    /// Copies the first picked picture to the clipboard as an SDR copy. A video is handed on to be shared that way instead.
    private async Task CopyAsSdr()
    {
        if (FirstPickedFile() is not { } file) return;
        if (FileKinds.IsVideo(file.Name)) { ShareRequested?.Invoke(file.FullName, "Copy as SDR"); return; }
        (var made, var was) = await SdrCopy.WriteAsync(file.FullName);
        var put = made is { } && await ExportCard.CopyAsync(TopLevel.GetTopLevel(this), made);
        Notice?.Invoke(new Notice { Title = put ? Language.Of("Copied") : was ?? Language.Of("The clipboard could not take it."), Tone = put ? NoticeTone.Done : NoticeTone.Problem });
    }

    /// Puts the picked files on the clipboard, to be copied or moved. Files that are being moved are marked as cut.
    private async void PutOnClipboard(bool moving)
    {
        var picked = await PickedItemsAsync();
        if (picked.Count == 0 || TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard) return;
        try
        {
            // The service is tried first, and the clipboard data object is used only when it does
            // not take the files. Both get 2 for a move and 1 for a copy.
            if (!await ClipboardFiles.ToServiceAsync(picked.Select(file => file.Item1).ToList(), moving ? 2 : 1))
                await clipboard.SetDataAsync(new ClipboardFiles(picked.Select(file => file.Item2), moving ? 2 : 1));
        }
        catch (Exception)
        {
            // On failure the earlier cut marks are kept unchanged.
            return;
        }
        // Cut marks are replaced, not added to, so only the latest move shows as cut.
        _cut.Clear();
        if (moving)
            foreach (var file in picked)
                _cut.Add(file.Item1);
        Restyle();
    }

    /// Deletes again what an undo brought back. This covers the files that still exist, and every matched file whose
    /// companions are all gone. It returns what was removed, so the step can be undone once more.
    private async Task<Binned?> DeleteAgainAsync(Binned binned)
    {
        var paths = binned.Paths.Where(Exists).ToList();
        if (paths.Count > 0) await HoverPreview.LetGoOf(paths);
        var top = TopLevel.GetTopLevel(this);
        IntPtr owner = 0;
        if ((top?.TryGetPlatformHandle() as IPlatformHandle) is { } handle)
            owner = handle.Handle;
        var taken = DateTime.UtcNow;
        var erased = Erasure.Of([], true, true);
        if (paths.Count > 0)
        {
            // Erasures run one after another: each one waits for the one before it to finish.
            var before = _erasing;
            // A new gate is published before awaiting the previous one, so a later call always
            // queues behind this call, even when this call fails.
            var done = new TaskCompletionSource();
            _erasing = done.Task;
            try
            {
                await before;
                // With a Removing handler set, removal runs on the calling thread. Without one it
                // is moved to its own thread.
                erased = Removing is not null
                    ? Remove(paths, true, owner)
                    : await OnItsOwnThread(() => Remove(paths, true, owner));
            }
            finally
            {
                // Released in finally so that a throwing removal never leaves every later erasure
                // waiting forever.
                done.SetResult();
            }
            var gone = erased.Gone;
            if (gone is { Count: > 0 })
            {
                _ = Task.Run(() => Thumbnails.Forget(gone));
                FilesGone?.Invoke(gone);
            }
        }
        var attached = new List<((string, byte[]), IReadOnlyList<string>)>();
        // A matched video is deleted only when none of its companion files exist any more. A
        // failed delete is skipped, and that match is left out of the result.
        foreach (((var video, var content), var little) in binned.Matches)
            if (!little.Any(Exists))
                try
                {
                    if (File.Exists(video))
                    {
                        File.Delete(video);
                        // Only matches that were actually deleted are recorded, with their
                        // content, so that undoing this step can bring back exactly these.
                        attached.Add(((video, content), little));
                    }
                }
                catch (Exception)
                {
                }
        Refresh(true);
        // When nothing was erased and no match was deleted, there is nothing to undo again, so
        // null is returned instead of an empty record.
        if (erased.Binned.Count == 0 && attached.Count == 0)
        {
            Notice?.Invoke(new Notice { Title = Language.Of("Could not redo that."), Tone = NoticeTone.Problem });
            return null;
        }
        return new Binned(erased.Binned, taken, DateTime.UtcNow, attached);
    }
}
