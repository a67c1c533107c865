using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Media;

/// <summary>
/// A caption model the speech engine runs: the small one any processor can take, and the
/// large one for a graphics card. Models are kept in the local data folder, beside a
/// downloaded engine, and fetched from their pinned source.
/// </summary>
public sealed class SpeechModel
{
    public static SpeechModel Small { get; } = new("speech-small.bin", null);
    public static SpeechModel Turbo { get; } = new("speech-turbo.bin", null);

    /// <summary>The folder the speech engine and its models are downloaded into.</summary>
    public static string Folder => Path.Combine(KnownFolders.Local, "speech");

    readonly string _file;

    SpeechModel(string file, PinnedFetch.Pin? pinned)
    {
        _file = file;
        Pinned = pinned;
    }

    /// <summary>Where the model is fetched from; null where no source is pinned in this build.</summary>
    public PinnedFetch.Pin? Pinned { get; }

    /// <summary>Where the model lives on this machine.</summary>
    public string PathOf => Path.Combine(Folder, _file);

    /// <summary>Whether the model is on this machine.</summary>
    public bool Present => File.Exists(PathOf);

    /// <summary>The size of its download, 0 where none is pinned.</summary>
    public long Bytes => Pinned?.Packed ?? 0;

    /// <summary>Fetches the model into <see cref="PathOf"/>; throws <see cref="SpeechException"/> where it cannot.</summary>
    public Task DownloadAsync(IProgress<double> progress, CancellationToken cancel) =>
        SpeechEngine.FetchAsync(Pinned, PathOf, progress, cancel);

    /// <summary>
    /// Checks the model against its pin on a worker and removes it where it does not match, so
    /// it shows as missing and is downloaded again.
    /// </summary>
    public Task CheckAsync() => Task.Run(() =>
    {
        if (Pinned is not { } pin || !Present || PinnedFetch.Matches(PathOf, pin.Bytes, pin.Sha256)) return;
        try { File.Delete(PathOf); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    });
}
