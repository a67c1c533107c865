/*
 * Builds the whole settings catalog once, in static initializers: every settings page is a
 * SettingCategory of SettingDescriptor rows, and Groups orders those pages for the sidebar. Rows
 * that several pages share come from helpers: VideoRows, StorageRows, StatusRow and ShownRow. A
 * page reuses a helper's rows by copying them with `with` and adding its own ShownWhen or
 * EnabledWhen conditions. Those conditions are plain strings, joined by "," or "|", with "=" and
 * "!=" tests. Categories flattens Groups into one list, and the lookups read from it: Setting,
 * PageRowOf, PageIdOf and the per-game lists. Search joins page rows from PagesNamed with matching
 * setting rows and keeps only the first row for each dotted key.
 */
using System.Collections.Generic;
using System.Linq;

namespace Garmeza.Gui.Settings;

/// <summary>
/// Static fields are initialized in the order they are written, and several read fields above them.
/// OverlaysCategory spreads the Webcam, Input Overlay and Captions pages' settings.
/// NotificationsCategory uses ClipActions. Groups lists every category field, and Categories
/// flattens Groups. PerGameSettings and PerGameStorage search Categories and StorageCategory. If
/// one of these moves above a field it reads, it sees null, and type initialization throws the
/// first time SettingCatalog is touched. Synonyms and ShownOnChoices are only read when a method or
/// property runs, so their place in the file does not matter.
/// </summary>
public static class SettingCatalog
{
    // Every text worded for Windows, beside its wording for other systems
    private static List<string>? _systemTwins;

    // This system's wording of a text, noting both wordings as a pair
    private static string OnThisSystem(string windows, string elsewhere)
    {
        // OnThisSystem is first called from static initializers, while the category fields are
        // being built. The list is therefore made on the first call, not by an initializer of its
        // own. Each later call adds to the same list. Identical texts are not merged, so a wording
        // passed twice is stored twice.
        _systemTwins ??= new List<string>();
        // The Windows wording is added before the other one, so even positions hold Windows
        // wordings and each odd position holds its partner. AudioCategory's output device note is
        // the first call made during static setup, so its two wordings sit at positions 0 and 1.
        _systemTwins.Add(windows);
        _systemTwins.Add(elsewhere);
        // The Windows wording is what this method returns on Windows, the other wording elsewhere.
        return System.OperatingSystem.IsWindows() ? windows : elsewhere;
    }

    // One listing's video rows as they appear under `section`: the replay's under video.*, the recording's under recording.*
    private static IEnumerable<SettingDescriptor> VideoRows(string section, string heading) => new[]
    {
        new SettingDescriptor(section, "preset_name", "Preset", SettingKind.VideoPreset, null, 0, int.MaxValue, 1, "", "", heading),
        new SettingDescriptor(section, "resolution", "Resolution", SettingKind.Choice,
            new List<SettingChoice>
            {
                new("native", "Native"), new("2160", "4K"), new("1440", "1440p"), new("1080", "1080p"), new("720", "720p")
            },
            0, int.MaxValue, 1, "",
            "Native records the screen as it is. Anything smaller scales the picture down, which takes less memory and less of the GPU. A screen already smaller than the choice is recorded as it is.", heading),
        new SettingDescriptor(section, "fps", "Framerate", SettingKind.Integer, null, 10, 480, 10, "fps", "", heading),
        new SettingDescriptor(section, "codec", "Codec", SettingKind.Choice,
            new List<SettingChoice> { new("h264", "H.264"), new("hevc", "HEVC"), new("av1", "AV1") }, 0, int.MaxValue, 1, "",
            "H.264 plays anywhere, at the cost of quality or file size.\nHEVC achieves higher quality and takes less space, while having broad compatibility.\nAV1 offers the best compression efficiency but compatibility is limited.", heading),
        new SettingDescriptor(section, "hdr", "HDR recording", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
            "Records HDR content in HDR. If the content is in SDR, it will automatically be saved as such unless it is recording a display. Requires HEVC or AV1 and a compatible display with HDR enabled.", heading,
            ShownWhen: "capture.dynamic_range!=sdr"),
        new SettingDescriptor(section, "bitrate_auto", "Automatic bitrate", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
            "Works the bitrate out from what is being recorded: its resolution, the framerate and the codec.", heading,
            ShownWhen: $"{section}.rate_control!=cqp"),
        new SettingDescriptor(section, "rate_control", "Rate control", SettingKind.Choice,
            new List<SettingChoice>
            {
                new("vbr", "Variable bitrate"), new("cbr", "Constant bitrate"), new("cqp", "Constant quality")
            },
            0, int.MaxValue, 1, "",
            "Variable bitrate adjusts the bitrate based on the complexity of the scene, up to the maximum below.\nConstant bitrate makes the space a recording takes predictable, but complex scenes might look worse and static scenes may take more space than necessary.\nConstant quality adapts every scene to maintain the ideal quality, so busy scenes can take a lot of space but static scenes will take less.", heading,
            "", "", $"{section}.bitrate_auto"),
        new SettingDescriptor(section, "bitrate_kbps", "Bitrate", SettingKind.Integer, null, 1000, 500000, 1000, "kbps",
            "Higher looks better, especially on busy and fast paced scenes, but takes more space.", heading,
            "", "", $"{section}.bitrate_auto", $"{section}.rate_control!=cqp"),
        new SettingDescriptor(section, "max_bitrate_percent", "Maximum bitrate", SettingKind.Multiplier, null, 100, 400, 10, "",
            "How far above the bitrate a busy scene may go. Automatic holds this at 1.5x.", heading,
            "", "", $"{section}.bitrate_auto", $"{section}.rate_control=vbr"),
        new SettingDescriptor(section, "preset", "Encoder preset", SettingKind.EncoderPreset, null, 0, int.MaxValue, 1, "",
            "Slower settings use more GPU resources to provide better quality, the faster settings do the opposite.\nDefault is recommended in almost every scenario, but if you have spare performance you can try slower settings; and if you're struggling with performance, you can try faster settings.", heading),
    };

    // One kind's storage rows under a heading: replays with the limit they can share with recordings, recordings with their own or the replays' settings, screenshots with their kept originals
    private static IEnumerable<SettingDescriptor> StorageRows(FileKind kind, string heading)
    {
        // These three words come from FileKinds. The prefix goes into every storage key of this
        // kind. The singular noun appears only in the age rule's note, and the plural noun in
        // labels and the other notes. Were the prefix "replay", the first row's key would be
        // storage.replay_directory and its cleanup switch storage.replay_cleanup. These same keys
        // are what PerGameStorage looks up in StorageCategory.
        string prefix = FileKinds.Prefix(kind), noun = FileKinds.Noun(kind), nouns = FileKinds.Nouns(kind);
        // The clean-ups of which any one makes the deleting settings matter
        string whose = $"storage.{prefix}_cleanup|storage.{prefix}_age_cleanup"
            + (kind == FileKind.Replay ? "|storage.shared_cleanup" : "");
        // The first four rows sit at fixed positions: 0 is the folder, 1 is the file name pattern,
        // 2 is the size cleanup switch and 3 is its limit. The replay branch below changes
        // positions 2 and 3 by index, so inserting a row ahead of them would put its conditions on
        // the wrong rows. The cleanup switch passes the limit row's key in its last argument, and
        // the limit row names the switch's key in its own argument list. Each pair therefore
        // points at the other. The limit runs from 1024 to 67108864 in steps of 1024, with "GB" as
        // its unit.
        var rows = new List<SettingDescriptor>
        {
            new("storage", $"{prefix}_directory", "Save to", SettingKind.Directory, null, 0, int.MaxValue, 1, "", "", heading),
            new("storage", $"{prefix}_filename_pattern", "File name", SettingKind.Text, null, 0, int.MaxValue, 1, "",
                "%g is the game, %Y-%m-%d the date and %H-%M-%S the time. The extension is added for you.", heading),
            new("storage", $"{prefix}_cleanup", $"Delete {nouns} when storage reaches", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
                $"When your {nouns} take up this much space, the oldest are deleted to make room.", heading,
                "", "", "", "", "", false, "", null, "", $"storage.{prefix}_limit_mb"),
            new("storage", $"{prefix}_limit_mb", "Storage limit", SettingKind.Gigabytes, null, 1024, 67108864, 1024, "GB", "", heading,
                "", $"storage.{prefix}_cleanup", "", "", "", false, "", null, "", "", "", true),
        };
        // The replays' own limit gives way to the shared one while recordings use the replays' settings
        if (kind == FileKind.Replay)
        {
            // Records are immutable, so `with` makes a copy that differs only in ShownWhen, and
            // that copy replaces the row in place. ShownWhen is set outright, not joined with an
            // existing condition. Row 2 is the replays' own size cleanup switch.
            rows[2] = rows[2] with { ShownWhen = "storage.recording_use_replay_settings!=true" };
            // Row 3, the replays' own storage limit, gets the same condition as its switch. The
            // pair therefore appears and disappears together.
            rows[3] = rows[3] with { ShownWhen = "storage.recording_use_replay_settings!=true" };
            // The shared switch is shown only when recording_use_replay_settings is true. The
            // replays' own pair above is shown only when it is not true, so at any time one pair
            // or the other is shown. The last argument names shared_limit_mb, pairing this switch
            // with the limit row added next. Because the shared rows are appended here, they come
            // after the replays' own limit and before the age rows.
            rows.Add(new("storage", "shared_cleanup", "Delete replays and recordings when storage reaches", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
                "When your replays and recordings take up this much space together, the oldest are deleted to make room.", heading,
                "", "", "", "", "storage.recording_use_replay_settings=true", false, "", null, "", "storage.shared_limit_mb"));
            // This limit mirrors the per-kind limit row: the same range, step, unit and trailing
            // true. It names storage.shared_cleanup in the slot where the per-kind limit names its
            // own cleanup switch, and it repeats the switch's ShownWhen so the two stay together.
            rows.Add(new("storage", "shared_limit_mb", "Storage limit", SettingKind.Gigabytes, null, 1024, 67108864, 1024, "GB", "", heading,
                "", "storage.shared_cleanup", "", "", "storage.recording_use_replay_settings=true", false, "", null, "", "", "", true));
        }
        // Every kind gets these rows after the size rows. The age switch is paired with its days
        // limit in the same way as the size switch. The limit allows 1 to 3650 days. The last two
        // rows take `whose` as EnabledWhen. For the replay kind that string is the replay cleanup
        // key, then the replay age cleanup key, then storage.shared_cleanup, separated by "|". The
        // other kinds get only their own two keys.
        rows.AddRange(new[]
        {
            new SettingDescriptor("storage", $"{prefix}_age_cleanup", $"Delete {nouns} older than", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
                $"Any {noun} older than this is deleted, even before storage reaches its limit.", heading,
                "", "", "", "", "", false, "", null, "", $"storage.{prefix}_max_age_days"),
            new SettingDescriptor("storage", $"{prefix}_max_age_days", "Age limit", SettingKind.Integer, null, 1, 3650, 1, "days", "", heading,
                "", $"storage.{prefix}_age_cleanup", "", "", "", false, "", null, "", "", "", true),
            new SettingDescriptor("storage", $"{prefix}_permanent_delete", "Delete permanently", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
                $"When enabled, {nouns} are permanently deleted without going to the Recycle Bin.\nIf disabled, you can recover deleted {nouns} from the Recycle Bin, but remember to empty it regularly or your storage will fill anyway.", heading,
                EnabledWhen: whose),
            new SettingDescriptor("storage", $"{prefix}_delete_favorites", "Delete favorites", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
                $"When enabled, favorite {nouns} can be deleted like any other.\nIf disabled, they are kept, but still count towards the storage limit.", heading,
                EnabledWhen: whose),
        });
        // Only an edited screenshot has an original to keep
        if (kind == FileKind.Screenshot)
        {
            // These two rows exist only for screenshots and come after the delete-favorites row.
            // The choice values are "30", "forever" and "off", and nothing else in this catalog
            // reads them.
            rows.Add(new("storage", "picture_originals", "Keep originals of edited pictures", SettingKind.Choice,
                new List<SettingChoice> { new("30", "For 30 days"), new("forever", "Forever"), new("off", "Never") }, 0, int.MaxValue, 1, "",
                "When an edit is saved over a picture, its original is kept so the edit can still be undone. Kept for 30 days, they take up to 2 GB, and the oldest go first.", heading));
            // This row has the Action kind, so the row's kind, not a stored value, decides what
            // the page shows for it. It carries no key pairing or condition, so nothing in this
            // catalog hides or disables it.
            rows.Add(new("storage", "clear_picture_originals", "Originals of edited pictures", SettingKind.Action, null, 0, int.MaxValue, 1, "",
                "Clearing them leaves your edited pictures as they are. Only the way back to each original goes.", heading));
            // Screenshots return here, before the recording branch below, so none of their rows is
            // tied to recording_use_replay_settings.
            return rows;
        }
        // Replays also leave here, with the shared rows already added. Only recordings reach the
        // code below. That code puts the recording_use_replay_settings switch first and copies
        // every other row. Each copy gets "storage.recording_use_replay_settings!=true" joined by
        // "," ahead of its own EnabledWhen, with empty parts dropped. Its ShownWhen is replaced
        // outright. For example, the recording age switch, which has no EnabledWhen, ends up with
        // just that condition. Delete permanently ends up with that condition, then a comma, then
        // its two cleanup keys joined by "|". The leading switch is not copied, so it stays
        // visible.
        if (kind != FileKind.Recording)
            return rows;

        // Recordings follow the replays' storage settings unless that is switched off
        return new[]
        {
            new SettingDescriptor("storage", "recording_use_replay_settings", "Use Replays storage settings", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
                "If enabled, recordings are saved and deleted with the same settings as replays, and the two count together towards one storage limit. Disable this setting to have separate storage settings for recordings.", heading),
        }.Concat(rows.Select(row => row with { EnabledWhen = string.Join(",", new[] { "storage.recording_use_replay_settings!=true", row.EnabledWhen }.Where(condition => condition.Length > 0)), ShownWhen = "storage.recording_use_replay_settings!=true" }));
    }

    // The Capture page
    public static SettingCategory Capture => CaptureCategory;

    // The page the settings open on

    public static SettingCategory FirstOpened => Capture;

    // Which orientations an overlay is shown on: landscape, portrait, or both

    private static SettingChoice[] ShownOnChoices => new SettingChoice[] { new("landscape", "Landscape"), new("portrait", "Portrait"), new("both", "Both") };

    // One row per event of each game whose events are read, enabled with that game

    private static IEnumerable<SettingDescriptor> GameEventRows() => GameEventCatalog.Games.SelectMany(game => game.Events.Select(known => new SettingDescriptor("game_events", known.Id, known.Label,
        SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
        known.Note, Heading: game.Name, EnabledWhen: game.EnabledKey)));

    // A page's own row for what the sidebar and tray show of it

    private static SettingDescriptor StatusRow(string key, string label) => ShownRow(key, label, true, "Sidebar and tray");

    // A row for whether something is shown in the sidebar, and in the tray where it can be

    private static SettingDescriptor ShownRow(string key, string label, bool tray = true, string heading = "Shown in") => new("window", $"status_{key}", label, SettingKind.ShownIn, null, 0, int.MaxValue, 1, "", "", heading,
            "", "", "", "", "", false, "", null, "", "", tray ? $"window.tray_{key}" : "");

    // What the window can open on

    public static IReadOnlyList<SettingChoice> LandingPages() => new SettingChoice[]
    {
        new("home", "Home"), new("games", "Games"), new("history", "History"), new("library", "Library"), new("settings", "Settings"), new("remember", "Whichever I had open last"),
    };

    // What the window opens on, confirmed against that list: anything not in it opens Home

    public static string LandingPageOf(string stored) => LandingPages().Any(choice => choice.Value.Equals(stored, System.StringComparison.OrdinalIgnoreCase)) ? stored.ToLowerInvariant() : "home";

    // What a label says in the chosen language, each part of a joined label on its own

    public static string Said(string label) => label.Contains(" · ") ? string.Join(" · ", label.Split(" · ").Select(Language.Of)) : Language.Of(label);

    // The category's heading on its page, carrying its group whenever another category is called the same

    public static string PageName(SettingGroup group, SettingCategory category) => Categories.Count(other => other.Title == category.Title) <= 1 ? category.Title
        : group.Title[0] + group.Title[1..].ToLowerInvariant() + " · " + category.Title;

    // What matches a search, whole rather than piece by piece, in the order the sidebar lists things

    public static SettingCategory Search(string filter) => new("Search",
        [
            .. PagesNamed(filter),
            .. Groups.SelectMany(group => group.Categories.Where(category => !category.DrawsItself || category.Id == "overlays").SelectMany(category =>
                    category.Settings.Where(setting => !(category.Id == "overlays" &&
                        setting.Section is "input_overlay" or "captions"))
                        .Where(setting => setting.Matches(filter)).Select(setting => setting with { Page = PageName(group, category) })))
                .DistinctBy(setting => setting.DottedKey, System.StringComparer.OrdinalIgnoreCase),
        ], "", "search", Filter: filter);

    // The pages the search lands on, called by the group's own headings as they appear

    private static IEnumerable<SettingDescriptor> PagesNamed(string filter)
    {
        // Works as an iterator: Search's collection expression pulls rows from it lazily. Pages
        // come out in sidebar order, first RECORDING and then APPLICATION, so page results sit
        // ahead of setting results in the same order the sidebar uses.
        foreach (var group in Groups)
        {
            // Every category in the group is checked, including pages that draw themselves and
            // have no settings of their own, such as Capture. Those can still match by name or by
            // a Synonyms entry.
            foreach (var category in group.Categories)
            {
                // This is the name the row is shown under, and the same text PageIdOf compares
                // against to get back to the id. PageName adds the group only when two categories
                // share a title. None do in Groups today, so each page is currently named by its
                // own Title. If two pages shared a title, the group would be added in front in
                // sentence case: "APPLICATION" would become "Application · " before the title.
                string name = PageName(group, category);
                // A page matches on its shown or written name, or on a Synonyms entry under its
                // id. A page that draws itself also matches if any of its settings matches,
                // because Search lists no setting rows for such pages apart from Overlays.
                // Overlays is left out of that last test: its webcam settings already come through
                // as setting rows. Its input overlay and captions settings are handled by the loop
                // below.
                if (Says(name, filter) || KnownAs(category.Id, filter)
                    || category.DrawsItself && category.Id != "overlays" && category.Settings.Any(setting => setting.Matches(filter)))
                    yield return PageRow(category.Id, name);
                // The Overlays page also answers for its Input Overlay and Captions pages, each under its own name

                if (category.Id != "overlays")
                    continue;

                // This loop covers only Input Overlay and Captions. Search drops the settings of
                // those two sections from the Overlays page's results, so a hit inside one of them
                // appears here as a page row. Webcam is not in this list, and its settings stay as
                // ordinary setting rows under Overlays.
                foreach (var own in new[] { InputOverlayCategory, CaptionsCategory })
                {
                    // `All(!Matches)` is true when no setting matches. The sub-page is skipped
                    // only when its title, the Synonyms entry under its id and every one of its
                    // settings all fail to match.
                    if (!Says(own.Title, filter) && !KnownAs(own.Id, filter) && own.Settings.All(setting => !setting.Matches(filter)))
                        continue;

                    // The row carries the sub-page's own id, "input_overlay" or "captions". Its
                    // name is the Overlays page's name, a " · ", and the sub-page title, for
                    // example "Overlays · Captions". PageIdOf compares only category names built
                    // by PageName, so it returns "" for this combined name. This row's own id is
                    // the only way back to the sub-page.
                    yield return PageRow(own.Id, name + " · " + own.Title);
                }
            }
        }
    }

    // One page of any name, in the shape the sidebar and the page heading ask about

    private static SettingDescriptor PageRow(string id, string name) => new("page", id, name, SettingKind.Page, null, 0, int.MaxValue, 1, "", "", "");

    // One page's own row, by the id it is shown under

    public static SettingDescriptor? PageRowOf(string id)
    {
        // Walks the same sidebar order as Categories. When several pages share an id, the first
        // one in that order wins. That includes the pages whose id is an empty string.
        foreach (var group in Groups)
        {
            // The Overlays sub-pages are not in any group. Their ids, "input_overlay" and
            // "captions", are not found here and end in null, even though PagesNamed makes rows
            // for them.
            foreach (var category in group.Categories)
            {
                // Ids are compared with ==, so the comparison is ordinal and case-sensitive:
                // "Capture" would not find the "capture" page. The returned row uses the same
                // PageName text that search results show, so a heading built from it matches the
                // search listing.
                if (category.Id == id)
                    return PageRow(id, PageName(group, category));
            }
        }
        // Null means no page in Groups has this id. Callers have to handle that themselves,
        // because this is the only outcome for an unknown id.
        return null;
    }

    // The id a page was shown by, for a result under it that has no setting of its own to answer from

    public static string PageIdOf(string page)
    {
        // This is the reverse of PageRowOf: it takes a display name and returns an id. A setting
        // result from Search carries its page's name in Page, made by PageName. Comparing against
        // PageName here turns that name back into the id the sidebar uses.
        foreach (var group in Groups)
        {
            // The name is rebuilt for every category on every call. Since PageName counts titles
            // across all categories, one lookup touches every category for each one it checks.
            foreach (var category in group.Categories)
            {
                // The comparison is exact and ordinal, so the page name has to be passed exactly
                // as PageName produced it. A name translated through Said would not match unless
                // its translation is identical.
                if (PageName(group, category) == page)
                    return category.Id;
            }
        }
        // An empty string means no page has this name. This includes the combined Overlays
        // sub-page names made in PagesNamed, which no single category's PageName produces.
        return "";
    }

    // Whether a name matches the filter, in the language shown or as written

    public static bool Says(string label, string filter) => Said(label).Contains(filter, System.StringComparison.OrdinalIgnoreCase) || label.Contains(filter, System.StringComparison.OrdinalIgnoreCase);

    // Whether a setting or page is known by other words that match the filter

    public static bool KnownAs(string key, string filter) => Synonyms.TryGetValue(key, out var words) && words.Any(word => word.Contains(filter, System.StringComparison.OrdinalIgnoreCase));

    // The Game Events page

    public static SettingCategory GameEvents => GameEventsCategory;

    // The heading a setting goes under among a single game's own settings

    public static string PerGameHeading(SettingDescriptor setting) => setting.Section switch
    {
        "replay" or "service" => "Replay",
        "video" => "Replay video",
        "recording" => "Recording video",
        "audio" => "Audio",
        "webcam" => "Webcam",
        "storage" => "Storage",
        _ => "General",
    };

    // A setting by its dotted key, from any page

    public static SettingDescriptor? Setting(string dottedKey) => Categories.SelectMany(category => category.Settings).FirstOrDefault(setting => setting.DottedKey == dottedKey);

    // The Replays page: the replay itself, its hotkeys and its storage

    private static readonly SettingCategory ReplayCategory = new SettingCategory("Replays",
        [
            new SettingDescriptor("replay", "duration_seconds", "Replay length", SettingKind.Integer, null, 5, 3600, 10, "s", "How long your entire replay is.", "Replay"),
            new SettingDescriptor("service", "save_seconds", "Clip length", SettingKind.Integer, null, 5, 3600, 5, "s", "Save only this duration instead of the entire replay.", "Replay",
                "replay.duration_seconds"),
            new SettingDescriptor("replay", "storage", "Stored in", SettingKind.Choice,
                new List<SettingChoice> { new("memory", "Memory"), new("disk", "Disk") }, 0, int.MaxValue, 1, "",
                "Memory is recommended, it is faster while not degrading your disk. If you need to record to disk due to longer files, it is recommended to use dedicated recordings instead of replays saved to disk.", "Replay"),
            new SettingDescriptor("replay", "max_memory_limited", "Limit replay memory usage", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
                "Limits the replay by memory usage up to the limit set beside it.", "Replay",
                "", "", "", "replay.storage!=disk", "", false, "", null, "", "replay.max_memory_mb"),
            new SettingDescriptor("replay", "max_memory_mb", "Maximum replay memory", SettingKind.Integer, null, 256, 262144, 256, "MB", "", "Replay",
                EnabledWhen: "replay.max_memory_limited", ShownWhen: "replay.storage!=disk"),
            new SettingDescriptor("replay", "clear_on_close", "Clear the replay when the game closes", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
                "Frees the memory a closed game's replay holds, 10 seconds after the game closes. When this is off, it is kept until the next game starts, so it can still be saved.", "Replay"),
            new SettingDescriptor("service", "remember_pause", "Remember if replay recording was stopped", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
                "If you stop the replay, it stays stopped the next time GARMEZA starts.", "Replay"),
            new SettingDescriptor("hotkeys", "save_replay", "Save replay", SettingKind.Hotkey, null, 0, int.MaxValue, 1, "", "", "Hotkeys"),
            new SettingDescriptor("hotkeys", "save_clip", "Save clip", SettingKind.Hotkey, null, 0, int.MaxValue, 1, "", "", "Hotkeys"),
            .. StorageRows(FileKind.Replay, "Storage"),
            StatusRow("memory", "Memory usage"),
        ], "", "");

    // The Recordings page: automatic recordings, their hotkeys and their storage

    private static readonly SettingCategory RecordingCategory = new SettingCategory("Recordings",
        [
            new SettingDescriptor("service", "record_while_paused", "Start automatic recordings while replay is stopped", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
                "Game session recordings, and game events set to start a recording, still start while the replay is stopped.", "Automatic recordings"),
            new SettingDescriptor("hotkeys", "toggle_recording", "Start / stop recording", SettingKind.Hotkey, null, 0, int.MaxValue, 1, "", "", "Hotkeys"),
            new SettingDescriptor("hotkeys", "custom_recording", "Start recording with custom settings", SettingKind.Hotkey, null, 0, int.MaxValue, 1, "", "", "Hotkeys"),
            .. StorageRows(FileKind.Recording, "Storage"),
        ], "", "");

    // The Video page: the replays' video, the recordings' own unless they use the replays', and the cursor

    private static readonly SettingCategory VideoCategory = new SettingCategory("Video",
        [
            .. VideoRows("video", "Replays"),
            new SettingDescriptor("recording", "use_video_settings", "Use Replays video settings", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
                "If enabled, recordings use the same video settings as replays. Disable this setting to have separate video settings for recordings.", "Recordings"),
            .. VideoRows("recording", "Recordings").Select(row => row with { EnabledWhen = string.Join(",", new[] { "recording.use_video_settings!=true", row.EnabledWhen }.Where(condition => condition.Length > 0)), ShownWhen = string.Join(",", new[] { "recording.use_video_settings!=true", row.ShownWhen }.Where(condition => condition.Length > 0)) }),
            new SettingDescriptor("capture", "capture_cursor", "Capture mouse cursor", SettingKind.Boolean, null, 0, int.MaxValue, 1, "", "", "Mouse cursor"),
            StatusRow("video", "Video"),
        ], "", "");

    // The Audio page: what you hear and your microphone

    private static readonly SettingCategory AudioCategory = new SettingCategory("Audio", new[]
    {
        new SettingDescriptor("audio", "enabled", "Record audio", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
            "Records everything that you hear: the game, music, etc.", "System audio"),
        new SettingDescriptor("audio", "output_device", "Output device", SettingKind.AudioOutput, null, 0, int.MaxValue, 1, "",
            OnThisSystem("Which output to record what you hear from. Windows Default follows whatever Windows is playing to, so that if you change your output device, it adapts automatically",
                "Which output to record what you hear from. System Default follows whatever the system is playing to, so that if you change your output device, it adapts automatically."), "System audio",
            ShownWhen: "audio.enabled=true"),
        new SettingDescriptor("audio", "capture_from_app", "Only capture the game's audio", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
            "Records only the game's audio and the audio of the apps you choose below, so notifications and other apps are not heard. Ignored while capturing an entire display.", "System audio",
            ShownWhen: "audio.enabled=true"),
        new SettingDescriptor("audio", "apps", "Also record audio from", SettingKind.AudioApps, null, 0, int.MaxValue, 1, "",
            "Apps whose audio is recorded along with the game's, so you keep voice chat without notifications or music.", "System audio",
            ShownWhen: "audio.enabled=true,audio.capture_from_app=true"),
        new SettingDescriptor("audio", "system_volume", "Volume", SettingKind.Volume, null, 0, int.MaxValue, 1, "",
            "How loud what you hear is in the recording. 100% keeps the original volume.", "System audio",
            ShownWhen: "audio.enabled=true"),
        new SettingDescriptor("audio", "microphone", "Record my microphone", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
            "Mixes your microphone into the recording. Works whether or not the audio above is being recorded.", "Microphone"),
        new SettingDescriptor("audio", "microphone_device", "Input device", SettingKind.AudioInput, null, 0, int.MaxValue, 1, "", "", "Microphone",
            ShownWhen: "audio.microphone=true"),
        new SettingDescriptor("audio", "microphone_volume", "Microphone volume", SettingKind.Volume, null, 0, int.MaxValue, 1, "",
            "How loud your microphone audio plays in the recording. 100% captures the original volume.", "Microphone",
            ShownWhen: "audio.microphone=true"),
        new SettingDescriptor("audio", "microphone_gate", "Noise gate", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
            "Your microphone audio is recorded only when going above the threshold.", "Microphone",
            "", "", "", "audio.microphone=true", "", false, "", null, "", "audio.microphone_threshold_db"),
        new SettingDescriptor("audio", "microphone_threshold_db", "Noise gate threshold", SettingKind.Threshold, null, -70, 0, 1, "dB",
            "How loud your microphone has to be to be recorded while the noise gate is on.", "Microphone",
            ShownWhen: "audio.microphone=true,audio.microphone_gate=true"),
        new SettingDescriptor("audio", "microphone_noise_removal", "Noise removal", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
            "Takes background noise like fans, hum and typing out of your microphone audio.", "Microphone",
            ShownWhen: "audio.microphone=true"),
        new SettingDescriptor("audio", "push_to_talk", "Push to talk", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
            OnThisSystem("Records your microphone only while you hold the push-to-talk key. The key still works in your game, so it can be the one your voice chat uses.",
                "Records your microphone only while you hold the push-to-talk key. Your game doesn't get this key, so pick one your voice chat doesn't use."), "Microphone",
            "", "", "", "audio.microphone=true", "", false, "", null, "", "hotkeys.push_to_talk"),
        new SettingDescriptor("hotkeys", "push_to_talk", "Push-to-talk key", SettingKind.Hotkey, null, 0, int.MaxValue, 1, "",
            OnThisSystem("Hold it while you talk. The key still works in your game, so it can be the one your voice chat uses.",
                "Hold it while you talk. Your game doesn't get this key, so pick one your voice chat doesn't use."), "Microphone",
            ShownWhen: "audio.microphone=true,audio.push_to_talk=true"),
        new SettingDescriptor("audio", "microphone_mono", "Mono microphone", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
            "Records the microphone input as a single channel. Enable this setting if you only hear your microphone audio from one side.", "Microphone",
            ShownWhen: "audio.microphone=true"),
        new SettingDescriptor("audio", "separate_tracks", "Separate audio tracks", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
            "Records your microphone as its own track instead of mixing it in, so you can edit them apart. Video editors handle this, but many players and chat apps play only the first track, so a shared clip may have no voice.", "Microphone",
            ShownWhen: "audio.enabled=true,audio.microphone=true"),
        StatusRow("system_audio", "System audio"),
        StatusRow("microphone", "Microphone"),
    }, "", "");

    // The webcam's settings, shown on the Overlays page

    private static readonly SettingCategory WebcamCategory = new SettingCategory("Webcam", new[]
    {
        new SettingDescriptor("webcam", "enabled", "Record my webcam", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
            "Records your webcam only while a game is being recorded. Changes apply to new recordings. To change a recorded clip, use the Editor.", ""),
        new SettingDescriptor("webcam", "device", "Camera", SettingKind.Webcam, null, 0, int.MaxValue, 1, "", "", "",
            ShownWhen: "webcam.enabled=true"),
        new SettingDescriptor("webcam", "height", "Quality", SettingKind.Choice,
            new List<SettingChoice> { new("720", "720p"), new("1080", "1080p") }, 0, int.MaxValue, 1, "", "", "",
            ShownWhen: "webcam.enabled=true"),
        new SettingDescriptor("webcam", "corner", "Position", SettingKind.Choice,
            new List<SettingChoice> { new("bottom_right", "Bottom right"), new("bottom_left", "Bottom left"), new("top_right", "Top right"), new("top_left", "Top left") }, 0, int.MaxValue, 1, "", "", "",
            ShownWhen: "webcam.enabled=true"),
        new SettingDescriptor("webcam", "size_percent", "Size", SettingKind.Integer, null, 10, 50, 5, "%", "", "",
            ShownWhen: "webcam.enabled=true"),
        new SettingDescriptor("hotkeys", "toggle_webcam", "Webcam key", SettingKind.Hotkey, null, 0, int.MaxValue, 1, "", "", ""),
        new SettingDescriptor("webcam", "flip_horizontal", "Flip horizontally", SettingKind.Boolean, null, 0, int.MaxValue, 1, "", "", "",
            ShownWhen: "webcam.enabled=true"),
        new SettingDescriptor("webcam", "flip_vertical", "Flip vertically", SettingKind.Boolean, null, 0, int.MaxValue, 1, "", "", "",
            ShownWhen: "webcam.enabled=true"),
        new SettingDescriptor("webcam", "shape", "Shape", SettingKind.Choice,
            new List<SettingChoice> { new("rectangle", "Rectangle"), new("rounded", "Rounded"), new("circle", "Circle") }, 0, int.MaxValue, 1, "", "", "",
            ShownWhen: "webcam.enabled=true"),
        new SettingDescriptor("webcam", "radius_percent", "Corner radius", SettingKind.Integer, null, 1, 50, 1, "%", "", "",
            ShownWhen: "webcam.enabled=true,webcam.shape=rounded"),
        new SettingDescriptor("webcam", "border_percent", "Border", SettingKind.Integer, null, 0, 10, 1, "%", "", "",
            ShownWhen: "webcam.enabled=true"),
        new SettingDescriptor("webcam", "border_color", "Border color", SettingKind.Text, null, 0, int.MaxValue, 1, "", "", "",
            ShownWhen: "webcam.enabled=true,webcam.border_percent!=0"),
        new SettingDescriptor("webcam", "key", "Green screen", SettingKind.Choice,
            new List<SettingChoice> { new("none", "Off"), new("green", "Green"), new("blue", "Blue") }, 0, int.MaxValue, 1, "",
            "Removes the green or blue screen behind you, so the game shows through.", "",
            ShownWhen: "webcam.enabled=true"),
        new SettingDescriptor("webcam", "key_strength", "Strength", SettingKind.Integer, null, 1, 100, 5, "%",
            "Raise it when patches of the screen stay. Lower it when parts of you disappear.", "",
            ShownWhen: "webcam.enabled=true,webcam.key!=none"),
        new SettingDescriptor("webcam", "shown_on", "Show on", SettingKind.Choice, ShownOnChoices, 0, int.MaxValue, 1, "", "", "",
            ShownWhen: "webcam.enabled=true,webcam.draw_in!=true"),
        new SettingDescriptor("webcam", "draw_in", "Burn into the video", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
            "For editing in other apps. Your webcam becomes part of the video, so it can't be moved, changed or hidden afterwards.", "",
            ShownWhen: "webcam.enabled=true"),
    }, "", "webcam", true);

    // The Storage page: each kind's storage in turn, and the drives' usage

    private static readonly SettingCategory StorageCategory = new SettingCategory("Storage",
        [
            .. StorageRows(FileKind.Replay, "Replays"),
            .. StorageRows(FileKind.Recording, "Recordings"),
            .. StorageRows(FileKind.Screenshot, "Screenshots"),
            StatusRow("drives", "Drive usage"),
        ], "", "");

    // The Screenshots page: the picture, its hotkeys and its storage

    private static readonly SettingCategory ScreenshotCategory = new SettingCategory("Screenshots",
        [
            new SettingDescriptor("screenshot", "hdr", "HDR screenshots", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
                "Takes screenshots of HDR content in HDR. If the content is in SDR, it will automatically be saved as such unless it's taking a screenshot of a display. Requires a compatible display with HDR enabled.", "Screenshot"),
            new SettingDescriptor("screenshot", "format", "Format", SettingKind.Choice,
                new List<SettingChoice> { new("png", "PNG"), new("jpg", "JPEG") }, 0, int.MaxValue, 1, "",
                "PNG keeps every pixel, so files are bigger but have the best quality. JPEG takes up less space but sacrifices some quality.", "Screenshot"),
            new SettingDescriptor("screenshot", "jpeg_quality", "JPEG quality", SettingKind.Integer, null, 1, 100, 5, "", "", "Screenshot",
                ShownWhen: "screenshot.format=jpg"),
            new SettingDescriptor("screenshot", "capture_cursor", "Show mouse cursor", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
                "Shows the mouse cursor in screenshots. Replays and recordings have their own setting in Settings > Video.", "Screenshot"),
            new SettingDescriptor("screenshot", "copy_area", "Copy area screenshots", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
                "Puts area screenshots on the clipboard as well as saving them, so they can be pasted right away.", "Screenshot"),
            new SettingDescriptor("hotkeys", "screenshot", "Take a screenshot", SettingKind.Hotkey, null, 0, int.MaxValue, 1, "", "", "Hotkeys"),
            new SettingDescriptor("hotkeys", "area_screenshot", "Screenshot an area", SettingKind.Hotkey, null, 0, int.MaxValue, 1, "",
                "Freezes the screen so you can drag a box, or click a window or a display, to screenshot just that part.", "Hotkeys"),
            .. StorageRows(FileKind.Screenshot, "Storage"),
        ], "", "");

    // The Game Events page: recording whole matches, reading each game, and each game's events

    private static readonly SettingCategory GameEventsCategory = new SettingCategory("Game Events",
        [
            new SettingDescriptor("service", "record_matches_cs2", "Record matches", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
                "Records each match from its start to its end, so a match always has its video.", "Counter-Strike 2"),
            new SettingDescriptor("service", "record_matches_dota", "Record matches", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
                "Records each match from its start to its end, so a match always has its video.", "Dota 2"),
            new SettingDescriptor("service", "record_matches_lol", "Record matches", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
                "Records each match from its start to its end, so a match always has its video.", "League of Legends"),
            new SettingDescriptor("service", "record_matches_rl", "Record matches", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
                "Records each match from its start to its end, so a match always has its video.", "Rocket League"),
            new SettingDescriptor("service", "record_matches_deadlock", "Record matches", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
                "Records each match from its start to its end, so a match always has its video.", "Deadlock"),
            new SettingDescriptor("game_events", "read_games", "Enable Game Events", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
                "When off, GARMEZA doesn't read any game, writes nothing into games or Steam and sends nothing. Every game is recorded like any other app.", ""),
            new SettingDescriptor("game_events", "enabled", "Enable Game Events for Counter-Strike 2", SettingKind.Boolean, null, 0, int.MaxValue, 1, "", "", "Counter-Strike 2"),
            new SettingDescriptor("game_events", "dota_enabled", "Enable Game Events for Dota 2", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
                "GARMEZA adds -gamestateintegration to Dota 2's launch options in Steam, which the game needs to report its matches.", "Dota 2"),
            new SettingDescriptor("game_events", "league_enabled", "Enable Game Events for League of Legends", SettingKind.Boolean, null, 0, int.MaxValue, 1, "", "", "League of Legends"),
            new SettingDescriptor("game_events", "rocket_league_enabled", "Enable Game Events for Rocket League", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
                "Rocket League reports matches through a connection it opens on your network, not only on this computer, and it accepts instructions over the same connection. Leave this off if you play on a network you do not trust.", "Rocket League"),
            new SettingDescriptor("game_events", "deadlock_enabled", "Enable Game Events for Deadlock", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
                "GARMEZA adds -condebug to Deadlock's launch options in Steam, which the game needs to keep the log GARMEZA reads.", "Deadlock"),
            new SettingDescriptor("game_events", "deadlock_results", "Get match results from deadlock-api.com", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
                "After each match GARMEZA sends only its match id to deadlock-api.com, a community service, to get who won, the heroes and the kills.", "Deadlock",
                EnabledWhen: "game_events.deadlock_enabled"),
            .. GameEventRows(),
        ], "Marks kills, deaths, objectives and the rest of what a game reports, so the Player and the Editor show where each one happened.", "", true);

    // The input overlay's settings, shown on the Overlays page

    private static readonly SettingCategory InputOverlayCategory = new SettingCategory("Input Overlay", new[]
    {
        new SettingDescriptor("input_overlay", "enabled", "Record keys, mouse and controller", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
            OnThisSystem("Records your keys, mouse and controller while the game being recorded is in front. Only your Windows account can read them.",
                "Records your keys, mouse and controller while the game being recorded is in front. Only your user account can read them."), ""),
        new SettingDescriptor("input_overlay", "look", "Look", SettingKind.Choice,
            new List<SettingChoice> { new("ember", "Ember"), new("outline", "Outline"), new("held", "Held keys") }, 0, int.MaxValue, 1, "", "", ""),
        new SettingDescriptor("input_overlay", "color", "Color", SettingKind.Text, null, 0, int.MaxValue, 1, "", "", ""),
        new SettingDescriptor("input_overlay", "background", "Background opacity", SettingKind.Integer, null, 0, 100, 5, "%", "", "",
            ShownWhen: "input_overlay.look!=outline"),
        new SettingDescriptor("input_overlay", "size", "Size", SettingKind.Choice,
            new List<SettingChoice> { new("small", "Small"), new("medium", "Medium"), new("large", "Large") }, 0, int.MaxValue, 1, "", "", ""),
        new SettingDescriptor("input_overlay", "keyboard", "Keyboard", SettingKind.Choice,
            new List<SettingChoice> { new("wasd", "WASD"), new("wasd_numbers", "WASD and 1 to 5"), new("60", "60%"), new("tkl", "Tenkeyless"), new("full", "Full size") }, 0, int.MaxValue, 1, "", "", ""),
        new SettingDescriptor("input_overlay", "key_shape", "Key shape", SettingKind.Choice,
            new List<SettingChoice> { new("auto", "Automatic"), new("ansi", "ANSI"), new("iso", "ISO") }, 0, int.MaxValue, 1, "", "", "",
            ShownWhen: "input_overlay.look!=held,input_overlay.keyboard!=wasd,input_overlay.keyboard!=wasd_numbers"),
        new SettingDescriptor("input_overlay", "mouse", "Mouse", SettingKind.Choice,
            new List<SettingChoice> { new("full", "Full"), new("compact", "Compact"), new("none", "None") }, 0, int.MaxValue, 1, "", "", ""),
        new SettingDescriptor("input_overlay", "controller", "Controller", SettingKind.Choice,
            new List<SettingChoice> { new("auto", "Automatic"), new("xbox", "Xbox"), new("playstation", "PlayStation") }, 0, int.MaxValue, 1, "", "", ""),
        new SettingDescriptor("input_overlay", "shown_on", "Show on", SettingKind.Choice, ShownOnChoices, 0, int.MaxValue, 1, "", "", "",
            ShownWhen: "input_overlay.draw_in!=true"),
        new SettingDescriptor("input_overlay", "draw_in", "Burn into the video", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
            "For editing in other apps. Your keys, mouse and controller become part of the video, so they can't be moved, changed or hidden afterwards.", ""),
    }, "Shows your keys, mouse and controller on your clips.", "input_overlay", true);

    // The captions' settings, shown on the Overlays page

    private static readonly SettingCategory CaptionsCategory = new SettingCategory("Captions", new[]
    {
        new SettingDescriptor("captions", "enabled", "Captions", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
            "Captions generated by your PC. Nothing is sent anywhere.", ""),
        new SettingDescriptor("captions", "look", "Look", SettingKind.Choice,
            new List<SettingChoice> { new("highlight", "Highlight"), new("bar", "Bar"), new("big", "Big words"), new("plain", "Plain") }, 0, int.MaxValue, 1, "", "", ""),
        new SettingDescriptor("captions", "font", "Font", SettingKind.Choice,
            new List<SettingChoice> { new("auto", "Automatic"), new("inter", "Inter"), new("segoe", "Segoe UI"), new("arial", "Arial"), new("impact", "Impact") }, 0, int.MaxValue, 1, "",
            "Automatic uses Impact for Big words and Inter for the rest.", ""),
        new SettingDescriptor("captions", "size", "Size", SettingKind.Choice,
            new List<SettingChoice> { new("small", "Small"), new("medium", "Medium"), new("large", "Large") }, 0, int.MaxValue, 1, "", "", ""),
        new SettingDescriptor("captions", "color", "Text color", SettingKind.Text, null, 0, int.MaxValue, 1, "", "", ""),
        new SettingDescriptor("captions", "highlight", "Current word", SettingKind.Text, null, 0, int.MaxValue, 1, "", "", "",
            ShownWhen: "captions.look!=plain"),
        new SettingDescriptor("captions", "words", "Words on screen", SettingKind.Choice,
            new List<SettingChoice> { new("auto", "Automatic"), new("few", "A few"), new("some", "Some"), new("line", "Entire line") }, 0, int.MaxValue, 1, "",
            "Automatic uses \"A few\" for Big words, \"Entire line\" for Plain, and \"Some\" for the rest.", ""),
        new SettingDescriptor("captions", "from", "From", SettingKind.Choice,
            new List<SettingChoice> { new("voice", "Your microphone"), new("mix", "All audio") }, 0, int.MaxValue, 1, "", "", ""),
        new SettingDescriptor("captions", "language", "Languages", SettingKind.Text, null, 0, int.MaxValue, 1, "", "", ""),
        new SettingDescriptor("captions", "shown_on", "Show on", SettingKind.Choice, ShownOnChoices, 0, int.MaxValue, 1, "", "", ""),
    }, "Writes out what you say over your clips.", "captions", true);

    // The Capture page, which draws itself

    private static readonly SettingCategory CaptureCategory = new SettingCategory("Capture", [], "", "capture", true);

    // The Overlays page: the webcam, input overlay and captions together

    private static readonly SettingCategory OverlaysCategory = new SettingCategory("Overlays",
        [
            .. WebcamCategory.Settings,
            .. InputOverlayCategory.Settings,
            .. CaptionsCategory.Settings,
        ], "", "overlays", true);

    // The Hotkeys page: every hotkey in one place

    private static readonly SettingCategory HotkeyCategory = new SettingCategory("Hotkeys", new[]
    {
        new SettingDescriptor("hotkeys", "save_replay", "Save replay", SettingKind.Hotkey, null, 0, int.MaxValue, 1, "", "", ""),
        new SettingDescriptor("service", "save_on_steam_screenshot", "Save a replay with Steam's screenshot button", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
            "In Steam's Game Mode, taking a Steam screenshot also saves the replay.", ""),
        new SettingDescriptor("hotkeys", "save_clip", "Save clip", SettingKind.Hotkey, null, 0, int.MaxValue, 1, "", "", ""),
        new SettingDescriptor("hotkeys", "screenshot", "Take a screenshot", SettingKind.Hotkey, null, 0, int.MaxValue, 1, "", "", ""),
        new SettingDescriptor("hotkeys", "area_screenshot", "Screenshot an area", SettingKind.Hotkey, null, 0, int.MaxValue, 1, "",
            "Freezes the screen so you can drag a box, or click a window or a display, to screenshot just that part.", ""),
        new SettingDescriptor("hotkeys", "toggle_recording", "Start / stop recording", SettingKind.Hotkey, null, 0, int.MaxValue, 1, "", "", ""),
        new SettingDescriptor("hotkeys", "marker", "Add a marker", SettingKind.Hotkey, null, 0, int.MaxValue, 1, "",
            "Notes this moment. A recording being made keeps it, and so does a replay saved afterwards that still reaches back far enough to contain it. Players show them as chapters.", ""),
        new SettingDescriptor("hotkeys", "star_last", "Favorite last file saved", SettingKind.Hotkey, null, 0, int.MaxValue, 1, "", "", ""),
        new SettingDescriptor("hotkeys", "toggle_pause", "Stop / start replay recording in the background", SettingKind.Hotkey, null, 0, int.MaxValue, 1, "", "", "Replay and recording"),
        new SettingDescriptor("hotkeys", "custom_buffer", "Start replay with custom settings", SettingKind.Hotkey, null, 0, int.MaxValue, 1, "", "", "Replay and recording"),
        new SettingDescriptor("hotkeys", "custom_recording", "Start recording with custom settings", SettingKind.Hotkey, null, 0, int.MaxValue, 1, "", "", "Replay and recording"),
        new SettingDescriptor("hotkeys", "toggle_audio", "Record audio", SettingKind.Hotkey, null, 0, int.MaxValue, 1, "",
            "Enables or disables system audio recording.", "Audio"),
        new SettingDescriptor("hotkeys", "toggle_microphone", "Record microphone", SettingKind.Hotkey, null, 0, int.MaxValue, 1, "",
            "Turns recording your microphone audio on and off.", "Audio"),
        new SettingDescriptor("hotkeys", "toggle_microphone_mono", "Microphone mono", SettingKind.Hotkey, null, 0, int.MaxValue, 1, "",
            "Switches the microphone between mono and stereo.", "Audio"),
        new SettingDescriptor("hotkeys", "microphone_louder", "Increase microphone volume", SettingKind.Hotkey, null, 0, int.MaxValue, 1, "",
            "Increases microphone volume by 5%.", "Audio"),
        new SettingDescriptor("hotkeys", "microphone_quieter", "Decrease microphone volume", SettingKind.Hotkey, null, 0, int.MaxValue, 1, "",
            "Decreases microphone volume by 5%.", "Audio"),
        new SettingDescriptor("hotkeys", "push_to_talk", "Push to talk", SettingKind.Hotkey, null, 0, int.MaxValue, 1, "",
            "Hold to record your microphone while Push to talk is on in the Audio settings.", "Audio"),
        new SettingDescriptor("hotkeys", "toggle_webcam", "Webcam", SettingKind.Hotkey, null, 0, int.MaxValue, 1, "",
            "Turns your webcam off or on, as its switch does. Off, other apps can use your camera.", "Webcam"),
    }, "", "");

    // The Updates page

    private static readonly SettingCategory UpdatesCategory = new SettingCategory("Updates", new[]
    {
        new SettingDescriptor("updates", "check_automatically", "Automatically check for updates", SettingKind.UpdateSchedule,
            new List<SettingChoice> { new("startup", "On startup"), new("hourly", "Hourly"), new("daily", "Daily"), new("weekly", "Weekly"), new("monthly", "Monthly") }, 0, int.MaxValue, 1, "", "", ""),
        new SettingDescriptor("updates", "download_automatically", "Automatically download updates", SettingKind.Boolean, null, 0, int.MaxValue, 1, "", "", ""),
        new SettingDescriptor("updates", "install_automatically", "Automatically install updates", SettingKind.Boolean, null, 0, int.MaxValue, 1, "", "", ""),
        new SettingDescriptor("updates", "check_now", "Check for updates", SettingKind.Action, null, 0, int.MaxValue, 1, "", "", ""),
    }, "", "");

    // The General page: language, startup, Windows integration, privacy, profiles, Stream Deck and help

    private static readonly SettingCategory ApplicationCategory = new SettingCategory("General", new[]
    {
        new SettingDescriptor("window", "language", "Language", SettingKind.Choice,
            Language.Offered.Select(offer => new SettingChoice(offer.Item1, offer.Item2)).ToArray(), 0, int.MaxValue, 1, "", "", ""),
        new SettingDescriptor("window", "date_format", "Date format", SettingKind.Choice,
            new SettingChoice[] { new("auto", "Auto") }.Concat(Language.DateOrders.Select(order => new SettingChoice(order, "", () => Language.Example(order)))).ToArray(), 0, int.MaxValue, 1, "", "", ""),
        new SettingDescriptor("service", "start_with_windows", "Launch on sign in", SettingKind.Boolean, null, 0, int.MaxValue, 1, "", "", "Startup"),
        new SettingDescriptor("service", "start_in_background", "Start minimized to tray", SettingKind.Boolean, null, 0, int.MaxValue, 1, "", "", "Startup"),
        new SettingDescriptor("service", "context_menu", "Add GARMEZA to the right-click menu", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
            "Adds \"Open in GARMEZA Player\" and \"Open in GARMEZA Editor\" to the right-click menu of compatible files. In Windows 11, this is under \"Show more options\".", "Windows integration"),
        new SettingDescriptor("service", "in_open_with", "Offer GARMEZA in Open with", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
            "Lets you pick GARMEZA to open videos and pictures. It never makes itself the default.", "Windows integration"),
        new SettingDescriptor("integration", "default_apps", "Default apps", SettingKind.Action, null, 0, int.MaxValue, 1, "", "", "Windows integration"),
        new SettingDescriptor("window", "download_pictures", "Download game pictures", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
            "Downloads covers your launchers don't keep on this PC, and League of Legends and Dota 2 character pictures, once each from the game's company. Off, nothing new is downloaded. Covers your launchers keep, like Steam's, still show.", "Privacy"),
        new SettingDescriptor("service", "profile", "Profile", SettingKind.Profile, null, 0, int.MaxValue, 1, "", "", "Profiles and backup"),
        new SettingDescriptor("backup", "export", "Export settings", SettingKind.Action, null, 0, int.MaxValue, 1, "", "", "Profiles and backup"),
        new SettingDescriptor("backup", "import", "Import settings", SettingKind.Action, null, 0, int.MaxValue, 1, "", "", "Profiles and backup"),
        new SettingDescriptor("backup", "reset", "Restore all settings", SettingKind.Action, null, 0, int.MaxValue, 1, "", "", "Profiles and backup"),
        new SettingDescriptor("deck", "streamdeck", "GARMEZA plugin", SettingKind.Action, null, 0, int.MaxValue, 1, "", "", "Stream Deck"),
        new SettingDescriptor("service", "deck_look", "Look", SettingKind.Choice,
            new List<SettingChoice> { new("night", "Night (dark keys)"), new("ember", "Ember (orange keys)") }, 0, int.MaxValue, 1, "", "", "Stream Deck"),
        new SettingDescriptor("service", "deck_editor_page", "Editor page", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
            "Switch a deck showing GARMEZA keys to the GARMEZA Editor page while a clip is open in the editor, and back when it closes.", "Stream Deck"),
        new SettingDescriptor("window", "other", "Help", SettingKind.Actions,
            new List<SettingChoice> { new("diagnostics", "Copy diagnostics"), new("tour", "Replay welcome tour") }, 0, int.MaxValue, 1, "", "", "Other"),
    }, "", "application");

    // The Window page: where it opens, how it follows games, and how it looks

    private static readonly SettingCategory WindowCategory = new SettingCategory("Window", new[]
    {
        new SettingDescriptor("window", "landing_page", "Open on", SettingKind.LandingPage, null, 0, int.MaxValue, 1, "", "", ""),
        new SettingDescriptor("window", "on_game_found", "When a game opens", SettingKind.Choice,
            new List<SettingChoice> { new("none", "Do nothing"), new("taskbar", "Minimize to taskbar"), new("tray", "Close to tray") }, 0, int.MaxValue, 1, "",
            "A game means a window on the Capture page. A display listed there is recorded all the time, so it does not count.", ""),
        new SettingDescriptor("window", "on_game_gone", "When it closes", SettingKind.Choice,
            new List<SettingChoice> { new("none", "Do nothing"), new("minimized", "Reopen minimized"), new("open", "Reopen") }, 0, int.MaxValue, 1, "", "", ""),
        new SettingDescriptor("window", "fit_clip", "Size the window to fit a clip or a screenshot", SettingKind.Boolean, null, 0, int.MaxValue, 1, "", "", ""),
        new SettingDescriptor("window", "always_on_top", "Always on top", SettingKind.Boolean, null, 0, int.MaxValue, 1, "", "", ""),
        new SettingDescriptor("window", "remember_position", "Remember position and size", SettingKind.Boolean, null, 0, int.MaxValue, 1, "", "", "",
            AlsoWrites: new[] { "window.remember_size" }),
        new SettingDescriptor("window", "theme", "Theme", SettingKind.Choice,
            new List<SettingChoice> { new("dark", "Dark"), new("light", "Light"), new("system", OnThisSystem("Use Windows theme", "Use system theme")) }, 0, int.MaxValue, 1, "", "", "Appearance"),
        new SettingDescriptor("window", "animations", "Animations", SettingKind.Boolean, null, 0, int.MaxValue, 1, "", "", "Appearance"),
    }, "", "");

    // The Player and Editor page, and how the library opens files

    private static readonly SettingCategory PlayerCategory = new SettingCategory("Player and Editor", new[]
    {
        new SettingDescriptor("window", "playback_device", "Play sound through", SettingKind.AudioOutput, null, 0, int.MaxValue, 1, "",
            OnThisSystem("Which output GARMEZA's own player and editor play a clip through. Windows Default follows whatever Windows is playing to. This is not what gets recorded: that is on the Audio page.",
                "Which output GARMEZA's own player and editor play a clip through. System Default follows whatever the system is playing to. This is not what gets recorded: that is on the Audio page."), ""),
        new SettingDescriptor("window", "clip_end", "At a clip's end", SettingKind.Choice,
            new List<SettingChoice> { new("stop", "Stop"), new("loop", "Play it again"), new("next", "Play the next one") }, 0, int.MaxValue, 1, "",
            "What the Player does when a clip plays to its end. The next one is the next clip in the list you opened it from, skipping screenshots.", ""),
        new SettingDescriptor("window", "event_lead_seconds", "Start before an event", SettingKind.Integer, null, 0, 30, 1, "s",
            "Going to a game event in the Player or the Editor, with a click or the keys, starts this many seconds before it, so you see what led up to it. Markers always start right on them.", ""),
        new SettingDescriptor("window", "keep_edits", "Save edits as you go", SettingKind.Boolean, null, 0, int.MaxValue, 1, "",
            "The Editor saves your edit after every change, so a crash, an update or another clip loses nothing. Open the clip in the Editor again and the edit is back. When this is off, Ctrl+S saves it.", ""),
        new SettingDescriptor("window", "open_with", "Open videos with", SettingKind.Choice,
            new List<SettingChoice> { new("player", "GARMEZA"), new("system", "Default app") }, 0, int.MaxValue, 1, "",
            OnThisSystem("What happens when you open a replay or a recording from Home, History, Games or the library. GARMEZA's own player shows the marks and the moments a game reported; the app Windows uses is whatever you have set for the file, and knows nothing about either.",
                "What happens when you open a replay or a recording from Home, History, Games or the library. GARMEZA's own player shows the marks and the moments a game reported; the default app is whatever you have set for the file, and knows nothing about either."), "Library"),
        new SettingDescriptor("window", "open_pictures_with", "Open pictures with", SettingKind.Choice,
            new List<SettingChoice> { new("player", "GARMEZA"), new("system", "Default app") }, 0, int.MaxValue, 1, "",
            "What happens when you open a screenshot from Home, History, Games or the library. GARMEZA shows an HDR screenshot in HDR on an HDR display.", "Library"),
        new SettingDescriptor("window", "hover_preview", "Preview on hover", SettingKind.Choice,
            new List<SettingChoice> { new("off", "Off"), new("scrub", "Scrub with the pointer"), new("inside", "Play in the picture"), new("popup", "Play in a popup") }, 0, int.MaxValue, 1, "",
            "What resting the pointer on a file's picture does on Home, in History and in the library. A popup shows screenshots too; the others are for clips. Space over a picture opens its popup, whatever is picked here.", "Library"),
    }, "", "player");

    // The License page

    private static readonly SettingCategory LicenseCategory = new SettingCategory("License", new[]
    {
        new SettingDescriptor("license", "", "License", SettingKind.License, null, 0, int.MaxValue, 1, "", "", ""),
    }, "", "");

    // The Sidebar and tray page: what each of them shows

    private static readonly SettingCategory StatusCategory = new SettingCategory("Sidebar and tray", new[]
    {
        ShownRow("video", "Video"),
        ShownRow("system_audio", "System audio"),
        ShownRow("microphone", "Microphone"),
        ShownRow("webcam", "Webcam"),
        ShownRow("memory", "Memory usage"),
        ShownRow("drives", "Drive usage"),
        ShownRow("discord", "Discord button", false),
        new SettingDescriptor("window", "capture_dot", "Green dot while a game is captured", SettingKind.Boolean, null, 0, int.MaxValue, 1, "", "", "Tray and taskbar"),
    }, "", "status");

    // The other names the words on a label don't carry, by the key they file under: a setting's dotted key or a page's id

    private static readonly Dictionary<string, string[]> Synonyms = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["window.theme"] = new[] { "dark mode", "light mode" },
        ["deck.streamdeck"] = new[] { "elgato", "opendeck", "add to stream deck" },
        ["video.fps"] = new[] { "frame rate" }, ["recording.fps"] = new[] { "frame rate" },
        ["video.codec"] = new[] { "h264", "h265", "x264" }, ["recording.codec"] = new[] { "h264", "h265", "x264" },
        ["service.start_with_windows"] = new[] { "start with windows", "autostart" },
        ["service.save_on_steam_screenshot"] = new[] { "game mode", "gaming mode", "steam deck" },
        ["audio.separate_tracks"] = new[] { "multitrack", "multiple tracks" },
        ["screenshot.format"] = new[] { "jpg" },
        ["captions"] = new[] { "subtitles", "transcript", "speech to text" },
        ["input_overlay"] = new[] { "keystrokes", "key presses" },
        ["hotkeys"] = new[] { "shortcuts", "keybinds" },
        ["license"] = new[] { "subscription", "activate" },
        ["updates"] = new[] { "version", "upgrade" },
        ["storage"] = new[] { "disk", "drive" },
        ["capture"] = new[] { "game list", "exclusions", "any game", "priority", "add a game", "add an app" },
    };

    // What clicking a saved file's notification can do

    private static SettingChoice[] ClipActions { get; } = new SettingChoice[] 
    { new("gui", "Open GARMEZA"), new("library", "Show in Library"), new("folder", "Open file location"), new("player", "Play file"), new("editor", "Open in Editor"), new("file", "Play file on default player"), new("none", "Do nothing"), };

    // The Notifications page: the main switch, their style and placement, what a click does, and each notification on its own

    private static SettingCategory NotificationsCategory { get; } =
    new("Notifications", new[]
    {
        new SettingDescriptor("notifications", "", "Notifications", SettingKind.Notification, null, 0, int.MaxValue, 1, "", "", "General"),
        new SettingDescriptor("notifications", "style", "Style", SettingKind.Choice, new List<SettingChoice>
        {
            new("garmeza", "GARMEZA"), new("windows", "Windows"),
        }, 0, int.MaxValue, 1, "", "GARMEZA's own notifications are small and use a subtle sound. Windows notifications are larger and kept in the Action Center.", "General", EnabledWhen: "notifications.enabled"),
        new SettingDescriptor("notifications", "display", "Placement", SettingKind.Display, null, 0, int.MaxValue, 1, "", "This is where notifications will appear. Automatic uses your main display.", "Location",
            "", "notifications.enabled", "", "notifications.style=garmeza", "", false, "notifications.corner"),
        new SettingDescriptor("notifications", "while_playing", "While playing", SettingKind.Choice, new List<SettingChoice>
        {
            new("nothing", "Nothing"), new("sound_only", "Sound only"), new("automatic", "Show the notification"),
        }, 0, int.MaxValue, 1, "", "Nothing and Sound only keep notifications off the screen while you play.", "Location", EnabledWhen: "notifications.enabled",
            Fallback: "automatic"),
        new SettingDescriptor("notifications", "playing_display", "Placement while playing", SettingKind.Display, null, 0, int.MaxValue, 1, "",
            "Where notifications go when your game covers their usual place. Automatic moves them to another display, or over the game if there's only one. Inherited keeps them there, even over the game. Over a game they may briefly drop your framerate (never over exclusive fullscreen games).", "Location",
            "", "notifications.enabled", "", "notifications.style=garmeza,notifications.while_playing!=nothing,notifications.while_playing!=sound_only", "", false, "notifications.playing_corner"),

        // One choice for what clicking a saved replay, recording or screenshot notification does, set for all three

        new SettingDescriptor("notifications", "replay_saved_click", "Saved replays, recordings and screenshots", SettingKind.Choice, ClipActions, 0, int.MaxValue, 1, "",
            "", "On click", EnabledWhen: "notifications.enabled", AlsoWrites: new[] { "notifications.recording_click", "notifications.screenshot_click" }, Fallback: "library"),

        // Each notification with its own switch

        new SettingDescriptor("notifications", "replay_saved", "Replay saved", SettingKind.Notification, null, 0, int.MaxValue, 1, "", "", "All notifications"),
        new SettingDescriptor("notifications", "replay_failed", "Replay not saved", SettingKind.Notification, null, 0, int.MaxValue, 1, "", "", "All notifications"),
        new SettingDescriptor("notifications", "recording", "Recording", SettingKind.Notification, null, 0, int.MaxValue, 1, "", "", "All notifications"),
        new SettingDescriptor("notifications", "screenshot", "Screenshot saved", SettingKind.Notification, null, 0, int.MaxValue, 1, "", "", "All notifications"),
        new SettingDescriptor("notifications", "export_done", "Export finished", SettingKind.Notification, null, 0, int.MaxValue, 1, "", "", "All notifications"),
        new SettingDescriptor("notifications", "marker", "Marker added", SettingKind.Notification, null, 0, int.MaxValue, 1, "", "", "All notifications"),
        new SettingDescriptor("notifications", "buffer_paused", "Replay stopped or started", SettingKind.Notification, null, 0, int.MaxValue, 1, "", "", "All notifications"),
        new SettingDescriptor("notifications", "audio_changed", "Audio changed by a hotkey", SettingKind.Notification, null, 0, int.MaxValue, 1, "", "", "All notifications"),
        new SettingDescriptor("notifications", "game_found", "Game found", SettingKind.Notification, null, 0, int.MaxValue, 1, "", "", "All notifications"),
        new SettingDescriptor("notifications", "running_in_background", "Still running in the background", SettingKind.Notification, null, 0, int.MaxValue, 1, "", "", "All notifications"),
        new SettingDescriptor("notifications", "problem", "Something went wrong", SettingKind.Notification, null, 0, int.MaxValue, 1, "", "", "All notifications"),
        new SettingDescriptor("notifications", "update_available", "Update available", SettingKind.Notification, null, 0, int.MaxValue, 1, "", "", "All notifications"),
        new SettingDescriptor("notifications", "updated", "Update installed", SettingKind.Notification, null, 0, int.MaxValue, 1, "", "", "All notifications"),
    }, "", "");

    // Where a toast appears

    public static IReadOnlyList<SettingChoice> Corners { get; } = new SettingChoice[] { new("bottom_right", "Bottom right"), new("bottom_left", "Bottom left"), new("top_right", "Top right"), new("top_left", "Top left") };

    // The sidebar's two groups of pages

    public static IReadOnlyList<SettingGroup> Groups { get; } = new SettingGroup[]
    {
        new("RECORDING", new[] { CaptureCategory, VideoCategory, AudioCategory, ReplayCategory, RecordingCategory, ScreenshotCategory, OverlaysCategory, GameEventsCategory }),
        new("APPLICATION", new[] { ApplicationCategory, WindowCategory, PlayerCategory, HotkeyCategory, NotificationsCategory, StatusCategory, StorageCategory, UpdatesCategory, LicenseCategory }),
    };

    // Every page, in the order the sidebar lists them

    public static IReadOnlyList<SettingCategory> Categories { get; } = Groups.SelectMany(group => group.Categories).ToArray();

    // The settings a single game can have its own of, by their dotted keys

    private static readonly string[] PerGameKeys =
    {
        "capture.capture_cursor",
        "replay.duration_seconds", "service.save_seconds", "replay.max_memory_limited", "replay.max_memory_mb",
        "video.resolution", "video.fps", "video.codec", "video.hdr", "video.bitrate_auto", "video.rate_control", "video.bitrate_kbps", "video.max_bitrate_percent",
        "recording.use_video_settings", "recording.resolution", "recording.fps", "recording.codec", "recording.hdr", "recording.bitrate_auto", "recording.rate_control", "recording.bitrate_kbps", "recording.max_bitrate_percent",
        "audio.enabled", "audio.output_device", "audio.capture_from_app", "audio.apps", "audio.system_volume", "audio.microphone", "audio.microphone_device", "audio.microphone_volume", "audio.microphone_gate", "audio.microphone_threshold_db", "audio.microphone_noise_removal", "audio.microphone_mono", "audio.push_to_talk", "audio.separate_tracks",
        "webcam.enabled", "webcam.corner", "webcam.size_percent",
    };

    // The settings a single game can have its own of
    public static IReadOnlyList<SettingDescriptor> PerGameSettings { get; } = PerGameKeys.Select(key => Categories.SelectMany(category => category.Settings).First(setting => setting.DottedKey == key)).ToArray();

    // The clean-up switches a single game can have its own of, for each kind; replays also have the one they share with recordings

    public static IReadOnlyList<SettingDescriptor> PerGameStorage { get; } = new[] { FileKind.Replay, FileKind.Recording, FileKind.Screenshot }.SelectMany(kind =>
        (kind == FileKind.Replay ? ["storage.replay_cleanup", "storage.shared_cleanup", "storage.replay_age_cleanup"] : new[] { "_cleanup", "_age_cleanup" }
            .Select(rule => $"storage.{FileKinds.Prefix(kind)}{rule}"))
        .Select(key => StorageCategory.Settings.First(setting => setting.DottedKey == key))).ToArray();
}
