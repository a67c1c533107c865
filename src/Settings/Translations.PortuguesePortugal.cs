/*
 * Builds the Portugal Portuguese table once by copying the Brazilian table and overlaying the
 * European entries, then caches the result.
 */
using System;
using System.Collections.Generic;

namespace Garmeza.Gui.Settings;

public static partial class Translations
{
    private static IReadOnlyDictionary<string, string>? _portuguesePortugal;

    public static IReadOnlyDictionary<string, string> PortuguesePortugal()
    {
        if (_portuguesePortugal is not null)
        {
            return _portuguesePortugal;
        }

        // Copying keeps the Brazilian table unchanged.
        var translations = new Dictionary<string, string>(PortugueseBrazil(), StringComparer.Ordinal);
        foreach (var item in EuropeanPortuguese())
        {
            // The indexer replaces shared keys and adds new ones, so European text wins.
            translations[item.Key] = item.Value;
        }

        _portuguesePortugal = translations;
        return translations;
    }
}
