namespace Garmeza.Gui.Ipc;

/// <summary>One display as the service lists it: its number (1 and up), its size in pixels,
/// whether it is the primary one, the label a person reads, whether it shows HDR, and the
/// device name that stays the same when displays are numbered again.</summary>
public sealed record DisplayInfo(uint Index, uint Width, uint Height, bool IsPrimary, string Label, bool Hdr, string DeviceName);
