/*
 * Record of one saved file's path, game, kind, timestamps, byte count and version.
 */
namespace Garmeza.Gui.Settings;

public sealed record SavedFile(
    string Path, 
    string Game, 
    FileKind Kind,
    DateTime Started,
    DateTime Written,
    long Bytes,
    long Version,
    bool Clip = false
);
