using System;
using System.Collections.Generic;
using System.IO;

namespace Garmeza.Gui.Settings;

/// <summary>
/// What garmeza itself wrote: for each file it saved, the kind it saved it as, whether it is a clip
/// cut from the replay, and the matches it belongs to. The service appends one line a file to
/// <c>written.tsv</c> beside its settings:
/// <c>path TAB kind TAB clip TAB match ids</c>, with kind replay, recording or screenshot, clip "1"
/// or "0", and the ids comma-joined (empty when none). A later line for the same path wins.
/// </summary>
public sealed class WrittenRecord
{
    private readonly Dictionary<string, (FileKind? Kind, bool Clip, string Match)> _files;

    private WrittenRecord(Dictionary<string, (FileKind? Kind, bool Clip, string Match)> files) => _files = files;

    /// <summary>A record that knows no file.</summary>
    public static WrittenRecord Empty { get; } = new(new(StringComparer.OrdinalIgnoreCase));

    /// <summary>Where the service keeps the record.</summary>
    public static string DefaultFile => Path.Combine(KnownFolders.Settings, "written.tsv");

    /// <summary>Every file the record knows.</summary>
    public IEnumerable<string> Paths => _files.Keys;

    /// <summary>The kind the file was written as, or null when the record does not know it.</summary>
    public FileKind? KindOf(string path) => _files.TryGetValue(path, out var file) ? file.Kind : null;

    /// <summary>Whether the file is a clip cut from the replay.</summary>
    public bool IsClip(string path) => _files.TryGetValue(path, out var file) && file.Clip;

    /// <summary>The ids of the matches the file belongs to, comma-joined, or null when none is written.</summary>
    public string? MatchOf(string path) =>
        _files.TryGetValue(path, out var file) && file.Match.Length > 0 ? file.Match : null;

    /// <summary>Reads the record in <paramref name="file"/>, or in <see cref="DefaultFile"/>; a record
    /// that is missing or cannot be read is empty.</summary>
    public static WrittenRecord Load(string? file = null)
    {
        var files = new Dictionary<string, (FileKind? Kind, bool Clip, string Match)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var line in File.ReadLines(file ?? DefaultFile))
            {
                var parts = line.Split('\t');
                if (parts[0].Length == 0) continue;
                FileKind? kind = parts.Length > 1 && Enum.TryParse(parts[1], true, out FileKind read) ? read : null;
                files[parts[0]] = (kind, parts.Length > 2 && parts[2] == "1", parts.Length > 3 ? parts[3].Trim() : "");
            }
        }
        catch (Exception) when (files.Count == 0)
        {
            return Empty;
        }
        catch (Exception)
        {
            // What was read before the failure still holds.
        }
        return new WrittenRecord(files);
    }

    private static (string File, DateTime Written, long Length, WrittenRecord Record)? _latest;
    private static readonly object Gate = new();

    /// <summary>The record as it stands now in <see cref="DefaultFile"/>, read again only when the file changed.</summary>
    public static WrittenRecord Latest()
    {
        var file = DefaultFile;
        var info = new FileInfo(file);
        DateTime written = info.Exists ? info.LastWriteTimeUtc : default;
        long length = info.Exists ? info.Length : -1;
        lock (Gate)
        {
            if (_latest is { } kept && kept.File == file && kept.Written == written && kept.Length == length)
                return kept.Record;
            var record = info.Exists ? Load(file) : Empty;
            _latest = (file, written, length, record);
            return record;
        }
    }
}
