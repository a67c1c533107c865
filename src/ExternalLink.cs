using System.ComponentModel;
using System.Diagnostics;

namespace Garmeza.Gui;

/// <summary>Web pages are opened only over https, and only on the host given - the address is
/// checked before the program is asked to open it.</summary>
public static class ExternalLink
{
    /// <summary>The address only if it is https, and on the host given (or one under it) when
    /// one is given.</summary>
    public static Uri? Checked(string address, string? host = null)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            return null;
        }

        // "example.com" passes, as does "a.example.com", but not "badexample.com": the dot keeps
        // the match on a label boundary.
        if (host is not null && !uri.Host.Equals(host, StringComparison.OrdinalIgnoreCase) &&
            !uri.Host.EndsWith("." + host, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return uri;
    }

    /// <summary>A draft to the support address, with the version in the subject - false when
    /// no mail program takes it.</summary>
    public static bool EmailSupport(string version)
    {
        // Escaped so a version with spaces or symbols stays inside the subject parameter.
        var subject = Uri.EscapeDataString("GARMEZA " + version);

        // No mail program on this machine is a false, not an exception.
        try
        {
            Process.Start(new ProcessStartInfo("mailto:support@vendor.example?subject=" + subject)
            {
                UseShellExecute = true,
            });
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static LinkOpened Open(string address, string? host = null)
    {
        var uri = Checked(address, host);
        if (uri is null)
        {
            return LinkOpened.Refused;
        }

        try
        {
            // AbsoluteUri is the parsed and normalized address, not the string that was passed in.
            using var _ = Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            return LinkOpened.Opened;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            return LinkOpened.NoBrowser;
        }
    }
}
