/*
 * Hands out per-language lookup tables that map interface text to translated text, caching each
 * table in a static field the first time it is requested. Each accessor stores the shared empty
 * None dictionary when its field is still null, so those languages return None's instance and
 * callers keep English wording.
 */
using System.Collections.Generic;

namespace Garmeza.Gui.Settings;

public static partial class Translations
{
    /// <summary>
    /// These caches start null; an accessor's ??= fills its field on the first call, and every
    /// later call returns whatever the field then holds.
    /// </summary>
    private static IReadOnlyDictionary<string, string> _chinese;
    private static IReadOnlyDictionary<string, string> _chineseTraditional;
    private static IReadOnlyDictionary<string, string> _french;
    private static IReadOnlyDictionary<string, string> _german;
    private static IReadOnlyDictionary<string, string> _italian;
    private static IReadOnlyDictionary<string, string> _japanese;
    private static IReadOnlyDictionary<string, string> _korean;
    private static IReadOnlyDictionary<string, string> _polish;
    private static IReadOnlyDictionary<string, string> _portugueseBrazil;
    private static IReadOnlyDictionary<string, string> _spanish;

    /// <summary>English: the interface's own words, so nothing is looked up.</summary>
    public static IReadOnlyDictionary<string, string> None { get; } = new Dictionary<string, string>();

    // No table of these languages is in this code base yet: each falls back to English until its
    // table is added in the shape of EuropeanPortuguese().
    public static IReadOnlyDictionary<string, string> Chinese() => _chinese ??= None;
    public static IReadOnlyDictionary<string, string> ChineseTraditional() => _chineseTraditional ??= None;
    public static IReadOnlyDictionary<string, string> French() => _french ??= None;
    public static IReadOnlyDictionary<string, string> German() => _german ??= None;
    public static IReadOnlyDictionary<string, string> Italian() => _italian ??= None;
    public static IReadOnlyDictionary<string, string> Japanese() => _japanese ??= None;
    public static IReadOnlyDictionary<string, string> Korean() => _korean ??= None;
    public static IReadOnlyDictionary<string, string> Polish() => _polish ??= None;
    public static IReadOnlyDictionary<string, string> PortugueseBrazil() => _portugueseBrazil ??= None;
    /// <summary>
    /// While a field holds None, comparing the returned reference with None shows the caller that
    /// no table is loaded for that language.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Spanish() => _spanish ??= None;
}
