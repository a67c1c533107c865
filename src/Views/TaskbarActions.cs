using System.Collections.Generic;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// What the thumbnail buttons and the overlay badge on the taskbar button say and do, so a
/// recording or a held replay buffer can be stopped or saved without the window to hand.
/// </summary>
public static class TaskbarActions
{
    /// <summary>The order the commands sit in across the thumbnail, so that a button can be found by index.</summary>
    public static readonly IReadOnlyList<TaskbarCommand> Order =
    [
        TaskbarCommand.TogglePause,
        TaskbarCommand.SaveReplay,
        TaskbarCommand.SaveClip,
        TaskbarCommand.ToggleRecording,
        TaskbarCommand.Screenshot
    ];

    /// <summary>
    /// What the button on the taskbar says about what capture is doing, against what it may say.
    /// </summary>
    public static TaskbarMark MarkFor(EngineStats stats, bool captureDot) =>
        stats.Recording
            ? TaskbarMark.Recording
            : captureDot && stats is { Running: true, Capturing: true, NoTarget: false, Paused: false, NoEncoder: false }
                ? TaskbarMark.Capturing
                : TaskbarMark.None;

    /// <summary>The verb the engine is sent for a command.</summary>
    public static string VerbFor(TaskbarCommand command) => command switch
    {
        TaskbarCommand.TogglePause => "TOGGLE_PAUSE",
        TaskbarCommand.SaveReplay => "SAVE",
        TaskbarCommand.SaveClip => "SAVE_CLIP",
        TaskbarCommand.ToggleRecording => "TOGGLE_RECORDING",
        TaskbarCommand.Screenshot => "SCREENSHOT",
        _ => ""
    };

    /// <summary>What each command's button on the taskbar is called, and its hover text.</summary>
    public static string LabelFor(TaskbarCommand command, EngineStats stats) => command switch
    {
        TaskbarCommand.TogglePause => Buffering(stats) ? Language.Of("Stop replay") : Language.Of("Start replay"),
        TaskbarCommand.SaveReplay => Language.Of("Save replay"),
        TaskbarCommand.SaveClip => Language.Of("Save clip"),
        TaskbarCommand.ToggleRecording => stats.Recording ? Language.Of("Stop recording") : Language.Of("Start recording"),
        TaskbarCommand.Screenshot => Language.Of("Screenshot"),
        _ => ""
    };

    /// <summary>
    /// The glyph each command has, which for the two toggles follows the state, so the taskbar shows
    /// what a press will do: a pause while the replay buffer runs, a stop while a recording goes.
    /// </summary>
    public static TaskbarIcon IconFor(TaskbarCommand command, EngineStats stats) => command switch
    {
        TaskbarCommand.TogglePause => Buffering(stats) ? TaskbarIcon.Pause : TaskbarIcon.Play,
        TaskbarCommand.SaveReplay => TaskbarIcon.Save,
        TaskbarCommand.SaveClip => TaskbarIcon.Clip,
        TaskbarCommand.ToggleRecording => stats.Recording ? TaskbarIcon.StopRecording : TaskbarIcon.Record,
        TaskbarCommand.Screenshot => TaskbarIcon.Camera,
        _ => TaskbarIcon.Play
    };

    /// <summary>Whether a command's button, and its menu entry, are pressable now.</summary>
    public static bool EnabledFor(TaskbarCommand command, EngineStats stats) => command switch
    {
        TaskbarCommand.TogglePause => RailActions.BufferReason(stats) is null,
        TaskbarCommand.SaveReplay => RailActions.SaveReason(stats) is null,
        TaskbarCommand.SaveClip => RailActions.SaveReason(stats) is null,

        // It stays pressable while a recording goes, because a press stops it.
        TaskbarCommand.ToggleRecording => stats.Recording || RailActions.RecordReason(stats) is null,
        TaskbarCommand.Screenshot => RailActions.ShotReason(stats) is null,
        _ => false
    };

    /// <summary>Whether the engine is holding a replay buffer a press would stop.</summary>
    private static bool Buffering(EngineStats stats) =>
        stats.Running && !stats.Paused && !stats.NoEncoder && !stats.ScreenshotsOnly;
}
