using System.Collections.Generic;

namespace Garmeza.Gui.Settings;

public static partial class Translations
{
    /// <summary>
    /// One table per language, mapping a text key to its translated string. These fields are
    /// neither readonly nor initialized here, so each holds null until it is assigned.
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
    private static IReadOnlyDictionary<string, string> _portuguesePortugal;
    private static IReadOnlyDictionary<string, string> _spanish;
}
