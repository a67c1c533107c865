namespace Garmeza.Gui.Media;

/// <summary>
/// The video codec as the player library numbers it in <see cref="ClipInfo.Codec"/>; 0, the
/// default, is H.264.
/// </summary>
public enum RdVideoCodec
{
    H264, Hevc, Av1, Vp9, Vp8, Mpeg2, Mpeg4, Wmv, Mjpeg, Mpeg1, Other
}
