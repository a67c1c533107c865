using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;

namespace Garmeza.Gui.Views;

/// <summary>
/// What is remembered of the crop rectangles the user has used, one rectangle
/// per picture size, most recent first, so that a picture of the same size
/// gets its crop back.
/// </summary>
public sealed class CropMemory
{
    private readonly List<(PixelSize frame, PixelRect box)> _kept = [];

    /// <summary>Most sizes kept at once.</summary>
    private const int Keep = 8;

    public static CropMemory Parse(string? text)
    {
        var memory = new CropMemory();
        // Entries look like "1920x1080:0,0,1280,720" and are separated by semicolons; malformed
        // entries are skipped, not failed.
        foreach (string one in (text ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            int colon = one.IndexOf(':');
            if (colon < 0) continue;
            string[] frame = one[..colon].Split('x'), rect = one[(colon + 1)..].Split(',');
            if (frame.Length != 2 || rect.Length != 4) continue;
            // Any part that is not a whole number becomes -1, which the following check rejects
            // along with negative numbers.
            int[] n = frame.Concat(rect).Select(part =>
                int.TryParse(part.Trim(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int v) ? v : -1).ToArray();
            // A zero frame size or zero crop size is dropped; a zero position is allowed.
            if (n.Any(v => v < 0) || n[0] == 0 || n[1] == 0 || n[4] == 0 || n[5] == 0) continue;
            // Past Keep, further entries are ignored, so the first ones in the text, the most
            // recent, win. Repeated sizes in the text are not merged here.
            if (memory._kept.Count < Keep)
                memory._kept.Add((new PixelSize(n[0], n[1]), new PixelRect(n[2], n[3], n[4], n[5])));
        }
        return memory;
    }

    /// <summary>
    /// Written with the invariant culture so Parse reads it back the same way on any locale.
    /// </summary>
    public override string ToString() =>
        string.Join(";", _kept.Select(one => string.Create(CultureInfo.InvariantCulture,
            $"{one.frame.Width}x{one.frame.Height}:" +
            $"{one.box.X},{one.box.Y},{one.box.Width},{one.box.Height}")));

    /// <summary>Remember a crop, most recent first.</summary>
    public void Remember(PixelSize picture, PixelRect box)
    {
        if (picture.Width <= 0 || picture.Height <= 0 || box.Width <= 0 || box.Height <= 0) return;
        // Only one crop is kept per picture size: an earlier one for the same size is dropped
        // before the new one goes to the front.
        _kept.RemoveAll(one => one.frame == picture);
        _kept.Insert(0, (picture, box));
        while (_kept.Count > Keep) _kept.RemoveAt(_kept.Count - 1);
    }
}
