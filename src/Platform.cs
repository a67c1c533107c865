namespace Garmeza.Gui;

/// <summary>
/// Settings of the window that depend on the OS it runs on.
/// </summary>
public static class Platform
{
    /// <summary>Paths compare without regard to case, as the Windows file system does.</summary>
    public static StringComparer PathComparer => StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// True unless a test has put another value in its place.
    /// </summary>
    public static bool WindowPrograms => WindowProgramsForTest ?? true;

    /// <summary>Overrides WindowPrograms when it has a value.</summary>
    public static bool? WindowProgramsForTest { get; }
}
