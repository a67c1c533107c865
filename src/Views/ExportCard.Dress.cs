/*
 * Builds the look and the finish screen of the export card. Dress registers styles on the card for
 * the tile and thin row pickers and the step buttons. In Avalonia the last matching style added
 * wins, so the order of the Styles.Add calls decides which setter applies. DoneHead and DoneFacts
 * assemble the centred summary shown after an export, which probes the output file. The codec
 * picker's handler keeps _codecChoice and the keep checkbox in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media.Transformation;
using Avalonia.Styling;

namespace Garmeza.Gui.Views;

public sealed partial class ExportCard : ModalCard
{
    /// <summary>The looks of the tile and row pickers and of the step buttons.</summary>
    private void Dress()
    {
        // Base look for every list item: a filled, bordered card at 0.85 opacity, with a 10-unit
        // gap below each item.
        Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(BackgroundProperty, Palette.Filled),
                new Setter(BorderBrushProperty, Palette.Edge),
                new Setter(BorderThicknessProperty, new Thickness(1)),
                new Setter(CornerRadiusProperty, new CornerRadius(3)),
                new Setter(PaddingProperty, new Thickness(18, 16)),
                new Setter(MarginProperty, new Thickness(0, 0, 0, 10)),
                new Setter(OpacityProperty, 0.85),
            },
        });
        // Turns off clipping on the tiles list, its template border, its scroll viewer and its
        // content presenter, so item content can draw past their edges instead of being cut off.
        foreach (var clip in new Func<Selector, Selector>[]
        {
            x => x.OfType<ListBox>().Class("tiles"),
            x => x.OfType<ListBox>().Class("tiles").Template().OfType<Border>(),
            x => x.OfType<ListBox>().Class("tiles").Descendant().OfType<ScrollViewer>(),
            x => x.OfType<ListBox>().Class("tiles").Descendant().OfType<Avalonia.Controls.Presenters.ScrollContentPresenter>(),
        })
            Styles.Add(new Style(clip) { Setters = { new Setter(ClipToBoundsProperty, false) } });
        // NthChild(2, 1) matches the 1st, 3rd, 5th item and so on, giving each a right margin of
        // 5. Where such an item sits beside the next even one, the two halves add up to a 10-unit
        // gap.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("tiles").Descendant().OfType<ListBoxItem>()
                                   .NthChild(2, 1))
        {
            Setters = { new Setter(MarginProperty, new Thickness(0, 0, 5, 10)) },
        });
        // NthChild(2, 0) matches the 2nd, 4th item and so on, giving each the left half of that
        // 10-unit gap.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("tiles").Descendant().OfType<ListBoxItem>()
                                   .NthChild(2, 0))
        {
            Setters = { new Setter(MarginProperty, new Thickness(5, 0, 0, 10)) },
        });
        // Added after the odd and even rules, so a tiles list that also has the "one" class drops
        // those side margins and keeps only the bottom gap.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("tiles").Class("one").Descendant().OfType<ListBoxItem>())
        {
            Setters = { new Setter(MarginProperty, new Thickness(0, 0, 0, 10)) },
        });
        // Thin lists use shorter items: vertical padding of 6 and a minimum height of 44.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("thin").Descendant().OfType<ListBoxItem>())
        {
            Setters = { new Setter(PaddingProperty, new Thickness(18, 6)), new Setter(MinHeightProperty, 44d) },
        });
        // The same 5 + 5 split as the tiles, but with no bottom gap, because the thin rows carry
        // no bottom margin.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("thin").Descendant().OfType<ListBoxItem>()
                                   .NthChild(2, 1))
        {
            Setters = { new Setter(MarginProperty, new Thickness(0, 0, 5, 0)) },
        });
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("thin").Descendant().OfType<ListBoxItem>()
                                   .NthChild(2, 0))
        {
            Setters = { new Setter(MarginProperty, new Thickness(5, 0, 0, 0)) },
        });
        // Added after the base item style, so a selected item is drawn at full opacity instead of
        // 0.85.
        Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected")) { Setters = { new Setter(OpacityProperty, 1.0) } });
        // Each entry becomes one chained selector. For example, { ":selected", ":focus" } folds
        // into ListBoxItem:selected:focus. The two-state entries come after the single ones, so
        // they win when both match. A selected item under the pointer matches both ":pointerover"
        // (Hover) and ":selected:pointerover", and ends up with the accent wash.
        foreach (var which in new[]
        {
            new[] { ":pointerover" }, new[] { ":pressed" }, new[] { ":selected" },
            new[] { ":selected", ":pointerover" }, new[] { ":selected", ":focus" }, new[] { ":selected", ":pressed" },
        })
        {
            // Any combination that includes :selected uses the accent colours. Hover or press on
            // its own gets the hover fill and the normal edge.
            var highlighted = System.Array.Exists(which, x => x == ":selected");
            // Targets the presenter named PART_ContentPresenter inside the item's template, not
            // the item itself.
            Styles.Add(new Style(x => which.Aggregate<string, Selector>(x.OfType<ListBoxItem>(), (q, e) => q.Class(e)).Template()
                                         .OfType<Avalonia.Controls.Presenters.ContentPresenter>()
                                         .Name("PART_ContentPresenter"))
            {
                // The foreground comes from a dynamic resource, so it follows resource changes
                // such as a theme switch rather than being fixed when the style is built.
                Setters =
                {
                    new Setter(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, highlighted ? Palette.AccentWash : Palette.Hover),
                    new Setter(Avalonia.Controls.Presenters.ContentPresenter.BorderBrushProperty, highlighted ? Palette.Accent : Palette.Edge),
                    new Setter(Avalonia.Controls.Presenters.ContentPresenter.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Avalonia.Controls.Presenters.ContentPresenter.ForegroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextControlForeground")),
                },
            });
        }
        // Step buttons stretch across their slot with left-aligned content room, the same card
        // look as the list items, and an identity render transform.
        Styles.Add(new Style(x => x.OfType<Button>().Class("steprow"))
        {
            Setters =
            {
                new Setter(BackgroundProperty, Palette.Filled),
                new Setter(BorderBrushProperty, Palette.Edge),
                new Setter(BorderThicknessProperty, new Thickness(1)),
                new Setter(CornerRadiusProperty, new CornerRadius(3)),
                new Setter(PaddingProperty, new Thickness(18, 15, 14, 15)),
                new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(VerticalAlignmentProperty, VerticalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(RenderTransformProperty, TransformOperations.Identity),
            },
        });
        // For hover and press, the step button's presenter gets the hover fill while keeping the
        // normal edge and the resource-bound foreground.
        foreach (var state in new[] { ":pointerover", ":pressed" })
        {
            Styles.Add(new Style(x => x.OfType<Button>().Class("steprow").Class(state).Template()
                                       .OfType<Avalonia.Controls.Presenters.ContentPresenter>()
                                       .Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, Palette.Hover),
                    new Setter(Avalonia.Controls.Presenters.ContentPresenter.BorderBrushProperty, Palette.Edge),
                    new Setter(Avalonia.Controls.Presenters.ContentPresenter.ForegroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextControlForeground")),
                },
            });
            // Sets the identity transform again for hover and press. Any transform another style
            // gives these states is overridden by this later style, so the button stays in place.
            Styles.Add(new Style(x => x.OfType<Button>().Class("steprow").Class(state))
            {
                Setters = { new Setter(RenderTransformProperty, TransformOperations.Identity) },
            });
        }
    }

    /// <summary>Stands in for the media probe when set.</summary>
    public static System.Func<string, MediaDetails> DetailsForTest { get; set; }

    /// <summary>Facts for the panel that replaces this one: the byte count, what the output shows,
    /// or how long it runs.</summary>
    private string DoneFacts(string output, long bytes)
    {
        // Up to two facts, joined by " · ": the size, then either a description of the media or
        // the source's duration.
        var parts = new List<string>();
        // A byte count of zero or less adds no size at all.
        if (bytes > 0)
            parts.Add(LibraryView.Size(bytes));
        MediaDetails details = null;
        // The test hook replaces the real probe when set. Any exception from either leaves details
        // null, so a failed probe only falls back and never stops the finish screen.
        try { details = DetailsForTest != null ? DetailsForTest(output) : MediaInfo.Read(output); }
        catch (System.Exception) { }
        // A description is used only when the probe reports a positive height. Otherwise the
        // source's running time is shown if it is positive. With bytes = 0, a probe that throws
        // and _source.Seconds = 0, the result is an empty string.
        if (details != null && details.Height > 0)
            parts.Add(LibraryView.Describe(details));
        else if (_source.Seconds > 0)
            parts.Add(LibraryView.Clock(_source.Seconds));
        return string.Join(" · ", parts);
    }

    /// <summary>The finished file's name as the title (without its extension), with its facts and
    /// any second saved file underneath, under a green lead glyph.</summary>
    private Control DoneHead(string output, string also, long bytes)
    {
        // The title drops the extension and trims with an ellipsis. The tooltip set next keeps the
        // full file name visible.
        var name = new TextBlock
        {
            Text = System.IO.Path.GetFileNameWithoutExtension(output), FontSize = 16,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        };
        ToolTip.SetTip(name, System.IO.Path.GetFileName(output));
        var facts = new TextBlock
        {
            Text = DoneFacts(output, bytes), FontSize = 12, Foreground = Palette.TextSecondary,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        };
        // Stays null when there is no second file. The loop below skips null labels.
        var second = also == null ? null : new TextBlock
        {
            Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, Settings.Language.Of("Also saved: {0}"), System.IO.Path.GetFileName(also)),
            FontSize = 12, Foreground = Palette.TextSecondary,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        };
        // The 560 width cap is what makes the ellipsis trimming on the labels take effect for long
        // names.
        var stack = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 560 };
        // Green lead glyph at size 30, with a small gap below it before the title.
        var lead = Icons.Heading("\uE460", 30, Palette.Green);
        lead.Margin = new Thickness(0, 0, 0, 4);
        stack.Children.Add(lead);
        // Adds the labels in order (title, facts, then the optional second file) and centres both
        // the block and its text.
        foreach (var label in new[] { name, facts, second })
            if (label != null)
            {
                label.HorizontalAlignment = HorizontalAlignment.Center;
                label.TextAlignment = Avalonia.Media.TextAlignment.Center;
                stack.Children.Add(label);
            }
        return stack;
    }

    /// <summary>
    /// Static, so the value is shared by every ExportCard and outlives any one card. It starts
    /// empty.
    /// </summary>
    public static string WheresPicked { get; set; } = "";

    /// <summary>
    /// Static and shared like WheresPicked, starting empty.
    /// </summary>
    public static string TiersPicked { get; set; } = "";

    /// <summary>
    /// Static and shared across cards, starting true.
    /// </summary>
    public static bool BlurredBars { get; set; } = true;

    /// <summary>
    /// Static flag shared by all cards, starting true.
    /// </summary>
    private static bool _firstRun = true;

    /// <summary>The places an export can be aimed at.</summary>
    public static readonly IReadOnlyList<Place> Places = new Place[]
    {
        new Place("Discord", 20L << 20, "discord.png", 25, "hevc", 0, 0, 0, 0, 0, default, 0,
                  "Discord", "Discord", false, true, false),
        new Place("Discord Nitro Basic", 50L << 20, "nitro.png", 34, "hevc", 0, 0, 0, 0, 0, default, 0,
                  "Discord", "Nitro Basic", false, true, false),
        new Place("Discord Nitro", 1L << 30, "nitro.png", 34, "hevc", 0, 0, 0, 0, 0, default, 0,
                  "Discord", "Nitro", false, true, false),
        new Place("X", 512L << 20, "x.png", 21.5, "h264", 1080, 60, 1200, 0, 0, default, 1920,
                  "X", "X", false, false, true),
        new Place("X Premium", 16L << 30, "x-premium.png", 24, "h264", 1080, 60, 14400, 7200, 720, default, 1920,
                  "X", "Premium", false, false, true),
        new Place("Reddit", 1L << 30, "reddit.png", 26.5, "h264", 1080, 0, 900, 0, 0, default, 0,
                  null, null, false, false, false),
        new Place("Bluesky", 300_000_000L, "bluesky.png", 25, "h264", 1080, 60, 600, 0, 0, default, 0,
                  null, null, false, false, false),
        new Place("TikTok", 10L << 30, "tiktok.png", 25, "h264", 0, 60, 1800, 0, 0, new(1080, 1920), 0,
                  null, null, false, false, false),
        new Place("Reels", 4L << 30, "instagram.png", 25, "h264", 0, 60, 1200, 0, 0, new(1080, 1920), 0,
                  null, null, false, false, false),
        new Place("YouTube", 256L << 30, "youtube.png", 27, "av1", 0, 0, 43200, 0, 0, default, 0,
                  null, null, true, false, false),
        new Place("Shorts", 256L << 30, "shorts.png", 24, "h264", 0, 60, 180, 0, 0, new(1080, 1920), 0,
                  null, null, false, false, false),
    };

    /// <summary>The codecs in the order they are offered.</summary>
    private static readonly string[] CodecOrder = { "h264", "hevc", "av1" };

    /// <summary>Artwork that has a variant for the dark theme.</summary>
    private static readonly IReadOnlyDictionary<string, string> InkTwins =
        new Dictionary<string, string> { ["x.png"] = "x-dark.png" };

    private Segments RangeKeys() => RangeKeysForTest;

    private Segments VersionKeys() => VersionKeysForTest;

    /// <summary>
    /// A null IsChecked counts as unchecked, which leaves the custom control enabled.
    /// </summary>
    private void OnUnlimitedToggled(object sender, RoutedEventArgs e) => _custom.IsEnabled = !_unlimited.IsChecked.GetValueOrDefault();

    /// <summary>
    /// The keep option is available for any codec choice other than "h264", including a null
    /// choice.
    /// </summary>
    private void RefreshKeep() => _keep.IsEnabled = _codecChoice != "h264";

    /// <summary>
    /// Maps the picked row to the code in _offered at the same position.
    /// </summary>
    private void OnCodecPicked(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection (-1) or an index past _offered leaves the previous _codecChoice
        // unchanged. RefreshKeep still runs either way.
        if (_codec.SelectedIndex >= 0 && _codec.SelectedIndex < _offered.Count)
            _codecChoice = _offered[_codec.SelectedIndex];
        RefreshKeep();
    }
}
