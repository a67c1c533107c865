// Art for games installed through the Ubisoft launcher. The game number comes
// from the launcher's install records in the registry. The client cache
// cache/configuration/configurations holds one record per game: field 1 is
// the game number, field 3 is a YAML text whose root: block names
// background_image and logo_image, files under
// ubistatic3-a.akamaihd.net/orbit/uplay_launcher_3_0/assets.
namespace Garmeza.Gui.Views;

using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32;

static class UbisoftArt
{
    public static async Task<string?> FileAsync(string program, GameArt.Kind kind)
    {
        try
        {
            // Cover art is never served from here; only logo and background requests go on to the
            // registry and cache lookups.
            if (kind == GameArt.Kind.Cover)
                return null;
            // The registry search runs only when the Windows version check passes; on any other
            // system the number stays null and the method returns null.
            var number = OperatingSystem.IsWindowsVersionAtLeast(6, 1) ? NumberOf(program) : null;
            var root = number is { } n ? PicturesOf(n) : null;
            if (root is null)
                return null;
            var key = kind == GameArt.Kind.Logo ? "logo_image" : "background_image";
            // The file name is appended to the assets URL, so it is rejected when it is empty,
            // longer than 80 characters, or holds anything other than ASCII letters, digits, '.',
            // '_' or '-'.
            if (!root.TryGetValue(key, out var name) || name.Length is 0 or > 80 || !name.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-'))
                return null;
            // The cache name joins the game number and the bare file name, so game 1234 with
            // "bg.jpg" becomes "1234-bg".
            return await FetchedArt.GetAsync("ubisoft", $"{number}-{Path.GetFileNameWithoutExtension(name)}", "https://ubistatic3-a.akamaihd.net/orbit/uplay_launcher_3_0/assets/" + name);
        }
        catch (Exception)
        {
            // Any failure in the registry, the file or the parse ends in null rather than an
            // error.
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    static uint? NumberOf(string program)
    {
        // InstallDir values may use either slash, so both sides are normalized to backslashes
        // before comparing.
        program = program.Replace('/', '\\');
        // Both registry views are searched, and the first install whose directory contains the
        // program wins.
        foreach (var path in new[] {"SOFTWARE\\WOW6432Node\\Ubisoft\\Launcher\\Installs", "SOFTWARE\\Ubisoft\\Launcher\\Installs"})
        {
            using var installs = Registry.LocalMachine.OpenSubKey(path);
            if (installs is null)
                continue;
            foreach (var name in installs.GetSubKeyNames())
            {
                using var install = installs.OpenSubKey(name);
                var dir = (install?.GetValue("InstallDir") as string ?? "").Replace('/', '\\').TrimEnd('\\');
                // The trailing backslash stops a prefix match on a sibling folder: dir
                // "C:\Games\Far" must not claim "C:\Games\FarCry\game.exe".
                if (dir.Length > 0 && uint.TryParse(name, out var number) && program.StartsWith(dir + "\\", StringComparison.OrdinalIgnoreCase))
                    return number;
            }
        }
        return null;
    }

    static Dictionary<string, string>? PicturesOf(uint number)
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ubisoft Game Launcher", "cache", "configuration", "configurations");
        if (!File.Exists(path))
            return null;
        byte[] bytes;
        // The share flags let the launcher keep writing to or replacing the file while it is read.
        using (var src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var dst = new MemoryStream())
        {
            src.CopyTo(dst);
            bytes = dst.ToArray();
        }
        for (var i = 0; i < bytes.Length;)
        {
            // Each top-level record must open with tag 10, which is field 1 with the
            // length-delimited wire type; any other tag ends the search.
            if (Varint(bytes, ref i) is not 10)
                return null;
            var len = (int)Varint(bytes, ref i);
            var start = i;
            var end = i + len;
            i = end;
            // A record that runs past the end of the data ends the search.
            if (end > bytes.Length)
                return null;
            ulong id = 0;
            string? raw = null;
            for (var j = start; j < end;)
            {
                var key = Varint(bytes, ref j);
                // The low three bits give the wire type and the remaining bits the field number,
                // as in the protobuf encoding.
                switch (key & 7)
                {
                    case 0:
                        var value = Varint(bytes, ref j);
                        if (key >> 3 is 1)
                            id = value;
                        break;
                    case 2:
                        var n = (int)Varint(bytes, ref j);
                        if (key >> 3 is 3)
                            raw = Encoding.UTF8.GetString(bytes, j, Math.Min(n, end - j));
                        j += n;
                        break;
                    case 1:
                        j += 8;
                        break;
                    case 5:
                        j += 4;
                        break;
                    default:
                        return null;
                }
            }
            // Only the first record whose field 1 matches is parsed; later duplicates are ignored.
            if (id == number && raw is not null)
                return RootPictures(raw);
        }
        return null;
    }

    // The *_image keys straight off the two-space lines of the root: block.
    static Dictionary<string, string> RootPictures(string yaml)
    {
        var pictures = new Dictionary<string, string>(StringComparer.Ordinal);
        var inRoot = false;
        foreach (var raw in yaml.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.Length is 0)
                continue;
            if (line[0] is not ' ')
            {
                inRoot = line.StartsWith("root:", StringComparison.Ordinal);
                continue;
            }
            // Only lines indented by exactly two spaces under root: count, so nested blocks are
            // skipped.
            if (!inRoot || !line.StartsWith("  ", StringComparison.Ordinal) || line.StartsWith("   ", StringComparison.Ordinal))
                continue;
            var colon = line.IndexOf(':');
            if (colon <= 2)
                continue;
            var key = line[2..colon].Trim();
            // A line "  logo_image: 'abc.png'" yields the key logo_image and the value abc.png.
            var value = line[(colon + 1)..].Trim().Trim('\'', '"');
            if (key.EndsWith("_image", StringComparison.Ordinal) && value.Length > 0)
                pictures[key] = value;
        }
        return pictures;
    }

    static ulong Varint(byte[] bytes, ref int at)
    {
        ulong value = 0;
        // Seven bits are taken per byte, low bits first; bytes 0x96 0x01 give 0x16 + (1 << 7) =
        // 150, and input that ends early returns what was read so far.
        for (var shift = 0; at < bytes.Length && shift < 64; shift += 7)
        {
            var b = bytes[at++];
            value |= (ulong)(b & 0x7f) << shift;
            if ((b & 0x80) is 0)
                break;
        }
        return value;
    }
}
