using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Rendering.Composition;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Garmeza.Gui.Media;

/// <summary>
/// The frame drawn on the GPU, shared with the control, with nothing between:
/// a texture made on the device the frame was drawn on, held by a keyed mutex,
/// put to the same surface each time and composited while the control is
/// composited.
/// </summary>
public sealed class SharedPicture : IDisposable
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);
    public int MostPerSecond { get; set; }

    /// The rings: three above ninety frames per second, two otherwise.
    public static int SlotsFor(double clipFps) => clipFps > 90 ? 3 : 2;

    private Control _host;
    private readonly CompositionDrawingSurface _surface;
    private CompositionSurfaceVisual _visual;
    private readonly ICompositionImportedGpuImage[] _images;
    private readonly nint[] _handles;

    /// The handover for each ring, so a ring is not put down while its frame is
    /// still being put to the surface.
    private readonly Task[] _handovers;
    private int _slot, _handingOver;
    private bool _down, _turnedAway;

    public int Width { get; }
    public int Height { get; }

    private readonly int _slots;
    private readonly bool _second;
    private long _lastDrawn;

    private SharedPicture(Control host, CompositionDrawingSurface surface,
        CompositionSurfaceVisual visual, ICompositionImportedGpuImage[] images,
        nint[] handles, int width, int height, int slots, bool second)
    {
        _second = second;
        _host = host;
        _surface = surface;
        _visual = visual;
        _images = images;
        _handles = handles;
        _handovers = new Task[handles.Length];
        _slots = slots;
        Width = width;
        Height = height;
    }

    /// <summary>
    /// What the host's compositor imports: the LUID of its device and that is
    /// all. 0 when it does not import D3D11 textures with a keyed mutex at all,
    /// or could not be asked.
    /// </summary>
    public static async Task<ulong> AdapterAsync(Control host)
    {
        try
        {
            var compositor = host is not null
                ? ElementComposition.GetElementVisual(host)?.Compositor : null;
            if (compositor is null)
                return 0;

            var gpu = await compositor.TryGetCompositionGpuInterop();
            if (gpu is null || gpu.IsLost ||
                !gpu.SupportedImageHandleTypes.Contains(
                    KnownPlatformGraphicsExternalImageHandleTypes.D3D11TextureNtHandle))
                return 0;

            var sync = gpu.GetSynchronizationCapabilities(
                KnownPlatformGraphicsExternalImageHandleTypes.D3D11TextureNtHandle);
            if ((sync & CompositionGpuImportedImageSynchronizationCapabilities.KeyedMutex) == 0)
                return 0;

            // Eight bytes: the LUID of the device the host's compositor is on.
            // Anything else is treated as none.
            var luid = gpu.DeviceLuid;
            // Read in the machine's byte order, so the value only compares with LUIDs converted
            // the same way.
            return luid is { Length: 8 }
                ? BitConverter.ToUInt64(luid, 0) : 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    public static async Task<SharedPicture?> TryOpenAsync(Control host, Player player,
        int width, int height, int slots, bool second = false)
    {
        nint[]? handles = null;
        ICompositionImportedGpuImage[]? images = null;
        CompositionDrawingSurface? surface = null;
        try
        {
            if (width <= 0 || height <= 0)
                return null;

            var compositor = host is not null
                ? ElementComposition.GetElementVisual(host)?.Compositor
                : null;
            if (compositor is null)
                return null;

            var gpu = await compositor.TryGetCompositionGpuInterop();
            if (gpu is null || gpu.IsLost)
                return null;

            var frame = new PlatformGraphicsExternalImageProperties
            {
                Width = width, Height = height,
                Format = PlatformGraphicsExternalImageFormat.B8G8R8A8UNorm,
                TopLeftOrigin = true,
            };

            handles = new nint[slots];
            images = new ICompositionImportedGpuImage[slots];
            for (var i = 0; i < slots; i++)
            {
                // The second picture asks the player for its view rings instead of the main ones;
                // each ring is named by its index out of the slot count.
                handles[i] = second ? player.ShareView(width, height, slots, i)
                                    : player.Share(width, height, slots, i);
                // A zero handle means the player could not share this ring; the rings already
                // opened are released and nothing is returned.
                if (handles[i] == 0)
                {
                    // No handovers exist yet, so nothing has to be waited on.
                    PutDown(images, null, handles);
                    return null;
                }
                images[i] = gpu.ImportImage(
                    new PlatformHandle(handles[i],
                        KnownPlatformGraphicsExternalImageHandleTypes
                            .D3D11TextureNtHandle),
                    frame);
            }

            surface = compositor.CreateDrawingSurface();
            var visual = compositor.CreateSurfaceVisual();
            visual.Surface = surface;
            return new SharedPicture(host, surface, visual,
                images, handles, width, height, slots, second);
        }
        catch (Exception)
        {
            // Cleanup failures are swallowed so the original failure still ends in a null result.
            try { surface?.Dispose(); } catch (Exception) { }
            if (images is not null && handles is not null)
                PutDown(images, null, handles);
            return null;
        }
    }

    /// <summary>
    /// What ImportImage created is owned and the shared handle is not:
    /// disposing the image does not release the handle this process opened it
    /// from, so each handle is closed here as well.
    /// </summary>
    private static void PutDown(ICompositionImportedGpuImage[] images,
        Task[]? handovers, nint[] handles)
    {
        for (var i = 0; i < handles.Length; i++)
        {
            // A handover can still be writing into the ring, so the handle is
            // not closed until its own write has ended.
            _ = PutDownAsync(images[i], handovers?[i], handles[i]);
            images[i] = null!;
            handles[i] = 0;
        }
    }

    private static async Task PutDownAsync(ICompositionImportedGpuImage? image,
        Task? handover, nint handle)
    {
        // Faults of the handover are ignored: it only matters that it has ended before the image
        // and handle go.
        try { if (handover is not null) await handover; } catch (Exception) { }
        try { if (image is not null) await image.DisposeAsync(); } catch (Exception) { }
        // Closed last, after the image that was imported from it is disposed.
        if (handle != 0)
            CloseHandle(handle);
    }

    public bool Hidden { set { if (!_down) _visual.Visible = !value; } }

    /// <summary>Whether this has given up for good.</summary>
    public bool Lost => _down;

    /// <summary>Whether it has actually been shown at some point.</summary>
    public bool Attached { get; private set; }

    /// <summary>
    /// Whether a drawn ring has not come back in time: work was in flight and
    /// nothing had come back for more than a second.
    /// </summary>
    public bool Stalled { get; private set; }
    private long _lastFinished;

    public static bool PastDeadline(long sinceLastFinishedMs, int inFlight) =>
        inFlight > 0 && sinceLastFinishedMs > 1000;

    /// <summary>
    /// Draws the player's frame into the next ring and hands it to the surface
    /// under the ring's keyed mutex. False when nothing was drawn or this has
    /// given up.
    /// </summary>
    public bool Show(Player player, bool again)
    {
        if (_down)
            return false;

        // Work in flight and nothing back for more than a second: give up.
        if (PastDeadline(Environment.TickCount64 - _lastFinished, _handingOver))
        {
            Stalled = true;
            _down = true;
            return false;
        }

        // Every ring already in flight: the frame is drawn again when one of
        // them comes back.
        if (_handingOver >= _slots)
        {
            _turnedAway = true;
            return false;
        }
        _turnedAway = false;

        // The ring the call will post is read before the slot advances.
        var draw = _slot;

        var now = Environment.TickCount64;
        // A cap of 30 gives 1000 / 30 = 33 ms between frames; integer division means caps above
        // 1000 give 0 and never hold a frame back. A redraw (again) skips the cap.
        if (!again && MostPerSecond > 0 &&
            now - _lastDrawn < 1000 / MostPerSecond)
            return false;

        if (_second
            ? !player.DrawView(draw, again)
            : !player.Draw(draw, again, out _))
            return false;

        _lastDrawn = now;

        // The slot advances only after a successful draw, so a refused or failed draw reuses the
        // same ring next time.
        _slot = (_slot + 1) % _slots;
        try
        {
            // Going from idle to busy resets the stall clock, otherwise time spent idle would
            // count against the first new handover.
            if (_handingOver == 0)
                _lastFinished = Environment.TickCount64;
            _handingOver++;

            // The ring is held under its keyed mutex: taken at key 1 and
            // given back at key 0.
            var handover = _surface.UpdateWithKeyedMutexAsync(
                _images[draw], 1, 0);
            _handovers[draw] = handover;
            // The continuation runs on the captured synchronization context, so the counters and
            // the visual are touched on the same thread as Show; Show must therefore be called
            // from a thread with a UI context.
            handover.ContinueWith(t =>
                {
                    // Every handover that was started is counted back here, faulted or not, so the
                    // in-flight count stays balanced.
                    _handingOver--;
                    _lastFinished = Environment.TickCount64;
                    if (t.IsFaulted)
                    {
                        _down = true;
                        return;
                    }

                    // The first handover that succeeds attaches the visual.
                    if (!Attached && !_down)
                    {
                        ElementComposition.SetElementChildVisual(_host, _visual);
                        Attached = true;
                    }
                    // A frame refused because every ring was busy is drawn now that one is free,
                    // so the latest picture is not left waiting for the next tick.
                    if (_turnedAway)
                        Show(player, false);
                },
                CancellationToken.None, TaskContinuationOptions.None,
                TaskScheduler.FromCurrentSynchronizationContext());
        }
        catch (Exception)
        {
            // The handover never started, so its count is taken back before giving up.
            _handingOver--;
            _down = true;
        }
        return !_down;
    }

    /// <summary>Preserve-aspect fit of a picture into a box.</summary>
    public static Size Fit(Size picture, Size box)
    {
        // The smaller ratio wins so both sides fit: a 1920×1080 picture in a 1000×1000 box scales
        // by 0.52 to about 1000×562.
        var scale = Math.Min(box.Width / picture.Width, box.Height / picture.Height);
        return new Size(picture.Width * scale, picture.Height * scale);
    }

    /// <summary>The picture's size as a target rectangle: its aspect
    /// centred in the box.</summary>
    public void FitTo(Rect box)
    {
        // Boxes under one unit are ignored so a collapsed layout does not shrink the picture to
        // nothing.
        if (_down || Width <= 0 || Height <= 0 || box.Width < 1 || box.Height < 1)
            return;
        var size = Fit(new Size(Width, Height), box.Size);
        // The spare space is split evenly: in the example above the offset is (0, 219).
        _visual.Offset = new System.Numerics.Vector3(
            (float)((box.Width - size.Width) / 2),
            (float)((box.Height - size.Height) / 2), 0);
        _visual.Size = new Vector(size.Width, size.Height);
    }

    /// <summary>Places the visual on the given rectangle.</summary>
    public void PlaceIn(Rect shown)
    {
        if (_down || shown.Width < 1 || shown.Height < 1)
            return;
        _visual.Offset = new System.Numerics.Vector3((float)shown.X, (float)shown.Y, 0);
        _visual.Size = new Vector(shown.Width, shown.Height);
    }

    /// <summary>
    /// Re-parents the same surface to another control, with a visual
    /// created from the destination's compositor, since a visual cannot leave
    /// its own. Old home released first.
    /// </summary>
    public bool MoveTo(Control host)
    {
        // Moving only makes sense once the visual is attached; before then the first successful
        // handover attaches it to the current host.
        if (_down || !Attached || host == _host)
            return false;
        var compositor = ElementComposition.GetElementVisual(host)?.Compositor;
        if (compositor is null)
            return false;
        try
        {
            var visual = compositor.CreateSurfaceVisual();
            visual.Surface = _surface;
            // The new visual keeps the old placement so the picture does not jump on the move.
            visual.Offset = _visual.Offset;
            visual.Size = _visual.Size;

            // The old host has to be released first: one visual cannot be the
            // child of two controls.
            if (ElementComposition.GetElementChildVisual(_host) == _visual)
                ElementComposition.SetElementChildVisual(_host, null);

            _host = host;
            _visual = visual;
            ElementComposition.SetElementChildVisual(host, visual);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void Dispose()
    {
        // Marked down first so a handover finishing during disposal neither attaches the visual
        // nor draws again.
        _down = true;
        try
        {
            if (Attached &&
                ElementComposition.GetElementChildVisual(_host) == _visual)
                ElementComposition.SetElementChildVisual(_host, null);
        }
        catch (Exception) { }
        try { _surface.Dispose(); } catch (Exception) { }
        // Pending handovers are passed along so each ring is released only after its own write
        // ends.
        PutDown(_images, _handovers, _handles);
    }
}
