using System.ComponentModel;
using System.Diagnostics;

namespace Garmeza.Gui;

/// <summary>The OS's Default apps page - where the person picks GARMEZA as what a file's
/// extension opens, and it cannot be asked to do so from outside.</summary>
/// <remarks>
/// The ms-settings page for the program's registered name - and ms-settings:defaultapps without
/// it, in case the name is not known to a build and Settings still opens.
/// </remarks>
public static class DefaultApps
{
    public static bool Open()
    {
        // Tried in order; the first one the shell takes is the only one opened.
        foreach (var uri in new[]
        {
            "ms-settings:defaultapps?registeredAppUser=GARMEZA",
            "ms-settings:defaultapps",
        })
        {
            try
            {
                // The process handle is disposed at once; the page is left to itself.
                using var _ = Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
                return true;
            }
            catch (Exception e) when (e is Win32Exception or InvalidOperationException)
            {
                // Not a protocol this machine has: the next address is tried.
            }
        }

        return false;
    }
}
