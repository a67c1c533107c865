/*
 * Chooses the interface language from a fixed list of offers, loads that language's word table,
 * and builds the CultureInfo objects used to show dates and numbers. Use matches a setting, or
 * else the system's preferred languages, to an offer. UseDates can force a day, month and year
 * order on top of the culture's own patterns. Both methods share the static fields below and raise
 * Changed only when their value actually changes. Of and Count read the current table and fall
 * back to the English key. On Windows, month names, day names and patterns come from the user's
 * locale through kernel32.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

namespace Garmeza.Gui.Settings;

/// <summary>
/// Words is a delegate, so a table is built only when Use picks that offer. Counting selects the
/// branch Form uses for plurals, and Face stays empty unless an offer sets a font list.
/// </summary>
public sealed record LanguageOffer(string Code, string Name, Func<IReadOnlyDictionary<string, string>> Words, string Face = "", bool RightToLeft = false, Counting Counting = Counting.OneOther);

public static class Language
{
    /// <summary>
    /// The order matters: Match returns the first offer whose code or leading part fits, and
    /// Offered keeps this order.
    /// </summary>
    public static IReadOnlyList<LanguageOffer> Languages { get; } =
    [
        new("de", "Deutsch", Translations.German),        new("en", "English", () => Translations.None),     new("es", "Español", Translations.Spanish),
        new("fr", "Français", Translations.French, Counting: Counting.ZeroIsOne),
        new("it", "Italiano", Translations.Italian),       new("pl", "Polski", Translations.Polish, Counting: Counting.Polish),
        new("pt-BR", "Português (Brasil)", Translations.PortugueseBrazil, Counting: Counting.ZeroIsOne),
        new("pt-PT", "Português (Portugal)", Translations.PortuguesePortugal),
        new("ja", "日本語", Translations.Japanese, Face: "Yu Gothic UI, Meiryo UI", Counting: Counting.Single),
        new("ko", "한국어", Translations.Korean, Face: "Malgun Gothic", Counting: Counting.Single),
        new("zh-Hans", "简体中文", Translations.Chinese, Face: "Microsoft YaHei UI, Microsoft YaHei, SimSun", Counting: Counting.Single),
        new("zh-Hant", "繁體中文", Translations.ChineseTraditional, Face: "Microsoft JhengHei UI, Microsoft JhengHei, PMingLiU", Counting: Counting.Single)
    ];

    /// <summary>
    /// Known treats a Match result equal to this English offer as unknown unless the tag itself is
    /// English.
    /// </summary>
    private static readonly LanguageOffer Fallback = Languages.First(offer => offer.Code == "en");

    public static IReadOnlyList<(string Code, string Name)> Offered { get; } =
        Languages.Select(offer => (offer.Code, offer.Name)).ToArray();

    /// <summary>
    /// This starts as "en" and _table starts as the English table, so an early Use("en") returns at
    /// once without raising Changed.
    /// </summary>
    public static string Current { get; private set; } = "en";

    private static LanguageOffer _offer = Fallback;

    private static IReadOnlyDictionary<string, string> _table = Translations.None;

    /// <summary>
    /// Static initializers run in the order they are written, so Languages and Fallback must
    /// already exist when this line runs.
    /// </summary>
    private static CultureInfo _spoken = Formats("en");
    private static CultureInfo _formatting = _spoken;
    private static string _dates = "auto";

    /// <summary>
    /// This is built once from the system's separators and does not follow Use or UseDates.
    /// </summary>
    private static CultureInfo _numbers = Marked(null, null);

    public static IReadOnlyList<string> DateOrders { get; } = ["dmy", "mdy", "ymd"];

    /// <summary>
    /// Only a whole code matches here, ignoring case. Known, by contrast, also accepts a leading
    /// part such as "de-AT".
    /// </summary>
    public static bool Offers(string setting) => Languages.Any(offer => offer.Code.Equals(setting.Trim(), StringComparison.OrdinalIgnoreCase));

    public static event Action? Changed;

    public static string Face => _offer.Face;

    public static bool RightToLeft => _offer.RightToLeft;

    public static CultureInfo Formatting => _formatting;

    public static CultureInfo Numbers => _numbers;

    /// <summary>
    /// A blank or unknown setting falls back to the system's preferred languages. For example, "pt"
    /// is known, and Match turns it into pt-BR.
    /// </summary>
    public static void Use(string setting)
    {
        string seek = setting.Trim();
        LanguageOffer picked = Match(Known(seek) ? seek : System());

        if (picked.Code == Current)
            return;

        _offer = picked;
        Current = picked.Code;
        _table = picked.Words();
        _spoken = Formats(picked.Code);
        // Dated reads _dates, so a chosen date order is kept across a language switch.
        _formatting = Dated(_spoken, picked.Code);
        Changed?.Invoke();
    }

    #region Даты

    /// <summary>
    /// This changes whenever either input that affects date wording changes. For example, it gives
    /// "de|dmy".
    /// </summary>
    public static string Wording => Current + "|" + _dates;

    /// <summary>
    /// Chinese and Japanese, and separately Korean, get fixed numeric patterns. Other languages
    /// derive the pattern from the culture, then set the month-name width. For example, "dd MMMM"
    /// becomes "d MMM" when fullMonth is false.
    /// </summary>
    public static string Day(DateTime when, bool year, bool fullMonth = false, bool time = false)
    {
        (string Dotty, string Numeric)? grouped = _offer.Code switch
        {
            "ja" or "zh-Hans" or "zh-Hant" => ("yyyy'年'", "M'月'd'日'"),
            "ko" => ("yyyy'년' ", "M'월' d'일'"),
            _ => null,
        };
        string month = fullMonth ? "MMMM" : "MMM";
        // There are three cases: no year gives the month-day pattern; a year with a usable long
        // pattern gives that pattern without the weekday; otherwise the month-day pattern is
        // followed by " yyyy".
        string pattern = grouped is { } figures
            ? (year ? figures.Dotty : "") + figures.Numeric
            : !year ? DayNumber(_formatting.DateTimeFormat.MonthDayPattern).Replace("MMMM", month)
                : YearForm(_formatting, false) is { } sentence ? sentence.Replace("MMMM", month)
                : DayNumber(_formatting.DateTimeFormat.MonthDayPattern).Replace("MMMM", month) + " yyyy";
        string figureDay = when.ToString(pattern, _formatting);
        // The time is always 24-hour. It follows a comma and space, or only a space for the fixed
        // Chinese, Japanese and Korean patterns.
        return time ? figureDay + (grouped is null ? ", " : " ") + when.ToString("HH:mm", _formatting) : figureDay;
    }

    /// <summary>
    /// This always uses full month names. For Chinese, Japanese and Korean, the weekday goes in
    /// parentheses after the date; elsewhere it goes in front and is capitalized.
    /// </summary>
    public static string DateLine(DateTime day, bool weekday, bool year)
    {
        CultureInfo culture = _formatting;
        string home = _offer.Code;
        if (home is "ja" or "zh-Hans" or "zh-Hant")
        {
            string dotty = year ? "yyyy'年'" : "";
            string numeric = day.ToString(dotty + "M'月'd'日'", culture);
            string added = weekday ? "(" + day.ToString("ddd", culture) + ")" : "";
            return numeric + added;
        }
        if (home == "ko")
        {
            string dotty = year ? "yyyy'년' " : "";
            string numeric = day.ToString(dotty + "M'월' d'일'", culture);
            string added = weekday ? " (" + day.ToString("ddd", culture) + ")" : "";
            return numeric + added;
        }
        // The long-pattern sentence is tried only when a year is wanted. Otherwise the month-day
        // pattern is used, with "dddd, " in front if needed.
        string? sentence = year ? YearForm(culture, weekday) : null;
        if (sentence is not null)
            return Capitalize(day.ToString(sentence, culture), culture);

        string gridded = DayNumber(culture.DateTimeFormat.MonthDayPattern);
        string date = day.ToString(gridded, culture);
        if (year)
            date += " " + day.ToString("yyyy", culture);
        if (!weekday)
            return date;
        return Capitalize(day.ToString("dddd", culture), culture) + ", " + date;
    }

    /// <summary>
    /// When the day equals the month, the date moves forward one day so dmy and mdy differ. For
    /// example, 3 March becomes 4 March, giving "04/03/yyyy" against "03/04/yyyy".
    /// </summary>
    public static string Example(string order)
    {
        DateTime day = DateTime.Today;
        if (day.Day == day.Month)
            day = day.AddDays(1);
        return day.ToString(Figures(order), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Quoting the separators keeps them literal instead of using the culture's date separator. Any
    /// other order, including "auto", gives year-month-day.
    /// </summary>
    private static string Figures(string order) => order switch
    {
        "dmy" => "dd'/'MM'/'yyyy",
        "mdy" => "MM'/'dd'/'yyyy",
        _ => "yyyy'-'MM'-'dd",
    };
    #endregion

    public static void UseDates(string setting)
    {
        // Case is ignored, and anything not listed in DateOrders becomes "auto".
        string seek = setting.Trim().ToLowerInvariant();
        seek = DateOrders.Contains(seek) ? seek : "auto";
        if (seek == _dates)
            return;
        _dates = seek;
        _formatting = Dated(_spoken, _offer.Code);
        Changed?.Invoke();
    }

    /// <summary>
    /// "auto" returns the spoken culture as it is. Any other order works on a writable clone, so
    /// the shared spoken culture is never changed.
    /// </summary>
    private static CultureInfo Dated(CultureInfo spoken, string code)
    {
        if (_dates == "auto")
            return spoken;
        CultureInfo dated = (CultureInfo)spoken.Clone();
        DateTimeFormatInfo built = dated.DateTimeFormat;

        built.ShortDatePattern = Figures(_dates);

        // Chinese, Japanese and Korean keep their own long and month-day patterns, and only the
        // short date is reordered.
        if (code is "ja" or "ko" or "zh-Hans" or "zh-Hant")
            return dated;

        bool day = _dates == "dmy";
        bool stamp = _dates == "ymd";
        // A pattern is replaced only when its field order disagrees, so matching cultures keep
        // their own punctuation. For example, dmy with "MMMM d" gives "Md" instead of "dM", so it
        // becomes "d MMMM". For ymd, day is false, so it shares the mdy month-day order.
        if (Fields(built.MonthDayPattern) != (day ? "dM" : "Md"))
            built.MonthDayPattern = day ? "d MMMM" : "MMMM d";
        if (Fields(built.LongDatePattern) != (day ? "dMy" : stamp ? "yMd" : "Mdy"))
            built.LongDatePattern = day ? "dddd, d MMMM yyyy" : stamp ? "dddd, yyyy MMMM d" : "dddd, MMMM d, yyyy";
        if (Fields(built.YearMonthPattern) != (stamp ? "yM" : "My"))
            built.YearMonthPattern = stamp ? "yyyy MMMM" : "MMMM yyyy";
        return dated;
    }

    /// <summary>
    /// Returns the order in which d, M and y first appear. Quoted text and escaped characters are
    /// skipped, and d counts only in runs of one or two, so weekday runs are ignored. For example,
    /// "dddd, d. MMMM yyyy" gives "dMy". An unclosed quote skips the rest of the pattern.
    /// </summary>
    private static string Fields(string pattern)
    {
        string seen = "";
        for (int at = 0; at < pattern.Length; at++)
        {
            char field = pattern[at];
            if (field is '\'' or '"')
            {
                int closing = pattern.IndexOf(field, at + 1);
                at = closing < 0 ? pattern.Length : closing;
                continue;
            }
            if (field == '\\')
            {
                at++;
                continue;
            }
            int length = 1;
            while (at + length < pattern.Length && pattern[at + length] == field)
                length++;
            if (field == 'd' && length <= 2 || field is 'M' or 'y')
                if (!seen.Contains(field))
                    seen += field;
            at += length - 1;
        }
        return seen;
    }

    /// <summary>
    /// An empty string, or a key missing from the table, returns the input unchanged.
    /// </summary>
    public static string Of(string english) => english.Length > 0 && _table.TryGetValue(english, out string? words) ? words : english;
    /// <summary>
    /// The tagged key is tried first. For example, Of("Open", "verb") looks up "Open [verb]".
    /// </summary>
    public static string Of(string english, string sense) => Variant(english, sense) ?? Of(english);

    public static string? Maybe(string? english) => english is null ? null : Of(english);

    /// <summary>
    /// Returns only the word, not the number. Few and Many look up "plural [few]" or "plural
    /// [many]" and fall back to the plain plural.
    /// </summary>
    public static string Count(long count, string one, string plural) => Form(count) switch
    {
        Plural.One => Math.Abs(count) == 1 ? Of(one) : Of(plural),
        Plural.Few => Variant(plural, "few") ?? Of(plural),
        Plural.Many => Variant(plural, "many") ?? Of(plural),
        _ => Of(plural),
    };

    /// <summary>
    /// The sign is ignored. In the Polish branch, 1 gives One, 3 and 22 give Few, and 12 and 21
    /// give Many. In the Slavic branch, 21 gives One because its last digit is 1 and its last two
    /// digits are not 11.
    /// </summary>
    public static Plural Form(long count)
    {
        long value = Math.Abs(count);
        switch (_offer.Counting)
        {
            case Counting.Single:
                return Plural.Other;
            case Counting.ZeroIsOne:
                return value > 1 ? Plural.Other : Plural.One;
            case Counting.Slavic:
                long ones = value % 10, tens = value % 100;
                return ones == 1 && tens != 11 ? Plural.One : ones is >= 2 and <= 4 && tens is < 12 or > 14 ? Plural.Few : Plural.Many;
            case Counting.Polish:
                return value == 1 ? Plural.One : value % 10 is >= 2 and <= 4 && value % 100 is < 12 or > 14 ? Plural.Few : Plural.Many;
            default:
                return value == 1 ? Plural.One : Plural.Other;
        }
    }

    private static string? Variant(string line, string tag) => _table.TryGetValue(line + " [" + tag + "]", out string? words) ? words : null;

    /// <summary>
    /// Only the first character is uppercased, using the culture's casing rules.
    /// </summary>
    private static string Capitalize(string words, CultureInfo culture)
    {
        if (words.Length == 0)
            return words;
        char first = culture.TextInfo.ToUpper(words[0]);
        return first + words[1..];
    }

    /// <summary>
    /// Tries, in order: the exact code; the Chinese script decided by Traditional; the Portuguese
    /// variant decided by country; the leading part; then English. For example, "zh-HK" gives
    /// zh-Hant, "pt-AO" gives pt-PT, "pt" gives pt-BR, and "en-GB" gives en.
    /// </summary>
    private static LanguageOffer Match(string tag)
    {
        string seek = tag.Trim();
        foreach (LanguageOffer offer in Languages)
            if (offer.Code.Equals(seek, StringComparison.OrdinalIgnoreCase))
                return offer;

        if (Part(seek).Equals("zh", StringComparison.OrdinalIgnoreCase))
        {
            bool traditional = Traditional(seek);
            foreach (LanguageOffer offer in Languages)
                if (offer.Code.Contains(traditional ? "Hant" : "Hans", StringComparison.OrdinalIgnoreCase))
                    return offer;
        }

        if (Part(seek).Equals("pt", StringComparison.OrdinalIgnoreCase))
        {
            // Country checks whether the text appears anywhere in the tag, not only at its end.
            bool portugal = Country(seek, "-PT") || Country(seek, "-AO") || Country(seek, "-MZ") || Country(seek, "-CV")
                || Country(seek, "-GW") || Country(seek, "-ST") || Country(seek, "-TL") || Country(seek, "-MO");
            foreach (LanguageOffer offer in Languages)
                if (offer.Code.Equals(portugal ? "pt-PT" : "pt-BR", StringComparison.OrdinalIgnoreCase))
                    return offer;
        }

        foreach (LanguageOffer offer in Languages)
            if (Part(offer.Code).Equals(Part(seek), StringComparison.OrdinalIgnoreCase))
                return offer;

        return Fallback;
    }

    private static string Part(string tag)
    {
        int dash = tag.IndexOf('-');
        return dash >= 0 ? tag[..dash] : tag;
    }

    private static bool Country(string tag, string country) => tag.Contains(country, StringComparison.OrdinalIgnoreCase);

    private static bool Traditional(string locale) =>
        locale.Contains("Hant", StringComparison.OrdinalIgnoreCase) || locale.EndsWith("-TW", StringComparison.OrdinalIgnoreCase)
        || locale.EndsWith("-HK", StringComparison.OrdinalIgnoreCase) || locale.EndsWith("-MO", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The user's regional locale is used when its language matches the interface language, and for
    /// Chinese also its script, so "en" with region "en-GB" keeps British formats. Otherwise the
    /// code itself is used, with zh-Hant mapped to zh-TW. A null result from FromWindows becomes
    /// InvariantCulture.
    /// </summary>
    private static CultureInfo Formats(string code)
    {
        string regional = OperatingSystem.IsWindows() ? RegionalLocale() : CultureInfo.CurrentCulture.Name;

        string locale = Part(regional).Equals(Part(code), StringComparison.OrdinalIgnoreCase) && (Part(code) != "zh" || Traditional(regional) == (code == "zh-Hant"))
            ? regional
            : code == "zh-Hant" ? "zh-TW" : code;
        return (OperatingSystem.IsWindows() ? FromWindows(locale) : CultureInfo.GetCultureInfo(locale)) ?? CultureInfo.InvariantCulture;
    }

    [SupportedOSPlatform("windows")]
    private static string RegionalLocale()
    {
        // The returned count includes the terminating null, so it is dropped. A failure returns 0
        // and gives "".
        char[] buffer = new char[85];
        int count = GetUserDefaultLocaleName(buffer, buffer.Length);
        return count > 1 ? new string(buffer, 0, count - 1) : "";
    }

    /// <summary>
    /// These are locale-information types passed to GetLocaleInfoEx.
    /// </summary>
    private const uint LOCALE_SDECIMAL = 0xE;
    private const uint LOCALE_STHOUSAND = 0xF;
    private const uint LOCALE_SSHORTDATE = 0x1F;
    private const uint LOCALE_SLONGDATE = 0x20;
    private const uint LOCALE_SMONTHDAY = 0x78;
    private const uint LOCALE_SYEARMONTH = 0x1006;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [SupportedOSPlatform("windows")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetUserPreferredUILanguages(uint flags, out uint count, [Out] char[]? names, ref uint length);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    [SupportedOSPlatform("windows")]
    private static extern int GetUserDefaultLocaleName([Out] char[] name, int length);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    [SupportedOSPlatform("windows")]
    private static extern int GetLocaleInfoEx(string? locale, uint type, [Out] char[]? data, int length);

    #region Windows

    [SupportedOSPlatform("windows")]
    private static string? LocaleInfo(string? locale, uint type)
    {
        // The first call only asks for the size, which includes the null terminator. A null locale
        // reads the user's default locale.
        int size = GetLocaleInfoEx(locale, type, null, 0);
        if (size <= 0)
            return null;
        char[] value = new char[size];
        size = GetLocaleInfoEx(locale, type, value, size);
        return size > 0 ? new string(value, 0, size - 1) : null;
    }

    [SupportedOSPlatform("windows")]
    private static CultureInfo? FromWindows(string locale)
    {
        // Windows lists day names from Monday, while DayNames starts with Sunday, so the last
        // entry moves to the front. Month arrays need a thirteenth, empty entry.
        static string[] Days(string[] monday) => [.. monday[6..], .. monday[..6]];
        static string[] Months(string[] twelve) => [.. twelve, ""];

        // The code reads short names as the entries after the long ones: 12 places on for months,
        // 7 for days.
        uint LOCALE_SMONTHNAME1 = 0x38, LOCALE_SDAYNAME1 = 0x2A, LOCALE_RETURN_GENITIVE_NAMES = 0x10000000;
        string[]? grid(uint first, int count, uint flags = 0)
        {
            string[] words = new string[count];
            for (int at = 0; at < count; at++)
            {
                // + binds tighter than |, so the index is added first and the flag is then OR'd
                // in.
                string? one = LocaleInfo(locale, first + (uint)at | flags);
                if (string.IsNullOrEmpty(one))
                    return null;
                words[at] = one;
            }
            return words;
        }
        string[]? monthsForm = grid(LOCALE_SMONTHNAME1, 12);
        string[]? monthsShort = grid(LOCALE_SMONTHNAME1 + 12, 12);
        string[]? daysLong = grid(LOCALE_SDAYNAME1, 7);
        string[]? daysShort = grid(LOCALE_SDAYNAME1 + 7, 7);
        // If any base name is missing, the result is null and Formats falls back to
        // InvariantCulture.
        if (monthsForm is null || monthsShort is null || daysLong is null || daysShort is null)
            return null;
        // Genitive forms are optional and fall back to the nominative names.
        string[] nameGenitive = grid(LOCALE_SMONTHNAME1, 12, LOCALE_RETURN_GENITIVE_NAMES) ?? monthsForm;
        string[] shortGenitive = grid(LOCALE_SMONTHNAME1 + 12, 12, LOCALE_RETURN_GENITIVE_NAMES) ?? monthsShort;

        // Starting from the invariant culture leaves every setting not copied below, such as the
        // calendar and separators, invariant.
        CultureInfo culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        DateTimeFormatInfo dates = culture.DateTimeFormat;
        dates.MonthNames = Months(monthsForm);
        dates.AbbreviatedMonthNames = Months(monthsShort);
        dates.MonthGenitiveNames = Months(nameGenitive);
        dates.AbbreviatedMonthGenitiveNames = Months(shortGenitive);
        dates.DayNames = Days(daysLong);
        dates.AbbreviatedDayNames = Days(daysShort);

        // The short date prefers the user's own setting over the locale's default; the other
        // patterns come from the locale.
        if ((LocaleInfo(null, LOCALE_SSHORTDATE) ?? LocaleInfo(locale, LOCALE_SSHORTDATE)) is { Length: > 0 } shortDay) dates.ShortDatePattern = shortDay;
        if (LocaleInfo(locale, LOCALE_SLONGDATE) is { Length: > 0 } longDay) dates.LongDatePattern = longDay;
        if (LocaleInfo(locale, LOCALE_SMONTHDAY) is { Length: > 0 } day) dates.MonthDayPattern = day;
        if (LocaleInfo(locale, LOCALE_SYEARMONTH) is { Length: > 0 } month_year) dates.YearMonthPattern = month_year;
        return culture;
    }

    /// <summary>
    /// An empty decimal separator keeps the invariant ".", while an empty group separator is still
    /// applied.
    /// </summary>
    private static CultureInfo Marked(string? point, string? group)
    {
        point ??= OperatingSystem.IsWindows() ? LocaleInfo(null, LOCALE_SDECIMAL) : CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
        group ??= OperatingSystem.IsWindows() ? LocaleInfo(null, LOCALE_STHOUSAND) : CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator;

        CultureInfo culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        if (point is { Length: > 0 })
            culture.NumberFormat.NumberDecimalSeparator = point;
        if (group is not null)
            culture.NumberFormat.NumberGroupSeparator = group;
        return culture;
    }

    #endregion

    /// <summary>
    /// Returns the cleaned tag, not the offer code. For example, "de_DE.UTF-8" gives "de-DE", which
    /// Use then matches to "de".
    /// </summary>
    public static string FirstSpoken(IEnumerable<string> preferred)
    {
        foreach (string one in preferred)
        {
            string tag = Tag(one);
            if (tag.Length > 0 && Known(tag))
                return tag;
        }
        return "en";
    }

    /// <summary>
    /// Drops any encoding or modifier after '.' or '@', removes whitespace, and turns underscores
    /// into hyphens. For example, "sr_RS@latin" gives "sr-RS".
    /// </summary>
    private static string Tag(string locale)
    {
        int cut = locale.IndexOfAny(['.', '@']);
        string bone = cut >= 0 ? locale[..cut] : locale;
        return new string(bone.Where(c => !char.IsWhiteSpace(c)).ToArray()).Replace('_', '-');
    }

    /// <summary>
    /// Any exception while reading the system preferences gives "en".
    /// </summary>
    private static string System()
    {
        try
        {
            return FirstSpoken(SystemPreferred());
        }
        catch (Exception)
        {
            return "en";
        }
    }

    /// <summary>
    /// Outside Windows, the order is LANGUAGE (split on colons), then LC_ALL, LC_MESSAGES and LANG,
    /// with empty entries dropped. On Windows, a size query comes first, then the null-separated
    /// list is split.
    /// </summary>
    public static IReadOnlyList<string> SystemPreferred()
    {
        if (!OperatingSystem.IsWindows())
            return ((Environment.GetEnvironmentVariable("LANGUAGE") ?? "").Split(':') as IEnumerable<string>).Append(Environment.GetEnvironmentVariable("LC_ALL") ?? "")
                .Append(Environment.GetEnvironmentVariable("LC_MESSAGES") ?? "").Append(Environment.GetEnvironmentVariable("LANG") ?? "").Where(one => one.Length > 0).ToArray();
        uint length = 0;
        if (!GetUserPreferredUILanguages(0x08, out _, null, ref length) || length == 0)
            return [];
        char[] names = new char[length];
        return !GetUserPreferredUILanguages(0x08, out _, names, ref length) ? [] : new string(names).Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// English has to be named here because Match returns Fallback for it too.
    /// </summary>
    private static bool Known(string tag) => Match(tag) != Fallback || Part(tag.Trim()).Equals("en", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only a run of exactly two d's becomes one, so "dd MMMM" gives "d MMMM" while "dddd" is left
    /// alone.
    /// </summary>
    private static string DayNumber(string pattern) => Regex.Replace(pattern, "(?<![d])dd(?![d])", "d");

    /// <summary>
    /// Returns null when the long pattern lacks a full year or a full month name. Without a
    /// weekday, a leading or trailing "dddd" is stripped along with its commas and spaces, and a
    /// weekday left in the middle gives null. With a weekday, "dddd, " is added if the pattern has
    /// none. For example, "dddd, d MMMM yyyy" without a weekday gives "d MMMM yyyy".
    /// </summary>
    private static string? YearForm(CultureInfo culture, bool weekday)
    {
        string pattern = culture.DateTimeFormat.LongDatePattern;
        if (!pattern.Contains("yyyy", StringComparison.Ordinal) || !pattern.Contains("MMMM", StringComparison.Ordinal))
            return null;

        if (!weekday)
        {
            pattern = Regex.Replace(pattern, @"^dddd[,\s]*|[,\s]*dddd$", "").Trim();
            if (pattern.Contains("dddd", StringComparison.Ordinal))
                return null;
        }
        else if (!pattern.Contains("dddd", StringComparison.Ordinal))
            pattern = "dddd', '" + pattern;

        return DayNumber(pattern).Trim();
    }
}
