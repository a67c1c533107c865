namespace Garmeza.Gui.Settings;

/// <summary>Titles starred in the library, kept in their own file.</summary>
public sealed class Favorites
{
    /// <summary>favorites.txt in the settings folder, one path per line.</summary>
    public static string DefaultPath { get; } = Path.Combine(KnownFolders.Settings, "favorites.txt");

    private readonly string? _file;
    private readonly HashSet<string> _paths = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Reads <paramref name="file"/>, or a favourites.txt beside it when that is missing.</summary>
    private Favorites(string? file)
    {
        _file = file;
        try
        {
            var loaded = file;
            // A missing file falls back to the "favourites.txt" spelling in the same folder, but
            // saves always go to the given file name.
            if (!File.Exists(loaded))
            {
                var beside = Path.Combine(Path.GetDirectoryName(file) ?? "", "favourites.txt");
                loaded = File.Exists(beside) ? beside : loaded;
            }
            if (File.Exists(loaded))
                foreach (var line in File.ReadAllLines(loaded))
                    if (line.Trim().Length > 0) _paths.Add(line.Trim());
        }
        catch (Exception) { /* a library which has lost its star file opens with no stars */ }
    }

    public static Favorites Load(string? file = null) => new(file ?? DefaultPath);

    public IReadOnlyCollection<string> Paths => _paths;

    public bool Contains(string path) => _paths.Contains(path);

    /// <summary>Raised after Toggle and Put.</summary>
    public event Action? Changed;

    /// <summary>Raised by Toggle with the toggled path, and with that path again in the second list when its star came off; Put does not raise it.</summary>
    public event Action<IReadOnlyList<string>, IReadOnlyList<string>>? Starred;

    /// <summary>Adds or removes <paramref name="path"/>, then reports which is now the case.</summary>
    public bool Toggle(string path)
    {
        // Removing first means a present path comes out and reports false; only an absent path is
        // added.
        var added = !_paths.Remove(path) && _paths.Add(path);
        Save();
        Changed?.Invoke();
        // The first list is always the toggled path; the second repeats it only on removal.
        Starred?.Invoke([path], added ? [] : [path]);
        return added;
    }

    /// <summary>Adds to, or removes from, and then sets precisely which of <paramref name="paths"/> are <paramref name="marked"/>.</summary>
    public void Put(IReadOnlyCollection<string> paths, IReadOnlyCollection<string> marked)
    {
        var starred = new HashSet<string>(marked, StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
            if (starred.Contains(path)) _paths.Add(path); else _paths.Remove(path);
        Save();
        Changed?.Invoke();
    }

    /// <summary>Follows a moved game, whether it was the game itself or something stored somewhere beneath it.</summary>
    public void Rename(string from, string to)
    {
        var moved = Under(from).ToList();
        foreach (var path in moved)
        {
            _paths.Remove(path);
            // The tail after the old prefix is kept, so "C:\A\x" renamed from "C:\A" to "C:\B"
            // becomes "C:\B\x". Rename raises no events.
            _paths.Add(to + path[from.Length..]);
        }
        if (moved.Count > 0) Save();
    }

    /// <summary>Forgets each path and everything under it.</summary>
    public void Remove(IEnumerable<string> paths)
    {
        var removed = false;
        foreach (var path in paths)
            foreach (var under in Under(path).ToList())
                removed |= _paths.Remove(under);
        if (removed) Save();
    }

    /// <summary>The title itself, or anything filed beneath a folder of <paramref name="path"/>'s name.</summary>
    private IEnumerable<string> Under(string path)
    {
        // The separator stops "C:\Game" from claiming "C:\Games"; an existing trailing separator
        // is not doubled.
        var inside = Path.TrimEndingDirectorySeparator(path) + Path.DirectorySeparatorChar;
        return _paths.Where(marked => marked.Equals(path, StringComparison.OrdinalIgnoreCase) || marked.StartsWith(inside, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Writes the paths, sorted, one per line.</summary>
    private void Save()
    {
        // Without a file the set lives only in memory.
        if (_file is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            WholeFile.WriteAllLines(_file, _paths.OrderBy(path => path, StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception) { }
    }
}
