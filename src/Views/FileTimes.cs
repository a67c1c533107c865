using System;
using System.IO;

namespace Garmeza.Gui.Views;

/// <summary>
/// A file's times, read before it is written over and stamped back after: when it was made, when it
/// was last written, and when it was last read as a file time (-1 leaves that one as it is).
/// </summary>
public sealed record FileTimes(DateTime Created, DateTime Written, long Accessed)
{
    /// <summary>The file's times, or null when it cannot be read.</summary>
    public static FileTimes? Of(string path)
    {
        try
        {
            var file = new FileInfo(path);
            if (!file.Exists) return null;
            return new FileTimes(file.CreationTimeUtc, file.LastWriteTimeUtc, file.LastAccessTimeUtc.ToFileTimeUtc());
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>When the file began: when it was made, in UTC. A recording is made when it starts
    /// and written until it ends.</summary>
    public static DateTime StartOf(FileInfo file) => file.CreationTimeUtc;

    /// <summary>Puts these times on <paramref name="path"/>: the write time always, the time it was
    /// made too with <see cref="KeptTimes.Both"/>. A file that cannot be stamped keeps its own.</summary>
    public void Stamp(string path, KeptTimes kept)
    {
        try
        {
            // The making time goes first: where the system keeps none, setting it moves the write
            // time, which is then set right.
            if (kept == KeptTimes.Both) File.SetCreationTimeUtc(path, Ensure(Created));
            File.SetLastWriteTimeUtc(path, Ensure(Written));
            if (Accessed >= 0) File.SetLastAccessTimeUtc(path, DateTime.FromFileTimeUtc(Accessed));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>A time given as local (a frame's moment) is turned to UTC before it is set.</summary>
    private static DateTime Ensure(DateTime time) => time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : time;
}
