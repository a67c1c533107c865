using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Media;

/// <summary>
/// The speech engine library, garmeza_speech: shipped beside the app, or downloaded once into
/// the local data folder. <see cref="Speech"/> loads it from <see cref="PathOf"/>.
/// </summary>
public static class SpeechEngine
{
    /// <summary>The library's file name on this system.</summary>
    public static string LibraryFile { get; } = OperatingSystem.IsWindows() ? "garmeza_speech.dll" : "libgarmeza_speech.so";

    /// <summary>Where the engine is fetched from; null where no source is pinned in this build.</summary>
    public static PinnedFetch.Pin? Pinned { get; } = null;

    /// <summary>Where the engine is: beside the app first, then where it was downloaded; null where neither.</summary>
    public static string? PathOf
    {
        get
        {
            foreach (var folder in new[] { AppContext.BaseDirectory, SpeechModel.Folder })
            {
                var path = Path.Combine(folder, LibraryFile);
                if (File.Exists(path)) return path;
            }
            return null;
        }
    }

    /// <summary>Whether the engine is on this machine.</summary>
    public static bool Present => PathOf is not null;

    /// <summary>Whether the engine is here or can be fetched.</summary>
    public static bool Obtainable => Present || Pinned is not null;

    /// <summary>Fetches the engine into the local data folder.</summary>
    public static Task DownloadAsync(IProgress<double> progress, CancellationToken cancel) =>
        FetchAsync(Pinned, Path.Combine(SpeechModel.Folder, LibraryFile), progress, cancel);

    /// <summary>
    /// Fetches a pinned file to <paramref name="target"/>, its failures said as a <see cref="SpeechException"/>.
    /// </summary>
    internal static async Task FetchAsync(PinnedFetch.Pin? pinned, string target, IProgress<double> progress, CancellationToken cancel)
    {
        if (pinned is null) throw new SpeechException(Language.Of("There is no download for this in this build."));
        try { await PinnedFetch.FetchAsync(pinned, target, progress, cancel).ConfigureAwait(false); }
        catch (PinnedFetch.Failure failure)
        {
            throw new SpeechException(Language.Of(failure.Kind switch
            {
                PinnedFetch.Trouble.Damaged => "The download arrived damaged.",
                PinnedFetch.Trouble.TooFull => "There is not enough room on the disk for the download.",
                _ => "The download could not be reached.",
            }), failure);
        }
    }
}
