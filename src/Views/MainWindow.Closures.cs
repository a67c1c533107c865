/*
 * Holds small private classes nested in the window that carry the state a width or fold animation,
 * a rail or row click, an export, a cleanup check or an undo step needs, so that their methods can
 * be handed out as delegates and event handlers. Runs guard landing work with a finished flag, so
 * it happens once however many callers try to end them. Click helpers note what was showing on
 * press or key down, then act on the click that follows. Export, cleanup and folder helpers read
 * settings with pending changes laid over them and feed the window's export and library views.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Linux;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Garmeza.Gui.Views;

public partial class MainWindow : Window
{
    /// A window widening that may end early: finishing lands the width, the
    /// place and the page's cap; stopping only lets go of the run.
    private sealed class WidenRun
    {
        /// <summary>
        /// Set by both Finish and Stop, so a Finish after a Stop lands nothing.
        /// </summary>
        public bool finished;
        public MainWindow window = null!;
        /// <summary>
        /// Compared by reference with the window's current widening, so ending an older run never
        /// clears a newer one.
        /// </summary>
        public Action end = null!;
        public double wanted;
        /// <summary>
        /// When set, Finish moves the window here after setting the width.
        /// </summary>
        public PixelPoint? place;
        /// <summary>
        /// When false, Finish recomputes the page column's max width from the page shown, if that
        /// page is an IPaneRoom.
        /// </summary>
        public bool keepCap;
        public Action done = null!;
        public TimeSpan? start;
        public bool once;
        public double from;
        public int fromX;
        public TopLevel? top;

        /// <summary>
        /// Lands the run in this order: history stop cleared, ownership released, width, place,
        /// cap, then the done callback.
        /// </summary>
        internal void Finish()
        {
            if (finished) return;
            finished = true;
            window._historyStop = null;
            if (ReferenceEquals(window._widening, end)) window._widening = null;
            window.Width = wanted;
            if (place is { } at) window.Position = at;
            if (!keepCap && window.PageHost.Content is IPaneRoom room)
                window.PageColumn.MaxWidth = window.LimitFor(room);
            done();
        }

        /// <summary>
        /// Unlike Finish, leaves width, position and cap where they are and does not call done.
        /// </summary>
        internal void Stop()
        {
            finished = true;
            window._historyStop = null;
            if (ReferenceEquals(window._widening, end)) window._widening = null;
        }
    }

    private sealed class HoldTarget
    {
        public MainWindow window = null!;
        public object? hold;
        public double to;
        public long since;
    }

    /// A plain width run on any window.
    private sealed class WindowWidthRun
    {
        public bool finished;
        public Action<double>? step;
        public Window window = null!;
        public double to;
        public Action? done;
        public TimeSpan? start;
        public bool once;
        public double from;

        /// <summary>
        /// Steps to 1 first so anything following each frame reaches its end state before the width
        /// is set and done runs; the finished flag makes repeat calls do nothing.
        /// </summary>
        internal void Finish()
        {
            if (finished) return;
            finished = true;
            step?.Invoke(1);
            window.Width = to;
            done?.Invoke();
        }
    }

    /// The rail's pointer: a ring on the row under it, a press on a row to
    /// place it, a press on the divider to fold the rail.
    private sealed class RailPointer
    {
        /// <summary>
        /// The row currently carrying the "near" class, or null when none does.
        /// </summary>
        public RadioButton? near;
        public MainWindow window = null!;

        /// <summary>
        /// Returns early on the same row so its class is not dropped and re-added; passing null
        /// clears the ring.
        /// </summary>
        internal void Mark(RadioButton? row)
        {
            if (ReferenceEquals(near, row)) return;
            near?.Classes.Remove("near");
            near = row;
            row?.Classes.Add("near");
        }

        /// <summary>
        /// Walks parents from the source up to the rail column, or to the root if the rail is never
        /// reached; any button or scroll bar on the way hands the click to that control.
        /// </summary>
        internal bool Inside(object? source)
        {
            // Inside the rail, but not inside a control taking its own click:
            // a button or a scroll bar.
            for (var v = source as Visual; v is not null && !ReferenceEquals(v, window.NavColumn); v = v.GetVisualParent())
            {
                if (v is Button or ScrollBar) return false;
            }
            // A source that is not a Visual never counts.
            return source is Visual;
        }

        /// <summary>
        /// Only the vertical span is tested: a row 40 high accepts Y from -1 up to just under 41 in
        /// its own coordinates, and the first visible row matching wins.
        /// </summary>
        internal RadioButton? RowAt(PointerEventArgs e)
        {
            if (!Inside(e.Source)) return null;
            // The row whose height the pointer is over, give or take a point.
            foreach (var row in window.NavPanel.Children.OfType<RadioButton>())
            {
                if (!row.IsEffectivelyVisible) continue;
                var point = e.GetPosition(row);
                if (point.Y >= -1 && point.Y < row.Bounds.Height + 1) return row;
            }
            return null;
        }

        internal void OnMoved(object? sender, PointerEventArgs e) => Mark(RowAt(e));

        internal void OnExited(object? sender, PointerEventArgs e) => Mark(null);

        /// <summary>
        /// Only left presses passing Inside go on; a press on a row places it and is marked handled
        /// so nothing below sees it.
        /// </summary>
        internal void OnPressed(object? sender, PointerPressedEventArgs e)
        {
            if (!e.GetCurrentPoint(window.NavColumn).Properties.IsLeftButtonPressed || !Inside(e.Source)) return;
            if (RowAt(e) is { } row)
            {
                window.PressPlace(row);
                e.Handled = true;
                return;
            }
            // A press on the divider is a click folding the rail.
            var at = e.GetPosition(window.NavColumn);
            // The fold row's area runs from its left edge to one unit past its right edge and from
            // one unit above its top with no lower limit; with the fold at (0,500) and 200 wide, a
            // press at (150,520) folds the rail.
            if (window._foldRow is { } fold && fold.IsEffectivelyVisible
                && fold.TranslatePoint(default, window.NavColumn) is { } spot
                && at.X < spot.X + fold.Bounds.Width + 1 && at.Y >= spot.Y - 1)
            {
                // Calls the toggle handler directly with the fold row as sender and a fresh args
                // object.
                window.OnSidebarToggle(fold, new RoutedEventArgs());
                e.Handled = true;
            }
        }
    }

    /// A click on the row of the page already showing sends that page to its top.
    private sealed class PageRowClick
    {
        public RadioButton row = null!;
        public MainWindow window = null!;
        public Control page = null!;
        /// <summary>
        /// Captured on press or key down, before the click can change which row is checked or which
        /// page shows.
        /// </summary>
        public bool showing;
        public Action toTop = null!;

        /// <summary>
        /// The same test Note stores, returned without storing it.
        /// </summary>
        internal bool IsShowing() =>
            row.IsChecked.GetValueOrDefault() && ReferenceEquals(window.PageHost.Content, page);

        internal void Note()
        {
            showing = row.IsChecked.GetValueOrDefault() && ReferenceEquals(window.PageHost.Content, page);
        }

        internal void OnPressed(object? sender, PointerPressedEventArgs e) => Note();

        internal void OnKeyDown(object? sender, KeyEventArgs e) => Note();

        /// <summary>
        /// Sends the page to its top only if it was already showing before this click; the flag is
        /// reset so every click needs a fresh note.
        /// </summary>
        internal void OnClick(object? sender, RoutedEventArgs e)
        {
            if (showing) toTop();
            showing = false;
        }
    }

    /// One clip's export, its layers and the views showing it.
    private sealed class ClipExport
    {
        public string path = "";
        /// <summary>
        /// Passed unchanged to the captions store to choose what captions show.
        /// </summary>
        public (int, string, bool) asking;
        public double seconds;
        public IReadOnlyList<OverlaySettings>? drawn;
        public (double, double)? saidAt;
        public Func<string, string>? shownSaid;
        public bool laying;
        public IReadOnlyList<WebcamSpot?>? spots;
        public int width;
        public int height;
        public MainWindow window = null!;
        public string? replacedAs;
        public object? still;
        public string? match;
        public int tracks;
        public List<ExportLayer> webcams = null!;
        public List<ExportLayer> presses = null!;
        public double webcamShare;
        public List<ExportLayer> said = null!;
        public bool webcamOnTop;
        public Func<string, string>? carried;

        internal ClipInfo? Probe() => Clips.Probe(path, out _, out _);

        internal string MatchIds() => Matches.Load().IdsFor(new FileInfo(path));

        internal string Said(string clip) => CaptionsStore.Shown(clip, asking);

        internal string SaidWhole(string clip) => CaptionsStore.ShownWhole(clip, asking);

        /// <summary>
        /// Overlay and caption layers for this one clip, covering it from 0 to its full length in
        /// seconds.
        /// </summary>
        internal (List<ExportLayer>, List<ExportLayer>) Layers() =>
            (ExportRequest.Overlays(new[] { path }, 0, seconds, drawn, null),
             ExportRequest.Said(new[] { path }, 0, seconds, saidAt, shownSaid));

        internal (List<ExportLayer>, ((double, double, double, double), WebcamLook)?) Webcam() =>
            (ExportRequest.Webcams(new[] { path }, seconds, laying, spots, new[] { (width, height) }, null),
             Player.WebcamPlaceAndLook(path));

        /// <summary>
        /// Picks the editor and player views that show this clip's path and suspends them while the
        /// export runs.
        /// </summary>
        internal void SuspendViews()
        {
            foreach (var view in new[] { window._editorView, window._playerView }.Where(v => v.FilePath == path))
                view.Suspend();
        }

        /// <summary>
        /// On success each such view reloads the renamed path when there is one, else the original,
        /// and a view not in front is suspended again; on failure only the view in front resumes.
        /// </summary>
        internal void ResumeViews(bool ok)
        {
            foreach (var view in new[] { window._editorView, window._playerView }.Where(v => v.FilePath == path))
            {
                var front = ReferenceEquals(window.PageHost.Content, view);
                if (ok)
                {
                    view.Show(replacedAs ?? path);
                    if (!front) view.Suspend();
                }
                else if (front)
                {
                    view.Resume();
                }
            }
        }

        internal Task<Bitmap> HeldStill() => HeldStillAsync(path, still);

        /// <summary>
        /// Records the new name for ResumeViews and moves the clip's star to it.
        /// </summary>
        internal void Renamed(string now)
        {
            replacedAs = now;
            window._libraryView.Stars.Rename(path, now);
        }

        /// <summary>
        /// Each layer list gives its first entry or null when empty; webcams, presses and said must
        /// be set before this is called.
        /// </summary>
        internal string Head(VerticalLayout layout) =>
            ExportRequest.Head(path, 0L, -1L, match, null, null, null, null, null, 0,
                VerticalShare.Layers(layout, seconds, width, height, tracks,
                    webcams.Count > 0 ? webcams[0] : default(ExportLayer?),
                    presses.Count > 0 ? presses[0] : default(ExportLayer?),
                    new WebcamChoices(window._settings), new OverlayChoices(window._settings), webcamShare,
                    said.Count > 0 ? said[0] : default(ExportLayer?),
                    new CaptionsChoices(window._settings, null)),
                true, layout.Frame, null, webcamOnTop, OverlayOrder.Of(window._settings), null, shownSaid, carried, false);

        internal void Refreshed(string made) => window._libraryView.RefreshFiles();

        internal void ReleaseStill() => Thumbnails.Release(still);
    }

    /// Several clips joined into one export.
    private sealed class JoinExport
    {
        public IReadOnlyList<string> paths = null!;
        public bool fades;
        public List<double> lengths = null!;
        public double seconds;
        public bool laying;
        public IReadOnlyList<WebcamSpot?>? spots;
        public List<(int, int)> sizes = null!;
        public bool shown;
        public MainWindow window = null!;
        public List<ClipInfo> infos = null!;
        public Dictionary<string, (int, string, bool)> asked = null!;

        internal List<ClipInfo?> ProbeAll() =>
            paths.Select(path => Clips.Probe(path, out _, out _)).ToList();

        internal string MatchIds()
        {
            var read = Matches.Load();
            return ExportRequest.MatchesOf(paths, Enumerable.Range(0, paths.Count),
                path => read.IdsFor(new FileInfo(path)));
        }

        internal bool CanJoin() => Clips.CanJoin(paths);

        /// <summary>
        /// With fades, piece i fades in over the smaller of 0.5 s and half the shorter of the clip
        /// before it and itself: lengths 0.6 and 3 give min(0.5, 0.3) = 0.3 s. The first piece
        /// never fades.
        /// </summary>
        internal ExportPiece Piece(string path, int i)
        {
            // Half a second of fade between clips, less when either is short.
            var fade = fades && i > 0 ? Math.Min(0.5, Math.Min(lengths[i - 1], lengths[i]) / 2) : 0;
            return new ExportPiece(i, 0, -1, 1, null, fade, null, 0, 0, 0, null);
        }

        /// <summary>
        /// The flag is true only while no notice has been shown and some clip wants one.
        /// </summary>
        internal (List<ExportLayer>, bool) Webcams() =>
            (ExportRequest.Webcams(paths, seconds, laying, spots, sizes, null),
             !shown && paths.Any(WebcamNoticeWanted));

        /// <summary>
        /// infos must line up with paths by index, since i picks the clip's probe result.
        /// </summary>
        internal (string, (int, string, bool)) Asked(string path, int i) =>
            (path, window.SaidAskedBySettings(infos[i]));

        /// <summary>
        /// A clip with no entry in asked has no whole caption and yields null.
        /// </summary>
        internal string? SaidWhole(string clip)
        {
            if (!asked.TryGetValue(clip, out var asking)) return null;
            return CaptionsStore.ShownWhole(clip, asking);
        }

        internal void Refreshed(string made) => window._libraryView.RefreshFiles();
    }

    /// The rail folding or unfolding: the column, the window beside it, the
    /// rows sliding home and the chevron turning.
    private sealed class FoldRun
    {
        public MainWindow window = null!;
        public bool once;
        public bool refused;
        public double? windowTo;
        public double columnFrom;
        public double columnTo;
        public double windowFrom;
        public List<(Visual, Vector)> slides = null!;
        public FoldSweep? sweep;
        public TextBlock? turning;
        public bool compact;
        public bool finished;
        public Control inside = null!;
        public bool heldPage;
        public TimeSpan? start;
        public long asked;
        public TopLevel? top;
        public bool holdsPage;
        public long? ended;

        internal Point? PointIn(Visual visual) => visual.TranslatePoint(default, window.NavColumn);

        internal Point? PointOf(Control key) => PointIn(key);

        /// <summary>
        /// Counts as settled when no one-shot window resize was asked or it was refused; otherwise
        /// windowTo must be set, and the gap is measured in device pixels: a 0.5 gap at scaling 1.5
        /// is 0.75 and settled.
        /// </summary>
        internal bool Settled()
        {
            if (!once || refused) return true;
            return Math.Abs(window.ClientSize.Width - windowTo!.Value) * window.RenderScaling < 1;
        }

        /// <summary>
        /// done runs from 0 to 1; column, window and chevron follow it, while slides use its eased
        /// value.
        /// </summary>
        internal void Step(double done)
        {
            var frame = new FoldFrame
            {
                done = done,
                eased = Motion.Ease.Ease(done),
                scale = window.RenderScaling
            };
            window.Shell.ColumnDefinitions[0].Width = new GridLength(columnFrom + FoldTravel(columnFrom, columnTo, ref frame));
            // When once is set, Step leaves the window width alone.
            if (windowTo is { } to && !once)
                window.Width = windowFrom + FoldTravel(windowFrom, to, ref frame);
            foreach (var (visual, offset) in slides)
            {
                // Each row starts at its offset and closes in as eased rises: (0,20) at eased 0.5
                // is drawn at (0,10); at done 1 the transform is removed.
                visual.RenderTransform = frame.done >= 1
                    ? null
                    : new TranslateTransform(offset.X * (1 - frame.eased), offset.Y * (1 - frame.eased));
            }
            sweep?.Step(frame.done);
            if (turning is not null)
                ChevronTurn.Drive(turning, compact ? "\uE48C" : "\uE48E", compact ? "\uE48E" : "\uE48C", 14, frame.done, false);
        }

        /// <summary>
        /// Clears the window's fold first and steps to 1, so the final widths and positions hold
        /// even if the run ended early.
        /// </summary>
        internal void Finish()
        {
            if (finished) return;
            finished = true;
            window._folding = null;
            Step(1);
            window._railSliding = false;
            if (WindowTrace.On)
                WindowTrace.Say($"fold: done, window {window.ClientSize.Width:0.#}{(refused ? ", its width refused" : "")}, page {window.PageArea.Bounds.Width:0.#}");
            // Drops the local width and alignment pinned on the inner control so layout sizes it
            // again.
            inside.ClearValue(Layoutable.WidthProperty);
            inside.ClearValue(Layoutable.HorizontalAlignmentProperty);
            if (heldPage)
            {
                sweep?.End();
                // Another page hold may still own the page area's pins, so they are cleared only
                // when none is active.
                if (window._pageHold == null)
                {
                    window.PageArea.ClearValue(Layoutable.WidthProperty);
                    window.PageArea.ClearValue(Layoutable.HorizontalAlignmentProperty);
                }
            }
            // Folding to compact rebuilds the rail's rows before the sidebar is applied; otherwise
            // only the sidebar is applied.
            if (compact)
            {
                window.BuildNavigation();
                window.ApplySidebar();
                return;
            }
            window.ApplySidebar();
        }
    }

    /// A click on the game row while its page shows goes there again.
    private sealed class GameRowClick
    {
        public RadioButton row = null!;
        public MainWindow window = null!;
        public string page = "";
        public Func<Task>? select;
        /// <summary>
        /// Captured on press or key down, whether the game page already showed under a checked row.
        /// </summary>
        public bool under;

        internal bool IsUnder() =>
            row.IsChecked.GetValueOrDefault() && ReferenceEquals(window.PageHost.Content, window._gamePage);

        internal void Go() => window.NavigateToAsync(page, select);

        internal void Note()
        {
            under = row.IsChecked.GetValueOrDefault() && ReferenceEquals(window.PageHost.Content, window._gamePage);
        }

        internal void OnPressed(object? sender, PointerPressedEventArgs e) => Note();

        internal void OnKeyDown(object? sender, KeyEventArgs e) => Note();

        /// <summary>
        /// Navigates to the page again only when the game page was showing before this click; the
        /// flag is reset afterwards.
        /// </summary>
        internal void OnClick(object? sender, RoutedEventArgs e)
        {
            if (under) window.NavigateToAsync(page, select);
            under = false;
        }
    }

    /// What a storage change would newly clean up, kind by kind.
    private sealed class CleanupCheck
    {
        public bool namesCount;
        public IReadOnlyDictionary<string, string> changes = null!;
        public MainWindow window = null!;
        public bool pooled;
        public bool pooledNow;
        public Dictionary<FileKind, CleanupPreview> before = null!;
        public Dictionary<FileKind, CleanupPreview> after = null!;

        /// <summary>
        /// Name pattern keys count only when namesCount is set.
        /// </summary>
        internal bool IsNameKey(string key) =>
            namesCount && key.EndsWith("_filename_pattern", StringComparison.Ordinal);

        /// <summary>
        /// A pending change wins over the stored setting.
        /// </summary>
        internal string Value(string key) =>
            changes.TryGetValue(key, out var changed) ? changed : window._settings.Value(key);

        /// <summary>
        /// Matches "true" in any letter case; anything else, the empty string included, is off.
        /// </summary>
        internal bool IsOn(string key) =>
            string.Equals(Value(key), "true", StringComparison.OrdinalIgnoreCase);

        internal string Key(FileKind kind, string rule) => FileKinds.StorageKey(Value, kind, rule);

        internal bool Cleans(FileKind kind) =>
            IsOn(Key(kind, "cleanup")) || IsOn(Key(kind, "age_cleanup"));

        /// <summary>
        /// A kind has moved when its folder key changes, when its name pattern changes while names
        /// count, or when pooling flips for any kind other than screenshots.
        /// </summary>
        internal bool Moved(FileKind kind)
        {
            if (changes.ContainsKey("storage." + FileKinds.Prefix(kind) + "_directory")) return true;
            if (IsNameKey("storage." + FileKinds.Prefix(kind) + "_filename_pattern")
                && changes.ContainsKey("storage." + FileKinds.Prefix(kind) + "_filename_pattern")) return true;
            return pooled != pooledNow && kind != FileKind.Screenshot;
        }

        /// <summary>
        /// A moved kind starts from 0, since counts from before the move do not carry over;
        /// otherwise the earlier preview's count stands, for example 5.
        /// </summary>
        internal long AlreadyDeleted(FileKind kind)
        {
            if (Moved(kind) || !before.TryGetValue(kind, out var preview)) return 0;
            return preview.Deleted;
        }

        /// <summary>
        /// While pooled, recordings never report; otherwise a kind reports when after exceeds what
        /// was already deleted, such as 7 against 5.
        /// </summary>
        internal bool DeletesMore(FileKind kind)
        {
            if ((!pooled || kind != FileKind.Recording) && after.TryGetValue(kind, out var preview))
                return preview.Deleted > AlreadyDeleted(kind);
            return false;
        }

        /// <summary>
        /// after must hold the kind, since it is indexed directly; pooled replays are counted as
        /// videos.
        /// </summary>
        internal string Count(FileKind kind) => kind switch
        {
            FileKind.Replay when pooled => PlayRows.Counted(after[kind].Deleted, "1 video", "{0} videos"),
            FileKind.Recording => PlayRows.Counted(after[kind].Deleted, "1 recording", "{0} recordings"),
            FileKind.Screenshot => PlayRows.Counted(after[kind].Deleted, "1 screenshot", "{0} screenshots"),
            _ => PlayRows.Counted(after[kind].Deleted, "1 replay", "{0} replays")
        };

        internal long Freed(FileKind kind) => after[kind].Freed;

        /// <summary>
        /// An explicit permanent delete setting wins; otherwise the answer follows whether the
        /// kind's folder, or its default folder when the setting is blank, has no recycle bin.
        /// </summary>
        internal bool Permanent(FileKind kind)
        {
            if (IsOn(Key(kind, "permanent_delete"))) return true;
            return FileKinds.NoRecycleBin(string.IsNullOrWhiteSpace(Value(Key(kind, "directory")))
                ? FileKinds.DefaultFolder(kind)
                : Value(Key(kind, "directory")).Trim());
        }
    }

    /// Whether a folder being set for one kind is already another kind's.
    private sealed class FolderClash
    {
        public FileKind kind;
        public MainWindow window = null!;
        public string? now;
        public string? full;

        /// <summary>
        /// The kind being edited uses the pending folder, trimmed, or its default when blank; every
        /// other kind reads its folder from settings.
        /// </summary>
        internal string FolderOf(FileKind each)
        {
            if (each == kind)
                return !string.IsNullOrWhiteSpace(now) ? now.Trim() : FileKinds.DefaultFolder(kind);
            return FileKinds.FolderFor(window._settings, each);
        }

        /// <summary>
        /// Normalises the folder and compares it with full ignoring case, so full is expected to be
        /// normalised already.
        /// </summary>
        internal bool SameFolder(FileKind each) =>
            string.Equals(LibraryFolders.Normalise(FolderOf(each)), full, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class MenuHooks
    {
        public ScrollViewer menuScroller = null!;
        public FileActions files = null!;
        public MainWindow window = null!;

        /// <summary>
        /// The bar turns on only when the rows overflow the viewport by 2 or more: rows 401 high in
        /// a 400 viewport stay disabled.
        /// </summary>
        internal void OnMenuLayout(object? sender, EventArgs e)
        {
            // A scroll bar only once the rows overflow by more than a sliver.
            var wanted = RailRowsHeight(window.NavPanel) - menuScroller.Viewport.Height >= 2
                ? ScrollBarVisibility.Auto
                : ScrollBarVisibility.Disabled;
            // Assigns only on a change, so repeated layout passes don't set the same value again.
            if (menuScroller.VerticalScrollBarVisibility != wanted)
                menuScroller.VerticalScrollBarVisibility = wanted;
        }

        /// <summary>
        /// were holds the marks from before the change, and made collects which of the paths are
        /// starred now; undo puts were back and redo puts made.
        /// </summary>
        internal void Starred(IReadOnlyList<string> paths, IReadOnlyList<string> were)
        {
            var undo = new StarUndo
            {
                hooks = this,
                paths = paths,
                were = were,
                stars = files.Stars
            };
            undo.made = undo.paths.Where(undo.stars.Contains).ToList();
            UndoSteps.Done(new UndoStep { Back = undo.Back, Forward = undo.Forward });
        }
    }

    private sealed class StarUndo
    {
        public Favorites stars = null!;
        public IReadOnlyList<string> paths = null!;
        public IReadOnlyList<string> were = null!;
        public List<string> made = null!;
        public MenuHooks hooks = null!;

        /// <summary>
        /// Writes the marks, then refreshes the file list and the star shown in both the editor and
        /// the player; the task always reports true.
        /// </summary>
        internal Task<bool> Put(IReadOnlyList<string> marked)
        {
            stars.Put(paths, marked);
            hooks.window.RefreshTheFiles();
            hooks.window._editorView.ShowStarAgain();
            hooks.window._playerView.ShowStarAgain();
            return Task.FromResult(true);
        }

        internal Task<bool> Back() => Put(were);

        internal Task<bool> Forward() => Put(made);
    }

    private sealed class TrimTimerHooks
    {
        public DispatcherTimer trim = null!;

        /// <summary>
        /// Starts and stops the trim timer as the events it is hooked to fire.
        /// </summary>
        internal void OnStart(object? sender, EventArgs e) => trim.Start();

        internal void OnStop(object? sender, EventArgs e) => trim.Stop();
    }

    private sealed class ScreenOverlap
    {
        public PixelRect bounds;

        /// <summary>
        /// Any overlap counts, so a screen touched by even part of the bounds is included.
        /// </summary>
        internal bool Touches(Screen screen) => screen.Bounds.Intersects(bounds);
    }
}
