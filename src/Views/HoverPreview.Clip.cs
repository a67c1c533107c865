/*
 * Drives a hover video preview. Draw is polled to pull frames from a Player in one of two ways:
 * through a Lit that draws onto a native layer or copies into a bitmap, or by copying frames into
 * a bitmap shown in _image. The preview is revealed only once frames arrive steadily. After the
 * reveal it can be held paused until Go, it loops at the end, and it reports progress through
 * Ticked. Stop and LeaveUp tear it down; LeaveUp hands a still-layered player to a LeftUp, which
 * keeps the scene up until LetGo or FadeOut. Bitmaps are disposed one second late because they may
 * still be on screen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public static partial class HoverPreview
{
	private sealed partial class Clip
	{
		/// <summary>
		/// True unless the variable is exactly "0", so an unset variable also turns holding on.
		/// </summary>
		private static readonly bool HoldOn =
			Environment.GetEnvironmentVariable("GARMEZA_POPUP_HOLD") != "0";

		private void Draw()
		{
			// With a Lit the scene path is used; otherwise frames are copied into _bitmap.
			if (_lit is { } lit && _player is { } layered)
			{
				var stepped = lit.Draw(_shown);
				if (stepped)
				{
					_frames++;
					_lastFrame = _asked.Elapsed;
				}
				if (stepped && !_shown)
				{
					// A still preview reveals on its first stepped frame. A moving one needs three
					// stepped frames seen while playing, since _steady only counts when Playing is
					// true. Returning here also skips Clocked, so nothing ticks or loops before
					// the reveal.
					if (!_still && !(layered.Playing && ++_steady >= 3))
						return;
					_shown = true;
					lit.Show();
					StartForTest?.Invoke("shown");
					_first?.Invoke();
					Steadied(layered);
				}
				Clocked(layered);
				return;
			}
			if (_player is not { } polled || _bitmap is not { } picture)
				return;
			if (polled.Frame(picture, out var clip, false))
			{
				_frames++;
				_lastFrame = _asked.Elapsed;
				StartForTest?.Invoke(FormattableString.Invariant($"frame sdr clip={clip:0.0000} clock={polled.Time:0.0000} playing={(polled.Playing ? 1 : 0)}"));
				// A null Source marks this path as not yet revealed.
				if (_image.Source is null)
				{
					// Reveal only once the decoder has delivered a few frames
					// while playing.
					if (!(polled.Playing && ++_steady >= 3))
						return;
					_image.Source = picture;
					_image.Opacity = 1;
					_shown = true;
					StartForTest?.Invoke("shown");
					_first?.Invoke();
					Steadied(polled);
				}
				_image.InvalidateVisual();
			}
			Clocked(polled);
		}

		/// <summary>
		/// Sound is audible only when turned on, after Go, and after the reveal.
		/// </summary>
		private bool Heard =>
			_sound && !_unseen && _shown;

		/// <summary>
		/// Runs once, at the reveal. An unseen preview is paused and flagged in _waits so that Go
		/// can resume it; the mute state is applied either way.
		/// </summary>
		private void Steadied(Player player)
		{
			if (_stopped || _still)
				return;
			if (_unseen && HoldOn)
			{
				player.Pause();
				_waits = true;
				StartForTest?.Invoke("held");
			}
			player.SetMuted(!Heard);
		}

		/// <summary>
		/// Only the first call acts, because _unseen is cleared. Playback resumes only if Steadied
		/// held it.
		/// </summary>
		public void Go()
		{
			if (!_unseen)
				return;
			_unseen = false;
			StartForTest?.Invoke("go");
			if (_player is not { } player)
				return;
			if (_waits)
			{
				_waits = false;
				player.Play();
			}
			player.SetMuted(!Heard);
		}

		/// <summary>
		/// Stills never tick or loop. Ticks need a reveal and a known duration. An ended player is
		/// sought to zero and played again, which loops the clip.
		/// </summary>
		private void Clocked(Player player)
		{
			if (_still)
				return;

			if (_shown && player.Duration > 0)
				Ticked?.Invoke(player.Time, player.Duration, player.Playing);

			if (!player.Ended)
				return;
			player.Seek(0);
			player.Play();
		}

		public bool Playing =>
			_player?.Playing == true;
		public void PlayOrPause()
		{
			if (_player is not { } player)
				return;
			if (player.Playing)
				player.Pause();
			else
				player.Play();
		}
		public void Play() =>
			_player?.Play();
		public void Pause() =>
			_player?.Pause();

		/// <summary>
		/// Relative seek clamped to stay 0.1 s short of the end: Time 9.5, Duration 10, +5 gives
		/// 9.9. A duration under 0.1 clamps every seek to 0.
		/// </summary>
		public void Jump(double seconds)
		{
			if (_player is not { Duration: > 0 } player)
				return;
			player.Seek(Math.Clamp(player.Time + seconds, 0,
				Math.Max(0, player.Duration - 0.1)));
		}

		/// <summary>
		/// <paramref name="fast"/> is the live preview while dragging.
		/// </summary>
		public void SeekAt(double seconds, bool fast)
		{
			if (_player is not { Duration: > 0 } player)
				return;
			seconds = Math.Clamp(seconds, 0, Math.Max(0, player.Duration - 0.1));
			if (fast)
				player.SeekFast(seconds);
			else
				player.Seek(seconds);
		}

		/// <summary>
		/// The size is always stored, but a new bitmap is kept only if Made yields a different
		/// pixel size. The new bitmap is filled at once and becomes the Source only if the preview
		/// is already revealed.
		/// </summary>
		public void Resize(double wide, double tall)
		{
			_wide = wide;
			_tall = tall;
			if (_player is not { } player || _bitmap is not { } first)
				return;
			var made = Made(player);
			if (made.PixelSize == first.PixelSize)
			{
				made.Dispose();
				return;
			}
			_bitmap = made;
			player.Frame(_bitmap, out _, true);
			if (_image.Source is not null)
				_image.Source = _bitmap;
			// `first` may be the image's Source at this instant, so it must
			// live past the swap.
			DispatcherTimer.RunOnce(first.Dispose, TimeSpan.FromSeconds(1));
		}

		public void Hear(bool on)
		{
			_sound = on;
			if (_player is not { } player)
				return;
			player.SetVolume(Level());
			player.SetMuted(!Heard);
		}

		/// <summary>
		/// Null until the reveal, and always null for stills.
		/// </summary>
		public double? At =>
			_player is { } player && _shown && !_still ? player.Time : null;

		/// <summary>
		/// Without a layered scene this is a plain Stop that keeps the image, and it returns false.
		/// Otherwise the player and Lit are detached without disposal and handed to a LeftUp, which
		/// releases them through LetGo when SceneGoing calls back.
		/// </summary>
		public bool LeaveUp()
		{
			if (_lit is not { Layered: true } lit || _player is not { } player)
			{
				Stop(closing: false, keep: true);
				return false;
			}
			_stopped = true;
			_tick.Stop();
			player.SetMuted(true);
			player.Pause(); // otherwise it plays on, unheard, behind the window that asked it to leave
			_lit = null;
			_player = null;
			_leftUp = new LeftUp(_path, player, lit);
			player.SceneGoing(TimeSpan.Zero, 1, new Action(_leftUp.LetGo));
			return true;
		}

		/// <summary>
		/// Order matters here. When closing with a layered scene, the player and Lit are turned
		/// into a LeftUp first so they can fade out, which leaves _lit and _player null for the
		/// steps below. Any LeftUp then fades when closing and is released otherwise.
		/// </summary>
		public void Stop(bool closing = false, bool keep = false)
		{
			_stopped = true;
			_tick.Stop();
			if (!keep)
				_image.Source = null;
			if (closing
				&& _lit is { Layered: true } open
				&& _player is { } light)
			{
				_lit = null;
				_player = null;
				light.SetMuted(true);
				_leftUp = new LeftUp(_path, light, open);
			}
			if (_leftUp is { } left)
			{
				_leftUp = null;
				if (closing)
					left.FadeOut();
				else
					left.LetGo();
			}
			if (_lit is { } drawn)
			{
				_lit = null;
				// The Lit keeps its picture only when closing after a reveal.
				drawn.Leave(keep: closing && _shown);
			}
			if (_player is { } player)
			{
				_player = null;
				Hush(player);
				// Disposal runs on a worker, and Closes receives the task under this path.
				Closes(_path, Task.Run(player.Dispose));
			}
			// A bitmap the desktop may still be reading is freed only after a
			// delay past any plausible late frame.
			if (_bitmap is not { } bitmap)
				return;
			_bitmap = null;
			// A bitmap still shown under keep moves to _kept until LetGoOfFrame.
			if (keep && _image.Source == (IImage)bitmap)
				_kept = bitmap;
			else
				DispatcherTimer.RunOnce(bitmap.Dispose, TimeSpan.FromSeconds(1));
		}

		/// <summary>
		/// Clears the shown frame and disposes any kept bitmap after the same one-second delay.
		/// </summary>
		public void LetGoOfFrame()
		{
			_image.Source = null;
			if (_kept is not { } bitmap)
				return;
			_kept = null;
			DispatcherTimer.RunOnce(bitmap.Dispose, TimeSpan.FromSeconds(1));
		}
	}

	/// <summary>
	/// Owns a player and Lit after a Clip lets go of them. Holding counts the live instances and
	/// LeftUps lists them by path until Go runs.
	/// </summary>
	private sealed class LeftUp
	{
		private readonly Player _player;
		private readonly Lit _lit;
		private readonly string _path;
		private bool _gone;

		public LeftUp(string path, Player player, Lit lit)
		{
			_path = path;
			_player = player;
			_lit = lit;
			Holding++;
			LeftUps.Add((path, this));
		}

		public static int Holding { get; private set; }

		public void LetGo() => Go(false);
		/// <summary>
		/// The _gone flag makes this idempotent, so a LetGo callback and the backstop timer can
		/// both fire. The copied flag becomes Leave's keep.
		/// </summary>
		private void Go(bool copied)
		{
			if (_gone)
				return;
			_gone = true;
			Holding--;
			LeftUps.RemoveAll(one => one.Item2 == this);
			_lit.Leave(copied);
			Hush(_player);
			Closes(_path, Task.Run(_player.Dispose));
		}

		/// <summary>
		/// Fades from the current opacity when motion is on and SceneGoing accepts. Otherwise it
		/// leaves at once, keeping the last picture as a bitmap.
		/// </summary>
		public void FadeOut()
		{
			if (_gone)
				return;
			var seconds = Motion.Enabled ? Motion.Quick : TimeSpan.Zero;
			if (seconds > TimeSpan.Zero
				&& _player.SceneGoing(seconds, _lit.Opacity,
					new Action(LetGo)))
			{
				// The timer outlives a LetGo that came sooner; Go ignores it then.
				_lit.Fading();
				DispatcherTimer.RunOnce(LetGo, seconds + TimeSpan.FromMilliseconds(30));
				return;
			}
			Go(true);
		}
	}

	private readonly record struct Spot(Rect Visible, Rect View,
		IReadOnlyList<Control> Over, bool Layer);

	private sealed record Lighting(Panel Host,
		Func<double, Spot?> Spot, PixelRect Where,
		double Scale, bool Still, Action Rising = null, TimeSpan Fade = default,
		Func<bool> Before = null);

	private sealed class Lit
	{
		private readonly Player _player;
		private readonly Lighting _light;
		private readonly ScenePicture _scene;
		private PixelRect _box;
		private Rect _view;
		private bool _layered, _copied, _up;
		private Stopwatch _rose;
		private bool _first = true;

		/// <summary>
		/// The host stays hidden until Show unless Before returns true, in which case the player
		/// takes over through SceneHandOver. The fade-in is zero when motion is off.
		/// </summary>
		public Lit(Player player, Lighting light)
		{
			_player = player;
			_light = light;
			_scene = new ScenePicture(light.Host, 1);
			if (light.Before?.Invoke() != true)
				light.Host.Opacity = 0;
			else
				player.SceneHandOver(true);
			player.SceneFadeIn(Motion.Enabled ? light.Fade : TimeSpan.Zero);
		}

		public bool Layered => _layered;

		/// <summary>
		/// Cubic ease-out from the first layered frame: with a 200 ms fade, 100 ms elapsed gives 1
		/// - 0.5³ = 0.875. Before that first frame it reports 1.
		/// </summary>
		public double Opacity
		{
			get
			{
				var seconds = Motion.Enabled ? _light.Fade : TimeSpan.Zero;
				return _rose is null || seconds <= TimeSpan.Zero || _rose.Elapsed >= seconds
					? 1 : 1 - Math.Pow(1 - _rose.Elapsed / seconds, 3);
			}
		}

		public void Show()
		{
			_light.Host.Opacity = 1;
		}

		public void Fading()
		{
			if (!_copied && !_light.Still)
				_light.Host.Opacity = 0;
		}

		public bool Draw(bool shown)
		{
			// Falls back to 16:9 until the player knows its size.
			var aspect = _player.Width > 0 && _player.Height > 0
				? (double)_player.Width / _player.Height : 16.0 / 9;
			if (_light.Spot(aspect) is not { } spot
				|| spot.Visible.Width < 1 || spot.Visible.Height < 1)
				return false;
			var top = TopLevel.GetTopLevel(_light.Host);
			var scale = top?.RenderScaling ?? _light.Scale;
			// Without a top level there is no window, so a rectangle at the origin is sized with
			// the stored scale.
			var pixels = top is null
				? new PixelRect(0, 0, (int)Math.Round(spot.Visible.Width * scale),
					(int)Math.Round(spot.Visible.Height * scale))
				: Pixels(_light.Host, spot.Visible, top, scale);
			var occluders = new List<PixelRect>(2);
			if (top is not null)
				foreach (var sibling in spot.Over)
				{
					if (sibling is null || !sibling.IsEffectivelyVisible
						|| sibling.Opacity <= 0)
						continue;
					if (sibling.Bounds is { Width: < 1 } or { Height: < 1 })
						continue;
					// A seek-bar knob centred on its end reaches past the strip
					// it rides, so the bar is widened on both sides.
					var inside = Covering(sibling, top, scale,
						sibling is Seekbar ? 7 : 0);
					if (inside.Intersects(pixels))
						occluders.Add(inside);
				}
			// Beyond two the rest merge into the second.
			while (occluders.Count > 2)
			{
				// With A, B, C and D, B first becomes B∪D and then B∪D∪C, while A stays alone.
				occluders[1] = occluders[1].Union(occluders[^1]);
				occluders.RemoveAt(occluders.Count - 1);
			}
			var handle = top?.TryGetPlatformHandle();
			var opens = top is not null
				&& _player.ShowOn(OnScreen(_light.Host, spot.Visible));
			// The layer is never wanted before the reveal, so the first frames always go through
			// the bitmap.
			var wanted = spot.Layer && shown && handle is not null
				&& _player.WantsLayer;
			var changed = pixels.Width != _box.Width || pixels.Height != _box.Height
				|| spot.View != _view || opens;
			_box = pixels;
			_view = spot.View;
			var placed = _player.Scene(handle?.Handle ?? IntPtr.Zero, [new(pixels,
				(int)Math.Round(8 * scale), occluders, true, default, spot.View)], wanted);
			_scene.Boxes([(_light.Host, pixels)]);
			// A placed value of zero means the layer was accepted.
			var layered = wanted && placed == 0;
			var redraw = _first || changed || layered != _layered;
			_layered = layered;
			// Shared fields record the last Lit drawn and whether it used the layer; Leave clears
			// the flag only when this Lit is that last one.
			_drawnOnLayer = layered;
			_drawnBy = this;
			_first = false;
			if (!layered)
			{
				_up = false;
				var copied = _scene.ShowBitmap(_player, redraw, out var clip);
				if (copied)
					StartForTest?.Invoke(FormattableString.Invariant($"frame bitmap clip={clip:0.0000} clock={_player.Time:0.0000} playing={(_player.Playing ? 1 : 0)}"));
				if (!copied)
					_scene.PlaceImages(_player);
				// An earlier copy stays valid only if no redraw was needed.
				_copied = copied || _copied && !redraw;
				return copied;
			}
			var taken = _player.DrawScene(-1, redraw, out var at) == 1;
			if (taken)
				StartForTest?.Invoke(FormattableString.Invariant($"frame layer clip={at:0.0000} clock={_player.Time:0.0000} playing={(_player.Playing ? 1 : 0)}"));
			_drawnOnLayer = true;
			LayerFrames += taken ? 1 : 0;
			if (taken && !_up)
			{
				_up = true;
				_rose = Stopwatch.StartNew();
				_light.Rising?.Invoke();
			}
			// With no occluders, a new layer frame makes the bitmap copy stale. With occluders,
			// the bitmap is refreshed on each new frame or when none exists yet; otherwise it is
			// only repositioned.
			if (occluders.Count == 0)
				_copied &= !taken;
			else if (taken || !_copied)
				_copied = _scene.ShowBitmap(_player, true, out _);
			else
				_scene.PlaceImages(_player);
			return taken;
		}

		public void Leave(bool keep)
		{
			// The scene is rebound to no window with a full view and copied once, so the last
			// frame stays visible as a bitmap. The scene itself is disposed a second later.
			if (keep && _layered && _box.Width > 0)
			{
				_player.Scene(IntPtr.Zero, [new(_box, 0, [], true, default, new Rect(0, 0, 1, 1))], false);
				_scene.ShowBitmap(_player, true, out _);
			}
			_layered = false;
			if (_drawnBy == this)
				_drawnOnLayer = false;
			_player.DropScene();
			if (keep)
				DispatcherTimer.RunOnce(_scene.Dispose, TimeSpan.FromSeconds(1));
			else
				_scene.Dispose();
		}

		/// <summary>
		/// Each edge is rounded separately, so rectangles that touch share a pixel edge. At scale
		/// 1.5, X 10.3 and width 20 give left 15, right 45 and width 30. Negative sizes clamp to 0.
		/// </summary>
		private static PixelRect Pixels(Visual on, Rect rect, TopLevel top,
			double scale)
		{
			var topLeft = on.TranslatePoint(rect.TopLeft, top) ?? default;
			var lefts = (int)Math.Round(topLeft.X * scale);
			var left = lefts;
			var topTop = (int)Math.Round(topLeft.Y * scale);
			var right = (int)Math.Round((topLeft.X + rect.Width) * scale);
			var rights = right;
			var bottom = (int)Math.Round((topLeft.Y + rect.Height) * scale);
			return new(left, topTop, Math.Max(0, rights - left),
				Math.Max(0, bottom - topTop));
		}

		/// <summary>
		/// The origin is floored and the size ceiled plus one pixel, so the box never undercovers.
		/// At scale 2 with aside 7, X 100 and width 50, it starts at 186 with width 129.
		/// </summary>
		private static PixelRect Covering(Visual on, TopLevel top, double scale,
			double aside = 0)
		{
			var origin = (on.TranslatePoint(default, top) ?? default) - new Point(aside, 0);
			return new((int)Math.Floor(origin.X * scale),
				(int)Math.Floor(origin.Y * scale),
				(int)Math.Ceiling((on.Bounds.Width + 2 * aside) * scale) + 1,
				(int)Math.Ceiling(on.Bounds.Height * scale) + 1);
		}
	}
}
