/*
 * Sets every item of the library's context menu each time it opens, working from the current
 * selection in _picked, _heldMatches and _only. Captions come from Language.Of, or from
 * Language.Count so that a count reads in singular or plural. The slower checks are awaited: which
 * pictures can be reverted, share facts for a video, whether a picture is HDR, and the clipboard.
 * So later items settle while the menu may already be showing. Their results stay in reverting,
 * _shareClip and _clipboardHasFiles.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Media;
using Garmeza.Gui.Settings;
using Avalonia.Threading;

namespace Garmeza.Gui.Views;
#pragma warning disable CS0618

public partial class LibraryView : UserControl, IHeaderTools, IKeepsPlace
{
    /// <summary>
    /// Being async void, the handler hands control back at its first await, so every step after
    /// that runs after the opening event has returned.
    /// </summary>
    async void ContextMenu_OnOpening(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        var several = _picked.Count > 1;
        var count = _picked.Count;
        var folderItems = PickedPaths().Any(IsFolderEntry);

        cut.Header = Language.Of("Cut");
        copyFiles.Header = Language.Of("Copy");
        copySdr.Header = Language.Of("Copy as SDR");
        paste.Header = Language.Of("Paste");
        library.Header = Language.Of("Show in Library");
        // When _only is set, "Show in Library" appears and Paste is hidden.
        library.IsVisible = _only is not null;
        history.Header = Language.Of("Show in History");
        // Shown only when exactly one match is held and its InHistory is not null.
        history.IsVisible = _heldMatches is [{ InHistory: not null }];
        paste.IsVisible = _only is null;

        open.Header = Language.Of(several ? "Open the first" : "Open");
        var first = FirstPickedFile();
        edit.IsVisible = first is not null && FileKinds.CanOpen(first.Name);
        edit.Header = PickedVideos().Count > 1 ? Language.Of("Edit together") : Language.Of(several ? "Edit the first" : "Edit");
        var pictures = PickedPaths().Where(FileKinds.IsPicture).ToList();
        // Hidden and emptied first, so a selection with no pictures keeps no revert list from an
        // earlier opening.
        revert.IsVisible = false;
        reverting.Clear();
        if (pictures.Count > 0)
        {
            // CanRevert runs on a pool thread for each picture, and only the revertible ones are
            // kept.
            reverting.AddRange(await Task.Run(() => pictures.Where(PictureEdits.CanRevert).ToList()));
            revert.IsVisible = reverting.Count > 0;
            revert.Header = string.Format(CultureInfo.CurrentCulture, Language.Count(
                reverting.Count, "Revert to original", "Revert {0} pictures to original"), reverting.Count);
        }
        addToEdit.IsVisible = PickedVideos().Count > 0 && EditHasClip?.Invoke() == true;
        addToEdit.Header = Language.Of("Add to the edit");
        combine.IsVisible = PickedVideos().Count > 1;
        combine.Header = Language.Of("Combine");
        share.IsVisible = first is not null && FileKinds.IsVideo(first.Name);
        share.Header = Language.Of(several ? "Share the first" : "Share");
        // Share facts are fetched only when the first file is a video; otherwise _shareClip is
        // null.
        _shareClip = first is not null && share.IsVisible ? await ShareFactsAsync(first) : null;
        // Single pick only: a video needs HDR share facts and CanEncode, while anything else asks
        // HdrPictureAsync about the file's path.
        copySdr.IsVisible = !several && first is not null
            && (share.IsVisible
                ? _shareClip?.Hdr == true && CanEncode
                : await HdrPictureAsync(first.FullName));
        shareRows.Decide(CanEncode, first is not null);
        SharePlacesDecidedForTest++;

        show.Header = Language.Of(FirstPicked() is { } firstimg && IsFolderEntry(firstimg)
            ? "Open this folder in Explorer" : several ? "Show the first in folder" : "Show in folder");
        var onlyFiles = _files.Where(one => _picked.Contains(one.FullName)).ToList();
        favorite.IsVisible = onlyFiles.Count > 0;
        // Reads "Remove" only when every picked file is starred; an empty list would pass All, but
        // the item is hidden then.
        favorite.Header = Language.Of(onlyFiles.All(StarsFor) ? "Remove from favorites" : "Add to favorites");
        copy.Header = string.Format(CultureInfo.CurrentCulture, Language.Count(count, "Copy path", "Copy {0} paths"), count);
        delete.Header = string.Format(CultureInfo.CurrentCulture, Language.Count(count, "Delete",
            folderItems ? "Delete {0} items" : "Delete {0} files"), count);
        erase.Header = string.Format(CultureInfo.CurrentCulture, Language.Count(count, "Delete permanently",
            folderItems ? "Delete {0} items permanently" : "Delete {0} files permanently"), count);
        var passportOnly = false;
        // Matches at least one held match.
        if (_heldMatches is [_, ..])
        {
            // A pair is one thing to delete, so a match is that thing: one on its own
            // reads as one; one with files out on their own admits how many more go.
            var theirs = _heldMatches.SelectMany(one => one.Files).Select(@file => @file.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Counts picked paths outside every match, ignoring case. For example, two matches and
            // one outside path give "Delete 3 items"; with no outside paths the caption is "Delete
            // 2 matches".
            var loose = _picked.Count(path => !theirs.Contains(path));
            var pairs = _heldMatches.Count;
            if (loose == 0)
            {
                delete.Header = string.Format(CultureInfo.CurrentCulture, Language.Count(pairs, "Delete match", "Delete {0} matches"), pairs);
                erase.Header = string.Format(CultureInfo.CurrentCulture, Language.Count(pairs, "Delete match permanently", "Delete {0} matches permanently"), pairs);
            }
            else
            {
                var items = pairs + loose;
                delete.Header = string.Format(CultureInfo.CurrentCulture, Language.Count(items, "Delete", "Delete {0} items"), items);
                erase.Header = string.Format(CultureInfo.CurrentCulture, Language.Count(items, "Delete permanently", "Delete {0} items permanently"), items);
            }
            // Matches held with nothing picked hides the file actions below.
            passportOnly = _picked.Count == 0;
        }
        foreach (var one in new Control[] { open, show, cut, copyFiles, rename, copy, erase, doing, clipboard })
        {
            one.IsVisible = !passportOnly;
        }
        // In that case naming stays visible only alongside the history item.
        naming.IsVisible = !passportOnly || history.IsVisible;
        if (passportOnly)
        {
            foreach (var one in new Control[] { edit, revert, addToEdit, combine, share, library, favorite, copySdr, paste })
            {
                one.IsVisible = false;
            }
        }
        rename.Header = Language.Of(several ? "Rename the first" : "Rename");

        // True only when the single pick is the all entry.
        var entry = _picked.Count == 1 && _picked.Any(IsAllEntry);
        cut.IsEnabled = !entry;
        copyFiles.IsEnabled = !entry;
        copy.IsEnabled = !entry;
        delete.IsEnabled = !entry;
        erase.IsEnabled = !entry;
        // With nothing picked, rename stays enabled.
        rename.IsEnabled = FirstPicked() is not { } firstPicked || !IsAllEntry(firstPicked);
        // Set first from the last known clipboard state, then again once the fresh check returns.
        paste.IsEnabled = _clipboardHasFiles && !Mixed;
        _clipboardHasFiles = await ClipboardHasFilesAsync();
        paste.IsEnabled = _clipboardHasFiles && !Mixed;
    }
}
