using System;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Media;

// One audio track as the source describes it.
public readonly record struct AudioTrackSaid(string Language, string Name, bool Plays)
{
    public string Language { get; } = Language;
    public string Name { get; } = Name;
    public bool Plays { get; } = Plays;
}

// The clip's own shape, read off one marshalled C struct - the field order is the native one.
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
public struct ClipInfo
{
    public int Width;         // coded width in pixels
    public int Height;
    public int FpsNum;        // frame rate, as num/den
    public int FpsDen;
    public long DurationNs;
    public long FileBytes;
    public int Codec;
    public int AudioTracks;
    public int Keyframes;
    public int Frames;
    public int BitDepth;
    public int HdrFlag;
    public int AudioOff;      // bit per track that starts muted
    public int ForeignFlag;
    public int VoicePlusOne;  // voice track + 1, 0 when there is none
    public int ReorderedFlag;

    public readonly bool Foreign => ForeignFlag != 0;

    public readonly int VoiceTrack => VoicePlusOne - 1; // -1 when there is no voice

    /// <summary>
    /// Only tracks 0 to 31 fit in the int mask. Any other index counts as not muted instead of
    /// shifting out of range.
    /// </summary>
    public readonly bool StartsMuted(int track) => track is >= 0 and < 32 && (AudioOff & (1 << track)) != 0;

    public readonly bool Reordered => ReorderedFlag != 0;

    public readonly bool Hdr => HdrFlag != 0;
    public readonly bool TenBit => BitDepth >= 10;

    /// <summary>
    /// A still has neither a frame rate nor a duration.
    /// </summary>
    public readonly bool Still => FpsNum == 0 && DurationNs == 0;
    /// <summary>
    /// Audio-only means no picture size but a length and at least one audio track.
    /// </summary>
    public readonly bool Sound => Width == 0 && Height == 0 && DurationNs > 0 && AudioTracks > 0;

    /// <summary>
    /// A zero or negative denominator gives 0 rather than a division error or a negative rate.
    /// </summary>
    public readonly double Fps => FpsDen > 0 ? (double)FpsNum / FpsDen : 0;
    public readonly TimeSpan Duration => TimeSpan.FromTicks(DurationNs / 100); // ticks are 100ns, not ns - hence /100

    /// <summary>
    /// Any code not listed, including the default of 0, reads as H.264.
    /// </summary>
    public readonly string CodecName => Codec switch {
        (int)RdVideoCodec.Hevc => "HEVC",
        (int)RdVideoCodec.Av1 => "AV1",
        (int)RdVideoCodec.Vp9 => "VP9",
        (int)RdVideoCodec.Vp8 => "VP8",
        (int)RdVideoCodec.Mpeg2 => "MPEG-2",
        (int)RdVideoCodec.Mpeg4 => "MPEG-4",
        (int)RdVideoCodec.Wmv => "WMV",
        (int)RdVideoCodec.Mjpeg => "Motion JPEG",
        (int)RdVideoCodec.Mpeg1 => "MPEG-1",
        (int)RdVideoCodec.Other => Language.Of("an unusual codec"),
        _ => "H.264" };

    // The clip's codec as a short lowercase key.
    public readonly string CodecToken => Codec switch {
        (int)RdVideoCodec.Hevc => "hevc",
        (int)RdVideoCodec.Av1 => "av1",
        _ => "h264" };
}
