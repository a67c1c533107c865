/*
 * Declares the ink side and tool choices and the commands the deck editor can run.
 */
using Avalonia;
using Avalonia.Styling;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Skia;
using Avalonia.Threading;
using Ref = global::System.Reflection;
using Avalonia.VisualTree;
using Avalonia.Media.Immutable;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public enum InkSide { Top, Bottom, Left, Right }
public enum InkTool { Pen, Arrow, Eraser }
public enum DeckEditorCommand
{
    /// <summary>
    /// Numbering starts at one, so Stop is 2 and Export is 25; zero names no command, so a default
    /// value matches no member.
    /// </summary>
    PlayPause = 1, Stop, FrameBack, FrameForward,
    Back5, Forward5, MomentBack, MomentForward, FileBack, FileForward,
    SpeedNext, SpeedFaster, SpeedSlower, SpeedNormal,
    Mute, VolumeUp, VolumeDown,
    TrimStart, TrimEnd, Split, Undo, Redo,
    Fullscreen, OpenEditor, Export,
}
