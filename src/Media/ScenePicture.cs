/*
 * Puts a player's rendered scene on screen in one or more host panels, each panel showing its own
 * rectangle of the scene, by one of two paths. If Ask finds a compositor that can import D3D11
 * NT-handle textures synchronised by keyed mutex, Show draws into a rotating slot of a Set of
 * shared textures and hands that slot to a composition drawing surface, which Place shows in every
 * box through a scaled and offset surface visual. Otherwise, or once the GPU path goes down,
 * ShowBitmap draws into a WriteableBitmap shown through one Image control per box. A Set is
 * released only after its pending handovers finish, and the first handed-over frame of a newer Set
 * replaces the one on screen and drops the bitmap path.
 */
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;

namespace Garmeza.Gui.Media;

/// Shows the scene's pictures into one or more boxes on screen. Each box shows a
/// rectangle of the same flattened scene.
public sealed class ScenePicture : IDisposable
{
    /// <summary>
    /// Closes each shared texture handle that the player returns, after PutDownAsync has disposed
    /// its image.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    /// <summary>
    /// Index-matched to the list given to Boxes and to the part numbers asked of the player.
    /// </summary>
    private readonly List<Box> _boxes = new();

    private readonly Control _anchor;
    private readonly int _slots;

    private ICompositionGpuInterop? _interop;
    private Compositor? _compositor;
    private bool _asked;

    /// <summary>
    /// _drawing is the Set that Show draws into, and _showing is the Set the visuals display. The
    /// two differ from the moment a larger Set is made until its first handover completes.
    /// </summary>
    private Set? _drawing;
    private Set? _showing;
    /// <summary>
    /// Once true, the textured path stays off: Show returns -1 and ShowBitmap detaches the surface
    /// visuals.
    /// </summary>
    private bool _down;

    public ScenePicture(Control anchor, int slots)
    {
        _anchor = anchor;
        // Each Set has at least one and at most three textures, so 5 becomes 3 and 0 becomes 1.
        _slots = Math.Clamp(slots, 1, 3);
    }

    /// Showing on the GPU: pictures are handed over by reference, and the player has
    /// not failed underneath us.
    public bool Textured => _interop is not null && !_down;

    /// <summary>
    /// True once the bitmap path should be used, either because the textured path failed or because
    /// the query has finished with no interop. While Ask is still awaiting, both this and Textured
    /// are false.
    /// </summary>
    public bool Bitmapped
        => _down || (_asked && _interop is null && !_asking);

    public bool Lost => _down;

    public bool Stalled { get; private set; }

    public bool Up
        => _showing is { Framed: true } || _shownBitmap is not null;

    /// What the textured path is doing, as words: which size is drawing and which is
    /// showing, whether either is in, and the bitmap's size.
    public string Said
    {
        get
        {
            // For example, a three-slot 1920x1080 set whose first handover is pending reads
            // "textures 1920x1080 x3 waiting".
            var drawing = _drawing is null
                ? "none"
                : $"{_drawing.Size.Width}x{_drawing.Size.Height} x{_drawing.Slots}" +
                  (_drawing.Framed ? "" : " waiting");
            // An older Set is still on screen while a larger one waits for its first frame.
            var showing = _showing is { } s && !ReferenceEquals(s, _drawing)
                ? $" (showing {s.Size.Width}x{s.Size.Height})"
                : "";
            var bitmapped = _shownBitmap is null
                ? ""
                : $", bitmap {_shownBitmap.PixelSize.Width}x{_shownBitmap.PixelSize.Height}";
            return $"textures {drawing}{showing}{bitmapped}";
        }
    }

    /// Sets made so far.
    public int SetsMadeForTest { get; private set; }

    /// Ask the compositor whether it can give us textures.
    public async void Ask()
    {
        // Any later call returns at once and does not raise Answered again.
        if (_asked) return;
        _asked = true;
        _asking = true;

        try
        {
            var compositor = ElementComposition.GetElementVisual(_anchor)?.Compositor;
            var interop = compositor is not null
                ? await compositor.TryGetCompositionGpuInterop()
                : null;
            // The interop is kept only if it is live, the textured path has not already gone down,
            // and it can import the handle type and keyed-mutex sync that MakeSet and Show use.
            if (interop is not null
                && !interop.IsLost
                && !_down
                && interop.SupportedImageHandleTypes.Contains("D3D11TextureNtHandle")
                && (interop.GetSynchronizationCapabilities("D3D11TextureNtHandle")
                       & CompositionGpuImportedImageSynchronizationCapabilities.KeyedMutex) != 0)
            {
                _compositor = compositor;
                _interop = interop;
            }
        }
        catch
        {
            _interop = null;
        }
        finally
        {
            _asking = false;
        }

        // Raised after every finished query, whether or not textures were granted, so that
        // listeners can read Textured or Bitmapped at that point.
        Answered?.Invoke();
    }
    public event Action? Answered;

    /// <summary>
    /// Boxes are matched by index. A box whose host stays the same keeps its visual or image. A box
    /// whose host changed, or that falls off the end, is taken down.
    /// </summary>
    public void Boxes(IReadOnlyList<(Panel Host, PixelRect Entry)> boxes)

    {

        for (int i = 0; i < boxes.Count; i++)

        {

            // A new box starts bare, and Place or PlaceImages create its visual or image on first
            // use.
            if (i >= _boxes.Count) _boxes.Add(new Box { Host = boxes[i].Host });

            var box = _boxes[i];

            if (!ReferenceEquals(box.Host, boxes[i].Host))

            {

                TakeOff(box);

                box.Host = boxes[i].Host;

            }

            box.Entry = boxes[i].Entry;

        }

        while (_boxes.Count > boxes.Count)

        {

            TakeOff(_boxes[^1]);

            _boxes.RemoveAt(_boxes.Count - 1);

        }

    }



    /// <summary>
    /// The surface visual is detached only if it is still the host's child visual. The Set and the
    /// bitmap that the box was showing stay alive.
    /// </summary>
    static void TakeOff(Box box)

    {

        try

        {

            if (box.Visual is not null

                && ElementComposition.GetElementChildVisual(box.Host) == box.Visual)

                ElementComposition.SetElementChildVisual(box.Host, null);

        }

        catch (Exception) { }

        box.Visual = null;



        if (box.Image is not null)

        {

            box.Host.Children.Remove(box.Image);

            box.Image = null;

        }

    }

    /// Draws the next picture and hands it over.
    public int Show(Player player, bool again)
    {
        // Returns -1 when the textured path can't be used, 0 when nothing was handed over this
        // time, and 1 when a frame went to the surface.
        if (_down || _interop is null || _compositor is null) return -1;

        var bounds = player.SceneSize();
        if (bounds.Width <= 0 || bounds.Height <= 0) return 0;

        // A new Set is made only when the scene outgrows the current one. A smaller scene reuses
        // the current Set, and the parts pick out the used region.
        if (_drawing is null || bounds.Width > _drawing.Size.Width || bounds.Height > _drawing.Size.Height)
        {
            if (!MakeSet(player, bounds)) return -1;
        }

        var set = _drawing!;
        // The stall check weighs the time since the last handover finished against the number of
        // handovers still in flight. Once past the deadline, the GPU path is given up for good.
        if (Compositing.PastDeadline(Environment.TickCount64 - set.LastFinished, set.HandingOver))
        {
            Stalled = true;
            _down = true;
            return -1;
        }

        // Every slot is still in handover, so drawing now would overwrite a texture that is being
        // handed over. TurnedAway makes the next completion call Show again.
        if (set.HandingOver >= set.Slots)
        {
            set.TurnedAway = true;
            return 0;
        }

        if (_descriptors)
        {
            var pending = set.Handovers[set.Slot];
            if (pending is not null && !pending.IsCompleted)
            {
                set.TurnedAway = true;
                return 0;
            }
        }
        set.TurnedAway = false;

        var slot = set.Slot;
        // Only a result of 1 means a frame was drawn. Results below -1 count as failure, and any
        // other result counts as nothing to show.
        var one = player.DrawScene(slot, again, out _);
        if (one != 1)
        {
            return one >= -1 ? 0 : -1;
        }
        // Slots rotate round-robin; with three slots the order is 0, 1, 2, 0.
        set.Slot = (set.Slot + 1) % set.Slots;

        // The parts are read for this slot before Place runs, so the visuals line up with this
        // frame. At most four boxes get a part.
        for (int p = 0; p < _boxes.Count && p < set.Parts.Length; p++)
            player.ScenePart(slot, p, out set.Parts[p]);
        set.Issued = slot;
        if (ReferenceEquals(set, _showing)) Place();

        try
        {
            // The stall clock restarts when a run of handovers begins, so idle time before the run
            // is not counted.
            if (set.HandingOver == 0)
            {
                set.LastFinished = Environment.TickCount64;
            }
            set.HandingOver++;
            // The compositor acquires the keyed mutex with key 1 and releases it with key 0. The
            // semaphore and plain updates are taken only when _descriptors is set.
            var handover = _descriptors
                ? set.Drawn![slot] is { } drawn && set.Free![slot] is { } freed
                    ? set.Surface!.UpdateWithSemaphoresAsync(
                        set.Images[slot]!, drawn, freed)
                    : set.Surface!.UpdateAsync(set.Images[slot]!)
                : set.Surface!.UpdateWithKeyedMutexAsync(set.Images[slot]!, 1, 0);
            set.Handovers[slot] = handover;

            // The continuation runs on the captured UI synchronization context, so the Set's
            // counters and the boxes are changed from that one thread.
            handover.ContinueWith(done =>
            {
                set.HandingOver--;
                set.LastFinished = Environment.TickCount64;
                if (done.IsFaulted)
                {
                    _down = true;
                    return;
                }

                // SHOW it once, and ONLY if it is still the newest.
                if (!set.Framed && ReferenceEquals(set, _drawing) && !_down)
                {
                    set.Framed = true;
                    // The previous Set is put down only after every visual already shows the new
                    // surface.
                    var previous = _showing;
                    _showing = set;
                    foreach (var b in _boxes)
                        if (b.Visual is not null) b.Visual.Surface = set.Surface;
                    Place();
                    DropBitmap();
                    if (previous is not null && !ReferenceEquals(previous, set)) PutDown(previous);
                }

                // A frame that was refused because all slots were busy is drawn now that a slot
                // has freed, but only for the newest Set.
                if (set.TurnedAway && ReferenceEquals(set, _drawing))
                {
                    Show(player, again: false);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());
        }
        catch (Exception) { set.HandingOver--; _down = true; return -1; }

        return 1;
    }



    /// <summary>
    /// Imports one player-shared texture per slot and then creates the drawing surface. Any failure
    /// releases whatever was made and takes the GPU path down.
    /// </summary>
    bool MakeSet(Player player, PixelSize size)
    {
        var made = new Set
        {
            Size = size,
            Slots = _slots,
            Handles = new nint[_slots],
            Images = new ICompositionImportedGpuImage[_slots],
            Handovers = new Task[_slots],
            Drawn = new ICompositionImportedGpuSemaphore[_slots],
            Free = new ICompositionImportedGpuSemaphore[_slots],
        };

        try
        {
            var properties = new PlatformGraphicsExternalImageProperties

            {

                Width = size.Width,

                Height = size.Height,

                Format = PlatformGraphicsExternalImageFormat.B8G8R8A8UNorm,

                TopLeftOrigin = true,

            };
            for (int i = 0; i < _slots; i++)
            {
                made.Handles[i] = player.ShareScene(_slots, i, out var one);
                // A zero handle, or a texture that is not exactly the requested size, can't back
                // this Set.
                if (made.Handles[i] == nint.Zero || one != size)
                {
                    PutDown(made);
                    _down = true;
                    return false;
                }

                made.Images[i] = _interop!.ImportImage(
                    new PlatformHandle(made.Handles[i], "D3D11TextureNtHandle"), properties);
            }

            made.Surface = _compositor!.CreateDrawingSurface();
        }
        catch (Exception) { PutDown(made); _down = true; return false; }

        return Took(made);
    }



    /// <summary>
    /// The old drawing Set is put down here unless it is the one on screen; that one is put down
    /// when the new Set's first frame lands. This method always returns true.
    /// </summary>
    bool Took(Set made)
    {
        SetsMadeForTest++;
        if (_drawing is not null && !ReferenceEquals(_drawing, _showing))
            PutDown(_drawing);
        _drawing = made;
        if (_showing is null)
        {
            _showing = made;
            made.Framed = false; // the first one shows only once IT is handed over
        }
        return true;
    }



    /// <summary>
    /// Each box's visual gets the offset and size computed by Where. A box without a usable part,
    /// entry or top level is hidden rather than removed.
    /// </summary>
    public void Place()
    {
        var set = _showing;
        if (set is null || !set.Framed || _compositor is null || _down) return;
        for (int i = 0; i < _boxes.Count; i++)
        {
            var box = _boxes[i];
            // Boxes beyond the four stored parts get an empty part and are therefore hidden.
            var part = i < set.Parts.Length ? set.Parts[i] : default;
            var top = TopLevel.GetTopLevel(box.Host);

            if (top is null || part.Width <= 0 || part.Height <= 0 || box.Entry.Width <= 0 || box.Entry.Height <= 0)
            {
                if (box.Visual is not null) box.Visual.Visible = false;
                continue;
            }

            if (box.Visual is null)
            {
                box.Visual = _compositor.CreateSurfaceVisual();
                box.Visual.Surface = set.Surface;
                ElementComposition.SetElementChildVisual(box.Host, box.Visual);
            }

            var (at, size) = Where(box, part, set.Size, top);
            box.Visual.Offset = new System.Numerics.Vector3((float)at.X, (float)at.Y, 0);
            box.Visual.Size = new Avalonia.Vector(size.Width, size.Height);
            box.Visual.Visible = true;
        }
    }

    /// <summary>
    /// Hides each visible visual whose part the player reports with a non-zero status for the last
    /// issued slot. This only applies while the showing Set is also the drawing Set, because Issued
    /// is a slot of the drawing Set.
    /// </summary>
    public void HideStale(Player player)
    {
        var set = _showing;
        if (set is not { Framed: true } || set.Issued < 0 || !ReferenceEquals(set, _drawing))
            return;
        for (int i = 0; i < _boxes.Count; i++)
        {
            var one = _boxes[i].Visual;
            if (one is null || !one.Visible) continue;
            if (player.ScenePart(set.Issued, i, out _) != 0) one.Visible = false;
        }
    }

    /// <summary>
    /// Converts a box's pixel entry and its scene part into a DIP offset from the host and a DIP
    /// size for the whole scene, so that the part covers the entry. For example, entry
    /// (200,100,400,300), part (100,50,200,150), scene 800x600, scaling 2 and host at (10,20) give
    /// kx = ky = 2, offset (-10,-20) and size 800x600.
    /// </summary>
    static (Avalonia.Point At, Avalonia.Size Size) Where(Box box, PixelRect part, PixelSize whole,
        TopLevel top)
    {
        var scale = top.RenderScaling;

        // Entry coordinates are top-level pixels, so the host's own position is subtracted to make
        // the offset host-relative.
        var host = box.Host.TranslatePoint(default, top) ?? default;
        double k = (double)box.Entry.Width / part.Width;
        var kx = k;
        var ky = (double)box.Entry.Height / part.Height;
        return (
            new Avalonia.Point(box.Entry.X / scale - host.X - part.X * kx / scale,
                               box.Entry.Y / scale - host.Y - part.Y * ky / scale),
            new Avalonia.Size(whole.Width * kx / scale, whole.Height * ky / scale));
    }



    /// <summary>
    /// Returns false when the scene is empty or the player fills no frame.
    /// </summary>
    public bool ShowBitmap(Player player, bool again, out double presentedAt)

    {

        presentedAt = 0;

        // After the GPU path fails, the surface visuals are detached so that they no longer cover
        // the Image controls.
        if (_down)

        {

            foreach (var box in _boxes)

            {

                if (box.Visual is not null)

                {

                    try

                    {

                        if (ElementComposition.GetElementChildVisual(box.Host) == box.Visual)

                            ElementComposition.SetElementChildVisual(box.Host, null);

                    }

                    catch (Exception) { }

                    box.Visual = null;

                }

            }

        }

        var size = player.SceneSize();

        if (size.Width <= 0 || size.Height <= 0) return false;

        // The bitmap only grows, and a smaller scene reuses it.
        if (_bitmap is null ||

            size.Width > _bitmap.PixelSize.Width ||

            size.Height > _bitmap.PixelSize.Height)
        {

            // The one on screen is not disposed until the new one is on it.

            if (_bitmap is not null && !ReferenceEquals(_bitmap, _shownBitmap)) _bitmap.Dispose();
            _bitmap = new WriteableBitmap(size, new Vector(96, 96),

                PixelFormat.Bgra8888, AlphaFormat.Opaque);
            again = true; // the player must redraw for that size

        }

        if (!player.SceneFrame(_bitmap, again, out presentedAt)) return false;

        // A new bitmap reaches the Images only after the player has filled it. The bitmap
        // previously on screen is disposed after that.
        if (!ReferenceEquals(_bitmap, _shownBitmap))

        {

            var old = _shownBitmap;
            _shownBitmap = _bitmap;
            foreach (var box in _boxes)

                if (box.Image is not null) box.Image.Source = _shownBitmap;
            if (old is not null) old.Dispose();

        }

        PlaceImages(player);
        foreach (var box in _boxes) box.Image?.InvalidateVisual();
        return true;

    }

    /// <summary>
    /// Uses the part that the player reports for slot -2. A status of 0 shows the Image, a positive
    /// status places it but keeps it hidden, and a negative status hides it.
    /// </summary>
    public void PlaceImages(Player player)
    {
        var bitmap = _shownBitmap;
        if (bitmap is null) return;
        for (int i = 0; i < _boxes.Count; i++)
        {
            var box = _boxes[i];
            int status = player.ScenePart(-2, i, out var part);
            var top = TopLevel.GetTopLevel(box.Host);
            if (top is null || status < 0 || part.Width <= 0 || part.Height <= 0
                || box.Entry.Width <= 0 || box.Entry.Height <= 0)
            {
                // A failed or out-of-range part is HIDDEN rather than left holding the
                // last.
                if (box.Image is not null) box.Image.IsVisible = false;
                continue;
            }

            if (box.Image is null)
            {
                box.Image = new Avalonia.Controls.Image
                {
                    Stretch = Stretch.Fill,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
                    IsHitTestVisible = false,
                    Source = bitmap,
                };
                // Inserted at index 0, so the Image sits beneath the host's other children.
                box.Host.Children.Insert(0, box.Image);
            }

            var (at, size) = Where(box, part, bitmap.PixelSize, top);
            box.Image.Width = size.Width;
            box.Image.Height = size.Height;
            var margin = new Avalonia.Thickness(at.X, at.Y, 0, 0);
            if (box.Image.Margin != margin) box.Image.Margin = margin;
            box.Image.IsVisible = status == 0;
        }
    }



    /// <summary>
    /// Called when textures first show. When both fields hold the same bitmap, it is disposed only
    /// once.
    /// </summary>
    void DropBitmap()

    {

        foreach (var box in _boxes)

        {

            if (box.Image is not null)

            {

                box.Host.Children.Remove(box.Image);

                box.Image = null;

            }

        }

        if (_bitmap is not null && !ReferenceEquals(_bitmap, _shownBitmap)) _bitmap.Dispose();
        if (_shownBitmap is not null) _shownBitmap.Dispose();

        _bitmap = null;

        _shownBitmap = null;

    }
    /// <summary>
    /// When set, Show uses semaphore or plain surface updates and waits for a slot's earlier
    /// handover before reusing it.
    /// </summary>
    private bool _descriptors;
    private WriteableBitmap? _bitmap;   // drawn into
    private WriteableBitmap? _shownBitmap; // the one on screen
    private bool _asking;
    /// <summary>
    /// The slots are cleared at once, while each slot's release waits in PutDownAsync. The surface
    /// is disposed right away.
    /// </summary>
    static void PutDown(Set set)

    {

        for (int i = 0; i < set.Handles.Length; i++)

        {

            var image = set.Images[i];
            var handover = set.Handovers[i];
            var handle = set.Handles[i];
            var drawn = set.Drawn?[i];
            var free = set.Free?[i];
            set.Images[i] = null;
            set.Handles[i] = nint.Zero;
            if (set.Drawn is not null) { set.Drawn[i] = null; set.Free![i] = null; }
            _ = PutDownAsync(image, handover, handle, drawn, free);
        }
        try { set.Surface?.Dispose(); } catch (Exception) { }

    }

    /// <summary>
    /// Each slot is released in order: wait for its handover, dispose the image and semaphores,
    /// then close the NT handle last. Every error is swallowed, so one failure doesn't stop the
    /// rest.
    /// </summary>
    static async Task PutDownAsync(
        ICompositionImportedGpuImage? image, Task? handover, nint handle,
        ICompositionImportedGpuSemaphore? drawn = null, ICompositionImportedGpuSemaphore? free = null)
    {
        try { if (handover is not null) await handover; } catch (Exception) { }

        try { if (image is not null) await image.DisposeAsync(); } catch (Exception) { }

        foreach (var semaphore in new[] { drawn, free })
            try { if (semaphore is not null) await semaphore.DisposeAsync(); } catch (Exception) { }

        if (handle != nint.Zero) CloseHandle(handle);

    }
    /// <summary>
    /// _down is set first so that pending continuations don't show a Set that is being put down. A
    /// Set shared by both fields is put down once.
    /// </summary>
    public void Dispose()

    {

        _down = true;

        foreach (var box in _boxes) TakeOff(box);

        _boxes.Clear();

        if (_drawing is not null) PutDown(_drawing);

        if (_showing is not null && !ReferenceEquals(_showing, _drawing)) PutDown(_showing);

        _drawing = null;

        _showing = null;

        if (_bitmap is not null && !ReferenceEquals(_bitmap, _shownBitmap)) _bitmap.Dispose();
        if (_shownBitmap is not null) _shownBitmap.Dispose();

        _bitmap = null;

        _shownBitmap = null;

    }

    private sealed class Box
    {
        public Panel Host = null!;
        /// <summary>
        /// The entry is in top-level pixels; Where divides it by the render scaling.
        /// </summary>
        public PixelRect Entry;
        public CompositionSurfaceVisual? Visual;
        public Avalonia.Controls.Image? Image;
    }

    private sealed class Set
    {
        public CompositionDrawingSurface? Surface;
        public ICompositionImportedGpuImage?[] Images = null!;
        public nint[] Handles = null!;
        public Task?[] Handovers = null!;
        public ICompositionImportedGpuSemaphore?[]? Drawn;
        public ICompositionImportedGpuSemaphore?[]? Free;
        public PixelSize Size;
        public int Slots;
        public int Slot;
        /// <summary>
        /// Counts handovers still in flight; Show refuses to draw once this reaches Slots.
        /// </summary>
        public int HandingOver;
        public bool TurnedAway;
        public long LastFinished;
        /// <summary>
        /// Set when the first handover completes; Place does nothing before then.
        /// </summary>
        public bool Framed;
        /// <summary>
        /// The slot of the last frame handed over, or -1 before the first.
        /// </summary>
        public int Issued = -1;
        public PixelRect[] Parts = new PixelRect[4];
    }
}
