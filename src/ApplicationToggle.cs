using Avalonia;

namespace Garmeza.Gui;

/// <summary>
/// How a browser opening went.
/// </summary>
public enum LinkOpened { Opened, Refused, NoBrowser }

/// <summary>
/// Editor is zero, the value an OpenIn field holds until set.
/// </summary>
public enum OpenIn
{
    Editor,
    Library,
    Player,
    License,
    Page,
    AskExit,
    Custom,
}
