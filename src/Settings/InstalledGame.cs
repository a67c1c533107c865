using System.IO;
using Microsoft.Win32;
namespace Garmeza.Gui.Settings;

/// <summary>An installed game: its name, install path, store and store id.</summary>
public sealed record InstalledGame(string Name, string Path, string Store, string Id = "");
