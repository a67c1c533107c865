namespace Garmeza.Gui.Settings;

using System.Collections.Generic;

/// <summary>
/// What the daemon answers for the profile Library screen's management verbs - names only, and
/// whether profile storage was kept.
/// </summary>
public sealed record LibraryState(
    IReadOnlyList<string> Profiles, string Profile,
    IReadOnlyList<string> Presets, string VideoPreset, string RecordingPreset,
    bool StorageKept = false)
{
    public static readonly LibraryState Empty = new(
        System.Array.Empty<string>(), "", System.Array.Empty<string>(), "", "");

    /// <summary>
    /// Parses the <c>key=value</c> lines a Library management verb answers with.
    /// </summary>
    public static LibraryState Parse(IEnumerable<string> lines)
    {
        // Each profile_name or preset_name line adds one entry, in the order received. Duplicates
        // are kept, and when no such lines arrive the list is empty.
        List<string> profiles = new(), presets = new();
        string profile = "", video = "", recording = "";
        bool kept = false;

        foreach (string line in lines)
        {
            int eq = line.IndexOf('=');
            if (eq < 0) continue;
            string name = line[..eq], value = line[(eq + 1)..];
            switch (name)
            {
                // Single-valued fields take the last occurrence; names that are never sent stay as
                // empty strings.
                case "profile": profile = value; break;
                case "profile_name": profiles.Add(value); break;
                case "preset_name": presets.Add(value); break;
                case "video_preset": video = value; break;
                case "recording_preset": recording = value; break;
                // Only "1" marks the storage as kept. A missing line or any other value leaves it
                // false.
                case "profile_storage_kept": kept = value == "1"; break;
            }
        }
        // The lists are passed on without being copied, so they are stored as they were built
        // here.
        return new LibraryState(profiles, profile, presets, video, recording, kept);
    }
};

/// <summary>One row of the encoder catalogue.</summary>
public sealed record EncoderPreset(string Token, string Name, string Detail = "")
{
    /// <summary>The catalogue by codec, from <c>codec TAB token TAB name[ TAB detail]</c> lines, in the order received.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<EncoderPreset>> Parse(IEnumerable<string> lines)
        => lines.Select(line => line.Split('\t')).Where(parts => parts.Length >= 3)
            .GroupBy(parts => parts[0], parts => new EncoderPreset(parts[1], parts[2], parts.Length > 3 ? parts[3] : ""))
            .ToDictionary(group => group.Key, group => (IReadOnlyList<EncoderPreset>)group.ToList());
}
