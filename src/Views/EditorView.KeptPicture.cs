/*
 * Manages a still picture's edit history, kept outside the file, alongside the side panels and
 * some timing helpers for the editor. The saved history is cached per path by KeptNow. Unsaved
 * histories are written after a one-second pause in editing, and every write or forget to that
 * store goes through one chained task queue. When a picture has a kept original, opening it is
 * redirected to the original. TakeUpKept then replays the stored states into the undo and redo
 * stacks. Also covered: the match panel and playlist in the side slot, and mapping a time in a
 * joined recording to its clip and file seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Rendering;
using Avalonia.Styling;
using Avalonia.Threading;
using Garmeza.Gui;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;
namespace Garmeza.Gui.Views;

public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
{
    /// <summary>
    /// Play keeps the current _order when it already holds the file, ignoring case, so playing from
    /// the panel does not replace the list; otherwise the panel's own order becomes the play order.
    /// </summary>
    private PlayHands MatchFileHands() => new(
        (file, order) => Stepping(() =>
        {
            var path = file.Path;
            var playOrder = _order.Contains(file.Path, StringComparer.OrdinalIgnoreCase)
                ? (IReadOnlyList<string>)_order
                : order.Select(one => one.Path).ToList();
            Show(new Opening(path, playOrder));
        }),
        file => EditRequested?.Invoke(new(file.Path)),
        path => RevealRequested?.Invoke(path),
        _stars, _recentSettings,
        _listMenus?.BorrowedMenu,
        _listMenus is { } menus ? (file, order) => menus.MenuOn(file.Path, order.Select(one => one.Path).ToList()) : null,
        null, null);

    /// <summary>
    /// A panel still attached to a top level is released only once it leaves the visual tree. The
    /// handler removes itself first, so it runs once.
    /// </summary>
    private static void LetGoOfPanel(Control? old)
    {
        if (old == null) return;
        if (TopLevel.GetTopLevel(old) == null) { Thumbnails.LetGo(old); return; }
        void Seen(object? _, VisualTreeAttachmentEventArgs __)
        {
            old.DetachedFromVisualTree -= Seen;
            Thumbnails.LetGo(old);
        }
        old.DetachedFromVisualTree += Seen;
    }

    /// <summary>
    /// Cancels the token of the previous build so its pending loads stop, and releases the old
    /// panel's thumbnails before building a new one. Still pictures get no rounds.
    /// </summary>
    private Border BuildMatchPanel()
    {
        _headCancel?.Cancel();
        _headCancel = new CancellationTokenSource();
        LetGoOfPanel(_matchPanel);
        return MatchPanel.Build(_match, new MatchPanel.Choices(_seenBy, Perspective.KnowsEveryone(_allEvents), SeeAs, false, false, 2,
            OpenFile(), _headCancel.Token, _still ? null : MatchMoments.Rounds(_match, _allEvents), GoToRound, true, MatchFilesUnder));
    }

    private void GoToRound(double seconds)
    {
        // Backs off by the seekbar's event lead and clamps at zero, e.g. seconds 3 with a lead of
        // 5 seeks to 0. Outside review the time is mapped through the timeline's edit time.
        var at = Math.Max(0, seconds - _seekbar.EventLead);
        Seek(Reviewing ? at : _timeline.EditTimeAt(at));
        GoneToRoundForTest = at;
        Focus();
    }

    private double GoneToRoundForTest { get; set; }

    /// <summary>
    /// Describes the open recording from its size and thumbnail version. It returns null when the
    /// file is missing or reading its info throws.
    /// </summary>
    private SavedFile? OpenFile()
    {
        try
        {
            var info = new FileInfo(_path!);
            return info.Exists
                ? new SavedFile(_path!, "", FileKind.Recording, default, default, info.Length, Thumbnails.VersionOf(info), false)
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Chains work onto _unsavedWork, so writes and forgets run on the thread pool one after
    /// another in call order. A plain ContinueWith runs after the prior task however it ended, so
    /// one failure does not stop later work.
    /// </summary>
    private Task Unsaved(Action work) =>
        _unsavedWork = _unsavedWork.ContinueWith(_ => work(), TaskScheduler.Default);

    /// <summary>
    /// An empty _keptFor marks the cache stale, and any other path forces PictureEdits.Find again.
    /// Returns null for non-still or fileless views.
    /// </summary>
    private KeptPictureEdit? KeptNow()
    {
        if (!_still || !HasFile) return null;
        if (!string.Equals(_keptFor, _path, StringComparison.Ordinal))
        {
            _keptFound = PictureEdits.Find(_path!);
            _keptFor = _path;
        }
        return _keptFound;
    }

    private void LookForKeptPicture(string path)
    {
        // Clears the cache, then loads in the background. The result is stored only if the same
        // path is still open and nothing has refilled the cache meanwhile, i.e. _keptFor is still
        // empty.
        _keptFor = "";
        Task.Run(() => PictureEdits.Find(path)).ContinueWith(task =>
            Dispatcher.UIThread.Post(() =>
            {
                if (task.IsCompletedSuccessfully && string.Equals(_path, path, StringComparison.Ordinal) && _keptFor!.Length == 0)
                    (_keptFound, _keptFor) = (task.Result, path);
            }), TaskScheduler.Default);
    }

    private bool ResumeOnOriginal()
    {
        // Returns false when already on an original. Otherwise an unsaved edit's original is
        // preferred when KeepsEdits, then the saved kept edit's original. True means the open was
        // redirected.
        if (_original != null || !HasFile) return false;
        var unsaved = KeepsEdits ? PictureEdits.FindUnsaved(_path!) : null;
        var original = unsaved != null ? unsaved.Original : KeptNow()?.Original;
        if (original == null) return false;
        OpenOnOriginal(original);
        return true;
    }

    private void OpenOnOriginal(string original)
    {
        OriginalsOpenedForTest++;
        // _editOnOpen is set after ShowAgain starts the open of the original.
        ShowAgain(_path!, original);
        _editOnOpen = true;
    }

    private void ReopenPicture()
    {
        var path = _path;
        // Deferred to the dispatcher, and dropped if by then another path is open, editing has
        // resumed or no original is shown. A null instead reopens the file itself.
        Dispatcher.UIThread.Post(() =>
        {
            if (string.Equals(_path, path, StringComparison.Ordinal) && !_editing && _original != null)
                ShowAgain(path!, null);
        });
    }

    private void ShowAgain(string path, string? instead, bool quiet = true)
    {
        // The test hook replaces the real open: it sets the original and clears the cache
        // directly.
        if (ShownAgainForTest is { } shown)
        {
            _original = instead;
            _keptFor = "";
            shown(instead!);
            return;
        }
        // These fields are left for Show to read for this open.
        _openInstead = instead;
        _quietOpen = quiet;
        Show(path);
    }

    public Action<string>? ShownAgainForTest { get; set; }

    /// <summary>
    /// Replays kept history into the editor; it needs a crop box. An unsaved edit is used only if
    /// its original matches the one now open. Otherwise the saved kept edit is used, but only when
    /// opened on an original.
    /// </summary>
    private void TakeUpKept()
    {
        _resumedUnsaved = false;
        var unsaved = KeepsEdits ? PictureEdits.FindUnsaved(_path!) : null;
        if (unsaved != null && unsaved.Original != _original) unsaved = null;
        if ((unsaved ?? (_original != null ? KeptNow() : null)) is not { } kept
            || _cropBox is not { } cropBox) return;
        var whole = (cropBox.Box, cropBox.Aspect);
        // Example: on a 4000×3000 picture a state with Turns 1 clips its crop to 3000×4000. A
        // default crop stays default.
        PictureEditState Fitted(PictureEditState one) => one with
        {
            // A crop is held inside the picture as it is now, turned as that state turns it.
            Crop = one.Crop == default ? default : one.Crop.Intersect(new PixelRect(one.Turns % 2 == 0 ? cropBox.Picture
                : new PixelSize(cropBox.Picture.Height, cropBox.Picture.Width))),
        };
        // KeepUnsavedLater returns early while _stepping, so restoring does not schedule an
        // unsaved write.
        _stepping = true;
        Restore(Fitted(kept.Now));
        _stepping = false;
        _undo.AddRange(kept.Back.Select(Fitted));
        _redo.AddRange(kept.Forward.Select(Fitted));
        // Marks a resumed unsaved edit so KeepUnsavedNow keeps writing it even when nothing
        // changed since opening.
        _resumedUnsaved = unsaved != null;
    }

    private void StepBackIfAsked()
    {
        // Consumes the flag set by StepBackSaved, so StepEdit(true) runs once per request.
        if (!_stepBackOnEdit) return;
        _stepBackOnEdit = false;
        StepEdit(true);
    }

    private bool StepBackSaved()
    {
        // Only applies when reviewing a still that has a saved history with at least one back
        // step. It enters editing with the step-back flag set.
        if (!_still || !Reviewing || _editing || !HasFile
            || KeptNow() is not { Back: { Count: > 0 } }) return false;
        _stepBackOnEdit = true;
        EnterEdit();
        return true;
    }

    private void KeepUnsavedLater()
    {
        // Debounce: each call restarts a one-second timer, so the write happens one second after
        // the last change. The timer is created once and stops itself on tick.
        if (!_editing || _stepping || !KeepsEdits || !HasFile) return;
        if (_unsavedTimer == null)
        {
            _unsavedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _unsavedTimer.Tick += (_, _) =>
            {
                _unsavedTimer.Stop();
                KeepUnsavedNow(false);
            };
        }
        _unsavedTimer.Stop();
        _unsavedTimer.Start();
    }

    private void KeepUnsavedNow(bool wait)
    {
        // Stops any pending debounce first so a timed write does not follow this one.
        _unsavedTimer?.Stop();
        if (!_editing || !KeepsEdits || !HasFile) return;
        var path = _path!;
        // With no change and no resumed edit, the stored unsaved record is forgotten rather than
        // written.
        if (!ChangedSinceOpened && !_resumedUnsaved)
        {
            Unsaved(() => PictureEdits.ForgetUnsaved(path));
            return;
        }
        // Undo and redo are copied with ToList before queueing. Kept reuses the saved edit's
        // timestamp when there is one, else the current UTC time.
        var edit = new KeptPictureEdit(Snapshot(), _undo.ToList(), _redo.ToList(), _original)
        {
            Kept = KeptNow()?.Kept ?? DateTime.UtcNow,
        };
        var writer = UnsavedWriteForTest ?? PictureEdits.WriteUnsaved;
        var writing = Unsaved(() => writer(path, edit));
        // When wait is true, blocks up to two seconds for the queued write; the call returns after
        // that even if unfinished.
        if (wait) writing.Wait(TimeSpan.FromSeconds(2));
    }

    public static Func<string, KeptPictureEdit, bool>? UnsavedWriteForTest { get; set; }

    private void LetGoOfEdit()
    {
        // Writes unsaved edits first. _closing makes LeftEdit skip forgetting them and reopening,
        // and finally resets it even if CancelEdit throws.
        if (_editing) KeepUnsavedNow(true);
        _closing = true;
        try
        {
            CancelEdit();
        }
        finally
        {
            _closing = false;
        }
    }

    private void LeftEdit()
    {
        _unsavedTimer?.Stop();
        _resumedUnsaved = false;
        _stepBackOnEdit = false;
        // On a normal leave the unsaved record is forgotten and an open original is swapped back
        // to the file.
        if (_closing) return;
        if (HasFile && KeepsEdits)
        {
            var path = _path!;
            Unsaved(() => PictureEdits.ForgetUnsaved(path));
        }
        if (_original != null) ReopenPicture();
    }

    private async Task<string?> KeepOriginalAsync(string path)
    {
        // Null when keeping is off. An existing current original is reused; otherwise the original
        // is kept in the background, given the saved edit.
        if (!PictureEdits.Keeping) return null;
        if (_original != null && File.Exists(_original)) return _original;
        var kept = KeptNow();
        return await Task.Run(() => PictureEdits.KeepOriginal(path, kept));
    }

    private bool WritesTheOriginal =>
        _original != null && Snapshot().Nothing(Shown()) && PictureSave.FormatOf(_original) == PictureSave.FormatOf(_path!);

    private static string? CopyOriginal(string original, string writing)
    {
        try
        {
            // Overwrites the target. Returns null on success or the error message for IO and
            // access errors; other exceptions propagate.
            File.Copy(original, writing, true);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return e.Message;
        }
    }

    private async Task KeepSavedAsync(string path, string? original, PictureEditState now,
        IReadOnlyList<PictureEditState> back, IReadOnlyList<PictureEditState> forward)
    {
        // The edit is read before the cache is cleared, so the next KeptNow re-reads the written
        // history.
        var kept = KeptNow();
        _keptFor = "";
        await Task.Run(() =>
        {
            // History is written only when an original is known. Kept keeps the old time if that
            // original is unchanged.
            if (original != null)
                PictureEdits.Write(path, new KeptPictureEdit(now, back, forward, original)
                {
                    Kept = kept?.Original == original ? kept!.Kept : DateTime.UtcNow,
                });
        });
        // Forgetting goes through the queue and is awaited, so it follows any earlier unsaved
        // write.
        await Unsaved(() => PictureEdits.ForgetUnsaved(path));
    }

    private bool CanRevertPicture() =>
        _still && HasFile && !_editing && KeptNow() is { } kept && !kept.Now.Nothing(default);

    private async Task RevertPictureAsync()
    {
        // _saving blocks a second revert while one runs.
        if (!CanRevertPicture() || _saving) return;
        var path = _path!;
        _saving = true;
        Suspend();
        var trouble = await Task.Run(() => PictureEdits.Revert(path));
        _saving = false;
        // If another picture was opened during the revert, the view is left alone.
        if (!string.Equals(_path, path, StringComparison.Ordinal)) return;
        _keptFor = "";
        if (trouble != null)
        {
            Trouble(trouble, true);
            Resume();
            return;
        }
        Exported?.Invoke(path);
        ShowAgain(path, null);
    }

    private void CopyEdits()
    {
        if (!_editing) return;
        // Keeps the pixel size with the snapshot so a paste can tell whether geometry still fits.
        _copiedEdits = (Snapshot(), _editSize);
        ShowPasteRow();
    }

    /// <summary>Offers the paste of copied edits only while editing with some copied.</summary>
    private void ShowPasteRow()
    {
        if (_pasteEditsItem != null) _pasteEditsItem.IsEnabled = _editing && _copiedEdits is not null;
    }

    private void PasteEdits()
    {
        // Crop, aspect and regions carry over only between pictures of the same edit size.
        // Otherwise the crop box is reset to the whole picture with its current aspect.
        if (!_editing || _copiedEdits is not { } copied || _cropBox == null) return;
        var now = Snapshot();
        var (edits, size) = copied;
        var sameSize = _editSize == size;
        var pasted = edits with
        {
            Crop = sameSize ? edits.Crop : default,
            Aspect = sameSize ? edits.Aspect : now.Aspect,
            Regions = sameSize ? edits.Regions : Array.Empty<PixelRect>(),
            Look = edits.Look.Copy(),
        };
        // Remember runs on the state before Restore changes it.
        _coalescing = "";
        Remember("");
        _stepping = true;
        Restore(pasted);
        if (!sameSize && _cropBox is { } box)
        {
            box.Use(new PixelRect(0, 0, box.Picture.Width, box.Picture.Height), box.Aspect);
            _cropLayer.InvalidateVisual();
        }
        _stepping = false;
        ShowReset();
        Summarise();
        Focus();
    }

    public int OriginalsOpenedForTest { get; private set; }

    public static bool PlaylistUp { get; set; }

    /// <summary>
    /// True only in review with a file, the playlist flag on, not filling and the look side hidden.
    /// </summary>
    private bool ListWanted => Reviewing && PlaylistUp && HasFile && !Filling && !_lookSide.IsVisible;

    private Button MakeListKey()
    {
        var key = TransportKey(Glyph("\uECA2", 20), "", 32);
        key.Click += (_, _) => TogglePlaylist();
        Washes(key);
        _listKey = key;
        // The Says callback refreshes the playlist and the key's tooltip.
        Says(() =>
        {
            _playlist?.Said();
            ShowListKey();
        });
        return key;
    }

    private void ShowListKey()
    {
        if (_listKey == null) return;
        ToolTip.SetTip(_listKey, Garmeza.Gui.Settings.Language.Of(PlaylistUp ? "Hide the playlist (P)" : "Show the playlist (P)"));
        LightPanelKeys();
    }

    private void LightPanelKeys()
    {
        // A key is lit only when its panel is the child of a visible slot in a visible side.
        var shown = _matchSide.IsVisible && _panelSlot.IsVisible ? _panelSlot.Child : null;
        LightKey(_listKey, "\uECA2", shown != null && ReferenceEquals(shown, _playlist?.View));
        LightKey(_matchKey, "\uED3F", shown != null && ReferenceEquals(shown, _matchPanel));
    }

    private static void Washes(Button key)
    {
        // The lit class gives an accent background. Hover and pressed states also style the
        // template's content presenter, so a lit key keeps the accent there too.
        key.Styles.Add(new Style(x => x.OfType<Button>().Class("lit")) { Setters = { new Setter(BackgroundProperty, new DynamicResourceExtension("AccentPickBrush")) } });
        foreach (var state in new[] { ":pointerover", ":pressed" })
            key.Styles.Add(new Style(x => x.OfType<Button>().Class("lit").Class(state)
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            { Setters = { new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("AccentPickHoverBrush")) } });
    }

    private void FlushSide()
    {
        if (_summarySide is not { } column) return;
        // Either panel in the visible slot, or the look side, pulls the column to the card edges.
        var open = _matchSide.IsVisible && _panelSlot.IsVisible && _matchPanel != null && ReferenceEquals(_panelSlot.Child, _matchPanel);
        var list = _matchSide.IsVisible && _panelSlot.IsVisible && _playlist != null && ReferenceEquals(_panelSlot.Child, _playlist.View);
        var margin = open || list || _lookSide.IsVisible
            ? new Thickness(0, -12, -12, -(8 + CardPadding.Bottom))
            : new Thickness();
        if (column.Margin != margin) column.Margin = margin;
        // Example: with the match panel open the column spans 4 rows and the look card width
        // becomes NaN, i.e. automatic; otherwise the width is 319.
        var span = Reviewing || open ? 4 : 1;
        if (Grid.GetRowSpan(column) != span) Grid.SetRowSpan(column, span);
        var width = open ? double.NaN : 319;
        if (_lookCard is { } card && !width.Equals(card.Width)) card.Width = width;
    }

    private void SwapInto(Control panel)
    {
        var visible = _panelSlot.IsVisible && _matchSide.IsVisible && _panelSlot.Child != null;
        _panelSlot.Child = panel;
        // Animates only when a panel was already showing in a visible slot.
        if (visible) Garmeza.Gui.Settings.Motion.Arrive(panel, 0, default, Garmeza.Gui.Settings.Motion.Quick);
    }

    private Playlist PlaylistNow()
    {
        // Built lazily. UsePlaylistMenus sets it back to null so the next build picks up the new
        // menus.
        if (_playlist == null)
        {
            var hands = new Playlist.Hands(
                path => Stepping(() => Show(new Opening(path, _order))),
                _listMenus?.BorrowedMenu,
                _listMenus is { } menus ? (path, listing) => menus.MenuOn(path, listing) : null,
                () => _recentSettings);
            _playlist = new(hands);
        }
        return _playlist;
    }

    private void UsePlaylistMenus(SettingsModel settings, FileActions actions)
    {
        if (!Reviewing) return;
        var menus = new LibraryView { IsVisible = false };
        menus.Use(actions with { Play = Show, Edit = opening => EditRequested?.Invoke(opening) });
        menus.ShowOnly(settings, ShowPlaylist, path => RevealRequested?.Invoke(path));
        _listMenus = menus;
        _body?.Children.Add(menus);
        _playlist = null;
    }

    private void ShowPlaylist()
    {
        if (!Reviewing) return;
        // Lists only files in _order that still exist and are not in _goingAway, marking the open
        // path.
        if (ListWanted || _playlist != null)
            PlaylistNow().Show(_order!.Where(one => !_goingAway.Contains(one) && File.Exists(one)).ToList(), HasFile ? _path! : "");
        ShowListKey();
    }

    private void TogglePlaylist()
    {
        if (!Reviewing || !HasFile) return;
        _sliding?.Invoke();
        var sideOpen = _matchSide.IsVisible && _panelSlot.IsVisible;
        // Hiding slides out first and clears the flag afterwards. Showing widens with a slide only
        // when the side was closed and the list became wanted.
        if (ListWanted)
        {
            Slide(false, () =>
            {
                PlaylistUp = false;
                ShowMatchSide();
            });
        }
        else
        {
            PlaylistUp = true;
            MatchPutAway = true;
            ShowPlaylist();
            if (sideOpen || !ListWanted)
            {
                ShowMatchSide();
            }
            else
            {
                _widenSliding = SlidesNow;
                WindowFollows = null;
                ShowMatchSide();
                _widenSliding = false;
                Slide(true, null);
            }
        }
        ShowListKey();
        Focus();
    }


    public static bool LetOldGamePlacesGo(SettingsModel model)
    {
        if (!OverlayOrder.GamePlacesSwitchedOff(model)) return false;
        var forgot = false;
        // ToList takes a copy before Forget runs during the loop. The result is true if any game
        // was forgotten, and only then is PlacesChanged raised.
        foreach (var game in Places.Games.ToList())
            forgot |= Places.Forget(game);
        foreach (var game in WebcamGames.Games.ToList())
            forgot |= WebcamGames.Forget(game);
        model.Set("overlays.place_per_game", "true");
        if (forgot) PlacesChanged?.Invoke();
        return forgot;
    }

    private string? OwnPresses => Reviewing ? null : _timeline.InputsOwn;

    private bool ShownHere => Reviewing ? InputsShown : _timeline.InputsShownNow;

    private bool PressesShownAnywhere =>
        Reviewing ? InputsShown : _timeline.InputsShownOn(false) || _timeline.InputsShownOn(true);

    /// <summary>
    /// Returns the last clip whose start is at or before source, with 0.0005 s slack; negative
    /// starts are skipped. Example: Starts [0, 10, -1, 25] with source 9.9996 gives 1, and source
    /// 30 gives 3.
    /// </summary>
    private int ClipOfSource(double source)
    {
        if (_together is not { } together || !IsTheJoin(_path) || double.IsNaN(source)) return 0;
        var clip = 0;
        for (var i = 0; i < together.Starts.Length; i++)
            if (together.Starts[i] >= 0 && source + 0.0005 >= together.Starts[i]) clip = i;
        return clip;
    }

    private double FileSecondsOf(int clip, double source)
    {
        // Example: Starts[1] = 10 and Froms[1] = 2 turn source 13 into 5 seconds in clip 1's file.
        // Out-of-range clips return source unchanged.
        if (_together is not { } together || !IsTheJoin(_path) || clip < 0 || clip >= together.Starts.Length) return source;
        return source - together.Starts[clip] + together.Froms[clip];
    }

    private int ClipAt(double at)
    {
        if (_together == null || !IsTheJoin(_path)) return 0;
        // When nothing is pressed at that time, i.e. Item1 is negative, it falls back to clip 0.
        var pressed = _timeline.PressedAt(at);
        return pressed.Item1 >= 0 ? ClipOfSource(pressed.Item3) : 0;
    }

    /// <summary>
    /// Review always shows presses. Editing shows them only where inputs are on and something is
    /// pressed.
    /// </summary>
    private bool PressesShowAt(double at) =>
        Reviewing || _timeline.InputsAt(at) && _timeline.PressedAt(at).Item1 >= 0;
}
