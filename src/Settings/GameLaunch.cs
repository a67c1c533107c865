using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Garmeza.Gui.Linux;

namespace Garmeza.Gui.Settings;

/// <summary>
/// One way of starting a game: either a protocol URL the shell opens as
/// <see cref="Target"/> verbatim, or a program with the arguments and folder
/// around it. The store named decides which.
/// </summary>
public sealed record GameLaunch(string Store, string Target, string Arguments = "", string Folder = "", string Product = "", string Patchline = "")
{
    /// <summary>The way to launch <paramref name="game"/>, or null when its
    /// store offers none here.</summary>
    public static GameLaunch For(InstalledGame game)
    {
        try
        {
            return game.Store switch
            {
                // game.Id is "steam:<appid>".
                "Steam" when Handles("steam") =>
                    SteamAppId(game) is var id && id > 0
                        ? new GameLaunch("Steam", $"steam://launch/{id}/Dialog")
                        : null,
                "Epic" when Handles("com.epicgames.launcher") => Epic(game),
                "Amazon" or "Heroic" or "itch.io" or "ZOOM Platform" => Heroic(game),
                "GOG" => Gog(game),
                "Lutris" or "Bottles" => null,
                "Riot" => Riot(game),
                "Battle.net" => BattleNetLaunch(game),
                "iRacing" => IRacing(game),
                _ => null,
            };
        }
        catch (Exception)
        {
            // A failed registry or file read means no known way to launch.
            return null;
        }
    }

    /// <summary>Whether <see cref="Target"/> is the program itself rather
    /// than a protocol URL.</summary>
    private bool Program => Path.IsPathRooted(Target) && !Target.Contains("://", StringComparison.Ordinal);

    /// <summary>
    /// Product is non-empty only on launches built by Riot.
    /// </summary>
    public bool Start()
    {
        // Riot's games start through the client with a product and patchline.
        return Product.Length > 0
            ? RiotClient.Play(this)
            : Run();
    }

    /// <summary>A Steam game's app id: its library entry's, else the one
    /// found at its folder.</summary>
    private static uint SteamAppId(InstalledGame game)
    {
        // A "steam:" id that doesn't parse falls back to the lookup by folder. A result of 0 gives
        // no launch in For.
        return game.Id.StartsWith("steam:", StringComparison.Ordinal) && uint.TryParse(game.Id.AsSpan("steam:".Length), out uint id)
            ? id
            : InstalledGames.SteamAppIdOf(game.Path);
    }

    [UnsupportedOSPlatform("windows")]
    private static GameLaunch Heroic(InstalledGame game)
    {
        (string runner, string code) = game.Id.Split(':', 2) is [{ Length: > 0 } scheme, { Length: > 0 } name]
            ? scheme switch
            {
                "epic" => ("legendary", name),
                "gog" => ("gog", name),
                "amazon" => ("nile", name),
                "heroic" => ("sideload", name),
                "itch" => ("itchio", name),
                "zoom" => ("zoom", name),
                _ => ("", ""),
            }
            : ("", "");
        // A code of only letters, digits, '-', '.' and '_' fits in the path form. Any other code
        // goes escaped in the query form.
        return runner.Length > 0 && Links.Handles("heroic")
            ? new GameLaunch(game.Store, code.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')
                ? $"heroic://launch/{runner}/{code}"
                : $"heroic://launch?appName={Uri.EscapeDataString(code)}&runner={runner}")
            : null;
    }

    /// <summary>Start this: a protocol URL through the shell, a program
    /// directly with its arguments, and its folder as the working directory
    /// rather than the caller's.</summary>
    internal bool Run()
    {
        try
        {
            // A protocol URL needs the shell to open it. A program is started directly with its
            // arguments.
            var start = new ProcessStartInfo(Target, Arguments) { UseShellExecute = !Program };
            // The working directory is set only for a program and only when the folder exists;
            // otherwise it is left unset.
            if (Program && Folder.Length > 0 && Directory.Exists(Folder))
            {
                start.WorkingDirectory = Folder;
            }

            using Process _ = Process.Start(start);
            // A null from Process.Start still counts as a start.
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool Handles(string scheme)
    {
        // On Windows, a scheme counts as handled only when its open command in the registry is
        // non-empty.
        if (!OperatingSystem.IsWindows()) return Links.Handles(scheme);
        using RegistryKey key = Registry.ClassesRoot.OpenSubKey(scheme + @"\shell\open\command");
        return key?.GetValue(null) is string command && command.Length > 0;
    }

    /// <summary>Whether a path is really a program: a full path to an
    /// existing <c>.exe</c>.</summary>
    private static bool IsProgram([NotNullWhen(true)] string path)
    {
        return path is { Length: > 0 } && Path.IsPathRooted(path) && File.Exists(path) && Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A Riot game started through the Riot Client with its product and
    /// patchline. Null for an unknown game, a missing installs file, no
    /// matching patchline, or no client program recorded.
    /// </summary>
    private static GameLaunch Riot(InstalledGame game)
    {
        string product = game.Name switch
        {
            "League of Legends" => "league_of_legends",
            "VALORANT" => "valorant",
            _ => null,
        };
        string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Riot Games");
        string installs = Path.Combine(data, "RiotClientInstalls.json");
        if (product == null || !File.Exists(installs))
        {
            return null;
        }

        string patchline = PatchlineOf(data, product, game.Path);
        if (patchline == null)
        {
            return null;
        }

        // The installs file lists the client programs; the first existing
        // RiotClientServices.exe among them is the one to start.
        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(installs));
        // The keys are tried in this order. Forward slashes are turned into backslashes before the
        // file name check.
        string program = new[] { "rc_default", "rc_live", "rc_beta" }
            .Select(key => document.RootElement.TryGetProperty(key, out JsonElement client) && client.ValueKind == JsonValueKind.String
                ? client.GetString()?.Replace('/', '\\')
                : null)
            .FirstOrDefault(path => IsProgram(path) && Path.GetFileName(path).Equals("RiotClientServices.exe", StringComparison.OrdinalIgnoreCase));
        // Setting Product makes Start go through RiotClient.Play instead of Run.
        return program == null ? null : new GameLaunch(game.Store, program, $"--launch-product={product} --launch-patchline={patchline}", Product: product, Patchline: patchline);
    }

    /// <summary>iRacing's interface client, run with its <c>ui</c> folder as
    /// the working directory.</summary>
    private static GameLaunch IRacing(InstalledGame game)
    {
        // A game path with no folder leaves a relative "ui" path, which IsProgram rejects.
        string ui = Path.Combine(Path.GetDirectoryName(game.Path) ?? "", "ui");
        string program = Path.Combine(ui, "iRacingUI.exe");
        return IsProgram(program) ? new GameLaunch(game.Store, program, "", ui) : null;
    }

    /// <summary>The patchline whose product settings place the install at
    /// <paramref name="program"/>: <c>live</c> when there is no metadata or no
    /// marker for the product at all, null when markers exist but none of
    /// them places it.</summary>
    private static string PatchlineOf(string data, string product, string program)
    {
        string metadata = Path.Combine(data, "Metadata");
        if (!Directory.Exists(metadata))
        {
            return "live";
        }

        bool marked = false;
        foreach (string marker in Directory.EnumerateDirectories(metadata, product + ".*"))
        {
            // The marker folder is named product, a dot, then the patchline, so
            // "league_of_legends.live" gives "live". The ".*" pattern guarantees the slice is in
            // range; a name ending at the dot gives "" and is skipped below.
            string patchline = Path.GetFileName(marker)[(product.Length + 1)..];
            string settings = Path.Combine(marker, Path.GetFileName(marker) + ".product_settings.yaml");
            if (patchline.Length == 0 || !File.Exists(settings))
            {
                continue;
            }

            // This is set before the read, so a settings file that fails to read still counts as a
            // marker. If no marker places the install, the result is then null rather than "live".
            marked = true;
            // The settings name the folder the product is installed in.
            try
            {
                string line = File.ReadLines(settings).FirstOrDefault(one => one.TrimStart().StartsWith("product_install_full_path:", StringComparison.Ordinal));
                // The value is taken after the line's first colon, which ends the key. For
                // example, product_install_full_path: "C:/Riot Games/League of Legends" gives
                // C:\Riot Games\League of Legends.
                string installed = line == null ? null : line[(line.IndexOf(':') + 1)..].Trim().Trim('"').Replace('/', '\\').TrimEnd('\\');
                // The trailing backslash keeps an install at C:\Games\League from claiming a
                // program under C:\Games\League2.
                if (installed != null && installed.Length > 0 && program.StartsWith(installed + @"\", StringComparison.OrdinalIgnoreCase))
                {
                    return patchline;
                }
            }
            catch (Exception)
            {
                // An unreadable settings file names no install.
            }
        }

        // No usable marker at all falls back to "live". Markers that exist but don't place this
        // install give null, so no launch is built.
        return marked
            ? null
            : "live";
    }

    /// <summary>
    /// An Epic install's protocol:
    /// <c>com.epicgames.launcher://apps/{Namespace}%3A{ItemId}%3A{AppName}?action=launch&amp;silent=true</c>.
    /// </summary>
    /// <remarks>
    /// An install whose program is the game's path wins outright; otherwise
    /// the install with the longest folder the game sits under. Incomplete
    /// installs and those without a program are skipped.
    /// </remarks>
    private static GameLaunch Epic(InstalledGame game)
    {
        string folder = Path.GetFullPath(game.Path);
        GameLaunch result = null;
        // -1 lets the first install that holds the game win, whatever its folder length.
        int depth = -1;

        foreach (EpicInstall install in EpicInstalls.All())
        {
            try
            {
                if (install.Program.Length == 0 || !install.Complete)
                {
                    continue;
                }

                // Separators are trimmed so that adding one for the prefix test never doubles it.
                string owns = Path.GetFullPath(install.Folder).TrimEnd('\\', '/');
                bool exact = install.Program.Equals(folder, StringComparison.OrdinalIgnoreCase);
                // && binds tighter than ||. An exact program match is taken whatever the depth;
                // otherwise the game must sit under the folder and the folder must be longer than
                // the best so far. With D:\Epic and D:\Epic\Game, the second wins in either order.
                if (!(exact || folder.StartsWith(owns + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && owns.Length > depth))
                {
                    continue;
                }

                // The main game's entry when the install names one, else its own.
                (string Namespace, string ItemId, string AppName) entry = install.Main ?? (install.Namespace, install.ItemId, install.AppName);
                // An empty part would leave an empty segment between the %3A separators, so such
                // an install is skipped.
                if (entry.Namespace.Length == 0 || entry.ItemId.Length == 0 || entry.AppName.Length == 0)
                {
                    continue;
                }

                var launch = new GameLaunch(
                    game.Store,
                    $$"""com.epicgames.launcher://apps/{{Uri.EscapeDataString(entry.Namespace)}}%3A{{Uri.EscapeDataString(entry.ItemId)}}%3A{{Uri.EscapeDataString(entry.AppName)}}?action=launch&silent=true""");
                if (exact)
                {
                    return launch;
                }

                result = launch;
                depth = owns.Length;
            }
            catch (Exception)
            {
                // One bad manifest is skipped rather than taken for all of them.
            }
        }

        return result;
    }

    [SupportedOSPlatform("windows")]
    private static GameLaunch Gog(InstalledGame game)
    {
        foreach (string games in new[] { @"SOFTWARE\WOW6432Node\GOG.com", @"SOFTWARE\GOG.com" })
        {
            using RegistryKey group = Registry.LocalMachine.OpenSubKey(games + @"\Games");
            if (group == null)
            {
                continue;
            }

            foreach (string id in group.GetSubKeyNames())
            {
                using RegistryKey entry = group.OpenSubKey(id);
                // The trailing backslash is trimmed so that the prefix test adds exactly one.
                string folder = (entry?.GetValue("path") as string ?? "").TrimEnd('\\');
                // An entry that depends on another game is not launched on its own.
                if (entry == null || entry.GetValue("dependsOn") is string { Length: > 0 } || folder.Length == 0 || !game.Path.StartsWith(folder + @"\", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                using RegistryKey galaxyPaths = Registry.LocalMachine.OpenSubKey(games + @"\GalaxyClient\paths");
                using RegistryKey galaxy = Registry.LocalMachine.OpenSubKey(games + @"\GalaxyClient");
                // With no client folder recorded, the combined path is relative and IsProgram
                // rejects it.
                string client = Path.Combine(galaxyPaths?.GetValue("client") as string ?? "", galaxy?.GetValue("clientExecutable") as string ?? "GalaxyClient.exe");
                if (IsProgram(client))
                {
                    // The first entry whose folder holds the game decides, whether or not a launch
                    // comes of it; later entries are not tried.
                    return new GameLaunch(game.Store, client, $"/launchViaAutostart /gameId={id} /command=runGame /path=\"{folder}\"");
                }

                // Without GOG Galaxy, the game's own executable, unless an
                // anti-cheat guards it.
                string exe = entry.GetValue("exe") as string;
                return IsProgram(exe) && !Guarded(exe, folder)
                    ? new GameLaunch(game.Store, exe, entry.GetValue("launchParam") as string ?? "", entry.GetValue("workingDir") as string ?? "")
                    : null;
            }
        }

        return null;
    }

    /// <summary>Whether an anti-cheat folder sits at or above the program,
    /// up to the game's own folder.</summary>
    private static bool Guarded(string program, string game)
    {
        // The walk goes upward until the game's folder or, for a program outside it, the root.
        for (string folder = Path.GetDirectoryName(program); folder is { Length: > 0 }; folder = Path.GetDirectoryName(folder))
        {
            if (Directory.Exists(Path.Combine(folder, "EasyAntiCheat")) ||
                Directory.Exists(Path.Combine(folder, "EasyAntiCheat_EOS")) ||
                Directory.Exists(Path.Combine(folder, "BattlEye")))
            {
                return true;
            }

            // This is checked after the anti-cheat test, so the game's own folder is searched too.
            if (folder.TrimEnd('\\').Equals(game, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return false;
    }

    // The Battle.net client launches a product by its code.
    [SupportedOSPlatform("windows")]
    private static GameLaunch BattleNetLaunch(InstalledGame game)
    {
        string uid = BattleNet.UidOf(game.Path);
        BattleNet.Product product = uid != null
            ? BattleNet.ProductOf(uid)
            : null;
        string launcher = product != null
            ? BattleNet.Client()
            : null;
        return launcher != null
            ? new GameLaunch("Battle.net", launcher, "--exec=\"launch " + product.Code + "\"")
            : null;
    }
}
