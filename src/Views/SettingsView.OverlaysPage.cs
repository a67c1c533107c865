/*
 * Backs the overlays settings page by reading and writing webcam, input overlay (presses) and
 * captions (talk) settings through small getter and setter pairs, and keeping the preview stages,
 * cards, tabs and rows in step with the model. Follow* methods recompute visibility, enabled
 * state, opacity and stacking from the settings and from OverlaysView, which is compared against
 * 0, 1 and 2. Closures added to the follow list rerun, in the order they were added, each time
 * Follow is called, for example after a card is picked or the deck order is saved. The
 * puttingPortrait field and the local putting flags keep values copied from the model into a
 * spinner from being written back as settings. ShownOnRow turns a section's placement key and its
 * draw_in flag into landscape, portrait or both.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public partial class SettingsView : UserControl
{
	/// <summary>State and handlers of the overlays page, shared by its previews, cards and rows.</summary>
	private sealed partial class OverlaysPage
	{
		/// <summary>
		/// Gives the horizontal centre of the slot's top edge in foot's coordinates, or null when
		/// the slot is hidden, has no width yet, or TranslatePoint cannot relate it to foot. For
		/// example, a slot 80 wide translates the point (40, 0).
		/// </summary>
		internal double? FootAnchor(Control slot)
		{
			if (slot.IsVisible && slot.Bounds.Width > 0
				&& slot.TranslatePoint(new Point(slot.Bounds.Width / 2, 0), foot) is { } point)
			{
				return point.X;
			}
			return null;
		}

		internal void OnStageBoundsChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
		{
			// Only bounds changes matter; a new arrange of foot lets it place its content against
			// the stage's new size.
			if (e.Property == Visual.BoundsProperty)
			{
				foot.InvalidateArrange();
			}
		}

		internal void ShowSaid()
		{
			// Since && binds tighter than ||, text drawn in Palette.Red always shows, while any
			// other non-empty text shows only when there is no picture.
			background.Said.IsVisible = background.Said.Foreground == Palette.Red
				|| noPicture && !string.IsNullOrEmpty(background.Said.Text);
		}

		internal void OnSaidChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
		{
			if (e.Property == TextBlock.ForegroundProperty || e.Property == TextBlock.TextProperty)
			{
				ShowSaid();
			}
		}

		internal Control BuildRow(SettingDescriptor one)
		{
			return view.BuildRow(one, null);
		}

		internal void OnWhole(object? sender, RoutedEventArgs e)
		{
			cropper.Whole();
		}

		internal int WebcamSize()
		{
			return webcam.SizePercent;
		}

		internal WebcamPreview PortraitCamera()
		{
			// With OverlaysView 1 the main stage holds the portrait camera; otherwise the beside
			// stage does.
			return OverlaysView != 1 ? beside.Camera : main.Camera;
		}

		internal void OnPortraitSizeChanged(object? sender, NumericUpDownValueChangedEventArgs e)
		{
			// Skips writes made by PutPortraitSize, an empty spinner, and values that match after
			// truncation to int, so 33.7 counts as 33.
			if (!puttingPortrait && portraitSize.Value is decimal value
				&& (int)value != PortraitCamera().ShownSpot.SizePercent)
			{
				var spot = PortraitCamera().ShownSpot;
				// SetSpot receives the spot with the new size together with the current portrait
				// blur flag.
				spot.SizePercent = (int)value;
				webcam.SetSpot(spot, true, _portraitBlur);
			}
		}

		internal void PutPortraitSize()
		{
			// Runs only while a portrait view is in play; raising puttingPortrait around the write
			// makes OnPortraitSizeChanged ignore the ValueChanged this causes.
			if (OverlaysView != 0 && portraitSize.Value != PortraitCamera().ShownSpot.SizePercent)
			{
				puttingPortrait = true;
				portraitSize.Value = PortraitCamera().ShownSpot.SizePercent;
				puttingPortrait = false;
			}
		}

		internal void OnMainSizeChanged(object? sender, SizeChangedEventArgs e)
		{
			PutPortraitSize();
		}

		internal void OnBesideSizeChanged(object? sender, SizeChangedEventArgs e)
		{
			PutPortraitSize();
		}

		internal Control Marked(string glyph, Control field)
		{
			var mark = Icons.Ink(glyph, 16, null);
			mark.VerticalAlignment = VerticalAlignment.Center;
			mark.Opacity = 0.75;
			// Visibility follows OverlaysView == 2 only when Follow runs, so the mark keeps its
			// default visibility until the first Follow.
			follow.Add(() => mark.IsVisible = OverlaysView == 2);
			return new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 6,
				Children = { mark, field },
			};
		}

		internal string WebcamShape()
		{
			return webcam.Shape;
		}

		internal void SetWebcamShape(string value)
		{
			webcam.Set("shape", value);
		}

		internal int WebcamRadius()
		{
			return webcam.RadiusPercent;
		}

		internal void FollowRounding()
		{
			// The radius row is shown only for the "rounded" shape.
			rounding.IsVisible = webcam.Shape == "rounded";
		}

		internal int WebcamBorder()
		{
			return webcam.BorderPercent;
		}

		internal void FollowBorderColor()
		{
			// A border color can only be picked once the border width is above zero.
			color.IsEnabled = webcam.BorderPercent > 0;
		}

		internal string WebcamKey()
		{
			return webcam.Key;
		}

		internal void SetWebcamKey(string value)
		{
			webcam.Set("key", value);
		}

		internal int WebcamKeyStrength()
		{
			return webcam.KeyStrength;
		}

		internal void FollowKeyStrength()
		{
			// The strength row is hidden while the key is "none".
			strong.IsVisible = webcam.Key != "none";
		}

		internal Control Picture(string id, StackPanel rows, params Control[] shown)
		{
			if (sideways)
			{
				// Only the sideways layout records the panel in pictures, which DimPictures reads
				// by the ids input_overlay and captions.
				pictures[id] = Taken(rows, false, shown);
			}
			return rows;
		}

		internal string PressesDevice()
		{
			return presses.ShowingPad ? "pad" : "kb";
		}

		internal void SetPressesDevice(string value)
		{
			// OverlaysPad is stored before the preview switches devices.
			OverlaysPad = value == "pad";
			presses.Show(OverlaysPad);
		}

		internal OverlayCanvas LookTileFor(string value)
		{
			return new LookTile(presses, clock, value);
		}

		internal string PressesLook()
		{
			return presses.Look;
		}

		internal void SetPressesLook(string value)
		{
			presses.Pick("look", value);
		}

		internal void OnPlatesChanged(object? sender, NumericUpDownValueChangedEventArgs e)
		{
			if (plates.Value is decimal value)
			{
				// The background count is sent as invariant integer text after truncation, so 2.9
				// is written as "2".
				presses.Set("background", ((int)value).ToString(CultureInfo.InvariantCulture));
			}
		}

		internal string PressesSize()
		{
			// While pzb() is true an empty string is returned in place of presses.Size.
			return pzb() ? "" : presses.Size;
		}

		internal void SetPressesSize(string value)
		{
			presses.Pick("size", value);
		}

		internal string PressesKeyboard()
		{
			return presses.Keyboard;
		}

		internal void SetPressesKeyboard(string value)
		{
			presses.Pick("keyboard", value);
		}

		internal string PressesKeyShape()
		{
			return presses.KeyShape;
		}

		internal void SetPressesKeyShape(string value)
		{
			presses.Pick("key_shape", value);
		}

		internal string PressesMouse()
		{
			return presses.Mouse;
		}

		internal void SetPressesMouse(string value)
		{
			presses.Pick("mouse", value);
		}

		internal string PressesController()
		{
			return presses.Controller;
		}

		internal void SetPressesController(string value)
		{
			presses.Pick("controller", value);
		}

		internal bool ShowingKeyboard()
		{
			return !presses.ShowingPad;
		}

		internal bool ShowingPad()
		{
			return presses.ShowingPad;
		}

		internal void ShowSaidPicture(IImage shown)
		{
			foreach (var (_, _, picture) in saidTileKeys)
			{
				picture.Picture = shown;
			}
		}

		internal void FollowCaptions()
		{
			// Marks the tile whose look matches talk.Look, gives each tile the main preview's
			// picture, and lets the tiles run only while captions are on.
			foreach (var (look, tile, picture) in saidTileKeys)
			{
				tile.Classes.Set("picked", look == talk.Look);
				picture.Picture = main.Picture.Picture;
				picture.Running = talk.Enabled;
				picture.Redraw();
			}
			foreach (var stage in stages)
			{
				// A stage shows captions only when they are on and the placement includes that
				// stage's orientation; hidden stages are not redrawn.
				bool shown = talk.Enabled && OverlayOrder.ShownOn(model, "captions", stage.Said.Portrait);
				stage.Said.IsVisible = shown;
				stage.Said.Running = shown;
				if (shown)
				{
					stage.Said.Redraw();
				}
			}
			// The pair records whether captions are on and whether a second language is needed.
			// English with LanguagesWord "de" gives (true, true), and with "en" gives (true,
			// false).
			var wanted = (talk.Enabled, talk.English && talk.LanguagesWord != "en");
			if (talk.Enabled)
			{
				// The download starts only when the pair differs from the last one recorded and no
				// problem is set. Since saidFetchedFor is updated whether or not a download
				// started, a pair skipped because of a problem is not tried again until the pair
				// changes.
				if ((saidFetchedFor is not { } fetched || fetched != wanted) && SpeechDownload.Problem == null)
				{
					SpeechDownload.StartAsync(wanted.Item2, false);
				}
			}
			else
			{
				// Turning captions off stops any download and releases the caption store.
				SpeechDownload.Stop();
				CaptionsStore.LetGo();
			}
			saidFetchedFor = wanted;
		}

		internal string CaptionsFont()
		{
			return talk.Font;
		}

		internal void SetCaptionsFont(string value)
		{
			talk.Set("font", value);
		}

		internal string CaptionsSize()
		{
			// When a scale is set, an empty string stands in for the size; CaptionsScaled reports
			// the same condition.
			return talk.Scale > 0 ? "" : talk.Size;
		}

		internal void SetCaptionsSize(string value)
		{
			talk.Pick("size", value);
		}

		internal bool CaptionsScaled()
		{
			return talk.Scale > 0;
		}

		internal string CaptionsWords()
		{
			return talk.Words;
		}

		internal void SetCaptionsWords(string value)
		{
			talk.Set("words", value);
		}

		internal string CaptionsFrom()
		{
			return talk.From;
		}

		internal void SetCaptionsFrom(string value)
		{
			talk.Set("from", value);
		}

		internal Button TurnOnInAudio()
		{
			var button = new Button
			{
				Content = Language.Of("Turn it on in Audio"),
				Classes = { "link" },
				Padding = default,
				MinWidth = 0,
				MinHeight = 0,
				FontSize = 12,
				Cursor = new Cursor(StandardCursorType.Hand),
				HorizontalAlignment = HorizontalAlignment.Left,
			};
			// The button and OnTurnOnInAudio both ask the view for the audio page; with no
			// subscriber the null-conditional call does nothing.
			button.Click += (_, _) => view.PageRequested?.Invoke("audio");
			return button;
		}

		internal void OnTurnOnInAudio(object? sender, RoutedEventArgs e)
		{
			view.PageRequested?.Invoke("audio");
		}

		internal void FollowMicNote()
		{
			micNote.IsVisible = MicUnheard(talk.From, model.Value("audio.microphone"));
		}

		internal string CaptionsColor()
		{
			return talk.Color;
		}

		internal void SetCaptionsColor(string hex)
		{
			talk.Set("color", hex);
		}

		internal string CaptionsHighlight()
		{
			return talk.Highlight;
		}

		internal void SetCaptionsHighlight(string hex)
		{
			talk.Set("highlight", hex);
		}

		internal void PutPlaceBlock(StackPanel rows, string before)
		{
			// Moves placeBlock just above the row stored under the key in before, only if the
			// block is not already in rows and that row sits in rows. It is taken out of its old
			// panel first, because an Avalonia control can have only one parent.
			if (placeBlock.Parent != rows && view._rows.TryGetValue(before, out var row))
			{
				int at = rows.Children.IndexOf(row);
				if (at >= 0)
				{
					(placeBlock.Parent as Panel)?.Children.Remove(placeBlock);
					rows.Children.Insert(at, placeBlock);
				}
			}
		}

		internal void MovePlaceBlock()
		{
			// Captions have no branch, so picking them leaves the block where it is.
			if (_overlayPicked == "input_overlay")
			{
				PutPlaceBlock(pressesRows, "input_overlay.size");
				return;
			}
			if (_overlayPicked == "webcam")
			{
				PutPlaceBlock(webcamRows, "webcam.size_percent");
			}
		}

		internal OverlayCard Card(string id)
		{
			return cards[id];
		}

		internal void PickCard(string id)
		{
			// Unknown ids and re-picking the current card do nothing, so Follow runs only on a
			// real change.
			if (cards.ContainsKey(id) && _overlayPicked != id)
			{
				_overlayPicked = id;
				Follow();
			}
		}

		internal void MoveMarker(bool animate)
		{
			// Nothing moves until the picked card exists and has been laid out.
			if (!cards.TryGetValue(_overlayPicked, out var card) || card.Bounds.Width <= 0)
			{
				return;
			}
			bool carrying = deck.Carrying(card);
			// While the card is being carried, its render-transform x offset (M31) is added so the
			// marker follows it. Bounds.X 120 with M31 -30 gives left 90.
			double shift = carrying && card.RenderTransform is { } moved ? moved.Value.M31 : 0;
			double left = card.Bounds.X + shift;
			double width = card.Bounds.Width;
			// Moves under half a pixel in both position and width are ignored.
			if (marked is { } was && Math.Abs(was.Item1 - left) < 0.5 && Math.Abs(was.Item2 - width) < 0.5)
			{
				return;
			}
			// Sliding needs a previous position and a visible marker, so the first placement and
			// drags jump instantly with transitions cleared.
			bool slide = animate && !carrying && marked.HasValue && marker.IsVisible;
			marker.Transitions = slide
				? Motion.On(Layoutable.WidthProperty, Visual.RenderTransformProperty, Motion.Normal)
				: null;
			marker.Width = width;
			// The invariant format keeps a dot as the decimal point: 90.456 becomes
			// "translateX(90.46px)".
			marker.RenderTransform = TransformOperations.Parse(
				string.Format(CultureInfo.InvariantCulture, "translateX({0:0.##}px)", left));
			marker.IsVisible = true;
			marked = (left, width);
		}

		internal void MoveMarkerAnimated()
		{
			MoveMarker(true);
		}

		internal void OnDeckLayout(object? sender, EventArgs e)
		{
			// Layout passes animate the marker only while the deck reports movement.
			MoveMarker(deck.Moving);
		}

		internal void DimPictures()
		{
			pictures["input_overlay"].Opacity = presses.Enabled ? 1 : 0.4;
			pictures["input_overlay"].IsEnabled = presses.Enabled;
			pictures["captions"].Opacity = talk.Enabled ? 1 : 0.4;
			pictures["captions"].IsEnabled = talk.Enabled;
		}

		internal Border Tabs(double top)
		{
			var edge = new Border
			{
				Height = 3,
				VerticalAlignment = VerticalAlignment.Bottom,
				Background = Palette.Surface,
				BorderBrush = Palette.SurfaceEdge,
				BorderThickness = new Thickness(1, 1, 1, 0),
			};
			// The deck and the marker share a 2-pixel bottom margin, so both end at the same
			// height over the 3-pixel edge strip.
			deck.Margin = marker.Margin = new Thickness(0, 0, 0, 2);
			// Panel children draw in order, so the marker is drawn over the deck and the edge.
			var tabs = new Border
			{
				Margin = new Thickness(0, top, 0, 0),
				Child = new Panel { Children = { edge, deck, marker } },
			};
			Dress(tabs);
			return tabs;
		}

		internal Border Body()
		{
			var body = new Border
			{
				CornerRadius = new CornerRadius(0, 0, 3, 3),
				Background = Palette.Surface,
				BorderBrush = Palette.SurfaceEdge,
				BorderThickness = new Thickness(1, 0, 1, 1),
				Padding = new Thickness(0, 3, 0, 0),
				Child = bodies,
			};
			Dress(body);
			return body;
		}

		internal void OnWebcamPressed(object? sender, PointerPressedEventArgs e)
		{
			PickCard("webcam");
		}

		internal void OnPressesPressed(object? sender, PointerPressedEventArgs e)
		{
			PickCard("input_overlay");
		}

		internal void OnCaptionsPressed(object? sender, PointerPressedEventArgs e)
		{
			PickCard("captions");
		}

		internal void KeepOrder()
		{
			// OverlayOrder.Keeping combines the current card list with the deck's order before the
			// result is saved as one word.
			model.Set("overlays.order", OverlayOrder.Word(OverlayOrder.Keeping(
				OverlayOrder.Cards(model),
				deck.Order.OfType<OverlayCard>().Select(card => card.Id))));
			Follow();
		}

		internal void Wire(OverlayCard card)
		{
			// Each call creates a bnx holder for the card and subscribes its handlers to the grip
			// and the head; losing pointer capture drops whatever the deck is carrying.
			var hold = new bnx();
			hold.qci = this;
			hold.card = card;
			hold.grip = hold.card.Grip;
			hold.grip.PointerPressed += hold.qcj;
			hold.grip.PointerMoved += hold.qck;
			hold.grip.PointerReleased += hold.qcl;
			hold.grip.PointerCaptureLost += (_, _) => deck.Drop();
			hold.grip.KeyDown += hold.qcm;
			hold.card.KeyDown += hold.qcn;
			hold.pressed = null;
			hold.card.Head.PointerPressed += hold.qcr;
			hold.card.Head.PointerReleased += hold.qcs;
		}

		internal void OnGripCaptureLost(object? sender, PointerCaptureLostEventArgs e)
		{
			deck.Drop();
		}

		internal void FollowOverlays()
		{
			versions.On = OverlaysView;
			pxo();
			looks.IsVisible = OverlaysView != 0;
			looks.On = _portraitBlur ? 1 : 0;
			IReadOnlyList<string> order = OverlayOrder.Cards(model);
			foreach (var stage in stages)
			{
				bool portrait = stage.Camera.Portrait;
				// One chained assignment gives the portrait blur flag to all four layers of the
				// stage.
				stage.Picture.Blur = stage.Camera.Blur = stage.Keys.Blur = stage.Said.Blur = _portraitBlur;
				bool showsWebcam = webcam.Enabled && OverlayOrder.ShownOn(model, "webcam", portrait);
				stage.Camera.ShowsWebcam = showsWebcam;
				stage.Keys.IsVisible = OverlayOrder.ShownOn(model, "input_overlay", portrait);
				bool showsSaid = talk.Enabled && OverlayOrder.ShownOn(model, "captions", portrait);
				// Visibility and Running are written only on a change, and together.
				if (stage.Said.IsVisible != showsSaid)
				{
					stage.Said.IsVisible = stage.Said.Running = showsSaid;
				}
				stage.Keys.Room = stage.Camera.Room;
				// The overlay is told the webcam is low only when the webcam shows in a corner
				// whose name starts with "bottom".
				stage.Keys.WebcamLow = showsWebcam
					&& stage.Camera.ShownSpot.Corner.StartsWith("bottom", StringComparison.Ordinal);
				AutomationProperties.SetName(stage.Camera, Language.Of(portrait
					? "Where the editor puts your webcam on a portrait version"
					: "Where your webcam goes on new clips"));
				AutomationProperties.SetName(stage.Keys, Language.Of(portrait
					? "Where the editor starts the overlay on a portrait version, 9:16, for every clip"
					: "Where the overlay shows on your clips"));
				// The order height is offset by one, so every overlay is stacked above layers left
				// at ZIndex 0.
				stage.Camera.ZIndex = 1 + OverlayOrder.Height(order, "webcam");
				stage.Keys.ZIndex = 1 + OverlayOrder.Height(order, "input_overlay");
				stage.Said.ZIndex = 1 + OverlayOrder.Height(order, "captions");
			}
			// The landscape size shows unless OverlaysView is 1 and the portrait size unless it is
			// 0, so 2 shows both. The spinner's parent is hidden along with it.
			foreach (var (spinner, shown) in new[] { (size, OverlaysView != 1), (portraitSize, OverlaysView != 0) })
			{
				spinner.IsVisible = shown;
				if (spinner.Parent is Control holder)
				{
					holder.IsVisible = shown;
				}
			}
			PutPortraitSize();
			// Only the picked card shows its body and is marked as picked.
			foreach (var card in new[] { webcamCard, pressesCard, captionsCard })
			{
				card.Body.IsVisible = card.Id == _overlayPicked;
				card.Pick(card.Id == _overlayPicked);
			}
			pressesCard.Body.Opacity = presses.Enabled ? 1 : 0.4;
			pressesCard.Body.IsEnabled = presses.Enabled;
			captionsCard.Body.Opacity = talk.Enabled ? 1 : 0.4;
			captionsCard.Body.IsEnabled = talk.Enabled;
			framing.Opacity = webcam.Enabled ? 1 : 0.4;
			framing.IsEnabled = webcam.Enabled;
		}

		internal void FollowToggles()
		{
			foreach (var (key, toggle) in view._toggles)
			{
				// Any stored value other than "true", ignoring case, counts as off; a toggle is
				// set only when it differs.
				bool on = model.Value(key).Equals("true", StringComparison.OrdinalIgnoreCase);
				if (toggle.IsChecked != on)
				{
					toggle.IsChecked = on;
				}
			}
		}

		internal void Redraw()
		{
			// The source is refreshed first because FollowSaid, called last, reads source.Said and
			// source.Opening.
			source.Follow();
			foreach (var stage in stages)
			{
				stage.Picture.InvalidateVisual();
				stage.Camera.InvalidateVisual();
			}
			cropper.Follow();
			foreach (var canvas in canvases)
			{
				canvas.Redraw();
			}
			clock.Wake();
			FollowSaid();
		}

		internal void Follow()
		{
			foreach (var action in follow)
			{
				action();
			}
		}

		internal void NoteSizedOnPreview(Control sizes, Func<bool> own)
		{
			follow.Add(() =>
			{
				// The help text is worked out again on each Follow, and null clears it from the
				// panel and from all of its buttons.
				string? note = own() ? Language.Of("Sized on the preview") : null;
				AutomationProperties.SetHelpText(sizes, note);
				foreach (var button in sizes.GetLogicalDescendants().OfType<Button>())
				{
					AutomationProperties.SetHelpText(button, note);
				}
			});
		}

		internal void FollowSaid()
		{
			said.Text = source.Said;
			// The text shows only when the webcam is on and the source has something to say.
			said.IsVisible = webcam.Enabled && said.Text.Length > 0;
			main.Opening.IsVisible = beside.Opening.IsVisible = cameraOpening.IsVisible = source.Opening;
		}

		internal void OnSizeChanged(object? sender, SizeChangedEventArgs e)
		{
			if (e.HeightChanged)
			{
				stageRow.InvalidateMeasure();
			}
			if (sideways)
			{
				view.FitBeside(e.NewSize.Width);
			}
			// When the size crosses the sideways threshold, the page is rebuilt later on the UI
			// thread. The posted check skips the rebuild if another category or another overlay
			// deck has been shown in the meantime.
			if (sideways != Sideways(e.NewSize) && view._category is { } open && view._model is { } settings)
			{
				Dispatcher.UIThread.Post(() =>
				{
					if (ReferenceEquals(view._category, open) && ReferenceEquals(view._overlayDeck, deck))
					{
						view.Show(open, settings);
					}
				});
			}
		}

		internal NumericUpDown WebcamSpinner(int least, int most, int step, Func<int> current, string key, double width)
		{
			// The spinner starts at current(); each user change is written to the webcam setting
			// under key as invariant integer text.
			var spinner = SettingRow.Spinner(least, most, step, current(), "%", width);
			bool putting = false;
			spinner.ValueChanged += (_, _) =>
			{
				if (!putting && spinner.Value is decimal value)
				{
					webcam.Set(key, ((int)value).ToString(CultureInfo.InvariantCulture));
				}
			};
			follow.Add(() =>
			{
				// The spinner is updated from the model only when it differs and the stored webcam
				// value parses as an integer; putting keeps that write from being sent back.
				if (spinner.Value != current()
					&& int.TryParse(model.Value("webcam." + key), NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
				{
					putting = true;
					spinner.Value = current();
					putting = false;
				}
			});
			return spinner;
		}
	}

	/// <summary>An overlay's "shown on" row: landscape, portrait or both.</summary>
	private sealed class ShownOnRow
	{
		public string section;
		public string key;
		public Control row;
		public OverlaysPage page;

		internal bool DrawnIn()
		{
			// Unlike FollowToggles, only the trimmed, lowercase text "true" counts here.
			return page.model.Value(section + ".draw_in").Trim() == "true";
		}

		internal string Placement()
		{
			// A drawn-in overlay is in the video itself, so it reports both whatever the key
			// holds.
			if (DrawnIn())
			{
				return "both";
			}
			// Values are trimmed and lowercased, so " Portrait " gives "portrait"; empty or
			// unknown values give "both".
			switch (page.model.Value(key).Trim().ToLowerInvariant())
			{
				case "landscape":
					return "landscape";
				case "portrait":
					return "portrait";
				default:
					return "both";
			}
		}

		internal void SetPlacement(string value)
		{
			// Follow reruns the page's closures so previews and rows pick up the new placement.
			page.model.Set(key, value);
			page.Follow();
		}

		internal void FollowTip()
		{
			// The tip shows only while drawn in; null removes it.
			ToolTip.SetTip(row, DrawnIn() ? Language.Of("Burned into the video, it shows on both.") : null);
		}
	}
}
