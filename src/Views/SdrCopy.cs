using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// The SDR copy of a still to put next to the original, so a wallpaper service or anything else that
/// cannot read what is in the original has something that it can.
public static class SdrCopy
{
    /// Reads started ahead of time, by path, so the answer is ready or under way by the time it is
    /// asked for.
    private static readonly ConcurrentDictionary<string, Task<bool>> Ahead = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Reads at most the first 256 KB; a marker past that is not found.
    /// </summary>
    public static bool IsUltraHdr(string path)
    {
        // Only JPEGs; the start of the file is searched for the gain map metadata and the multi-picture
        // index that carries it.
        bool jpeg = Path.GetExtension(path).ToLowerInvariant() is ".jpg" or ".jpeg";
        if (!jpeg) return false;

        try
        {
            using FileStream from = File.OpenRead(path);
            // The cast is safe, since the size is capped at 256 KB.
            byte[] start = new byte[(int)Math.Min(from.Length, 256 * 1024)];
            int length = from.Read(start, 0, start.Length);
            // Latin-1 maps every byte to one character, so byte offsets and the ASCII markers
            // survive unchanged.
            string header = Encoding.Latin1.GetString(start, 0, length);
            return header.Contains("hdrgm:", StringComparison.Ordinal)
                   && header.Contains("MPF\0", StringComparison.Ordinal);
        }
        catch (Exception)
        {
            // One that cannot be read is taken for a plain picture.
            return false;
        }
    }

    /// Starts reading when a pick lands, so the asking finds an answer already waiting. The table is
    /// cleared when it grows past 256 entries.
    public static Task<bool> ReadAhead(string path)
    {
        // Clearing drops every read, even unfinished ones; an evicted path is only read again.
        if (Ahead.Count > 256)
            Ahead.Clear();

        // A later ReadAhead of the same path replaces the earlier task.
        return Ahead[path] = Task.Run(() => IsUltraHdr(path));
    }

    /// The read already under way for this file, or one now if there is none.
    public static Task<bool> Reading(string path)
        => Ahead.TryGetValue(path, out Task<bool> read) ? read : ReadAhead(path);

    /// The answer where a read has already finished, otherwise null.
    public static bool? Known(string path)
        => Ahead.TryGetValue(path, out Task<bool> read) && read.IsCompletedSuccessfully ? read.Result : null;

    /// The same JPEG without the gain map: the segments that describe it are dropped and everything
    /// after the primary picture's end is cut off, so what is left is the plain SDR picture.
    /// null where the bytes are not a JPEG the copy can be made of.
    public static byte[] WithoutGainMap(byte[] jpeg)
    {
        // Not a JPEG at all.
        if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8) return null;

        // The output starts with the start-of-image marker the check above required.
        List<byte> kept = new List<byte> { 0xFF, 0xD8 };
        int at = 2;

        // Walks the header segments; each is FF, a marker, then a two-byte big-endian length that
        // counts itself.
        while (at + 4 <= jpeg.Length)
        {
            if (jpeg[at] != 0xFF) return null;

            byte marker = jpeg[at + 1];
            if (marker == 0xDA) break;                      // the scan starts; the rest is copied up to its end
            // Example: length bytes 00 10 give 16, so the segment takes 18 bytes with its marker.
            int length = jpeg[at + 2] << 8 | jpeg[at + 3];
            // A length that runs past the end means a broken file, and no copy is made.
            if (length < 2 || at + 2 + length > jpeg.Length) return null;

            // At most 64 bytes are decoded for the prefix test; the whole segment is decoded only
            // for the XMP check.
            string identifier = Encoding.Latin1.GetString(jpeg, at + 4, Math.Min(length - 2, 64));
            bool drop = marker == 0xE1 && identifier.StartsWith("http://ns.adobe.com/xap/1.0/", StringComparison.Ordinal)
                        && Encoding.Latin1.GetString(jpeg, at + 4, length - 2).Contains("hdrgm", StringComparison.Ordinal);
            drop |= marker == 0xE2 && identifier.StartsWith("MPF\0", StringComparison.Ordinal);
            drop |= marker == 0xE2 && identifier.StartsWith("urn:iso:std:iso:ts:21496", StringComparison.Ordinal);

            // Kept segments are copied whole, with their marker and length.
            if (!drop)
                for (int i = 0; i < 2 + length; i++)
                    kept.Add(jpeg[at + i]);

            at += 2 + length;
        }

        // Copies from the scan up to the first end-of-image. The gain map picture appended after
        // it is cut off.
        for (int i = at; i + 1 < jpeg.Length; i++)
            if (jpeg[i] == 0xFF && jpeg[i + 1] == 0xD9)
            {
                for (int from = at; from <= i + 1; from++)
                    kept.Add(jpeg[from]);

                return kept.ToArray();
            }

        // No end marker means no complete primary picture.
        return null;
    }

    /// Writes the SDR copy into the temporary folder: an Ultra HDR JPEG is cut down to its base picture,
    /// anything else is saved again by the native library.
    public static async Task<(string? Saved, string? Error)> WriteAsync(string path)
    {
        try
        {
            // Without the folder nothing can be saved, so the error is reported before any work.
            Directory.CreateDirectory(ExportCard.TemporaryFolder);
        }
        catch (Exception error)
        {
            return (null, error.Message);
        }

        // Read again here rather than taken from Ahead, so the answer holds for the file as it is
        // now.
        bool ultra = IsUltraHdr(path);
        // PictureSave.Free receives File.Exists to choose the target name. An Ultra HDR copy stays
        // a JPEG; others become PNG.
        string target = PictureSave.Free(ExportCard.TemporaryFolder, Path.GetFileNameWithoutExtension(path), "SDR",
            ultra ? StillFormat.Jpeg : StillFormat.Png, File.Exists);

        return await Task.Run<(string? Saved, string? Error)>(() =>
        {
            // An Ultra HDR JPEG already holds an SDR picture, so the gain map is cut off rather than the
            // picture decoded and encoded again.
            if (ultra)
            {
                try
                {
                    byte[] kept = WithoutGainMap(File.ReadAllBytes(path));
                    if (kept is null)
                        return (null, Language.Of("The picture could not be read."));
                    File.WriteAllBytes(target, kept);
                    return (target, null);
                }
                catch (Exception error)
                {
                    return (null, error.Message);
                }
            }

            if (!Clips.Available)
                return (null, Language.Of("The picture could not be read."));

            StringBuilder message = new StringBuilder(256);
            // The message buffer receives the native error text when the open fails.
            IntPtr still = Native.rd_open(path, message, message.Capacity);
            if (still == IntPtr.Zero)
                return (null, message.ToString());

            try
            {
                // A zero return means saved; the native error text is returned otherwise.
                return Native.rd_still_save(still, target, 0, 92, 0, 0, 0, 0, 0, 0, message, message.Capacity) == 0
                    ? (target, null)
                    : (null, message.ToString());
            }
            finally
            {
                // Closed even when saving throws.
                Native.rd_close(still);
            }
        });
    }
}
