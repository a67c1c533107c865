using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Garmeza.Gui.Settings;

/// <summary>
/// The library folders the user has added, and the order of the tabs shown across the library.
///
/// <para>Every change is written to the folders file at once (<see cref="Add"/>, <see cref="Arrange"/>,
/// <see cref="Remove"/>, <see cref="Restore"/>). The tab order goes to a second file beside it.
/// That file is written only when the order differs from the built-in tabs followed by the folders.</para>
/// </summary>
public sealed class LibraryFolders
{
    /// <summary>The default folders file in the settings folder.</summary>
    public static string DefaultPath { get; } = Path.Combine(KnownFolders.Settings, "library-folders.txt");

    /// <summary>The folders file, or "" where there is none.</summary>
    public static string ListFile { get; set; } = DefaultPath;

    /// <summary>
    /// Null for an instance made with no file name, or whose folders file could not be read; Save then writes nothing.
    /// </summary>
    private readonly string? _file;

    /// <summary>
    /// The built-in tabs. They always stay in <see cref="Row"/>. <see cref="Arrange"/> may move
    /// them, but they never count as folders.
    /// </summary>
    public static readonly string[] OwnTabs = ["recent", "replays", "recordings", "screenshots", "favorites"];

    /// <summary>
    /// An empty list that is never saved, used where no folders file is set.
    /// </summary>
    public LibraryFolders() { }

    private LibraryFolders(string file)
    {
        _file = file;
        try
        {
            if (File.Exists(file))
                foreach (string line in File.ReadAllLines(file))
                {
                    // Blank lines and paths that cannot be made full are skipped, and a line
                    // repeated in another case is kept once.
                    var path = Normalise(line);
                    if (path is not null && !Contains(path))
                        _paths.Add(path);
                }
        }
        catch (Exception) { _file = null; }

        // The stored tab order, if any. Without it the row is the built-in tabs followed by the folders.
        string[] seats = [];
        // A missing or unreadable tabs file leaves the order empty, so Tidy gives the default row.
        try { if (File.Exists(TabsFile(file))) seats = File.ReadAllLines(TabsFile(file)); } catch (Exception) { }
        _row.Clear();
        // The folders must be read first: Tidy only keeps folder lines that name a listed folder.
        _row.AddRange(Tidy(seats));
    }

    /// <summary>Load the stored folders, or start empty where there is no file name.</summary>
    public static LibraryFolders Load(string? file = null) =>
        (file ?? ListFile) is { Length: > 0 } path ? new LibraryFolders(path) : new();

    // The tabs file sits beside the folders file.
    private static string TabsFile(string file) => Path.Combine(Path.GetDirectoryName(file) ?? "", "library-tabs.txt");

    // The folders, one per line, in the order the user put them.
    private readonly List<string> _paths = [];
    public IReadOnlyList<string> Paths => _paths;

    // The tab row: the built-in tabs and every folder, in the order shown.
    private readonly List<string> _row = [.. OwnTabs];
    public IReadOnlyList<string> Row => _row;
    public string ListText => string.Concat(_paths.Select(path => path + "\n"));

    /// <summary>The tabs file's text, or null where it would only repeat the default order.</summary>
    public string? TabsText => Usual ? null : string.Concat(_row.Select(slot => slot + "\n"));

    /// <summary>
    /// With folders "C:\a" and "C:\b", the default row is the five built-in tabs, then "C:\a", then
    /// "C:\b".
    /// </summary>
    private bool Usual => _row.SequenceEqual([.. OwnTabs, .. _paths]);

    /// <summary>Replace the folders and the tab order with a stored set, and save them.</summary>
    public void Restore(IEnumerable<string> folders, IEnumerable<string> row)
    {
        _paths.Clear();
        // Unlike loading, relative lines are dropped here rather than resolved against the working
        // folder.
        foreach (string line in folders)
            if (Path.IsPathRooted(line.Trim()))
            {
                var path = Normalise(line);
                if (path is not null && !Contains(path))
                    _paths.Add(path);
            }
        // The row is tidied after the folders are replaced, so it cannot keep a folder that is no
        // longer listed.
        _row.Clear();
        _row.AddRange(Tidy(row));
        Save();
    }

    public bool Contains(string path) =>
        Normalise(path) is { } full && _paths.Contains(full, StringComparer.OrdinalIgnoreCase);

    /// <summary>Add a folder at the end. A folder that is already listed is not added, and the result is false.</summary>
    public bool Add(string path)
    {
        // A path that cannot be made full is refused in the same way as a duplicate.
        if (Normalise(path) is not { } full || Contains(full)) return false;
        _paths.Add(full);
        // New folders go to the end of the row, whatever order the tabs were in.
        _row.Add(full);
        Save();
        return true;
    }

    /// <summary>
    /// Set the tab order. The folders take the order in which they appear in the row.
    /// Nothing is saved when nothing changes.
    /// </summary>
    public void Arrange(IEnumerable<string> row)
    {
        var tabs = Tidy(row);
        // The folders' new order is read off the tidied row, so a row naming no folders keeps them
        // in their old order after the built-in tabs.
        var named = tabs.Where(slot => !OwnTabs.Contains(slot)).ToList();
        if (tabs.SequenceEqual(_row) && named.SequenceEqual(_paths))
            return;
        _row.Clear();
        _row.AddRange(tabs);
        _paths.Clear();
        _paths.AddRange(named);
        Save();
    }

    /// <summary>
    /// Drop a folder from the list and from the tab row. The folder itself is left untouched.
    /// A path that names no listed folder changes nothing and returns false.
    /// </summary>
    public bool Remove(string path)
    {
        if (Normalise(path) is not { } full) return false;
        // Matching ignores case, so "C:\Games" removes "c:\games".
        var gone = _paths.RemoveAll(one => one.Equals(full, StringComparison.OrdinalIgnoreCase)) > 0;
        if (gone)
        {
            _row.RemoveAll(one => one.Equals(full, StringComparison.OrdinalIgnoreCase));
            Save();
        }
        return gone;
    }

    /// <summary>
    /// Settle a list of tab lines. Each line that names a built-in tab or a listed folder is kept
    /// once, in the order given. Any built-in tab or folder left out is appended after them.
    /// </summary>
    private List<string> Tidy(IEnumerable<string> named)
    {
        var row = new List<string>();
        foreach (var line in named)
            if (Slot(line) is { } slot && !row.Contains(slot))
                row.Add(slot);
        // Anything the given lines leave out is kept, so no built-in tab or folder can be lost
        // from the row.
        row.AddRange(OwnTabs.Concat(_paths).Where(slot => !row.Contains(slot)));
        return row;
    }

    /// <summary>The built-in tab or listed folder that a line names, or null.</summary>
    private string? Slot(string line)
    {
        var track = line.Trim();
        // A built-in tab is returned in its own spelling, so "Recent" becomes "recent".
        if (OwnTabs.FirstOrDefault(own => own.Equals(track, StringComparison.OrdinalIgnoreCase)) is { } own)
            return own;
        return Path.IsPathRooted(track)
            ? Normalise(track) is { } path ? _paths.FirstOrDefault(one => one.Equals(path, StringComparison.OrdinalIgnoreCase)) : null
            : null;
    }

    /// <summary>A path's full form without a trailing separator, or null where it has none.</summary>
    public static string? Normalise(string path)
    {
        var track = (path ?? "").Trim();
        if (track.Length == 0) return null;
        // "C:\Games\" becomes "C:\Games"; a root such as "C:\" keeps its separator.
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(track)); }
        catch (Exception) { return null; }
    }

    /// <summary>Write the folders and the tab order. Nothing is written where there is no file name.</summary>
    private void Save()
    {
        if (_file is null) return;
        try
        {
            // The folders file may be written before its folder exists.
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            WholeFile.WriteAllLines(_file, _paths);
            // The tabs file is kept only while the order differs from the default one.
            var tabs = TabsFile(_file);
            // Deleting the tabs file when the order is the default one keeps a stale order from
            // outliving a return to it.
            if (Usual)
                File.Delete(tabs);
            else
                WholeFile.WriteAllLines(tabs, _row);
        }
        catch (Exception) { }
    }
}
