using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

// The input overlay of the clip on show: its settings, its place on the
// frame, moving it and its menu.
public sealed partial class EditorView
{
    /// <summary>
    /// One clip's input-overlay settings: the edit's own presses row where
    /// there is one, else the settings the clip was recorded with. On the
    /// editor they are moved to the frame's place, and to where the overlay
    /// is being dragged.
    /// </summary>
    private OverlaySettings? PressesSettings(int clip, bool shaped = true)
    {
        var files = OnThePage();
        if (clip < 0 || clip >= files.Count) return null;

        OverlaySettings settings;
        var own = Reviewing ? null : OwnPresses;
        if (own != null && _recentSettings is { } own_settings)
        {
            // The own row's settings are cached by its words and rebuilt only when those words
            // differ ordinally, so an unchanged row is not parsed on every call.
            if (_ownSettings == null || !string.Equals(_ownSettings.Value.Item1, own, StringComparison.Ordinal))
                _ownSettings = (own, new OverlayChoices(own_settings, OverlayChoices.ParseWords(own)).Settings());
            settings = _ownSettings.Value.Item2;
        }
        else if (OverlaySettingsFor(files[clip]) is { } recorded) settings = recorded;
        else return null;

        // A place stored on the frame wins over the one worked out for a portrait start. Only
        // left, bottom and pitch are replaced, and a null pitch keeps the settings' pitch.
        if (!Reviewing && shaped && (_timeline.InputsPlaceHere ?? PressesToStart()) is { } put)
        {
            settings = settings with { Left = put.Left, Bottom = put.Bottom, Pitch = put.Pitch ?? settings.Pitch };
        }
        // A drag in progress overrides every stored place, but only for the clip being dragged and
        // only when this frame is the one the drag is on.
        if (_otherShape == _carriedBeside && _pressesMoving is (var i, var l, var b, var pitch, _) && i == clip)
        {
            settings = settings with { Left = l, Bottom = b, Pitch = pitch };
        }
        return settings;
    }

    /// <summary>
    /// Lays the portrait frame's starting place of the overlay, where there
    /// is no place yet or the place there was laid the same way; a place the
    /// maker moved the overlay to is kept.
    /// </summary>
    private void ArrangePresses()
    {
        var on_a_frame = _timeline.InputsPlaceHere;
        // Only a missing place or one with Arranged set (laid by code, not by the user) is
        // replaced. A user's place, or no new start, leaves the frame as it is.
        if (on_a_frame is null or { Arranged: true } && PressesToStart() is { } now) on_a_frame = now;
        else return;
        _timeline.InputsPlaceHere = on_a_frame;
    }

    /// <summary>
    /// The place a portrait frame's overlay should begin at: the first clip
    /// with presses, its place fitted to the portrait frame and, where the
    /// settings give no portrait place, kept clear of the camera. Null where
    /// the frame needn't a new place (reviewing, a landscape frame, nothing
    /// to begin with).
    /// </summary>
    private Timeline.PressesPlace? PressesToStart()
    {
        // Landscape frames and reviewers keep the settings' place, and without settings there is
        // nothing to start from.
        if (Reviewing || !_timeline.IsPortrait || _recentSettings == null) return null;
        var frame = EditFrame;
        if (frame.Width <= 0 || frame.Height <= 0) return null;

        var frame_aspect = (double)frame.Width / frame.Height;
        var files = OnThePage();
        for (var i = 0; i < files.Count; i++)
        {
            if (PressesOf(i) is not { } p) continue;
            // shaped: false is needed here because the shaped path calls PressesToStart, which
            // would then call back into PressesSettings without end.
            if (PressesSettings(i, shaped: false) is not { } settings) continue;
            var choices = new OverlayChoices(_recentSettings, OwnPresses is { } own ? OverlayChoices.ParseWords(own) : null);
            var look = p.LookOf(settings);
            var (left, bottom, pitch) = choices.PortraitPlace(look, settings.Left, settings.Pitch, frame_aspect, PortraitWhole);
            // A portrait place given in the settings is taken as the user's choice and is not
            // moved away from the camera.
            if (choices.PortraitLeftOn(PortraitWhole) is null)
            {
                // No portrait place in the settings: keep the spot out of the
                // room the camera takes.
                var (w, h) = InputOverlay.Extent(look);
                (left, bottom, pitch) = PortraitBands.Presses(
                    (left, bottom, pitch), w, h, frame_aspect, PortraitRoom(), WebcamStandsLow());
            }
            // Rounding to 3 and 4 places matches the precision the words are written with, so a
            // laid place compares equal to the same place read back.
            return new Timeline.PressesPlace(Math.Round(left, 3), Math.Round(bottom, 3), Math.Round(pitch, 4), Arranged: true);
        }
        return null;
    }

    /// <summary>
    /// The bands a whole-picture portrait frame (9:16) is split into for the
    /// clip's aspect; null where the frame isn't a whole one or the clip's
    /// size isn't known.
    /// </summary>
    private (Rect, Rect)? PortraitRoom()
    {
        if (!PortraitWhole || _info is not { Width: > 0, Height: > 0 } clip) return null;
        // 0.5625 is 9/16, the whole portrait frame's aspect. A 16:9 clip gives 1.777... against
        // it.
        return PortraitBands.Of(clip.Width / (double)clip.Height, 0.5625);
    }

    /// <summary>Whether the portrait frame shows the whole picture in bands.</summary>
    private bool PortraitWhole => _timeline.PortraitLook is Timeline.FrameLook.FitOverBlur;

    /// <summary>
    /// Whether the camera's image sits in the lower half of the frame: the
    /// edit's own camera place, the settings' portrait spot, the bands of a
    /// whole-picture frame, else the camera recorded with the first clip.
    /// </summary>
    private bool WebcamStandsLow()
    {
        if (!HasWebcam || !WebcamShown) return false;
        // Y grows downward, so a centre below 0.5 is in the lower half.
        if (_timeline.WebcamPlaceHere is { } set_aside) return set_aside.Center.Y > 0.5;
        if (_recentSettings is { } set && new WebcamChoices(set) is var choices
            && choices.PortraitPlacedOn(PortraitWhole))
            return choices.PortraitSpotOn(PortraitWhole).Corner.StartsWith("bottom", StringComparison.Ordinal);
        // A whole-picture frame with known bands counts as having the camera low.
        if (PortraitRoom() != null) return true;
        // cy is the top and h the height. For example, cy 0.6 and h 0.3 give a centre of 0.75,
        // which counts as low.
        if (RecordedWebcamOf(0) is ((_, var cy, _, var h), _)) return cy + h / 2 > 0.5;
        return false;
    }

    /// <summary>
    /// The words an own presses row starts from, where the edit has none of
    /// its own yet: the settings' words, with the clip's game's place.
    /// </summary>
    private Dictionary<string, string> OwnToBegin(int clip)
    {
        var words = new Dictionary<string, string>(StringComparer.Ordinal);
        if (_recentSettings == null) return words;
        var choices = new OverlayChoices(_recentSettings);
        words = OverlayChoices.ParseWords(choices.Words());
        var files = OnThePage();
        // A game place overrides the settings' left, bottom and pitch in the starting words. Pitch
        // is set only where the place has one.
        if (clip >= 0 && clip < files.Count && Places.For(choices.GameOf(files[clip])) is { } place)
        {
            words["left"] = Math.Round(place.Left, 3).ToString("0.###", CultureInfo.InvariantCulture);
            words["bottom"] = Math.Round(place.Bottom, 3).ToString("0.###", CultureInfo.InvariantCulture);
            if (place.Pitch is { } pitch)
                words["pitch"] = Math.Round(pitch, 4).ToString("0.####", CultureInfo.InvariantCulture);
        }
        return words;
    }

    /// <summary>
    /// Changes words of the edit's own presses row (the drag's place, the
    /// menu's picks): from the row it has, or, where it has none yet, from
    /// the clip's starting words.
    /// </summary>
    private void MakeOwnPresses(int clip, IReadOnlyDictionary<string, string> changes)
    {
        if (_recentSettings == null) return;
        // Without a row of its own, the edit starts from the settings with the game's place, so a
        // first change doesn't drop that place.
        var words = _timeline.InputsOwn is { } own ? OverlayChoices.ParseWords(own) : OwnToBegin(clip);
        // Changes overwrite the starting words key by key. Keys not named in the changes stay as
        // they were.
        foreach (var (key, value) in changes) words[key] = value;
        _timeline.InputsOwn = new OverlayChoices(_recentSettings, words).Words();
        RememberCut();
    }

    /// <summary>
    /// The frame's side the overlay's pitch is measured against: the shorter
    /// side on an own-shaped frame, else the height; 0 before a frame is laid.
    /// </summary>
    private double FrameSide
    {
        get
        {
            var frame = EditFrame;
            return frame.Width > 0 && frame.Height > 0 ? (OwnShape ? Math.Min(frame.Width, frame.Height) : frame.Height) : 0;
        }
    }

    /// <summary>
    /// A clip's presses overlay's place on the frame with the given settings,
    /// or null where the frame has not been laid.
    /// </summary>
    private (double Left, double Top, double Width, double Height)? PlaceOnTheFrame(
        ClipPresses presses, OverlaySettings settings)
    {
        var frame = EditFrame;
        if (frame.Width <= 0 || frame.Height <= 0) return null;
        return presses.PlaceOn(settings, frame.Width, frame.Height, FrameSide);
    }

    /// <summary>The presses overlay's place over the picture at the given time: (clip, place).</summary>
    private (int Clip, Rect Box)? PressesBoxAt(double at)
    {
        var clip = ClipAt(at);
        if (_still || !ShownHere || PressesOf(clip) is not { } presses || !PressesShowAt(at)
            || PressesSettings(clip) is not { } settings || PlaceOnTheFrame(presses, settings) is not { } place)
            return null;
        return (clip, new Rect(place.Left, place.Top, place.Width, place.Height));
    }

    /// <summary>Begins moving the presses overlay of the clip at the playhead, from the place the laid overlay has.</summary>
    private void TakePresses()
    {
        _pressesClip = ClipAt(_timeline.Position);
        // -2 is the key the laid overlay uses for the presses box.
        _pressesTaken = _laidOverlay.PlaceOf(PressesPiece) ?? default;
        _pressesMoving = null;
    }

    /// <summary>Shows the presses overlay where the drag has got it to.</summary>
    private void PlacePresses(Rect place)
    {
        if (PressesMovingTo(place) is not { } moves) return;
        _pressesMoving = moves;
        ShowTheInputs(_timeline.Position);
        ShowLayerBox();
    }

    /// <summary>
    /// The left, bottom and pitch the moved overlay goes to, with whether its
    /// size has been changed at all (measured against its size when taken):
    /// only then is the pitch worked out from the dragged height, else the
    /// settings' pitch is kept.
    /// </summary>
    private (int Clip, double Left, double Bottom, double? Pitch, bool Moved)? PressesMovingTo(Rect place)
    {
        var files = OnThePage();
        var clip = _pressesClip;
        if (clip >= files.Count || PressesOf(clip) is not { } presses
            || PressesSettings(clip) is not { } settings
            || EditFrame is not { Width: > 0, Height: > 0 }) return null;

        // Once a drag has changed the size it stays marked as resized, even if later moves bring
        // the height back. The 1e-6 margin ignores rounding noise. With no laid place, the taken
        // box is all zero, so any drag with height counts as a resize.
        var moving = _pressesMoving?.Item5 == true || Math.Abs(place.Height - _pressesTaken.Height) > 1e-6;
        var pitch = settings.Pitch;
        if (moving && InputOverlay.Extent(presses.LookOf(settings)).Item2 is var painted and > 0 && FrameSide > 0)
            pitch = Math.Clamp(place.Height * EditFrame.Height / painted / FrameSide, 0.005, 0.25);
        // Bottom is stored as distance from the frame's lower edge. A box whose bottom edge sits
        // at 0.9 gives 0.1. Both values are held inside the frame.
        return (clip, Math.Clamp(place.X, 0, 1), Math.Clamp(1 - place.Bottom, 0, 1), pitch, moving);
    }

    /// <summary>Rests the moved presses overlay where it's dragged to: as the edit's place of the presses on a laid frame, else as the edit's own presses row, else (reviewing) as the clip's game's place, or as the settings' place where the game has none.</summary>
    private void LetPresses()
    {
        if (_pressesMoving is not (var clip, var left, var bottom, var pitch, var moved)) return;
        // The drag is cleared before any early return, so a failed rest never leaves the overlay
        // shown at the dragged spot.
        _pressesMoving = null;
        var files = OnThePage();
        if (_recentSettings == null || clip >= files.Count) return;

        // A laid frame (aspect above 0) keeps the place on the timeline. Arranged false keeps
        // ArrangePresses from replacing it later.
        if (!Reviewing && _timeline.FrameAspect > 0)
        {
            _timeline.InputsPlaceHere = new Timeline.PressesPlace(Math.Round(left, 3), Math.Round(bottom, 3),
                moved && pitch is { } p ? Math.Round(p, 4) : _timeline.InputsPlaceHere?.Pitch, Arranged: false);
            RememberCut();
            ShowTheInputs(_timeline.Position);
            ShowLayerBox();
            return;
        }
        if (!Reviewing)
        {
            // The edit's own row takes the place.
            var words = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["left"] = Math.Round(left, 3).ToString("0.###", CultureInfo.InvariantCulture),
                ["bottom"] = Math.Round(bottom, 3).ToString("0.###", CultureInfo.InvariantCulture),
            };
            // Pitch is written only after a resize, so a plain move leaves the row's pitch alone.
            if (moved && pitch is { } p) words["pitch"] = Math.Round(p, 4).ToString("0.####", CultureInfo.InvariantCulture);
            MakeOwnPresses(clip, words);
            ShowTheInputs(_timeline.Position);
            ShowLayerBox();
            return;
        }
        var choices = new OverlayChoices(_recentSettings);
        var game = choices.GameOf(files[clip]);
        // A game with a place of its own takes the move. Otherwise the shared settings do, and
        // every clip without a game place moves with them.
        if (game.Length > 0 && Places.For(game) is { } place)
        {
            Places.Remember(game, new OverlayPlaces.Place(
                Math.Round(left, 3), Math.Round(bottom, 3), moved && pitch is { } p ? Math.Round(p, 4) : place.Pitch));
            // Cached overlay settings are dropped so clips read the new game place.
            _overlaySettings.Clear();
            PlacesChanged?.Invoke();
        }
        else
        {
            choices.Set("left", left.ToString("0.###", CultureInfo.InvariantCulture));
            choices.Set("bottom", bottom.ToString("0.###", CultureInfo.InvariantCulture));
            if (moved && pitch is { } p) choices.Set("pitch", p.ToString("0.####", CultureInfo.InvariantCulture));
        }
        ShowTheInputs(_timeline.Position);
        ShowLayerBox();
        // On a reviewer, notes the laid overlay's place with whom the move
        // was made for.
        if (Reviewing && _laidOverlay.PlaceOf(PressesPiece) is { } laid)
            _laidOverlay.Note(PressesWords(clip).Art, laid);
    }

    /// <summary>The words telling whom a move of the presses overlay is for: this edit, the clip's game's clips, or all clips.</summary>
    private (string Game, string Art) PressesWords(int clip)
    {
        // On the editor a move only ever concerns this edit.
        if (!Reviewing) return (Language.Of("This edit"), Language.Of("Moved on this edit"));
        var files = OnThePage();
        var own_game = clip >= 0 && clip < files.Count ? files[clip] : "";
        // The words are cached per file name, compared case-insensitively. A different clip or
        // game rebuilds them.
        if (_pressesWords is (var cached, var cached_words) && string.Equals(cached, own_game, StringComparison.OrdinalIgnoreCase))
            return cached_words;
        // Only a game that already has its own place is named. Otherwise the move reads as one for
        // all clips.
        var game = _recentSettings != null && Places.For(new OverlayChoices(_recentSettings).GameOf(own_game)) != null
            ? new OverlayChoices(_recentSettings).GameOf(own_game) : "";
        var words = game.Length > 0
            ? (string.Format(CultureInfo.CurrentCulture, Language.Of("All {0} clips"), game),
                string.Format(CultureInfo.CurrentCulture, Language.Of("Moved on all {0} clips"), game))
            : (Language.Of("All clips"), Language.Of("Moved on all clips"));
        _pressesWords = (own_game, words);
        return words;
    }

    /// <summary>Shows the presses overlay's menu.</summary>
    private void PressesMenu() => OpenOverlayMenu(PressesMenuFor(false));

    /// <summary>
    /// A clip's presses overlay's context menu: on the editor its style, the
    /// reset and save commands and the overlay rows; on a reviewer only the
    /// command bringing back the default position, where the clip's game has
    /// a place of its own.
    /// </summary>
    private Avalonia.Controls.ContextMenu? PressesMenuFor(
        bool onStrip,
        // Whether the menu is for a frame shown beside the main one.
        bool beside = false)
    {
        var files = OnThePage();
        // A NaN menu time means no strip point was picked, so the playhead's clip is used.
        var clip = ClipAt(onStrip && !double.IsNaN(_menuAt) ? _menuAt : _timeline.Position);
        if (_recentSettings == null || clip >= files.Count) return null;

        var items = new List<Control>();
        if (!Reviewing)
        {
            var styles = new MenuItem { Header = Language.Of("Overlay style...") };
            styles.Click += (_, _) => OpenPressesStyle();
            items.Add(styles);
            items.Add(new Separator());
            // Back to my Settings is off where the edit has nothing of its
            // own to forget.
            var back = new MenuItem { Header = Language.Of("Back to my Settings") };
            // The command is disabled unless the edit has its own words or places to forget.
            back.IsEnabled = _timeline.InputsOwn != null || _timeline.HasInputsPlaces;
            back.Click += (_, _) => PressesBackToSettings();
            var save = new MenuItem { Header = Language.Of("Save as default") };
            ToolTip.SetTip(save, OverlayStylePopover.SaveAsDefaultTip);
            save.Click += (_, _) => PressesForEveryClip(clip, false);
            items.Add(ResetRow(PressesPiece, beside || (onStrip && MainIsPortrait)));
            items.Add(back);
            items.Add(save);
            // Saving for the clip's game: a game's place is a landscape one (OverlayChoices.Set), as the webcam's is.
            if (beside ? MainIsPortrait : !MainIsPortrait)
            {
                var own_words = new OverlayChoices(_recentSettings).GameOf(files[clip]);
                var game = GameForDefault(own_words);
                // Null or empty means no game to save for, so the item is left out.
                if (game != null && game.Length > 0)
                {
                    var choices = new MenuItem { Header = SaveForGameWords(game) };
                    choices.Click += (_, _) => PressesForEveryClip(clip, true);
                    items.Add(choices);
                }
            }
        }
        else if (new OverlayChoices(_recentSettings).GameOf(files[clip]) is { Length: > 0 } game)
        {
            // Forgetting the game's place brings back the default.
            if (Places.For(game) != null)
            { 
                var forget = new MenuItem { Header = Language.Of("Use the default position") };
                forget.Click += (_, _) => ForgetPressesPlace(game);
                items.Add(forget);
            }
        }
        if (!Reviewing)
        {
            items.Add(new Separator());
            items.AddRange(OverlayRows(webcam: false, onStrip));
        }
        // An empty list gives no menu rather than an empty one.
        return items.Count > 0 ? new ContextMenu { ItemsSource = items } : null;
    }

    /// <summary>
    /// Forgets the edit's own words and places of the presses row: the
    /// settings apply again.
    /// </summary>
    private void PressesBackToSettings()
    {
        // With nothing of the edit's own, the method returns early so no cut is remembered and
        // nothing is redrawn.
        if (_timeline.InputsOwn == null && !_timeline.HasInputsPlaces) return;
        _timeline.InputsOwn = null;
        _timeline.ForgetInputsPlaces();
        RememberCut();
        OverlaySettingsChanged();
        ShowTheInputs(_timeline.Position);
        ShowLayerBox();
    }

    /// <summary>
    /// Saves the edit's own look as the settings' presses overlay for every
    /// clip; its place goes, with <paramref name="forGame"/>, to the clip's
    /// game, else to the settings, forgetting the game's own place.
    /// </summary>
    private void PressesForEveryClip(int clip, bool forGame)
    {
        var files = OnThePage();
        if (_recentSettings == null || clip >= files.Count) return;

        var own_words = _timeline.InputsOwn is { } words ? OverlayChoices.ParseWords(words) : OwnToBegin(clip);
        var look = new OverlayChoices(_recentSettings, own_words);
        var changes = new OverlayChoices(_recentSettings);
        foreach (var key in OverlayChoices.LookKeys)
            changes.Set(key, own_words.GetValueOrDefault(key, ""));
        // Size comes from the merged choices, not from the raw words.
        changes.Set("size", look.Size);
        var game = GameForDefault(changes.GameOf(files[clip]));
        // An empty game name falls back to saving in the settings even when a game save was asked
        // for.
        if (forGame && game.Length > 0)
        {
            Places.Remember(game, new OverlayPlaces.Place(
                Math.Round(look.Left, 3), Math.Round(look.Bottom, 3), look.Pitch is { } pitch ? Math.Round(pitch, 4) : null));
            PlacesChanged?.Invoke();
        }
        else
        {
            changes.Set("left", look.Left.ToString("0.###", CultureInfo.InvariantCulture));
            changes.Set("bottom", look.Bottom.ToString("0.###", CultureInfo.InvariantCulture));
            // With no pitch, "0" is written in place of leaving the old value.
            changes.Set("pitch", look.Pitch is { } pitch ? pitch.ToString("0.####", CultureInfo.InvariantCulture) : "0");
            // Saving to the settings forgets the game's place, since that place would otherwise
            // still win for the game's clips.
            if (Places.Forget(game)) PlacesChanged?.Invoke();
        }
        _overlaySettings.Clear();
        ShowTheInputs(_timeline.Position);
        ShowLayerBox();
    }

    /// <summary>Deletes a game's place: the default place again.</summary>
    private void ForgetPressesPlace(string game)
    {
        // Nothing is refreshed when the game had no place to forget.
        if (!Places.Forget(game)) return;
        _overlaySettings.Clear();
        PlacesChanged?.Invoke();
        ShowTheInputs(_timeline.Position);
        ShowLayerBox();
    }
}
