/*
 * Holds caption style settings as plain fields in a struct, so assigning it copies every value.
 */
using System.Drawing;

namespace Garmeza.Gui.Media;

public struct CaptionsLook
{
    public int Look;
    public int Font;
    public int Words;
    public float Size;
    public uint Color;
    public uint Highlight;
}
