using System.IO.Compression;

namespace Garmeza.Gui;

/// <summary>
/// The file a player sends with a complaint, one ZIP, so there is a single thing to ask for.
///
/// It holds the diagnostics text, the settings files, and the recent crash reports with their dumps.
/// </summary>
public static class SupportFile
{
    /// <summary>
    /// Looked for in the settings folder; a file that is absent or cannot be read is left out of
    /// the ZIP.
    /// </summary>
    public static IReadOnlyList<string> SettingsFiles { get; } =
        ["GARMEZA.log", "config.ini", "gamelist.ini", "games.ini"];

    private static string SettingsFolder => KnownFolders.Settings;

    /// <summary>Downloads, where it can be found and attached to an e-mail.</summary>
    public static string Folder => KnownFolders.Downloads;

    /// <summary>
    /// A name no other file in the folder has, so writing it never overwrites one.
    /// </summary>
    public static string NewPath(string folder, DateTime now)
    {
        var name = "GARMEZA support " + now.ToString("yyyy-MM-dd HH-mm", System.Globalization.CultureInfo.InvariantCulture);
        var path = Path.Combine(folder, name + ".zip");

        // Counting starts at 2, giving "name.zip", then "name (2).zip", "name (3).zip", until one
        // is free.
        for (var n = 2; File.Exists(path); n++)
            path = Path.Combine(folder, $"{name} ({n}).zip");

        return path;
    }

    public static void Write(Stream output, string diagnostics)
    {
        // leaveOpen keeps the caller's stream usable once the archive is disposed, which writes
        // the central directory.
        using var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);

        // With no diagnostics text, no diagnostics.txt entry is made at all.
        if (!string.IsNullOrEmpty(diagnostics))
        {
            // UTF-8 without a byte-order mark, so the text starts with its first character.
            using var writer = new StreamWriter(zip.CreateEntry("diagnostics.txt").Open(), new System.Text.UTF8Encoding(false));
            writer.Write(diagnostics);
        }

        foreach (var name in SettingsFiles)
            Add(zip, Path.Combine(SettingsFolder, name), name);

        foreach (var crash in CrashFiles())
            Add(zip, crash, "Crashes/" + Path.GetFileName(crash));
    }

    /// <summary>
    /// The newest three crash reports, each followed by the dump beside it when that dump is at most 64 MiB.
    /// </summary>
    public static IEnumerable<string> CrashFiles()
    {
        var folder = new DirectoryInfo(CrashReports.Folder);
        if (!folder.Exists) yield break;

        // Newest by last write time; fewer than three reports gives fewer, none gives an empty ZIP
        // section.
        var reports = folder.GetFiles("GARMEZA *.txt").OrderByDescending(file => file.LastWriteTimeUtc).Take(3).ToList();

        foreach (var report in reports)
        {
            yield return report.FullName;

            var dump = new FileInfo(Path.ChangeExtension(report.FullName, ".dmp"));
            // 64 * 1024 * 1024 is 67,108,864 bytes; a larger dump is skipped, but its report is
            // still sent.
            if (dump.Exists && dump.Length <= 64 * 1024 * 1024)
                yield return dump.FullName;
        }
    }

    private static void Add(ZipArchive zip, string path, string entry)
    {
        try
        {
            // Sharing read, write and delete lets a log still held open by the recorder be copied.
            using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Entries are stored without compression.
            using var target = zip.CreateEntry(entry, CompressionLevel.NoCompression).Open();
            source.CopyTo(target);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
