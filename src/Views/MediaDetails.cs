using System;

namespace Garmeza.Gui.Views;

/// <summary>
/// Basic facts about a video file.
/// </summary>
/// <param name="Width">Picture width in pixels.</param>
/// <param name="Height">Picture height in pixels.</param>
/// <param name="Fps">Frames per second.</param>
/// <param name="Duration">How long it runs.</param>
/// <param name="Codec">Short name of the video codec; empty when unknown.</param>
/// <param name="Hdr">Whether the video is HDR.</param>
/// <param name="TenBit">Whether the video is 10-bit.</param>
/// <param name="AudioTracks">Audio stream count; -1 when unknown.</param>
public sealed record MediaDetails(
    int Width,
    int Height,
    double Fps,
    TimeSpan Duration,
    string Codec = "",
    bool Hdr = false,
    bool TenBit = false,
    int AudioTracks = -1)
{
    /// <summary>
    /// Each parameter is re-exposed as a get-only property, so with-expressions are the only way to
    /// change a copy.
    /// </summary>
    public int Width { get; } = Width;

    public int Height { get; } = Height;

    public double Fps { get; } = Fps;

    public TimeSpan Duration { get; } = Duration;

    public string Codec { get; } = Codec;

    public bool TenBit { get; } = TenBit;

    public int AudioTracks { get; } = AudioTracks;

    /// <summary>
    /// Whether the file has frames or a running time.
    /// </summary>
    public bool IsVideo => Fps > 0 || Duration > TimeSpan.Zero;
}
