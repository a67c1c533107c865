/*
 * Turns the service's STATS reply, a sequence of key=value lines, into one EngineStats object.
 * Parse makes a new instance, walks the lines once and hands each known key to its property. Flags
 * compare the value with "1", strings are kept as sent, and numbers go through Number, Count or
 * ushort.TryParse, each of which falls back to 0. Keys it does not know are passed over without
 * error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Garmeza.Gui.Ipc;

/// <summary>
/// What the service says about itself in reply to STATS, parsed from its <c>key=value</c> lines.
/// Each field's key is its name in snake case (<c>buffered_seconds</c>, <c>notice_seq</c>, …).
/// Flags are true only for "1"; <c>tray_shown</c> stays null unless the service names it;
/// numbers are invariant; <c>saved_elsewhere</c> may repeat, one folder a line. A missing or
/// unreadable value keeps its default: false, 0, or "".
/// </summary>
public sealed class EngineStats
{
    public bool Running { get; set; }
    public bool Paused { get; set; }
    public bool Recording { get; set; }
    public bool Capturing { get; set; }
    public bool NoTarget { get; set; }
    public bool NoEncoder { get; set; }
    public bool ScreenshotsOnly { get; set; }
    public bool TargetIsWindow { get; set; }
    public bool GameInFront { get; set; }
    public bool OwnCards { get; set; }
    public bool CardsOverGames { get; set; }
    public bool HdrAvailable { get; set; }
    public bool HdrPossible { get; set; }
    public bool SteamRestarting { get; set; }
    public bool SteamClosedByHand { get; set; }
    /// <summary>Whether the tray icon is shown; null when the service does not say.</summary>
    public bool? TrayShown { get; set; }

    /// <summary>
    /// Read through Number, so "12.5" and "1.25e1" both give 12.5, while "12,5" fails and leaves 0.
    /// </summary>
    public double BufferedSeconds { get; set; }
    /// <summary>The size of what is captured, in pixels.</summary>
    public double Width { get; set; }
    public double Height { get; set; }

    /// <summary>
    /// String fields keep the value exactly as sent, with any spaces and any further '='
    /// characters; "key=" gives "".
    /// </summary>
    public string RecordingSize { get; set; } = "";
    public string RecordingPath { get; set; } = "";
    public string TargetPath { get; set; } = "";
    public string TargetName { get; set; } = "";
    public string TargetDescription { get; set; } = "";
    public string ScreenshotCursor { get; set; } = "";
    public string GameMode { get; set; } = "";
    public string ScreenSource { get; set; } = "";
    public string ScreenName { get; set; } = "";
    public string ScreenModel { get; set; } = "";
    public string StarPath { get; set; } = "";
    public string CustomRequest { get; set; } = "";
    public string LaunchOptionDota { get; set; } = "";
    public string LaunchOptionDeadlock { get; set; } = "";
    public string LastError { get; set; } = "";

    /// <summary>The port the game events listen on that another program holds, or 0.</summary>
    public ushort EventsPortTaken { get; set; }

    /// <summary>Folders the service saved into other than the library's own.</summary>
    public IEnumerable<string> SavedElsewhere => _savedElsewhere;
    /// <summary>
    /// Only Parse adds to this list, in line order. An empty saved_elsewhere value is skipped, and
    /// a folder named twice appears twice.
    /// </summary>
    private readonly List<string> _savedElsewhere = new();

    // Counters that move when what they count changes.
    public long NoticeSeq { get; set; }
    public long WrittenSeq { get; set; }
    public long StarSeq { get; set; }
    public long LicenseSeq { get; set; }
    public long SettingsWritten { get; set; }
    public long GameListWritten { get; set; }
    public long GamesWritten { get; set; }

    public static EngineStats Parse(IEnumerable<string> lines)
    {
        // Each call starts from a new instance, so nothing carries over between replies; no lines
        // at all give every default.
        var stats = new EngineStats();
        foreach (string line in lines)
        {
            // Split at the first '=' so a path may itself hold one; lines without one are skipped.
            int eq = line.IndexOf('=');
            if (eq < 0) continue;
            // The name is not trimmed: "running =1" yields the name "running " and matches no
            // case.
            string name = line[..eq], value = line[(eq + 1)..];
            // This is computed for every line but read only by the flag cases. It is an exact
            // match, so "1 " or "true" gives false.
            bool flag = value == "1";
            // Cases are exact, case-sensitive matches, and a name with no case does nothing. When
            // a key repeats, the last line wins for every field except saved_elsewhere, which
            // collects them all.
            switch (name)
            {
                case "running": stats.Running = flag; break;
                case "paused": stats.Paused = flag; break;
                case "recording": stats.Recording = flag; break;
                case "capturing": stats.Capturing = flag; break;
                case "no_target": stats.NoTarget = flag; break;
                case "no_encoder": stats.NoEncoder = flag; break;
                case "screenshots_only": stats.ScreenshotsOnly = flag; break;
                case "target_is_window": stats.TargetIsWindow = flag; break;
                case "game_in_front": stats.GameInFront = flag; break;
                case "own_cards": stats.OwnCards = flag; break;
                case "cards_over_games": stats.CardsOverGames = flag; break;
                case "hdr_available": stats.HdrAvailable = flag; break;
                case "hdr_possible": stats.HdrPossible = flag; break;
                case "steam_restarting": stats.SteamRestarting = flag; break;
                case "steam_closed_by_hand": stats.SteamClosedByHand = flag; break;
                // "tray_shown=0" sets false rather than null; only a reply that lacks the key
                // leaves null.
                case "tray_shown": stats.TrayShown = flag; break;
                case "buffered_seconds": stats.BufferedSeconds = Number(value); break;
                case "width": stats.Width = Number(value); break;
                case "height": stats.Height = Number(value); break;
                case "recording_size": stats.RecordingSize = value; break;
                case "recording_path": stats.RecordingPath = value; break;
                case "target_path": stats.TargetPath = value; break;
                case "target_name": stats.TargetName = value; break;
                case "target_description": stats.TargetDescription = value; break;
                case "screenshot_cursor": stats.ScreenshotCursor = value; break;
                case "game_mode": stats.GameMode = value; break;
                case "screen_source": stats.ScreenSource = value; break;
                case "screen_name": stats.ScreenName = value; break;
                case "screen_model": stats.ScreenModel = value; break;
                case "star_path": stats.StarPath = value; break;
                case "custom_request": stats.CustomRequest = value; break;
                case "launch_option_dota": stats.LaunchOptionDota = value; break;
                case "launch_option_deadlock": stats.LaunchOptionDeadlock = value; break;
                case "last_error": stats.LastError = value; break;
                case "events_port_taken":
                    // The port must fit 0 to 65535: "8080" gives 8080, while "70000" or "-1" fails
                    // and gives 0, the same as no port taken.
                    stats.EventsPortTaken = ushort.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var port) ? port : (ushort)0;
                    break;
                case "saved_elsewhere": if (value.Length > 0) stats._savedElsewhere.Add(value); break;
                // Counters go through Count, so "12.0", a blank, or a value beyond long's range
                // leaves 0.
                case "notice_seq": stats.NoticeSeq = Count(value); break;
                case "written_seq": stats.WrittenSeq = Count(value); break;
                case "star_seq": stats.StarSeq = Count(value); break;
                case "license_seq": stats.LicenseSeq = Count(value); break;
                case "settings_written": stats.SettingsWritten = Count(value); break;
                case "gamelist_written": stats.GameListWritten = Count(value); break;
                case "games_written": stats.GamesWritten = Count(value); break;
            }
        }
        return stats;
    }

    /// <summary>
    /// NumberStyles.Float accepts a sign, a decimal point, an exponent and surrounding white space,
    /// but not group separators. Any failure gives 0, which cannot be told apart from a missing
    /// key.
    /// </summary>
    private static double Number(string value) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : 0;

    /// <summary>
    /// Integer style accepts only digits with a sign and surrounding white space, with no decimal
    /// point or group separator. Any failure, including overflow, gives 0.
    /// </summary>
    private static long Count(string value) =>
        long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : 0;
}
