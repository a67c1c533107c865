using Avalonia;
using Avalonia.Controls;
using Avalonia.Rendering;
using Avalonia.Rendering.Composition;
using System.Linq;
using Avalonia.Platform;

namespace Garmeza.Gui.Media;

/// <summary>
/// Helpers for putting pictures together: fitting one into a box, how many shared slots a clip
/// needs, which graphics adapter a control renders on, and when a stalled layer is overdue.
/// </summary>
public static class Compositing
{
    public static Size Fit(Size picture, Size box)
    {
        // The smaller of the two scales, so the picture fits wholly inside the box with its shape
        // kept: 1920x1080 into 800x800 scales by 0.4167, giving 800x450. A zero-sized picture
        // divides by zero.
        var f = Math.Min(box.Width / picture.Width, box.Height / picture.Height);
        return new Size(picture.Width * f, picture.Height * f);
    }

    /// <summary>
    /// How many copies of a shared texture to use for a clip's frame rate: three above ninety,
    /// because a slot the compositor still holds is one the mixer finds taken when it comes round
    /// again to write the next picture into it, and two otherwise.
    /// </summary>
    public static int SlotsFor(double clipFps) => clipFps > 90 ? 3 : 2;

    /// <summary>
    /// The LUID of the graphics adapter the control's compositor renders on, or none where it
    /// cannot import a D3D11 shared texture with a keyed mutex - no compositor yet, no GPU
    /// interop, a lost device, or any failure along the way.
    /// </summary>
    public static async Task<ulong> AdapterAsync(Control host)
    {
        try
        {
            var compositor = ElementComposition.GetElementVisual(host)?.Compositor;
            // Zero means no adapter; a control not yet in a visual tree has no compositor.
            if (compositor is null) return 0;
            var gpu = await compositor.TryGetCompositionGpuInterop();
            if (gpu is null || gpu.IsLost) return 0;
            // Both the NT-handle texture and keyed-mutex sync are required, and each missing one
            // falls back to zero.
            if (!gpu.SupportedImageHandleTypes.Contains(KnownPlatformGraphicsExternalImageHandleTypes.D3D11TextureNtHandle))
                return 0;
            if ((gpu.GetSynchronizationCapabilities(KnownPlatformGraphicsExternalImageHandleTypes.D3D11TextureNtHandle)
                 & CompositionGpuImportedImageSynchronizationCapabilities.KeyedMutex) == 0)
                return 0;
            var luid = gpu.DeviceLuid;
            // The adapter's LUID, read as one 64-bit number.
            return luid is { Length: 8 } ? BitConverter.ToUInt64(luid, 0) : 0;
        }
        catch (Exception)
        {
            // A device that has gone already, or a compositor that will not say - report none.
            return 0;
        }
    }

    /// <summary>
    /// Whether a picture is still owed and none has finished for over a second - taken as the
    /// sign that the layer has stalled.
    /// </summary>
    public static bool PastDeadline(long sinceLastFinishedMs, int inFlight)
        => inFlight > 0 && sinceLastFinishedMs > 1000;
}
