using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;

namespace Garmeza.Gui.Views;

/// <summary>
/// The display's capital rule, in one place: the string is written as before and
/// drawn in capitals while the display face is on.
/// </summary>
public class CapsText : TextBlock
{
    /// <summary>
    /// Takes TextBlock styles, so existing TextBlock themes still apply to this control.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(TextBlock);

    /// <summary>
    /// Only the drawn layout is uppercased; the Text property keeps the string as written.
    /// </summary>
    protected override TextLayout CreateTextLayout(string? text) => base.CreateTextLayout(Display.On && text is { } s ? Display.Upper(s) : text);
}
