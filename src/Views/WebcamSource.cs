using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>The picture your webcam's window shows, shared by every page that shows it, so one camera
/// is opened however many pages are on screen — and parked for a moment, rather than closed, when
/// they all leave.
/// <para>Where no camera can be taken it shows the still from your latest clip with your webcam,
/// and says how old it is.</para></summary>
public sealed class WebcamSource
{
    private const double FramePeriod = 1.0 / 30;

    private readonly WebcamChoices _choices;
    private readonly SettingsModel _model;
    private LiveCamera? _camera;
    private WriteableBitmap? _live;
    private bool _liveIn;
    private bool _takenSinceOpen;
    private bool _refused;
    private bool _denied;
    private readonly List<Control> _canvases = new();
    private WebcamStill? _still;
    private bool _stillAsked;
    private Window? _window;
    /// <summary>
    /// This counts camera runs. Each open or close bumps it, so frame callbacks queued for an
    /// earlier run see a mismatch and stop.
    /// </summary>
    private int _run;
    private readonly Stopwatch _since = Stopwatch.StartNew();
    /// <summary>
    /// The stopwatch time, in seconds, when the next frame is to be taken.
    /// </summary>
    private double _due;
    private string _opened = "";
    private bool _wasOn;
    private string _device = "";
    /// <summary>
    /// Only stored through the setter here; nothing in this class reads it.
    /// </summary>
    private static Action? _allowedOnLinux;

    public WebcamSource(WebcamChoices choices, SettingsModel model)
    {
        _choices = choices;
        _model = model;
        _wasOn = choices.Enabled;
        _device = choices.Device;
    }

    /// <summary>Raised when the picture or what's said of it changes.</summary>
    public event Action? Changed;

    /// <summary>A still held in memory instead of a camera.</summary>
    public static Bitmap? ForTest { get; }

    public static Action? AllowedOnLinux { set => _allowedOnLinux = value; }

    /// <summary>True only where there's a still to show and never a camera.</summary>
    public bool StillOnly { get; }

    /// <summary>What's drawn in your camera's place — nothing while your webcam is off, or while
    /// <see cref="Opening"/>.</summary>
    public IImage? Picture => Dark ? null : Kept;

    /// <summary>True while <see cref="Picture"/> is nothing: the camera is opening, or your webcam is off.</summary>
    public bool Dark => Opening || !_choices.Enabled;

    /// <summary>The picture as it is, before your setting has its say about it — the one everything else is derived from.</summary>
    private IImage? Kept => ForTest ?? (_liveIn ? _live : _still?.Picture)!;

    /// <summary>The picture after your chroma key, keyed again only when the picture, its frame or the key changes.</summary>
    public IImage? Shown
    {
        get
        {
            if (Picture is not Bitmap bitmap || _choices.Screen is not { } key) return Picture;

            // Keyed again only when the bitmap object, the frame count or the key changes. A live
            // camera writes into the same bitmap, so the frame count is what tells a new picture
            // apart.
            if (_keyedFor is not { } keyedFor || !ReferenceEquals(keyedFor.Source, bitmap)
                || keyedFor.Frame != Frames || keyedFor.Key != key)
            {
                key.Apply(bitmap, ref _keyed);
                _keyedFor = (bitmap, Frames, key);
            }
            return _keyed;
        }
    }

    private WriteableBitmap? _keyed;
    private (Bitmap Source, int Frame, ChromaKey Key)? _keyedFor;

    /// <summary>The picture's size, or 1280×720 where there's none.</summary>
    public Size Size
    {
        get
        {
            Size size = Kept?.Size ?? new(0, 0);
            return size is { Width: > 0, Height: > 0 } ? size : new(1280, 720);
        }
    }

    /// <summary>How many frames the camera has handed over.</summary>
    public int Frames { get; private set; }

    /// <summary>The first frame is still on its way.</summary>
    public bool Opening => ForTest is null && _camera is not null && !_takenSinceOpen;

    /// <summary>What to say about the picture — <c>""</c> when there's nothing to say.</summary>
    public string Said
    {
        get
        {
            // While a camera is held, or under test, nothing is said, and the picture speaks for
            // itself.
            if (ForTest is not null || _camera is not null) return "";

            if (_denied)
                return Language.Of(
                    "Windows isn't letting desktop apps use your camera. Turn on \"Let desktop apps access your camera\" under Privacy & security, Camera in Windows Settings.");

            // A live picture with no camera means a last frame kept from a camera closed for a
            // game or a hidden window.
            if (_liveIn) return Language.Of("Your camera's picture waits while your game is in front");

            if (_still is { } still)
            {
                bool otherYear = still.When.Year != DateTime.Now.Year;
                string when = Language.Day(still.When, otherYear);
                return string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    _refused ? Language.Of("Your camera is busy or unplugged, so this is from your latest clip with it, {0}")
                    : Language.Of("From your latest clip with your webcam, {0}"), when);
            }
            return _refused ? Language.Of("Your camera is busy or unplugged")
                 : _choices.Enabled ? "" : Language.Of("Your camera's picture shows here once your webcam is on");
        }
    }

    /// <summary>Adds a canvas that shows the picture, and follows the window it is in.</summary>
    public void Join(Control canvas)
    {
        if (!_canvases.Contains(canvas)) _canvases.Add(canvas);

        if (_window is null && TopLevel.GetTopLevel(canvas) is Window window)
        {
            _window = window;
            _window.Activated += Activated;
            _window.PropertyChanged += WindowChanged;
            GameInFrontChanged += Follow;
        }
        // Loaded at most once per source, and only in a running app, so tests and previews don't
        // search for clips.
        if (!_stillAsked && ForTest is null && Application.Current?.ApplicationLifetime is not null)
        {
            _stillAsked = true;
            LoadStill();
        }
        Follow();
    }

    /// <summary>Whether your game is in the foreground; the camera is closed while it is.</summary>
    public static bool GameInFront
    {
        get => _gameInFront;
        set
        {
            // It only raises the event on a real change, so every source doesn't Follow on each
            // repeated set.
            if (_gameInFront == value) return;
            _gameInFront = value;
            GameInFrontChanged?.Invoke();
        }
    }
    private static event Action? GameInFrontChanged;
    private static bool _gameInFront;

    /// <summary>A camera closed a moment ago, with the device it was opened for, its last picture and
    /// whether it had handed over a frame — kept for <see cref="Parking"/> in case it's wanted again.</summary>
    private static (LiveCamera Camera, string Device, WriteableBitmap? Live, bool Started, DispatcherTimer? Timer)? _parked;
    private static readonly TimeSpan Parking = TimeSpan.FromSeconds(3);

    public void Leave(Control canvas)
    {
        _canvases.Remove(canvas);
        if (_canvases.Count == 0)
        {
            Close(true);   // parked, in case a page joins again soon
            if (_window is not null)
            {
                _window.Activated -= Activated;
                _window.PropertyChanged -= WindowChanged;
                GameInFrontChanged -= Follow;
                _window = null;
            }
        }
    }

    private void Activated(object? sender, EventArgs e)
    {
        // Going back to the window is the user's cue to try again, so an earlier refusal no longer
        // blocks opening.
        _refused = false;
        _denied = false;
        Follow();
    }

    private void WindowChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (ReferenceEquals(e.Property, Window.WindowStateProperty)
         || ReferenceEquals(e.Property, Visual.IsVisibleProperty)) Follow();
    }

    public void Follow()
    {
        bool onNow = _choices.Enabled;
        string deviceNow = _choices.Device;
        // A new on/off setting or device clears the last failure and the old picture, so they
        // aren't blamed on the new choice.
        if (onNow != _wasOn || deviceNow != _device)
        {
            _refused = false;
            _denied = false;
            _liveIn = false;
            _wasOn = onNow;
            _device = deviceNow;
        }

        bool wanted = ForTest is null && StillOnly is false
            && Application.Current?.ApplicationLifetime is not null
            && onNow && _refused is false
            && _canvases.Count > 0 && _window is { IsVisible: true } window
            && window.WindowState is not WindowState.Minimized && GameInFront is false;

        // A camera is parked only when it is still on and still for the same device. Otherwise it
        // is freed, so a device switch never keeps the old one.
        if (_camera is not null && (!wanted || _opened != deviceNow)) Close(onNow && _opened == deviceNow);
        if (wanted && _camera is null) Open(deviceNow);
    }

    private void Open(string device)
    {
        // Back from parking, with the picture it last showed still in it.
        (LiveCamera Camera, WriteableBitmap? Picture, bool Started)? parked = Unpark(device);
        if (parked is { } back)
        {
            _camera = back.Camera;
            // A frame already held is kept, and the parked picture only fills an empty one.
            _live ??= back.Picture;
            _liveIn = _live is not null;
            _takenSinceOpen = back.Started;
        }
        else
        {
            // A parked camera for another device is freed before a new one opens, so two never
            // hold devices at once.
            Unpark(null)?.Camera.Dispose();
            _camera = LiveCamera.Open(device);
            if (_camera is null)
            {
                _refused = true;
                Changed?.Invoke();
                return;
            }
            _takenSinceOpen = false;
        }
        _opened = device;
        _due = 0;
        // The run is bumped before the first frame is asked for, so only this run's callbacks go
        // on.
        int run = ++_run;
        _window?.RequestAnimationFrame(_ => Frame(run));
        Changed?.Invoke();
    }

    private void Close(bool keep = false)
    {
        if (_camera is null) return;
        _run++;
        if (keep)
        {
            Park(_camera, _opened, _liveIn ? _live : null, _takenSinceOpen);
        }
        else _camera.Dispose();
        _camera = null;
        Changed?.Invoke();
    }

    /// <summary>Holds <paramref name="camera"/> and the picture it showed, in case it's wanted again —
    /// and frees it after <see cref="Parking"/> if it isn't.</summary>
    private static void Park(LiveCamera camera, string device, WriteableBitmap? picture, bool started)
    {
        (LiveCamera Camera, WriteableBitmap? Picture, bool Started)? earlier = Unpark(null);
        earlier?.Camera.Dispose();
        var timer = new DispatcherTimer { Interval = Parking };
        timer.Tick += (_, _) =>
        {
            // The tick frees the camera only if it is still the parked one. If it was taken back
            // or replaced, the timer simply stops.
            if (_parked is { } parked && ReferenceEquals(parked.Camera, camera))
            {
                Unpark(null)?.Camera.Dispose();
                return;
            }
            timer.Stop();
        };
        _parked = (camera, device, picture, started, timer);
        timer.Start();
    }

    /// <summary>The parked camera, if there is one and it's for <paramref name="device"/> (any device
    /// where that's null) — taken out of parking, its timer stopped.</summary>
    private static (LiveCamera Camera, WriteableBitmap? Picture, bool Started)? Unpark(string? device)
    {
        if (_parked is not { } parked) return null;
        if (device is not null && parked.Device != device) return null;

        parked.Timer?.Stop();
        _parked = null;
        return (parked.Camera, parked.Live, parked.Started);
    }

    private void Frame(int run)
    {
        if (run != _run || _camera is null || _window is null) return;
        double now = _since.Elapsed.TotalSeconds;
        // Frames are only taken when due and while some canvas is on screen. Otherwise this waits
        // for the next render without touching the camera.
        if (now < _due - 0.001 || !_canvases.Any(canvas => OnScreen(canvas, _window)))
        {
            _window.RequestAnimationFrame(_ => Frame(run));   // not yet
            return;
        }
        // If more than a frame period behind, the schedule restarts from now rather than racing to
        // catch up. On time, it stays on its 1/30 s grid.
        _due = now - _due > FramePeriod ? now + FramePeriod : _due + FramePeriod;

        bool wentWrong;
        if (_camera.Take(ref _live, out wentWrong))
        {
            _liveIn = true;
            _takenSinceOpen = true; Frames++; Changed?.Invoke();
        }
        else if (wentWrong)
        {
            _refused = true;
            _denied = _camera.Denied;
            _liveIn = false;
            // A failure frees the camera outright, not parked, and Said then explains why.
            Close();
            return;
        }
        _window.RequestAnimationFrame(_ => Frame(run));
    }

    private static bool OnScreen(Visual canvas, TopLevel window)
    {
        // A canvas out of the visual tree, or hidden, counts as off screen.
        if (!canvas.IsEffectivelyVisible || canvas.TranslatePoint(default, window) is not { } positionOnWindow) return false;
        var here = canvas.Bounds; here = new Rect(positionOnWindow, here.Size);
        return here.Intersects(new Rect(window.ClientSize));
    }

    private async void LoadStill()
    {
        // Any failure just means no still, and the page falls back to its message.
        try { _still = await WebcamStills.FindAsync(_model); }
        catch (Exception) { _still = null; }
        Changed?.Invoke();
    }
}
