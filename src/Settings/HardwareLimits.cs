namespace Garmeza.Gui.Settings;

/// <summary>
/// The settings this machine cannot use, and the line that says why: no video
/// encoder at all, a codec the GPU cannot encode, or HDR with no HDR display.
/// </summary>
public static class HardwareLimits
{
    /// <summary>The desktop's name as the GUI was started under it, or nothing.</summary>
    public static string LinuxDesktop { get; } =
        Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP") ?? "";

    /// <summary>Whether any attached screen is HDR, on Linux.</summary>
    public static bool LinuxHdrPossible { get; set; }

    /// <summary>
    /// Set from outside; nothing in this class reads it.
    /// </summary>
    public static bool LinuxGameModePicture { get; set; }

    /// <summary>The line under every option that cannot record here.</summary>
    public static string NoEncoder => Language.Of(
        "Nothing can be recorded here: this computer's graphics card has no "
        + "video encoder GARMEZA can use.");

    /// <summary>Whether a setting has no use without a video encoder, so it says so
    /// when the encoder list is empty. Screenshot settings are not among them.</summary>
    public static bool NeedsEncoder(SettingDescriptor setting) => setting.Section switch
    {
        "video" or "audio" or "recording" or "replay" => true,
        "service" => setting.Key is "save_seconds" or "remember_pause" or "record_while_paused",
        "hotkeys" => setting.Key is not "screenshot" and not "area_screenshot" and not "allow_duplicates",
        "storage" => (setting.Key.StartsWith("replay_", StringComparison.Ordinal)
            || setting.Key.StartsWith("recording_", StringComparison.Ordinal))
            && !setting.Key.EndsWith("_directory", StringComparison.Ordinal),
        "notifications" => setting.Key is "replay_saved" or "recording" or "replay_failed"
            or "buffer_paused" or "audio_changed" or "marker",
        "window" => setting.Key == "meters",
        "game_events" => true,
        _ => false,
    };

    public static string? Unavailable(
        SettingDescriptor setting,
        SettingsModel settings,
        IReadOnlyCollection<string> tenBitCodecs,
        bool hdrAvailable,
        bool noEncoder = false) =>
        Unavailable(setting, settings.Value, tenBitCodecs, hdrAvailable, noEncoder);

    /// <summary>
    /// The same rule, read through any settings source, such as a game's own
    /// overrides while they are being edited.
    /// </summary>
    public static string? Unavailable(
        SettingDescriptor setting,
        Func<string, string> value,
        IReadOnlyCollection<string> tenBitCodecs,
        bool hdrAvailable,
        bool noEncoder = false)
    {
        // A missing encoder comes first, since it makes the codec and HDR checks pointless.
        if (noEncoder && NeedsEncoder(setting))
        {
            return NoEncoder;
        }
        // The codec is read from the same section as the setting, so video HDR checks video.codec
        // and recording HDR checks recording.codec.
        if (setting.Key == "hdr" && setting.Section is "video" or "recording")
        {
            var codec = value(setting.Section + ".codec");
            if (codec == "h264")
            {
                return Language.Of("H.264 cannot record HDR.");
            }
            // A codec missing from the ten-bit list is refused, including an empty value when
            // nothing is set.
            if (!tenBitCodecs.Contains(codec))
            {
                return string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    Language.Of("This GPU cannot encode {0} at 10 bits."),
                    codec.ToUpperInvariant());
            }
        }
        // Reached only when the codec can do ten bits, so the display check follows the codec
        // check.
        if (setting.Key == "hdr" && setting.Section is "video" or "recording" && !hdrAvailable)
        {
            return Language.Of("No display has HDR enabled. Turn on HDR in display settings to enable HDR recording.");
        }
        // Screenshot HDR needs an HDR display and no encoder.
        if (setting.Section == "screenshot" && setting.Key == "hdr" && !hdrAvailable)
        {
            return Language.Of(
                "No display has HDR enabled. Turn on HDR in display settings to enable HDR screenshots.");
        }
        return null;
    }

    /// <summary>
    /// Only the codec setting is limited. An empty codec list refuses nothing, and the current
    /// value is always allowed so a setting already saved still shows.
    /// </summary>
    public static bool CanChoose(SettingDescriptor setting, string choice, string current, IReadOnlyCollection<string> codecs) =>
        setting.Key != "codec" || codecs.Count == 0 || codecs.Contains(choice) ||
        string.Equals(choice, current, StringComparison.OrdinalIgnoreCase);

    /// <summary>The one refusal line for a codec this GPU cannot encode.</summary>
    public static string CannotEncode(string name) => string.Format(
        System.Globalization.CultureInfo.CurrentCulture,
        Language.Of("This GPU cannot encode {0}."),
        name);

    /// <summary>The refusal a chosen row earns, or nothing for a choice that
    /// can be made.</summary>
    public static string? Refusal(
        SettingDescriptor setting, SettingChoice choice,
        string current, IReadOnlyCollection<string> codecs) =>
        CanChoose(setting, choice.Value, current, codecs)
            ? null
            : CannotEncode(choice.Name);
}
