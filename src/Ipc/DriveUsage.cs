namespace Garmeza.Gui.Ipc;

/// <summary>One drive the service saves to: where it is mounted, and its free and whole size in bytes.</summary>
public sealed record DriveUsage(string Root, long FreeBytes, long TotalBytes);
