using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Threading;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>The listing's own reading of the disk, off the window's thread, and the watch that
/// tells the page when its folders change.</summary>
public partial class LibraryView : UserControl, IHeaderTools, IKeepsPlace
{
    /// <summary>How many listed files a folder holds, its subfolders included, and their bytes.</summary>
    private static (int Files, long Bytes) CountIn(DirectoryInfo folder, Func<string, bool> shows, Func<string, bool> belongs,
        Func<FileInfo, bool> recorded)
    {
        int files = 0;
        long bytes = 0;
        try
        {
            foreach (var file in folder.EnumerateFiles("*", Deep))
                if (shows(file.Name) && belongs(file.FullName) && !recorded(file))
                {
                    files++;
                    bytes += file.Length;
                }
        }
        catch (Exception) { /* a folder that went away while it was read counts what was seen */ }
        return (files, bytes);
    }

    /// <summary>The starred files that are still there and can be shown here.</summary>
    private static List<FileInfo> StarredFiles(List<string> stars, bool clipsOnly)
        => stars.Where(path => clipsOnly ? FileKinds.IsVideo(path) : FileKinds.CanOpen(path))
            .Select(path => new FileInfo(path)).Where(file => file.Exists).ToList();

    /// <summary>The newest files of every kind's folder, newest first, <paramref name="count"/> at
    /// most; a folder two kinds share is read once.</summary>
    private static Found NewestFiles(List<(FileKind Kind, string Folder)> kinds, int count, string recorded)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var files = new List<FileInfo>();
        foreach (var (kind, folder) in kinds)
        {
            if (folder.Length == 0 || !Directory.Exists(folder)) continue;
            foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*", Deep))
                if (FileKinds.Matches(kind, file.Name) && !IsRecorded(file, recorded) && seen.Add(file.FullName))
                    files.Add(file);
        }
        files.Sort(FileOrder.Newer);
        bool cut = files.Count > count;
        return Found.Of(cut ? files.GetRange(0, count) : files, cut);
    }

    /// <summary>Whether a kind's files stand in the mixed listings.</summary>
    private bool CountableKind(FileKind kind) => ShowsKind(kind);

    /// <summary>Whether replays and recordings are written into one and the same folder.</summary>
    private static bool SharedFolder(SettingsModel settings)
        => string.Equals(LibraryFolders.Normalise(FileKinds.FolderFor(settings, FileKind.Replay)),
            LibraryFolders.Normalise(FileKinds.FolderFor(settings, FileKind.Recording)), StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether a file in a kind's folder is shown on that kind's tab.</summary>
    private bool BelongsOn(FileKind kind, string path, WrittenRecord written, bool shared)
        => !shared || !FileKinds.Ambiguous(kind) || FileKinds.OneTab(_settings!)
            || Belonging(kind, path, written, FileKinds.PatternPrefix(_settings!, kind),
                FileKinds.PatternPrefix(_settings!, kind == FileKind.Replay ? FileKind.Recording : FileKind.Replay));

    /// <summary>Which of two kinds sharing a folder a file is: what garmeza wrote down for it, else
    /// its name's own prefix, else the earlier names; a file nothing tells goes with the replays.</summary>
    private static bool Belonging(FileKind kind, string path, WrittenRecord written, string mine, string theirs)
    {
        if (written.KindOf(path) is { } kept) return kept == kind;
        var name = Path.GetFileName(path);
        var other = kind == FileKind.Replay ? FileKind.Recording : FileKind.Replay;
        // A prefix both kinds share tells nothing.
        if (mine.Length > 0 && !mine.Equals(theirs, StringComparison.OrdinalIgnoreCase)
            && name.StartsWith(mine, StringComparison.OrdinalIgnoreCase)) return true;
        if (theirs.Length > 0 && !theirs.Equals(mine, StringComparison.OrdinalIgnoreCase)
            && name.StartsWith(theirs, StringComparison.OrdinalIgnoreCase)) return false;
        return (FileKinds.EarlierKindOf(name) ?? FileKind.Replay) != other;
    }

    /// <summary>Watches the folders listed, so that a file written, renamed or deleted there is
    /// shown; the watches of folders no longer listed end.</summary>
    private void Watch(List<string> folders)
    {
        var wanted = folders.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (_watchers.Select(lease => lease.Folder).SequenceEqual(wanted, StringComparer.OrdinalIgnoreCase)) return;
        foreach (var lease in _watchers) lease.Dispose();
        _watchers.Clear();
        foreach (var folder in wanted)
        {
            try { _watchers.Add(FolderWatches.Watch(folder, this, static page => page.FolderChanged(), static page => page.FolderChanged())); }
            catch (Exception) { /* a folder the system will not watch is read again when it is shown */ }
        }
    }

    /// <summary>A folder changed: the list goes stale and is read again once the changes settle,
    /// straight away where it is seen and otherwise when it is next shown.</summary>
    private void FolderChanged() => Dispatcher.UIThread.Post(() =>
    {
        _stale = true;
        if (_settle is null)
        {
            _settle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            _settle.Tick += (_, _) =>
            {
                _settle.Stop();
                RefreshIfStale();
            };
        }
        _settle.Stop();
        _settle.Start();
    });

    /// <summary>A reading that did not come back in time is put in once it does, unless the list
    /// has moved on to another.</summary>
    private async void FinishLater(Reading reading)
    {
        Found found;
        try { found = await reading.Files; }
        catch (Exception) { found = Found.Of(new List<FileInfo>(), false); }
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (!ReferenceEquals(_reading, reading)) return;
            _reading = null;
            // Asked for again while it ran, it may have missed what changed meanwhile, so it is
            // read afresh rather than put in.
            if (!reading.Again) _read = (reading.Of, found);
            Refresh(reading.Force);
        });
    }
}
