using System.Collections.Generic;

namespace Garmeza.Gui.Settings;

/// <summary>
/// An audio device as offered to a setting that has a Device field.
/// </summary>
public sealed record AudioInput(string Id, string Name, string Detail = "");

/// <summary>
/// Audio devices the recorder can see, split by where they play.
/// </summary>
public sealed record AudioDevices(
    IReadOnlyList<AudioInput> Inputs,
    IReadOnlyList<AudioInput> Outputs,
    IReadOnlyList<AudioInput> Cameras = null)
{
    public static readonly AudioDevices None =
        new(System.Array.Empty<AudioInput>(), System.Array.Empty<AudioInput>());

    /// <summary>
    /// This keeps null if it was passed, which is why For has to cover it.
    /// </summary>
    public IReadOnlyList<AudioInput> Cameras { get; init; } = Cameras;

    public IReadOnlyList<AudioInput> For(SettingKind kind) => kind switch
    {
        SettingKind.AudioOutput => Outputs,
        SettingKind.Webcam => Cameras ?? System.Array.Empty<AudioInput>(),
        _ => Inputs,
    };
}
