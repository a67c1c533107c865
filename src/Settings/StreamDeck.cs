using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Win32;

namespace Garmeza.Gui.Settings;

/// <summary>
/// The Stream Deck software's files, and the plugin that travels with the app.
///
/// Opening the packaged file installs it — the software checks the signature and
/// asks before it writes. The settings window tells whether the plugin installed
/// is behind the one shipped with the running build, and offers that opening.
/// </summary>
public static class StreamDeck
{
    /// <summary>
    /// Set to true nowhere in this class. While true, a missing plugin folder reads as Current
    /// instead of Missing.
    /// </summary>
    private static bool _put;

    /// <summary>
    /// The directory of the Stream Deck software's own files.
    /// </summary>
    private static string AppData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Elgato", "StreamDeck");

    /// <summary>
    /// Whether the Stream Deck software is on this PC — whether Windows has a
    /// program to open a plugin file with.
    /// </summary>
    public static bool SoftwareInstalled => PackageOpener();

    /// <summary>
    /// Whether Windows has an open command for the .streamDeckPlugin type, and,
    /// when that command names a quoted program path, whether that program exists.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static bool PackageOpener()
    {
        try
        {
            // Any registry failure, and any non-Windows failure, is caught and reads as no
            // software.
            using var association = Registry.ClassesRoot.OpenSubKey(".streamDeckPlugin");
            if (association?.GetValue(null) is not string type || type.Length == 0)
            {
                return false;
            }

            using var open = Registry.ClassesRoot.OpenSubKey(type + @"\shell\open\command");
            if (open?.GetValue(null) is not string command || command.Length == 0)
            {
                return false;
            }

            // Only a quoted program path is checked on disk; an unquoted command, or one like ""
            // with nothing between the quotes, counts as present.
            if (command.StartsWith('"'))
            {
                var end = command.IndexOf('"', 1);
                if (end > 1)
                {
                    return File.Exists(command[1..end]);
                }
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static bool PluginInstalled => Directory.Exists(Path.Combine(AppData, "Plugins", "com.garmeza.streamdeck.sdPlugin"));

    /// <summary>
    /// Where the plugin on this PC stands against the one that came with the app:
    /// no Stream Deck software, no plugin, the same or newer, or an older one.
    /// </summary>
    public static DeckPlugin Standing
    {
        get
        {
            if (!SoftwareInstalled)
            {
                return DeckPlugin.NoApp;
            }

            if (!PluginInstalled)
            {
                return _put ? DeckPlugin.Current : DeckPlugin.Missing;
            }

            return Stands(InstalledVersions(), PackagedVersion());
        }
    }

    public static DeckPlugin Stands(IEnumerable<string> installed, string packaged)
    {
        // A packaged version that is missing or unparsable gives Current, as do installed versions
        // that are null or unparsable; Behind needs a parsable one strictly lower.
        if (packaged is null || !Version.TryParse(packaged, out var ours) || !installed.Any(one => Version.TryParse(one, out var there) && there < ours))
        {
            return DeckPlugin.Current;
        }

        return DeckPlugin.Behind;
    }

    /// <summary>The version a plugin manifest declares, or null when it declares none.</summary>
    public static string VersionIn(string manifest)
    {
        try
        {
            // A leading byte-order mark is stripped because JsonDocument rejects it. A non-string
            // Version makes GetString throw, so the result is null.
            using var document = JsonDocument.Parse(manifest.TrimStart('\uFEFF'));
            return document.RootElement.TryGetProperty("Version", out var version) ? version.GetString() : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string VersionAt(string manifest)
    {
        try
        {
            return File.Exists(manifest) ? VersionIn(File.ReadAllText(manifest)) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static IEnumerable<string> InstalledVersions() =>
    [
        VersionAt(Path.Combine(AppData, "Plugins", "com.garmeza.streamdeck.sdPlugin", "manifest.json")),
    ];

    /// <summary>
    /// The packaged plugin's version, read again only when the package's path
    /// is no longer the one it was read from.
    /// </summary>
    private static (string Path, string Version) _packaged;

    private static string PackagedVersion()
    {
        var path = Package;
        if (path is null)
        {
            return null;
        }

        // The cache is keyed on path alone, so a file replaced at the same path keeps its old
        // version until the path changes.
        if (_packaged.Path != path)
        {
            _packaged = (path, VersionOfPackage(path));
        }

        return _packaged.Version;
    }

    /// <summary>
    /// What a package — the file itself or the folder it travels as — declares it
    /// to be.
    /// </summary>
    public static string VersionOfPackage(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                return VersionAt(Path.Combine(path, "manifest.json"));
            }

            using var zip = System.IO.Compression.ZipFile.OpenRead(path);
            // Entry names are compared with '\' turned into '/', so packages zipped with either
            // separator match.
            var entry = zip.Entries.FirstOrDefault(each => each.FullName.Replace('\\', '/') == "com.garmeza.streamdeck.sdPlugin/manifest.json");
            if (entry is null)
            {
                return null;
            }

            using var stream = new StreamReader(entry.Open());
            return VersionIn(stream.ReadToEnd());
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The packaged plugin, when the running build ships one — it sits in the
    /// app's own folder under the plugin's own name.
    /// </summary>
    public static string Package
    {
        get
        {
            // The executable's own path rather than the working directory: a GUI
            // launched anywhere but its own folder must still find what is beside it.
            var directory = Path.GetDirectoryName(Environment.ProcessPath);
            if (directory is null)
            {
                return null;
            }

            var plugin = Path.Combine(directory, "com.garmeza.streamdeck.streamDeckPlugin");
            return File.Exists(plugin) ? plugin : null;
        }
    }

    /// <summary>
    /// True means only that the shell opening started, not that the install finished.
    /// </summary>
    public static bool Install()
    {
        var package = Package;
        if (package is null)
        {
            return false;
        }

        try
        {
            // Opening a packaged plugin is how the manufacturer installs one —
            // its own software owns the signature check and the overwrite
            // prompt, both to run on the file as given.
            Process.Start(new ProcessStartInfo(package) { UseShellExecute = true });
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
