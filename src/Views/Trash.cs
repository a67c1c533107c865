using System.Globalization;
using System.Text;

namespace Garmeza.Gui.Views;

/// <summary>
/// The freedesktop trash, Linux's bin: what goes there keeps a record of where it was and when
/// it went, and it can be put back from there.
/// </summary>
public static class Trash
{
    /// <summary>The user's trash folder.</summary>
    public static string Folder => Path.Combine(
        Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } data
            ? data : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share"), "Trash");

    /// <summary>
    /// Moves a file or folder into the freedesktop trash, beside the record that says where it
    /// was and when it went. False when it could not go.
    /// </summary>
    public static bool Put(string path)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var files = Path.Combine(Folder, "files");
        var info = Path.Combine(Folder, "info");
        Directory.CreateDirectory(files);
        Directory.CreateDirectory(info);
        var name = Path.GetFileName(full);
        var record = "[Trash Info]\nPath=" + string.Join('/', full.Split('/').Select(Uri.EscapeDataString))
            + "\nDeletionDate=" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "\n";
        // The record is made first under a name nothing else holds; the item takes the same name.
        for (var n = 1; ; n++)
        {
            var kept = n == 1 ? name : $"{name}.{n}";
            var written = Path.Combine(info, kept + ".trashinfo");
            if (File.Exists(written) || File.Exists(Path.Combine(files, kept)) || Directory.Exists(Path.Combine(files, kept))) { continue; }
            try { using var made = new FileStream(written, FileMode.CreateNew); made.Write(Encoding.UTF8.GetBytes(record)); }
            catch (IOException) when (File.Exists(written)) { continue; }
            try
            {
                if (Directory.Exists(full)) { Directory.Move(full, Path.Combine(files, kept)); }
                else { File.Move(full, Path.Combine(files, kept)); }
                return true;
            }
            catch (Exception)
            {
                File.Delete(written);
                return false;
            }
        }
    }

    /// <summary>What the trash took since <paramref name="sinceUtc"/>, less two seconds: each
    /// original path with the name it is kept under.</summary>
    public static Dictionary<string, string> Taken(DateTime sinceUtc)
    {
        var taken = new Dictionary<string, string>(StringComparer.Ordinal);
        var since = sinceUtc.AddSeconds(-2);
        var info = new DirectoryInfo(Path.Combine(Folder, "info"));
        if (!info.Exists) { return taken; }
        foreach (var record in info.EnumerateFiles("*.trashinfo"))
        {
            try
            {
                string? original = null;
                DateTime? at = null;
                foreach (var line in File.ReadLines(record.FullName))
                {
                    if (line.StartsWith("Path=", StringComparison.Ordinal)) { original = Uri.UnescapeDataString(line[5..]); }
                    else if (line.StartsWith("DeletionDate=", StringComparison.Ordinal)
                        && DateTime.TryParseExact(line[13..], "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var when))
                    { at = when.ToUniversalTime(); }
                }
                // The record keeps whole seconds, which the two seconds of slack cover.
                if (original is not null && at >= since)
                { taken[original] = Path.GetFileNameWithoutExtension(record.Name); }
            }
            catch (IOException)
            {
                // A record being written or removed right now is left to the next look.
            }
        }
        return taken;
    }

    /// <summary>Puts back from the freedesktop trash what it took since <paramref name="sinceUtc"/>
    /// of these paths, where nothing stands in their place meanwhile.</summary>
    public static IReadOnlyList<string> Restore(IReadOnlyList<string> paths, DateTime sinceUtc)
    {
        var taken = Taken(sinceUtc);
        var restored = new List<string>();
        foreach (var path in paths.Select(Path.GetFullPath))
        {
            if (!taken.TryGetValue(path, out var kept) || File.Exists(path) || Directory.Exists(path)) { continue; }
            var item = Path.Combine(Folder, "files", kept);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                if (Directory.Exists(item)) { Directory.Move(item, path); }
                else { File.Move(item, path); }
                File.Delete(Path.Combine(Folder, "info", kept + ".trashinfo"));
                restored.Add(path);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // It stays in the trash.
            }
        }
        return restored;
    }
}
