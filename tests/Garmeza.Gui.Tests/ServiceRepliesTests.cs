/*
 * Unit tests of the parsers that turn the service's reply lines and the settings file into values:
 * save stamps, INI values, licence status and update status. Each test feeds literal lines
 * straight to a parser, with no window and no service running.
 */
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Tests;

// The rules by which the window reads the service's replies.
public class ServiceRepliesTests
{
    [Fact]
    public void A_save_is_taken_only_when_the_file_had_not_moved_under_it()
    {
        // The written stamp is taken only when the before-stamp equals the one held: before=5 with
        // 5 held gives 9, before=4 keeps 5, and no before line keeps 5.
        Assert.Equal(9, SettingsStamp.AfterSave(5, ["settings_before=5", "settings_written=9"]));
        Assert.Equal(5, SettingsStamp.AfterSave(5, ["settings_before=4", "settings_written=9"]));
        Assert.Equal(5, SettingsStamp.AfterSave(5, ["settings_written=9"]));
        // With the "games" prefix only games_before and games_written count, so the
        // settings_written=1 line is ignored and 3 becomes 7.
        Assert.Equal(7, SettingsStamp.AfterSave(3, ["games_before=3", "games_written=7", "settings_written=1"], "games"));
    }

    [Fact]
    public void The_settings_file_keeps_text_values_whole_and_drops_notes_from_others()
    {
        // Sections and keys are read in lower case ("Video"/"FPS" as video.fps), CRLF endings are
        // accepted, and keys before the first section are read with a leading dot.
        var ini = IniDocument.Parse("top=1\r\n[Video]\nFPS = 60 ; frames\npreset_name = a;b ; c\n# note\n[storage]\nreplay_directory=/x ;y\n");
        Assert.Equal("60", ini.Value("video.fps"));
        // The "; frames" note is dropped from the number, but text values such as preset_name and
        // replay_directory keep their ';' parts whole.
        Assert.Equal("a;b ; c", ini.Value("video.preset_name"));
        Assert.Equal("/x ;y", ini.Value("storage.replay_directory"));
        Assert.Equal("1", ini.Value(".top"));
        Assert.Equal("", ini.Value("video.missing"));
    }

    [Fact]
    public void A_licence_reply_reads_its_flags_and_offers_more_days_only_near_a_trials_end()
    {
        var now = new DateTime(2026, 12, 13, 12, 0, 0, DateTimeKind.Local);
        // Turns a day offset from now, in local time, into Unix seconds, as period_end carries
        // them.
        long In(int days) => new DateTimeOffset(now.AddDays(days)).ToUnixTimeSeconds();
        var trial = LicenseStatus.Parse(["state=active", "kind=trial", $"period_end={In(2)}", "extend=1", "renews=yes", "buy_url=https://x/?a=b"]);
        // "yes" is not read as a flag: Renews comes out as -1.
        Assert.Equal(-1, trial.Renews);
        Assert.Equal("https://x/?a=b", trial.BuyUrl);
        // Extra days are offered for a trial that ends in 2 days, but not for one that ends in 5,
        // and never for a paid licence.
        Assert.True(trial.CanAddDays(now));
        Assert.False((trial with { PeriodEnd = In(5) }).CanAddDays(now));
        Assert.False((trial with { Kind = "paid" }).CanAddDays(now));
        // waiting=removed sets Removed.
        Assert.True(LicenseStatus.Parse(["state=none", "waiting=removed"]).Removed);
    }

    [Fact]
    public void An_update_reply_keeps_its_notes_in_order_and_reads_an_odd_percent_as_unknown()
    {
        var status = UpdateStatus.Parse(["state=available", "note=one", "note=two", "percent=150", "downloading=true"]);
        Assert.True(status.Available);
        Assert.Equal(["one", "two"], status.Notes);
        // 150 is read as 100, -5 is read as -1, and downloading=true does not set Downloading.
        Assert.Equal(100, status.Percent);
        Assert.False(status.Downloading);
        Assert.Equal(-1, UpdateStatus.Parse(["percent=-5"]).Percent);
        // SameAs is true without the downloading line but false when a note is missing.
        Assert.True(status.SameAs(UpdateStatus.Parse(["state=available", "note=one", "note=two", "percent=150"])));
        Assert.False(status.SameAs(UpdateStatus.Parse(["state=available", "note=one", "percent=150"])));
    }
}
