namespace Garmeza.Gui.Views;

/// <summary>One command that opens something: its display name, the path it runs,
/// and the file to hand it.</summary>
public sealed record OpenProgram(string Title, string Path, string File);
