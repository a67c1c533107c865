using System.Collections.Concurrent;
using System.Globalization;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.Markup.Xaml.Styling;
using Garmeza.Gui.Settings;
using Language = Garmeza.Gui.Settings.Language;

namespace Garmeza.Gui.Views;

/// <summary>The export card's size tiers: what each says about a clip, whether the clip fits, and the plan it would be made at.</summary>
public sealed partial class ExportCard : ModalCard
{
    /// <summary>The tier of a family picked before: the last one named in the remembered picks, else the family's first.</summary>
    public static Place Picked(IReadOnlyList<Place> tiers)
    {
        // Entries are '|'-separated names, blanks and padding dropped. LastOrDefault makes the
        // latest remembered pick win, because Remember always appends the new one at the end.
        var kept = TiersPicked.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A family with no remembered member falls back to its first tier, so the list must not be
        // empty.
        return tiers.LastOrDefault(tier => kept.Contains(tier.Name)) ?? tiers[0];
    }

    /// <summary>Remembers a tier's pick, replacing this family's earlier one (DESIGN: tier panes).</summary>
    public static void Remember(Place tier)
    {
        // A tier with no family is never remembered.
        var family = tier.Family;
        if (family == null)
        {
            return;
        }

        // Besides this family's earlier pick, names with no matching place or whose place has no
        // family are also dropped here. So the remembered string holds at most one name per
        // family.
        var others = TiersPicked.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(name => Places.FirstOrDefault(one => one.Name == name)?.Family is { } theirs && theirs != family);
        // The new pick goes last so that Picked's LastOrDefault finds it.
        TiersPicked = string.Join("|", others.Append(tier.Name));
    }

    /// <summary>When set, no tier keeps HDR.</summary>
    public static bool SdrForDiscord
    {
        get;
        set;
    }

    /// <summary>Whether this tier keeps HDR, given the SDR setting.</summary>
    public static bool KeepsHdrNow(Place place) => place.KeepsHdr && !SdrForDiscord;

    /// <summary>
    /// A tier's ceiling, said once: "60s"/"3m" if it limits by length, else "10 MB"/"25 MB" by size.
    /// One rule for the tiles, the drag row, and Open.
    /// </summary>
    public static string Cap(Place tier) => tier.MaxSeconds > 0 ? LibraryView.Clock(tier.MaxSeconds) : SizeOf(tier.Bytes);

    /// <summary>Whether a clip already fits in the size it would be made at - 1 byte over still trims.</summary>
    public static bool AlreadyFits(long fileBytes, long targetBytes) =>
        targetBytes >= 0 ? fileBytes <= targetBytes : fileBytes >> 20 <= 5;

    /// <summary>
    /// Whether Go has nothing to make: a clip that
    /// already fits the size its tier asked for. Framed tiers encode for the frame whatever the size, and
    /// a target without a size of its own always has settings to apply.
    /// </summary>
    public static bool NothingToDo(long fileBytes, long targetBytes, bool framed = false) =>
        !framed && targetBytes > 0 && AlreadyFits(fileBytes, targetBytes);

    /// <summary>Whether a file runs longer than a tier accepts.</summary>
    public static bool TooLong(double seconds, int maxSeconds) => maxSeconds > 0 && seconds > maxSeconds;

    /// <summary>Why a file is refused only because it is too long.</summary>
    public static string WhyTooLong(string name, int maxSeconds, double seconds) =>
        string.Format(Language.Of("{0} will not take a video longer than {1}, and this one is {2}. Trim it shorter first."),
            name, LibraryView.Clock(maxSeconds), LibraryView.Clock(seconds));

    /// <summary>The fact a tile states when the clip runs longer than its tier accepts.</summary>
    public static string LongerThan(int maxSeconds) => string.Format(Language.Of("Longer than {0}"), LibraryView.Clock(maxSeconds));

    /// <returns>The tile for the person's own settings, with no size of its own.</returns>
    private static Target Custom() => new Target(
        Language.Of("Custom"),
        new[]
        {
            OwnSettings
        },
        -1,
        Glyph("\uECFA", 20),
        null,
        0, 0, 0,
        default(PixelSize),
        false,
        false, null,
        false,
        false);

    /// <returns>The tile that keeps the file's quality: the original when it cannot be copied as it is, else lossless.</returns>
    private Target Lossless() => _source.CannotCopy != null ? new Target(
            Language.Of("Original quality"),
            new[]
            {
                "~" + LibraryView.Size(_source.OriginalBytes > 0 ? _source.OriginalBytes : _source.LosslessBytes)
            },
            0,
            Glyph("\uEC7C", 20), "av1",
            0, 0, 0,
            default(PixelSize),
            false,
            true, null,
            false,
            false) : new Target(
            Language.Of("Lossless"),
            new[]
            {
                "~" + LibraryView.Size(_source.LosslessBytes)
            },
            0,
            Glyph("\uEC7C", 20),
            null,
            0, 0, 0,
            default(PixelSize),
            false,
            false, null,
            false,
            false);

    /// <returns>
    /// Whether a tile would send the file as it is: never when the file cannot be copied, else when it
    /// already meets every limit of the tile.
    /// </returns>
    private bool AsItIs(Target target) =>
        _source.CannotCopy == null && GoesAsItIs(_source.Facts, target.Bytes, target.MaxHeight, target.MaxFps, target.MaxSeconds, target.Frame.Width > 0, target.Ceiling, target.Original, target.KeepsHdr, target.Aac);

    /// <summary>
    /// Whether a tile goes through as it is, as a PREDICATE, so a test asks what would happen: the clip
    /// must be short enough, fit the size, and meet the tile's picture and sound.
    /// </summary>
    public static bool GoesAsItIs(ClipFacts clip, long bytes, int maxHeight, int maxFps, int maxSeconds, bool framed, string ceiling, bool keeps = false, bool keepsHdr = false, bool aac = false)
    {
        // Length is checked first: a clip that is too long never goes as it is, whatever its size.
        if (TooLong(clip.Seconds, maxSeconds))
        {
            return false;
        }

        // A measured size is taken as it is; an estimate gets 25% headroom.
        if (NothingToDo(clip.Measured ? clip.Bytes : clip.Bytes + clip.Bytes / 4, bytes, framed) && PictureMeets(clip, ceiling, maxHeight, maxFps, keeps, keepsHdr))
        {
            // The picture and size tests passed, so sound is the last gate.
            return SoundMeets(clip, aac);
        }

        return false;
    }

    /// <summary>Whether the sound meets a tile's. Every sound does, whether the tile asks for AAC or not.</summary>
    public static bool SoundMeets(ClipFacts clip, bool aac)
    {
        return !aac || clip.Silent || true;
    }

    /// <summary>Whether the picture meets a tile's ceiling and height and frame rate limits.</summary>
    private static bool PictureMeets(ClipFacts clip, string ceiling, int maxHeight, int maxFps, bool keeps, bool keepsHdr = false)
    {
        // IndexOf gives -1 for a codec not in CodecOrder, and such a codec never meets. A null
        // ceiling becomes "", which is also -1, so with no ceiling nothing meets.
        int index = Array.IndexOf(CodecOrder, clip.Codec);
        // A clip meets when its codec is no later in CodecOrder than the ceiling. HDR or 10-bit
        // passes only when the tier keeps the original, or keeps HDR on a codec other than H.264.
        // Width and height must be positive and even, the yuv420p requirement.
        return index >= 0 && index <= Array.IndexOf(CodecOrder, ceiling ?? "")
            && (keeps || (keepsHdr && clip.Hdr && clip.Codec != "h264") || (!clip.Hdr && !clip.TenBit))
            && clip.Width > 0 && clip.Height > 0 && clip.Width % 2 == 0 && clip.Height % 2 == 0
            && (maxHeight <= 0 || clip.Height <= maxHeight)
            && (maxFps <= 0 || clip.Fps > 0 && !(Rounded(clip.Fps) > maxFps));
    }

    /// <summary>
    /// The height limit depends on the clip's length and shape, so it is worked out per clip rather
    /// than read off the place.
    /// </summary>
    private static Target Of(Place place, ClipFacts clip) => new(
        place.Name,
        Facts(place, clip),
        place.Bytes,
        Logo(place.Mark, place.MarkSize),
        place.Ceiling,
        place.HeightFor(clip.Seconds, clip.Width, clip.Height),
        place.MaxFps,
        place.MaxSeconds,
        place.Frame,
        TooSmall(place, clip),
        place.Original, null,
        KeepsHdrNow(place),
        place.Aac);

    /// <summary>
    /// One family of tiers, as a tile: the destination's family wears the same mark and name whichever
    /// size it is, and the tile opens on the tier OpensOn lands on.
    /// </summary>
    private Target FamilyOf(IReadOnlyList<Place> tiers, ClipFacts clip)
    {
        // The tile quotes and gates on the tier it will open on, not on the family's first tier.
        var shown = OpensOn(tiers);
        var tile = Of(shown, clip);
        // The name and icon come from the family; the facts and limits come from the shown tier.
        tile = tile with
        {
            // A destination wears its logo whichever size the tile is.
            Name = shown.Family ?? shown.Name,
            Icon = Logo(tiers[0].Mark, tiers[0].MarkSize),
            Tier = shown,
        };
        return tile;
    }

    /// <summary>
    /// The tier a family's tile quotes and Open lands on: the remembered pick if it takes the clip, else
    /// the next tier past it that does, or the last.
    /// </summary>
    private Place OpensOn(IReadOnlyList<Place> tiers)
    {
        // Max(0, ...) guards against -1, though Picked always returns a member of the list.
        var index = Math.Max(0, tiers.ToList().IndexOf(Picked(tiers)));
        // The walk stops at the last tier even if that one refuses too, so a tier is always
        // returned.
        while (index < tiers.Count - 1 && Refusal(tiers[index]) != null)
        {
            index++;
        }

        return tiers[index];
    }

    /// <summary>Why a tier refuses the clip - too long or too small - or null if it takes it.</summary>
    private string Refusal(Place place)
    {
        if (TooLong(_source.Seconds, place.MaxSeconds))
        {
            return WhyTooLong(place.Name, place.MaxSeconds, _source.Seconds);
        }

        return TooSmall(place, _source.Facts) ? WhyTooSmall(place, _source.Facts) : null;
    }

    /// <returns>The tier behind a tile: its own, else the place of the same name and size.</returns>
    private static Place PlaceOf(Target target) => target.Tier
        ?? Places.FirstOrDefault(place => place.Name == target.Name && place.Bytes == target.Bytes);

    /// <returns>What a tile says it does to a clip.</returns>
    public static IReadOnlyList<string> Said(Place place, ClipFacts clip)
    {
        // With no clip facts there is nothing to measure, so the tier's general rules are shown.
        if (clip == null)
        {
            return place.Rules;
        }

        if (TooLong(clip.Seconds, place.MaxSeconds))
        {
            return new[]
            {
                LongerThan(place.MaxSeconds)
            };
        }

        if (Meets(place, clip))
        {
            return AsItIs(clip);
        }

        if (Plans(place, clip) is not { } plans)
        {
            return place.Rules;
        }

        // Floor is the plan with no size limit. Comparing against it shows whether the size cap
        // forced anything down.
        var (chosen, floor, kept) = plans;
        if (chosen is not { } fit)
        {
            // No plan fits at this size.
            return new[]
            {
                TooLongFor(place.Bytes)
            };
        }

        var said = new List<string>();
        // The size is named only when it is what shrank the plan: a smaller picture, a lower rate
        // or fewer kbps than the codec would pick unlimited.
        if (fit.Width != floor.Width || fit.Height != floor.Height || fit.Fps != floor.Fps
            || fit.VideoKbps < floor.VideoKbps)
        {
            said.Add(SizeOf(place.Bytes));
        }

        // A framed tier is said by its shape rather than a height.
        if (place.Framed)
        {
            said.Add(Language.Of("Portrait"));
        }
        else if (fit.Height < clip.Height)
        {
            said.Add(Tall(fit.Height));
        }

        // Rounded treats an unknown rate as 60, so a plan at 30 says "30 fps" even then.
        if (fit.Fps < Rounded(clip.Fps))
        {
            said.Add(Rate(fit.Fps));
        }

        // Only what changes in the file is said: HDR dropped, or a 10-bit file brought down to 8 bits.
        if (clip.Hdr && (!place.Original && !KeepsHdrNow(place) || kept == "h264"))
        {
            said.Add("SDR");
        }
        else if (!clip.Hdr && clip.TenBit && kept != "h264" && !place.Original)
        {
            said.Add(Language.Of("8-bit"));
        }

        // When nothing would change, the tile says the same as an as-it-is tile.
        return said.Count > 0 ? said : AsItIs(clip);
    }

    /// <returns>What a tile says of a clip it sends as it is: nothing, unless the webcam still has to be encoded in.</returns>
    private static IReadOnlyList<string> AsItIs(ClipFacts clip) => clip.Composites
        ? new[]
        {
            Language.Of("The webcam needs encoding")
        }
        : Array.Empty<string>();

    /// <returns>A tier's limit, as its tile states it.</returns>
    public static string Limit(Place place) => place.Original
        ? Language.Of("Best quality, no size limit")
        : string.Format(Language.Of("Up to {0}"), Cap(place));

    /// <returns>
    /// What a tile shows: its limit first, then what it says it does to the clip, without repeating the
    /// size. A tier that refuses the clip shows only why.
    /// </returns>
    public static IReadOnlyList<string> Facts(Place place, ClipFacts clip)
    {
        var said = Said(place, clip);
        // A refusing tier shows only its reason, with no limit line in front.
        if (clip != null && (TooLong(clip.Seconds, place.MaxSeconds) || TooSmall(place, clip)))
        {
            return said;
        }

        // A size-limited tier already states its size in Limit, so the same string is removed from
        // the rest.
        var size = place.MaxSeconds == 0 && !place.Original ? SizeOf(place.Bytes) : null;
        return said.Where(one => one != size).Prepend(Limit(place)).ToList();
    }

    /// <summary>What the custom tile says it does.</summary>
    public static string OwnSettings => Language.Of("Your own settings");

    /// <summary>Whether a clip goes through a tier as it is.</summary>
    private static bool Meets(Place place, ClipFacts clip) => GoesAsItIs(clip, place.Bytes,
        place.HeightFor(clip.Seconds, clip.Width, clip.Height), place.MaxFps, place.MaxSeconds, place.Framed,
        place.Ceiling, place.Original, KeepsHdrNow(place), place.Aac);

    /// <summary>
    /// The plans a tile's sentence and its gate hang from: the fit at the tier's size, the fit at the
    /// codec's own bitrate, and the codec both are written in. Null when the clip has no length or shape
    /// to plan for.
    /// </summary>
    private static (Fit? Chosen, Fit Floor, string Kept)? Plans(Place place, ClipFacts clip)
    {
        // A framed tier plans from its own frame, so the clip's shape is only needed when
        // unframed.
        if (clip.Seconds <= 0 || !place.Framed && (clip.Width <= 0 || clip.Height <= 0))
        {
            return null;
        }

        var codec = WrittenIn(clip.Codec, place.Ceiling, clip.Encodable);
        var width = place.Framed ? place.Frame.Width : clip.Width;
        var height = place.Framed ? place.Frame.Height : clip.Height;
        var maxHeight = place.Framed ? 0 : place.HeightFor(clip.Seconds, clip.Width, clip.Height);
        // An Original tier plans with no size target (0), so the chosen plan equals the floor.
        var bytes = place.Original ? 0 : place.Bytes;
        // The second call has target 0, which never returns null once the checks above pass, so
        // .Value is safe to take.
        return (PlanFit(width, height, clip.Fps, clip.Seconds, !clip.Silent, bytes, codec, maxHeight, place.MaxFps),
            PlanFit(width, height, clip.Fps, clip.Seconds, !clip.Silent, 0, codec, maxHeight, place.MaxFps).Value,
            codec);
    }

    /// <summary>Whether a tier is too small for the clip: no plan fits at its size, so the writer would refuse.</summary>
    public static bool TooSmall(Place place, ClipFacts clip)
    {
        // Only a tier that would otherwise take the clip can be too small; too long or as-it-is is
        // never too small.
        if (clip == null || TooLong(clip.Seconds, place.MaxSeconds) || Meets(place, clip))
        {
            return false;
        }

        var plans = Plans(place, clip);
        return plans != null && plans.Value.Chosen is null;
    }

    /// <summary>Why a tile is grayed when no way out can be named: the size it is too long for.</summary>
    public static string WhyTooSmall(long bytes) => string.Format(
        Language.Of("Too long to look good at {0}. Trim it shorter first."), SizeOf(bytes));

    /// <summary>Why a tier is too small for a clip, with the length and size that would fit it.</summary>
    public static string WhyTooSmall(Place place, ClipFacts clip) => WhyTooSmall(place.Bytes, clip.Seconds,
        (seconds, bytes) => Plans(place with { Bytes = bytes }, clip with { Seconds = seconds }) is { } plans
            && plans.Chosen.HasValue);

    /// <summary>
    /// Why a tile is grayed, with the two ways out: the longest length that fits at this size, and the
    /// smallest size that fits this length.
    /// </summary>
    public static string WhyTooSmall(long bytes, double seconds, Func<double, long, bool> fits)
    {
        // Under two seconds there is no shorter whole second to suggest. The three fits probes
        // cover the cases where no trim or no size can be named.
        if (seconds < 2 ||
            // No trim to name when the clip fits already, or when not even a single second fits.
            fits(seconds, bytes) || !fits(1, bytes) ||
            // Nor a size to name when not even the largest fits this length.
            !fits(seconds, 16L << 30))
        {
            return WhyTooSmall(bytes);
        }

        // The longest whole second that fits, by binary search over a monotone test.
        var low = 1;
        // fits(1, bytes) held above, so low = 1 is a valid answer and the result is at least 1.
        var high = (int)Math.Floor(seconds);
        while (low < high)
        {
            var mid = (low + high + 1) / 2;
            if (fits(mid, bytes))
            {
                low = mid;
            }
            else
            {
                high = mid - 1;
            }
        }

        // The smallest whole MiB above the size that fits this length.
        var low64 = (bytes >> 20) + 1;
        var high64 = 16384L;
        while (low64 < high64)
        {
            var mid = (low64 + high64) / 2;
            if (fits(seconds, mid << 20))
            {
                high64 = mid;
            }
            else
            {
                low64 = mid + 1;
            }
        }

        // From 1024 MiB up, the size is rounded up to whole GiB so the suggestion still fits. For
        // example, 1500 MiB becomes (1500 + 1023) >> 10 = 2 GiB.
        return string.Format(Language.Of("Too long to look good at {0}. Trim it to {1} or less, or pick {2} or more."), SizeOf(bytes), LibraryView.Clock(low), SizeOf(low64 >= 1L << 10
            ? (low64 + 1023) >> 10 << 30
            : low64 << 20));
    }

    /// <summary>As bytes, in the unit a person meant: whole MiB, or whole GiB from one up.</summary>
    private static string SizeOf(long bytes) => bytes >= 1L << 30
        ? FileSizes.Said((bytes >> 30).ToString(CultureInfo.InvariantCulture), FileSizes.Unit.GB)
        : FileSizes.Said((bytes >> 20).ToString(CultureInfo.InvariantCulture), FileSizes.Unit.MB);

    /// <returns>"480p" - the height a plan lands on.</returns>
    private static string Tall(int height) => height.ToString(CultureInfo.InvariantCulture) + "p";

    /// <returns>"30 fps" - the frame rate a plan lands on.</returns>
    private static string Rate(int fps) => string.Format(Language.Of("{0} fps"), fps);

    /// <returns>"Too long for 10 MB" - the size no plan fits in, in the same MiB a limit is read in.</returns>
    private static string TooLongFor(long bytes) => string.Format(Language.Of("Too long for {0}"), SizeOf(bytes));

    /// <returns>The nearest whole frame rate, at least 1, and 60 when the rate is unknown.</returns>
    private static int Rounded(double fps) => Math.Max(1, (int)Math.Round(fps > 0 ? fps : 60, MidpointRounding.AwayFromZero));

    /// <returns>The value rounded, then brought down to even - the yuv420p an encoder accepts.</returns>
    private static int Evened(double value)
    {
        // For example, 853.33 rounds to 853 and is then brought down to 852. An even value is left
        // as it is.
        var rounded = (long)Math.Round(value, MidpointRounding.AwayFromZero);
        return (int)(rounded - rounded % 2);
    }

    /// <returns>The tallest height whose aspect-preserving width still fits the tier's width.</returns>
    private static int TallestFor(int maxWidth, int width, int height)
    {
        // This starts one above the exact height and steps down until the evened width fits. It
        // never goes below 2.
        var tallest = (int)((double)maxWidth * height / width) + 1;
        while (tallest > 2 && Evened((double)width * tallest / height) > maxWidth)
        {
            tallest--;
        }

        return tallest;
    }

    /// <summary>
    /// The codec a tile's copies are written in: the file's own when it is below the tile's ceiling
    /// (DESIGN: codec bounds size), else the ceiling.
    /// </summary>
    public static string WrittenIn(string source, string ceiling, IReadOnlyList<string> encodable)
    {
        var index = Array.IndexOf(CodecOrder, source);
        // Only a codec strictly earlier than the ceiling is kept; an unknown source codec is
        // written at the ceiling.
        var kept = index >= 0 && index < Array.IndexOf(CodecOrder, ceiling) ? source : ceiling;

        // A codec this machine cannot write falls back to H.264.
        return kept != "h264" && encodable is { Count: > 0 } && !encodable.Contains(kept) ? "h264" : kept;
    }

    /// <returns>
    /// The largest height and its frame-rate step that fit the target, with the clip's audio held; for a
    /// target of 0 the video bitrate is the codec's own automatic one. Null when the clip does not fit.
    /// </returns>
    public static Fit? PlanFit(int width, int height, double fps, double seconds, bool withAudio, long targetBytes,
        string codec, int maxHeight = 0, int maxFps = 0)
    {
        if (width <= 0 || height <= 0 || seconds <= 0)
        {
            return null;
        }

        // The plan's rate never exceeds the clip's rounded rate or the tier's cap.
        var floor = maxFps > 0 ? Math.Min(Rounded(fps), maxFps) : Rounded(fps);
        var top = maxHeight > 0 ? Math.Min(height, maxHeight) : height;

        // With no target, the plan is the top height at the codec's automatic bitrate, with 160
        // kbps audio when there is sound.
        if (targetBytes <= 0)
        {
            var evenHeight = Evened(top);
            var evenWidth = Evened(width * (double)evenHeight / height);
            return new Fit(evenWidth, evenHeight, floor, Estimates.AutoBitrateKbps(codec, evenWidth, evenHeight, floor),
                withAudio ? 160 : 0);
        }

        // 0.95: Open asks the writer for five percent under the limit.
        var bits = targetBytes * 8.0 * 0.95;
        var audio = 0;
        if (withAudio)
        {
            var rate = bits / seconds;
            // Over 60 s that is about 1.33 Mbps, under 2 Mbps, so audio gets 96 kbps. Video gets
            // (79,691,776 - 5,760,000) / 60 / 1000, which is 1232 kbps.
            audio = rate > 2_000_000 ? 128 : 96;
        }

        var total = bits - (long)audio * 1000 * seconds;
        // When audio alone uses up the budget, nothing fits.
        if (total <= 0)
        {
            return null;
        }

        // kbps, floored: this is the whole budget, so a rounded-up value would overshoot it.
        var video = (long)(total / seconds / 1000);

        // Bits-per-pixel floors scale with the codec generation: HEVC and AV1 hold a picture at
        // fewer bits than H.264.
        var scale = codec switch
        {
            "hevc" => 0.7,
            "av1" => 0.6,
            _ => 1.0,
        };

        double Bpp(int candidateWidth, int candidateHeight, int candidateFps)
            => video * 1000 / ((double)candidateWidth * candidateHeight * candidateFps);


        // Full rate is tried at every height before dropping to 30 fps. When the floor is already
        // 30 or lower, only the floor is tried, since the filter keeps 30 only if it is at or
        // below the floor.
        foreach (var candidateFps in new[]
                 {
                     floor,
                     30
                 }.Where(value => value <= floor))
        {
            // top leads the list, so an uncapped picture is tried first. Rungs above top are
            // skipped; a rung equal to top is tried twice, which does no harm.
            foreach (var candidate in new[]
                     {
                         top,
                         1440,
                         1080,
                         720,
                         480
                     }.Where(value => value <= top))
            {
                var rungWidth = Evened(width * (double)candidate / height);
                var rungHeight = Evened(candidate);
                // With 1232 kbps on a 1920x1080 clip at 60 fps, 1080p gives about 0.0099 bits per
                // pixel and 480p gives 0.050, both under 0.06. At 30 fps, 852x480 gives 0.100 and
                // is planned.
                if (Bpp(rungWidth, rungHeight, candidateFps) < 0.06 * scale)
                {
                    continue;
                }

                return Planned(rungWidth, rungHeight, candidateFps);
            }
        }

        // Past every rung there is nothing left to shed but picture: 480p at 30 fps, if the bits
        // still hold it at a lower floor.
        var lastHeight = Evened(Math.Min(480, top));
        var lastWidth = Evened(width * (double)lastHeight / height);
        var lastFps = Math.Min(floor, 30);
        // The last resort accepts a third of the usual bits-per-pixel floor. Below that, the tier
        // is too small.
        if (Bpp(lastWidth, lastHeight, lastFps) < 0.02 * scale)
        {
            return null;
        }

        return Planned(lastWidth, lastHeight, lastFps);

        // The plan never asks for more than the codec's automatic bitrate, even when the budget
        // allows more.
        Fit Planned(int candidateWidth, int candidateHeight, int candidateFps) => new(
            candidateWidth, candidateHeight, candidateFps,
            (int)Math.Min(video, Estimates.AutoBitrateKbps(codec, candidateWidth, candidateHeight, candidateFps)),
            audio);
    }

    private Control SizePage()
    {
        var lossless = Lossless();
        // An untouched source offers no lossless tile at the front.
        var tiles = new List<Target>(_source.Untouched ? [] : [lossless]);
        var facts = _source.Facts;
        tiles.AddRange(Tiles.Select(tiers => tiers.Count == 1 ? Of(tiers[0], facts) : FamilyOf(tiers, facts)));
        tiles.Add(Custom());

        var choices = new List<Control>();
        foreach (var target in tiles)
        {
            var tooLong = TooLong(_source.Seconds, target.MaxSeconds);
            var asItIs = AsItIs(target);
            var row = StepRow(target.Name, string.Join(" · ", target.Said), target.Icon, () =>
            {
                // A tile that would send the file as it is lands on the lossless tile, whatever it
                // is called.
                var landing = asItIs ? lossless : target;
                _chosen = landing;
                _placeKey = target.Name;
                if (_source.Untouched)
                {
                    // Sending as it is counts only for a measured size. Copy and replace are then
                    // switched to the clipboard.
                    _untouchedAsItIs = asItIs && _source.Measured;
                    _pages.Remove(Step.Where);
                    if (_untouchedAsItIs && _where is Where.Copy or Where.Replace)
                    {
                        _where = Where.Clipboard;
                    }
                }

                // A tier switched on or off changes what the destination page offers, so the built
                // page is dropped.
                if (_tier != null || target.Tier != null)
                {
                    _pages.Remove(Step.Where);
                }

                _tier = target.Tier;
                // More than one version to send, and a resolution that only one of them is: the tier
                // names what it lands on, so which one decides what the rest of the card asks about.
                if (_versions != null && !_both && landing.Frame.Height > landing.Frame.Width)
                {
                    _source = _versions.Portrait;
                    _pages.Remove(Step.Size);
                    _pages.Remove(Step.Where);
                }

                RecallWhere();
                // A new target means a new destination page.
                _pages.Remove(Step.Where);
                // Custom has bytes below zero and goes to the quality step. A framed target whose
                // frame the source does not match asks for a range first, unless both shapes are
                // sent.
                Go(landing.Bytes < 0 ? Step.Custom : landing.Frame.Width > 0 && !OfShape(landing.Frame) && !_both ? Step.Frame : Step.Where,
                    forward: true);
            });

            if (target == lossless)
            {
                // A lossless tile for a file that cannot be copied has to be encoded. Without an
                // encoder it is disabled with both reasons, and it skips the general encoder check
                // below.
                switch (_source.CannotCopy)
                {
                    case { } note:
                    {
                        if (!_source.CanEncode)
                        {
                            row.IsEnabled = false;
                            row.Opacity = 0.55;
                            choices.Add(Explained(row, $"{note}. {HardwareLimits.NoEncoder}"));
                        }
                        else
                        {
                            choices.Add(row);
                        }

                        continue;
                    }
                }
            }

            // Every tile other than lossless needs an encoder.
            if (!_source.CanEncode && target != lossless)
            {
                // A disabled button never fires.
                row.IsEnabled = false;
                row.Opacity = 0.55;
                choices.Add(Explained(row, HardwareLimits.NoEncoder));
            }
            else if (tooLong || target.TooSmall)
            {
                row.IsEnabled = false;
                row.Opacity = 0.55;
                // One explanation per tile, built only once a row is disabled.
                choices.Add(Explained(row, tooLong ? WhyTooLong(target.Name, target.MaxSeconds, _source.Seconds)
                    : PlaceOf(target) is { } chosen && facts != null ? WhyTooSmall(chosen, facts) : WhyTooSmall(target.Bytes)));
            }
            else
            {
                choices.Add(row);
            }
        }

        var sizes = Paired(choices, 8, true);
        var extras = new[]
            {
                RangeRow(),
                VersionRow()
            }
            .OfType<Control>()
            .ToList();
        if (extras.Count == 0)
        {
            return sizes;
        }

        var keys = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            ItemsAlignment = WrapPanelItemsAlignment.Center,
            ItemSpacing = 12,
            LineSpacing = 10,
        };
        keys.Children.AddRange(extras);
        return new StackPanel
        {
            Spacing = 14,
            Children = { keys, sizes },
        };
    }

    /// <summary>The keys that pick the span the card measures - the whole edit or the range - when there is a range.</summary>
    private Control RangeRow()
    {
        if (_range == null)
        {
            return null;
        }

        var keys = new Segments();
        keys.Add("\uEC7C", () => Language.Of("Whole edit"));
        var range = _range;
        keys.Add("\uE617", () => Language.Of("Range") + " · " + Timeline.Clock(range.Seconds));
        keys.On = _ranged ? 1 : 0;
        keys.Picked += index => PickRange(index == 1);
        RangeKeysForTest = keys;
        return keys;
    }

    public Segments RangeKeysForTest { get; private set; }

    /// <summary>
    /// Swaps which span the card measures, and lands on the size that span says, as if it had looked this
    /// way first.
    /// </summary>
    private void PickRange(bool ranged)
    {
        var range = _range;
        // Picking the span already shown does nothing.
        if (range == null || ranged == _ranged)
        {
            return;
        }

        bool wasPortrait;
        var versions = _versions;
        wasPortrait = versions != null && _source == versions.Portrait;
        var keys = RangeKeysForTest;
        // Only when the keys hold the focus is it given back to them.
        var focused = keys is { IsKeyboardFocusWithin: true };
        _ranged = ranged;
        // _entire holds the whole edit's source and versions, so switching back restores them.
        var (source, versionsWas) = ranged ? (range.Source, range.Versions) : _entire;
        _versions = versionsWas;
        // The portrait or landscape choice carries over to the new span. Showing both lands on
        // landscape.
        _source = versionsWas == null ? source : wasPortrait && !_both ? versionsWas.Portrait : versionsWas.Landscape;
        // Replace is not kept across a span switch; it becomes Copy.
        if (_where == Where.Replace)
        {
            _where = Where.Copy;
        }

        // Every built page measured the old span, so all are rebuilt from the current step.
        _pages.Clear();
        Go(_step, forward: true);
        // The keys were rebuilt with the page; the focus goes back to them.
        if (focused)
        {
            KeepTheKeys(() => RangeKeysForTest, ranged ? 1 : 0);
        }
    }

    /// <returns>The keys that pick which version is shown - landscape, portrait or both - when there are two.</returns>
    private Control VersionRow()
    {
        var versions = _versions;
        if (versions == null)
        {
            return null;
        }

        var keys = new Segments
        {
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        keys.Add("\uE685", () => Language.Of("Landscape"));
        keys.Add("\uEE2F", () => Language.Of("Portrait"));
        keys.Add("\uE5D7", () => Language.Of("Both"));
        // 2 is both, 1 is portrait, 0 is landscape.
        var now = _both ? 2 : ReferenceEquals(_source, versions.Portrait) ? 1 : 0;
        // A choice the person last made is shown first. If it differs from the current state, the
        // next layout pass resyncs it, unless the range keys hold focus.
        keys!.On = _versionShown ?? now;
        if (keys.On != now)
        {
            // Once, on the next layout pass.
            void Resync(object? _, EventArgs __)
            {
                keys!.LayoutUpdated -= Resync;
                if (RangeKeysForTest == null || !RangeKeysForTest.IsKeyboardFocusWithin)
                {
                    keys!.On = now;
                    _versionShown = now;
                }
            }
            keys.LayoutUpdated += Resync;
        }

        _versionShown = now;
        keys.Picked += index =>
        {
            var wasBoth = keys!.On == 2;
            keys!.On = index;
            _versionShown = index;
            // Both sends landscape as the shown source.
            var pick = index == 2 ? _versions.Landscape : index == 1 ? _versions.Portrait : _versions.Landscape;
            var shapeBefore = ReferenceEquals(_source, _versions.Portrait);
            _both = index == 2;
            var focused = keys != null && keys.IsKeyboardFocusWithin;
            // The rebuild happens only when the source, the both state or the shape actually
            // changed.
            if (!ReferenceEquals(pick, _source) || wasBoth != (index == 2) || shapeBefore != ReferenceEquals(pick, _versions.Portrait))
            {
                _source = pick;
                _pages.Clear();
                Go(_step, forward: true);
                // The keys were rebuilt with the rest of the page - the focus goes back to them.
                if (focused)
                {
                    KeepTheKeys(() => VersionKeysForTest, index);
                }
            }
        };
        VersionKeysForTest = keys;
        return keys;
    }

    /// <summary>
    /// Gives the focus back to a rebuilt row's choice once the page is laid out; the row is asked for
    /// then, since the build runs first.
    /// </summary>
    private static void KeepTheKeys(Func<Segments> row, int index) => Dispatcher.UIThread.Post(() => row.Invoke()?.FocusChoice(index), DispatcherPriority.Loaded);

    public Segments VersionKeysForTest { get; private set; }
}
