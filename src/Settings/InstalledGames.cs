using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Garmeza.Gui.Settings;

/// <summary>
/// The games the launchers on this machine say are installed: Steam, Epic, GOG, Battle.net and Riot
/// on Windows; Steam, Heroic (its Epic, GOG, Amazon and added games) and Lutris on Linux. Read from
/// the launchers' own files, never from the network. One scan runs at a time; a scan that finds a
/// different list moves <see cref="Changes"/> and raises <see cref="Changed"/>.
/// </summary>
public static class InstalledGames
{
    private static readonly object Gate = new();
    private static Task<IReadOnlyList<InstalledGame>>? _running;
    private static IReadOnlyList<InstalledGame>? _known;
    private static IReadOnlyList<SteamApp>? _steam;
    private static int _changes;

    /// <summary>The user folder the launchers' own folders are looked for under.</summary>
    public static string Home { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>Counts the times a scan found the list changed; a remembered miss is only good for one count.</summary>
    public static int Changes => Volatile.Read(ref _changes);

    /// <summary>Raised, on the scanning thread, when a scan finds a different list.</summary>
    public static event Action? Changed;

    /// <summary>One Steam library entry: its app id, name, install folder and when it was last played.</summary>
    private sealed record SteamApp(uint Id, string Name, string Folder, DateTime Played);

    /// <summary>The latest scan of this run (the one running, else the last one), shared by everyone who
    /// asks; the first ask starts one. A caller asking again after <see cref="Changes"/> moved gets the new list.</summary>
    public static Task<IReadOnlyList<InstalledGame>> ScanOnce()
    {
        lock (Gate)
        {
            return _running ?? ScanFresh();
        }
    }

    /// <summary>A new scan, or the one already running.</summary>
    public static Task<IReadOnlyList<InstalledGame>> ScanFresh()
    {
        lock (Gate)
        {
            if (_running is { IsCompleted: false })
            {
                return _running;
            }

            return _running = Task.Run(() => Take(Scan()));
        }
    }

    /// <summary>A new scan, kept on disk so the next start shows it at once (<see cref="Recent"/>).</summary>
    public static async Task<IReadOnlyList<InstalledGame>> ScanAndKeep()
    {
        var found = await ScanFresh();
        ProgramCache.Keep("games", found);
        return found;
    }

    /// <summary>The latest list known without scanning: this run's last scan, else the one kept.</summary>
    public static IReadOnlyList<InstalledGame> Recent() => _known ?? ProgramCache.List("games") ?? [];

    private static IReadOnlyList<InstalledGame> Take(IReadOnlyList<InstalledGame> found)
    {
        bool changed;
        lock (Gate)
        {
            changed = _known is null || !_known.SequenceEqual(found);
            _known = found;
        }

        if (changed)
        {
            Interlocked.Increment(ref _changes);
            Changed?.Invoke();
        }

        return found;
    }

    /// <summary>Every launcher's installs, each program listed once, by name.</summary>
    private static IReadOnlyList<InstalledGame> Scan()
    {
        var found = new List<InstalledGame>();
        // One launcher that fails to read costs only its own games.
        foreach (var launcher in new Func<IEnumerable<InstalledGame>>[] { Steam, Epic, Gog, BattleNetGames, Riot, Heroic, Lutris })
        {
            try
            {
                found.AddRange(launcher());
            }
            catch (Exception)
            {
            }
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return found.Where(game => game.Name.Length > 0 && game.Path.Length > 0 && seen.Add(game.Path))
            .OrderBy(game => game.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    // ── Steam ─────────────────────────────────────────────────────────────

    /// <summary>Where Steam is: the registry's path on Windows, its usual folders on Linux.</summary>
    private static IEnumerable<string> SteamRoots()
    {
        var roots = new List<string>();
        if (OperatingSystem.IsWindows())
        {
            try
            {
                if (Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) is string { Length: > 0 } set)
                {
                    roots.Add(set.Replace('/', '\\'));
                }
            }
            catch (Exception)
            {
            }

            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"));
        }
        else
        {
            roots.Add(Path.Combine(Home, ".steam", "steam"));
            roots.Add(Path.Combine(Home, ".local", "share", "Steam"));
            roots.Add(Path.Combine(Home, ".var", "app", "com.valvesoftware.Steam", ".local", "share", "Steam"));
        }

        // ~/.steam/steam is a link to the real folder, which is then listed once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots.Where(Directory.Exists))
        {
            var real = new DirectoryInfo(root).ResolveLinkTarget(true)?.FullName ?? Path.GetFullPath(root);
            if (seen.Add(real.TrimEnd(Path.DirectorySeparatorChar)))
            {
                yield return real;
            }
        }
    }

    /// <summary>Every app in every Steam library, read from the libraries' app manifests.</summary>
    private static IReadOnlyList<SteamApp> SteamApps()
    {
        var apps = new List<SteamApp>();
        var played = new Dictionary<uint, DateTime>();
        var libraries = new List<string>();
        foreach (var root in SteamRoots())
        {
            libraries.Add(root);
            var listed = Path.Combine(root, "steamapps", "libraryfolders.vdf");
            if (File.Exists(listed) && Vdf.Parse(File.ReadAllText(listed)).Child("libraryfolders") is { } folders)
            {
                foreach (var library in folders.Children.Values)
                {
                    if (library.Text("path") is { Length: > 0 } path)
                    {
                        libraries.Add(path.Replace(@"\\", @"\"));
                    }
                }
            }

            // Each account's own record of when it last played each app.
            var users = Path.Combine(root, "userdata");
            if (Directory.Exists(users))
            {
                foreach (var config in Directory.EnumerateDirectories(users).Select(user => Path.Combine(user, "config", "localconfig.vdf")).Where(File.Exists))
                {
                    try
                    {
                        var store = Vdf.Parse(File.ReadAllText(config));
                        var owned = store.Child("UserLocalConfigStore")?.Child("Software")?.Child("Valve")?.Child("Steam");
                        var listedApps = owned?.Child("apps") ?? owned?.Child("Apps");
                        foreach (var (id, app) in listedApps?.Children ?? [])
                        {
                            if (uint.TryParse(id, out var appId) && Seconds(app.Text("LastPlayed")) is { } when && when > played.GetValueOrDefault(appId))
                            {
                                played[appId] = when;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        var seen = new HashSet<uint>();
        foreach (var library in libraries.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var steamapps = Path.Combine(library, "steamapps");
            if (!Directory.Exists(steamapps))
            {
                continue;
            }

            foreach (var manifest in Directory.EnumerateFiles(steamapps, "appmanifest_*.acf"))
            {
                try
                {
                    var state = Vdf.Parse(File.ReadAllText(manifest)).Child("AppState");
                    if (state is null || !uint.TryParse(state.Text("appid"), out var id) || !seen.Add(id))
                    {
                        continue;
                    }

                    var folder = Path.Combine(steamapps, "common", state.Text("installdir") ?? "");
                    var when = Seconds(state.Text("LastPlayed")) ?? DateTime.MinValue;
                    apps.Add(new SteamApp(id, state.Text("name") ?? "", folder, Later(when, played.GetValueOrDefault(id))));
                }
                catch (Exception)
                {
                }
            }
        }

        lock (Gate)
        {
            _steam = apps;
        }

        return apps;
    }

    private static DateTime Later(DateTime a, DateTime b) => a > b ? a : b;

    /// <summary>A Unix time in seconds as local time; null for none or zero.</summary>
    private static DateTime? Seconds(string? text) =>
        long.TryParse(text, out var seconds) && seconds > 0 ? DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime : null;

    /// <summary>The Steam apps as last read, read now when they never were.</summary>
    private static IReadOnlyList<SteamApp> KnownSteam()
    {
        lock (Gate)
        {
            if (_steam is not null)
            {
                return _steam;
            }
        }

        return SteamApps();
    }

    /// <summary>Steam's tools that are no games: runtimes, compatibility layers and redistributables.</summary>
    private static bool SteamTool(SteamApp app) =>
        app.Id is 228980 or 1070560 or 1391110 or 1628350
        || app.Name.StartsWith("Proton", StringComparison.OrdinalIgnoreCase)
        || app.Name.StartsWith("Steam Linux Runtime", StringComparison.OrdinalIgnoreCase)
        || app.Name.StartsWith("Steamworks", StringComparison.OrdinalIgnoreCase);

    private static IEnumerable<InstalledGame> Steam() =>
        SteamApps().Where(app => !SteamTool(app) && Directory.Exists(app.Folder))
            .Select(app => new InstalledGame(app.Name, ProgramIn(app.Folder, app.Name) ?? app.Folder, "Steam", "steam:" + app.Id));

    /// <summary>When Steam last saw each installed game played, by its install folder.</summary>
    public static IReadOnlyList<(string Path, DateTime Played)> SteamPlayed() =>
        SteamApps().Where(app => app.Played > DateTime.MinValue).Select(app => (app.Folder, app.Played)).ToList();

    /// <summary>The Steam app whose install folder holds the path; 0 when none does.</summary>
    public static uint SteamAppIdOf(string path) =>
        KnownSteam().FirstOrDefault(app => path.Equals(app.Folder, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(app.Folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(app.Folder + "/", StringComparison.OrdinalIgnoreCase))?.Id ?? 0;

    /// <summary>The installed Steam app called by the first of the names that one is called by; 0 when none.</summary>
    public static uint SteamAppIdByNames(params string[] names)
    {
        var apps = KnownSteam();
        foreach (var name in names.Where(name => name.Length > 0))
        {
            if (apps.FirstOrDefault(app => app.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) is { } app)
            {
                return app.Id;
            }
        }

        return 0;
    }

    public static uint SteamAppIdByName(string name) => SteamAppIdByNames(name);

    /// <summary>
    /// A picture from Steam's library cache: <c>library_600x900.jpg</c>, <c>library_capsule.jpg</c>,
    /// <c>library_hero.jpg</c>, <c>logo.png</c> …, or without a name the app's icon. Both the older
    /// flat layout (<c>730_logo.png</c>) and the newer folder per app are read.
    /// </summary>
    public static string? SteamArt(uint appId, string? picture = null)
    {
        foreach (var root in SteamRoots())
        {
            var cache = Path.Combine(root, "appcache", "librarycache");
            var app = Path.Combine(cache, appId.ToString());
            if (picture is null)
            {
                var flat = Path.Combine(cache, $"{appId}_icon.jpg");
                if (File.Exists(flat))
                {
                    return flat;
                }

                // The newer layout names the icon by its hash.
                if (Directory.Exists(app) && Directory.EnumerateFiles(app, "*.jpg")
                        .FirstOrDefault(file => Path.GetFileNameWithoutExtension(file) is { Length: 40 } hash && hash.All(char.IsAsciiHexDigit)) is { } icon)
                {
                    return icon;
                }

                continue;
            }

            var old = Path.Combine(cache, $"{appId}_{picture}");
            if (File.Exists(old))
            {
                return old;
            }

            if (Directory.Exists(app) && Directory.EnumerateFiles(app, picture, SearchOption.AllDirectories).FirstOrDefault() is { } found)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>A Steam game's program of that file name inside its install folder; null when it is not there.</summary>
    public static string? SteamProgram(uint appId, string program)
    {
        var app = KnownSteam().FirstOrDefault(one => one.Id == appId);
        return app is null || !Directory.Exists(app.Folder) ? null : Find(app.Folder, program);
    }

    /// <summary>A file of that name in a folder or the folders under it.</summary>
    private static string? Find(string folder, string name)
    {
        try
        {
            return Directory.EnumerateFiles(folder, Path.GetFileName(name), new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 5, MatchCasing = MatchCasing.CaseInsensitive })
                .FirstOrDefault();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// A game's program in its install folder: of the programs at most three folders down, the one
    /// named most like the game, else the largest. Helpers (crash reporters, set-ups, launchers,
    /// redistributables) are passed over. Null when there is none.
    /// </summary>
    internal static string? ProgramIn(string folder, string name)
    {
        try
        {
            var options = new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 3, IgnoreInaccessible = true };
            var programs = Directory.EnumerateFiles(folder, "*", options)
                .Where(IsProgramFile)
                .Where(file => !Helper(Path.GetFileNameWithoutExtension(file)))
                .ToList();
            string bare = Squeezed(name);
            return programs.FirstOrDefault(file => bare.Length > 0 && Squeezed(Path.GetFileNameWithoutExtension(file)) == bare)
                ?? programs.OrderByDescending(file => new FileInfo(file).Length).FirstOrDefault();
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static bool IsProgramFile(string file)
    {
        var ending = Path.GetExtension(file).ToLowerInvariant();
        if (ending == ".exe")
        {
            return true;
        }

        // Off Windows a native game is a file marked executable, with no ending or a machine one.
        return !OperatingSystem.IsWindows() && ending is "" or ".x86_64" or ".x86" or ".sh"
            && (File.GetUnixFileMode(file) & UnixFileMode.UserExecute) != 0;
    }

    private static bool Helper(string name)
    {
        var lower = name.ToLowerInvariant();
        return new[] { "crash", "setup", "unins", "redist", "vcredist", "dxsetup", "launcher", "report", "helper", "install", "update", "easyanticheat", "battleye", "ue4prereq" }
            .Any(lower.Contains);
    }

    private static string Squeezed(string name) => new(name.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    // ── Epic ──────────────────────────────────────────────────────────────

    private static IEnumerable<InstalledGame> Epic() =>
        EpicInstalls.All().Where(install => install.IsGame && install.Complete && install.Program.Length > 0)
            .Select(install => new InstalledGame(install.Name, install.Program, "Epic", "epic:" + install.AppName));

    /// <summary>An Epic game's program with that file name; null when no complete install has it.</summary>
    public static string? EpicProgram(string program) =>
        program.Length == 0
            ? null
            : EpicInstalls.All().FirstOrDefault(install => install.Complete
                && Path.GetFileName(install.Program).Equals(Path.GetFileName(program), StringComparison.OrdinalIgnoreCase)
                && File.Exists(install.Program))?.Program;

    // ── GOG (Windows: what GOG's installers file in the registry) ─────────

    private static IEnumerable<InstalledGame> Gog()
    {
        var games = new List<InstalledGame>();
        if (!OperatingSystem.IsWindows())
        {
            return games;
        }

        foreach (var path in new[] { @"SOFTWARE\WOW6432Node\GOG.com\Games", @"SOFTWARE\GOG.com\Games" })
        {
            using var group = Registry.LocalMachine.OpenSubKey(path);
            foreach (var id in group?.GetSubKeyNames() ?? [])
            {
                using var entry = group!.OpenSubKey(id);
                // An add-on depends on its game and is not listed on its own.
                if (entry is null || entry.GetValue("dependsOn") is string { Length: > 0 })
                {
                    continue;
                }

                if (entry.GetValue("exe") is string { Length: > 0 } exe && entry.GetValue("gameName") is string { Length: > 0 } name)
                {
                    games.Add(new InstalledGame(name, exe, "GOG", "gog:" + id));
                }
            }
        }

        return games;
    }

    // ── Battle.net ────────────────────────────────────────────────────────

    private static IEnumerable<InstalledGame> BattleNetGames()
    {
        foreach (var install in BattleNet.Installs())
        {
            // A product keeps its program in its flavor's folder (_retail_ …) or at its root.
            var flavored = install.Flavor.Length > 0 ? Path.Combine(install.Folder, install.Flavor) : install.Folder;
            var program = Directory.Exists(flavored) ? ProgramIn(flavored, Path.GetFileName(install.Folder)) : null;
            program ??= Directory.Exists(install.Folder) ? ProgramIn(install.Folder, Path.GetFileName(install.Folder)) : null;
            if (program is not null)
            {
                yield return new InstalledGame(Path.GetFileName(install.Folder), program, "Battle.net", "battlenet:" + install.Uid);
            }
        }
    }

    // ── Riot ──────────────────────────────────────────────────────────────

    /// <summary>Riot's games, their product names, and their programs under the install folder.</summary>
    private static readonly (string Product, string Name, string Program)[] RiotGames =
    [
        ("league_of_legends", "League of Legends", Path.Combine("Game", "League of Legends.exe")),
        ("valorant", "VALORANT", Path.Combine("ShooterGame", "Binaries", "Win64", "VALORANT-Win64-Shipping.exe")),
    ];

    /// <summary>Each Riot game's install folder, from the product settings the client keeps per patchline.</summary>
    private static IEnumerable<(string Name, string Program)> RiotInstalls()
    {
        var metadata = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Riot Games", "Metadata");
        if (!Directory.Exists(metadata))
        {
            yield break;
        }

        foreach (var (product, name, program) in RiotGames)
        {
            foreach (var marker in Directory.EnumerateDirectories(metadata, product + ".*"))
            {
                var settings = Path.Combine(marker, Path.GetFileName(marker) + ".product_settings.yaml");
                if (!File.Exists(settings))
                {
                    continue;
                }

                var line = File.ReadLines(settings).FirstOrDefault(one => one.TrimStart().StartsWith("product_install_full_path:", StringComparison.Ordinal));
                var folder = line?[(line.IndexOf(':') + 1)..].Trim().Trim('"');
                if (folder is { Length: > 0 })
                {
                    yield return (name, Path.Combine(folder.Replace('/', Path.DirectorySeparatorChar), program));
                }
            }
        }
    }

    private static IEnumerable<InstalledGame> Riot() =>
        RiotInstalls().Where(install => File.Exists(install.Program)).Select(install => new InstalledGame(install.Name, install.Program, "Riot"));

    /// <summary>A Riot game's program, by the game's name; null when it is not installed.</summary>
    public static string? RiotProgram(string name) =>
        RiotInstalls().FirstOrDefault(install => install.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && File.Exists(install.Program)).Program;

    // ── Heroic (Linux) ────────────────────────────────────────────────────

    private static IEnumerable<string> HeroicRoots() =>
        new[]
        {
            Path.Combine(Home, ".config", "heroic"),
            Path.Combine(Home, ".var", "app", "com.heroicgameslauncher.hgl", "config", "heroic"),
        }.Where(Directory.Exists);

    private static IEnumerable<InstalledGame> Heroic()
    {
        var games = new List<InstalledGame>();
        if (OperatingSystem.IsWindows())
        {
            return games;
        }

        foreach (var root in HeroicRoots())
        {
            // Epic games, through legendary: one object per app name.
            if (Json(Path.Combine(root, "legendaryConfig", "legendary", "installed.json")) is { ValueKind: JsonValueKind.Object } legendary)
            {
                foreach (var game in legendary.EnumerateObject().Select(one => one.Value))
                {
                    var folder = Text(game, "install_path");
                    if (folder.Length == 0 || game.TryGetProperty("is_dlc", out var dlc) && dlc.ValueKind == JsonValueKind.True)
                    {
                        continue;
                    }

                    var executable = Text(game, "executable");
                    games.Add(new InstalledGame(Text(game, "title"), executable.Length > 0 ? Path.Combine(folder, executable) : folder, "Heroic", "epic:" + Text(game, "app_name")));
                }
            }

            // GOG games: their names and programs are in the goggame info file GOG puts in each install.
            if (Json(Path.Combine(root, "gog_store", "installed.json")) is { } gog && gog.TryGetProperty("installed", out var installed) && installed.ValueKind == JsonValueKind.Array)
            {
                foreach (var game in installed.EnumerateArray())
                {
                    var id = Text(game, "appName");
                    var folder = Text(game, "install_path");
                    if (id.Length == 0 || folder.Length == 0 || game.TryGetProperty("is_dlc", out var dlc) && dlc.ValueKind == JsonValueKind.True)
                    {
                        continue;
                    }

                    var info = Json(Path.Combine(folder, $"goggame-{id}.info"));
                    var name = info is { } read ? Text(read, "name") : "";
                    var task = info is { } held && held.TryGetProperty("playTasks", out var tasks) && tasks.ValueKind == JsonValueKind.Array
                        ? tasks.EnumerateArray().Where(one => Text(one, "path").Length > 0)
                            .OrderByDescending(one => one.TryGetProperty("isPrimary", out var primary) && primary.ValueKind == JsonValueKind.True)
                            .Select(one => Text(one, "path")).FirstOrDefault()
                        : null;
                    var program = task is not null ? Path.Combine(folder, task.Replace('\\', '/')) : Path.Combine(folder, "start.sh");
                    games.Add(new InstalledGame(name.Length > 0 ? name : Path.GetFileName(folder.TrimEnd('/')), File.Exists(program) ? program : folder, "Heroic", "gog:" + id));
                }
            }

            // Amazon games, through nile: the titles are in its library.
            var titles = new Dictionary<string, string>(StringComparer.Ordinal);
            if (Json(Path.Combine(root, "nile_config", "nile", "library.json")) is { ValueKind: JsonValueKind.Array } library)
            {
                foreach (var item in library.EnumerateArray())
                {
                    if (item.TryGetProperty("product", out var product) && Text(product, "title") is { Length: > 0 } title)
                    {
                        titles[Text(item, "id")] = title;
                    }
                }
            }

            if (Json(Path.Combine(root, "nile_config", "nile", "installed.json")) is { ValueKind: JsonValueKind.Array } amazon)
            {
                foreach (var game in amazon.EnumerateArray())
                {
                    var id = Text(game, "id");
                    var folder = Text(game, "path");
                    if (id.Length > 0 && folder.Length > 0)
                    {
                        games.Add(new InstalledGame(titles.GetValueOrDefault(id) ?? Path.GetFileName(folder.TrimEnd('/')), ProgramIn(folder, titles.GetValueOrDefault(id) ?? "") ?? folder, "Amazon", "amazon:" + id));
                    }
                }
            }

            // Programs added to Heroic by hand.
            if (Json(Path.Combine(root, "sideload_apps", "library.json")) is { } sideload && sideload.TryGetProperty("games", out var added) && added.ValueKind == JsonValueKind.Array)
            {
                foreach (var game in added.EnumerateArray())
                {
                    var program = game.TryGetProperty("install", out var install) ? Text(install, "executable") : "";
                    if (program.Length > 0)
                    {
                        games.Add(new InstalledGame(Text(game, "title"), program, "Heroic", "heroic:" + Text(game, "app_name")));
                    }
                }
            }
        }

        return games;
    }

    // ── Lutris (Linux) ────────────────────────────────────────────────────

    /// <summary>Lutris's games: one YAML file each, named by the game's slug, its program under <c>game: exe:</c>.</summary>
    private static IEnumerable<InstalledGame> Lutris()
    {
        if (OperatingSystem.IsWindows())
        {
            yield break;
        }

        foreach (var folder in new[] { Path.Combine(Home, ".config", "lutris", "games"), Path.Combine(Home, ".local", "share", "lutris", "games") }.Where(Directory.Exists))
        {
            foreach (var file in Directory.EnumerateFiles(folder, "*.yml"))
            {
                string? program = null;
                bool inGame = false;
                foreach (var line in File.ReadLines(file))
                {
                    // Top-level keys start at the margin; the game's own keys are indented under "game:".
                    if (line.Length > 0 && !char.IsWhiteSpace(line[0]))
                    {
                        inGame = line.TrimEnd() == "game:";
                    }
                    else if (inGame && line.Trim().StartsWith("exe:", StringComparison.Ordinal))
                    {
                        program = line.Trim()[4..].Trim().Trim('"', '\'');
                    }
                }

                if (program is not { Length: > 0 })
                {
                    continue;
                }

                // "the-witcher-3-1623346830.yml": the slug before the time stamp, words capitalised.
                var slug = Path.GetFileNameWithoutExtension(file);
                var dash = slug.LastIndexOf('-');
                if (dash > 0 && slug[(dash + 1)..].All(char.IsAsciiDigit))
                {
                    slug = slug[..dash];
                }

                var name = string.Join(' ', slug.Split('-', StringSplitOptions.RemoveEmptyEntries).Select(word => char.ToUpperInvariant(word[0]) + word[1..]));
                yield return new InstalledGame(name, program, "Lutris", "lutris:" + slug);
            }
        }
    }

    // ── reading ───────────────────────────────────────────────────────────

    private static JsonElement? Json(string file)
    {
        try
        {
            if (!File.Exists(file))
            {
                return null;
            }

            using var document = JsonDocument.Parse(File.ReadAllText(file));
            return document.RootElement.Clone();
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string Text(JsonElement element, string name) => EpicInstalls.Text(element, name);

    /// <summary>Valve's KeyValues text: quoted keys with a quoted value or a braced block.</summary>
    private sealed class Vdf
    {
        public Dictionary<string, Vdf> Children { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Values { get; } = new(StringComparer.OrdinalIgnoreCase);

        public Vdf? Child(string key) => Children.GetValueOrDefault(key);
        public string? Text(string key) => Values.GetValueOrDefault(key);

        public static Vdf Parse(string text)
        {
            int at = 0;
            return Block(text, ref at);
        }

        private static Vdf Block(string text, ref int at)
        {
            var block = new Vdf();
            while (Token(text, ref at) is { } key)
            {
                if (key == "}")
                {
                    break;
                }

                var next = Token(text, ref at);
                if (next == "{")
                {
                    block.Children[key] = Block(text, ref at);
                }
                else if (next is not null)
                {
                    block.Values[key] = next;
                }
            }

            return block;
        }

        /// <summary>The next quoted string (escapes undone) or brace; null at the end.</summary>
        private static string? Token(string text, ref int at)
        {
            while (at < text.Length)
            {
                char c = text[at];
                if (char.IsWhiteSpace(c))
                {
                    at++;
                }
                else if (c == '/' && at + 1 < text.Length && text[at + 1] == '/')
                {
                    while (at < text.Length && text[at] != '\n')
                    {
                        at++;
                    }
                }
                else if (c is '{' or '}')
                {
                    at++;
                    return c.ToString();
                }
                else if (c == '"')
                {
                    var word = new StringBuilder();
                    for (at++; at < text.Length && text[at] != '"'; at++)
                    {
                        if (text[at] == '\\' && at + 1 < text.Length)
                        {
                            at++;
                        }

                        word.Append(text[at]);
                    }

                    at++;
                    return word.ToString();
                }
                else
                {
                    // An unquoted word runs to the next space or brace.
                    int start = at;
                    while (at < text.Length && !char.IsWhiteSpace(text[at]) && text[at] is not ('{' or '}' or '"'))
                    {
                        at++;
                    }

                    return text[start..at];
                }
            }

            return null;
        }
    }
}
