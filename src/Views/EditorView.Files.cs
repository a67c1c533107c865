using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Garmeza.Gui.Media;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>Picture editing for the clip that is playing: crop, save, copy, speed, set aside.</summary>
public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
{
    /// <summary>The crop boxes remembered for each picture size, as text.</summary>
    public string CropBoxes { get => _boxes.ToString(); set => _boxes = CropMemory.Parse(value); }
    /// <summary>A test's stand-in for writing a picture. Always <c>null</c> outside one.</summary>
    public static Func<string, StillFormat, PictureEditState, string?>? StillWriteForTest { get; set; }

    /// <summary>
    /// The edit, written as a picture of that kind.
    ///
    /// Returns <c>null</c> when the file is written, and the reason when it is not.
    /// </summary>
    private async Task<string?> WriteAsync(string path, StillFormat format)
    {
        // A test's writer replaces the real one only while a picture is open.
        if (StillWriteForTest is { } write && _still) { return write(path, format, Snapshot()); }
        var player = _player;
        if (player == null || !_still) { return Language.Of("There is no picture open."); }
        var crop = Cut;
        var picture = Shown();
        // The edit list is held for the whole write and released once the background encode has
        // finished.
        using var edits = player.Edits();
        var error = await Task.Run(() =>
            player.SaveStill(path, format, 92, crop, default, out string why, edits) ? null : why);
        // A crop is remembered for the picture's size only after it was written; an empty crop is
        // not a crop at all.
        if (error is null && crop.Width > 0 && crop.Height > 0) { _boxes.Remember(picture, crop); }
        return error;
    }

    /// <summary>Says a failure plainly, with a copyable message when it came from the machine.</summary>
    private void Trouble(string why, bool machine = true) => Notice?.Invoke(new Notice
    {
        Title = string.Format(CultureInfo.CurrentCulture,
            Language.Of("The picture could not be written: {0}"), machine ? Language.Of(why) : why),
        Tone = NoticeTone.Problem, Copyable = machine,
    });

    /// <summary>Takes a file away and does not mind if it has already gone.</summary>
    private static void Forget(string path)
    {
        try { File.Delete(path); }
        catch (Exception) { }
    }

    /// <summary>
    /// Writes the edit back over what was opened, or a copy beside it when the picture's
    /// own format cannot be written over.
    /// </summary>
    private async Task SaveOverAsync()
    {
        if (!_editing || !_still || _saving || !HasFile) { return; }
        var path = _path!;
        // A format that cannot be written back is saved as a copy beside it, which is what the
        // save tip promises.
        if (!SavesOver(path)) { await SaveCopyAsync(false); return; }

        var format = Kept(PictureSave.FormatOf(path));
        var writing = PictureSave.Free(Path.GetDirectoryName(path) ?? "",
            Path.GetFileNameWithoutExtension(path), "replacing", format, File.Exists);
        // Times are read before the file is replaced; afterwards they would be those of the new
        // write.
        var times = FileTimes.Of(path);

        // What the file is once written, and what undoing or redoing it should put back.
        PictureEditState now = Snapshot();
        // Undo and redo are copied now, before the save awaits, so what is recorded is the history
        // at the moment of saving.
        var back = _undo.ToList();
        var forward = _redo.ToList();
        // An edit that changes nothing drops its crop and aspect, so the state kept for undo is no
        // different from the picture untouched.
        if (now.Nothing(Shown())) { now = now with { Crop = default, Aspect = 0 }; }

        _saving = true;
        // The original is kept aside before it is written over, so the save can be undone.
        var original = await KeepOriginalAsync(path);
        // When a kept original exists and is what is wanted, it is copied as it is rather than
        // encoded again.
        var error = original is not null && WritesTheOriginal
            ? await Task.Run(() => CopyOriginal(original, writing))
            : await WriteAsync(writing, format);
        _saving = false;
        // A failed write leaves the half-written file behind otherwise, so it is taken away before
        // the failure is said.
        if (error is not null) { Forget(writing); Trouble(error); return; }
        // Playback lets go of the file before it is replaced, and is resumed if the move fails.
        Suspend();
        // The edit is written to a free name beside the picture first and only then moved over it,
        // so a failed write leaves the opened picture as it was.
        try { File.Move(writing, path, overwrite: true); }
        catch (Exception failure) { Forget(writing); Trouble(failure.Message); Resume(); return; }
        // The replaced picture keeps the times it had before the edit, read before anything was
        // written.
        times?.Stamp(path, KeptTimes.Both);

        // Recorded only now that the file on disk is the edit.
        await KeepSavedAsync(path, original, now, back, forward);

        // What was kept aside belongs to the file just replaced and is not carried into the next
        // edit.
        _original = null;
        LeaveEdit(false);
        Exported?.Invoke(path);
        ShowAgain(path, null, false);
    }

    /// <summary>Whether this picture's own format can be written back over itself.</summary>
    private static bool SavesOver(string path) =>
        PictureSave.WritesBack(path) && !SdrCopy.Known(path).GetValueOrDefault(SdrCopy.IsUltraHdr(path));


    /// <summary>
    /// What Ctrl+S will do right now — the button's own tip and name move with it,
    /// so nothing is labelled one way and done another.
    /// </summary>
    private string SaveTip() =>
        !_still || !HasFile || !_editing || SavesOver(_path!)
            ? Language.Of("Write the picture back over itself (Ctrl+S)")
            : Language.Of("Save a copy beside the picture (Ctrl+S)");

    /// <summary>
    /// Writes the edit as a picture of its own under an unused name — never over anything.
    /// <c>sdrOnly</c> writes an HDR picture as a plain PNG.
    /// </summary>
    private async Task SaveCopyAsync(bool sdrOnly)
    {
        if (!_editing || !_still || _saving || !HasFile) { return; }
        // Only an HDR picture has an SDR copy to make; anything else leaves the command doing
        // nothing.
        if (sdrOnly && _info is not { Hdr: true }) { return; }
        var format = sdrOnly ? StillFormat.Png : Kept(PictureSave.FormatOf(_path!));
        await KeepAsync(PictureSave.Beside(_path!, format, File.Exists), format, open: true);
    }
    /// <summary>Puts the edit somewhere the user picks.</summary>
    private async Task SaveElsewhereAsync()
    {
        if (!_editing || !_still || _saving || !HasFile) { return; }
        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (provider is null) { return; }
        IStorageFolder? beside = null;
        try { beside = await provider.TryGetFolderFromPathAsync(Path.GetDirectoryName(_path!) ?? ""); }
        // Without a folder to start from the dialog still opens.
        catch (Exception) { }
        // Only the formats the edit can actually be written as.
        var kinds = new List<FilePickerFileType>
        {
            PickerType(StillFormat.Png), PickerType(StillFormat.Jpeg),
        };
        var startAs = PictureSave.FormatOf(_path!);
        // JPEG XR is offered only when the picture already is one, so it is never suggested for
        // anything else.
        if (startAs == StillFormat.JpegXr) { kinds.Add(PickerType(StillFormat.JpegXr)); }

        var picked = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Language.Of("Save the picture as"),
            SuggestedStartLocation = beside,
            SuggestedFileName = Path.GetFileNameWithoutExtension(_path!) + " (edited)",
            DefaultExtension = PictureSave.Extension(startAs),
            ShowOverwritePrompt = true,
            FileTypeChoices = kinds,
        });
        // A cancelled dialog, or a place with no local path, saves nothing.
        if (picked?.TryGetLocalPath() is not { Length: > 0 } path) { return; }

        await SaveAsAsync(path);
    }

    /// <summary>Writes a chosen file, or, from the dialog, the file there already is.</summary>
    private Task SaveAsAsync(string picked)
    {
        // Picking the file that is open goes through the replace-in-place route, so the original
        // is kept and the save can be undone.
        return ExportCard.SameFile(_path!, picked)
            // Back over the same file it was.
            ? SaveOverAsync()
            : KeepAsync(picked, Kept(PictureSave.FormatOf(picked)), open: true);
    }

    /// <summary>Hands the edited picture to the system clipboard, without keeping a copy in the Library.</summary>
    private async Task SaveToClipboardAsync()
    {
        if (!_editing || !_still || _saving || !HasFile) { return; }
        try { Directory.CreateDirectory(ExportCard.TemporaryFolder); }
        catch (Exception failure) { Trouble(failure.Message); return; }
        // An HDR picture is copied as PNG.
        var asFormat = _info is { Hdr: true } ? StillFormat.Png : PictureSave.FormatOf(_path!);
        var target = PictureSave.Free(ExportCard.TemporaryFolder,
            Path.GetFileNameWithoutExtension(_path!), "shared", asFormat, File.Exists);
        var times = FileTimes.Of(_path!);
        _saving = true;
        string? error = await WriteAsync(target, asFormat);
        _saving = false;
        if (error is not null) { Trouble(error); return; }
        // The shared copy keeps only the picture's write time.
        times?.Stamp(target, KeptTimes.Written);
        var copied = await ExportCard.CopyAsync(TopLevel.GetTopLevel(this), target);
        LeaveEdit(true);
        SayCopied(copied);
    }

    /// <summary>Answers a copy being asked for — with a notice either way, because a keystroke that did nothing left its user unsure it heard.</summary>
    private void SayCopied(bool copied) => Notice?.Invoke(new Notice
    {
        Title = copied ? Language.Of("Copied") : Language.Of("The clipboard could not take it."),
        Tone = copied ? NoticeTone.Done : NoticeTone.Problem,
    });

    /// <summary>
    /// Prepares the edit as a JPEG made to stay under Discord's size limit and hands it to
    /// the clipboard so it pastes anywhere.
    ///
    /// It is a copy, not the library's save, for the reason <see cref="SaveToClipboardAsync"/>
    /// gives.
    /// </summary>
    private async Task SaveForDiscordAsync()
    {
        if (!_editing || !_still || _saving || !HasFile) { return; }
        var player = _player;
        if (player is null) { return; }
        try { Directory.CreateDirectory(ExportCard.TemporaryFolder); }
        catch (Exception failure) { Trouble(failure.Message); return; }
        var target = PictureSave.Free(ExportCard.TemporaryFolder,
            Path.GetFileNameWithoutExtension(_path!), "shared", StillFormat.Jpeg, File.Exists);
        var crop = Cut;
        var picture = Shown();
        // The size the fit aims at is the crop's when there is one, otherwise the whole picture's.
        var whole = crop.Width > 0 && crop.Height > 0 ? new PixelSize(crop.Width, crop.Height) : picture;
        var times = FileTimes.Of(_path!);
        _saving = true;
        using var edits = player.Edits();
        // Off the edit thread for the whole of it: the fit is a chain of encodes.
        PictureSave.SharePlan? plan = await Task.Run(() => PictureSave.Discord(target, quality =>
            player.SaveStill(target, StillFormat.Jpeg, quality, crop, whole, out _, edits)));
        _saving = false;
        if (plan is null)
        {
            // The last attempt that did not fit is taken away rather than left on disk.
            Forget(target);
            // This reason is written by the editor, not the machine, so it is not offered to copy.
            Trouble(Language.Of("it would not come down under the size Discord takes"), machine: false);
            return;
        }
        if (crop.Width > 0 && crop.Height > 0) { _boxes.Remember(picture, crop); }
        times?.Stamp(target, KeptTimes.Written);
        var copied = await ExportCard.CopyAsync(TopLevel.GetTopLevel(this), target);
        LeaveEdit(true);
        // A failed clipboard still leaves the editor, since the copy was made.
        if (!copied) { SayCopied(false); return; }

        var detail = string.Format(CultureInfo.CurrentCulture, Language.Of("Copied for Discord ({0})"),
            PictureSave.Megabytes(Weigh(target)));
        Notice?.Invoke(new Notice { Title = detail });
    }

    /// <summary>How many bytes a file holds, or the largest number there is if it would not say.</summary>
    private static long Weigh(string path)
    {
        // Any failure to read the size counts as too large rather than empty.
        try { return new FileInfo(path).Length; }
        catch (Exception) { return long.MaxValue; }
    }

    /// <summary>
    /// The format a picture of <paramref name="format"/> is kept as: an HDR picture's format
    /// goes through <c>PictureSave.Keeping</c>, anything else stays as it is.
    /// </summary>
    private StillFormat Kept(StillFormat format) =>
        _info is { Hdr: true } ? PictureSave.Keeping(format) : format;

    /// <summary>Writes the edit to <paramref name="target"/> and continues the session on what was written.</summary>
    private async Task KeepAsync(string target, StillFormat format, bool open)
    {
        // Which times are kept is decided from the source before the write, while the target may
        // not exist yet.
        var keep = ExportCard.TimesKept(_path!, false, target);
        var times = FileTimes.Of(_path!);
        _saving = true;
        var error = await WriteAsync(target, format);
        _saving = false;
        if (error is not null) { Trouble(error); return; }
        times?.Stamp(target, keep);
        if (open) { _original = null; }
        LeaveEdit(!open);
        Exported?.Invoke(target);

        // Only a copy that is opened becomes what the editor shows.
        if (!open) { return; }
        // An opened copy stands alone, so the clip order it came from is let go of.
        SetOrder(Array.Empty<string>());
        Show(target);
    }

    /// <summary>How many times Save a frame has been asked for, so a test can see the guard that protects the frame.</summary>
    public int FrameSavesForTest { get; private set; }

    /// <summary>Writes the frame the viewer is looking at as a picture in its own right.</summary>
    private async Task SaveFrameAsync()
    {
        if (!Reviewing || _still || !HasFile) { return; }
        // Counted before the guards, so a test sees what was asked for.
        FrameSavesForTest++;
        // Only one frame is written at a time; a second request while one is running is dropped.
        if (_savingFrame || _player is not { } player) { return; }

        var kind = PictureSave.FromSetting(_recentSettings?.Value("screenshot.format"));
        // An HDR frame keeps its range only when the screenshot setting asks for it.
        var format = _info is { Hdr: true } && _recentSettings?.Value("screenshot.hdr") == "true"
            ? PictureSave.Keeping(kind) : kind;
        var dir = FrameFolder(_recentSettings, _path!);
        // The frame on screen is preferred over the playing position, which may have moved ahead
        // of it.
        var moment = FrameMoment(_path!, player.Duration, player.Shown >= 0 ? player.Shown : player.Time);
        string target;
        try
        {
            Directory.CreateDirectory(dir);
            target = FileKinds.FreePath(dir, Expand(
                    FileKinds.PatternFor(_recentSettings, FileKind.Screenshot),
                    moment?.ToLocalTime() ?? DateTime.Now, FrameGame(_recentSettings, _path!)),
                PictureSave.Extension(format), File.Exists);
        }
        catch (Exception failure) { Trouble(failure.Message); return; }

        _savingFrame = true;
        var error = await Task.Run(() =>
            player.SaveFrame(target, format, 92, out string why) ? null : why);
        _savingFrame = false;
        // A file with the right name and nothing in it is worse than none at all.
        if (error is not null) { Forget(target); Trouble(error); return; }
        // The frame is stamped with the moment it was seen, not the moment it was saved.
        if (moment is { } made) { new FileTimes(made, made, -1).Stamp(target, KeptTimes.Both); }
        Exported?.Invoke(target);
        var settings = _recentSettings;
        // A monitor recording has no game worth saying.
        var saidGame = settings is null ? ""
            : OverlayPlaces.GameOf(_path!, FileKinds.All.Select(kind => FileKinds.FolderFor(settings, kind)));
        Notice?.Invoke(new Notice
        {
            Title = Language.Of("Screenshot saved"),
            Detail = saidGame.Length > 0 && saidGame != "Monitor" ? saidGame : null,
            Actions = new[]
            {
                new NoticeAction(Language.Of("Open"), () => PlayRequested?.Invoke(target),
                    true, true),
                new NoticeAction(Language.Of("Show in Library"), () => RevealRequested?.Invoke(target),
                    true, true),
            }
        });
    }

    /// <summary>
    /// Copies the frame the viewer is looking at, as a picture, without keeping a copy in
    /// the Library — the same device as <see cref="SaveToClipboardAsync"/>, because a thing
    /// nobody chose to keep must not turn up in the Library as though somebody had.
    /// </summary>
    private async Task CopyFrameAsync()
    {
        if (!Reviewing || _still || !HasFile) { return; }
        // Counted before the guards, so a test sees what was asked for.
        FrameCopiesForTest++;
        if (_savingFrame || _player is not { } player) { return; }

        var moment = FrameMoment(_path!, player.Duration, player.Shown >= 0 ? player.Shown : player.Time);
        string target;

        try
        {
            Directory.CreateDirectory(ExportCard.TemporaryFolder);
            target = FileKinds.FreePath(ExportCard.TemporaryFolder,
                Expand(FileKinds.PatternFor(_recentSettings, FileKind.Screenshot),
                    moment?.ToLocalTime() ?? DateTime.Now, FrameGame(_recentSettings, _path!)),
                PictureSave.Extension(StillFormat.Png), File.Exists);
        }
        catch (Exception failure) { Trouble(failure.Message); return; }

        _savingFrame = true;
        var error = await Task.Run(() =>
            player.SaveFrame(target, StillFormat.Png, 92, out string why) ? null : why);
        _savingFrame = false;
        if (error is not null) { Forget(target); Trouble(error); return; }
        // A frame copy is written to the temporary folder only, so it never turns up in the
        // Library.
        SayCopied(await ExportCard.CopyAsync(TopLevel.GetTopLevel(this), target));
    }

    /// <summary>How many times Copy a frame has been asked for, for the same reason <see cref="FrameSavesForTest"/> exists.</summary>
    public int FrameCopiesForTest { get; private set; }

    /// <summary>
    /// The game a clip belongs to, by the folder it sits in, or empty when it has none or
    /// is a monitor recording.
    /// </summary>
    public static string FrameGame(SettingsModel? settings, string clip)
    {
        if (settings is null) { return ""; }
        var inside = OverlayPlaces.GameOf(clip, FileKinds.All.Select(kind => FileKinds.FolderFor(settings, kind)));
        // Monitor recordings go straight into the screenshots folder rather than a folder of their
        // own.
        return inside.Equals("Monitor", StringComparison.OrdinalIgnoreCase) ? "" : inside;
    }

    /// <summary>
    /// The folder a frame is kept in: the screenshots folder, or the game's own folder inside
    /// it when the clip belongs to one.
    /// </summary>
    public static string FrameFolder(SettingsModel? settings, string clip)
    {
        // Without settings the default screenshot folder is used and no game folder is added.
        if (settings is null) { return FileKinds.DefaultFolder(FileKind.Screenshot); }
        var editNow = FileKinds.FolderFor(settings, FileKind.Screenshot);
        var inside = OverlayPlaces.GameOf(clip, FileKinds.All.Select(kind => FileKinds.FolderFor(settings, kind)));
        return inside.Length > 0 ? Path.Combine(editNow, inside) : editNow;
    }

    /// <summary>
    /// A frame's moment: the time the clip was last written, less what was still to play
    /// after the frame.
    /// </summary>
    public static DateTime? FrameMoment(string clip, double duration, double at)
    {
        // Without times for the clip there is no moment, and the caller falls back to the present.
        if (FileTimes.Of(clip) is not { } times) { return null; }
        // A duration that is zero, negative, NaN or infinite gives no way to count back, so the
        // frame takes the file's write time as it is.
        if (!(duration > 0) || double.IsInfinity(duration)) { return times.Written; }
        // The moment is counted back from the file's last write, so a frame at 4 s of a 10 s clip
        // written at 12:00:10 is stamped 12:00:04; an unreadable position counts as the end, and
        // one outside the clip is clamped to it.
        var closed = duration - Math.Clamp(double.IsFinite(at) ? at : duration, 0, duration);
        return times.Written - TimeSpan.FromSeconds(closed);
    }

    /// <summary>How many times the open file has been deleted.</summary>
    public int DeletesForTest { get; private set; }

    /// <summary>Puts the file away — into the bin where it can be brought back, for good when asked — and
    /// goes on to the next file, or the one before; an undo step brings it back from the bin.</summary>
    private async void DeleteThisFile(bool permanent = false)
    {
        // The path is held before the awaits, since showing another file changes it.
        var path = _path;
        if (!HasFile || path is null || _steps is null) { return; }
        if (permanent)
        {
            if (ModalLayer.For(this) is not { IsOpen: false } layer) { return; }
            var sure = new ConfirmCard(Language.Of("Delete this file for good?"),
                Language.Of("It is removed from the Library and from the disk, and can't be brought back."),
                Language.Of("Delete for good"));
            await layer.ShowAsync(sure);
            if (!sure.Result || !string.Equals(_path, path, StringComparison.Ordinal)) { return; }
        }
        var next = _steps.Next(path) ?? _steps.Previous(path);
        bool films = !_still;
        nint owner = TopLevel.GetTopLevel(this)?.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        // The time is taken before removing, so an undo looks for bin entries from here on.
        var since = DateTime.UtcNow;
        Suspend();
        await HoverPreview.LetGoOf([path]);
        var erasure = await OnItsOwnThread(() =>
        {
            // Removals go one after another. A picture is given two seconds first, for whatever
            // still reads it to let go.
            lock (DeleteGate)
            {
                if (!films) { Thread.Sleep(2000); }
                try { return LibraryView.Remove([path], !permanent, owner); }
                catch (Exception) { return Erasure.Of([path], !permanent, false); }
            }
        });
        Posters.Forget([path]);
        if (erasure.Gone.Count == 0)
        {
            // Nothing went: the file stays open and the reason is told.
            if (LibraryView.Said(erasure, some => Path.GetFileName(some[0])) is { } why) { Notice?.Invoke(why); }
            Resume();
            return;
        }
        DeletesForTest++;
        Deleted?.Invoke(path);
        if (erasure.Binned.Count > 0)
        {
            UndoSteps.Done(new UndoStep
            {
                Back = async () =>
                {
                    var back = await LibraryView.PutBackAsync([path], since, owner);
                    // A file that is there anyway counts as brought back.
                    if (back.Count == 0 && !File.Exists(path))
                    {
                        Notice?.Invoke(LibraryView.NotPutBack([path]));
                        return false;
                    }
                    Exported?.Invoke(path);
                    ShowFileKeys();
                    return true;
                },
            });
        }
        if (next is not null) { Show(next); }
        else { ShowNothing(); }
    }

    /// <summary>The name a file-name pattern gives a file made at a time: %g the game, then %Y %y %m %d %H %M %S
    /// of the time; letters no file name may hold are left out.</summary>
    internal static string Expand(string pattern, DateTime when, string game)
    {
        var name = new System.Text.StringBuilder();
        for (var at = 0; at < pattern.Length; at++)
        {
            if (pattern[at] != '%' || at + 1 >= pattern.Length)
            {
                if (!FileKinds.Refused(pattern[at])) { name.Append(pattern[at]); }
                continue;
            }
            at++;
            name.Append(pattern[at] switch
            {
                'g' => string.Concat(game.Where(c => !FileKinds.Refused(c))),
                'Y' => when.ToString("yyyy", CultureInfo.InvariantCulture),
                'y' => when.ToString("yy", CultureInfo.InvariantCulture),
                'm' => when.ToString("MM", CultureInfo.InvariantCulture),
                'd' => when.ToString("dd", CultureInfo.InvariantCulture),
                'H' => when.ToString("HH", CultureInfo.InvariantCulture),
                'M' => when.ToString("mm", CultureInfo.InvariantCulture),
                'S' => when.ToString("ss", CultureInfo.InvariantCulture),
                '%' => "%",
                var other => "%" + other,
            });
        }
        return name.ToString().Trim();
    }

    /// <summary>How many times the open file has been renamed.</summary>
    public int RenamesForTest { get; private set; }

    /// <summary>Asks for a new name for the open file and renames it.</summary>
    private async void RenameThisFile()
    {
        var place = _path;
        if (!HasFile || place is null || ModalLayer.For(this) is not { IsOpen: false } layer) { return; }
        var ask = new NameCard(Language.Of("Rename the clip"), Language.Of("The new name"), Path.GetFileNameWithoutExtension(place));
        await layer.ShowAsync(ask);
        // The name keeps the file's own extension.
        if (ask.Result is not { } stem || !string.Equals(_path, place, StringComparison.Ordinal)) { return; }
        var name = stem + Path.GetExtension(place);

        var from = Path.GetFullPath(place);
        var to = Path.Combine(Path.GetDirectoryName(from)!, name);
        if (await RenameAgainAsync(from, to, back: false))
            UndoSteps.Done(new UndoStep { Back = () => RenameAgainAsync(to, from, back: true), Forward = () => RenameAgainAsync(from, to, back: false) });
    }

    private async Task<bool> RenameAgainAsync(string from, string to, bool back)
    {
        // Paths are compared without case, so a rename that only changes case is still treated as
        // the open file.
        var open = Reviewing && HasFile && string.Equals(_path, from, StringComparison.OrdinalIgnoreCase);
        // A rename is refused while the open file is being opened, edited or written, since moving
        // it then would pull it out from under that work.
        if (!File.Exists(from) || LibraryView.Taken(from, to)
            || (open && (_pendingOpen != 0 || _editing || _savingFrame || _saving)))
        {
            Notice?.Invoke(new Notice
            {
                Title = Language.Of(back ? "Could not undo that." : "Could not redo that."),
                Detail = string.Format(CultureInfo.CurrentCulture, Language.Of("{0} could not be renamed."), Path.GetFileName(from)),
                Tone = NoticeTone.Problem,
            });
            return false;
        }
        if (open) { return await MoveOpenAsync(from, to); }
        // The hover preview lets go of the file first, or the move can fail on a file still held
        // open.
        await HoverPreview.LetGoOf([from]);
        Renaming?.Invoke(from);
        try { File.Move(from, to); }
        catch (Exception) { Notice?.Invoke(new Notice { Title = string.Format(CultureInfo.CurrentCulture, Language.Of("{0} could not be renamed."), Path.GetFileName(from)), Tone = NoticeTone.Problem }); return false; }
        _stars?.Rename(from, to);
        // Thumbnails are kept under the old name; they are let go of so the new name draws its own.
        _ = Task.Run(() => Posters.Forget([from]));
        Renamed?.Invoke(from, to);
        Exported?.Invoke(to);
        await TellMovedAsync(from, to);
        return true;
    }

    /// <summary>
    /// Renames the file that is open, then opens it again under its new name at the same
    /// place and with the same playing state.
    /// </summary>
    private async Task<bool> MoveOpenAsync(string path, string to)
    {
        var at = _player?.Time;
        var playing = _player?.Playing ?? false;
        // Listeners are told before playback lets go of the file, so nothing reopens it mid-move.
        Renaming?.Invoke(path);   // before anything lets go of it
        Suspend();
        // A failed move resumes playback on the file where it still is.
        try { File.Move(path, to); }
        catch (Exception) { Resume(); Notice?.Invoke(new Notice { Title = string.Format(CultureInfo.CurrentCulture, Language.Of("{0} could not be renamed."), Path.GetFileName(path)), Tone = NoticeTone.Problem }); return false; }
        _stars?.Rename(path, to);
        // Thumbnails kept under the old name would otherwise keep drawing a file that is gone.
        _ = Task.Run(() => Posters.Forget([path]));
        // The clip order keeps its place, with only the renamed entry changed.
        var moved = _order.Select(one => string.Equals(one, path, StringComparison.OrdinalIgnoreCase) ? to : one).ToList();
        // The file reopens at the same time and playing state it had.
        Show(new Opening(to, moved) { At = at, Playing = playing });
        Renamed?.Invoke(path, to);
        Exported?.Invoke(to);
        await TellMovedAsync(path, to);
        return true;
    }

    /// <summary>
    /// Waits for whatever must happen before a move is told, then tells the library
    /// the file has moved.
    /// </summary>
    private async Task TellMovedAsync(string path, string to)
    {
        var gone = BeforeMoveTold?.Invoke();
        // A failure in the wait does not stop the library being told of the move.
        if (gone is not null) { try { await gone; } catch (Exception) { } }
        await LibraryView.TellMoved(_files?.Send, new[] { (path, to) });
    }

    public Func<Task>? BeforeMoveTold { get; set; }

    /// <summary>Raised before a file is renamed, and after, with its old and new path.</summary>
    public event Action<string>? Renaming;
    public event Action<string, string>? Renamed;

    /// <summary>
    /// Runs <paramref name="work"/> on a background thread of its own, in a single-threaded
    /// apartment.
    /// </summary>
    private static Task<T> OnItsOwnThread<T>(Func<T> work)
    {
        // Continuations run asynchronously, so whatever awaits the task does not run on the STA
        // thread.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { done.SetResult(work()); }
            catch (Exception failure) { done.SetException(failure); }
        })
        { IsBackground = true, Name = "Delete" };
        // Work done here needs a single-threaded apartment, which pool threads do not have.
        if (OperatingSystem.IsWindows()) thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }


    /// <summary>
    /// Copies the picture as a picture. A JPEG XR or HDR picture is first written as a PNG
    /// copy; any other is copied as the file it is.
    /// </summary>
    private async Task CopyPictureAsync()
    {
        if (!_still || !HasFile || _saving) { return; }
        // Counted only here, after the guards.
        PictureCopiesForTest++;
        var source = _path!;
        string? picture = null;

        // An ordinary picture is copied as its own file with nothing written.
        if (PictureSave.FormatOf(source) != StillFormat.JpegXr && _info is not { Hdr: true })
        {
            // Nothing to change: the file on disk is the picture.
            SayCopied(await ExportCard.CopyAsync(TopLevel.GetTopLevel(this), source));
            return;
        }

        string target;
        try
        {
            Directory.CreateDirectory(ExportCard.TemporaryFolder);
            target = PictureSave.Free(ExportCard.TemporaryFolder,
                Path.GetFileNameWithoutExtension(source), "shared", StillFormat.Png, File.Exists);
        }
        catch (Exception failure) { Trouble(failure.Message); return; }

        // A copy nobody chose to keep must not turn up in the Library.
        var times = FileTimes.Of(source);
        _saving = true;
        if ((await WriteAsync(target, StillFormat.Png)) is { } error)
        {
            // Left held, the flag would lock the editor over a copy that was never made.
            _saving = false;          // left held would lock the editor over a copy that was never made
            Trouble(error);
            return;
        }
        _saving = false;
        times?.Stamp(target, KeptTimes.Written);

        // A JPEG XR picture is replaced by the PNG; an HDR picture is handed over as the file with
        // the PNG beside it as the picture.
        if (PictureSave.FormatOf(source) == StillFormat.JpegXr) { source = target; }
        else { picture = target; }

        SayCopied(await ExportCard.CopyAsync(TopLevel.GetTopLevel(this), source, picture));
    }

    /// <summary>How many times Copy picture has got past its guards.</summary>
    public int PictureCopiesForTest { get; private set; }

    /// <summary>Copies the picture as an SDR picture — with a notice if it was refused.</summary>
    private async Task CopyAsSdrAsync()
    {
        if (!HasFile || _saving) { return; }
        // A video is handed to whoever is answering.
        if (!_still) { ShareRequested?.Invoke(_path!, "Copy as SDR"); return; }

        _saving = true;
        var (copy, why) = await SdrCopy.WriteAsync(_path!);
        _saving = false;
        if (copy is null) { Trouble(why ?? Language.Of("The picture could not be read.")); return; }
        SayCopied(await ExportCard.CopyAsync(TopLevel.GetTopLevel(this), copy));
    }

    /// <summary>Raised with the open file and the action asked for when the editor cannot do it itself.</summary>
    public event Action<string, string>? ShareRequested;

    /// <summary>Raised with a set of files to be combined into one.</summary>
    public event Action<IReadOnlyList<string>, bool>? CombineRequested;

    /// <summary>
    /// A copy of the open file itself on the system clipboard, so its content round-trips
    /// as it is.
    /// </summary>
    private async Task CopyFileAsync()
    {
        if (!HasFile || _saving) { return; }
        // Counted ahead of every turn down, as the others' are.
        FileCopiesForTest++;
        var times = FileTimes.Of(_path!);
        _saving = true;
        var (copy, why) = await ExportCard.WithClipboardName(_path!, File.Copy);
        _saving = false;
        if (copy is null) { Trouble(why ?? Language.Of("That file could not be copied.")); return; }
        // The clipboard copy keeps the times of the open file rather than when it was copied.
        times?.Stamp(copy, ExportCard.TimesKept(_path!, false, copy));

        SayCopied(await ExportCard.CopyAsync(TopLevel.GetTopLevel(this), copy));
    }

    /// <summary>How many times Copy file has been asked for.</summary>
    public int FileCopiesForTest { get; private set; }
}
