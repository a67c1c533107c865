using System;
using System.Collections.Generic;
using System.Linq;

namespace Garmeza.Gui.Settings;

// A hero row's title is the export's `hero_name` with its model prefix
// off: the game names a portrait for whoever the player picked -
// `npc_dota_hero_nevermore`, `npc_dota_hero_vengefulspirit` - and that
// name is the key alone. Every hero but those whose internal name differs
// from the real one reads off the key by title case.
public static class DotaHeroes
{
    /// <summary>
    /// Keys whose title case would not give the hero's real name; every other key goes through the
    /// title-case rule in Name.
    /// </summary>
    private static readonly Dictionary<string, string> Unlike =
        new(StringComparer.Ordinal) {
            ["antimage"] = "Anti-Mage", ["nevermore"] = "Shadow Fiend",
            ["vengefulspirit"] = "Vengeful Spirit", ["windrunner"] = "Windranger",
            ["zuus"] = "Zeus", ["necrolyte"] = "Necrophos",
            ["skeleton_king"] = "Wraith King", ["queenofpain"] = "Queen of Pain",
            ["rattletrap"] = "Clockwerk", ["furion"] = "Nature's Prophet",
            ["life_stealer"] = "Lifestealer", ["doom_bringer"] = "Doom",
            ["obsidian_destroyer"] = "Outworld Destroyer", ["treant"] = "Treant Protector",
            ["wisp"] = "Io", ["centaur"] = "Centaur Warrunner", ["magnataur"] = "Magnus",
            ["shredder"] = "Timbersaw", ["abyssal_underlord"] = "Underlord",
            ["keeper_of_the_light"] = "Keeper of the Light",
        };

    public static string Name(string key)
    {
        if (key.Length == 0)
            return "";
        if (Unlike.TryGetValue(key, out var name))
            return name;
        // Empty pieces from doubled or edge underscores are dropped, so each word has a first
        // char. "dark_willow" gives "Dark Willow". Only the first letter changes; the rest keeps
        // its case.
        var words = key.Split('_', StringSplitOptions.RemoveEmptyEntries).Select(word => char.ToUpper(word[0], System.Globalization.CultureInfo.InvariantCulture) + word[1..]);
        return string.Join(' ', words);
    }

    // A key is safe when it is short and holds nothing but lowercase
    // letters, digits and underscores, so it never reads as part of a
    // command.
    public static bool Fits(string key)
    {
        // Length 1 to 40; only ASCII a-z, 0-9 and '_', so uppercase, spaces and quotes all fail.
        return key.Length is > 0 and <= 40 && key.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_');
    }
}
