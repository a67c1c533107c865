using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Garmeza.Gui.Settings;

/// <summary>The kinds of file the app keeps, and where and how each is stored and named.</summary>
public static class FileKinds
{
    /// <summary>
    /// Every lookup over the kinds walks this order, so the first matching kind wins.
    /// </summary>
    public static readonly IReadOnlyList<FileKind> All = [FileKind.Replay, FileKind.Recording, FileKind.Screenshot];

    /// <summary>Where Windows keeps these folders, read once. Where the system names none, the folder of
    /// that name in the home folder, so a default folder is never a relative one.</summary>
    private static string videos = KnownFolders.Videos is { Length: > 0 } known ? known : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Videos");

    private static string pictures = KnownFolders.Pictures is { Length: > 0 } known ? known : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Pictures");

    public static string VideosFolder => videos;

    public static string PicturesFolder => pictures;

    public static string Title(FileKind kind) => kind switch
    {
        FileKind.Recording => "Recordings",
        FileKind.Screenshot => "Screenshots",
        _ => "Replays",
    };

    public static string Prefix(FileKind kind) => kind switch
    {
        FileKind.Recording => "recording",
        FileKind.Screenshot => "screenshot",
        _ => "replay",
    };

    /// <summary>Which kind a word names, by its prefix.</summary>
    public static FileKind? Named(string word)
    {
        // Names match only the exact lower-case prefix. "Replay" does not match.
        foreach (var kind in All)
            if (Prefix(kind) == word)
                return kind;
        return null;
    }

    /// <summary>What to call these files in a sentence.</summary>
    public static string Noun(FileKind kind) => Prefix(kind);

    public static string Nouns(FileKind kind) => Noun(kind) + "s";

    /// <summary>The default filename pattern.</summary>
    public static string DefaultPattern(FileKind kind) => "%g %Y-%m-%d %H-%M-%S";

    /// <summary>The name a write used before the prefix moved ahead of the time.</summary>
    public static string EarlierPattern(FileKind kind) => $"GARMEZA {Word(kind)} %d-%m-%Y %H-%M-%S";

    /// <summary>Which kind a name in the earlier scheme belongs to, if its leading word says so.</summary>
    public static FileKind? EarlierKindOf(string name)
    {
        // Matching here ignores case. "garmeza replay x" maps to Replay.
        foreach (var kind in All)
            if (name.StartsWith($"GARMEZA {Word(kind)} ", StringComparison.OrdinalIgnoreCase))
                return kind;
        return null;
    }

    /// <summary>The leading word a name in the earlier scheme uses for a kind.</summary>
    private static string Word(FileKind kind) => kind switch
    {
        FileKind.Recording => "Recording",
        FileKind.Screenshot => "Screenshot",
        _ => "Replay",
    };

    /// <summary>The default folder for a kind's files.</summary>
    public static string DefaultFolder(FileKind kind) => kind == FileKind.Screenshot
        ? Path.Combine(PicturesFolder, "GARMEZA Screenshots")
        : Path.Combine(VideosFolder, "GARMEZA");

    /// <summary>Where a kind's files go - its saved choice, or the default.</summary>
    public static string FolderFor(SettingsModel settings, FileKind kind)
    {
        // The key depends on pooling, so while replays and recordings are pooled, a recording
        // reads the replay's folder.
        var saved = settings.Value(StorageKey(settings.Value, kind, "directory"));
        // A setting that is blank or only whitespace falls back to the default folder. Any other
        // value is trimmed before use.
        return string.IsNullOrWhiteSpace(saved) ? DefaultFolder(kind) : saved.Trim();
    }

    /// <summary>Whether replays and recordings share one folder.</summary>
    public static bool Pooled(Func<string, string> value)
        => string.Equals(value("storage.recording_use_replay_settings").Trim(), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the app shows replays and recordings as one tab.</summary>
    public static bool OneTab(SettingsModel settings)
        => settings is not null && Pooled(settings.Value);

    /// <summary>The tab a kind's files live under today - a recording is a replay while the two share a folder.</summary>
    public static FileKind TabOf(SettingsModel settings, FileKind kind)
        => kind == FileKind.Recording && OneTab(settings) ? FileKind.Replay : kind;

    /// <summary>The tab a saved file lives under today.</summary>
    public static FileKind Of(SettingsModel settings, SavedFile file) => TabOf(settings, file.Kind);

    /// <summary>The tab's heading.</summary>
    public static string TabTitle(SettingsModel settings, FileKind kind)
        => kind == FileKind.Replay && OneTab(settings) ? "Videos" : Title(kind);

    /// <summary>Whether a kind heads a tab of its own - asking a recording under a pooled setting says no.</summary>
    public static bool HasTab(SettingsModel settings, FileKind kind)
        => TabOf(settings, kind) == kind;

    /// <summary>
    /// Which setting a kind's folder, naming, or retention lives under. Screenshots keep theirs
    /// whatever the recording setting says. And while replays and recordings share their settings,
    /// asking of a recording answers with the replay's. The two rules that govern every file rather
    /// than each one's (cleanup and the size limit) use a shared setting then.
    /// </summary>
    public static string StorageKey(Func<string, string> value, FileKind kind, string rule)
    {
        // A screenshot key always reads like "storage.screenshot_directory", whatever the pooling
        // setting says.
        if (kind == FileKind.Screenshot || !Pooled(value))
            return $"storage.{Prefix(kind)}_{rule}";
        // While the kinds are pooled, a recording's "directory" rule reads
        // "storage.replay_directory" and its "cleanup" rule reads "storage.shared_cleanup".
        return rule is "cleanup" or "limit_mb" ? $"storage.shared_{rule}" : $"storage.replay_{rule}";
    }

    /// <summary>Whether a path is a file one of the managed folders holds.</summary>
    public static bool InStorage(SettingsModel settings, string path)
    {
        // Only the extensions Matches accepts are checked here, so a .mov file inside the folder
        // still counts as outside storage.
        if (!IsKnown(path))
            return false;
        try
        {
            // GetFullPath throws on malformed paths, and the catch below turns that into false.
            var full = Path.GetFullPath(path);
            return All.Any(kind =>
            {
                // The trailing separator keeps a sibling folder from matching. With "D:\GARMEZA\"
                // as the folder, "D:\GARMEZA2\a.mp4" does not fall inside it.
                var folder = Path.GetFullPath(FolderFor(settings, kind))
                    .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return full.StartsWith(folder, StringComparison.OrdinalIgnoreCase);
            });
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Whether a folder holds files that never reach the Recycle Bin - the kind a network share
    /// or a removable drive is.
    /// </summary>
    public static bool NoRecycleBin(string folder)
    {
        var path = folder.Trim().Replace('/', '\\');
        // Device paths first: the UNC test below reads a prefixed share as merely long, and a drive
        // letter under a prefixed one is not one.
        if (path.StartsWith(@"\\?\", StringComparison.Ordinal) || path.StartsWith(@"\\.\", StringComparison.Ordinal))
        {
            // Both device prefixes are four characters long. "UNC\server" becomes "\\server" once
            // the three letters are replaced by the one backslash that was lost with the prefix.
            path = path[4..];
            if (path.StartsWith(@"UNC\", StringComparison.OrdinalIgnoreCase))
                path = @"\" + path[3..];
        }
        // After the device prefix is stripped, a UNC share reads as two backslashes and a server
        // name; three backslashes in a row do not name a share.
        if (path.Length > 2 && path[0] == '\\' && path[1] == '\\' && path[2] != '\\')
            return true;   // A share by name.
        // Only a drive letter followed by a colon can be looked up. Relative paths and anything
        // else count as holding a Recycle Bin.
        if (path.Length < 2 || path[1] != ':' || !char.IsAsciiLetter(path[0]))
            return false;
        try
        {
            var kind = new DriveInfo(path[..1]).DriveType;
            return kind is DriveType.Removable or DriveType.Network;
        }
        catch (Exception) { return false; }   // A folder can name a drive the system refuses to describe.
    }

    /// <summary>Whether a kind's folder owns a path. Tells an image from a clip.</summary>
    public static bool Matches(FileKind kind, string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return kind == FileKind.Screenshot
            ? extension is ".png" or ".jpg" or ".jpeg" or ".jxr"
            : extension is ".mp4" or ".mkv";
    }

    /// <summary>The video containers the app offers to open.</summary>
    public static readonly string[] VideoExtensions =
        [".mp4", ".mkv", ".mov", ".m4v", ".webm", ".avi", ".wmv", ".asf", ".ts", ".m2ts", ".mts",
            ".mpg", ".mpeg", ".3gp", ".3g2"];

    /// <summary>The stills, same rule. Animated GIFs are pictures here.</summary>
    public static readonly string[] PictureExtensions =
        [".png", ".jpg", ".jpeg", ".jfif", ".jpe", ".jxr", ".wdp", ".hdp", ".bmp", ".dib",
            ".gif", ".tif", ".tiff", ".webp", ".heic", ".heif", ".hif", ".avif", ".jxl", ".ico"];

    /// <summary>The wildcards the file dialog filters by.</summary>
    public static readonly string[] PicturePatterns = PictureExtensions.Select(extension => $"*{extension}").ToArray();

    public static readonly string[] VideoPatterns = VideoExtensions.Select(extension => $"*{extension}").ToArray();

    /// <summary>Audio the app groups as clips.</summary>
    public static readonly string[] SoundPatterns = ["*.mp3", "*.wav", "*.m4a", "*.aac", "*.flac", "*.wma", "*.ogg", "*.opus"];

    /// <summary>
    /// Extensions are compared after lowercasing, so ".MP4" counts as a video.
    /// </summary>
    public static bool IsVideo(string path) => VideoExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    public static bool IsPicture(string path) => PictureExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    public static bool CanOpen(string path) => IsVideo(path) || IsPicture(path);

    /// <summary>A list of extensions named the way the filter names its own.</summary>
    public static string Named(IEnumerable<string> extensions)
        => string.Join(", ", extensions.Select(extension => extension.TrimStart('.').ToUpperInvariant()));

    /// <summary>
    /// This list holds the same extensions as SoundPatterns, and the two must be changed together.
    /// </summary>
    public static bool IsSound(string path) => Path.GetExtension(path).ToLowerInvariant() is ".mp3" or ".wav" or ".aac" or ".m4a" or ".wma" or ".ogg" or ".flac" or ".opus";

    public static bool IsClip(string path) => IsVideo(path) || IsSound(path);

    /// <summary>Whether a path is a clip or a still.</summary>
    public static bool InEdit(string path) => IsClip(path) || IsPicture(path);

    /// <summary>
    /// A path is known only if it has one of the six extensions Matches accepts, which are much
    /// narrower than VideoExtensions and PictureExtensions.
    /// </summary>
    public static bool IsKnown(string path) => All.Any(kind => Matches(kind, path));

    /// <summary>Whether a kind's folder mixes formats - only replays and recordings do.</summary>
    public static bool Ambiguous(FileKind kind) => kind != FileKind.Screenshot;

    /// <summary>The kind's filename pattern, or its default when unset.</summary>
    public static string PatternFor(SettingsModel settings, FileKind kind)
    {
        // A null settings object gives a null saved value here, which leads to the default
        // pattern. FolderFor has no such null guard.
        var saved = settings?.Value(StorageKey(settings.Value, kind, "filename_pattern"));
        return string.IsNullOrWhiteSpace(saved) ? DefaultPattern(kind) : saved.Trim();
    }

    /// <summary>The literal start of a kind's filename pattern: its text before the first <c>%</c>.</summary>
    public static string PatternPrefix(SettingsModel settings, FileKind kind)
    {
        var pattern = PatternFor(settings, kind);
        var cut = pattern.IndexOf('%');
        return cut < 0 ? pattern : pattern[..cut];
    }

    // ---- Filenames Windows accepts ----

    /// <summary>Whether Windows refuses a character in a filename.</summary>
    public static bool Refused(char c) => c < ' ' || c is '<' or '>' or ':' or '"' or '/' or '\\' or '|' or '?' or '*';

    public static bool DeviceName(string name)
    {
        // A COM or LPT beyond nine is an ordinary name.
        var word = name.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
        if (word is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$")
            return true;
        return word.Length == 4 && word[..3] is "COM" or "LPT" && (char.IsAsciiDigit(word[3]) || word[3] is '\u00B2' or '\u00B3' or '\u00B9');
    }

    /// <summary>What stands in for a character a filename cannot hold.</summary>
    public static char NameSafe(char c) => Refused(c) ? '-' : c;

    /// <summary>The path a clip will be written to, numbered from 2 while the name is taken.</summary>
    public static string FreePath(string folder, string stem, string extension, Func<string, bool> taken)
    {
        // The extension is passed in without its dot, and the dot is added here.
        var suffix = "." + extension;
        var path = Path.Combine(folder, stem + suffix);
        // The loop keeps going for as long as taken keeps saying yes. With "clip" and "mp4" it
        // tries "clip.mp4", then "clip (2).mp4", then "clip (3).mp4". The number is written in
        // invariant culture.
        for (var number = 2; taken(path); number++)
            path = Path.Combine(folder, $"{stem} ({number.ToString(CultureInfo.InvariantCulture)}){suffix}");
        return path;
    }
}
