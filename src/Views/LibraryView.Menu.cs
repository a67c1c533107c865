/*
 * Makes the file menu's rows once and keeps them in fields, so that each opening can relabel or
 * hide them without building the menu again. The menu key or Shift+F10 opens the same menu from
 * the keyboard, and ShareFactsAsync reads a video's details for the share rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>The file menu: its rows are made once, and what each says and whether it shows is
/// settled each time it opens (<see cref="ContextMenu_OnOpening"/>).</summary>
public partial class LibraryView : UserControl, IHeaderTools, IKeepsPlace
{
    /// <summary>
    /// These are null until BuildMenu assigns them, so nothing may touch them before the menu is
    /// built.
    /// </summary>
    private MenuItem open = null!, edit = null!, revert = null!, addToEdit = null!, combine = null!, share = null!,
        copySdr = null!, cut = null!, copyFiles = null!, paste = null!, copy = null!, show = null!, library = null!,
        history = null!, favorite = null!, rename = null!, delete = null!, erase = null!;
    private Separator doing = null!, clipboard = null!, naming = null!;
    /// <summary>
    /// The revert row hands RevertPictures a copy of this list, taken at the click, so a later
    /// change to the list does not reach a revert already under way.
    /// </summary>
    private readonly List<string> reverting = [];
    private ShareRows shareRows = null!;

    private ContextMenu BuildMenu()
    {
        // Each row is made without a header, and its click only runs the action it was given.
        MenuItem Row(Action pressed)
        {
            var row = new MenuItem();
            row.Click += (_, _) => pressed();
            return row;
        }

        open = Row(OpenPicked);
        edit = Row(EditPicked);
        revert = Row(() => RevertPictures(reverting.ToList()));
        addToEdit = Row(() => AddToEditRequested?.Invoke(PickedVideos()));
        combine = Row(() => CombineRequested?.Invoke(PickedVideos(), false));
        shareRows = new ShareRows(() => _shareClip, SharePicked, (_, limit) => EditPickedForShare(limit));
        share = new MenuItem { ItemsSource = shareRows.Rows };
        // The task is discarded, so the click does not wait for the copy to end.
        copySdr = Row(() => _ = CopyAsSdr());
        doing = new Separator();
        cut = Row(() => PutOnClipboard(true));
        copyFiles = Row(() => PutOnClipboard(false));
        paste = Row(PastePicked);
        copy = Row(CopyPaths);
        clipboard = new Separator();
        show = Row(ShowPickedInExplorer);
        library = Row(ShowPickedInLibrary);
        history = Row(ShowPickedInHistory);
        favorite = Row(() => StarPicked());
        naming = new Separator();
        rename = Row(RenamePicked);
        delete = Row(() => DeletePicked(false));
        erase = Row(() => DeletePicked(true));
        // The rows stand in this order, with the separators between the groups.
        var menu = new ContextMenu
        {
            ItemsSource = new Control[]
            {
                open, edit, revert, addToEdit, combine, share, copySdr, doing,
                cut, copyFiles, paste, copy, clipboard,
                show, library, history, favorite, naming,
                rename, delete, erase,
            },
        };
        menu.Opening += ContextMenu_OnOpening;
        return menu;
    }

    /// <summary>The menu key, or Shift+F10, opens the file menu on the tile under the cursor.</summary>
    private bool MenuKey(KeyEventArgs e)
    {
        // Any other key, nothing picked, or typing under way answers false, so the key is left to
        // other handlers.
        if (!(e.Key == Key.Apps && e.KeyModifiers == KeyModifiers.None || e.Key == Key.F10 && e.KeyModifiers == KeyModifiers.Shift)
            || _picked.Count == 0 || Typing())
            return false;
        // With no cursor (-1) and the first picked entry at place 3, the menu opens on
        // Tiles.Children[3]; a place outside the tiles opens it on the page.
        int at = Cursor >= 0 ? Cursor : FirstPicked() is { } first ? IndexOf(first) : -1;
        Menu().Open(at >= 0 && at < Tiles.Children.Count ? Tiles.Children[at] : this);
        return true;
    }

    /// <summary>What the share rows are told about a video: its length, size and picture.</summary>
    private async Task<ClipFacts?> ShareFactsAsync(FileInfo file)
    {
        MediaDetails? read;
        // A failure to read the details gives no facts rather than an error.
        try { read = await MediaInfo.GetAsync(file.FullName, Thumbnails.VersionOf(file), CancellationToken.None); }
        catch (Exception) { return null; }
        // The last fact is true only when the video has no audio tracks.
        return read is null ? null
            : new ClipFacts(read.Duration.TotalSeconds, file.Length, true, read.Width, read.Height, read.Fps, read.Codec,
                read.Hdr, read.TenBit, Encodable, read.AudioTracks == 0);
    }
}
