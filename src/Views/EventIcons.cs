using System.Collections.Generic;

namespace Garmeza.Gui.Views;

/// <summary>
/// The marks the program draws for game events: SVG path data in a 100 × 100 box, filled in the
/// event's colour (the match sheet and panel draw them Stretch.Uniform; the timeline's balls scale
/// them by 0.16). Herald and Voidgrubs come from the icon font instead and have none here.
/// </summary>
public static class EventIcons
{
    const string Star = "M50 4 L61 38 L97 38 L68 59 L79 94 L50 73 L21 94 L32 59 L3 38 L39 38 Z";
    const string Cross = "M20 8 L50 38 L80 8 L92 20 L62 50 L92 80 L80 92 L50 62 L20 92 L8 80 L38 50 L8 20 Z";
    const string Ring = "M50 6 A44 44 0 1 1 49.9 6 Z M50 22 A28 28 0 1 0 50.1 22 Z";
    const string Flag = "M18 6 L28 6 L28 12 L86 12 L72 34 L86 56 L28 56 L28 96 L18 96 Z";

    public static readonly IReadOnlyDictionary<MomentMark, string> Paths = new Dictionary<MomentMark, string>
    {
        // Two crossed blades.
        [MomentMark.Kill] = "M10 4 L58 52 L52 58 L4 10 Z M90 4 L96 10 L48 58 L42 52 Z M30 66 L40 76 L20 96 L4 96 L4 80 Z M70 66 L96 80 L96 96 L80 96 L60 76 Z",
        // A skull: round head, two eyes, a jaw.
        [MomentMark.Death] = "M50 4 C26 4 10 20 10 44 C10 58 18 68 28 72 L28 92 L72 92 L72 72 C82 68 90 58 90 44 C90 20 74 4 50 4 Z M34 36 A9 9 0 1 0 34.1 36 Z M66 36 A9 9 0 1 0 66.1 36 Z",
        // A plus: a hand lent.
        [MomentMark.Assist] = "M40 8 L60 8 L60 40 L92 40 L92 60 L60 60 L60 92 L40 92 L40 60 L8 60 L8 40 L40 40 Z",
        [MomentMark.Objective] = Flag,
        [MomentMark.Mvp] = Star,
        // A star in a ring.
        [MomentMark.Ace] = Ring + " M50 30 L55 44 L70 44 L58 53 L62 68 L50 59 L38 68 L42 53 L30 44 L45 44 Z",
        // A triangle pointing on: play.
        [MomentMark.MatchStart] = "M22 8 L88 50 L22 92 Z",
        // A square: stop.
        [MomentMark.MatchEnd] = "M14 14 L86 14 L86 86 L14 86 Z",
        // A cup on a foot.
        [MomentMark.Victory] = "M22 6 L78 6 L78 14 L94 14 C94 38 84 46 72 48 C68 58 60 64 56 66 L56 80 L72 80 L72 94 L28 94 L28 80 L44 80 L44 66 C40 64 32 58 28 48 C16 46 6 38 6 14 L22 14 Z M14 22 C16 32 20 36 24 38 L22 22 Z M86 22 L78 22 L76 38 C80 36 84 32 86 22 Z",
        [MomentMark.Defeat] = Cross,
        // Two bars, the second shorter: a round under way.
        [MomentMark.RoundStart] = "M22 8 L72 50 L22 92 Z M76 8 L90 8 L90 92 L76 92 Z",
        [MomentMark.RoundEnd] = "M10 8 L24 8 L24 92 L10 92 Z M30 50 L80 8 L80 92 Z",
        // A circle cut in half.
        [MomentMark.Halftime] = "M50 6 A44 44 0 0 0 50 94 Z M56 6 A44 44 0 0 1 56 94 L56 80 A30 30 0 0 0 56 20 Z",
        // A round bomb with a fuse.
        [MomentMark.Bomb] = "M44 30 A32 32 0 1 0 44.1 30 Z M60 26 L70 16 L76 22 L66 32 Z M76 6 L82 6 L82 14 L90 14 L90 20 L82 20 L82 28 L76 28 Z",
        // Cross hairs.
        [MomentMark.Headshot] = Ring + " M46 0 L54 0 L54 32 L46 32 Z M46 68 L54 68 L54 100 L46 100 Z M0 46 L32 46 L32 54 L0 54 Z M68 46 L100 46 L100 54 L68 54 Z",
        // Five small stars' worth: one big star in a ring.
        [MomentMark.Pentakill] = Ring + " " + "M50 26 L56 42 L73 42 L59 52 L64 69 L50 59 L36 69 L41 52 L27 42 L44 42 Z",
        // A dragon's head: a wedge with a horn.
        [MomentMark.Dragon] = "M8 60 L40 36 L56 8 L62 30 L92 40 L72 52 L88 76 L56 70 L34 92 L34 70 Z",
        // A crowned hump.
        [MomentMark.Baron] = "M6 92 C6 50 26 30 50 30 C74 30 94 50 94 92 Z M30 26 L36 6 L44 20 L50 4 L56 20 L64 6 L70 26 Z",
        // A tower with battlements.
        [MomentMark.Turret] = "M22 6 L34 6 L34 16 L44 16 L44 6 L56 6 L56 16 L66 16 L66 6 L78 6 L78 30 L70 36 L70 80 L84 94 L16 94 L30 80 L30 36 L22 30 Z",
        // A ball.
        [MomentMark.Goal] = "M50 4 A46 46 0 1 1 49.9 4 Z M50 30 L69 44 L62 66 L38 66 L31 44 Z",
        // A shield.
        [MomentMark.Save] = "M50 4 L90 18 L90 46 C90 70 72 88 50 96 C28 88 10 70 10 46 L10 18 Z",
        // A burst.
        [MomentMark.Demolition] = "M50 2 L60 32 L90 14 L72 42 L98 54 L68 60 L80 92 L52 72 L30 98 L32 66 L2 62 L28 46 L10 16 L40 30 Z",
        // Posts and a bar.
        [MomentMark.Crossbar] = "M6 10 L20 10 L20 94 L6 94 Z M80 10 L94 10 L94 94 L80 94 Z M20 10 L80 10 L80 24 L20 24 Z",
        // An arrow flying right.
        [MomentMark.Shot] = "M4 42 L62 42 L62 22 L96 50 L62 78 L62 58 L4 58 Z",
        // A clock face.
        [MomentMark.Overtime] = Ring + " M46 30 L54 30 L54 48 L68 58 L64 64 L46 52 Z",
        // A crystal.
        [MomentMark.Inhibitor] = "M50 4 L82 40 L50 96 L18 40 Z",
        [MomentMark.Marker] = Flag,
    };
}
