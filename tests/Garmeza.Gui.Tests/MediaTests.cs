/*
 * Tests of the media layer against the libraries built beside the test assembly: probing, opening,
 * seeking, playing and drawing frames, thumbnails, saving a still, and speech to text. Every file
 * used is four bytes written under the temp folder with a unique name and the extension the test
 * needs, so lengths such as 10 s come from the loaded libraries, not from the files. Each made
 * path is recorded and deleted in Dispose, and File.Delete does not throw for a path that a test
 * already removed.
 */
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Garmeza.Gui.Media;

namespace Garmeza.Gui.Tests;

// The media layer over the stand-in libraries (stubs/garmeza_media, stubs/garmeza_speech), which are
// built beside the test assembly: every existing clip there is 10 s of 1280x720 at 30 fps.
public class MediaTests : IDisposable
{
    readonly List<string> _made = [];

    string Made(string extension)
    {
        // The "N" format gives 32 hex digits without hyphens, so concurrent tests never pick the
        // same name.
        var path = Path.Combine(Path.GetTempPath(), $"garmeza-media-{Guid.NewGuid():N}{extension}");
        File.WriteAllBytes(path, [0, 1, 2, 3]);
        _made.Add(path);
        return path;
    }

    public void Dispose() => _made.ForEach(File.Delete);

    /// <summary>
    /// AvaloniaFact is used because WriteableBitmap needs Avalonia's platform to be set up.
    /// </summary>
    [AvaloniaFact]
    public void A_clip_opens_reports_its_length_seeks_plays_and_gives_a_frame()
    {
        var clip = Made(".mp4");
        // None means the media libraries loaded.
        Assert.Equal(PlayerTrouble.None, Clips.Trouble(out _));
        Assert.Equal(TimeSpan.FromSeconds(10), Clips.Probe(clip, out _, out _)!.Value.Duration);
        using var player = Player.Open(clip, 0, "", out var error)!;
        Assert.Equal("", error);
        Assert.Equal(10, player.Duration);
        player.Seek(4);
        Assert.Equal(4, player.Time);
        using var bitmap = new WriteableBitmap(new PixelSize(player.Width, player.Height), new Vector(96, 96),
            PixelFormat.Bgra8888, AlphaFormat.Opaque);
        // Frame draws into the BGRA bitmap sized from the player and reports the time it drew, 4
        // after seeking to 4.
        Assert.True(player.Frame(bitmap, out var shown));
        Assert.Equal(4, shown);
        player.Play();
        // 50 ms of playing must move the time past 4.
        Thread.Sleep(50);
        Assert.True(player.Playing && player.Time > 4);
    }

    [Fact]
    public void A_missing_clip_does_not_open_and_says_why()
    {
        var gone = Made(".mp4");
        File.Delete(gone);
        Assert.Null(Player.Open(gone, 0, "", out var error));
        Assert.NotEqual("", error);
        Assert.Null(Clips.Probe(gone, out _, out var unfinished));
        // A missing file is not reported as unfinished.
        Assert.False(unfinished);
    }

    [Fact]
    public void A_still_is_drawn_for_the_strip_and_a_screenshot_saves()
    {
        var clip = Made(".mp4");
        using (var reader = StillReader.Open(clip, 160, 90)!)
        {
            // 160×90 pixels at 4 bytes each is 57,600 bytes, with a row stride of 640; the buffer
            // is freed even if the assertion fails.
            var pixels = System.Runtime.InteropServices.Marshal.AllocHGlobal(160 * 90 * 4);
            try { Assert.Equal(5, reader.Frame(5, pixels, 160 * 4)); }
            finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(pixels); }
        }
        var screenshot = Made(".png");
        // A PNG probes as a still, and Player opens it as well.
        Assert.True(Clips.Probe(screenshot, out _, out _)!.Value.Still);
        using var still = Player.Open(screenshot, 0, "", out _)!;
        var copy = Made(".png");
        // Saved with quality 90, an all-zero PixelRect and a 64×36 size; the saved picture must
        // measure 64×36.
        Assert.True(still.SaveStill(copy, StillFormat.Png, 90, new PixelRect(0, 0, 0, 0), new PixelSize(64, 36), out _));
        Assert.Equal((64, 36), Player.PictureSize(copy));
    }

    [Fact]
    public async Task Captions_for_a_clip_come_back_and_a_missing_clip_fails()
    {
        Assert.True(Speech.Supported);
        var model = Made(".bin");
        using var speech = await Speech.OpenAsync(model, await Speech.CardAsync());
        // Transcribing the 10 s clip must finish unstopped, in English, with 4 lines that each
        // hold words; a path that does not exist must throw SpeechException.
        var heard = await speech.TranscribeAsync(Made(".mp4"), 0, 0, 10, null, false, 42, null, null, CancellationToken.None);
        Assert.False(heard.Stopped);
        Assert.Equal("en", heard.Language);
        Assert.Equal(4, heard.Lines.Count);
        Assert.All(heard.Lines, line => Assert.NotEmpty(line.Words));
        await Assert.ThrowsAsync<SpeechException>(() =>
            speech.TranscribeAsync(model + ".gone", 0, 0, 10, null, false, 42, null, null, CancellationToken.None));
    }
}
