using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public partial class LibraryView : UserControl, IHeaderTools, IKeepsPlace
{
    public static readonly Thickness TileInset = new(4);
    public static readonly Thickness TileGutter = new(0, 0, 4, 4);
    public static readonly Thickness TilePulled = new(0, 0, -4, -4);
    /// <summary>
    /// These are tile sizes, smallest to largest. _zoom indexes this array, so it starts at 208.
    /// </summary>
    private static readonly int[] Zooms = [152, 176, 208, 248, 296];
    /// <summary>
    /// It is static, so the zoom is shared by every page and kept when the page is rebuilt.
    /// </summary>
    private static int _zoom = 2;

    private static readonly (string Name, Comparison<FileInfo> By)[] Orders =
    [
        ("Newest first", FileOrder.Newer),
        ("Oldest first", (a, b) => FileOrder.Newer(b, a)),
        ("Name A to Z", (a, b) =>
            string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase)),
        ("Name Z to A", (a, b) =>
            string.Compare(b.Name, a.Name, StringComparison.CurrentCultureIgnoreCase)),
        ("Largest first", (a, b) => b.Length.CompareTo(a.Length)),
        ("Smallest first", (a, b) => a.Length.CompareTo(b.Length)),
        ("By game", FileOrder.Newer),
    ];

    private static readonly string[] SlotNames = LibraryFolders.OwnTabs;

    static TimeSpan _hoverDelay = TimeSpan.FromMilliseconds(250);

    /// Which file is being written right now, by its full path.
    public static string BeingRecorded { get; set; } = "";

    static TimeSpan _redrawRelief = TimeSpan.FromMilliseconds(100);

    static bool _firstPass = true;

    static readonly TimeSpan PointingPatience = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Files under unreadable folders are skipped rather than failing the whole walk.
    /// </summary>
    static readonly EnumerationOptions Deep = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.System,
    };

    static int _installedReading = -1;

    /// <summary>
    /// The keys are folder paths compared without regard to case. Each entry keeps when it was read
    /// and the task doing it.
    /// </summary>
    static readonly Dictionary<string, (DateTime When, Task Done)> StoresReadFor = new(StringComparer.CurrentCultureIgnoreCase);
    static readonly TimeSpan StoresReadAgain = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The same path, in any letter case, shares one lookup task.
    /// </summary>
    static readonly ConcurrentDictionary<string, Task<string[]>> ProgramNames
        = new(StringComparer.OrdinalIgnoreCase);

    private void FollowLayout(object? a, EventArgs b) => SliderFollowsLayout();

    /// The list's own scrollbar, found once the template is applied.
    private void ScrollerTemplateApplied(object? a, TemplateAppliedEventArgs applied) =>
        _verticalBar = applied.NameScope.Find<ScrollBar>("PART_VerticalScrollBar");

    private void KeepLaneOnChange(object? a, EventArgs b) => KeepTheScrollLane();

    private bool Zooming() => _zooms;

    private void RezoomOnAttach(object? a, VisualTreeAttachmentEventArgs b) => Rezoom();
    private void HookHands(object? a, VisualTreeAttachmentEventArgs b)
    {
        // The subscription is taken down again when the page is detached.
        FilePicks.HandsTurned -= ShowHands;
        // Removing first keeps a repeated attach from subscribing twice.
        FilePicks.HandsTurned += ShowHands;
        ShowHands();
    }
    private void UnhookHands(object? a, VisualTreeAttachmentEventArgs b) => FilePicks.HandsTurned -= ShowHands;

    private void ForgetHandPress(object? a, PointerPressedEventArgs b) => _handPress = null;

    private void ViewportChanged(object? a, EffectiveViewportChangedEventArgs e)
    {
        // The visible area is kept so that Realize builds tiles only for what can be seen.
        _seen = e.EffectiveViewport;
        Realize();
    }

    /// <summary>
    /// A small tolerance hides the line when the list is at, or nearly at, the top.
    /// </summary>
    private void ShowTopLine() => _topLine.IsVisible = Scroller.Offset.Y > 2;

    private string WithinFolderFor(FileKind kind) => Within(FileKinds.FolderFor(_settings, kind));
    private string FolderFor(FileKind kind) => FileKinds.FolderFor(_settings, kind);
    private void RefreshIfStale()
    {
        // Taken back up when the page is seen again.
        if (_stale && OnScreen) Refresh(false);
    }

    internal static string EntryPath(Control entry) => entry.Tag as string ?? "";

    private static void BringOne(string from, string into, ref OneBrought a)
    {
        // Once cancelled, the remaining files are skipped without being counted as refused or
        // failed.
        if (a.stop.IsCancellationRequested) return;

        // Only kinds the library knows are brought in.
        if (!FileKinds.IsKnown(from))
        {
            a.brought.Refused++;
            return;
        }

        // A copy of the file still being written would be cut off wherever
        // the writing happens to be.
        if (IsBeingRecorded(new FileInfo(from)))
        {
            a.brought.Failed++;
            return;
        }

        // The original file name is kept unless it collides.
        var to = Path.Combine(into, Path.GetFileName(from));

        // The clip would land on top of itself.
        if (string.Equals(Path.GetFullPath(from), Path.GetFullPath(to), StringComparison.OrdinalIgnoreCase))
        {
            // Moving a file onto its own place leaves nothing to do, so it returns without being
            // counted.
            if (a.moving) return;
            // Copying a file onto itself gives the copy a free name beside the original.
            to = FreeName(into, Path.GetFileName(from));
        }
        else if (File.Exists(to) || Directory.Exists(to))
        {
            // Two different files sharing one name: the file already there
            // stays, the new one goes under a free name.
            to = FreeName(into, Path.GetFileName(from));
        }

        // On OneDrive the cheap move is a rename, not a fresh copy.
        if (a.moving && OnOneDrive(from, into))
        {
            try
            {
                Directory.CreateDirectory(into);
                File.Move(from, to);
            }
            catch (Exception) { }
            // The result is judged by where the file ended up, not by whether Move threw, so a
            // rename that did finish still counts.
            if (!File.Exists(from) && File.Exists(to))
            {
                a.moved(from, to);
                a.brought.Made.Add((from, to, true));
                a.brought.Written++;
                return;
            }
            // The rename failed; fall through to the copy below.
        }

        // Never present the unfinished copy under its final name: it is
        // written as .part and renamed once complete.
        var part = to + ".part";
        try
        {
            Directory.CreateDirectory(into);
            // The copy goes to the .part name first, so an interrupted copy never sits under the
            // final name.
            a.copy(from, part, a.stop);
            File.Move(part, to);
        }
        catch (Exception)
        {
            // A failed or cancelled copy leaves no .part file behind.
            try { File.Delete(part); } catch (Exception) { /* nothing there */ }
            a.brought.Failed++;
            return;
        }

        if (a.moving)
        {
            // The library's own copy is safe at this point; if the original
            // cannot be removed (in use, read-only), it stays where it was.
            try { File.Delete(from); }
            catch (Exception)
            {
                // The copy succeeded, so Written is not raised; the pair is recorded as not moved.
                a.brought.Stayed++;
                a.brought.Made.Add((from, to, false));
                return;
            }
            a.moved(from, to);
        }
        // The third value is true only when the original was removed.
        a.brought.Made.Add((from, to, a.moving));
        a.brought.Written++;
    }

    internal static MenuItem FilterRow(Action pressed)
    {
        var row = MenuRows.Row("", true, null);
        row.Click += (_, _) => pressed();
        return row;
    }

    private void ToggleMatchAny()
    {
        _matchAny = !_matchAny;
        // With every mark required, Videos and Pictures are not kept together; Pictures is the one
        // dropped.
        if (!_matchAny && _narrowing.HasFlag(Narrowing.Videos | Narrowing.Pictures))
        {
            _narrowing &= ~Narrowing.Pictures;
        }
        // Likewise Recordings gives way to Replays.
        if (!_matchAny && _narrowing.HasFlag(Narrowing.Replays | Narrowing.Recordings))
        {
            _narrowing &= ~Narrowing.Recordings;
        }
        SayFilters();
        // The list is rebuilt only while filtering is on; otherwise only the label changes.
        if (Filtering) Relist();
    }

    /// A calendar day inside a file name: year, month and day, or two
    /// two-digit fields followed by the year. The separator may be '-', '_',
    /// '.' or a space, and is the same both times.
    private static readonly Regex DayInName = new(
        @"(?<![0-9])(?:(?:19|20)[0-9]{2}([-_. ]?)[0-3][0-9]\1[0-3][0-9]|[0-3][0-9]([-_. ])[0-3][0-9]\2(?:19|20)[0-9]{2})(?![0-9])",
        RegexOptions.CultureInvariant);

    private static readonly Dictionary<string, Regex> Shapes = new(StringComparer.Ordinal);

    private static readonly object ShapeGate = new();
    internal static Task StoresMoved { get; private set; } = Task.CompletedTask;

    static readonly TimeSpan SayCopying = TimeSpan.FromSeconds(1);

    static readonly TimeSpan UndoFor = TimeSpan.FromMinutes(1);

    private static readonly (Narrowing Flag, string Word)[] Narrowings =
    {
        (Narrowing.Favorites, "Favorites"),
        (Narrowing.Hdr, "HDR"),
        (Narrowing.Replays, "Replays"),
        (Narrowing.Recordings, "Recordings"),
        (Narrowing.Videos, "Videos"),
        (Narrowing.Pictures, "Pictures"),
    };

    /// <summary>
    /// A weak table lets a menu and its page be collected once the menu is no longer referenced.
    /// </summary>
    private static readonly ConditionalWeakTable<ContextMenu, LibraryView> Lent = new();
}
