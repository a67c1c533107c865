using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>Where the file case — toward the newer or older recording — would go from the one
/// open — in GARMEZA's order, or the bare folder's when it had none from the match.</summary>
public sealed class FileOrder(IReadOnlyList<string> paths, Func<string, bool>? exists = null)
{
    /// <summary>
    /// An empty order, so Current is always -1 and both steps give null.
    /// </summary>
    public static readonly FileOrder None = new([]);
    readonly IReadOnlyList<string> _paths = paths;
    /// <summary>
    /// The existence check can be swapped out, so stepping can be tried without touching the disk.
    /// </summary>
    readonly Func<string, bool> _exists = exists ?? File.Exists;

    /// <summary>The place of the path in the order, or -1 when the order does not hold it.</summary>
    public int Current(string path)
    {
        // Matching ignores case, so a path differing only in letter case still finds its place;
        // the first match wins on duplicates.
        for (int at = 0; at < _paths.Count; at++)
            if (string.Equals(_paths[at], path, StringComparison.OrdinalIgnoreCase)) return at;
        return -1;
    }

    public string? Previous(string path) => Step(path, -1);
    public string? Next(string path) => Step(path, 1);

    string? Step(string path, int by)
    {
        int at = Current(path);
        if (at < 0) return null;
        // Files gone since the order was made are skipped: from index 2 with 3 missing, Next gives
        // 4; walking off either end gives null.
        for (int at2 = at + by; at2 >= 0 && at2 < _paths.Count; at2 += by)
            if (_exists(_paths[at2])) return _paths[at2];
        return null;
    }

    /// <summary>The newer file first, ties settled by name, so a folder's order is one every
    /// relaunch reaches alike.</summary>
    public static int Newer(FileInfo a, FileInfo b)
    {
        // Arguments are swapped so a later write time sorts first.
        int cmp = b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc);
        return cmp != 0 ? cmp : string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>The files that can be opened sitting where the one opened lives, newest first — the set
    /// a next and a previous step through when the file stands alone — and nothing when it did not
    /// open at all, or its folder went.</summary>
    public static IReadOnlyList<string> InFolder(string path)
    {
        try
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(directory)) return [];
            return new DirectoryInfo(directory).EnumerateFiles()
                .Where(file => FileKinds.CanOpen(file.FullName))
                .Order(Comparer<FileInfo>.Create(Newer))
                .Select(file => file.FullName)
                .ToList();
        }
        catch (Exception)
        {
            // Any failure to resolve or list the folder yields an empty order rather than an
            // exception.
            return [];
        }
    }
}
