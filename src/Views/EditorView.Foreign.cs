/*
 * Handles the editor's actions that reach outside the open clip: adding clips, closing, copying
 * the file to the clipboard, deleting it and exporting it. Most actions copy _path before awaiting
 * a modal card or confirmation, then check it again afterwards, so a reply never acts on a file
 * that was swapped in meanwhile. Deletion first moves the view to a neighbouring file, then erases
 * through FileDelete and offers an undo when everything went to the Recycle Bin. Export first
 * waits for pending webcam and clip-match reads, then shows an ExportCard whose events drive
 * pruning, portrait, play and edit handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
{
    /// <summary>Add clips picked out of The Library.</summary>
    private async Task PickAndAddAsync()
    {
        var pick = await PickFromLibraryAsync(Language.Of("Add from the Library"), count =>
            string.Format(System.Globalization.CultureInfo.CurrentCulture, Language.Count(count, "Add", "Add {0}"), count), false, true);

        // Result?.Count > 0 is false for a null Result, so only a pick holding at least one clip
        // is added.
        if (pick != null && pick.Result?.Count > 0) AddClips(pick.Result);

        Focus();
    }

    /// <summary>Ask whether to add from The Library or from files, and do it.</summary>
    private async Task AddMoreAsync()
    {
        // Returns when there is no modal layer or one is already open, so cards never stack.
        if (ModalLayer.For(this) is not { IsOpen: false } layer) return;

        var card = new AddChoiceCard();
        await layer.ShowAsync(card);

        // Library is a nullable choice: true means the Library, false means files, and null
        // (dismissed) does nothing.
        if (card.Library == true) await AddFromLibraryAsync();
        else if (card.Library == false) await PickClipsToAddAsync();

        Focus();
    }

    /// <summary>Close the open file, first asking whether to discard work held on it.</summary>
    private async Task CloseAsync()
    {
        if (HoldsWork && ModalLayer.For(this) is { } layer)
        {
            var path = _path;
            var card = DiscardCard(false);
            await layer.ShowAsync(card);

            Focus();

            // Keeps the current file unless discarding was confirmed and the same file is still
            // open.
            if (!card.Result || _path != path) return;
        }

        ShowNothing();
    }

    /// <summary>Put the open file on the clipboard.</summary>
    private async Task CopyFileAsync()
    {
        // Returns unless a file is open and the top level, its clipboard and its storage provider
        // all exist.
        if (!HasFile || TopLevel.GetTopLevel(this) is not { } top || top.Clipboard is not { } clipboard ||
            top.StorageProvider is not { } storage) return;

        var path = _path;
        FileCopiesForTest++;

        try
        {
            // Tries the ClipboardFiles service first; only when it reports false does the code
            // fall back to a storage item.
            if (await ClipboardFiles.ToServiceAsync(new[] { path }, DragDropEffects.Copy, null)) return;

            var file = await storage.TryGetFileFromPathAsync(path);
            if (file != null) await clipboard.SetDataAsync(new ClipboardFiles(new[] { file }, DragDropEffects.Copy, null, null));
        }
        catch (Exception)
        {
        }
    }

    /// <param name="permanent">Delete forever, or send it to the Recycle Bin.</param>
    public async void DeleteAsync(bool permanent)
    {
        // Returns while not reviewing, with no file, with an open pending, or during editing or
        // either kind of save.
        if (!Reviewing || !HasFile || _pendingOpen != 0 || _editing || _savingFrame || _saving) return;

        var path = _path;

        if (permanent)
        {
            if (_files?.Confirm is not { } confirm) return;

            var soFar = await confirm(Language.Of("Delete this file permanently?"),
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Language.Of("{0} will not go to the Recycle Bin. This cannot be undone."), Path.GetFileName(path)),
                "Delete permanently");

            Focus();

            // Repeats the guards after the await, and also checks that the file still exists on
            // disk.
            if (!soFar || _path != path || !File.Exists(path) || _pendingOpen != 0 || _editing || _savingFrame || _saving) return;
        }

        // When TakesWorkWith reports work on this path, discarding it must be confirmed before
        // deleting.
        if (TakesWorkWith?.Invoke(path) == true && ModalLayer.For(this) is { } layer)
        {
            var card = DiscardCard(true);
            await layer.ShowAsync(card);

            Focus();

            if (!card.Result || _path != path || _pendingOpen != 0 || _editing || _savingFrame || _saving) return;
        }

        Deleting?.Invoke(path);

        // Prefers the next file and falls back to the previous one; deleting the last of three
        // files moves to the second.
        var next = _steps.Next(path) ?? _steps.Previous(path);

        _goingAway.Add(path);
        // _dropping is true only while the view switches away, and the finally block clears it
        // even if loading throws.
        _dropping = true;
        try
        {
            if (next != null) Stepping(() => LoadFile(next));
            else ShowNothing();
        }
        finally
        {
            _dropping = false;
        }

        var films = _filmsClosed;

        // With no neighbour left, RanOut is raised only while Filling.
        if (next == null && Filling) RanOut?.Invoke();

        var owner = TopLevel.GetTopLevel(this)?.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;

        DeletesForTest++;
        // The time taken before the erase is what FileDelete.Undo and Redo receive to find this
        // deletion.
        var since = DateTime.UtcNow;
        Erasure gone = default!;
        var failed = false;
        try
        {
            gone = await OnItsOwnThread(() => FileDelete.To(path, permanent, films, owner));
        }
        catch (Exception)
        {
            // A failed erase only refreshes the file keys and then stops, with no undo and no
            // notice.
            failed = true;
        }
        finally
        {
            DeletesForTest--;
            _goingAway.Remove(path);
        }

        ShowFileKeys();

        if (failed) return;

        IUndoStep? step = null;

        // Undo is offered only when every removed file was binned and none destroyed, and only for
        // one minute.
        if (gone.Binned.Count > 0 && gone.Destroyed.Count == 0)
        {
            step = UndoSteps.Done(new UndoStep
            {
                Until = DateTime.UtcNow + TimeSpan.FromMinutes(1),
                Back = () => FileDelete.Undo(since, films),
                Forward = () => FileDelete.Redo(since, films)
            });
        }

        var said = LibraryView.Said(gone, some => Path.GetFileName(some[0]), step is { } undo
            ? () => Adopted?.Invoke(undo)
            : null);

        // When nothing went, only the notice is shown and no delete events are raised.
        if (gone.Gone.Count == 0)
        {
            if (said != null) Notice?.Invoke(said);
            return;
        }

        // Stars are dropped only for destroyed files, so binned ones keep theirs for an undo.
        _stars?.Remove(gone.Destroyed);

        _ = Task.Run(() => Refound?.Invoke(path));

        ShowStar();
        Exported?.Invoke(path);
        Deleted?.Invoke(path);

        if (said != null) Notice?.Invoke(said);
    }

    /// <summary>Wait for the webcam placement still being read for this file, and take it on.</summary>
    private async Task KnowWebcamAsync()
    {
        var read = _webcamRead;
        if (read == null || read.IsCompleted) return;

        var path = _path;
        // WhenAny waits without rethrowing a fault; the Status check below skips faulted or
        // cancelled reads.
        await Task.WhenAny(read);

        // Takes the result only when this same read is still current for the same file.
        if (read.Status == TaskStatus.RanToCompletion && _path == path && _webcamRead == read)
        {
            _webcamPlace = read.Result?.Item1;
            _webcamLook = read.Result?.Item2 ?? WebcamLook.AsItCame;
            ShowWebcamKey();
            ArrangePressesAgain();
        }
    }

    private async Task ExportAsync()
    {
        if (_info is null || ModalLayer.For(this) is not { } layer || Send == null) return;

        await KnowWebcamAsync();
        await ReadClipMatchesAsync();

        // The awaits above may have cleared _info, so it is checked again.
        if (_info is null) return;

        var info = _info.Value;

        EndFraming(true);

        var whole = _timeline.Duration > 0 ? _timeline.Duration : 1;
        var bytes = _together is { Bytes: > 0 } again ? again.Bytes : info.FileBytes;
        // A still image exports whole, so it has no range.
        var part = _still ? null : _timeline.Range;

        // The export source is built through OnMain, and a range is passed only when both of its
        // ends are set.
        var done = new ExportCard(OnMain(() => new ExportSource(_previewHost.Source, _player, _speedControl.Selected, _parts)),
            null, false,
            CardKind(), part is ({ } from, { } to) ? _timeline.OnRange<ExportRange>(from, to, () => new ExportRange(from, to)) : null);

        done.Exported += path =>
        {
            Pruned?.Invoke(path);

            if (PrunesAfter && TakesFileAfter(path))
            {
                var files = _files;
                var brought = TakesWork?.Invoke(path) == true;

                _ = Task.Run(async () =>
                {
                    // The sequestered set is gathered only when TakesWork reported true; otherwise
                    // null is passed on.
                    var set = brought
                        ? await OnItsOwnThread(() => _watch?.Sequestered(path) ?? (HasWatch ? [] : FilesForWatching.WithMedia(path, false)))
                        : null;

                    WatchHoldings.Release(path);
                    _ = WatchHoldings.ThenReturn(set);

                    if (files is not null) await files.AfterAsync(path);
                });
            }

            var less = path;
            _ = ContinuingAsync(less, PrunesAfter && TakesFileAfter(path));

            if (EstimateTogether != null) OnMain(() => SizeBar.Worth = SizeBar.Worth.Number(EstimateTogether()));
            if (EstimateSequence != null) OnMain(() => SizeBar.Sequence = EstimateSequence());
        };
        done.RevealRequested += path => Sender.Dangerous(SystemIntegration.Named.File, path);
        done.PortraitRequested += () =>
        {
            var select = ItFrom();
            if (EffectivePortrait(select) is ({ } one, _)) Portrait?.Invoke(one);
        };
        done.PlayRequested += path =>
        {
            PortraitFramesEditing.Set(false);
            // When the exported file does not exist, the concatenation segments of the parts are
            // passed for playback instead.
            Play?.Invoke(path, File.Exists(path) ? null : ExportBuild.ConcatenationSegments(_parts), false);
        };
        done.EditRequested += path =>
        {
            PortraitFramesEditing.Set(false);
            Open?.Invoke(path, _seeScratched, false);
        };

        await layer.ShowAsync(done);

        // Keep focus off the export button once the dialog has closed.
        if (_export?.IsFocused == true) Focus();
    }
}
