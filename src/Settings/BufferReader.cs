/*
 * Declares enums for plugin state, file kind, setting kind and how a recording target is matched.
 */
using System;
using System.IO;

namespace Garmeza.Gui.Settings;

/// <summary>
/// NoApp is zero, so a default DeckPlugin value reads as NoApp, not Missing.
/// </summary>
public enum DeckPlugin
{
    NoApp,
    Missing,
    Behind,
    Current,
}

public enum FileKind
{ Replay, Recording, Screenshot }

public enum SettingKind
{
    Text,
    Integer,
    Boolean,
    Choice,
    Directory,
    Hotkey,
    AudioInput,
    AudioOutput,
    Webcam,
    AudioApps,
    Display,
    LandingPage,
    EncoderPreset,
    Notification,
    ShownIn,
    Action,
    Actions,
    Profile,
    VideoPreset,
    UpdateSchedule,
    Volume,
    Multiplier,
    License,
    Gigabytes,
    Threshold,
    Page,
}

public enum TargetKind
{
    WindowSubstring,
    WindowExact,
    ExecutablePath,
    AnyGame,
    Desktop,
}
