/*
 * Checks three shared types against literal lines and temporary files: the parser for the engine's
 * key=value STATS reply, the loader for the tab-separated record of files the service wrote, and
 * the copying of file times from one file to another. Each test builds its input, calls the type
 * once or twice, and asserts on what comes back. The temp files are deleted at the end.
 */
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Settings;
using Garmeza.Gui.Views;

namespace Garmeza.Gui.Tests;

// The rules of the shared types: the STATS reply, the service's record of what it wrote, file times.
public class SharedTypesTests
{
    [Fact]
    public void Stats_read_flags_numbers_paths_and_repeated_folders()
    {
        // Each line is split at its first equals sign only, so target_path keeps "a=b". The line
        // with no sign is passed over. Both notice_seq=oops and events_port_taken=70000 are
        // expected to read as 0 rather than throw.
        var stats = EngineStats.Parse(["running=1", "paused=true", "buffered_seconds=12.5", "width=1920",
            "target_path=/games/a=b/x", "saved_elsewhere=/one", "saved_elsewhere=/two", "notice_seq=oops",
            "events_port_taken=70000", "gamelist_written=4", "no equals sign"]);
        Assert.True(stats.Running);
        // The word "true" does not set a flag here, while running=1 does.
        Assert.False(stats.Paused);
        Assert.Equal(12.5, stats.BufferedSeconds);
        Assert.Equal(1920, stats.Width);
        Assert.Equal("/games/a=b/x", stats.TargetPath);
        // A repeated key collects every value, in line order.
        Assert.Equal(["/one", "/two"], stats.SavedElsewhere);
        Assert.Equal(0, stats.NoticeSeq);
        Assert.Equal(0, stats.EventsPortTaken);
        Assert.Equal(4, stats.GameListWritten);
        // An absent tray_shown is null, while an explicit 0 is false, so callers can tell a
        // missing field from one that is off.
        Assert.Null(stats.TrayShown);
        Assert.False(EngineStats.Parse(["tray_shown=0"]).TrayShown);
    }

    [Fact]
    public void The_written_record_takes_the_last_line_of_a_file_and_ignores_case()
    {
        var file = Path.GetTempFileName();
        // The fields are path, kind, clip flag and match. The second line differs from the first
        // only in case and wins, so A.MP4 reads as a recording clip with no match. The last line
        // has only two fields.
        File.WriteAllLines(file, ["/v/A.mp4\treplay\t0\tEUW1_1", "/v/a.mp4\trecording\t1\t", "/v/b.png\tscreenshot"]);
        var record = WrittenRecord.Load(file);
        Assert.Equal(FileKind.Recording, record.KindOf("/v/A.MP4"));
        Assert.True(record.IsClip("/v/a.mp4"));
        Assert.Null(record.MatchOf("/v/a.mp4"));
        Assert.Equal(FileKind.Screenshot, record.KindOf("/v/b.png"));
        Assert.Null(record.KindOf("/v/c.mp4"));
        // A missing file yields an empty record, not an exception.
        Assert.Empty(WrittenRecord.Load(file + ".gone").Paths);
        File.Delete(file);
    }

    [Fact]
    public void Times_read_from_one_file_are_stamped_on_another()
    {
        var (from, to) = (Path.GetTempFileName(), Path.GetTempFileName());
        // The time is in whole seconds with its Kind set to UTC, so it can be compared exactly
        // with GetLastWriteTimeUtc.
        var then = new DateTime(2025, 3, 4, 5, 6, 7, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(from, then);
        // Of returns null for a missing file (as checked below), hence the null-forgiving
        // operator.
        FileTimes.Of(from)!.Stamp(to, KeptTimes.Written);
        Assert.Equal(then, File.GetLastWriteTimeUtc(to));
        Assert.Null(FileTimes.Of(from + ".gone"));
        File.Delete(from);
        File.Delete(to);
    }
}
