using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>The preview's pieces: the clip that plays on it, the sheet it draws on, the band of
/// controls under it, and where the pointer is.</summary>
public static partial class HoverPreview
{
    /// <summary>The pointer moved on a watched picture: where it is is kept, and a popup still
    /// waiting to come up for that picture starts its waits over.</summary>
    private static void OnMoved(object? sender, PointerEventArgs e)
    {
        if (sender is not Control control) return;
        _pointer = (control, e.GetPosition(control));
        if (_up is { } up && up.For(control) && CameByPointer(control, e)) up.Stirred();
    }

    /// <summary>Where the pointer last was on the control, or null where it was elsewhere.</summary>
    internal static Point? PointerOn(Control control) =>
        _pointer is ({ } on, var at) && ReferenceEquals(on, control) ? at : null;

    /// <summary>When the pointer left a tile whose preview was up, on its way to the card or to
    /// the next tile.</summary>
    private sealed record State(DateTime Left);

    private sealed partial class Pop
    {
        /// <summary>Puts the card up, or, <paramref name="back"/>, puts it away.</summary>
        public void Put(bool back)
        {
            if (back) Close();
            else Put();
        }

        /// <summary>The clip showed its first frame: the card is ready for it.</summary>
        private void Asked()
        {
            if (!_gone && !_ready) Ready();
        }

        /// <summary>The clip could not be played: its still stands in for it.</summary>
        private void Ended()
        {
            _stillSaid += ", the clip would not play";
            if (!_gone && !_ready) Ready();
        }

        private static string Clock(double seconds) => LibraryView.Clock(seconds);

        /// <summary>Whether a still is still the one this card wants.</summary>
        private bool Still(string path, long version) =>
            !_gone && _version == version && string.Equals(_path, path, StringComparison.OrdinalIgnoreCase);

        /// <summary>Whether a picture can still be drawn: one disposed meanwhile cannot.</summary>
        private static bool Legible(IImage? source)
        {
            try { return source is Bitmap { PixelSize.Width: > 0 }; }
            catch (ObjectDisposedException) { return false; }
        }

        /// <summary>A step that nothing made ready in time shows what it has.</summary>
        private void ToNextIfNothingElseDid(int wait)
        {
            if (wait != _stepTurn || _gone || _ready) return;
            LetGoOfLeaving();
            Swap();
        }

        /// <summary>The menu closed with nothing chosen: the card is on or off the pointer as it is now.</summary>
        private void Leave() => _onCard(PlayRows.CursorChecked && PlayRows.UnderCursor(_card));

        /// <summary>A press anywhere but on the menu closes the menu.</summary>
        private void Elsewhere(object? sender, PointerPressedEventArgs e)
        {
            if (_hands is not { } hands || e.Source is not Visual pressed) return;
            if (!ReferenceEquals(pressed, hands.Menu) && !hands.Menu.IsVisualAncestorOf(pressed)) hands.Menu.Close();
        }
    }

    /// <summary>What a card draws on: the still, the clip's frames over it, and the clip whose
    /// last frame is kept up until the next is ready.</summary>
    private sealed class Sheet
    {
        public Sheet()
        {
            Still = new Image { Stretch = Stretch.Uniform, IsHitTestVisible = false };
            Image = new Image { Stretch = Stretch.Uniform, IsHitTestVisible = false };
            Root = new Panel { IsHitTestVisible = false, Children = { Still, Image } };
        }

        public Panel Root { get; }
        public Image Still { get; }
        public Image Image { get; }
        public Clip? Kept { get; set; }
        public bool Gone { get; private set; }

        public void LetGo()
        {
            Gone = true;
            Thumbnails.Release(Still);
            Still.Source = null;
            Kept?.LetGoOfFrame();
            Kept = null;
        }
    }

    /// <summary>The row of controls at the foot of a playing card: play or pause, where the clip
    /// is, its time and its sound.</summary>
    private sealed class Band : Border
    {
        private readonly Clip _clip;
        private readonly Func<double, string> _clock;
        private readonly Button _play = Key();
        private readonly Button _sound = Key();
        private readonly Slider _seek = new() { Minimum = 0, Maximum = 1, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0) };
        private readonly TextBlock _time = new() { FontSize = 12, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
        private bool _moving;

        public Band(Clip clip, Func<double, string> clock, Action pin, double room)
        {
            _clip = clip;
            _clock = clock;
            VerticalAlignment = VerticalAlignment.Bottom;
            Background = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0));
            Padding = new Thickness(6, 2, 6 + room, 2);
            var row = new DockPanel();
            DockPanel.SetDock(_play, Dock.Left);
            DockPanel.SetDock(_sound, Dock.Right);
            DockPanel.SetDock(_time, Dock.Right);
            row.Children.Add(_play);
            row.Children.Add(_sound);
            row.Children.Add(_time);
            row.Children.Add(_seek);
            Child = row;
            _play.Click += (_, _) => { pin(); _clip.PlayOrPause(); };
            _sound.Click += (_, _) => { pin(); Mute(); };
            _seek.AddHandler(PointerPressedEvent, (_, _) => { pin(); _moving = true; }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
            _seek.AddHandler(PointerReleasedEvent, (_, _) => { _moving = false; _clip.SeekAt(_seek.Value, false); }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
            _seek.ValueChanged += (_, e) => { if (_moving) _clip.SeekAt(e.NewValue, true); };
            clip.Ticked += Tick;
            Said(false);
        }

        /// <summary>The controls that lie over the picture.</summary>
        public IReadOnlyList<Control> Over => [this];

        /// <summary>Turns the sound on or off, and keeps it so for the previews after.</summary>
        public void Mute()
        {
            Sound = !Sound;
            SoundChanged?.Invoke();
            _clip.Hear(Sound);
            Said(_clip.Playing);
        }

        private void Tick(double at, double whole, bool playing)
        {
            if (!_moving)
            {
                _seek.Maximum = whole;
                _seek.Value = at;
            }
            _time.Text = _clock(at) + " / " + _clock(whole);
            Said(playing);
        }

        private void Said(bool playing)
        {
            Icons.Dress((TextBlock)_play.Content!, playing ? "\uED5B" : "\uEE8D", 14);
            Icons.Dress((TextBlock)_sound.Content!, Sound ? "\uF109" : "\uF113", 14);
        }

        private static Button Key() => new()
        {
            Width = 28, Height = 28, Padding = new Thickness(0), Focusable = false, Background = Brushes.Transparent,
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            Content = new TextBlock { Foreground = Brushes.White },
        };
    }

    private sealed partial class Clip
    {
        private readonly string _path;
        private readonly Image _image;
        private readonly Action? _first;
        private readonly Action? _ended;
        private readonly DispatcherTimer _tick;
        private readonly Stopwatch _asked = Stopwatch.StartNew();
        private readonly bool _still;
        private Player? _player;
        private WriteableBitmap? _bitmap;
        private WriteableBitmap? _kept;
        private Lit? _lit;
        private LeftUp? _leftUp;
        private bool _shown, _sound, _unseen, _waits, _stopped;
        private int _steady, _frames;
        private TimeSpan _lastFrame;
        private double _wide, _tall;

        /// <summary>Where the clip is, how long it is, and whether it plays, each time it steps.</summary>
        public event Action<double, double, bool>? Ticked;

        /// <param name="wide">The width the frames are drawn at, in device pixels.</param>
        /// <param name="first">Told when the first frame is up.</param>
        /// <param name="tall">The height they may take; 0 for the clip's own shape.</param>
        /// <param name="lighting">Where the frames are drawn on the window's layer; null to draw them into the image.</param>
        /// <param name="ahead">A player already opening for the file.</param>
        /// <param name="unseen">Held paused and unheard until <see cref="Go"/>.</param>
        /// <param name="settle">Whether the first frames wait for the clip to play steadily.</param>
        /// <param name="ended">Told when the clip cannot be played.</param>
        public Clip(string path, Image image, double wide, Action? first, bool sound, double tall, Lighting? lighting,
            Task<Player?>? ahead, bool unseen, bool settle, Action? ended)
        {
            (_path, _image, _wide, _first, _sound, _tall, _unseen, _ended) = (path, image, wide, first, sound, tall, unseen, ended);
            _still = FileKinds.IsPicture(path);
            // Without settling, the first frame that plays is shown.
            _steady = settle ? 0 : 2;
            _tick = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromSeconds(1.0 / 60) };
            _tick.Tick += (_, _) => Draw();
            Opened(ahead ?? Task.Run(() =>
            {
                try { return Player.Open(path, 0, Output, out _); }
                catch (Exception) { return null; }
            }), lighting);
        }

        private async void Opened(Task<Player?> opening, Lighting? lighting)
        {
            Player? player;
            try { player = await opening; }
            catch (Exception) { player = null; }
            if (_stopped)
            {
                if (player is not null) Closes(_path, Task.Run(player.Dispose));
                return;
            }
            if (player is null)
            {
                _ended?.Invoke();
                return;
            }
            _player = player;
            player.SetVolume(Level());
            player.SetMuted(true);
            if (lighting is not null) _lit = new Lit(player, lighting);
            else _bitmap = Made(player);
            if (!_still) player.Play();
            _tick.Start();
        }

        /// <summary>A bitmap for the frames at the width asked, in the clip's own shape and no
        /// larger than the clip.</summary>
        private WriteableBitmap Made(Player player)
        {
            double aspect = player.Width > 0 && player.Height > 0 ? (double)player.Width / player.Height : 16.0 / 9;
            double wide = Math.Min(_wide, player.Width > 0 ? player.Width : _wide);
            if (_tall > 0) wide = Math.Min(wide, _tall * aspect);
            return new WriteableBitmap(new PixelSize(Math.Max(2, (int)Math.Round(wide)), Math.Max(2, (int)Math.Round(wide / aspect))),
                new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        }

        /// <summary>Whether the clip draws on the window's layer.</summary>
        public bool Layered => _lit?.Layered == true;

        /// <summary>Whether the clip lights the card itself, having shown a frame there.</summary>
        public bool Lighted => _lit is not null && _shown;

        /// <summary>How the clip is doing, for a trouble report.</summary>
        public string Said() => _player is not { } player ? (_stopped ? "stopped" : "not open")
            : FormattableString.Invariant($"{(player.Playing ? "playing" : "paused")} at {player.Time:0.0} s, {_frames} frames, the last {_lastFrame.TotalSeconds:0.0} s after it was asked{(_shown ? "" : ", none shown")}{(Layered ? ", on the layer" : "")}");

        /// <summary>What keeps a clip that should be seen from being seen; null when nothing does.</summary>
        public string? Unseen() =>
            _player is null ? "not open"
            : !_shown ? "without a frame shown"
            : _player.Playing && _asked.Elapsed - _lastFrame > TimeSpan.FromSeconds(1) ? "stalled" : null;
    }

    /// <summary>A panel that lays its picture over others without taking room of its own.</summary>
    private sealed class OverPicture : Panel
    {
        protected override Size MeasureOverride(Size availableSize)
        {
            base.MeasureOverride(availableSize);
            return default;
        }
    }
}

/// <summary>Where the pointer is on a watched picture.</summary>
internal static class HoverPointer
{
    public static Point? Now(this Control control) => HoverPreview.PointerOn(control);
}

/// <summary>
/// Scrubbing: with previews set to scrub, where the pointer is across a video's tile picks the
/// moment the tile shows, read from the file; leaving the tile puts its own picture back.
/// </summary>
internal static class HoverScrub
{
    private static readonly List<(string Path, StillReader Reader)> Open = [];

    public static void Attach(Control target, Panel layer, string path, long version, CancellationToken cancel)
    {
        if (!FileKinds.IsVideo(path)) return;
        Image? shown = null;
        Task reading = Task.CompletedTask;
        double wanted = -1;

        target.PointerMoved += (_, e) =>
        {
            if (HoverPreview.Now != HoverPreview.Way.Scrub || cancel.IsCancellationRequested
                || !MediaInfo.TryKnown(path, version, out var details) || details is not { Duration.TotalSeconds: > 0 })
                return;
            wanted = details.Duration.TotalSeconds * Math.Clamp(e.GetPosition(target).X / Math.Max(1, target.Bounds.Width), 0, 0.999);
            if (!reading.IsCompleted) return;
            var scale = TopLevel.GetTopLevel(target)?.RenderScaling ?? 1;
            int wide = Math.Max(2, (int)Math.Round(target.Bounds.Width * scale));
            int tall = Math.Max(2, (int)Math.Round(target.Bounds.Height * scale));
            reading = Read();

            async Task Read()
            {
                // Reads go one at a time; a move made meanwhile is read once this one is up.
                for (double asked = -1; asked != wanted && !cancel.IsCancellationRequested;)
                {
                    asked = wanted;
                    var frame = new WriteableBitmap(new PixelSize(wide, tall), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
                    bool read = await Task.Run(() => Frame(path, frame, asked));
                    if (!read || cancel.IsCancellationRequested || HoverPreview.Now != HoverPreview.Way.Scrub)
                    {
                        frame.Dispose();
                        return;
                    }
                    if (shown is null)
                    {
                        shown = new Image { Stretch = Stretch.UniformToFill, IsHitTestVisible = false };
                        layer.Children.Add(shown);
                    }
                    var before = shown.Source as IDisposable;
                    shown.Source = frame;
                    before?.Dispose();
                }
            }
        };
        target.PointerExited += (_, _) =>
        {
            wanted = -1;
            if (shown is null) return;
            layer.Children.Remove(shown);
            (shown.Source as IDisposable)?.Dispose();
            shown = null;
            _ = LetGoOf(one => string.Equals(one, path, StringComparison.OrdinalIgnoreCase));
        };
    }

    /// <summary>Reads the frame at <paramref name="seconds"/> into the bitmap, through the file's
    /// own reader, kept open while the pointer scrubs.</summary>
    private static bool Frame(string path, WriteableBitmap frame, double seconds)
    {
        StillReader? reader;
        lock (Open) reader = Open.FirstOrDefault(one => one.Path == path).Reader;
        if (reader is null)
        {
            reader = StillReader.Open(path, frame.PixelSize.Width, frame.PixelSize.Height);
            if (reader is null) return false;
            lock (Open) Open.Add((path, reader));
        }
        using var pixels = frame.Lock();
        lock (reader) return reader.Frame(seconds, pixels.Address, pixels.RowBytes) >= 0;
    }

    /// <summary>Closes the readers of the files named, so the files can be changed; null when
    /// none was open.</summary>
    public static Task? LetGoOf(Func<string, bool> mentions)
    {
        List<StillReader> closing;
        lock (Open)
        {
            closing = Open.Where(one => mentions(one.Path)).Select(one => one.Reader).ToList();
            Open.RemoveAll(one => mentions(one.Path));
        }
        return closing.Count == 0 ? null : Task.Run(() => closing.ForEach(reader => { lock (reader) reader.Dispose(); }));
    }
}
