using System.Diagnostics;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Bitmap = Avalonia.Media.Imaging.Bitmap;
using Avalonia.VisualTree;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;
using Avalonia.Input.Platform;
namespace Garmeza.Gui.Views;

/// <summary>The editing window: open a clip, cut it, save it.</summary>
public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
{
    // Moves the picked drawing back to where it first sat.
    private bool ResetInkPlace()
    {
        if (_timeline.PickedInk is not { } picked)
            return false;
        var layer = _timeline.SelectedLayer;
        if (layer < 0)
            return false;
        var home = picked.Item1.Home;
        // The drawing is placed back at the box it had when first put on the layer.
        return _timeline.PlaceLayer(layer, home.X, home.Y, home.Width, home.Height);
    }
    private bool OpenInkAt(int index) => PickUpInk(index, null);
    private void ClearInk()
    {
        _ink.Clear();
        _inkBar?.Follow();
    }
    /// <summary>Puts the pen's bar up on its side of the picture: what it picks goes to the pen, the custom
    /// colour, the outline and the side are kept for next time, and Done puts the pen down.</summary>
    private void ShowInkBar()
    {
        var bar = new InkBar(_ink, InkBarSide, Language.Of("Done"), InkCustomColor);
        bar.ToolPicked += tool => { _ink.Tool = tool; bar.Follow(); };
        bar.ColorPicked += hex => { _ink.Color = hex; bar.Follow(); };
        bar.SizePicked += size => { _ink.Size = size; bar.Follow(); };
        bar.CustomPicked += hex =>
        {
            InkCustomColor = hex;
            _ink.Color = hex;
            bar.Follow();
        };
        bar.PopupClosed += () => Focus();
        bar.OutlineToggled += () =>
        {
            _ink.Outline = InkOutline = !_ink.Outline;
            bar.Follow();
        };
        bar.SidePicked += side =>
        {
            InkBarSide = side;
            // The bar is built again on its new side once this pick has finished.
            Dispatcher.UIThread.Post(() =>
            {
                if (Inking) ShowInkBar();
                Focus();
            });
        };
        bar.UndoRequested += () => { _ink.Undo(); bar.Follow(); };
        bar.ClearRequested += ClearInk;
        bar.DoneRequested += () => PutDownInk(true);
        bar.Follow();
        _inkBar = bar;
        _inkHost?.ShowBar(bar);
    }

    private void HideInkBar()
    {
        _inkBar = null;
        _inkHost?.ShowBar(null);
    }
    private void LightPenKey()
    {
        if (_penKey is null)
            return;
        if (Inking)
            _penKey.Classes.Add("lit");
        else
            _penKey.Classes.Remove("lit");
    }
    // The pen takes the keys while it is in hand; the playing keys still go on to the player.
    private bool InkKey(KeyEventArgs e)
    {
        if (!Inking)
            return false;
        var plain = e.KeyModifiers == KeyModifiers.None;
        switch (e.Key)
        {
            case Key.Escape:
            // Enter and D put the pen down only without modifiers, so Ctrl+D and the like reach
            // other handlers.
            case Key.Enter when plain:
            case Key.D when plain:
                PutDownInk(true);
                return true;
            case Key.Z when e.KeyModifiers == KeyModifiers.Control:
                _ink.Undo();
                _inkBar?.Follow();
                return true;
            case Key.Z when e.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Shift):
            case Key.Y when e.KeyModifiers == KeyModifiers.Control:
                _ink.Redo();
                _inkBar?.Follow();
                return true;
            case Key.Back:
            case Key.Delete:
                ClearInk();
                return true;
        }
        if (Reviewing)
            return false;
        // While the pen is in hand, every other key is swallowed except the playing keys. While a
        // match is reviewed, all other keys go on.
        return e.Key is not (Key.Space or Key.End or Key.Home or Key.Left or Key.Up or Key.Right or Key.Down
            or Key.F or Key.J or Key.K or Key.L or Key.OemComma or Key.OemPeriod);
    }
    private bool KeepsEdits => KeepsEditsForTest ?? _recentSettings?.Value("window.keep_edits") != "false";
    public bool? KeepsEditsForTest { get; set; }
    public Func<KeptEdit, bool>? KeptWriteForTest { get; set; }
    public Task Keeping => _keeping;
    private TimeSpan KeptOnThreadForTest { get; set; }
    private TimeSpan KeptWriteForTestTook { get; set; }
    public int KeptWritesForTest { get; private set; }
    private string[] PagePaths() =>
        _together is { } together && IsTheJoin(_path) ? [.. together.Paths] : [_path!];
    /// <summary>
    /// Nothing is kept until the kept edit for this very path has been looked at (_keptSettled) and
    /// any clips it needs are in (_keptWaiting). Otherwise an empty cut could overwrite the edit
    /// that is still to be brought back.
    /// </summary>
    private bool CanKeep => KeptEdits.Enabled && !Reviewing && HasFile && _info is { } && !_still
        && _keptWaiting is null && string.Equals(_keptSettled, _path, StringComparison.OrdinalIgnoreCase);
    // Whether the file on disk already is this cut, saved or kept, so opening the clip again can apply it.
    private bool KeptAsItStands =>
        CanKeep && (KeepsEdits == false || _keepFailed
            ? _keptCut is { } cut && CutNow().SameAs(cut)
            : true);
    private void KeepSoon()
    {
        ShowSaveEdit();
        if (KeepsEdits == false || !CanKeep)
            return;
        if (_keepTimer is null)
        {
            // Made once and reused. Stop and Start below restart the wait, so a burst of edits
            // writes only once, KeepAfter after the last one.
            _keepTimer = new() { Interval = KeepAfter };
            _keepTimer.Tick += (_, _) => { _keepTimer.Stop(); KeepNow(); };
        }
        _keepTimer.Stop();
        _keepTimer.Start();
    }
    private void KeepNow()
    {
        _keepTimer?.Stop();
        if (!CanKeep)
            return;
        var started = Stopwatch.StartNew();
        var cut = _seen ?? CutNow();
        var eyes = _timeline.TrackEyes();
        var cutRange = _timeline.Range;
        var paths = PagePaths();
        // Skip the write when nothing changed since the last keep. The cut is compared by value:
        // _seen is made again by steps that change nothing (a click on the strip, the presses laid
        // out again), and such a step must not write over the kept or exported edit. Eyes, range
        // and clip paths are compared by value too.
        if (_keptLast is { } last && last.Cut.SameAs(cut)
            && last.Eyes.AsSpan().SequenceEqual(eyes) && last.Range == cutRange
            && last.Paths.SequenceEqual(paths, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        _keptLast = (cut, eyes, cutRange, paths);
        // True only for a single clip with no range, no hidden tracks and no edits. In that case
        // the keep says the clip stands as recorded.
        var whole = paths.Length == 1 && cutRange is null && !eyes.Any(eye => eye) && !Edited();
        var edit = new KeptEdit(paths, cut, eyes, cutRange)
        {
            Expected = (_written.Size, _written.Utc.Ticks),
            LaneTracks = LanesAsTheFile ? null : [.. _laneTracks],
            Exported = _exportedCut is { } exported && cut.SameAs(exported) ? _exportedAs : null,
        };
        var write = KeptWriteForTest ?? KeptEdits.Write;
        var first = paths[0];
        KeptOnThreadForTest = started.Elapsed;
        // Each write is chained behind the previous one on the thread pool, so keeps reach the
        // disk in the order they were made and never overlap. KeptSaved runs only after its own
        // write has returned. A whole clip has nothing to bring back: its kept edit is forgotten
        // instead, in the same order.
        var done = _keeping.ContinueWith(_ => whole ? KeptEdits.Forget(first) : write(edit), TaskScheduler.Default);
        _keeping = done;
        _keptPosted = done.ContinueWith(task => KeptSaved(first, cut, task.Result), TaskScheduler.Default);
    }
    /// <summary>A keep written, or not, for a file: while that file is still open, the cut it holds is
    /// remembered as kept; a failed one is remembered too, so the next change tries again.</summary>
    private void KeptSaved(string path, CutState cut, bool written)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (!string.Equals(PagePaths().FirstOrDefault(), path, StringComparison.OrdinalIgnoreCase)) return;
            _keepFailed = !written;
            if (written) _keptCut = cut;
            else _keptLast = null;
            ShowSaveEdit();
        });
    }

    private void SaveEdit()
    {
        if (!CanKeep)
            return;
        _keptLast = null;
        KeepNow();
    }
    public int KeptBroughtForTest { get; private set; }
    // Called once the export is written, so the pause since the keep can be counted against the cut that went out.
    private void KeptExported(string path)
    {
        _exportedAs = (DateTime.UtcNow, path);
        // This is the same test as KeptAsItStands. The export mark is written only when the file
        // already holds this cut, so an unsaved cut is never stamped as exported.
        if (CanKeep && (KeepsEdits == false || _keepFailed ? _keptCut is { } kept && CutNow().SameAs(kept) : true))
        {
            // Clearing _keptLast forces the write even if the cut is unchanged, since only the
            // export mark is new.
            _keptLast = null;
            KeepNow();
        }
    }
    private void PutDownKept()
    {
        if (CanKeep && KeepsEdits != false)
            KeepNow();
        // The path is taken before the fields are cleared, because the put-down below runs later
        // on the pool.
        var path = _keptSettled;
        _keptSettled = null;
        _keptWaiting = null;
        _keptLast = null;
        _keptCut = null;
        _keepFailed = false;
        if (path is not null && KeptWriteForTest is null)
        {
            // Behind any encode still on its way rather than against it.
            _keeping = _keeping.ContinueWith(_ => KeptEdits.PutDown(path), TaskScheduler.Default);
        }
        ShowSaveEdit();
    }
    public void KeepBeforeClosing()
    {
        if (CanKeep && KeepsEdits != false)
            KeepNow();
        KeepUnsavedNow(wait: true);
        // Closing waits at most two seconds for pending writes. A failed write must not stop the
        // window from closing, so its exception is dropped here.
        try { _keeping.Wait(TimeSpan.FromSeconds(2)); }
        catch (AggregateException) { }
    }
    private void ArriveKept(string path, KeptEdit? kept, bool joining)
    {
        if (Reviewing || _still)
            return;
        if (kept is null || joining)
        {
            _keptSettled = path;
            return;
        }
        if (kept.Exported is { } done)
        {
            // The kept edit was exported, so the clip opens as recorded.
            _keptSettled = path;
            // Record the recorded state as already kept. This way the export mark on disk is not
            // overwritten until the user really edits.
            _keptLast = (_seen ?? CutNow(), _timeline.TrackEyes(), _timeline.Range, PagePaths());
            SayOpenedAsRecorded(path, kept, done);
            return;
        }
        BringKept(kept);
        SayKeptBack(path, kept);
    }
    private static string KeptWhen(DateTime utc, bool time)
    {
        var local = utc.ToLocalTime();
        return Language.Day(local, local.Year != DateTime.Now.Year, time: time);
    }
    private void SayKeptBack(string path, KeptEdit kept)
    {
        if (_putDown)
            return;
        KeptNoticeForTest = SaidKept(new()
        {
            Title = Language.Of("Your last edit of this clip is back"),
            Detail = kept.Saved > DateTime.MinValue
                ? string.Format(CultureInfo.CurrentCulture, Language.Of("From {0}"), KeptWhen(kept.Saved, true)) : null,
            Actions = [new(Language.Of("Start fresh"), () => StartFresh(path))],
            Key = "kept_edit",
        });
    }
    private void SayOpenedAsRecorded(string path, KeptEdit kept, (DateTime Utc, string Path) exported)
    {
        if (_putDown)
            return;
        var actions = new List<NoticeAction> { new(Language.Of("Bring it back"), () => BringBack(path, kept)) };
        if (File.Exists(exported.Path))
            actions.Add(new(Language.Of("Open the export"), () => PlayRequested?.Invoke(exported.Path), Accented: true));
        KeptNoticeForTest = SaidKept(new()
        {
            Title = Language.Of("Opened as recorded"),
            Detail = string.Format(CultureInfo.CurrentCulture, Language.Of("You exported your last edit of this clip on {0}."), KeptWhen(exported.Utc, false)),
            Actions = actions,
            Key = "kept_edit",
        });
    }
    private Notice SaidKept(Notice notice)
    {
        Notice?.Invoke(notice);
        return notice;
    }
    private void StartFresh(string path)
    {
        // The notice may be acted on after another clip was opened or while clips are still coming
        // in. Then it does nothing.
        if (!string.Equals(_path, path, StringComparison.OrdinalIgnoreCase) || !HasFile || Reviewing || _keptWaiting is not null)
            return;
        ResetRange();
    }
    private void BringBack(string path, KeptEdit kept)
    {
        if (!string.Equals(_path, path, StringComparison.OrdinalIgnoreCase) || !HasFile || Reviewing || _keptWaiting is not null)
            return;
        BringKept(kept);
    }
    private Notice? KeptNoticeForTest { get; set; }
    // The other clips go in first; the cut itself waits until they are in.
    private void BringKept(KeptEdit kept)
    {
        if (kept.Paths.Count <= 1)
        {
            ApplyKept(kept);
            return;
        }
        // With several clips, the cut refers to clips that are not on the timeline yet.
        // KeptClipsIn applies it once the open paths match the kept ones exactly, in order.
        _keptWaiting = kept;
        AddClips([.. kept.Paths.Skip(1)], -1, double.NaN, -1, fresh: false);
    }
    private void KeptClipsIn()
    {
        // A different set of clips, in number or order, means the user did something else
        // meanwhile. The kept cut then stays waiting and is not applied.
        if (_keptWaiting is not { } wait || !PagePaths().SequenceEqual(wait.Paths, StringComparer.OrdinalIgnoreCase))
            return;
        _keptWaiting = null;
        ApplyKept(wait);
    }
    private void ApplyKept(KeptEdit kept)
    {
        var cut = WithTextDrawn(kept.Cut);
        // A keep with no arrangement had the lanes as the file has them, so lanes swapped since go back.
        if (kept.LaneTracks is null) LanesAsOpened();
        else PlayOnLanes(kept.LaneTracks);
        _timeline.Restore(cut);
        // The kept cut's pictures are read now: the open read only the clip's own.
        ReadPicturesAhead(null);
        _timeline.ShowWhole();
        _timeline.SetTrackEyes(kept.Eyes);
        // A range past the end of the storyline, beyond a 0.001 tolerance for rounding, is dropped
        // rather than clamped.
        if (kept.Range is { } range && range.Item2 <= _timeline.StorylineEnd + 0.001)
            _timeline.SetRange(range);
        KeepTheStripOnItsShape();
        ShowTheShape();
        ShowFormatKeys();
        LoadBlur();
        ShowHidden();
        OverlaySettingsChanged();
        ShowWebcamKey();
        ShowTheWebcam(_timeline.Position);
        ShowLayerBox();
        ChooseAudio();            // the kept lanes are on now, so the buttons match the player
        ShowLanes();
        FollowSaidEdits();
        Seek(_timeline.Position); // and the text and blur drawn at this spot, as for an edit made now
        Summarise();
        // Settle and take the brought-back cut as the baseline. The save key stays off and no keep
        // is written until something changes.
        _keptSettled = _path;
        _keptCut = CutNow();
        RememberCut();
        _keptLast = (_seen, _timeline.TrackEyes(), _timeline.Range, PagePaths());
        if (kept.Exported is { } exported)
        {
            _exportedCut = null;
            _exportedAs = exported;
            // A brought-back export was undone by the user. Clearing _keptLast makes the next keep
            // write the edit without the export mark.
            _keptLast = null;
            KeepSoon();
        }
        _redraw = true;
        KeptBroughtForTest++;
    }
    /// <summary>The lines with every text piece whose picture is gone drawn again from its words.</summary>
    private Timeline.LineState[]? Drawn(Timeline.LineState[]? lines)
        => lines?.Select(line => line with { Pieces = line.Pieces.Select(Drawn).ToArray() }).ToArray();

    private Timeline.Clip Drawn(Timeline.Clip clip)
        => clip is { Text: { } style, Words: { } words } && (clip.Picture is null || !File.Exists(clip.Picture))
            && TextPicture.Render(words, style, EditFrame) is { } drawn
            ? clip with { Picture = drawn.Path }
            : clip;
    private CutState WithTextDrawn(CutState cut) => cut with { Lines = Drawn(cut.Lines) };
    private void BringBackTheOpenEdit()
    {
        if (_keptLooked || Reviewing || HasFile || _pendingOpen != 0 || !KeptEdits.Enabled)
            return;
        _keptLooked = true;
        if (!_keptTidied)
        {
            _keptTidied = true;
            _ = Task.Run(KeptEdits.Tidy);               // the leftovers from an old build
        }
        _ = Task.Run(() =>
        {
            var path = KeptEdits.OpenPath();
            return path is null || !File.Exists(path) ? null : path;
        }).ContinueWith(task => Dispatcher.UIThread.Post(() =>
        {
            // Checked again on the UI thread, since a clip may have been opened while the path was
            // looked up.
            if (!task.IsCompletedSuccessfully || task.Result is not { } path || HasFile || _pendingOpen != 0 || _putDown)
                return;
            Show(new Opening(path, []));
        }), TaskScheduler.Default);
    }
    private void ShowSaveEdit()
    {
        if (_saveEdit is not { } key)
            return;
        var idle = KeepsEdits != true && !Reviewing && HasFile && _info is { } && !_still;
        key.IsVisible = idle;
        // Enabled only when the cut differs from the one last kept by hand.
        key.IsEnabled = idle && CanKeep && (_keptCut is not { } kept || !(_seen ?? CutNow()).SameAs(kept));
    }
    // Shown only while edits are not kept by themselves, so the edit can be kept by hand.
    private Button SaveEditKey()
    {
        var key = HeaderKey("\uEF99", null, out _, () => Language.Of("Save edit (Ctrl+S)"));
        key.Click += delegate { SaveEdit(); };
        key.IsVisible = false;
        _saveEdit = key;
        return key;
    }
    private Action<StackPanel, double>? MatchFilesUnder => Reviewing ? PutMatchFiles : null;
    private void PutMatchFiles(StackPanel rows, double width)
    {
        _matchFilesSlot = (rows, width);
        if (_match is not { } match)
            return;
        if (_matchFilesOf != match.Id)
            ReadMatchFiles(match);
        else if (_matchFiles is { } files)
            MatchTiles(rows, files, width);
    }
    private void ReadMatchFiles(MatchSummary match)
    {
        // A read for an earlier match is cancelled. Results whose id no longer matches are dropped
        // below, so tiles of one match never land under another.
        _matchFilesCancel?.Cancel();
        _matchFilesOf = match.Id;
        _matchFiles = null;
        if (_recentSettings is null)
        {
            _matchFiles = [];
            return;
        }

        var cancel = new CancellationTokenSource();
        _matchFilesCancel = cancel;
        var token = cancel.Token;
        var settings = _recentSettings;
        var writing = LibraryView.BeingRecorded;
        _ = Task.Run(() => FilesOf(match, settings, writing), token).ContinueWith(task => Dispatcher.UIThread.Post(() =>
        {
            if (token.IsCancellationRequested || task.Status != TaskStatus.RanToCompletion || _matchFilesOf != match.Id)
                return;
            _matchFiles = task.Result;
            if (_matchFilesSlot is { } slot && _match?.Id == match.Id)
                MatchTiles(slot.Rows, task.Result, slot.Width);
        }), TaskScheduler.Default);
    }
    public static IReadOnlyList<SavedFile> FilesOf(MatchSummary match, SettingsModel settings, string? writing)
    {
        var t0 = match.StartedMs != 0 ? match.StartedMs : match.SeenMs;
        // Files from one minute before the match start are taken. With no known start (0), every
        // file is scanned.
        var since = t0 > 0 ? PlayHistory.Local(t0) - TimeSpan.FromMinutes(1) : DateTime.MinValue;
        var files = PlayHistory.Scan(settings, writing).Where(file => file.Written >= since).ToList();
        if (files.Count == 0)
            return [];
        var groups = PlayHistory.MatchesOf(files, Matches.Load());
        return PlayHistory.Group(files, [match], groups, false)
            .FirstOrDefault(row => row.Match?.Id == match.Id)?.Files ?? [];
    }
    private void MatchTiles(StackPanel rows, IReadOnlyList<SavedFile> files, double width)
    {
        if (files.Count == 0)
            return;
        // Two tiles per row, allowing for the -10 right margin. A width of 300 gives floor(155 -
        // 14) = 141. A single file takes the whole width less 4.
        var tile = Math.Floor((width + 10) / 2 - 14);
        // The gap above is larger when other rows are already in the panel.
        var content = new WrapPanel { Margin = new Thickness(0, rows.Children.Count > 1 ? 16 : 6, -10, -10) };
        PlayRows.Fill(content, files, MatchFileHands(), _headCancel?.Token ?? default, 24, tileWidth: files.Count == 1 ? width - 4 : tile);
        rows.Children.Add(content);
    }
}
