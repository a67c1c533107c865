using Garmeza.Gui.Settings;

namespace Garmeza.Gui;

/// <summary>
/// A path to open, where it is shown, and what kind of files it holds, if that is known.
/// </summary>
public readonly record struct OpenRequest(string Path, OpenIn Where, FileKind? Kind = null)
{
    /// <summary>
    /// A Library page's own folder reference: the path is left empty, for the page to
    /// resolve from the library once it is there.
    /// </summary>
    public static OpenRequest Library(FileKind kind) =>
        new(string.Empty, OpenIn.Library, kind);
}
