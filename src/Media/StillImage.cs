/*
 * Names what can stop the player and which formats a still image can use.
 */
namespace Garmeza.Gui.Media;

public enum PlayerTrouble
{
    None,
    Absent,
    WillNotLoad,
    OutOfDate,
}

public enum StillFormat
{
    Png, Jpeg, JpegXr, HdrPng, UltraHdrJpeg
}
