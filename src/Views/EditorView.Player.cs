using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
{
	private void ShowOpeningStopped()
	{
		_message.Children.Clear();
		_message.MaxWidth = 460d;
		var again = new Button { Content = Language.Of("Try again"), HorizontalAlignment = HorizontalAlignment.Center };
		again.Click += (_, _) =>
		{
			_message.IsVisible = false;
			_showingPicture = true;
			Resume();
		};
		_message.Children.Add(again);
		HoldControls(false);
		_message.IsVisible = true;
	}

	/// <summary>The card is just the spinner, and it is where it belongs.</summary>
	private bool WaitUp() => _waitPanel is { } panel && _message.IsVisible && !_showingPicture
		&& _message.Children.Count == 1 && ReferenceEquals(_message.Children[0], panel);

	/// <summary>Places the card on the picture itself, not in the middle of the editor.</summary>
	private void CentreWait()
	{
		if (_waitPanel is not { } panel) return;
		var shift = new Vector();
		// The shift is left at zero while reviewing, while filling, or before the stage has been
		// measured. In those cases the card stays in the middle of the editor.
		if (!Reviewing && !Filling && _stage.Bounds.Width > 0)
		{
			var at = _stage.TranslatePoint(new Point(_stage.Bounds.Width / 2, _stage.Bounds.Height / 2), this);
			if (at is { } found) shift = new Vector(Math.Round(Bounds.Width / 2 - found.X), Math.Round(Bounds.Height / 2 - found.Y));
		}
		// The transform is only replaced when the shift has actually changed. CentreWait runs on
		// every LayoutUpdated, so setting a new transform each time could keep triggering layout.
		if (panel.RenderTransform is not TranslateTransform current
			? shift != default(Vector) : current.X != shift.X || current.Y != shift.Y)
			panel.RenderTransform = shift == default(Vector) ? null : new TranslateTransform(shift.X, shift.Y);
	}

	private void ShowWait(string text)
	{
		PutAwayLayerBox(false);
		_ringHeld = false;
		if (_waitPanel is null)
		{
			_stopKey = StopKey();
			_waitPanel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Spacing = 14 };
			_waitPanel.Children.Add(new Loader(52));
			_waitPanel.Children.Add(new TextBlock { FontSize = 13, Opacity = 0.75, Foreground = Palette.White,
				HorizontalAlignment = HorizontalAlignment.Center });
			_waitPanel.Children.Add(_stopKey);
			// The caption must clear the key, so the gap is measured rather than guessed at.
			_stopKey.SizeChanged += (_, _) => _waitPanel.Margin = new Thickness(0, _stopKey.Bounds.Height
				+ _stopKey.Margin.Top + _waitPanel.Spacing, 0, 0);
			// Kept over the picture as the layout changes.
			_waitPanel.LayoutUpdated += (_, _) => CentreWait();
		}
		((TextBlock)_waitPanel.Children[1]).Text = text;
		// The stop key is put up again if it has not been placed yet, or if the card is not
		// already the spinner in place.
		if (!_stopPut || !WaitUp()) PutUpStopKey();
		// When the spinner is already showing, only its caption changes. Controls, _explaining and
		// the message children are left as they are.
		if (WaitUp()) return;
		// The explanation shown before is not the one to bring back any more.
		_explaining = null;
		HoldControls(true);
		// The children are only cleared when something other than the spinner is on the card. This
		// keeps the same panel from being removed and added again.
		if (_message.Children.Count != 1 || !ReferenceEquals(_message.Children[0], _waitPanel))
		{
			_message.Children.Clear();
			_message.Children.Add(_waitPanel);
		}
		_message.MaxWidth = 460d;
		_showingPicture = false;
		ShowEmpty(false);
		_message.IsVisible = true;
	}

	// A failed open is tried up to three more times, 150 ms apart, before it is given up.
	private static Player? OpenPlayer(string path, ulong adapter, string? output, out string? problem)
	{
		var player = Player.Open(path, adapter, output, out problem);
		// Player.Open is tried once, then at most three more times with a 150 ms sleep before each
		// retry. So a file that never opens blocks the calling thread for about 450 ms before null
		// comes back, together with the last problem reported.
		for (var waited = 0; player is null && waited < 3; waited++)
		{
			System.Threading.Thread.Sleep(150);
			player = Player.Open(path, adapter, output, out problem);
		}
		return player;
	}

	private async Task<ulong> AdapterAsync()
	{
		if (!_askedAdapter)
		{
			_askedAdapter = true;
			_adapter = await Compositing.AdapterAsync(_shownOn);
		}
		return _adapter;
	}

	private static IReadOnlyList<string> LaneNames(int tracks, int most = 2) =>
		Enumerable.Range(0, Math.Min(tracks, most))
			.Select(track => string.Format(System.Globalization.CultureInfo.CurrentCulture, Language.Of("Track {0}"), track + 1)).ToArray();

	/// <summary>
	/// Reads the waveforms of the lanes in the background and hands them to the timeline if the same
	/// clip is still shown.
	/// </summary>
	/// <param name="only">
	/// The lanes to read, <b>by the original indexes they keep</b>, or <c>null</c> for all of them.
	/// </param>
	private void ReadWaveformsLater(string path, ClipInfo info, int shown, IReadOnlyList<int>? only = null)
	{
		// Only the first two audio tracks get lanes. Each lane is mapped to its track now, so the
		// continuation can tell whether the lane has since been moved to a different track.
		var tracks = Enumerable.Range(0, Math.Min(info.AudioTracks, 2)).Select(TrackOfLane).ToArray();
		// Indexes in only that fall outside the lanes are dropped rather than thrown on. An empty
		// list reads nothing, and the continuation then has nothing to hand over.
		var lanes = (only is null ? Enumerable.Range(0, tracks.Length) : only.Where(lane => lane >= 0 && lane < tracks.Length)).ToArray();
		Task.Run(() => lanes
			.Select(lane => (lane, peaks: ReadWaveform(path, info, tracks[lane])))
			.ToArray())
			.ContinueWith(task => Dispatcher.UIThread.Post(() =>
			{
				// A faulted read is dropped without a word. Peaks are only handed over if the clip
				// counter and the path are both unchanged since the read began, so waveforms from
				// a clip opened earlier never land on the one shown now.
				if (task.IsFaulted || shown != _shown || _path != path) return;
				foreach (var (lane, peaks) in task.Result)
					// The lane must still be on the track it was read from.
					if (peaks.Length > 0 && TrackOfLane(lane) == tracks[lane])
						_timeline.SetPeaks(lane, peaks, info.DurationNs / 1e9);
			}), TaskScheduler.Default);
	}

	// Fifty peaks a second, kept between 600 and 400,000 in all.
	private static float[] ReadWaveform(string path, ClipInfo info, int track)
	{
		// At 50 peaks a second, a 10 s clip gets 500, which is raised to 600. A 3 h clip would get
		// 540,000, which is capped at 400,000. A zero duration still yields 600.
		var buckets = (int)Math.Clamp(info.DurationNs / 1e9 * 50, 600, 400_000);
		return Clips.Waveform(path, track, info.DurationNs, buckets);
	}

	/// <summary>Sends the sound of what is reviewed, and of a video, to the chosen output.</summary>
	public void PlayThrough(string? deviceId)
	{
		_playbackDevice = deviceId ?? "";
		_player?.SetOutput(_playbackDevice);
	}

	public void LeadInto(double seconds)
	{
		_seekbar.EventLead = seconds;
		_timeline.EventLead = seconds;
	}

	/// <summary>Puts the opened player in place for <paramref name="info"/>, or explains why it could not be opened.</summary>
	private void Attach(ClipInfo info, bool canDecode, Player? player, string? problem,
		Task<((double X, double Y, double W, double H) Region, WebcamLook Look)?>? webcam = null)
	{
		// A missing file only counts as gone when no player could be made. A player that did open
		// is still used even if the path no longer exists.
		if (player is null && !File.Exists(_path))
		{
			ExplainGone();
			return;
		}

		if (info.Still && player is null)
		{
			// A picture with a known Store extension gets the button. Any other picture failure
			// falls back to the plain message, with the problem as its detail.
			if (PictureExtension(_path, problem) is (true, var store))
			{
				Explain(() => NeedsPictureExtension(_path), null, store);
				return;
			}
			Explain(() => Language.Of("This picture could not be opened."), problem, null);
			return;
		}

		// The texts below are passed as delegates. _explaining can then rebuild the card later,
		// with Language.Of looked up again at that point.
		var noDecoder = problem is "codec" or "codec gpu";
		if (!canDecode
|| player is null && problem == "codec gpu")
		{ Explain(() => Language.Of("This video's codec is not supported."), null, CodecStore(info)); return; }

		// This branch is reached only when canDecode is true and the problem is the plain "codec"
		// one. When sound was flagged as unplayed, it is explained as a sound failure instead.
		if (player is null && problem == "codec" && _soundUnplayed)
		{
			Explain(() => Language.Of("Windows could not play this video's sound."), null, null);
			return;
		}

		if (player is null)
		{
			Explain(() => noDecoder ? Language.Of("This codec can't be played here.") : Language.Of("The video could not be opened."), noDecoder ? null : problem, noDecoder ? CodecStore(info) : null);
			return;
		}

		// Everything kept for the previous clip is reset below, before anything is sent to the new
		// player. None of it may carry over to the new file.
		DropTheScene();
		_player = player;
		SayUnplayedSound();

		QuietPastTheLanes(info);
		_layered = false;
		ReadWebcamPlace(info, webcam);
		_pieceRate = 1;
		_dark = 0;
		_crossingFrom = double.NaN;
		ForgetSpare();
		_picturesShown[0] = _picturesShown[1] = (null, 0d);
		Array.Fill(_laidShown, (null, 0d, 0d, 0d, 0d, 0d, -1));
		Array.Fill(_laidWebcamShown, (0d, 0d, 0d, 0d, default));
		ForgetOverlays();
		_laidOnBlack = false;
		_unreadable.Clear();
		_pictureGain = 1f;
		_inputsSent.Clear();
		_inputsHeld = (-1, 0d);
		ReadPresses(info);
		ReadPicturesAhead(null);
		_deckHidden = [];

		if (OwnShape)
		{
			var frame = EditFrame;
			if (frame.Width > 0) _player.Canvas(frame.Width, frame.Height);
		}
		AttachesForTest++;

		// Still edits are only pushed when they differ from neutral, because the new player starts
		// from neutral.
		if (info.Still)
		{
			if (_turns != 0 || _flip || _flipDown) _player.Turn(ForDll.Item1, ForDll.Item2);
			if (_exposure != 0) _player.SetExposure(_exposure);
			if (!_look.None) _player.SetLook(_look.ForDll());
			if (_tilt != 0) _player.Tilt(_tilt);
			if (_regions.Count > 0) _player.Pixelate(_regions, 0);
		}

		_player.SetOutput(_playbackDevice);
		ChooseAudio();
		if (Reviewing) ChooseSpeed();
		_player.SetVolume(_volume?.Value ?? 1d);
		_player.SetMuted(_muted);
		// This must be read before the message is hidden two lines down. After that, WaitUp would
		// always be false.
		var spinningUp = Reviewing && WaitUp();
		_ringHeld = false;
		_message.IsVisible = false;
		_showingPicture = true;
		HoldControls(false);
		_blank = false;
		ShowBlank();
		_redraw = true;
		ShowClock(0);
		OpenTheScene(info);
		TellThePlayerTheClips(null);
		if (OtherShown) ShowTheOther();
		// While reviewing, the spinner stays over a scene that has not drawn yet, unless the
		// player wants a layer. TakeDownTheRing clears it later.
		if (spinningUp && _scene is not null && !player.WantsLayer)
		{
			_ringHeld = true;
			_message.IsVisible = true;
		}

		if (Reviewing && _scene is { Textured: true } scene && (_still || _resumeAt <= 0))
		{
			if (_still) ReadAhead();
			DrawTheScene(scene, player);
			// A second draw is made when a leaving layer is still held and the first draw
			// succeeded.
			if (_leavingLayer is not null && _sceneDrew) DrawTheScene(scene, player);
		}

	}

	private void TakeDownTheRing()
	{
		if (!_ringHeld) return;
		_ringHeld = false;
		_message.IsVisible = false;
	}

	/// <summary>Why the player could not be made, for the card.</summary>
	public static string NoPlayer(PlayerTrouble trouble) => trouble switch
	{
		PlayerTrouble.WillNotLoad => Language.Of("The player is available but Windows will not load it. It needs Media Foundation, which the N editions of Windows install via the Media Feature Pack."),
		PlayerTrouble.OutOfDate => Language.Of("The player is from an older version and cannot be used. It is recommended to reinstall GARMEZA to fix this issue."),
		_ => Language.Of("The player is missing from this installation. It is recommended to reinstall GARMEZA to fix this issue."),
	};
	/// <summary>Where Windows sells the extension for the video's codec, or nothing if it cannot name one.</summary>
	internal static string? CodecStore(ClipInfo info) => info.Codec switch
	{
		1 => "ms-windows-store://pdp/?productid=9NMZLZ57R3T7",
		2 => "ms-windows-store://pdp/?productid=9MVZQVXJBQ9V",
		3 => "ms-windows-store://pdp/?productid=9N4D0MSMP0PT",
		5 => "ms-windows-store://pdp/?productid=9N95Q1ZZPMH4",
		_ => null,
	};

	/// <summary>Whether a picture needs an extension from the Store to open, and where that extension is.</summary>
	internal static (bool, string?) PictureExtension(string path, string? problem)
	{
		// A "codec" problem counts as the old kind of failure and selects the older extension for
		// each format. ".jxl" needs an extension whenever there is any problem at all.
		var old = problem == "codec";
		return Path.GetExtension(path).ToLowerInvariant() switch
		{
			".heic" or ".heif" or ".hif" => old ? (true, "ms-windows-store://pdp/?productid=9PMMSR1CGPWG")
				: Clips.CanDecode(1) ? (false, null) : (true, "ms-windows-store://pdp/?productid=9NMZLZ57R3T7"),
			".avif" => old || !Clips.CanDecode(2) ? (true, "ms-windows-store://pdp/?productid=9MVZQVXJBQ9V") : (false, null),
			".webp" => (old, old ? "ms-windows-store://pdp/?productid=9PG2DK419DRG" : null),
			".jxl" => problem is not null ? (true, "ms-windows-store://search/?query=JPEG%20XL%20Image%20Extension") : (false, null),
			_ => (false, null),
		};
	}

	/// <summary>Windows would not open this picture, and is missing the extension that opens it.</summary>
	internal static string NeedsPictureExtension(string path) => string.Format(System.Globalization.CultureInfo.CurrentCulture, Language.Of("Windows needs an extension from the Store to open {0} pictures."), Path.GetExtension(path).TrimStart('.').ToUpperInvariant());

	internal static string CantOpen(string path) => string.Format(System.Globalization.CultureInfo.CurrentCulture, Language.Of("GARMEZA can't open {0}, because it isn't a kind of video or picture GARMEZA knows."), Path.GetFileName(path));

	/// <summary>What GARMEZA opens, named by the kinds of video and picture it takes.</summary>
	public static string WhatOpens() => string.Format(System.Globalization.CultureInfo.CurrentCulture, Language.Of("It opens videos ({0}) and pictures ({1})."), FileKinds.Named(FileKinds.VideoExtensions), FileKinds.Named(FileKinds.PictureExtensions));

	/// <summary>A button that opens the Store at the extension, and calls <paramref name="failed"/> if it cannot.</summary>
	internal static Button ExtensionButton(string store, Action failed)
	{
		var button = new Button { Content = Language.Of("Get the extension"),
			Classes = { "accent" }, HorizontalAlignment = HorizontalAlignment.Center,
			Margin = new Thickness(0, 6, 0, 0) };
		button.Click += (_, _) =>
		{
			try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = store, UseShellExecute = true }); }
			catch (Exception) { failed(); }
		};
		return button;
	}

	private void ExplainGone()
	{
		var name = Path.GetFileName(_path);
		Explain(() => string.Format(System.Globalization.CultureInfo.CurrentCulture, Language.Of("{0} is no longer where it was."), name)
			+ " " + Language.Of("It may have been moved, renamed or deleted."), null, null);
	}

	private static bool Readable(string path)
	{
		try
		{
			using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
			return true;
		}
		catch (IOException) { return false; }
		catch (UnauthorizedAccessException) { return false; }
	}

	// A card with the text, possibly a detail below it, and possibly a button that sends the person
	// to get what is missing.
	private void Explain(Func<string> text, string? detail, string? store)
	{
		// Kept so the same card can be rebuilt. ShowWait clears it once a different state replaces
		// the card.
		_explaining = () => Explain(text, detail, store);
		DropLeaving();
		_ringHeld = false;
		HoldControls(false);
		_message.Children.Clear();
		_message.MaxWidth = 460d;
		_message.Children.Add(new TextBlock { Text = text(), TextWrapping = Avalonia.Media.TextWrapping.Wrap,
			TextAlignment = Avalonia.Media.TextAlignment.Center, Foreground = Palette.White, FontSize = 14 });
		if (!string.IsNullOrEmpty(detail))
			_message.Children.Add(new TextBlock { Text = Language.Of(detail), TextWrapping = Avalonia.Media.TextWrapping.Wrap,
				TextAlignment = Avalonia.Media.TextAlignment.Center, Foreground = Palette.Grey, FontSize = 12 });
		if (store is not null) _message.Children.Add(ExtensionButton(store, () => Notice?.Invoke(new Notice { Title = Language.Of("The Store could not be opened."), Tone = NoticeTone.Problem })));
		_showingPicture = false;
		ShowEmpty(false);
		_message.IsVisible = true;
	}

	// An interrupted recording, with a button to have it repaired when that is worth trying.
	private void ExplainUnfinished(string path, Func<string>? failed, bool again)
	{
		Explain(() => Language.Of("This recording was interrupted before it was finished, and cannot be edited."), failed?.Invoke(), null);
		// This overrides what Explain stored, so the card comes back with its Repair button.
		_explaining = () => ExplainUnfinished(path, failed, again);
		// The button is only offered when a retry is worth making and a sender is available.
		if (again is not true || Send is not { } send) return;
		var repair = new Button { Content = Language.Of("Repair"),
			Classes = { "accent" }, HorizontalAlignment = HorizontalAlignment.Center,
			Margin = new Thickness(0, 6, 0, 0) };
		repair.Click += async (_, _) =>
		{
			// Disabled while waiting, so the request cannot be sent twice.
			repair.IsEnabled = false;
			GarmezaResponse reply;
			try { reply = await send("REPAIR_RECORDING", path); }
			// A request that could not be sent is answered as a fault of the service.
			catch (Exception) { reply = new GarmezaResponse(false, "", "DriverError", ""); }
			// Another file may have been opened while the answer was awaited.
			if (!string.Equals(_path, path, StringComparison.OrdinalIgnoreCase)
				|| !_message.Children.Contains(repair)) return;
			// A repair that fails with InvalidArgument is shown without the button, since trying
			// again cannot help.
			if (reply.Ok) Show(path);
			else ExplainUnfinished(path, () => reply.ErrorCode switch
			{
				"InvalidArgument" => Language.Of("It could not be repaired."),
				"NotRunning" => Language.Of("GARMEZA is not running."),
				_ => Language.Of("It could not be repaired right now. Check that its drive is connected and has space, then try again.")
			}, reply.ErrorCode != "InvalidArgument");
		};
		_message.Children.Add(repair);
	}

	public void Close()
	{
		ForgetInk();
		Suspend();
		DropFraming();
		ResetZoom(true);
		LookBackBeside(true);
		_viewShown = null;
		ResetStillEdits();
		_message.IsVisible = false;
		_showingPicture = true;
		HoldControls(false);
	}

	/// <summary>Puts the player down, keeping it aside where it is wanted again, and says whether every filmstrip let go.</summary>
	public bool Suspend()
	{
		_putDown = true;
		_ticker.Stop();
		DropLeaving();
		TakeDownTheRing();
		// A player is only kept ahead when nothing is under review as the original, and KeptAhead
		// accepts it. Holding the clip is the other choice and never applies alongside it.
		var keepAhead = _keepAhead && _original is null && _player is not null && KeptAhead(_player);
		var holdClip = !keepAhead && _holdClip && _player is not null;
		if (_player is not null && (keepAhead && _holdLeaving || holdClip))
		{
			if (holdClip)
			{
				_player.Pause();
				_player.SetMuted(true);
				_leavingClip = _player;
			}
			_leaving = _scene;
			_leavingPlayer = _player;
			if (_layered) _leavingLayer = _player;
			else _player.ReleaseSceneLayer();
			ForgetTheScene();
		}
		else if (keepAhead)
		{
			_scene?.Dispose();
			ForgetTheScene();
			_player.ReleaseSceneLayer();
		}
		else DropTheScene();

		if (_player is not null)
		{
			// The resume time is player time when reviewing, edit time while playing outside a
			// crossing, and otherwise the timeline position.
			_resumeAt = Reviewing ? _player.Time : _player.Playing && !Crossing ? EditTimeOf(_player.Time) : _timeline.Position;
			_crossingFrom = double.NaN;
			// A kept or held player is not disposed here. Only the field is cleared.
			if (!keepAhead && !holdClip) _player.Dispose();
			_player = null;
		}
		if (!_keepAhead) DropAhead();
		_presses?.Dispose();
		_presses = null;
		ForgetMorePresses();
		var letGo = LetGoOfFilms();
		_filmsClosed = letGo;
		_scrubbing = false;
		_wasPlayingBeforeScrub = false;
		_backwards = 0;
		_backwardsTimer?.Stop();
		_click.Stop();
		ShowPlayState();
		SuspendsForTest++;
		return letGo;
	}

	private bool LetGoOfFilms()
	{
		// Every film is asked to let go even after one has refused, so none stays held. A missing
		// film counts as let go.
		var all = _timeline.Film?.LetGo() ?? true;
		foreach (var film in _clipFilms) all &= film?.LetGo() ?? true;
		all &= _seekbar.Film?.LetGo() ?? true;
		return all;
	}

	public int SuspendsForTest { get; private set; }

	public void Resume()
	{
		_putDown = false;
		// If the player was put down without a file, the open edit is brought back first. If there
		// is still no info after that, there is nothing to resume.
		if (!HasFile) BringBackTheOpenEdit();
		if (_info is null) return;
		// The request to play on arrival is used once and then cleared.
		var play = _playOnArrival ?? false;
		_playOnArrival = null;
		if (Outdated)
		{
			Show(new Opening(_path, _order) { At = _resumeAt, Playing = play });
			return;
		}
		if (_player is not null)
		{
			// Playback only resumes once the view is attached to a visual root.
			if (play && VisualRoot is not null) PlayOn();
			ShowPlayState();
		}
		else if (_showingPicture || _pendingOpen != 0) OpenAgain(play);
		// Waveforms that were skipped earlier are read now, but never while reviewing.
		if (_wavesOwed && !Reviewing)
		{
			_wavesOwed = false;
			ReadWaveformsLater(_path, _info.Value, _shown);
		}
		PaceTheTicker();
		_ticker.Start();
		Focus();
	}

}
