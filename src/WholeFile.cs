using System;
using System.Collections.Generic;
using System.IO;

namespace Garmeza.Gui;

/// <summary>
/// Writes a file whole or not at all: the text goes to a partial file beside it, which is then moved
/// over the file, so a reader never sees it half written and a failed write leaves the old one.
/// </summary>
public static class WholeFile
{
    public static void WriteAllText(string path, string text) =>
        Replace(path, partial => File.WriteAllText(partial, text));

    public static void WriteAllLines(string path, IEnumerable<string> lines) =>
        Replace(path, partial => File.WriteAllLines(partial, lines));

    private static void Replace(string path, Action<string> write)
    {
        // Tied to the thread, so two threads writing the same file never share a partial file.
        var partial = $"{path}.{Environment.CurrentManagedThreadId}.part";
        try
        {
            write(partial);
            File.Move(partial, path, overwrite: true);
        }
        catch (Exception)
        {
            try { File.Delete(partial); } catch (Exception) { }
            throw;
        }
    }
}
