using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>Files brought into the folder shown and put back out of the bin, and what other pages
/// ask the library about games.</summary>
public partial class LibraryView : UserControl, IHeaderTools, IKeepsPlace
{
    /// <summary>Copies or moves files and folders into the folder shown, off the window's thread
    /// and one bringing after another; says what came of it, with Undo where all of it came.</summary>
    private async Task BringInAsync(IReadOnlyList<string> paths, bool moving, string? key, bool undoable)
    {
        if (_settings is null) return;
        string folder = CurrentFolder();
        var stop = _stopBringing.Token;
        var before = _working;
        var done = new TaskCompletionSource();
        _working = done.Task;
        Brought brought;
        try
        {
            if (before is not null) await before;
            var bringing = Task.Run(() => Bring(paths, folder, moving, (from, to) =>
            {
                _starsMoved.Enqueue((from, to));
                _recordsMoved.Enqueue((from, to));
            }, stop));
            _bringing = bringing;
            // A bringing that takes a while says so, under the key its result will replace.
            if (key is not null && await Task.WhenAny(bringing, Task.Delay(SayCopying)) != bringing)
                SayBrought(new Brought(), moving, key);
            brought = await bringing;
        }
        finally
        {
            done.SetResult();
        }
        MoveStars();
        await TellRecordsMoved();
        Interlocked.Add(ref _broughtIn, brought.Written);
        UndoStep? undo = undoable && brought.Written > 0 && brought.Failed == 0 && brought.Stayed == 0
            ? UndoSteps.Done(new UndoStep { Back = () => Unbring(brought) })
            : null;
        Refresh(true);
        SayBrought(brought, moving, key, undo);
    }

    /// <summary>Puts what went to the bin since <paramref name="since"/> back where it was, on a
    /// thread of its own; answers with the paths that are back.</summary>
    internal static Task<IReadOnlyList<string>> PutBackAsync(IReadOnlyList<string> paths, DateTime since, nint owner)
        => paths.Count == 0
            ? Task.FromResult<IReadOnlyList<string>>([])
            : OnItsOwnThread(() => RecycleBin.Restore(paths, since, owner));

    /// <summary>A game's name the way the service writes it as a folder: what a file name cannot
    /// hold is replaced, and trailing dots and spaces go.</summary>
    public static string Foldered(string game)
        => new string((game ?? "").Trim().Select(FileKinds.NameSafe).ToArray()).TrimEnd('.', ' ');

    /// <summary>The program a game folder's recordings were made of, and the game's title: from
    /// the installed games, else from the programs the game list names.</summary>
    public static async Task<(string Program, string Title)?> GameOf(string game)
    {
        if (game.Length == 0) return null;
        foreach (var (install, names) in await Installed())
            if (names.Any(name => string.Equals(Foldered(name), game, StringComparison.OrdinalIgnoreCase)))
                return (install.Path, install.Name);
        foreach (var program in ListedPrograms?.Invoke() ?? [])
        {
            var names = await ProgramNames.GetOrAdd(program, NamesOf);
            if (names.Any(name => string.Equals(Foldered(name), game, StringComparison.OrdinalIgnoreCase)))
                return (program, names[0]);
        }
        return null;
    }

    /// <summary>A game's icon: the one kept for it, else its program's.</summary>
    public static async Task<Bitmap?> GameIcon(string game)
    {
        if (AppIcons.KeptFor(game) is { } kept) return kept;
        return await GameOf(game) is (var program, _) ? await AppIcons.LoadAsync(program) : null;
    }

    /// <summary>The installed games and the names each goes by, read again when the stores change.</summary>
    private static Task<IReadOnlyList<(InstalledGame, string[])>> Installed()
    {
        int changes = InstalledGames.Changes;
        if (_installed is null || _installedReading != changes)
        {
            _installedReading = changes;
            _installed = Task.Run(async () => (IReadOnlyList<(InstalledGame, string[])>)(await InstalledGames.ScanOnce())
                .Select(one => (one, new[] { one.Name })).ToList());
        }
        return _installed;
    }

    /// <summary>The names a program goes by: its own, then its file's.</summary>
    private static async Task<string[]> NamesOf(string program)
        => new[] { await Garmeza.Gui.Settings.ProgramNames.OfAsync(program), Path.GetFileNameWithoutExtension(program) }
            .Where(name => name.Length > 0).ToArray();

    /// <summary>What one file's bringing in needs and tells.</summary>
    private struct OneBrought
    {
        public CancellationToken stop;
        public Brought brought;
        public bool moving;
        public Action<string, string> moved;
        public Action<string, string, CancellationToken> copy;
    }

    /// <summary>SHFILEOPSTRUCTW, what the shell's file operation is told.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileOpStruct
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        public int fAnyOperationsAborted;
        public nint hNameMappings;
        public string? lpszProgressTitle;
    }
}
