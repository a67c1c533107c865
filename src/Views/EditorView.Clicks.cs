/*
 * Connects the editor's pointer, wheel, resize and button events to actions elsewhere in the
 * class, and sets localized tooltips and labels through Language.Of. Screen presses share state
 * across the press, move, release and capture-lost handlers: _dragging holds the last pan point,
 * _dragFrom the pan start, _panned whether the pan went past 4 px, and _tapFrom the start of a
 * pending touch tap. A press on the screen can request fullscreen, begin a pan, defer a touch tap
 * until release, or start _click. A release that turns out to be a short tap or an unmoved drag
 * also starts _click. ForgetPresses clears that pending state.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;
using System;
using System.Linq;
namespace Garmeza.Gui.Views;
public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
{
  /// <summary>
  /// Returns false when pinching is blocked or the point cannot be mapped onto _shownOn, and true
  /// when handled. While reviewing, the raw factor goes to ZoomAbout. Otherwise it becomes steps of
  /// 1.25: log(1.5625)/log(1.25) = 2, and a factor of 0.8 gives -1.
  /// </summary>
  bool PinchAt(Point at, double factor)
  {
    if (Framing || _editing || !CanZoom) { return false; }
    if (_screen.TranslatePoint(at, _shownOn) is not { } here) { return false; }
    if (Reviewing) {
      ZoomAbout(here, factor, true);
    } else {
      LookCloser(here, Math.Log(factor) / Math.Log(1.25), true);
    }
    Rouse();
    return true;
  }
  void ForgetPresses()
  {
    _click.Stop();
    _tapFrom = null;
    _dragging = null;
  }
  /// <summary>
  /// Setting _redraw and refitting the zoom here and in the play-row variant keeps the zoom within
  /// the new screen size.
  /// </summary>
  void ScreenResized(object? a, SizeChangedEventArgs b)
  {
    _redraw = true;
    FitTheZoomAgain();
    _head?.InvalidateMeasure();
  }
  void ScreenResizedUnderPlayRow(object? a, SizeChangedEventArgs b)
  {
    _redraw = true;
    FitTheZoomAgain();
    PlacePlayRow();
  }
  /// <summary>
  /// Only left presses with a player loaded go further. A press while _pressClosedCard is set is
  /// swallowed. Presses inside _floating or the frame shape layer, or any press while framing, are
  /// left unhandled so those controls get them.
  /// </summary>
  void PressTheScreen(object? a, PointerPressedEventArgs e)
  {
    if (!e.GetCurrentPoint(_screen).Properties.IsLeftButtonPressed || _player == null) {
      return;
    }
    if (_pressClosedCard) {
      e.Handled = true;
      return;
    }
    if (e.Source is Visual up && up.GetVisualAncestors().Any(up => up == _floating)) {
      return;
    }
    if (Framing || e.Source is Visual u && u.GetVisualAncestors().Any(u => u == _frameShapeLayer)) {
      return;
    }
    Focus();
    e.Handled = true;
    // A double click first stops a pending _click, so the first click's action does not also run
    // alongside fullscreen.
    if (e.ClickCount >= 2) {
      _click.Stop();
      FullscreenRequested?.Invoke();
      return;
    }
    _click.Stop();
    // When zoomed, the pointer is captured so moves and the release reach the screen even outside
    // it, and _dragFrom fixes the origin for the 4 px pan threshold.
    if (_zoomTo.Zoomed && CanZoom) {
      _dragging = e.GetPosition(_shownOn);
      _dragFrom = _dragging.Value;
      _panned = false;
      e.Pointer.Capture(_screen);
      return;
    }
    // On touch the decision waits for release, where EndTheDrag checks the finger stayed within 10
    // px.
    if (!_still && e.Pointer.Type == PointerType.Touch) {
      _tapFrom = e.GetPosition(_screen);
      return;
    }
    if (!_still) {
      _click.Start();
    }
  }
  /// <summary>
  /// Each move pans by the step since the previous move, not since the start. _panned latches once
  /// either axis strays more than 4 px from _dragFrom: a start of (100,100) moved to (103,105)
  /// counts because Y moved 5.
  /// </summary>
  void MoveTheDrag(object? a, PointerEventArgs e)
  {
    var from = _dragging;
    if (from == null) { return; }
    var to = e.GetPosition(_shownOn);
    _dragging = to;
    _panned |= Math.Abs(to.X - _dragFrom.X) > 4
      || Math.Abs(to.Y - _dragFrom.Y) > 4;
    // _zoomNow is set to the new pan at its current zoom only when PanBy reports a change, so a
    // pan at the edge does nothing.
    if (_zoomTo.PanBy(to - from.Value)) {
      _zoomNow.PutAt(_zoomNow.Zoom, _zoomTo.Pan);
      _lookingCloser |= !Reviewing;
      ShowZoom();
    }
    e.Handled = true;
  }
  /// <summary>
  /// A pending touch tap takes priority. It starts _click only if both axes moved at most 10 px and
  /// _still is false, so a move of (8,9) counts and (11,0) does not.
  /// </summary>
  void EndTheDrag(object? a, PointerReleasedEventArgs e)
  {
    var tap = _tapFrom;
    if (tap != null) {
      _tapFrom = null;
      var up = e.GetPosition(_screen);
      if (Math.Abs(up.X - tap.Value.X) <= 10 && Math.Abs(up.Y - tap.Value.Y) <= 10 && !_still) {
        _click.Start();
      }
      return;
    }
    if (_dragging == null) { return; }
    _dragging = null;
    e.Pointer.Capture(null);
    e.Handled = true;
    // A drag released without passing the 4 px threshold is treated as a click.
    if (!_panned && !_still) {
      _click.Start();
    }
  }
  /// <summary>
  /// Only _dragging is cleared; _panned keeps its value until the next press resets it.
  /// </summary>
  void LoseTheDrag(object? a, PointerCaptureLostEventArgs b) => _dragging = null;
  void PlayClicked(object? a, RoutedEventArgs b) => TogglePlay();
  void MatchAwayClicked(object? a, RoutedEventArgs b) => PutMatchAway();
  void SayFrameBackTip() =>
    ToolTip.SetTip(_frameBack, Language.Of("Back one frame (Ctrl+Left or ,)"));
  void FrameBackClicked(object? a, RoutedEventArgs b)
  {
    Step(false);
    Focus();
  }
  void SayFrameOnTip() =>
    ToolTip.SetTip(_frameOn, Language.Of("Skip one frame (Ctrl+Right or .)"));
  void FrameOnClicked(object? a, RoutedEventArgs b)
  {
    Step(true);
    Focus();
  }
  void PreviousFileClicked(object? a, RoutedEventArgs b)
  {
    StepFile(false);
    Focus();
  }
  void NextFileClicked(object? a, RoutedEventArgs b)
  {
    StepFile(true);
    Focus();
  }
  void FactsResized(object? a, SizeChangedEventArgs b) => CentreFacts();
  void FactsLeftResized(object? a, SizeChangedEventArgs b) => CentreFacts();
  void FactsRightResized(object? a, SizeChangedEventArgs b) => CentreFacts();
  /// <summary>
  /// The changed names are ignored. CentreFacts is posted at Loaded priority rather than run at
  /// once.
  /// </summary>
  void RecentreFactsLater(string[] changed) =>
    Dispatcher.UIThread.Post(CentreFacts, DispatcherPriority.Loaded);
  /// <summary>
  /// Overwrites the control's whole margin with a left-only gap before adding it to the panel.
  /// </summary>
  internal static void AddWithGap(Panel side, Control control, double gap)
  {
    control.Margin = new(gap, 0, 0, 0);
    side.Children.Add(control);
  }
  void FullscreenClicked(object? a, RoutedEventArgs b) => FullscreenRequested?.Invoke();
  void FocusOnOpened(object? a, EventArgs b) => Focus();
  /// <summary>
  /// Wheel events over the presses-style popover are left unhandled so the popover keeps them.
  /// Deltas under 0.01 are also left unhandled, and the wheel delta is passed to LookCloser as a
  /// step count, in the same units as the pinch steps.
  /// </summary>
  void ScreenWheel(object? a, PointerWheelEventArgs e)
  {
    var popover = _pressesStylePopover;
    if (popover != null && e.Source is Visual hit
      && (hit == popover || hit.GetVisualAncestors().Contains(popover))) {
      return;
    }
    if (Framing) {
      e.Handled = true;
      WheelFrame(e.Delta.Y);
      return;
    }
    if (CanZoom && Math.Abs(e.Delta.Y) >= 0.01) {
      e.Handled = true;
      LookCloser(e.GetPosition(_shownOn), e.Delta.Y, false);
      Rouse();
    }
  }
  void MuteClicked(object? a, RoutedEventArgs b) => ToggleMute();
  void InputsClicked(object? a, RoutedEventArgs b) => ToggleInputs();
  void ForgetSaidKey()
  {
    _saidKeyState = null;
    ShowSaidKey();
  }
  /// <summary>
  /// The handler is called for every property change on the slider, so only Value changes reach
  /// ChooseVolume.
  /// </summary>
  void VolumeChanged(object? a, AvaloniaPropertyChangedEventArgs change)
  {
    if (change.Property == RangeBase.ValueProperty) {
      ChooseVolume();
    }
  }
  void SayVolumeTip() =>
    ToolTip.SetTip(_volume, Language.Of("Adjust volume (Scroll wheel)"));
  void SayVolumeName() =>
    AutomationProperties.SetName(_volume, Language.Of("Volume"));
  void VolumeWheel(object? a, PointerWheelEventArgs e) => WheelVolume(e, true);
  void WebcamClicked(object? a, RoutedEventArgs b) => ToggleWebcam();
  /// <summary>
  /// Priority is framing, then crop while editing, then zoom; volume only gets the wheel when
  /// WheelZoom declines it.
  /// </summary>
  void PictureWheel(object? a, PointerWheelEventArgs e)
  {
    if (Framing) {
      e.Handled = true;
      WheelFrame(e.Delta.Y);
      return;
    }
    if (_editing) {
      e.Handled = true;
      if (WheelCrop(e.Delta.Y)) {
        Rouse();
      }
      return;
    }
    if (WheelZoom(e)) { return; }
    WheelVolume(e, false);
  }
  void FocusOnClosed(object? a, EventArgs b) => Focus();
  void SaySpeed()
  {
    _speed.Purpose = Language.Of("How fast it plays");
    _speed.Say();
  }
  void SayEditTip() =>
    ToolTip.SetTip(_editKey, Language.Of("Edit this picture (E)"));
  void EditClicked(object? a, RoutedEventArgs b) => EnterEdit();
  void DeleteClicked(object? a, RoutedEventArgs b) => DeleteThisFile(false);
  void SayFrameSaveTip() =>
    ToolTip.SetTip(_frameSave, Language.Of("Save this frame as a picture (S)"));
  void FrameSaveClicked(object? a, RoutedEventArgs b) => SaveFrameAsync();
  void SayPenTip() =>
    ToolTip.SetTip(_penKey, Language.Of("Draw (D)"));
  void PenClicked(object? a, RoutedEventArgs b) => ToggleInk();
  /// <summary>
  /// The event is handled only when TracksWanted is true; otherwise the normal context request goes
  /// on.
  /// </summary>
  void ScreenContextRequested(object? a, ContextRequestedEventArgs e)
  {
    if (TracksWanted) {
      e.Handled = true;
      OpenTracks(_mute);
    }
  }
  void GoAcrossClicked(object? a, RoutedEventArgs b) => GoAcross();
  void ShareTo(string place) => ShareRequested?.Invoke(_path, place);
  /// <summary>
  /// Does nothing without _info, while _still is set, or with no OtherPageRequested handler, which
  /// is copied to a local before the check. The current moment is sent with Playing false and a
  /// Range built from its position (0 when At is null), the duration in seconds and limit.
  /// </summary>
  void OpenAround(string tag, int limit)
  {
    if (_info is not { } info || _still) { return; }
    var moment = ThisMoment();
    var open = OtherPageRequested;
    if (open == null) { return; }
    open(moment with {
      Range = RangeFor(moment.At.GetValueOrDefault(), info.Duration.TotalSeconds, limit),
      Playing = false
    });
  }
  void FocusAfterShare(object? a, RoutedEventArgs b) => Focus();
  void SayCancelTip() =>
    ToolTip.SetTip(_cancelKey, Language.Of("Cancel (Esc)"));
  void CancelClicked(object? a, RoutedEventArgs b) => CancelEdit();
  void SayTurnLeftTip() =>
    ToolTip.SetTip(_turnLeft, Language.Of("Rotate left (Shift+R)"));
  void TurnLeftClicked(object? a, RoutedEventArgs b) => Turn(-1);
  void SayTurnRightTip() =>
    ToolTip.SetTip(_turnRight, Language.Of("Rotate right (R)"));
  void TurnRightClicked(object? a, RoutedEventArgs b) => Turn(1);
  void SayFlipTip() =>
    ToolTip.SetTip(_flipKey, Language.Of("Flip (H)"));
  void FlipClicked(object? a, RoutedEventArgs b) => Flip();
  void SayFlipDownTip() =>
    ToolTip.SetTip(_flipDownKey, Language.Of("Flip vertically (Shift+H)"));
  void FlipDownClicked(object? a, RoutedEventArgs b) => FlipDown();
  void SayPictureBlurTip() =>
    ToolTip.SetTip(_pictureBlurKey, Language.Of("Blur (B)"));
  void PictureBlurClicked(object? a, RoutedEventArgs b) => TogglePictureBlur();
  void TiltChanged(object? a, AvaloniaPropertyChangedEventArgs change)
  {
    if (change.Property == RangeBase.ValueProperty) {
      MovedTilt();
    }
  }
  /// <summary>
  /// Capture loss also ends the hold, so the hold state cannot stay on when no release arrives.
  /// </summary>
  void TiltPressed(object? a, PointerPressedEventArgs b) => HoldingTilt(true);
  void TiltReleased(object? a, PointerReleasedEventArgs b) => HoldingTilt(false);
  void TiltCaptureLost(object? a, PointerCaptureLostEventArgs b) => HoldingTilt(false);
  /// <summary>
  /// ResetTilt and ResetExposure share Nought, passing true and false respectively.
  /// </summary>
  void ResetTilt() => Nought(true);
  void ExposureChanged(object? a, AvaloniaPropertyChangedEventArgs change)
  {
    if (change.Property == RangeBase.ValueProperty) {
      MovedExposure();
    }
  }
  /// <summary>
  /// Press, release and StopCoalescing all set _coalescing to the same value.
  /// </summary>
  void ExposurePressed(object? a, PointerPressedEventArgs b) => _coalescing = "";
  void ExposureReleased(object? a, PointerReleasedEventArgs b) => _coalescing = "";
  void ResetExposure() => Nought(false);
  void StopCoalescing() => _coalescing = "";
  void SaySaveKey()
  {
    _saveKey.Content = Language.Of("Save", "file");
    ToolTip.SetTip(_saveKey, SaveTip());
  }
  void SaveClicked(object? a, RoutedEventArgs b) => SaveOverAsync();
  void SaveCopyClicked(object? a, RoutedEventArgs b) => SaveCopyAsync(true);
  void SaveCopyBesideClicked(object? a, RoutedEventArgs b) => SaveCopyAsync(false);
  void SaveElsewhereClicked(object? a, RoutedEventArgs b) => SaveElsewhereAsync();
  void SaveToClipboardClicked(object? a, RoutedEventArgs b) => SaveToClipboardAsync();
  void SaveForDiscordClicked(object? a, RoutedEventArgs b) => SaveForDiscordAsync();
  void CopyEditsClicked(object? a, RoutedEventArgs b) => CopyEdits();
  void PasteEditsClicked(object? a, RoutedEventArgs b) => PasteEdits();
  void SaySaveMoreTip() =>
    ToolTip.SetTip(_saveMore, Language.Of("The other ways to keep it"));
  void SayResetKey()
  {
    _resetKey.Content = Language.Of("Reset");
    ToolTip.SetTip(_resetKey,
      Language.Of("Back to the picture as it opened (Ctrl+Shift+R)"));
  }
  void ResetClicked(object? a, RoutedEventArgs b) => ResetEdit();
  void FocusAfterReset(object? a, RoutedEventArgs b) => Focus();
  string ExportName() => _timeline.Range.HasValue
    ? Language.Of("Export range")
    : Language.Of("Export");
  /// <summary>
  /// async void lets the handler await the export dialog while still matching the event signature.
  /// </summary>
  async void ExportClicked(object? a, RoutedEventArgs b) => await OpenExportAsync();
  void GoAcrossFromBarClicked(object? a, RoutedEventArgs b) => GoAcross();
  void SetStartClicked(object? a, RoutedEventArgs b) => SetStart();
  void SplitClicked(object? a, RoutedEventArgs b) => SplitHere();
  void SetEndClicked(object? a, RoutedEventArgs b) => SetEnd();
  void TakeOutClicked(object? a, RoutedEventArgs b) => TakeOut(false);
  void SayFitTip() =>
    ToolTip.SetTip(_fitKey, Language.Of("Fit the whole edit in the strip (Shift+Z)"));
  void FitClicked(object? a, RoutedEventArgs b) => _timeline.ShowWhole();
  /// <summary>
  /// The key is disabled while the timeline already reports Fitted.
  /// </summary>
  void ShowFitKey() => _fitKey.IsEnabled = !_timeline.Fitted;
  void FocusAfterFit(object? a, RoutedEventArgs b) => Focus();
  void PlayRowResized(object? a, SizeChangedEventArgs b) => FitTransport();
  void TimeRowResized(object? a, SizeChangedEventArgs b) => FitTransport();
  void ToolRowResized(object? a, SizeChangedEventArgs b) => FitTransport();
  void FocusAfterTransport(object? a, RoutedEventArgs b) => Focus();
  void LeftRowResized(object? a, SizeChangedEventArgs b) => FitTransport();
  void MiddleRowResized(object? a, SizeChangedEventArgs b) => FitTransport();
  void RightRowResized(object? a, SizeChangedEventArgs b) => FitTransport();
  void KeysResized(object? a, SizeChangedEventArgs b) => SpaceKeys();
  /// <summary>
  /// The strip rows may use at most 30% of the area's height, so 400 gives 120. Math.Max keeps the
  /// value from going below zero.
  /// </summary>
  void StripAreaResized(object? a, SizeChangedEventArgs e) =>
    _timeline.MostRowsHeight = Math.Max(e.NewSize.Height * 0.3, 0);
  /// <summary>
  /// Scrubbing and seeking are separate calls. Focus is returned to the view afterwards so keyboard
  /// shortcuts keep working after using the strip.
  /// </summary>
  void SeekFromStrip(double seconds, bool scrubbing)
  {
    if (scrubbing) {
      Scrub(seconds);
    } else {
      Seek(seconds);
    }
    Focus();
  }
  void ReloadBlurIfHiding()
  {
    if (HidingClip) {
      IntoTheBlurPiece();
      LoadBlur();
    }
  }
  /// <summary>
  /// The span is treated as half-open: with span (2,5), position 5 or 1 seeks to 2, while 4 stays
  /// put. OpenText is posted at Background priority so the layer box shown just before is handled
  /// first.
  /// </summary>
  void OpenPickedText()
  {
    if (_timeline.PickedSpan is { } span
      && (_timeline.Position < span.Item1 || _timeline.Position >= span.Item2)) {
      Seek(span.Item1);
    }
    ShowLayerBox();
    Dispatcher.UIThread.Post(() => OpenText(), DispatcherPriority.Background);
  }
}
