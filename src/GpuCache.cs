using Avalonia;

namespace Garmeza.Gui;

/// <summary>
/// Caps Skia's GPU resource cache at a fixed size, so the working set stays bounded however
/// often the display changes; what is dropped is rebuilt when it is drawn again.
/// </summary>
public static class GpuCache
{
    /// <summary>256 MiB.</summary>
    private const long Bound = 256 * 1024 * 1024;

    /// <summary>
    /// Replaces any SkiaOptions set earlier on the builder rather than merging with them.
    /// </summary>
    public static AppBuilder WithOwnCache(this AppBuilder builder) => builder.With(new SkiaOptions
    {
        MaxGpuResourceSizeBytes = Bound,
    });
}
