using System.Buffers;
using System.Collections.Concurrent;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public partial class LibraryView : UserControl, IHeaderTools, IKeepsPlace
{
    /// <summary>
    /// Pairs a tab's folder path with the menu item that removes it, so one tag carries both.
    /// </summary>
    private sealed record FolderTabTag(string Path, MenuItem Remove);

    /// <summary>
    /// A tab's memory: how far down its list it had got, how it had sorted or searched the
    /// list, and where its rows stood.
    /// </summary>
    private sealed class TabState
    {
        /// <summary>
        /// Empty strings mean no subfolder and no search, so a fresh tab needs no null checks.
        /// </summary>
        public string Sub = "";
        public string Search = "";
        public double Scroll;

        public int Order;
    }

    /// <summary>
    /// What one folder looked like when it was looked at.
    /// </summary>
    private sealed record Found(List<FileInfo> Files, List<(DirectoryInfo To, int In)> Folders, int AllCount, bool Cut)
    {
        /// <summary>
        /// The usual thing: no subfolders and no total count.
        /// </summary>
        public static Found Of(List<FileInfo> files, bool cut = false) => new(files, [], -1, cut);
    }

    /// <summary>
    /// The scan in flight.
    /// </summary>
    private sealed class Reading
    {
        public required string Of { get; init; }

        public required Task<Found> Files { get; init; }

        /// <summary>
        /// Settable after creation, so a caller that finds this scan already running can mark it
        /// instead of starting another.
        /// </summary>
        public bool Force { get; set; }

        public bool Again { get; set; }
    }

    /// <summary>
    /// A placeholder that stands at the height it is given until its content is built.
    /// </summary>
    private sealed class Unbuilt : Control
    {
        private readonly Func<double> _tall;

        public Unbuilt(Func<double> tall) => _tall = tall;

        /// <summary>
        /// Width falls back to 208 when the available width is unbounded, since a control cannot
        /// measure to infinity; the height is read from the delegate on every measure, so it
        /// follows changes without rebuilding the placeholder.
        /// </summary>
        protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize) =>
            new Avalonia.Size(double.IsFinite(availableSize.Width) ? availableSize.Width : 208,
                _tall());
    }

    /// <summary>
    /// What a saved file's name says: its kind, when it was made, and whether it is a clip.
    /// </summary>
    public readonly record struct WrittenName(FileKind Kind, DateTime When, bool Clip = false);

    /// <summary>
    /// What a move of files did while it ran.
    /// </summary>
    private sealed class Brought
    {
        /// <summary>
        /// Each entry records a source path, its destination and a flag, in the order the moves
        /// were made.
        /// </summary>
        public readonly List<(string From, string To, bool Card)> Made = [];

        public readonly List<string> Folders = [];
        public int Failed;

        public int Refused;

        public int Stayed;

        public int Written;
    }

    /// <summary>What the bin held when its list was read: the paths, and when the list was taken.</summary>
    private sealed record Binned(IReadOnlyList<string> Paths, DateTime Since, DateTime At,
        IReadOnlyList<((string Original, byte[] Hash) Slot, IReadOnlyList<string> Paths)> Matches);
}
