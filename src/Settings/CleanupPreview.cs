using System;
using System.Collections.Generic;
using System.Globalization;

namespace Garmeza.Gui.Settings;

/// <summary>
/// One file kind's three-step cleanup preview: what an apply would consider, what it
/// would delete, and how many bytes that is — with the safety refusal spelled out
/// instead of a bare number, plus the oversized files the enforcement deleted.
/// </summary>
public sealed record CleanupPreview(
    long Files, long Bytes, long Deleted, long Freed, bool Refused, long TooBig = 0)
{
    /// <summary>
    /// Parses <c>garmeza reclaim --preview</c> output (key=value lines, one block per file
    /// kind) into a preview per kind. Kinds without a <c>_files</c> key — an older
    /// daemon's block — are skipped, so a missing kind means "nothing to show".
    /// </summary>
    public static Dictionary<FileKind, CleanupPreview> Parse(IEnumerable<string> lines)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string line in lines)
        {
            int split = line.IndexOf('=');
            // The value is split at the first '=', so values may themselves contain '='; lines
            // with no key are ignored, and a repeated key keeps its last value.
            if (split > 0) values[line[..split]] = line[(split + 1)..];
        }

        // Missing or non-numeric values read as 0, and the invariant culture keeps parsing
        // independent of the user's locale.
        long Number(string key) =>
            values.TryGetValue(key, out string? text) &&
            long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long n)
                ? n : 0;

        var result = new Dictionary<FileKind, CleanupPreview>();
        foreach (FileKind kind in FileKinds.All)
        {
            string prefix = FileKinds.Prefix(kind);
            // This check is what separates "no block" from a block whose counts are all zero.
            if (!values.ContainsKey(prefix + "_files")) continue;
            result[kind] = new CleanupPreview(
                Number(prefix + "_files"), Number(prefix + "_bytes"),
                Number(prefix + "_deleted"), Number(prefix + "_freed"),
                values.TryGetValue(prefix + "_refused", out string? refusal) && refusal == "true",
                Number(prefix + "_too_big"));
        }

        return result;
    }
}
