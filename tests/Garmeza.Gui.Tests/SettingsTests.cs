/*
 * Checks the settings rules without a service or window. SettingsModel takes INI text, records
 * edits and builds what a save would send, and IniDocument.Parse is read back through dotted
 * section.key names. SettingCatalog answers lookups and searches, and a headless SettingsPage
 * reports what it opens and searches through its events.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Garmeza.Gui.Settings;
using Garmeza.Gui.Views;

namespace Garmeza.Gui.Tests;

// The rules of the settings model: what a save sends, how the service's INI is read, and how the
// catalog finds settings.
public class SettingsTests
{
    [Fact]
    public void A_shorter_replay_brings_the_clip_down_and_a_rate_carries_its_auto_switch_once()
    {
        var model = new SettingsModel();
        // The stored save window of 60 seconds is longer than the 30-second replay set next, so
        // the payload must bring service.save_seconds down to 30 as well.
        model.Load("[replay]\nduration_seconds = 120\n[service]\nsave_seconds = 60\n[video]\nbitrate_auto = false\n");
        model.Set("replay.duration_seconds", "30");
        model.Set("video.bitrate_kbps", "20000");
        var sent = model.PendingPayload();
        Assert.Contains("service.save_seconds=30\n", sent);
        // Only the rate was set, yet the stored false auto switch is sent along with it.
        Assert.Contains("video.bitrate_auto=false\n", sent);

        model.Set("video.bitrate_auto", "true");
        // Setting the switch itself afterwards must not send it twice; the empty piece after the
        // last newline does not match the predicate.
        Assert.Single(model.PendingPayload().Split('\n'), line => line.StartsWith("video.bitrate_auto=", StringComparison.Ordinal));
    }

    [Fact]
    public void Sent_edits_are_no_longer_pending()
    {
        var model = new SettingsModel();
        model.Load("[audio]\nenabled = true\n");
        model.Set("audio.enabled", "false");
        Assert.True(model.IsDirty);
        // Committing what Pending returned clears IsDirty, while Value keeps answering with the
        // edited value.
        model.Commit(model.Pending());
        Assert.False(model.IsDirty);
        Assert.Equal("false", model.Value("audio.enabled"));
    }

    [Fact]
    public void The_ini_lowers_names_cuts_notes_but_keeps_free_text()
    {
        // A key before any section is read as ".top". Names are lowered, so the later fps line
        // replaces FPS, and a line without an equals sign is passed over.
        var ini = IniDocument.Parse("top = 1\r\n[Video]\nFPS = 60 ; frames\n# note\nfps = 120\n[storage]\nreplay_directory = /games;clips ; here\nno equals\n");
        Assert.Equal("1", ini.Value(".top"));
        Assert.Equal("120", ini.Value("video.fps"));
        // The directory value keeps its semicolons and the text after them.
        Assert.Equal("/games;clips ; here", ini.Value("storage.replay_directory"));
        // A missing key gives an empty string.
        Assert.Equal("", ini.Value("video.missing"));
    }

    [Fact]
    public void The_catalog_finds_settings_pages_and_search_results()
    {
        Assert.Equal(SettingKind.Integer, SettingCatalog.Setting("replay.duration_seconds")!.Kind);
        // An unknown id falls back to the home page.
        Assert.Equal("home", SettingCatalog.LandingPageOf("nowhere"));

        // Search answers with a category of its own, id "search", and each setting in it carries
        // the page it belongs to.
        var found = SettingCatalog.Search("bitrate");
        Assert.Equal("search", found.Id);
        Assert.Contains(found.Settings, setting => setting.DottedKey == "video.bitrate_kbps" && setting.Page.Length > 0);
        Assert.Empty(SettingCatalog.Search("zzzqqq").Settings);
    }

    [Fact]
    public void An_overlay_order_that_leaves_a_card_out_gives_it_its_default_place()
    {
        // The missing input_overlay comes back in its default place, between the two that were
        // given.
        Assert.Equal(["webcam", "input_overlay", "captions"], OverlayOrder.Of("webcam,captions"));
    }

    [Fact]
    public void Wording_follows_the_system_it_runs_on()
    {
        var said = SettingCatalog.Setting("audio.output_device")!.Description;
        Assert.Contains(OperatingSystem.IsWindows() ? "Windows Default" : "System Default", said);
    }

    [AvaloniaFact]
    public void The_sidebar_opens_pages_and_the_search_box_searches()
    {
        var page = new SettingsPage();
        var seen = new List<string>();
        page.CategoryPicked += category => seen.Add("picked " + category.Id);
        page.CategoryRequested += category => seen.Add("shown " + category.Id);
        string? searched = null;
        page.SearchChanged += text => searched = text;

        page.Open("updates");
        // Opening raises CategoryPicked before CategoryRequested.
        Assert.Equal(["picked updates", "shown updates"], seen);
        page.Search.Text = " bitrate ";
        // The search is raised only once queued UI work runs, and it arrives trimmed.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("bitrate", searched);
        // A setting's key opens the page it is on, and leaves the search.
        page.Open("audio.microphone");
        Assert.Equal("shown audio", seen[^1]);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("", page.Search.Text);
        // Clearing the box through Open raises no new SearchChanged, so the last search seen is
        // still "bitrate".
        Assert.Equal("bitrate", searched);
    }
}
