using System;
using System.Collections.Generic;
using System.Linq;

namespace Garmeza.Gui.Settings;

/// <summary>A read-only view over the service's <c>settings.conf</c>: the values only, with no comments
/// and no ordering. Keys are addressed as <c>"section.key"</c>.</summary>
public sealed class IniDocument
{
    // `;` starts a note only at the line start or after a space or tab.
    // These text strings may contain any `;` and `#` characters.
    private static readonly HashSet<string> AnyText = new(StringComparer.Ordinal)
    {
        "video.preset_name",  "video.adapter",      "video.preset_h264", "video.preset_hevc", "video.preset_av1",
        "recording.preset_name", "recording.preset_h264", "recording.preset_hevc", "recording.preset_av1",
        "audio.output_device", "audio.microphone_device", "audio.apps",
        "webcam.device", "webcam.preview_picture", "input_overlay.preview_picture",
        "window.playback_device", "window.font", "window.quick_settings",
        "service.profile", "updates.last_version_seen", "updates.newest_seen",
    };

    // Directories and filename patterns are kept as written.
    private static bool HoldsAnyText(string section, string key) => section switch
    {
        "storage" or "output" => key.EndsWith("directory", StringComparison.Ordinal)
            || key.EndsWith("filename_pattern", StringComparison.Ordinal),
        // Hotkey bindings can hold `;`.
        "hotkeys" => key != "method" && key != "microphone_step" && key != "allow_duplicates",
        _ => AnyText.Contains($"{section}.{key}"),
    };

    private static string WithoutNote(string value)
    {
        // A `;` counts only at the start or after a space or tab, so "a;b" stays whole and "60 ;
        // fps" gives "60". A `;` at the start empties the value.
        for (var i = 0; i < value.Length; i++)
            if (value[i] == ';' && (i == 0 || value[i - 1] == '\t' || value[i - 1] == ' '))
                return value[..i].Trim();
        return value;
    }

    public static IniDocument Parse(string text)
    {
        var document = new IniDocument();
        var section = "";
        // Trim below also strips the `\r` of CRLF line ends.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] is '#' or ';')
                continue;
            // Section names are lowercased, so lookups must use lowercase names. Keys before any
            // header land under an empty section, as ".key".
            if (line[0] == '[' && line[^1] == ']')
            {
                section = line[1..^1].Trim().ToLowerInvariant();
                continue;
            }
            // Only the first `=` splits, so values may contain `=`. Lines without one are skipped.
            var equals = line.IndexOf('=');
            if (equals < 0)
                continue;
            // Keys are lowercased before HoldsAnyText, which compares lowercase names.
            var key = line[..equals].Trim().ToLowerInvariant();
            var value = line[(equals + 1)..].Trim();
            // A repeated key overwrites the earlier one, so the last value wins.
            document._values[section + "." + key] = HoldsAnyText(section, key) ? value : WithoutNote(value);
        }
        return document;
    }

    private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);

    /// <summary>The raw value text, "" when absent.</summary>
    public string Value(string dottedKey) => _values.TryGetValue(dottedKey, out var value) ? value : "";
}
