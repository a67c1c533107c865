/*
 * Names the taskbar commands, their button icons and the marks shown while recording or capturing.
 */
using Avalonia;
using Avalonia.Controls;

namespace Garmeza.Gui.Views;

public enum TaskbarCommand
{
    TogglePause, SaveReplay, SaveClip, ToggleRecording, Screenshot
}

public enum TaskbarIcon { Play, Pause, Save, Clip, Record, StopRecording, Camera }

public enum TaskbarMark { None, Recording, Capturing }
