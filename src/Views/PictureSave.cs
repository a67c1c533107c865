using System;
using System.Globalization;
using System.IO;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// How a picture is written: the format its name says it is, the name a new one goes under, the
/// format that keeps its high range, and how far a picture for sharing is brought down to fit.
/// </summary>
public static class PictureSave
{
    /// <summary>A way of writing a picture for sharing: its size and its JPEG quality.</summary>
    public sealed record SharePlan(int Width, int Height, int Quality);

    /// <summary>What Discord takes without Nitro, in bytes.</summary>
    public const long DiscordBytes = 20L << 20;

    /// <summary>The qualities tried, best first, before a picture is made smaller.</summary>
    static readonly int[] Qualities = [92, 85, 78, 70, 62];

    /// <summary>The format of a picture file, by the name it ends in.</summary>
    public static StillFormat FormatOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => StillFormat.Jpeg,
        ".jxr" or ".wdp" or ".hdp" => StillFormat.JpegXr,
        _ => StillFormat.Png,
    };

    /// <summary>The name a format's files end in, without its dot.</summary>
    public static string Extension(StillFormat format) => format switch
    {
        StillFormat.Jpeg or StillFormat.UltraHdrJpeg => "jpg",
        StillFormat.JpegXr => "jxr",
        _ => "png",
    };

    /// <summary>What a format is called where a file is picked.</summary>
    public static string Named(StillFormat format) => format switch
    {
        StillFormat.Jpeg or StillFormat.UltraHdrJpeg => Language.Of("JPEG picture"),
        StillFormat.JpegXr => Language.Of("JPEG XR picture"),
        _ => Language.Of("PNG picture"),
    };

    /// <summary>The format that keeps a high-range picture's range: a PNG or a JPEG carries it along.</summary>
    public static StillFormat Keeping(StillFormat format) => format switch
    {
        StillFormat.Png => StillFormat.HdrPng,
        StillFormat.Jpeg => StillFormat.UltraHdrJpeg,
        _ => format,
    };

    /// <summary>The format the screenshot setting names; PNG when it names none.</summary>
    public static StillFormat FromSetting(string? setting) => setting?.Trim().ToLowerInvariant() switch
    {
        "jpg" or "jpeg" => StillFormat.Jpeg,
        "jxr" => StillFormat.JpegXr,
        _ => StillFormat.Png,
    };

    /// <summary>Whether an edit can be written back over the picture: not over a JPEG XR, which is only read.</summary>
    public static bool WritesBack(string path) => FormatOf(path) != StillFormat.JpegXr;

    /// <summary>A free name in a folder: "stem (word).ext", then "stem (word) (2).ext" and on.</summary>
    public static string Free(string folder, string stem, string word, StillFormat format, Func<string, bool> taken)
        => FileKinds.FreePath(folder, stem + " (" + Language.Of(word) + ")", Extension(format), taken);

    /// <summary>A free name for an edited copy, beside the picture.</summary>
    public static string Beside(string path, StillFormat format, Func<string, bool> taken)
        => Free(Path.GetDirectoryName(path) ?? "", Path.GetFileNameWithoutExtension(path), "edited", format, taken);

    /// <summary>An exposure move as it is said: in stops, signed.</summary>
    public static string Stops(double stops)
        => string.Format(CultureInfo.CurrentCulture, Language.Of("{0} EV"), stops.ToString("+0.0;-0.0;0", CultureInfo.CurrentCulture));

    /// <summary>A size as it is said, in megabytes.</summary>
    public static string Megabytes(long bytes)
        => string.Format(CultureInfo.CurrentCulture, Language.Of("{0} MB"), (bytes / 1048576d).ToString("0.0", CultureInfo.CurrentCulture));

    /// <summary>The first plan whose picture weighs no more than the budget: the whole size at each quality,
    /// best first, then a sixth smaller each round; null when none fits before the picture is under 320 pixels.</summary>
    public static SharePlan? Share(int width, int height, long budget, Func<SharePlan, long> weigh, Action<SharePlan>? tried = null)
    {
        for (double scale = 1; width * scale >= 320 && height * scale >= 320 || scale == 1; scale *= 5.0 / 6)
        {
            foreach (var quality in Qualities)
            {
                var plan = new SharePlan(Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)), quality);
                tried?.Invoke(plan);
                if (weigh(plan) <= budget) return plan;
            }
            if (width <= 0 || height <= 0) break;
        }
        return null;
    }

    /// <summary>Writes the picture at each quality, best first, until the file comes under what Discord takes;
    /// null when the writer fails or none comes under it.</summary>
    public static SharePlan? Discord(string target, Func<int, bool> save)
    {
        foreach (var quality in Qualities)
        {
            if (!save(quality)) return null;
            long bytes;
            try { bytes = new FileInfo(target).Length; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
            if (bytes <= DiscordBytes) return new SharePlan(0, 0, quality);
        }
        return null;
    }
}
