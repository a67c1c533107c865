using System;
using System.Globalization;

namespace Garmeza.Gui.Settings;

/// <summary>
/// What a run of recording will come to, from the settings it'll be
/// written with, so the screen can say it before any of them is made.
/// </summary>
public static class Estimates
{
    /// <summary>
    /// The bitrate quality targets by default, in kbps, from the pixel
    /// count and the frame rate, kept between 5000 and 200000.
    /// </summary>
    public static int AutoBitrateKbps(string codec, int width, int height, int fps)
    {
        // Either side unknown means a 1080p guess for both.
        if (width <= 0 || height <= 0) { width = 1920; height = 1080; }
        if (fps <= 0) fps = 60;
        double bitPerPixel = codec switch
        {
            "av1"  => 0.0557,   // roughly a third off H.264 at the same quality
            "hevc" => 0.0703,
            _      => 0.0839,
        };
        const double reference = 60;
        // Motion grows slower than the frame rate. For example, 120 fps gives 60 times 2 to the
        // 0.75, about 100.9, not 120.
        double motion = reference * Math.Pow(fps / 60.0, 0.75);
        // This rounds to whole megabits before the clamp. For example, 1920x1080 at 60 fps with
        // H.264 comes to 10.44, so 10000.
        int kbps = (int)Math.Round(
            (double)width * height * motion * bitPerPixel / 1000.0 / 1000.0,
            MidpointRounding.AwayFromZero) * 1000;
        return Math.Clamp(kbps, 5000, 200000);
    }

    /// <summary>
    /// The dimensions the recorder will write the saved clip at, from
    /// the cap on its shorter side. Both come out even, the longer one
    /// scaled to keep the shape.
    /// </summary>
    public static (int Width, int Height) RecordedSize(int width, int height, string resolution)
    {
        int shorter = Math.Min(width, height);
        if (shorter <= 0
            || !int.TryParse(resolution, NumberStyles.Integer, CultureInfo.InvariantCulture, out int cap)
            || cap <= 0
            || shorter <= cap)
        {
            return (width, height);
        }
        // The cap drops to even first, and the longer side scales from that. For example, 1080 on
        // a 1920x1080 source stays 1920x1080, while 720 on a 2560x1440 source gives 1280x720.
        int capW = cap & ~1;
        int other = (int)Math.Round(Math.Max(width, height) * (double)capW / shorter,
            MidpointRounding.AwayFromZero) & ~1;
        return width < height
            ? (Math.Max(capW, 2), Math.Max(other, 2))
            : (Math.Max(other, 2), Math.Max(capW, 2));
    }

    public static string Length(int seconds)
    {
        if (seconds >= 60 && seconds % 60 == 0)
        {
            int minutes = seconds / 60;
            return minutes == 1
                ? Language.Of("1-minute")
                : string.Format(CultureInfo.InvariantCulture, Language.Of("{0}-minute"), minutes);
        }
        // Anything not a whole number of minutes, 90 included, is said in seconds.
        return seconds == 1
            ? Language.Of("1-second")
            : string.Format(CultureInfo.InvariantCulture, Language.Of("{0}-second"), seconds);
    }

    /// <summary>
    /// In mebibytes, which is what the rest of the settings speak in.
    /// </summary>
    public static double Megabytes(int kbps, double seconds)
        => kbps / 8.0 * seconds / 1024.0;

    /// <summary>Whole megabytes under a gigabyte, tenths of a gigabyte from there.</summary>
    public static string Size(double megabytes)
    {
        if (megabytes >= 1024)
            return FileSizes.Said((megabytes / 1024.0).ToString("0.0", Language.Numbers), FileSizes.Unit.GB);
        return FileSizes.Said(Math.Round(megabytes).ToString("0", CultureInfo.InvariantCulture), FileSizes.Unit.MB);
    }

    /// <summary>A single number when it's a fixed bitrate, a span otherwise.</summary>
    public static string Range(int kbps, double seconds, bool variable, int ceilingPercent)
    {
        string low = Size(Megabytes(kbps, seconds));
        if (!variable) return low;
        // Integer division here drops the fraction of a kbps before the ceiling size is worked
        // out.
        string high = Size(Megabytes(kbps * ceilingPercent / 100, seconds));
        // When both ends round to the same words, a single size is shown rather than a span of one
        // value.
        return low == high ? low : string.Format(CultureInfo.InvariantCulture, Language.Of("{0} to {1}"), low, high);
    }
}
