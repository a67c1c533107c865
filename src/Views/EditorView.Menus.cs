/*
 * Builds the editor's three context menus and the handlers their rows call: a file menu, a piece
 * menu for the timeline, and a track menu. Each menu is built on first request, cached in a field
 * and then reused. Each one's Opening handler reworks which rows show or are enabled, and cancels
 * the opening when no file is loaded, while editing, or, for the piece and track menus, on a still
 * or before the clip info is known. Piece actions act at MenuAt, which falls back to the playhead
 * whenever _menuAt is NaN. Successful edits end with Seek, Summarise and RememberCut, in that
 * order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views
{
    /// <summary>
    /// The editor for a recorded clip or a still picture.
    /// </summary>
    public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
    {
        /// <summary>
        /// Puts the current file's path on the clipboard as text. It does nothing when no file is
        /// loaded or the control has no top level with a clipboard, and any exception from the
        /// clipboard is caught and dropped without a notice.
        /// </summary>
        async Task CopyPathAsync()
        {
            if (!HasFile)
            {
                return;
            }
            try
            {
                // GetTopLevel yields null for a control not attached to a window, so the pattern
                // fails and nothing is copied.
                if (TopLevel.GetTopLevel(this)?.Clipboard is { } clip)
                {
                    await clip.SetTextAsync(_path!);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>The familiar route: Windows' own viewer or player for this file.</summary>
        void OpenWithWindows()
        {
            if (!HasFile)
            {
                return;
            }
            try
            {
                // UseShellExecute makes the shell open the path with the app associated with its
                // file type, rather than starting the path as a program.
                Process.Start(new ProcessStartInfo(_path!) { UseShellExecute = true });
            }
            catch (Exception)
            {
                // The path is copied into a local so the notice title and its "Show in folder"
                // action keep the path that failed, even if _path changes before the action is
                // clicked.
                string? path = _path;
                // With no handler on Notice, the failure passes silently.
                Notice?.Invoke(new Notice
                {
                    Title = string.Format(CultureInfo.CurrentCulture,
                        Language.Of("Windows could not open {0}."),
                        Path.GetFileName(path!)),
                    Tone = NoticeTone.Problem,
                    Actions = new[] { new NoticeAction(
                        Language.Of("Show in folder"),
                        () => Chrome.ShowInExplorer(path!)) }
                });
            }
        }

        /// <summary>
        /// Built once and cached in _fileMenu, so the click handlers are attached only once. Rows
        /// whose visibility depends on the file are also kept in fields (_copySdrItem, _starItem,
        /// _revertItem, _saidItem, _saidGap, _copyImageItem, _clipOnlyItems, _tracksGap) for
        /// ReadyFileMenu to set on every opening.
        /// </summary>
        ContextMenu FileMenu()
        {
            if (_fileMenu != null)
            {
                return _fileMenu;
            }

            MenuItem open = new();
            Says(() => open.Header = Language.Of("Open with Windows"));
            open.Click += (_, _) => OpenWithWindows();

            MenuItem show = new();
            Says(() => show.Header = Language.Of("Show in folder"));
            show.Click += (_, _) => Chrome.ShowInExplorer(_path!);

            // Both this row and copyImage show Ctrl+C; ReadyFileMenu shows copyImage only for a
            // still and this row only for a clip, so one gesture labels one visible row at a time.
            MenuItem copyFile = new() { InputGesture = new KeyGesture(Key.C, KeyModifiers.Control) };
            Says(() => copyFile.Header = Language.Of("Copy"));
            copyFile.Click += (_, _) => CopyFileAsync();

            MenuItem copyFrame = new() { InputGesture = new KeyGesture(Key.S, KeyModifiers.Shift) };
            Says(() => copyFrame.Header = Language.Of("Copy this frame"));
            copyFrame.Click += (_, _) => CopyFrameAsync();

            MenuItem copyImage = new() { InputGesture = new KeyGesture(Key.C, KeyModifiers.Control) };
            Says(() => copyImage.Header = Language.Of("Copy image"));
            copyImage.Click += (_, _) => CopyPictureAsync();

            MenuItem copySdr = new();
            Says(() => copySdr.Header = Language.Of("Copy as SDR"));
            copySdr.Click += (_, _) => CopyAsSdrAsync();
            // Kept so ReadyFileMenu can show it only for HDR media or a still whose SDR sibling is
            // known.
            _copySdrItem = copySdr;

            MenuItem copyPath = new() { InputGesture = new KeyGesture(Key.C, KeyModifiers.Control | KeyModifiers.Shift) };
            Says(() => copyPath.Header = Language.Of("Copy path"));
            copyPath.Click += (_, _) => CopyPathAsync();

            MenuItem star = new() { InputGesture = new KeyGesture(Key.D, KeyModifiers.Control) };
            // Unlike the other rows, no header lambda is given here; ShowFavoriteRow is handed to
            // Says below and is also called on each opening.
            star.Click += (_, _) => ToggleStar();
            _starItem = star;
            Says(ShowFavoriteRow);

            MenuItem rename = new() { InputGesture = new KeyGesture(Key.F2) };
            Says(() => rename.Header = Language.Of("Rename"));
            rename.Click += (_, _) => RenameThisFile();

            MenuItem revert = new();
            Says(() => revert.Header = Language.Of("Revert to original"));
            revert.Click += (_, _) => RevertPictureAsync();
            _revertItem = revert;

            MenuItem delete = new() { InputGesture = new KeyGesture(Key.Delete) };
            Says(() => delete.Header = Language.Of("Delete"));
            delete.Click += (_, _) => DeleteThisFile(permanent: false);

            MenuItem erase = new() { InputGesture = new KeyGesture(Key.Delete, KeyModifiers.Shift) };
            Says(() => erase.Header = Language.Of("Delete permanently"));
            erase.Click += (_, _) => DeleteThisFile(permanent: true);

            MenuItem shortcuts = new() { InputGesture = new KeyGesture(Key.OemQuestion) };
            Says(() => shortcuts.Header = Language.Of("Keyboard shortcuts"));
            shortcuts.Click += (_, _) => ShowShortcuts();

            // On top of the menu: shown only while the file has a caption line to edit.
            MenuItem caption = new();
            Says(() => caption.Header = Language.Of("Edit this caption"));
            caption.Click += (_, _) => EditSaidLine();
            _saidItem = caption;
            // The caption row and this separator are always shown or hidden together in
            // ReadyFileMenu.
            _saidGap = new Separator();

            _copyImageItem = copyImage;

            // Shown for clips only - a picture has no playhead, pieces or speed.
            Separator shortcutGap = new();
            // The separator before the shortcuts row is in the clip-only group, so a still doesn't
            // end the menu with a stray gap after "Delete permanently".
            _clipOnlyItems = new Control[] { copyFile, copyFrame, shortcutGap, shortcuts };

            // The row that puts tracks back; its gap is hidden until one came off.
            MenuItem restoreTracks = MakeTracksItem();
            // Starts hidden; ReadyFileMenu sets it from TracksWanted on each opening.
            _tracksGap = new Separator { IsVisible = false };

            ContextMenu menu = new()
            {
                ItemsSource = new List<Control>
                {
                    caption, _saidGap, restoreTracks, _tracksGap,
                    open, show, copyFile, copyFrame, copyImage, copySdr, copyPath, new Separator(),
                    rename, star, revert, new Separator(),
                    delete, erase, shortcutGap, shortcuts
                }
            };
            // Cancelling the opening keeps the menu from appearing at all when ReadyFileMenu
            // refuses.
            menu.Opening += (_, e) =>
            {
                if (!ReadyFileMenu())
                {
                    e.Cancel = true;
                }
            };
            _fileMenu = menu;
            return menu;
        }

        /// <summary>
        /// Shows the "Copy as SDR" row once SdrCopy.Reading finishes with true. The result is
        /// dropped if the editor moved to another file while the read was pending (paths compared
        /// case-insensitively) or has started editing.
        /// </summary>
        async void ShowSdrRowLater(string path, MenuItem row)
        {
            if (await SdrCopy.Reading(path) && string.Equals(_path, path, StringComparison.OrdinalIgnoreCase)
                && !_editing)
            {
                row.IsVisible = true;
            }
        }

        /// <summary>
        /// Returns false to cancel the opening. Because the menu is reused, every row that depends
        /// on the file is set here on each opening rather than once when it is built.
        /// </summary>
        bool ReadyFileMenu()
        {
            if (!HasFile || _editing)
            {
                return false;
            }
            if (_copyImageItem != null)
            {
                _copyImageItem.IsVisible = _still;    // the still's own copier
            }
            foreach (Control one in _clipOnlyItems ?? Array.Empty<Control>())
            {
                one.IsVisible = !_still;
            }
            if (_copySdrItem != null)
            {
                // Settled without the file read when the sibling SDR is known already.
                bool? when = _still ? SdrCopy.Known(_path!) : false;
                _copySdrItem.IsVisible = _info?.Hdr == true || when == true;
                // Only an unknown still that isn't already shown as HDR starts the background
                // read. For example, a non-HDR still with an unknown sibling opens with the row
                // hidden, and the row appears if Reading later returns true.
                if (when == null && _info?.Hdr != true)
                {
                    ShowSdrRowLater(_path!, _copySdrItem);
                }
            }
            ShowFavoriteRow();
            if (_revertItem != null)
            {
                _revertItem.IsVisible = CanRevertPicture();
            }
            // The caption row only for a file that actually has a line on it.
            bool said = SaidNow() is { } now && SaidEditable(now.Item1);
            if (_saidItem != null && _saidGap != null)
            {
                // A chained assignment, so the row and its separator always share one visibility.
                _saidItem.IsVisible = _saidGap.IsVisible = said;
            }
            // Put back whatever this file has had taken off it.
            ReadyTracksItem();
            if (_tracksGap != null)
            {
                _tracksGap.IsVisible = TracksWanted;
            }
            return true;
        }

        /// <summary>
        /// Built once and cached; its rows act at MenuAt, the spot where the menu was opened.
        /// Visibility and enabled state are left to _readyPieceMenu on each opening.
        /// </summary>
        ContextMenu PieceMenu()
        {
            if (_pieceMenu != null)
            {
                return _pieceMenu;
            }

            MenuItem split = new() { InputGesture = new KeyGesture(Key.S) };
            Says(() => split.Header = Language.Of("Split here"));
            split.Click += (_, _) => SplitAt(MenuAt);

            MenuItem trimStart = new() { InputGesture = new KeyGesture(Key.I) };
            Says(() => trimStart.Header = Language.Of("Trim start here"));
            trimStart.Click += (_, _) => SetStartAt(MenuAt);

            MenuItem trimEnd = new() { InputGesture = new KeyGesture(Key.O) };
            Says(() => trimEnd.Header = Language.Of("Trim end here"));
            trimEnd.Click += (_, _) => SetEndAt(MenuAt);

            MenuItem text = new() { InputGesture = new KeyGesture(Key.T) };
            Says(() => text.Header = Language.Of("Add text here"));
            text.Click += (_, _) => AddText(MenuAt);

            MenuItem draw = new() { InputGesture = new KeyGesture(Key.D) };
            Says(() => draw.Header = Language.Of("Draw here"));
            // Passes -1 as the first argument with the menu position, unlike the caption row,
            // which passes the selected layer and null.
            draw.Click += (_, _) => PickUpInk(-1, MenuAt);

            MenuItem cut = new() { InputGesture = new KeyGesture(Key.Delete) };
            Says(() => cut.Header = Language.Of("Delete this piece"));
            cut.Click += (_, _) => CutOrPutBack();

            MenuItem fade = new() { InputGesture = new KeyGesture(Key.T, KeyModifiers.Control) };
            Says(() => fade.Header = Language.Of("Fade"));
            // On a track of its own, fading toggles the layer's fades; on the main track, the fade
            // where the menu was opened.
            fade.Click += (_, _) =>
            {
                if (!_timeline.ActiveIsMain)
                {
                    ToggleLayerFades();
                    return;
                }
                ToggleFadeAt(MenuAt);
            };

            MenuItem detach = new() { InputGesture = new KeyGesture(Key.S, KeyModifiers.Shift | KeyModifiers.Control) };
            Says(() => detach.Header = Language.Of("Detach audio"));
            detach.Click += (_, _) => DetachAudio();

            MenuItem speed = new();
            Says(() => speed.Header = Language.Of("Speed"));
            // The presets, as the Speed submenu's rows; each keeps the value it was made with.
            List<MenuItem> speeds = PieceSpeeds.Select(one =>
            {
                // As radio rows, only the checked state set on opening marks the current speed.
                MenuItem item = new() { Header = Timeline.SpeedText(one), Tag = one, ToggleType = MenuItemToggleType.Radio };
                item.Click += (_, _) => SetPieceSpeed(one);
                return item;
            }).ToList();
            speed.ItemsSource = speeds;

            MenuItem fit = new();
            Says(() => fit.Header = Language.Of("Fit to the player"));
            // Fit, fill and reset all go through SizePicked, which records a step only when the
            // timeline reports a change.
            fit.Click += (_, _) => SizePicked(Timeline.LayerSize.Fit);

            MenuItem fill = new();
            Says(() => fill.Header = Language.Of("Fill the player"));
            fill.Click += (_, _) => SizePicked(Timeline.LayerSize.Fill);

            MenuItem place = new();
            Says(() => place.Header = Language.Of("Reset position"));
            place.Click += (_, _) =>
            {
                // A picked text puts back its own place, and an ink is tried only when that fails;
                // either one that did is shown, said and remembered instead of resetting the size.
                if (_timeline.PickedText.HasValue && ResetTextPlace() || _timeline.PickedInk.HasValue && ResetInkPlace())
                {
                    // With && binding tighter than ||, the ink reset is tried only when no text is
                    // picked or its reset failed.
                    Seek(_timeline.Position);
                    Summarise();
                    RememberCut();
                    ShowLayerBox();
                    return;
                }
                // Reached when neither a text nor an ink place was put back, including when
                // neither is picked.
                SizePicked(Timeline.LayerSize.Reset);
            };

            MenuItem hide = new() { InputGesture = new KeyGesture(Key.B) };
            Says(() => hide.Header = Language.Of("Blur a part of the picture"));
            hide.Click += (_, _) => ToggleHiding();

            MenuItem showAll = new();
            Says(() => showAll.Header = Language.Of("Remove every blur"));
            showAll.Click += (_, _) => ShowEverything();

            MenuItem zoom = new() { InputGesture = new KeyGesture(Key.C, KeyModifiers.Shift) };
            Says(() => zoom.Header = Language.Of("Crop"));
            zoom.Click += (_, _) => ToggleFraming();

            MenuItem zoomOut = new();
            Says(() => zoomOut.Header = Language.Of("Remove the crop"));
            zoomOut.Click += (_, _) => ZoomBackOut();

            MenuItem words = new();
            Says(() => words.Header = Language.Of("Edit caption..."));
            // The same row edits an ink, then a text, then the caption, by what is picked.
            words.Click += (_, _) =>
            {
                if (_timeline.PickedInk.HasValue)
                {
                    // Re-opens the picked ink on the selected layer with no position, unlike the
                    // draw row, which starts at MenuAt.
                    PickUpInk(_timeline.SelectedLayer, null);
                    return;
                }
                if (_timeline.PickedText.HasValue)
                {
                    OpenText();
                    return;
                }
                EditCaption();
            };

            MenuItem backdrop = new() { ToggleType = MenuItemToggleType.CheckBox };
            Says(() => backdrop.Header = Language.Of("Blurred background"));
            backdrop.Click += (_, _) => ToggleBackdrop();

            MenuItem turnRight = new();
            Says(() => turnRight.Header = Language.Of("Rotate right (R)"));
            // The sign picks the direction: 1 turns right and -1 turns left.
            turnRight.Click += (_, _) => TurnPieces(1);

            MenuItem turnLeft = new();
            Says(() => turnLeft.Header = Language.Of("Rotate left (Shift+R)"));
            turnLeft.Click += (_, _) => TurnPieces(-1);

            MenuItem closer = new();
            Says(() => closer.Header = Language.Of("Zoom the strip to this piece"));
            closer.Click += (_, _) => ZoomOnThePiece();

            MenuItem all = new() { InputGesture = new KeyGesture(Key.D0, KeyModifiers.Control) };
            Says(() => all.Header = Language.Of("Fit the whole edit"));
            all.Click += (_, _) => _timeline.ShowWhole();

            MenuItem reset = new();
            Says(() => reset.Header = Language.Of("Reset"));
            reset.Click += (_, _) => ResetRange();
            (MenuItem restoreWebcam, MenuItem restoreInputs) = RestoreRows();
            MenuItem restoreSaid = SaidRestoreRow();
            Separator restoring = new();
            (MenuItem range, MenuItem rangeForm, Action rangeReady) = RangeRows();
            MenuItem makeSaid = SaidMakeRow();

            MenuItem look = new();
            look.ItemsSource = new List<Control>
            {
                fit, fill, place, backdrop, new Separator(),
                zoom, zoomOut, turnRight, turnLeft, new Separator(),
                hide, showAll
            };
            Says(() => look.Header = Language.Of("Picture"));

            ContextMenu menu = new()
            {
                ItemsSource = new List<Control>
                {
                    words,
                    split, trimStart, trimEnd, cut, new Separator(),
                    text, draw, new Separator(),
                    fade, speed, detach, look, new Separator(),
                    closer, all, new Separator(),
                    range, rangeForm, makeSaid, new Separator(),
                    reset, restoring, restoreWebcam, restoreInputs, restoreSaid
                }
            };
            // Kept as a field so the rule can be asked outside Opening as well: no menu before the
            // clip is known, nor on a still, which has no pieces.
            _readyPieceMenu = () =>
            {
                // Refusing here also cancels the opening through the Opening handler below.
                if (_info is null || _still)
                {
                    return false;
                }
                // Each restore row shows only while that kind of content has been deleted from the
                // timeline.
                restoreWebcam.IsVisible = _timeline.WebcamDeleted;
                restoreInputs.IsVisible = _timeline.InputsDeleted;
                restoreSaid.IsVisible = _timeline.CaptionsDeleted;
                // The separator shows only over a restore row that shows.
                restoring.IsVisible = restoreWebcam.IsVisible || restoreInputs.IsVisible || restoreSaid.IsVisible;
                // The rows that follow the piece in hand, read on its own track.
                _timeline.OnPicked(() =>
                {
                    // The piece under the menu, used for the speed, detach and backdrop rows
                    // below.
                    int inHand = PieceInHand();
                    double now = _timeline.SpeedAt(MenuAt);
                    foreach (MenuItem one in speeds)
                    {
                        // Compared with a 1e-9 tolerance rather than exact equality, so a speed of
                        // 1.5000000001 still ticks the 1.5 preset; a Tag that isn't a double never
                        // matches.
                        one.IsChecked = one.Tag is double value && Math.Abs(value - now) < 1e-9;
                    }
                    // Speed applies only to a video piece, and detaching only where the timeline
                    // says sound can come off.
                    speed.IsEnabled = _timeline.IsVideo(inHand);
                    detach.IsEnabled = _timeline.CanDetachSound(inHand);
                    backdrop.IsChecked = _timeline.IsBackdropped(inHand);
                    // The caption row shows for a picked ink or text, or when a caption is found
                    // at MenuAt; otherwise it would have nothing to edit.
                    words.IsVisible = _timeline.PickedInk.HasValue || _timeline.PickedText.HasValue || _timeline.SaidIdAt(MenuAt) is not null;
                    bool picture = _timeline.BlurPieceAt(MenuAt) is { } on;
                    // The Picture submenu is enabled only when a blurrable piece lies at MenuAt.
                    look.IsEnabled = picture;
                    // "Remove every blur" is enabled only when that piece already has at least one
                    // hidden area.
                    showAll.IsEnabled = _timeline.BlurPieceAt(MenuAt) is (var track, var index) && _timeline.HiddenOf(track, index).Count > 0;
                });
                // "Fit the whole edit" is greyed out while the strip already shows the whole edit.
                all.IsEnabled = !_timeline.Fitted;
                // On the main track the fade row says what it does to the fade nearest the menu.
                fade.Header = _timeline.ActiveIsMain ? FadeRowText() : Language.Of("Fade");
                rangeReady();
                ReadySaidMakeRow(makeSaid);
                // Reset stays offered while a range is set or there are steps to go back.
                reset.IsEnabled = !_timeline.Whole || _stepsBack.Count > 0;
                return true;
            };
            // The same rule that _readyPieceMenu keeps decides whether the menu opens.
            menu.Opening += (_, e) => e.Cancel = !_readyPieceMenu();
            // NaN marks that no menu is open.
            menu.Closed += (_, _) => _menuAt = double.NaN;
            _pieceMenu = menu;
            return menu;
        }

        /// <summary>
        /// Applies a size choice to the picked layer. Nothing is sought, summarised or remembered
        /// when the timeline reports no change; otherwise the player is sought again at the
        /// unchanged playhead, the summary is refreshed, the step is recorded and the layer box is
        /// redrawn.
        /// </summary>
        void SizePicked(Timeline.LayerSize size)
        {
            if (!_timeline.SizePicked(size))
            {
                return;
            }
            Seek(_timeline.Position);
            Summarise();
            RememberCut();
            ShowLayerBox();
        }

        /// <summary>
        /// Built once and cached; rows act on _menuTrack, the track the menu was opened on. For
        /// track 2, "above" passes 3 to AddTrack and "below" passes 2.
        /// </summary>
        ContextMenu TrackMenu()
        {
            if (_trackMenu != null)
            {
                return _trackMenu;
            }

            MenuItem above = new();
            Says(() => above.Header = Language.Of("Add a track above"));
            above.Click += (_, _) => _timeline.AddTrack(_menuTrack + 1);

            MenuItem below = new();
            Says(() => below.Header = Language.Of("Add a track below"));
            below.Click += (_, _) => _timeline.AddTrack(_menuTrack);

            MenuItem remove = new();
            Says(() => remove.Header = Language.Of("Remove this track"));
            remove.Click += (_, _) =>
            {
                // The player is sought again only when the track was actually removed.
                if (_timeline.RemoveTrack(_menuTrack))
                {
                    Seek(_timeline.Position);
                }
            };
            (MenuItem restoreWebcam, MenuItem restoreInputs) = RestoreRows();
            MenuItem restoreSaid = SaidRestoreRow();
            Separator restoring = new();

            ContextMenu menu = new()
            {
                ItemsSource = new Control[]
                {
                    above, below, new Separator(), remove,
                    restoring, restoreWebcam, restoreInputs, restoreSaid
                }
            };
            menu.Opening += (_, e) =>
            {
                if (_info == null || _still)
                {
                    e.Cancel = true;    // only a clip has tracks
                    return;
                }
                // Remove is greyed out for a track the timeline won't let go.
                remove.IsEnabled = _timeline.CanRemoveTrack(_menuTrack);
                restoreWebcam.IsVisible = _timeline.WebcamDeleted;
                restoreInputs.IsVisible = _timeline.InputsDeleted;
                restoreSaid.IsVisible = _timeline.CaptionsDeleted;
                restoring.IsVisible = restoreWebcam.IsVisible || restoreInputs.IsVisible
                    || restoreSaid.IsVisible;
            };
            // Back to the piece menu on the timeline once this one closes.
            menu.Closed += (_, _) => _timeline.ContextMenu = PieceMenu();
            // Cached so later calls reuse this menu and its handlers.
            _trackMenu = menu;
            return menu;
        }

        /// <summary>"Delete this piece" - the same strike, with the count when there are
        /// several.</summary>
        string DeleteRowText(string one)
        {
            // With 0 or 1 picked, the given text is returned as it is; with 3 picked,
            // Language.Count gets 3 and the text it returns is formatted with 3 in place of {0}.
            int count = _timeline.PickedCount;
            return count <= 1
                ? one
                : string.Format(CultureInfo.CurrentCulture,
                    Language.Count(count, "Delete this piece", "Delete the {0} picked"),
                    count);
        }

        /// <summary>
        /// Fade on picked layer clips - on if any is off, otherwise off - the long the
        /// shorter of them allows.
        /// </summary>
        void ToggleLayerFades()
        {
            int first = _timeline.SelectedLayer;
            // Does nothing when no layer is selected (a negative index) or the index is past the
            // end of the layer list.
            if (first < 0 || first >= _timeline.Layers.Count)
            {
                return;
            }
            IReadOnlyList<Timeline.LayerClip> layers = _timeline.Layers;
            // On or off is decided by the first selected layer alone, and any fade over 0.0005
            // counts as present; so when it has a fade, every picked layer loses its fades.
            bool on = layers[first].FadeIn > 0.0005 || layers[first].FadeOut > 0.0005;
            // Selected indices past the end of the list are skipped.
            foreach (int at in _timeline.SelectedLayers.Where(one => one < layers.Count))
            {
                // When turning fades on, each layer gets a quarter of its length, capped at 0.5: a
                // layer of length 1 gets 0.25, and one of length 4 or more gets 0.5. When turning
                // off, both fades become 0.
                double had = on ? 0 : Math.Min(0.5, layers[at].Length / 4);
                // Opacity is passed back unchanged; fade-in and fade-out get the same value.
                _timeline.SetLayerLook(at, layers[at].Opacity, had, had);
            }
            Seek(_timeline.Position);
            Summarise();
            RememberCut();
        }

        /// <summary>
        /// Where a context-menu action looks: the position the menu was opened at -
        /// the playhead when no click placed one.
        /// </summary>
        double MenuAt
        {
            get
            {
                // NaN is what the piece menu's Closed handler stores, so it means that no menu
                // position applies.
                if (double.IsNaN(_menuAt))
                {
                    return _timeline.Position;
                }
                return _menuAt;
            }
        }

        /// <summary>
        /// Splits the piece at the given time through OnPicked. Without clip info, on a still, or
        /// when OnPicked reports no split, nothing is summarised or remembered. Unlike the fade, it
        /// does not seek the player again.
        /// </summary>
        void SplitAt(double at)
        {
            if (_info == null || _still || !_timeline.OnPicked(() => _timeline.SplitAt(at)))
            {
                return;
            }

            Summarise();
            RememberCut();
        }

        /// <summary>
        /// Toggles the fade nearest the given time on the main track; only when OnPicked reports a
        /// change is the player sought again at the playhead, the summary refreshed and the step
        /// recorded.
        /// </summary>
        void ToggleFadeAt(double at)
        {
            if (_info == null || _still || !_timeline.OnPicked(() => _timeline.ToggleFadeNear(at)))
            {
                return;
            }

            Seek(_timeline.Position);
            Summarise();
            RememberCut();
        }
    }
}
