using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// The page's answer about a match, set in place inside it.
/// </summary>
/// <remarks>
/// A banner with the headline, the score and the player's own figures over the match's art,
/// and below it the body the mode keeps: the rounds a competitive match is made of, or the
/// scoreboard of the teams, and where there is neither it is nothing.
/// </remarks>
public static class MatchSheet
{
    // The counter-terrorists' blue and the terrorists' gold, used for the round markers.
    private static readonly Color CounterTerrorist = Color.FromRgb(0x5D, 0x83, 0xCC);
    private static readonly Color Terrorist = Color.FromRgb(0xDE, 0xA1, 0x3F);

    /// Digits that hold still, and capitals that sit on one another, so a figure in a
    /// line of small caps doesn't slip between the letters beside it.
    private static readonly FontFeatureCollection Figures =
        new() { FontFeature.Parse("tnum"), FontFeature.Parse("case") };

    /// <summary>The last cell width the round markers were laid out at.</summary>
    private static double roundCell;

    /// <summary>The last cell size the row's round markers were laid out at.</summary>
    private static double rowRoundCell;

    /// The inner width the banner's art spans — the measured page width less the match
    /// panel's own padding, which is the same for every match the page holds.
    private static double Inside => MatchPane.Inside;

    /// <summary>The quiet grey the small notes keep on the plain ground.</summary>
    private static IBrush Faint => Palette.TextSecondary;

    /// <summary>The banner's own ink, the page's for as long as no art is down.</summary>
    private static IBrush Primary =>
        Application.Current?.TryGetResource("TextFillColorPrimaryBrush",
            Application.Current.ActualThemeVariant, out var ink) == true && ink is IBrush brush
            ? brush
            : Palette.White;

    /// <summary>
    /// The colours of the player's side and the other one: for Rocket League the ally colour
    /// and orange, swapped when the player was on orange; elsewhere ally against enemy.
    /// </summary>
    private static (Color Mine, Color Theirs) Sides(MatchSummary match)
    {
        if (match.Rocket)
        {
            var ally = Colour(GameEventText.Ally);
            var orange = Colour(GameEventText.Orange);
            return match.Me?.Team == "orange" ? (orange, ally) : (ally, orange);
        }

        return (Colour(GameEventText.Ally), Colour(GameEventText.Ill));
    }

    /// The colour behind one of the event palette's brushes, grey where it has none.
    private static Color Colour(IBrush brush) => brush is ISolidColorBrush solid ? solid.Color : Colors.Gray;

    /// <summary>
    /// The sheet itself — artwork with the headline set over it and the figures under it,
    /// in the frame every other match on the page uses.
    /// </summary>
    public static Control Head(
        MatchSummary match,
        SavedFile? picture,
        Control face,
        Control corner,
        CancellationToken cancel,
        double across = 0,
        bool splashFirst = false)
    {
        var me = match.Me;
        var replay = match.League && me is null && match.Players.Count > 0;
        var (ended, endedBrush) = MatchChip.Ended(match, true);
        // A card with no result but a mode the panel can name is titled with that mode.
        var endless = ended.Length == 0 && !match.League
            && MatchPanel.CardMode(match, false) is not null;
        var map = !endless && ended.Length == 0 && !match.League && match.Map.Length > 0;
        // Title order: the result if there is one, else the mode name, else the map, else "Match".
        // A League game seen with no player of one's own is titled "Replay".
        var title = !replay && ended.Length == 0 && !endless && !map && !match.League
            ? Language.Of("Match")
            : !replay ? ended.Length > 0 ? ended : endless ? MatchPanel.CardMode(match, false)!
            : !map ? Language.Of("Match") : match.Rocket ? MatchChip.ArenaName(match.Map)
            : MatchChip.MapName(match.Map) : Language.Of("Replay");

        var when = MatchPanel.Where(match, !map, !endless);
        var stamps = new List<string>();
        // Started time is preferred; the seen time stands in when a match has none. Neither set
        // means no stamp and the plain place text.
        if (match.StartedMs != 0 || match.SeenMs != 0)
        {
            var moment = PlayHistory.Local(match.StartedMs == 0 ? match.SeenMs : match.StartedMs);
            var clock = " " + PlayRows.Clock(moment);
            // Three forms of the day, longest first as FormsText expects; identical results are
            // kept once so the fit loop doesn't try the same width twice.
            foreach (var day in new[]
            {
                PlayRows.Day(moment, null, false, false), PlayRows.Day(moment, null, true, false),
                PlayRows.Day(moment, null, false, true),
            })
            {
                var whole = $"{day}{clock}";
                if (when.Length > 0)
                {
                    whole = $"{whole} · {when}";
                }

                if (!stamps.Contains(whole))
                {
                    stamps.Add(whole);
                }
            }

            // The first form is the default text; FormsText swaps to a later one when room is
            // short.
            when = stamps[0];
        }

        var scored = match.Scored && !match.League;
        // Own figures show when there is a result other than a remake, or when the player did
        // anything at all.
        var mine = me is not null && (ended.Length > 0 && match.Result != "remake" || !Idle(match, me));
        // Map art is only fetched for games whose map has its own art; the other games rely on the
        // splash or thumbnail.
        var artMap = match.League || match.Rocket || match.Heroes ? null : match.Map;
        var champion = match.League && me is not null &&
            me.Key is { Length: > 0 } ? me.Key : null;
        var hero = match.Dota && me is not null &&
            me.Key is { Length: > 0 } ? me.Key : null;
        return Banner(
            face, title, ended.Length > 0 && !replay ? endedBrush : null, when,
            scored ? Score(match) : null, mine ? Mine(match, me!) : null, picture, artMap, corner, cancel,
            across: across, champion: champion, splashFirst: splashFirst,
            facts: mine ? Facts(match, me!) : null, hero: hero, unders: stamps);
    }

    /// <summary>The kill share label's short form, with its figure taken out.</summary>
    private static string KillShare()
        => Language.Of("{0:0}% KP").Replace("{0:0}", "").Replace("%", "").Trim();

    /// <summary>
    /// The player's own figures for the match, for whichever mode the match was played in.
    /// </summary>
    /// <remarks>Rocket League's four are score, shots, demolitions and touches.</remarks>
    public static List<Fact> Facts(MatchSummary match, MatchPlayer me)
    {
        var numbers = System.Globalization.CultureInfo.CurrentCulture;
        var facts = new List<Fact>();
        if (match.Rocket)
        {
            if (me.Score >= 0)
            {
                facts.Add(new Fact(me.Score.ToString(numbers), Language.Of("Score")));
            }

            if (me.Shots >= 0)
            {
                facts.Add(new Fact(me.Shots.ToString(numbers), Language.Of("Shots")));
            }

            if (me.Demos >= 0)
            {
                facts.Add(new Fact(me.Demos.ToString(numbers), Language.Of("Demolitions")));
            }

            if (me.Touches >= 0)
            {
                facts.Add(new Fact(me.Touches.ToString(numbers), Language.Of("Touches")));
            }

            return facts;
        }

        // Nothing is shown for a player with no kills, assists or deaths. No deaths with any kill
        // or assist reads "Perfect" instead of dividing by zero.
        if (me.Kills + me.Assists > 0 || me.Deaths > 0)
        {
            facts.Add(new Fact(me.Deaths <= 0
                ? Language.Of("Perfect")
                : (Math.Max(0, me.Kills + me.Assists) / (double)me.Deaths)
                    .ToString("0.00", Language.Numbers),
                Language.Of("KDA")));
        }

        if (match.League)
        {
            // The whole team's kills — in arena the player's own team is their subteam.
            var team = match.Arena
                ? match.Players.Where(one => one.Subteam > 0 && one.Subteam == me.Subteam).Sum(one => one.Kills)
                : match.Players.Where(one => one.Team == me.Team).Sum(one => one.Kills);
            // The share is skipped when the team figure is zero or below the player's own, which
            // would read above 100%.
            if (team > 0 && me.Kills + me.Assists <= team)
            {
                facts.Add(new Fact($"{Math.Round(100.0 * (me.Kills + me.Assists) / team).ToString("0", numbers)}%",
                    Language.Of("Kill participation"), KillShare()));
            }

            if (!match.Arena)
            {
                facts.Add(new Fact(me.Cs.ToString(numbers), Language.Of("CS")));
                // Per-minute figures need more than a minute so the rate isn't inflated by a tiny
                // divisor; Length is in seconds, so 1800 s and 240 CS give 8.0.
                if (match.Length > 60)
                {
                    facts.Add(new Fact((me.Cs / (match.Length / 60.0)).ToString("0.0", Language.Numbers),
                        Language.Of("CS per minute")));
                }
            }

            return facts;
        }

        if (match.Heroes)
        {
            if (match.Ours > 0 && me.Kills + me.Assists <= match.Ours)
            {
                facts.Add(new Fact(
                    $"{Math.Round(100.0 * (me.Kills + me.Assists) / match.Ours).ToString("0", numbers)}%",
                    Language.Of("Kill participation"), KillShare()));
            }

            facts.Add(new Fact(me.Cs.ToString(numbers), Language.Of("Last hits")));
            if (me.Gpm >= 0)
            {
                facts.Add(new Fact(me.Gpm.ToString(numbers), Language.Of("GPM")));
            }

            return facts;
        }

        if (me.Headshots >= 0 && me.KillsSeen > 0)
        {
            facts.Add(new Fact(
                $"{Math.Round(100.0 * me.Headshots / me.KillsSeen).ToString("0", numbers)}%", Language.Of("Headshots")));
        }

        if (match.Scored && me.Mvps >= 0)
        {
            facts.Add(new Fact(me.Mvps.ToString(numbers), Language.Of("MVPs")));
        }

        if (me.Score >= 0)
        {
            facts.Add(new Fact(me.Score.ToString(numbers), Language.Of("Score")));
        }

        // Scored matches get MVPs instead, which keeps this list within four.
        if (me.KillsSeen >= 0 && match.Length >= 60 && !match.Scored)
        {
            facts.Add(new Fact((me.KillsSeen / (match.Length / 60.0)).ToString("0.0", Language.Numbers),
                Language.Of("Kills per minute")));
        }

        // The band has four cells; later figures are dropped.
        return facts.Take(4).ToList();
    }

    /// <summary>
    /// One figure and what it is of, in the form the rest of the page expects a stat to take.
    /// </summary>
    public sealed record Fact(string Figure, string Label, string? Short = null);

    /// <summary>
    /// A text block that picks, of the forms it is given, the first that fits the room it
    /// is measured in, or the narrowest when none does.
    /// </summary>
    internal sealed class FormsText : TextBlock
    {
        /// <summary>
        /// Styles for TextBlock still apply to this subclass.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(TextBlock);

        public IReadOnlyList<string> Forms { get; init; } = Array.Empty<string>();

        protected override Size MeasureOverride(Size available)
        {
            if (Forms.Count > 1)
            {
                // Infinite room means unconstrained, so the first form is taken without measuring.
                var room = available.Width - Padding.Left - Padding.Right;
                var face = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch.Normal);

                double WidthOf(string form) => new FormattedText(form,
                    System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, face, FontSize,
                    Brushes.White).Width;

                // First fitting form wins; when none fits, the narrowest is used and then trimmed.
                var chosen = Forms.FirstOrDefault(form => !double.IsFinite(room) || WidthOf(form) <= room)
                    ?? Forms.MinBy(WidthOf);
                // Setting Text only on change avoids invalidating measure from inside measure.
                if (Text != chosen)
                {
                    Text = chosen;
                }
            }

            return base.MeasureOverride(available);
        }
    }

    /// <summary>
    /// The artwork stage with one headline and the little notes under it set over it, and
    /// whatever figures belong beside the result.
    /// </summary>
    public static Control Banner(Control face, string title, IBrush? titleBrush, string under,
        Control? score, Control? mine, SavedFile? picture, string? map, Control? corner, CancellationToken cancel, string more = "",
        double across = 0, string? champion = null, bool splashFirst = false, IReadOnlyList<Fact>? facts = null,
        string? hero = null, IReadOnlyList<string>? unders = null)
    {
        if (across <= 0)
        {
            across = Inside;
        }

        // 92 for the banner, plus a 54 band when there are figures; Band and the inner 92 border
        // must match these.
        var height = 92 + (facts is { Count: > 0 } ? 54 : 0);

        // The champion's splash or the hero's portrait, asked for when there is no picture
        // of the match's own or when the splash should come first.
        var art = splashFirst || picture is null
            ? champion is not null ? LeaguePictures.FileAsync(LeaguePictures.Art.Splash, champion)
            : hero is not null ? DotaPictures.PortraitAsync(hero) : null
            : null;
        // Art counts as present at once only when it can already be drawn; a splash still loading
        // leaves the plain frame and swaps in later.
        var have = map is { Length: > 0 } || picture is not null || art is { IsCompletedSuccessfully: true, Result: not null };

        var said = Display.Face(new CapsText
        {
            Text = title,
            FontSize = 22,
            LineHeight = 26,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        }, Display.Kind.Result);
        PlayRows.TipWhenCut(said, title);

        // The headline, and below it the notes and the figures.
        var heading = new StackPanel { Spacing = 0, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, -2, 0, 0) };
        heading.Children.Add(said);

        var lines = new List<TextBlock>();
        foreach (var text in new[] { under, more })
        {
            if (text.Length == 0)
            {
                continue;
            }

            FormsText line;
            heading.Children.Add(line = new FormsText
            {
                Text = text,
                Forms = ReferenceEquals(text, under) && unders is { Count: > 0 }
                    ? unders
                    : [text],
                FontSize = 14,
                LineHeight = 19,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            PlayRows.TipWhenCut(line, text);
            lines.Add(line);
        }

        var stage = new DockPanel { Margin = new Thickness(10, 10, 8, 10) };
        face.VerticalAlignment = VerticalAlignment.Center;
        face.Margin = new Thickness(0, 0, 12, 0);
        DockPanel.SetDock(face, Dock.Left);
        stage.Children.Add(face);

        var sides = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), Margin = new Thickness(8, 0, 0, 0) };
        DockPanel.SetDock(sides, Dock.Right);

        stage.Children.Add(sides);
        // The heading is added last so it fills what the docked face and sides leave.
        stage.Children.Add(heading);

        if (corner is not null)
        {
            corner.Margin = new Thickness(0, 10, 8, 0);
            corner.HorizontalAlignment = HorizontalAlignment.Right;
            corner.VerticalAlignment = VerticalAlignment.Top;
            sides.Children.Add(new Border { Width = corner.Width, Height = corner.Height, IsHitTestVisible = false });
        }

        // The score and the player's own line, side by side under the headline.
        var figures = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        foreach (var given in new[] { score, mine })
        {
            if (given is null)
            {
                continue;
            }

            given.HorizontalAlignment = HorizontalAlignment.Left;
            given.VerticalAlignment = VerticalAlignment.Bottom;
            given.Margin = default;
            if (given is TextBlock me)
            {
                me.FontSize = Display.Size(26);
                me.LineHeight = 31;
            }

            figures.Children.Add(given);
        }

        if (figures.Children.Count > 0)
        {
            heading.Children.Add(figures);
        }

        // The band of the player's figures along the card's bottom, when there are any.
        var numbers = new List<TextBlock>();
        var labels = new List<TextBlock>();
        var strip = facts is { Count: > 0 } ? Band(facts, numbers, labels) : null;

        var card = new Border { Height = height, CornerRadius = new CornerRadius(3), ClipToBounds = true,
            Margin = new Thickness(0, 0, 0, 10) };
        Control top = strip is null ? stage : new StackPanel { Children =
            {
                new Border { Height = 92, Child = stage },
                strip,
            } };
        var layers = new Panel { Children = { top } };
        if (corner is not null)
        {
            layers.Children.Add(corner);
        }

        card.Child = layers;

        var light = Application.Current?.ActualThemeVariant == ThemeVariant.Light;

        void colour(bool on)
        {
            // Over the art in the dark theme the words carry their own light ink; otherwise
            // the page's own.
            var plated = on && !light;
            var ink = plated ? Palette.White : Primary;
            var soft = plated ? new SolidColorBrush(Color.FromArgb(0xC8, 0xEB, 0xEB, 0xEB)) : Faint;

            // A coloured result keeps its colour on the dark plate, and is adjusted for the ground
            // elsewhere.
            said.Foreground = titleBrush is null ? ink : plated ? titleBrush : Palette.OnGround(titleBrush);
            foreach (var line in lines)
            {
                line.Foreground = soft;
            }

            foreach (var figure in figures.Children)
            {
                Colour(figure, ink, soft);
            }

            if (corner is Button { Content: TextBlock words })
            {
                words.Foreground = ink;
            }

            foreach (var number in numbers)
            {
                number.Foreground = ink;
            }

            foreach (var label in labels)
            {
                label.Foreground = soft;
            }

            if (strip is not null)
            {
                strip.BorderBrush = plated ? new SolidColorBrush(Color.FromArgb(0x2E, 0xFF, 0xFF, 0xFF))
                    : on ? new SolidColorBrush(Color.FromArgb(0x2E, 0x00, 0x00, 0x00))
                    : Palette.Edge;
            }

            // Over art the card drops its border; without art it shows an outline on a clear
            // ground.
            card.Background = on ? Palette.BannerGround : Brushes.Transparent;
            card.BorderBrush = on ? null : Palette.Edge;
            card.BorderThickness = new Thickness(on ? 0 : 1);
        }

        colour(have);

        Image drawn()
        {
            // The blurred art and the two washes over it, in the theme's ground colour.
            var ground = light ? Colors.White : Colors.Black;
            byte fade = (byte)(light ? 0x6E : 0x46);
            byte deep = (byte)(light ? 0xD2 : 0xBE);
            byte edge = (byte)(light ? 0x96 : 0x82);

            var blur = new Image { Stretch = Stretch.UniformToFill, IsHitTestVisible = false };
            RenderOptions.SetBitmapInterpolationMode(blur, BitmapInterpolationMode.HighQuality);

            var holder = new Panel { IsHitTestVisible = false };
            holder.Children.Add(new Border
            {
                Background = Gradient(new RelativePoint(0, 0, RelativeUnit.Relative),
                    new RelativePoint(0, 1, RelativeUnit.Relative), fade, deep, ground),
            });
            holder.Children.Add(new Border
            {
                Background = Gradient(new RelativePoint(0, 0, RelativeUnit.Relative),
                    new RelativePoint(1, 0, RelativeUnit.Relative), edge, 0, ground),
            });

            // The blur and its washes go under the content, in that order.
            layers.Children.Insert(0, blur);
            layers.Children.Insert(1, holder);
            return blur;
        }

        if (have)
        {
            Picture(drawn(), map, picture, art, across, height, cancel);
        }
        else if (art is not null)
        {
            // The art is still on its way: the plain ground stays until it arrives.
            Ask(art);
        }

        async void Ask(Task<string?> asked)
        {
            try
            {
                // The card may be gone by the time the art arrives; cancellation leaves it
                // untouched.
                if (await Art(null, null, asked, cancel) is { } bitmap && !cancel.IsCancellationRequested)
                {
                    colour(true);
                    // The retry closure lets Blur fetch the art again after the image leaves and
                    // re-enters the tree.
                    Blur(drawn(), bitmap, across, height, () => Art(null, null, asked, cancel), cancel);
                }
            }
            catch (Exception)
            {
                // Keep the ground and move on; the board stands without its art.
            }
        }

        return card;
    }

    /// The under-band: the player's figures in one row of up to four, each label over its figure.
    private static Border Band(
        IReadOnlyList<Fact> facts, List<TextBlock> numbers, List<TextBlock> labels)
    {
        var grid = new UniformGrid { Rows = 1, Columns = 4 };
        foreach (var fact in facts.Take(4))
        {
            var number = Display.Face(new TextBlock
            {
                Text = fact.Figure, FontSize = 19, LineHeight = 23, FontWeight = FontWeight.SemiBold,
                FontFeatures = Figures, TextTrimming = TextTrimming.CharacterEllipsis,
            }, Display.Kind.Figure);
            FormsText label;

            var forms = fact.Short is null ? new[] { fact.Label } : new[] { fact.Label, fact.Short };
            label = new FormsText
            {
                Text = fact.Label, Forms = forms, FontSize = 11.5, LineHeight = 15,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };

            PlayRows.TipWhenCut(label, fact.Label);
            numbers.Add(number);
            labels.Add(label);
            grid.Children.Add(new StackPanel { Margin = new Thickness(0, 0, 8, 0), Spacing = 1, Children = { label, number } });
        }

        return new Border { Height = 54, Margin = new Thickness(10, 0, 10, 0),
            Padding = new Thickness(2, 7, 0, 0), BorderThickness = new Thickness(0, 1, 0, 0), Child = grid };
    }

    /// <summary>A figure's runs, in the colour the ground needs of them.</summary>
    /// <remarks>The runs marked <c>soft</c> — the separators — take the soft ink, the rest the main ink.</remarks>
    private static void Colour(Control figures, IBrush ink, IBrush soft)
    {
        if (figures is not TextBlock { Inlines: { } inlines } block)
        {
            return;
        }

        block.Foreground = ink;
        foreach (var run in inlines.OfType<Run>().Where(one => one.Classes.Contains("soft")))
        {
            run.Foreground = soft;
        }
    }

    /// <summary>A two-stop wash of one colour from one opacity to another.</summary>
    private static LinearGradientBrush Gradient(RelativePoint from, RelativePoint to,
        byte start, byte end, Color shade) =>
        new()
        {
            StartPoint = from,
            EndPoint = to,
            GradientStops =
            {
                new GradientStop(Color.FromArgb(start, shade.R, shade.G, shade.B), 0),
                new GradientStop(Color.FromArgb(end, shade.R, shade.G, shade.B), 1),
            },
        };

    /// <summary>
    /// The match's stage — the map's art where there is one, else the splash or the
    /// recording's own thumbnail — blurred into the image.
    /// </summary>
    private static async void Picture(Image image, string? map, SavedFile? file,
        Task<string?>? splash, double across, double height, CancellationToken cancel)
    {
        try
        {
            if (await Art(map, file, splash, cancel) is not { } bitmap || cancel.IsCancellationRequested)
            {
                return;
            }

            Blur(image, bitmap, across, height, () => Art(map, file, splash, cancel), cancel);
        }
        catch (Exception)
        {
            // Keep the plain ground and go quiet.
        }
    }

    private static async Task<Bitmap?> Art(string? map, SavedFile? file, Task<string?>? splash, CancellationToken cancel)
    {
        // Map art takes precedence; then the splash, then the recording's thumbnail.
        if (map is { Length: > 0 } && await CsArt.MapAsync(map) is { } wanted)
        {
            return wanted;
        }

        if (splash is not null && await splash is { } path)
        {
            if (await Thumbnails.GetAsync(path, 208, Thumbnails.VersionOf(new System.IO.FileInfo(path)), cancel)
                is { } drawn)
            {
                return drawn;
            }
        }

        return file is null
            ? null
            : await Thumbnails.GetAsync(file.Path, 208, file.Version, cancel);
    }

    /// <summary>
    /// Lays the blur behind the sheet and takes it down when the image leaves the visual
    /// tree, so a sheet off screen doesn't hold its blurred bitmap.
    /// </summary>
    private static void Blur(Image image, Bitmap picture, double across, double height, Func<Task<Bitmap?>> again, CancellationToken cancel)
    {
        // Made again when the image comes back into the tree, from the art asked for anew.
        var blurred = PlayRows.Blurred(picture, across, height);
        image.Source = blurred;

        var asking = false;
        image.DetachedFromVisualTree += (_, _) =>
        {
            // Already released; a second detach has nothing to free.
            if (blurred is null)
            {
                return;
            }

            // Source is cleared only if still ours, so a newer source isn't wiped.
            if (ReferenceEquals(image.Source, blurred))
            {
                image.Source = null;
            }

            blurred.Dispose();
            blurred = null;
        };
        image.AttachedToVisualTree += async (_, _) =>
        {
            // One fetch at a time, and none when a bitmap is still held or the card is done.
            if (blurred is not null || asking || cancel.IsCancellationRequested)
            {
                return;
            }

            asking = true;
            try
            {
                // Rechecked after the await: another attach may have filled it, or the image may
                // have left the tree again.
                if (await again() is { } fresh && blurred is null
                    && !cancel.IsCancellationRequested && TopLevel.GetTopLevel(image) is not null)
                {
                    blurred = PlayRows.Blurred(fresh, across, height);
                    image.Source = blurred;
                }
            }
            catch (Exception)
            {
                // The ground stays bare.
            }
            finally
            {
                asking = false;
            }
        };
    }

    /// <summary>Whether the player did nothing the match counts.</summary>
    private static bool Idle(MatchSummary match, MatchPlayer me) =>
        match.Rocket
            ? me.Goals <= 0 && me.Assists <= 0 && me.Saves <= 0 && me.Shots <= 0 && me.Score <= 0
            : me.Kills <= 0 && me.Deaths <= 0 && me.Assists <= 0 && me.Cs <= 0;

    /// <summary>The two sides' final score, ours first.</summary>
    private static Control Score(MatchSummary match)
    {
        var numbers = System.Globalization.CultureInfo.CurrentCulture;
        var line = Display.Face(new TextBlock
        {
            FontSize = 26,
            FontWeight = FontWeight.SemiBold,
            FontFeatures = Figures,
            LetterSpacing = -0.5,
            VerticalAlignment = VerticalAlignment.Bottom,
        }, Display.Kind.Figure);
        line.Inlines!.Add(new Run(match.Ours.ToString(numbers)));
        // The separator and the other side's score take the soft ink, so our score stands out.
        line.Inlines.Add(new Run("\u2009–\u2009") { FontWeight = FontWeight.Normal, Classes = { "soft" } });
        line.Inlines.Add(new Run(match.Theirs.ToString(numbers)) { Classes = { "soft" } });
        return line;
    }

    /// <summary>The player's own line: kills, deaths and assists, or Rocket League's goals, assists and saves.</summary>
    private static Control Mine(MatchSummary match, MatchPlayer me)
    {
        // Negative values mean unknown and print as a dash.
        static string said(int value) => value >= 0
            ? value.ToString(System.Globalization.CultureInfo.CurrentCulture)
            : "-";

        var (spent, given, scored) = match.Rocket
            ? (me.Goals, me.Assists, me.Saves)
            : (me.Kills, me.Deaths, me.Assists);
        var line = Display.Face(new TextBlock
        {
            FontSize = 20,
            FontWeight = FontWeight.SemiBold,
            FontFeatures = Figures,
            LetterSpacing = -0.4,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 4, 0)
        }, Display.Kind.Figure);
        line.Inlines!.Add(new Run(said(spent)));
        line.Inlines.Add(new Run("\u2009/\u2009") { FontWeight = FontWeight.Normal, Classes = { "soft" } });
        var answer = new Run(said(given));
        // Only the deaths slot is coloured in the ill tone; Rocket League's middle figure is
        // assists.
        if (!match.Rocket)
        {
            answer.Foreground = GameEventText.Ill;
        }

        line.Inlines.Add(answer);
        line.Inlines.Add(new Run("\u2009/\u2009") { FontWeight = FontWeight.Normal, Classes = { "soft" } });
        line.Inlines.Add(new Run(said(scored)));

        if (!match.Rocket && match.Pentas > 0)
        {
            line.Inlines.Add(new Run("  " + MatchChip.Pentas(match.Pentas))
            {
                FontSize = 14,
                Foreground = GameEventText.Five,
            });
        }

        return line;
    }

    /// <summary>
    /// The body under the banner: the scoreboard for Deadlock and Rocket League, the rounds
    /// for a round-based match, or nothing.
    /// </summary>
    public static Control? Body(MatchSummary match, double across = 0, Action<int, Border, string>? goes = null)
    {
        // League and Dota cards carry no body here.
        if (match.League || match.Dota)
        {
            return null;
        }

        if (match.Deadlock)
        {
            return DeadlockBoard(match);
        }

        var stack = new StackPanel { Spacing = 16 };
        if (match.Rocket)
        {
            stack.Children.Add(RocketBoard(match));
        }
        else if (match.Rounds.Count > 0)
        {
            stack.Children.Add(Rounds(match, across > 0 ? across : Inside, goes));
        }

        return stack.Children.Count == 0 ? null : stack;
    }

    /// <summary>One of the shipped marks, in the given colour and size.</summary>
    private static Control Glyph(MomentMark mark, IBrush colour, double size) => new Avalonia.Controls.Shapes.Path
    {
        Data = Avalonia.Media.StreamGeometry.Parse(EventIcons.Paths[mark]),
        Fill = Palette.OnGround(colour),
        Width = size,
        Height = size,
        Stretch = Stretch.Uniform,
        VerticalAlignment = VerticalAlignment.Center,
    };

    private static double RoundCell { set => roundCell = value; }

    /// <summary>
    /// The rounds in rows of up to a half each, the rounds won by the player's side above
    /// and the rest below, with an icon for how each was won.
    /// </summary>
    private static Control Rounds(MatchSummary match, double across, Action<int, Border, string>? goes)
    {
        // Wingman matches have 8-round halves; every other mode is taken as 12.
        var each = match.Mode == "scrimcomp2v2" ? 8 : 12;
        var rounds = match.Rounds.Count;
        var belonging = new List<(int Start, int Count)>();
        for (var start = 0; start < rounds;)
        {
            // The first two halves take each rows; after them every row holds at most six, so with
            // 12 per half, 30 rounds split as 12, 12, 6.
            var count = Math.Min(rounds - start, start < 2 * each ? each : 6);
            belonging.Add((start, count));
            start += count;
        }

        var shown = belonging.Max(row => row.Count);
        const double gaps = 3;
        // Cells are sized by the widest row so markers line up across rows; 3 px gaps between
        // cells. For 840 across and 12 shown: (840 - 33) / 12 = 67.25.
        var none = (across - gaps * (shown - 1)) / shown;
        // Marker height is the cell width floored and capped at 40, so wide pages don't give tall
        // markers.
        var more = Math.Min(Math.Floor(none), 40);
        RoundCell = none;

        // Icons take 72% of the smaller of the raw and capped cell, rounded to whole pixels.
        var icons = Math.Round(Math.Min(none, more) * 0.72);

        var panel = new StackPanel { Spacing = 12 };
        foreach (var (start, count) in belonging)
        {
            var panels = new StackPanel { Spacing = 5 };
            // The -3 right margin cancels the 3 px right margin the last marker in a row carries.
            var above = new UniformGrid { Rows = 1, Columns = shown, Margin = new Thickness(0, 0, -3, 0) };
            var below = new UniformGrid { Rows = 1, Columns = shown, Margin = new Thickness(0, 0, -3, 0) };
            for (var number = start; number < start + count; number++)
            {
                var one = match.Rounds[number];
                var got = one.Won == "ct" ? CounterTerrorist : Terrorist;
                var said = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Language.Of("Round {0}"), number + 1);
                if (How(one.How) is { Length: > 0 } kept)
                {
                    said = said + " · " + kept;
                }

                foreach (var (line, side) in new[] { (above, 1), (below, 0) })
                {
                    var mine = one.Ours == side;
                    var marker = new Border
                    {
                        Height = more,
                        Margin = new Thickness(0, 0, 3, 0),
                        // The row the round belongs to is washed in the winner's colour and
                        // carries the icon; the other row stays an empty outline.
                        Background = mine ? new SolidColorBrush(got, 0.18) : Brushes.Transparent,
                        BorderBrush = mine ? new SolidColorBrush(got, 0.6) : Palette.Edge,
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(5),
                        Child = mine ? HowIcon(one.How, new SolidColorBrush(got, 1), icons) : null,
                    };
                    ToolTip.SetTip(marker, said);

                    goes?.Invoke(number, marker, said);

                    line.Children.Add(marker);
                }
            }

            panels.Children.Add(above);
            panels.Children.Add(below);
            panel.Children.Add(panels);
        }

        return panel;
    }

    private static double RowRoundCell { set => rowRoundCell = value; }

    /// <summary>The rounds again, small enough for a match's row: two rows of square marks,
    /// the halves one above the other and overtime in threes beside them.</summary>
    public static Control? RowRounds(MatchSummary match, double width, double height)
    {
        var each = match.Mode == "scrimcomp2v2" ? 8 : 12;
        var arrangement = new List<(MatchRound Round, int Number)>[] { [], [] };

        for (var number = 0; number < match.Rounds.Count; number++)
        {
            // Regulation rounds go to row 0 for the first half and row 1 for the second. Overtime
            // rounds go in threes, alternating rows: with 12 per half, round index 24 to 26 go to
            // row 0, 27 to 29 to row 1, 30 to 32 to row 0.
            var row = number < 2 * each ? number / each : (number - 2 * each) % 6 / 3;
            arrangement[row].Add((match.Rounds[number], number));
        }

        // At least one, so an empty match doesn't divide by zero.
        var shown = Math.Max(1, Math.Max(arrangement[0].Count, arrangement[1].Count));
        var overflow = match.Rounds.Count > 2 * each ? 1 : 0;
        // The cell is the smaller of half the height less 18 for spacing and padding, and the
        // width less the 3 px gaps and a 6 px overtime allowance, split over the fuller row;
        // floored and capped at 22. A zero or negative figure is not guarded against here.
        var cell = Math.Min(22, Math.Floor(Math.Min((height - 12 - 6) / 2, (width - 3 * (shown - 1) - overflow * 6) / shown)));
        RowRoundCell = cell;

        var panel = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left };

        foreach (var half in arrangement)
        {
            var range = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, Height = cell };
            foreach (var element in half)
            {
                var (round, number) = element;
                var got = round.Won == "ct" ? CounterTerrorist : Terrorist;
                var own = round.Ours == 1;

                // A round with no side of the player's is a blank cell; the rest are filled
                // when the player's side won them and outlined when it lost them.
                var neutral = round.Ours is < 0 or > 1;
                var marker = new Border
                {
                    Width = cell,
                    Height = cell,
                    CornerRadius = new CornerRadius(4),
                    Margin = new Thickness(number == 2 * each || number > 2 * each && (number - 2 * each) % 6 == 3 ? 3 : 0, 0, 0, 0),
                    Background = neutral
                        ? Palette.Hover
                        : own ? new SolidColorBrush(got, 0.9) : new SolidColorBrush(got, 0.12),
                    BorderBrush = !neutral && !own ? new SolidColorBrush(got, 0.55) : null,
                    BorderThickness = new Thickness(!neutral && !own ? 1 : 0),
                };

                if (!neutral)
                {
                    marker.Child = HowIcon(round.How, own
                        ? round.Won == "ct" ? Brushes.White : new SolidColorBrush(Color.FromRgb(0x18, 0x18, 0x18))
                        : new SolidColorBrush(got), Math.Round(cell * 0.7));
                }

                var tip = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Language.Of("Round {0}"), number + 1);
                if (How(round.How) is { Length: > 0 } how)
                {
                    tip = tip + " · " + how;
                }

                tip += round.Ours switch
                {
                    1 => " · " + Language.Of("Your team"),
                    0 => " · " + Language.Of("Enemy team"),
                    _ => "",
                };
                ToolTip.SetTip(marker, tip);
                range.Children.Add(marker);
            }

            panel.Children.Add(range);
        }

        return panel;
    }

    private static string How(string how) => how switch
    {
        "elimination" => Language.Of("Elimination"),
        "bomb" => Language.Of("Bomb exploded"),
        "defuse" => Language.Of("Bomb defused"),
        "rescue" => Language.Of("Hostages rescued"),
        "time" => Language.Of("Time ran out"),
        _ => "",
    };

    /// <summary>The icon for how a round was won, on its marker.</summary>
    /// <remarks>The game's own icon where it loads; otherwise a clock, a bomb or a kill mark.</remarks>
    private static Control HowIcon(string how, IBrush colour, double size)
    {
        var glyph = how switch
        {
            "bomb" => "bomb",
            "defuse" => "defuser",
            "time" => "clock",
            "rescue" => "hostage_rescued",
            _ => "elimination",
        };

        var holder = new Panel { Width = size, Height = size, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center };
        Load(holder, glyph, colour, () => how == "time"
            ? Timer(colour, size)
            : Glyph(how is "bomb" or "defuse" ? MomentMark.Bomb : MomentMark.Kill,
                colour, size));
        return holder;
    }

    private static Control Timer(IBrush colour, double size)
    {
        var clock = Icons.Ink("\uF47F", size, null);
        clock.Foreground = Palette.OnGround(colour);
        clock.HorizontalAlignment = HorizontalAlignment.Center;
        clock.VerticalAlignment = VerticalAlignment.Center;
        return clock;
    }

    /// <summary>The shipped vector icon, its white parts and its outlines drawn in the given colour; the fallback where it doesn't load.</summary>
    private static async void Load(Panel holder, string name, IBrush colour, Func<Control> fallback)
    {
        DrawingGroup? drawing;
        try
        {
            drawing = await CsArt.IconAsync(name);
        }
        catch (Exception)
        {
            // The mark degrades on its own rather than breaking the board already on screen.
            drawing = null;
        }

        if (drawing is null)
        {
            holder.Children.Add(fallback());
            return;
        }

        var tinted = new DrawingGroup();
        foreach (var part in drawing.Children.OfType<GeometryDrawing>())
        {
            tinted.Children.Add(new GeometryDrawing
            {
                Geometry = part.Geometry,
                Brush = part.Brush == Brushes.White ? colour : part.Brush,
                Pen = part.Pen is { } pen ? new Pen(colour, pen.Thickness) : null,
            });
        }

        holder.Children.Add(new Image { Source = new DrawingImage(tinted), Stretch = Stretch.Uniform });
    }

    /// <summary>
    /// Rocket League's scoreboard: each team's name and goals over its players, best score first.
    /// </summary>
    private static Control RocketBoard(MatchSummary match)
    {
        // The column heads: points, then a mark for each of the counted plays.
        void Heads(Grid heads)
        {
            void Head(int column, MomentMark? mark, string tip)
            {
                Control made = mark is { } one
                    ? Glyph(one, Palette.TextSecondary, 13)
                    : new Panel();
                made.HorizontalAlignment = HorizontalAlignment.Right;
                made.VerticalAlignment = VerticalAlignment.Center;
                ToolTip.SetTip(made, tip);
                Grid.SetColumn(made, column);
                heads.Children.Add(made);
            }

            var points = new TextBlock
            {
                Text = Language.Of("Pts"), FontSize = 11.5, Foreground = Palette.TextSecondary,
                VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right,
            };
            ToolTip.SetTip(points, Language.Of("Points"));
            Grid.SetColumn(points, 1);
            heads.Children.Add(points);

            Head(2, MomentMark.Goal, Language.Of("Goals"));
            Head(3, MomentMark.Assist, Language.Of("Assists"));
            Head(4, MomentMark.Save, Language.Of("Saves"));
            Head(5, MomentMark.Shot, Language.Of("Shots"));
            Head(6, MomentMark.Demolition, Language.Of("Demolitions"));
        }

        // With no player of one's own, blue is shown first as "Blue team".
        var mine = match.Me?.Team ?? "blue";
        var (ours, theirs) = Sides(match);

        var board = new StackPanel { Spacing = 2 };
        Grid.SetIsSharedSizeScope(board, true);

        foreach (var (team, colour, name, score) in new[]
        {
            (mine, ours, Language.Of(match.Me is null ? "Blue team" : "Your team"), match.Ours),
            (mine == "orange" ? "blue" : "orange", theirs, Language.Of(match.Me is null ? "Orange team" : "Enemy team"), match.Theirs),
        })
        {
            var players = match.Players.Where(player => player.Team == team).OrderByDescending(player => player.Score).ToList();
            var side = new StackPanel { Spacing = 1 };
            var ink = Palette.OnGround(new SolidColorBrush(colour));

            // The side's name and score in its own colour.
            var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center };

            title.Children.Add(Display.Face(new CapsText
            {
                Text = name, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = ink,
            }, Display.Kind.Heading));

            if (score >= 0)
            {
                var numeral = Display.Face(new TextBlock
                {
                    Text = score.ToString(System.Globalization.CultureInfo.CurrentCulture),
                    FontSize = 13, FontWeight = FontWeight.SemiBold, FontFeatures = Figures, Foreground = ink,
                }, Display.Kind.Figure);
                ToolTip.SetTip(numeral, Language.Of("Goals"));
                title.Children.Add(numeral);
            }

            var line = Line(title);
            Heads(line);

            side.Children.Add(new Border { Padding = new Thickness(10, 0, 8, 3), Child = line });

            foreach (var player in players)
            {
                side.Children.Add(RocketRow(player, colour));
            }

            side.Margin = new Thickness(0, team == mine ? 4 : 16, 0, 0);
            board.Children.Add(side);
        }

        return board;
    }

    /// <summary>The Rocket League board's columns: the name, the shared points column, and five figures.</summary>
    private static Grid Line(Control? name)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto) { SharedSizeGroup = "points" });
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(34)));
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(28)));
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(28)));
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(28)));
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(28)));
        if (name is not null)
        {
            grid.Children.Add(name);
        }

        return grid;
    }

    /// <summary>
    /// One player's row on the Rocket League board, with a star for the match's MVP.
    /// </summary>
    private static Control RocketRow(MatchPlayer player, Color side)
    {
        var weight = player.Me ? FontWeight.SemiBold : FontWeight.Normal;
        var name = new TextBlock
        {
            Text = player.Name,
            FontSize = 13.5,
            FontWeight = weight,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(name);

        if (player.Mvps > 0)
        {
            var star = Glyph(MomentMark.Mvp, GameEventText.Five, 12);
            ToolTip.SetTip(star, Language.Of("Most valuable player"));
            stack.Children.Add(star);
        }

        var line = Line(stack);
        var numbers = System.Globalization.CultureInfo.CurrentCulture;

        void put(int column, int figure, FontWeight bold)
        {
            var cell = new TextBlock
            {
                Text = figure >= 0 ? figure.ToString(numbers) : "-",
                FontSize = 13.5, FontWeight = bold, FontFeatures = Figures,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(column == 1 ? 12 : 0, 0, 0, 0),
            };

            // Zero or unknown figures are dimmed.
            if (figure <= 0)
            {
                cell.Opacity = 0.5;
            }

            Grid.SetColumn(cell, column);
            line.Children.Add(cell);
        }

        // The score is always set bold.
        put(1, player.Score, FontWeight.SemiBold);
        put(2, player.Goals, weight);
        put(3, player.Assists, weight);
        put(4, player.Saves, weight);
        put(5, player.Shots, weight);
        put(6, player.Demos, weight);

        var card = new Border
        {
            Height = 32,
            Padding = new Thickness(10, 0, 8, 0),
            CornerRadius = new CornerRadius(4),
            Child = line
        };
        if (player.Me)
        {
            card.Background = new SolidColorBrush(side, 0.16);
            card.BorderBrush = new SolidColorBrush(side, 0.55);
            card.BorderThickness = new Thickness(1);
        }

        if (player.Touches >= 0)
        {
            ToolTip.SetTip(card, PlayRows.Counted(player.Touches, "1 touch", "{0} touches"));
        }

        return card;
    }

    /// <summary>
    /// Deadlock's scoreboard: the player's team and the enemy's, each hero with kills,
    /// deaths and assists.
    /// </summary>
    internal static Control? DeadlockBoard(MatchSummary match)
    {
        var me = match.Me;
        // A board needs the player's own team and at least one other player.
        if (me is null || match.Players.Count < 2)
        {
            return null;
        }

        var (ours, theirs) = Sides(match);

        var board = new StackPanel { Spacing = 2 };
        Grid.SetIsSharedSizeScope(board, true);

        var first = true;
        foreach (var (mine, colour, name, score) in new[] {
            (true, ours, Language.Of("Your team"), match.Ours),
            (false, theirs, Language.Of("Enemy team"), match.Theirs) })
        {
            // Grouping by same team as the player, so any other team counts as enemy.
            var players = match.Players.Where(player => player.Team == me.Team == mine).ToList();
            var side = new StackPanel { Spacing = 1 };
            var ink = Palette.OnGround(new SolidColorBrush(colour));

            // The side's name and kills in its own colour.
            var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center };

            title.Children.Add(Display.Face(new CapsText
            {
                Text = name, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = ink,
            }, Display.Kind.Heading));

            if (score >= 0)
            {
                var numeral = Display.Face(new TextBlock
                {
                    Text = score.ToString(System.Globalization.CultureInfo.CurrentCulture),
                    FontSize = 13, FontWeight = FontWeight.SemiBold, FontFeatures = Figures, Foreground = ink,
                }, Display.Kind.Figure);
                ToolTip.SetTip(numeral, Language.Of("Kills"));
                title.Children.Add(numeral);
            }

            var line = HeroLine(title);
            void Head(int column, Control head, string tip)
            {
                head.HorizontalAlignment = HorizontalAlignment.Right;
                head.VerticalAlignment = VerticalAlignment.Center;
                ToolTip.SetTip(head, tip);
                Grid.SetColumn(head, column);
                line.Children.Add(head);
            }

            Head(1, Glyph(MomentMark.Kill, Palette.TextSecondary, 13), Language.Of("Kills"));
            Head(2, Glyph(MomentMark.Death, Palette.TextSecondary, 13), Language.Of("Deaths"));
            Head(3, Glyph(MomentMark.Assist, Palette.TextSecondary, 13), Language.Of("Assists"));

            side.Children.Add(new Border { Padding = new Thickness(10, 0, 8, 3), Child = line });

            foreach (var player in players)
            {
                side.Children.Add(HeroRow(player, colour));
            }

            side.Margin = new Thickness(0, first ? 4 : 16, 0, 0);
            first = false;
            board.Children.Add(side);
        }

        return board;
    }

    /// <summary>The hero board's columns: the name and then kills, deaths and assists.</summary>
    private static Grid HeroLine(Control name)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(30)));
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(30)));
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(30)));
        grid.Children.Add(name);

        return grid;
    }

    /// <summary>One hero's row, with its last hits in the tooltip.</summary>
    private static Control HeroRow(MatchPlayer player, Color side)
    {
        var weight = player.Me ? FontWeight.SemiBold : FontWeight.Normal;
        var name = new TextBlock
        {
            Text = player.Champion.Length > 0 ? player.Champion : Language.Of("Hero"),
            FontSize = 13.5, FontWeight = weight,
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
        };

        var line = HeroLine(name);
        var count = System.Globalization.CultureInfo.CurrentCulture;

        void Put(int column, int figure)
        {
            var cell = new TextBlock
            {
                Text = figure >= 0 ? figure.ToString(count) : "-",
                FontSize = 13.5, FontWeight = weight, FontFeatures = Figures,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };

            if (figure <= 0)
            {
                cell.Opacity = 0.5;
            }

            Grid.SetColumn(cell, column);
            line.Children.Add(cell);
        }

        Put(1, player.Kills);
        Put(2, player.Deaths);
        Put(3, player.Assists);

        var card = new Border
        {
            Height = 32,
            Padding = new Thickness(10, 0, 8, 0),
            CornerRadius = new CornerRadius(4),
            Child = line
        };

        if (player.Me)
        {
            card.Background = new SolidColorBrush(side, 0.16);
            card.BorderBrush = new SolidColorBrush(side, 0.55);
            card.BorderThickness = new Thickness(1);
        }

        if (player.Cs >= 0)
        {
            ToolTip.SetTip(card, string.Format(Language.Numbers,
                Language.Of("{0} last hits"), player.Cs));
        }

        return card;
    }

    /// <summary>
    /// The two teams in a line each: a bar in the team's colour and its best four players,
    /// each with up to four goal marks.
    /// </summary>
    public static Control Teams(MatchSummary match, double width)
    {
        var mine = match.Me?.Team ?? "blue";
        var (ours, theirs) = Sides(match);

        var stack = new StackPanel { Spacing = 5, Width = width };
        // Best four by score per team; the bar takes the first column and an 8 px gap the second.
        foreach (var (team, colour) in new[] { (mine, ours), (mine == "orange" ? "blue" : "orange", theirs) })
        {
            var brush = new SolidColorBrush(colour);
            var players = match.Players.Where(player => player.Team == team)
                .OrderByDescending(player => player.Score).Take(4).ToList();

            var row = new Grid { Height = 20 };
            row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(3)));
            row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(8)));
            row.Children.Add(new Border { Background = Palette.OnGround(brush), CornerRadius = new CornerRadius(1.5) });

            for (var index = 0; index < players.Count; index++)
            {
                var player = players[index];
                row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

                var cell = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Margin = new Thickness(0, 0, 8, 0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                };

                var name = new TextBlock
                {
                    Text = player.Name,
                    FontSize = 12,
                    FontWeight = player.Me ? FontWeight.SemiBold : FontWeight.Normal,
                    Opacity = player.Me ? 1 : 0.72,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                PlayRows.TipWhenCut(name, player.Name);
                cell.Children.Add(name);

                var goals = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(4, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // Goal marks cap at four and overlap by 2 px; the tooltip gives the full count.
                for (var goal = 0; goal < Math.Min(player.Goals, 4); goal++)
                {
                    var ball = Glyph(MomentMark.Goal, brush, 10);
                    ball.Margin = new Thickness(goal == 0 ? 0 : -2, 0, 0, 0);
                    goals.Children.Add(ball);
                }

                Grid.SetColumn(goals, 1);
                cell.Children.Add(goals);

                if (player.Goals > 0)
                {
                    ToolTip.SetTip(cell, player.Name + " · " + PlayRows.Counted(player.Goals, "1 goal", "{0} goals"));
                }

                Grid.SetColumn(cell, index + 2);
                row.Children.Add(cell);
            }

            stack.Children.Add(row);
        }

        return stack;
    }
}
