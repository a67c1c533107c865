using System;
using System.Collections.Generic;
using System.Linq;

namespace Garmeza.Gui.Settings;

/// <summary>
/// The pieces of the settings grid that decide what a save sends — split out so the rules
/// the GUI promises ("only cleanup and storage settings reach the daemon") are unit
/// testable without a window.
/// </summary>
public static class CleanupRules
{
    private static readonly string[] Keys =
        ["directory", "filename_pattern", "cleanup", "limit_mb", "age_cleanup",
            "max_age_days", "delete_favorites", "permanent_delete"];

    private static readonly string[] SharedKeys =
        ["storage.recording_use_replay_settings", "storage.shared_cleanup",
            "storage.shared_limit_mb"];

    /// <summary>
    /// Whether a grid row may reach the daemon's apply: the selected kind's cleanup
    /// sub-keys, the shared cleanup/limit rows, and the replay-settings alias — never a
    /// capture or encoding key, even if a stray edit put one in the form.
    /// </summary>
    public static bool MayDelete(string key)
    {
        // The replay-settings alias and the shared rows are allowed by exact name; every other key
        // must belong to a known kind.
        bool fixedKey = key is "storage.recording_use_replay_settings" or
            "storage.shared_cleanup" or "storage.shared_limit_mb";
        FileKind? kind = KindOf(key);
        // The suffix must be one of six allowed names, so the pattern, permanent_delete, or any
        // key outside the storage kinds is refused.
        return fixedKey || (kind is { } owner &&
            key.StartsWith($"storage.{FileKinds.Prefix(owner)}_", StringComparison.Ordinal) &&
            key[$"storage.{FileKinds.Prefix(owner)}_".Length..] is "cleanup" or "limit_mb" or
                "age_cleanup" or "max_age_days" or "delete_favorites" or "directory");
    }

    /// <summary>
    /// Everything in the form that differs from a build's baseline — <paramref name="then"/>
    /// is that baseline overlaid with the edits made since. Only the daemon-owned grid keys
    /// are considered.
    /// </summary>
    public static Dictionary<string, string> ChangesTo(
        Func<string, string> now, Func<string, string> then)
    {
        var changes = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (FileKind kind in FileKinds.All)
        {
            foreach (string key in Keys)
            {
                string full = $"storage.{FileKinds.Prefix(kind)}_{key}";
                // A change records the baseline's value, not the form's current one, so Request
                // can put it back in place of the form text.
                string value = then(full);
                // Directories compare case-insensitively, so a case-only retyping of a
                // directory is no change.
                if (!string.Equals(
                    value.Trim(),
                    now(full).Trim(),
                    key == "directory" ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                {
                    changes[full] = value;
                }
            }
        }

        foreach (string key in SharedKeys)
        {
            // A blank baseline for a shared key never counts as a change, and shared values
            // compare without regard to case.
            if (then(key).Trim().Length > 0 &&
                !string.Equals(then(key).Trim(), now(key).Trim(), StringComparison.OrdinalIgnoreCase))
            {
                changes[key] = then(key);
            }
        }

        return changes;
    }

    /// <summary>Which file kind a grid key belongs to — the shared rows own the replay slot.</summary>
    public static FileKind? KindOf(string key)
    {
        // This is checked first, so shared rows map to Replay even if a kind's prefix would also
        // match.
        if (key.StartsWith("storage.shared_", StringComparison.Ordinal)) return FileKind.Replay;
        foreach (FileKind kind in FileKinds.All)
        {
            if (key.StartsWith($"storage.{FileKinds.Prefix(kind)}_", StringComparison.Ordinal))
            {
                return kind;
            }
        }

        return null;
    }

    /// <summary>
    /// A cleanup request for the dialog apply: the given kinds' prefixes as the action, every
    /// storage sub-key per kind, and — when any kind other than screenshot is included — the
    /// shared keys and the alias, plus the replay keys when replay itself is not included, all
    /// from the form's current values.
    /// <paramref name="changes"/> substitutes values that differ, so where the daemon's state
    /// moved from the form's text the request sends the daemon's value instead of clobbering it.
    /// </summary>
    public static (string Action, string SettingsText) Request(
        IEnumerable<FileKind> kinds, Func<string, string> value,
        IReadOnlyDictionary<string, string>? changes = null)
    {
        // Distinct keeps each kind's block from being written twice and also keeps the action list
        // free of repeats.
        var list = new List<FileKind>(kinds.Distinct());
        var text = new System.Text.StringBuilder();
        foreach (FileKind kind in list)
        {
            foreach (string sub in Keys)
            {
                string key = $"storage.{FileKinds.Prefix(kind)}_{sub}";
                string next = changes is not null && changes.TryGetValue(key, out string? replacement)
                    ? replacement : value(key);
                // Newlines in a value become spaces, because each line carries exactly one
                // key=value.
                text.Append(key).Append('=').Append(next.Replace('\n', ' ')).Append('\n');
            }
        }

        // A screenshot-only request sends neither the shared keys nor the replay keys.
        if (list.Any(kind => kind != FileKind.Screenshot))
        {
            foreach (string key in SharedKeys.Concat(
                list.Contains(FileKind.Replay)
                    ? []
                    : Keys.Select(key => $"storage.replay_{key}")))
            {
                string next = changes is not null && changes.TryGetValue(key, out string? replacement)
                    ? replacement : value(key);
                text.Append(key).Append('=').Append(next.Replace('\n', ' ')).Append('\n');
            }
        }

        return (string.Join(",", list.Select(FileKinds.Prefix)), text.ToString());
    }
}
