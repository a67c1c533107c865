/*
 * Builds throwaway folders of match files, clips, Steam manifests and launcher configs, then
 * checks what Matches, PlayHistory, InstalledGames and GameLaunch read back from them.
 * Matches.Folder, InstalledGames.Home and XDG_DATA_HOME are process-wide, so each test sets them
 * before reading. The "games" collection keeps these tests from running alongside others that set
 * the same values.
 */
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Tests;

// Match files, the play history, the installed-games scanner: the games area's data side.
[Collection("games")]
public class GamesTests
{
    /// <summary>
    /// Each call makes a new uniquely named folder under the temp directory, so no test sees
    /// another's files; nothing here deletes it afterwards.
    /// </summary>
    static string Folder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "games-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Gives Unix milliseconds, the form the match files' started and ended fields are written in
    /// here.
    /// </summary>
    static long Ms(DateTime time) => new DateTimeOffset(time).ToUnixTimeMilliseconds();

    [Fact]
    public void Match_files_are_read_joined_to_a_clip_by_time_and_practice_is_hidden()
    {
        var folder = Folder();
        var clip = new FileInfo(Path.Combine(folder, "a.mp4"));
        File.WriteAllBytes(clip.FullName, [0]);
        // The clip was written two hours ago; the match below runs from 20 minutes before that
        // time to 5 minutes after it, so the clip falls inside the match.
        var written = DateTime.UtcNow.AddHours(-2);
        File.SetLastWriteTimeUtc(clip.FullName, written);
        File.WriteAllText(Path.Combine(folder, "EUW1_1.json"), $$"""
            { "id": "EUW1_1", "game": "lol", "result": "win", "mode": "CLASSIC", "length": 1834.6,
              "started": {{Ms(written.AddMinutes(-20))}}, "ended": {{Ms(written.AddMinutes(5))}}, "ours": 20, "theirs": 11,
              "players": [ { "me": true, "champion": "Ahri", "kills": 10, "items": [3089] } ] }
            """);
        // A practice-tool match, written so the load is expected to drop it.
        File.WriteAllText(Path.Combine(folder, "P.json"), $$"""
            { "id": "P", "game": "lol", "result": "win", "mode": "PRACTICETOOL", "started": {{Ms(written.AddMinutes(-30))}}, "ended": {{Ms(written)}} }
            """);
        // This file has only a game field; the load must skip it rather than fail, and
        // Assert.Single below checks that it does.
        File.WriteAllText(Path.Combine(folder, "broken.json"), """{ "game": "lol" }""");
        Matches.Folder = folder;

        var matches = Matches.Load();

        // Single shows that EUW1_1 is the only match left once the practice and broken files are
        // dropped.
        var match = Assert.Single(matches.All);
        Assert.Equal(1834.6, match.Length);
        Assert.Equal("Ahri", match.Me!.Key);
        Assert.True(match.Scored);
        Assert.Same(match, matches.For(clip));
        // Moving the write time an hour later puts the clip 55 minutes past the match's end, so no
        // match should claim it; a new FileInfo is made so the new time is read rather than one
        // the earlier object holds.
        File.SetLastWriteTimeUtc(clip.FullName, written.AddHours(1));
        Assert.Null(Matches.Load().For(new FileInfo(clip.FullName)));
    }

    [Fact]
    public void Play_history_groups_a_games_files_into_one_row_and_splits_sessions_at_a_pause()
    {
        var root = Folder();
        var settings = new SettingsModel();
        // All three storage directories point at one root, yet the scan is expected to count 3
        // files, so each file is listed once.
        settings.Load($"[storage]\nreplay_directory={root}\nrecording_directory={root}\nscreenshot_directory={root}\n");
        var start = DateTime.Now.AddDays(-2);
        // The two League files are 12 minutes apart and the other file comes 8 hours later; the
        // long gap is what splits the result into 2 sessions.
        foreach (var (game, name, hours) in new[] { ("League of Legends", "a.mp4", 0.0), ("League of Legends", "b.mp4", 0.2), ("Other", "c.mp4", 8.0) })
        {
            Directory.CreateDirectory(Path.Combine(root, game));
            var file = Path.Combine(root, game, name);
            File.WriteAllBytes(file, [0]);
            File.SetLastWriteTime(file, start.AddHours(hours));
        }

        var files = PlayHistory.Scan(settings, null);
        var sessions = PlayHistory.Sessions(PlayHistory.Group(files, [], _ => [], true));

        Assert.Equal(3, files.Count);
        Assert.Equal(2, sessions.Count);
        var league = sessions.SelectMany(session => session.Entries).Single(entry => entry.Game == "League of Legends");
        // Both League clips land in one row of one session.
        Assert.Equal(2, league.Files.Count);
    }

    [Fact]
    public async Task The_scanner_reads_a_steam_library_and_heroic_and_leaves_out_steams_tools()
    {
        var home = Folder();
        var steam = Path.Combine(home, ".local", "share", "Steam");
        var apps = Path.Combine(steam, "steamapps");
        var program = Path.Combine(apps, "common", "dota 2 beta", "game", "bin", "win64", "dota2.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(program)!);
        // The game's program sits under the installdir named in the 570 manifest, which is how the
        // scanner is expected to find it.
        File.WriteAllBytes(program, new byte[64]);
        // A Proton folder with its own manifest, expected to be left out of the results as a Steam
        // tool.
        Directory.CreateDirectory(Path.Combine(apps, "common", "Proton 9.0"));
        // The library list names the Steam folder itself as its only library.
        File.WriteAllText(Path.Combine(apps, "libraryfolders.vdf"), $"\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\t\"{steam}\"\n\t}}\n}}\n");
        File.WriteAllText(Path.Combine(apps, "appmanifest_570.acf"),
            "\"AppState\"\n{\n\t\"appid\"\t\t\"570\"\n\t\"name\"\t\t\"Dota 2\"\n\t\"installdir\"\t\t\"dota 2 beta\"\n\t\"LastPlayed\"\t\t\"1700000000\"\n}\n");
        File.WriteAllText(Path.Combine(apps, "appmanifest_2805730.acf"),
            "\"AppState\"\n{\n\t\"appid\"\t\t\"2805730\"\n\t\"name\"\t\t\"Proton 9.0\"\n\t\"installdir\"\t\t\"Proton 9.0\"\n}\n");
        var cache = Path.Combine(steam, "appcache", "librarycache");
        Directory.CreateDirectory(cache);
        File.WriteAllBytes(Path.Combine(cache, "570_library_600x900.jpg"), [0xFF, 0xD8, 0xFF]);
        var legendary = Path.Combine(home, ".config", "heroic", "legendaryConfig", "legendary");
        Directory.CreateDirectory(legendary);
        File.WriteAllText(Path.Combine(legendary, "installed.json"),
            """{ "Fortnite": { "app_name": "Fortnite", "title": "Fortnite", "install_path": "/games/Fortnite", "executable": "FortniteLauncher.exe", "is_dlc": false } }""");
        InstalledGames.Home = home;
        // Changes is read before the scan; the assert further down expects the scan to raise it.
        var changes = InstalledGames.Changes;

        var found = await InstalledGames.ScanFresh();

        // Only one Steam game is expected, which proves the Proton entry was left out.
        var dota = Assert.Single(found, game => game.Store == "Steam");
        Assert.Equal(new InstalledGame("Dota 2", program, "Steam", "steam:570"), dota);
        Assert.Contains(new InstalledGame("Fortnite", "/games/Fortnite/FortniteLauncher.exe", "Heroic", "epic:Fortnite"), found);
        Assert.True(InstalledGames.Changes > changes);
        Assert.Equal(570u, InstalledGames.SteamAppIdOf(program));
        // The first name matches nothing, and the second differs in case from the manifest name
        // yet still gives 570.
        Assert.Equal(570u, InstalledGames.SteamAppIdByNames("Nothing", "dota 2"));
        Assert.EndsWith("570_library_600x900.jpg", InstalledGames.SteamArt(570, "library_600x900.jpg"));
        Assert.Equal(program, InstalledGames.SteamProgram(570, "dota2.exe"));
        var played = Assert.Single(InstalledGames.SteamPlayed());
        // LastPlayed holds Unix seconds, and the scanner is expected to return them as local time.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1700000000).LocalDateTime, played.Played);
    }

    [Fact]
    public void Play_goes_through_the_launcher_that_takes_the_games_links()
    {
        var data = Folder();
        Directory.CreateDirectory(Path.Combine(data, "applications"));
        // This desktop entry claims both the heroic and the Epic launcher link schemes, so
        // launches are expected to go through it.
        File.WriteAllText(Path.Combine(data, "applications", "launchers.desktop"),
            "[Desktop Entry]\nName=Launchers\nExec=heroic %u\nMimeType=x-scheme-handler/heroic;x-scheme-handler/com.epicgames.launcher;\n");
        // Epic's current launcher: a main game and an add-on of it in a folder of its own.
        var epic = Path.Combine(data, "com.epicgames.eglv2");
        Directory.CreateDirectory(Path.Combine(epic, "cache", "prod"));
        // Two finished installs, one of them the add-on that the catalog below ties to its main
        // game M.
        File.WriteAllText(Path.Combine(epic, "installations.jsonl"), """
            {"installationId":"1","dir":"/games/Main","namespace":"ns","itemId":"M","artifactId":"Main","launchExecutable":"main.exe","complete":true}
            {"installationId":"2","dir":"/games/Addon","namespace":"ns","itemId":"D","artifactId":"Addon","launchExecutable":"addon.exe","complete":true}
            """);
        File.WriteAllText(Path.Combine(epic, "cache", "prod", "catalog-cache.json"),
            """{ "items": { "D": { "item": { "id": "D", "title": "Add-on", "mainGameItem": { "id": "M", "namespace": "ns" } } } } }""");
        // The previous value is saved and put back in finally, so later tests see the environment
        // as it was.
        var was = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        try
        {
            Assert.Equal("heroic://launch/legendary/Fortnite",
                GameLaunch.For(new InstalledGame("Fortnite", "/games/Fortnite/a.exe", "Heroic", "epic:Fortnite"))!.Target);
            // The sideloaded game's name is percent-encoded in the link, so its space becomes %20.
            Assert.Equal("heroic://launch?appName=My%20Game&runner=sideload",
                GameLaunch.For(new InstalledGame("My Game", "/games/my/run.sh", "Heroic", "heroic:My Game"))!.Target);
            Assert.Null(GameLaunch.For(new InstalledGame("Lutris game", "/games/l/run", "Lutris", "lutris:l")));
            // The add-on starts its main game.
            Assert.Equal("com.epicgames.launcher://apps/ns%3AM%3AMain?action=launch&silent=true",
                GameLaunch.For(new InstalledGame("Add-on", "/games/Addon/addon.exe", "Epic", "epic:Addon"))!.Target);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", was);
        }
    }
}
