namespace Garmeza.Gui.Views;

/// <summary>
/// How a text layer is drawn: its look ("outline", "box" or "title") and its colour as a hex
/// string. A value, so a copy can be changed and handed on without touching the layer's own.
/// </summary>
public record struct TextStyle(string Look, string Color)
{
    /// <summary>The look if it is one the editor knows, else the plain outline.</summary>
    public readonly string KnownLook => Look is "outline" or "box" or "title" ? Look : "outline";
}
