namespace Garmeza.Gui.Settings;

/// <summary>
/// What one encoder of this PC can do: the codecs it takes, those it takes at
/// ten bits, and whether HDR is available. None marks limits that are not known.
/// </summary>
public sealed record EncoderLimits(
    IReadOnlyCollection<string> Codecs,
    IReadOnlyCollection<string> TenBitCodecs,
    bool HdrAvailable,
    bool None = false);
