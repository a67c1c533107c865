/*
 * Tests for the library's pinned-folder list, the default folder of each file kind and the desktop
 * trash. Each test works inside a fresh temporary folder, and Dispose deletes that folder with
 * everything in it. The pinned-folder tests write through one LibraryFolders instance and then
 * check the result with a fresh Load, so they test what reached the file. The trash test points
 * XDG_DATA_HOME into the temporary folder, so the bin it fills is its own, and it clears the
 * variable afterwards.
 */
using Garmeza.Gui.Settings;
using Garmeza.Gui.Views;

namespace Garmeza.Gui.Tests;

// The library: pinned folders kept across starts, the kind folders' defaults and the bin on Linux.
public class LibraryTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("garmeza-library-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Pinned_folders_and_the_tab_order_are_kept_across_starts()
    {
        // The list file must start at its default path, which also catches another test that
        // redirected ListFile and did not put it back.
        Assert.Equal(LibraryFolders.DefaultPath, LibraryFolders.ListFile);
        // The settings subfolder is never created here, so the first Add that writes the list has
        // to make it.
        string file = Path.Combine(_dir, "settings", "library-folders.txt"), clips = Path.Combine(_dir, "clips"), more = Path.Combine(_dir, "more");
        var pinned = LibraryFolders.Load(file);
        // A trailing slash does not make a new entry: the same folder without it is then refused
        // as a duplicate.
        Assert.True(pinned.Add(clips + "/"));
        Assert.False(pinned.Add(clips));
        pinned.Add(more);
        pinned.Arrange([more, "Favorites"]);
        var again = LibraryFolders.Load(file);
        Assert.Equal([more, clips], again.Paths);
        Assert.Equal([more, "favorites", "recent", "replays", "recordings", "screenshots", clips], again.Row);
        // Remove writes at once, as the fresh Load on the next line shows.
        Assert.True(again.Remove(more));
        Assert.Equal([clips], LibraryFolders.Load(file).Paths);
    }

    [Fact]
    public void A_folders_file_held_by_another_while_read_is_not_written_over()
    {
        string file = Path.Combine(_dir, "library-folders.txt"), clips = Path.Combine(_dir, "clips");
        File.WriteAllText(file, clips + "\n");
        LibraryFolders held;
        // FileShare.None keeps every other open out while Load reads, so this instance loads
        // without the file's contents and must not overwrite the one-line list when Add writes.
        using (File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            held = LibraryFolders.Load(file);
        held.Add(Path.Combine(_dir, "more"));
        Assert.Equal([clips], LibraryFolders.Load(file).Paths);
    }

    [Fact]
    public void The_kind_folders_default_to_full_paths() =>
        Assert.All(FileKinds.All, kind => Assert.True(Path.IsPathRooted(FileKinds.DefaultFolder(kind))));

    [Fact]
    public void The_bin_takes_a_file_and_gives_it_back_once()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_dir, "data"));
        try
        {
            // The time is taken before Put, so the trashed entry falls after it for Taken and
            // Restore.
            var since = DateTime.UtcNow;
            // The space and '#' must survive the escaping the trash's info file uses for the path
            // to match on the way back.
            var clip = Path.Combine(_dir, "a clip #1.mp4");
            File.WriteAllText(clip, "x");
            Assert.True(Trash.Put(clip));
            Assert.False(File.Exists(clip));
            Assert.True(Trash.Taken(since).ContainsKey(clip));
            Assert.Equal([clip], Trash.Restore([clip], since));
            Assert.Equal("x", File.ReadAllText(clip));
            // A second Restore of the same path puts back nothing, and Taken no longer lists it.
            Assert.Empty(Trash.Restore([clip], since));
            Assert.False(Trash.Taken(since).ContainsKey(clip));
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", null); }
    }
}
