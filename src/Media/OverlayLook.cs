/*
 * Holds overlay style settings as plain fields in a struct that is copied by value.
 */
using System.Drawing;

namespace Garmeza.Gui.Media;

public struct OverlayLook
{
    public int Look;
    public uint Color;
    public float Background;
    public int Board;
    public int Iso;
    public int Mouse;
    public int Device;
}
