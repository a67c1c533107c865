/*
 * Builds a display label for each audio track of a clip from the track names and language codes
 * read from the saved clip. Each track's label joins the translated name and the language's native
 * name, or uses whichever of the two exists, or falls back to a numbered label. Labels that repeat
 * then get their track number appended. Language codes are matched through a static table built
 * once, in which the two-letter, three-letter and alternate three-letter codes of a row all point
 * to one shared Tongue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// 音声トラック名を人が読める形に整える
/// </summary>
public static class TrackNames
{
    /// <summary>
    /// 抜いたトラック名と言語コードから表示名を作る
    /// </summary>
    /// <param name="said">保存済みクリップから抜いたトラック名と言語</param>
    /// <param name="count">このクリップにある音声トラックの数</param>
    /// <returns>トラックの順に並ぶ表示名</returns>
    public static IReadOnlyList<string> For(
        IReadOnlyList<AudioTrackSaid> said, int count)
    {
        // One label per track, indexed like the tracks. The count can exceed the number of entries
        // in said, so the loop runs on count.
        var labels = new string[count];
        for (var track = 0; track < count; track++)
        {
            // Tracks past the end of said get an empty name and code, so they fall through to
            // Numbered.
            var (code, name, _) = track < said.Count
                ? said[track]
                : new AudioTrackSaid("", "", true);
            // The name is translated before matching, so the check below and the label both use
            // the displayed form.
            name = Own(name);
            var tongue = Spoken(code);

            // Example: name "Commentary" with code "ja" gives "日本語 · Commentary". "Japanese dub"
            // with "jpn" stays as is, because it already contains "Japanese". An empty name with
            // "fr-CA" gives "Français". Neither name nor a known code at index 2 gives
            // Numbered(2).
            labels[track] = name.Length > 0 && tongue is not null &&
                            !Names(name, tongue)
                ? tongue.Own + " · " + name
                : name.Length > 0 ? name
                : tongue?.Own ?? Numbered(track);
        }

        // 名前が同じトラックは区別する
        for (var i = 0; i < count; i++)
        {
            // Example: two tracks labelled "English" become "English · Track 1" and "English ·
            // Track 2" on the first hit. On later passes those labels are unique, so they are left
            // alone. A label equal to its own numbered fallback is skipped.
            if (labels.Count(label => label == labels[i]) > 1 &&
                labels[i] != Numbered(i))
            {
                // The label is copied first because the inner loop overwrites labels[i].
                var name = labels[i];
                for (var j = 0; j < count; j++)
                    if (labels[j] == name)
                        labels[j] = name + " · " + Numbered(j);
            }
        }
        return labels;
    }

    /// <summary>
    /// GARMEZA が設定で付けたトラック名を表示言語で言う
    /// </summary>
    public static string Own(string name) => name switch
    {
        "Game" => Language.Of("Game"),
        "Microphone" => Language.Of("Microphone"),
        _ => name,
    };

    /// <summary>
    /// 抜いたトラック名を読む
    /// </summary>
    public static string? Said(AudioTrackSaid track) => track.Name.Length > 0
        ? Own(track.Name)
        : Spoken(track.Language)?.Own;

    /// <summary>
    /// 名前も言語も見当たらないトラックの名
    /// </summary>
    public static string Numbered(int track)
        => string.Format(System.Globalization.CultureInfo.CurrentCulture,
            Language.Of("Track {0}"), track + 1);

    /// <summary>
    /// 名前がその言語の名を含んでいるか
    /// </summary>
    private static bool Names(string name, Tongue tongue)
        => name.Contains(tongue.English, StringComparison.OrdinalIgnoreCase) ||
           name.Contains(tongue.Own, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 言語コードの主言語に当てる名
    /// </summary>
    public static Tongue? Spoken(string code)
    {
        // Null, empty and blank codes give no language, not a lookup miss.
        if (string.IsNullOrWhiteSpace(code)) return null;
        // Only the primary subtag is kept, lowercased to match the table keys. For example,
        // "pt-BR" becomes "pt", "zh_Hant" becomes "zh" and "ENG" becomes "eng".
        var major = code.Trim().Split('-', '_')[0].ToLowerInvariant();
        return ByCode.TryGetValue(major, out var tongue) ? tongue : null;
    }

    /// <summary>
    /// 言語コードに置く主言語の名
    /// </summary>
    private static readonly Dictionary<string, Tongue> ByCode = Build(
        ("en", "eng", "", "English", "English"),
        ("ja", "jpn", "", "Japanese", "日本語"),
        ("es", "spa", "", "Spanish", "Español"),
        ("fr", "fra", "fre", "French", "Français"),
        ("de", "deu", "ger", "German", "Deutsch"),
        ("it", "ita", "", "Italian", "Italiano"),
        ("pt", "por", "", "Portuguese", "Português"),
        ("ru", "rus", "", "Russian", "Русский"),
        ("zh", "zho", "chi", "Chinese", "中文"),
        ("ko", "kor", "", "Korean", "한국어"),
        ("pl", "pol", "", "Polish", "Polski"),
        ("nl", "nld", "dut", "Dutch", "Nederlands"),
        ("sv", "swe", "", "Swedish", "Svenska"),
        ("no", "nor", "", "Norwegian", "Norsk"),
        ("nb", "nob", "", "Norwegian", "Norsk bokmål"),
        ("nn", "nno", "", "Norwegian", "Nynorsk"),
        ("da", "dan", "", "Danish", "Dansk"),
        ("fi", "fin", "", "Finnish", "Suomi"),
        ("is", "isl", "ice", "Icelandic", "Íslenska"),
        ("tr", "tur", "", "Turkish", "Türkçe"),
        ("ar", "ara", "", "Arabic", "العربية"),
        ("he", "heb", "", "Hebrew", "עברית"),
        ("hi", "hin", "", "Hindi", "हिन्दी"),
        ("bn", "ben", "", "Bengali", "বাংলা"),
        ("ta", "tam", "", "Tamil", "தமிழ்"),
        ("te", "tel", "", "Telugu", "తెలుగు"),
        ("th", "tha", "", "Thai", "ไทย"),
        ("vi", "vie", "", "Vietnamese", "Tiếng Việt"),
        ("id", "ind", "", "Indonesian", "Bahasa Indonesia"),
        ("ms", "msa", "may", "Malay", "Bahasa Melayu"),
        ("tl", "tgl", "", "Tagalog", "Tagalog"),
        ("fil", "fil", "", "Filipino", "Filipino"),
        ("uk", "ukr", "", "Ukrainian", "Українська"),
        ("cs", "ces", "cze", "Czech", "Čeština"),
        ("sk", "slk", "slo", "Slovak", "Slovenčina"),
        ("hu", "hun", "", "Hungarian", "Magyar"),
        ("ro", "ron", "rum", "Romanian", "Română"),
        ("el", "ell", "gre", "Greek", "Ελληνικά"),
        ("bg", "bul", "", "Bulgarian", "Български"),
        ("hr", "hrv", "", "Croatian", "Hrvatski"),
        ("sr", "srp", "", "Serbian", "Српски"),
        ("sl", "slv", "", "Slovenian", "Slovenščina"),
        ("et", "est", "", "Estonian", "Eesti"),
        ("lv", "lav", "", "Latvian", "Latviešu"),
        ("lt", "lit", "", "Lithuanian", "Lietuvių"),
        ("fa", "fas", "per", "Persian", "فارسی"),
        ("ca", "cat", "", "Catalan", "Català"),
        ("eu", "eus", "baq", "Basque", "Euskara"),
        ("gl", "glg", "", "Galician", "Galego"),
        ("ga", "gle", "", "Irish", "Gaeilge"),
        ("cy", "cym", "wel", "Welsh", "Cymraeg"),
        ("ur", "urd", "", "Urdu", "اردو"),
        ("sw", "swa", "", "Swahili", "Kiswahili"),
        ("af", "afr", "", "Afrikaans", "Afrikaans"),
        ("la", "lat", "", "Latin", "Latina"));

    /// <summary>
    /// Each row gives a two-letter code, a three-letter code, an optional alternate three-letter
    /// code (empty when absent), and the English and native names.
    /// </summary>
    private static Dictionary<string, Tongue> Build(
        params (string iso2, string iso3, string iso3Alt,
            string english, string own)[] rows)
    {
        // An ordinal comparer is enough because every key is lowercase and Spoken lowercases its
        // input.
        var map = new Dictionary<string, Tongue>(StringComparer.Ordinal);
        foreach (var (iso2, iso3, iso3Alt, english, own) in rows)
        {
            var tongue = new Tongue(english, own);
            // Empty alternates are skipped. TryAdd keeps the first entry for a repeated code, so
            // the "fil" row, which lists "fil" twice, adds it once without throwing.
            foreach (var code in new[] { iso2, iso3, iso3Alt })
                if (code.Length > 0) map.TryAdd(code, tongue);
        }
        return map;
    }

    /// <summary>
    /// English is used only for matching against track names. Own is the text shown to the user.
    /// </summary>
    public sealed record Tongue(string English, string Own);
}
