using System;
using System.Diagnostics;
using System.IO;

namespace Garmeza.Gui.Ipc;

/// <summary>Finds the service program next to this window and starts it.</summary>
public static class ServiceLauncher
{
    /// <summary>The name the service goes by beside the window.</summary>
    public static string FileName => OperatingSystem.IsWindows() ? "GARMEZA.exe" : "garmeza";

    /// <summary>The service beside this window, or null when it is not there.</summary>
    public static string? Locate()
    {
        var path = Path.Combine(AppContext.BaseDirectory, FileName);
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Starts the service found beside the window. Null when it started, else why not: "missing"
    /// when there is none, or the system's own words.
    /// </summary>
    public static string? Start()
    {
        if (Locate() is not { } path) return "missing";
        try
        {
            using var started = Process.Start(new ProcessStartInfo(path)
            {
                UseShellExecute = false,
                WorkingDirectory = AppContext.BaseDirectory,
            });
            return started is null ? "no process" : null;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            return e.Message;
        }
    }
}
