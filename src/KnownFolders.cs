using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Garmeza.Gui;

/// <summary>
/// Where the per-user data lives, and the Windows folders the program looks in.
/// </summary>
/// <remarks>
/// Environment.SpecialFolder has no Downloads, so that one is asked of the shell.
/// </remarks>
public static class KnownFolders
{
    /// <summary>The roaming per-user data folder.</summary>
    public static string Settings =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "GARMEZA");

    /// <summary>The local per-user data folder; crash reports go under it.</summary>
    public static string Local =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "GARMEZA");

    public static string Videos =>
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);

    public static string Pictures =>
        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

    /// <summary>FOLDERID_Downloads, which is not the same place as "Downloads" under Profile.</summary>
    public static string Downloads
    {
        get
        {
            // Zero is S_OK; flags zero asks for the folder as it is, without creating it.
            if (OperatingSystem.IsWindows() && SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, nint.Zero, out var path) == 0)
            {
                try
                {
                    var downloads = Marshal.PtrToStringUni(path);
                    if (!string.IsNullOrEmpty(downloads))
                    {
                        return downloads;
                    }
                }
                finally
                {
                    // The shell allocates the string with the COM allocator and leaves it to the
                    // caller to free, even when it comes back empty.
                    Marshal.FreeCoTaskMem(path);
                }
            }

            // The shell gave no folder: the Downloads under the profile.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }
    }

    [DllImport("shell32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, nint token, out nint path);
}
