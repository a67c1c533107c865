/*
 * Keeps a layered scene lined up with the editor's picture, pushes per-entry lists and caption
 * placement to the player, and drives adding and editing of text layers through a popup. Pixel
 * boxes for hosts and for the visible part of the picture are computed here in client or screen
 * pixels. The player is told about changes only when a result differs from what was last sent, and
 * `_redraw` is set whenever it reports one. The text popup shares `_textCard`, `_textPopover`,
 * `_textId` and `_textTyped`. `TextClosed` writes out any pending typed words before it forgets
 * the card.
 */
using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
{
	/// <summary>
	/// Re-places the scene only when the main host's or the other host's pixel rect differs from
	/// the last pair laid. A hidden other host counts as an empty rect, so hiding or showing it
	/// also counts as a change.
	/// </summary>
	private void FollowTheLayer()
	{
		if (!_layered || _scene is not { Textured: true } || _player is not { IsOpen: true })
			return;
		TopLevel? top = TopLevel.GetTopLevel(this);
		if (top == null)
			return;
		double scale = top.RenderScaling;
		PixelRect main = ClientPixels(_shownOn, new Rect(_shownOn.Bounds.Size), top, scale);
		Panel? other = _otherHost;
		PixelRect beside = other == null || !other.IsEffectivelyVisible
			? default
			: ClientPixels(other, new Rect(other.Bounds.Size), top, scale);
		if (main == _layerLaid.Item1 && beside == _layerLaid.Item2)
			return;
		_layerLaid = (main, beside);
		// Counts only actual re-placements, not calls.
		LayerFollowsForTest++;
		PlaceScene();
		Wake();
	}

	public int LayerFollowsForTest { get; private set; }

	/// <summary>
	/// With no visible picture, falls back to a 1x1 screen rect at the centre of the host.
	/// </summary>
	private PixelRect PictureOnScreen()
	{
		Rect box = MainBox().Item1;
		if (box.Width < 1 || box.Height < 1)
			return new PixelRect(_shownOn.PointToScreen(new Point(_shownOn.Bounds.Width / 2, _shownOn.Bounds.Height / 2)), new PixelSize(1, 1));
		return new PixelRect(_shownOn.PointToScreen(box.TopLeft), _shownOn.PointToScreen(box.BottomRight));
	}

	/// <summary>
	/// Frame is the visible part of the picture inside the host, and Part is that same part as
	/// fractions of the whole picture. For example, a zoomed picture at x -100 and width 400 in a
	/// host 200 wide is seen from 0 to 200, so Part has x 0.25 and width 0.5.
	/// </summary>
	private (Rect Frame, Rect Part) MainBox()
	{
		Rect bounds = _shownOn.Bounds;
		// Written as a negated comparison so that NaN sizes also return the empty result.
		if (!(bounds.Width >= 1) || !(bounds.Height >= 1))
			return default;
		// The zoom state is trusted only once its fitted width is at least one unit.
		bool zoomed = _zoomNow.Zoomed && _zoomNow.Fitted.Width >= 1;
		Rect picture = zoomed ? _zoomNow.Shown : FittedPicture();
		Rect seen = picture.Intersect(new Rect(bounds.Size));
		if (seen.Width < 1 || seen.Height < 1 || picture.Width < 1 || picture.Height < 1)
			return default;
		Rect part = zoomed
			? new Rect((seen.X - picture.X) / picture.Width, (seen.Y - picture.Y) / picture.Height, seen.Width / picture.Width, seen.Height / picture.Height)
			: new Rect(0, 0, 1, 1);
		return (seen, part);
	}

	/// <summary>
	/// True for any host other than the main one; the main host is true only when the main picture
	/// is portrait.
	/// </summary>
	private bool BoundToPortrait(Control host) => host != _shownOn || MainIsPortrait;

	/// <summary>
	/// False if this visual or any ancestor still has a measure or arrange pending.
	/// </summary>
	private static bool LaidOut(Visual one)
	{
		for (Visual? visual = one; visual != null; visual = visual.GetVisualParent())
		{
			if (visual is Layoutable layoutable && (!layoutable.IsMeasureValid || !layoutable.IsArrangeValid))
				return false;
		}
		return true;
	}

	/// <summary>
	/// Floors the corner and rounds the size up plus one, so the rect covers every pixel the area
	/// touches. At scale 1.5, a corner at 10.3 gives 15, and a width of 20 gives 31.
	/// </summary>
	private static PixelRect Covering(Visual on, Rect rect, TopLevel top, double scale)
	{
		Point corner = on.TranslatePoint(rect.TopLeft, top) ?? default;
		return new PixelRect(
			(int)Math.Floor(corner.X * scale),
			(int)Math.Floor(corner.Y * scale),
			(int)Math.Ceiling(rect.Width * scale) + 1,
			(int)Math.Ceiling(rect.Height * scale) + 1);
	}

	/// <summary>
	/// Rounds each edge on its own, so neighbouring rects share edges and the same layout always
	/// yields the same rect. At scale 1.25, x 10.2 with width 20 gives left 13, right 38 and width
	/// 25; negative spans clamp to zero.
	/// </summary>
	private static PixelRect ClientPixels(Visual on, Rect rect, TopLevel top, double scale)
	{
		Point corner = on.TranslatePoint(rect.TopLeft, top) ?? default;
		int left = (int)Math.Round(corner.X * scale);
		int topEdge = (int)Math.Round(corner.Y * scale);
		int right = (int)Math.Round((corner.X + rect.Width) * scale);
		int bottom = (int)Math.Round((corner.Y + rect.Height) * scale);
		return new PixelRect(left, topEdge, Math.Max(0, right - left), Math.Max(0, bottom - topEdge));
	}

	/// <summary>
	/// Throttled to once per `OtherListMs` unless `_listsDue` forces it. Each scene entry gets its
	/// list and captions, and elapsed stopwatch ticks add up in the test counter.
	/// </summary>
	private void ShowTheLists(double at)
	{
		at = Shown(at);
		Player? player = _player;
		if (_scene == null || player is not { IsOpen: true })
			return;
		long now = Environment.TickCount64;
		if (!_listsDue && now - _listsAt < OtherListMs)
			return;
		_listsAt = now;
		_listsDue = false;
		long started = Stopwatch.GetTimestamp();
		for (int entry = 0; entry < _sceneAspects.Count; entry++)
		{
			// A missing entry in `_sceneBeside` counts as not beside.
			bool beside = entry < _sceneBeside.Count && _sceneBeside[entry];
			var (pieces, faded) = ListFor(_sceneAspects[entry], at, beside);
			if (player.SceneList(entry, pieces, faded))
				_redraw = true;
			ShowSceneCaptions(entry, _sceneAspects[entry], beside);
		}
		OtherListTicksForTest += Stopwatch.GetTimestamp() - started;
	}

	private void ShowTheListsNow()
	{
		_listsDue = true;
		ShowTheLists(ShownMoment);
	}

	/// <summary>
	/// Sends (x, y flipped to 1-y, width, size), or (0, 0, -1, 0) when captions are hidden. All
	/// zeros means no captions or no place. A call goes out only when the tuple differs from the
	/// last one sent for that entry.
	/// </summary>
	private void ShowSceneCaptions(int entry, double aspect, bool beside)
	{
		if (_player == null || entry < 0 || entry >= _sceneSaidSent.Length)
			return;
		(double, double, double, double) sent = default;
		if (SaidMade)
		{
			// Set only while the shape is evaluated; the finally clears it even if evaluation
			// throws.
			_otherShape = beside;
			try
			{
				var (shown, place) = _timeline.OnShape(aspect, () => (SaidShownHere, SaidPlaceNow()));
				if (!shown)
				{
					sent = (0, 0, -1, 0);
				}
				else if (place is { } spot)
				{
					CaptionsLook look = _timeline.OnShape(aspect, () => SaidLookNow(spot));
					sent = (spot.Item1, 1 - spot.Item2, CaptionsChoices.WidthAt(spot.Item1), look.Size);
				}
			}
			finally
			{
				_otherShape = false;
			}
		}
		if (sent != _sceneSaidSent[entry])
		{
			_sceneSaidSent[entry] = sent;
			_player.SceneCaptions(entry, sent.Item1, sent.Item2, sent.Item3, sent.Item4);
			_redraw = true;
		}
	}

	private void ShowSceneCaptions()
	{
		for (int entry = 0; entry < _sceneAspects.Count; entry++)
			ShowSceneCaptions(entry, _sceneAspects[entry], entry < _sceneBeside.Count && _sceneBeside[entry]);
	}

	/// <summary>
	/// Pauses playback and closes any text card, then adds a default text clip of up to 5 seconds.
	/// If under 1 second remains before the end, the start moves back: with end 12 and at 11.5, the
	/// clip runs from 7 for 5 seconds.
	/// </summary>
	private void AddText(double at)
	{
		if (Reviewing || _still || !_info.HasValue || !HasFile)
			return;
		if (PlayingNow)
		{
			StopBackward();
			PauseAll();
		}
		DropFraming();
		CloseText();
		PixelSize frame = EditFrame;
		TextStyle style = _lastText ?? new TextStyle("outline", "#FFFFFF");
		string words = Language.Of("Your text");
		if (TextPicture.Render(words, style, frame) is not { } picture)
			return;
		double end = Math.Max(_timeline.StorylineEnd, _timeline.FrameSeconds);
		at = Math.Clamp(at, 0, end);
		double length = Math.Min(5, end - at);
		if (length < 1)
		{
			length = Math.Min(5, end);
			at = end - length;
		}
		Rect place = TextPicture.PlaceOf(picture.Item2, picture.Item3, frame, new Point(0.5, 0.5));
		int track = _timeline.LandingTrack(0, at, length);
		_timeline.AddLayer(new Timeline.LayerClip(track, at, length, picture.Item1,
			place.X, place.Y, place.Width, place.Height,
			1, 0, 0, 0, 1, null, null, false, null, 0, null, words, style, null));
		// The playhead moves only if it lies outside the new clip.
		if (_timeline.Position < at || _timeline.Position >= at + length)
			_timeline.Position = at;
		_redraw = true;
		Seek(_timeline.Position);
		Summarise();
		ShowLayerBox();
		// When the popup opens, the cut is remembered on close instead.
		if (!OpenText())
			RememberCut();
	}

	/// <summary>
	/// Closes every other style card first, so only one popup is open. The popover reads the
	/// currently picked text, falling back to the text picked at opening.
	/// </summary>
	private bool OpenText()
	{
		if (Reviewing || _timeline.PickedText is not { } text || NoLayerBox)
			return false;
		CloseText();
		CloseSaidStyle();
		ClosePressesStyle();
		CloseWebcamStyle();
		_textTyped = null;
		_textId = _timeline.PickedId;
		var popover = new TextPopover(() => _timeline.PickedText is { } now
			? (now.Item1, now.Item2)
			: (text.Item1, text.Item2));
		var popup = new Popup
		{
			Child = popover,
			IsLightDismissEnabled = true,
			OverlayDismissEventPassThrough = true,
			ShouldUseOverlayLayer = true
		};
		popover.WordsChanged += words =>
		{
			_textTyped = words;
			// Typing is debounced: each change restarts one reused 150 ms timer, and `DrawTyped`
			// runs when typing pauses.
			_textRest ??= new DispatcherTimer(TimeSpan.FromMilliseconds(150), DispatcherPriority.Background, (_, _) => DrawTyped());
			_textRest.Stop();
			_textRest.Start();
		};
		popover.StyleChanged += style =>
		{
			string? typed = _textTyped;
			// Applies pending typed words together with the new style in one redraw, then clears
			// them so the timer has nothing left to draw.
			RedrawText(typed != null && TextPicture.Tidy(typed).Length > 0 ? typed : null, style);
			_textTyped = null;
			popover.Follow();
		};
		popover.CloseRequested += CloseText;
		// Opened, the words are there to be typed over.
		popup.Opened += (_, _) => { popover.Box.Focus(); popover.Box.SelectAll(); };
		// Passes its own popup so a late close of a replaced card is ignored.
		popup.Closed += (_, _) => TextClosed(popup);
		PlaceByTheText(popup);
		_stage.Children.Add(popup);
		_textCard = popup;
		_textPopover = popover;
		popup.Open();
		return true;
	}

	private bool OpenTextAt(int index)
	{
		_timeline.PickLayer(index);
		ShowPieceKeys();
		return OpenText();
	}

	/// <summary>
	/// An open card closes through its Closed event; an already closed one is finished directly.
	/// </summary>
	private void CloseText()
	{
		Popup? card = _textCard;
		if (card == null)
			return;
		if (card.IsOpen)
		{
			card.Close();
			return;
		}
		TextClosed(card);
	}

	private void TextClosed(Popup popup)
	{
		if (_textCard != popup)
			return;
		// Runs while `_textCard` is still set, so `RedrawText` still rejects a different picked
		// layer.
		DrawTyped();
		_textCard = null;
		_textPopover = null;
		_stage.Children.Remove(popup);
		RememberCut();
		Focus();
	}

	private void FollowText()
	{
		TextPopover? popover = _textPopover;
		if (popover == null)
			return;
		// The card closes, dropping typed words, when the pick is no longer the text it was opened
		// for.
		if (!_timeline.PickedText.HasValue || _timeline.PickedId != _textId)
		{
			_textTyped = null;
			CloseText();
			return;
		}
		popover.Follow();
	}

	/// <summary>
	/// Anchors below the layer's box, padded 12 px above and below, sliding or flipping to stay on
	/// screen. Without a selected layer or a known place, it falls back to the pointer.
	/// </summary>
	private void PlaceByTheText(Popup popup)
	{
		int layer = _timeline.SelectedLayer;
		if (layer < 0
			|| _laidOverlay.PlaceOf(layer) is not { } place
			|| _laidOverlay.TranslatePoint(default, this) is not { } origin)
		{
			PlaceByThePointer(popup);
			return;
		}
		Rect box = _laidOverlay.ToScreen(place);
		popup.PlacementTarget = this;
		popup.Placement = PlacementMode.AnchorAndGravity;
		popup.PlacementRect = new Rect(origin.X + box.X, origin.Y + box.Y - 12, box.Width, box.Height + 24);
		popup.PlacementAnchor = PopupAnchor.Bottom;
		popup.PlacementGravity = PopupGravity.Bottom;
		popup.PlacementConstraintAdjustment = PopupPositionerConstraintAdjustment.SlideX
			| PopupPositionerConstraintAdjustment.SlideY
			| PopupPositionerConstraintAdjustment.FlipY;
		popup.HorizontalOffset = 0;
		popup.VerticalOffset = 0;
	}

	private void DrawTyped()
	{
		_textRest?.Stop();
		string? typed = _textTyped;
		if (typed == null)
			return;
		_textTyped = null;
		if (TextPicture.Tidy(typed).Length > 0)
			RedrawText(typed, null);
	}

	/// <summary>
	/// Rejects empty or unchanged words and style. Scale factors carry the old rendered size to the
	/// new one: 200x50 to 300x50 gives 1.5 and 1. With no old size, both stay 1.
	/// </summary>
	private bool RedrawText(string? words, TextStyle? style)
	{
		if (_timeline.PickedText is not { } picked
			|| !_info.HasValue
			|| _textCard != null && _timeline.PickedId != _textId)
			return false;
		string tidy = TextPicture.Tidy(words ?? picked.Item1);
		TextStyle look = style ?? picked.Item2;
		if (tidy.Length == 0 || tidy == picked.Item1 && look == picked.Item2)
			return false;
		PixelSize frame = EditFrame;
		PixelSize? before = TextPicture.Render(picked.Item1, picked.Item2, frame) is { } old
			? new PixelSize(old.Item2, old.Item3)
			: TextPicture.SizeOf(picked.Item3);
		if (TextPicture.Render(tidy, look, frame) is not { } drawn)
			return false;
		double scaleX = 1;
		double scaleY = 1;
		if (before is { Width: > 0, Height: > 0 } was)
		{
			scaleX = (double)drawn.Item2 / was.Width;
			scaleY = (double)drawn.Item3 / was.Height;
		}
		if (!_timeline.SetPickedText(tidy, look, drawn.Item1, scaleX, scaleY))
			return false;
		// Becomes the style of the next added text.
		_lastText = look;
		_redraw = true;
		Seek(_timeline.Position);
		Summarise();
		ShowLayerBox();
		return true;
	}

	/// <summary>
	/// Re-centres the picked text at its picture's own size.
	/// </summary>
	private bool ResetTextPlace()
	{
		if (_timeline.PickedText is not { } picked
			|| TextPicture.SizeOf(picked.Item3) is not { } size
			|| _timeline.SelectedLayer < 0)
			return false;
		Rect place = TextPicture.PlaceOf(size.Width, size.Height, EditFrame, new Point(0.5, 0.5));
		return _timeline.PlaceLayer(_timeline.SelectedLayer, place.X, place.Y, place.Width, place.Height);
	}

	private int LaneRoom => Reviewing ? 32 : 2;

	/// <summary>
	/// Only in review mode, with more than one audio track and more than one lane.
	/// </summary>
	private bool TracksWanted
		=> Reviewing && !_still && _info is { AudioTracks: > 1 } && _timeline.LaneCount > 1;

	private Button MakeTracksKey()
	{
		Button key = TransportKey(Glyph("\uE9FF", 18), "", 32);
		Says(() => ToolTip.SetTip(key, Language.Of("Audio tracks")));
		key.IsVisible = false;
		key.Click += (_, _) => OpenTracks(key);
		_tracksKey = key;
		return key;
	}

	private void OpenTracks(Control at)
	{
		if (!TracksWanted)
			return;
		var menu = new MenuFlyout
		{
			ItemsSource = TrackRows(),
			Placement = at == _tracksKey ? PlacementMode.TopEdgeAlignedRight : PlacementMode.TopEdgeAlignedLeft
		};
		// Closed, the menu is let go and the keys go back to the view.
		menu.Closed += (_, _) => { _tracksMenu = null; Focus(); };
		_tracksMenu = menu;
		menu.ShowAt(at);
	}
}
