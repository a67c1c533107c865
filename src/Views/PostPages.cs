using Avalonia.Media.Imaging;

namespace Garmeza.Gui.Views;

/// <summary>Services that take a file as a web upload rather than arriving by email pass page addresses
/// that open that input with the file already chosen. The address is a convention each site keeps rather
/// than something advertised, so the share page gives the upload instead of the service's front door.</summary>
public static class PostPages
{
    /// <summary>One way to start posting somewhere: the address an upload input is found at and the stamp worn by the
    /// services behind it. Every limit in Social carries a destination, so covering them means covering these.</summary>
    /// <remarks>The size is each stamp's full height within the 24-pixel icons, measured in the artwork rather than
    /// guessed, since the marks are drawn differently wherever they appear.</remarks>
    public sealed record PostPage(string Site, string Address, string Mark, double MarkSize);

    /// <summary>X serves verified and free accounts alike, so the limit named X Premium leads to the same composer
    /// as plain X.</summary>
    private static readonly PostPage X = new("X", "https://x.com/compose/post", "x.png", 16d);
    /// <summary>
    /// Shorts and YouTube share this one upload page, so both keys below point at the same record.
    /// </summary>
    private static readonly PostPage YouTube = new("YouTube", "https://www.youtube.com/upload", "youtube.png", 18d);

    /// <summary>Every limit that starts by sending the file somewhere, keyed by the name those limits carry.</summary>
    public static readonly IReadOnlyDictionary<string, PostPage> ByPlace = new Dictionary<string, PostPage>
    {
        ["X"] = X,
        ["X Premium"] = X,
        ["Reddit"] = new("Reddit", "https://www.reddit.com/submit?type=IMAGE", "reddit.png", 18d),
        ["Bluesky"] = new("Bluesky", "https://bsky.app/intent/compose", "bluesky.png", 17d),
        ["TikTok"] = new("TikTok", "https://www.tiktok.com/tiktokstudio/upload", "tiktok.png", 17d),
        ["Reels"] = new("Instagram", "https://www.instagram.com/create/select/", "instagram.png", 17d),
        ["YouTube"] = YouTube,
        ["Shorts"] = YouTube
    };

    /// <summary>The page behind a limit's place, when sending the file there is how that limit is reached.</summary>
    public static PostPage? For(string? place) => place is not null && ByPlace.TryGetValue(place, out PostPage? page) ? page : null;

    /// <summary>Where test runs read back the pages a press would have sent the viewer to, since a real run opens a
    /// real browser that nothing could read. Always empty in the product because nothing ever turns recording on.</summary>
    public static List<string> OpenedForTest { get; } = [];

    /// <summary>Takes over the hand off for a test, or steps aside for the product to open the page for real.</summary>
    public static Func<string, LinkOpened>? OpenForTest { get; set; }

    /// <summary>Opens a page, leaving it reporting what stopped it exactly as opening anything does.</summary>
    public static LinkOpened Open(PostPage page)
    {
        // When a test hook is present, the hook decides what the press reports and no browser is
        // started.
        if (OpenForTest is { } near)
        {
            // The address is recorded before the hook runs, so a test can read back every
            // attempted page even when its hook reports a failure.
            OpenedForTest.Add(page.Address);
            // The hook's answer is handed back unchanged, so callers see the same kind of result a
            // real open would give.
            return near(page.Address);
        }

        // With no hook, nothing is added to OpenedForTest, so that list stays empty in a real run.
        return ExternalLink.Open(page.Address);
    }
}
