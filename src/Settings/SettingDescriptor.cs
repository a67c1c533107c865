namespace Garmeza.Gui.Settings;

/// <summary>One setting the GUI can show. <see cref="Section"/> and <see cref="Key"/> together
/// are its spelling in the config file (<c>[audio] output_gain_db</c>); <see cref="Heading"/>
/// groups related settings for display, <see cref="Kind"/> says what the GUI draws for it, and
/// <see cref="Unit"/> is printed after it.</summary>
public sealed record SettingDescriptor(
    string Section,
    string Key,
    string Label,
    SettingKind Kind,
    IReadOnlyList<SettingChoice>? Choices = null,
    int Minimum = 0,
    int Maximum = int.MaxValue,
    int Step = 1,
    string Unit = "",
    string Description = "",
    string Heading = "",
    string MaximumFrom = "",
    string EnabledBy = "",
    string DisabledBy = "",
    string EnabledWhen = "",
    string ShownWhen = "",
    bool Compact = false,
    string CornerKey = "",
    IReadOnlyList<string>? AlsoWrites = null,
    string Fallback = "",
    string InlineKey = "",
    string PairKey = "",
    bool ZeroIsNoLimit = false,
    string Page = "",
    string DescriptionToo = "")
{
    /// <summary>
    /// Section and key joined by a dot, as in audio.output_gain_db; this is the spelling looked up
    /// for names the setting is known by.
    /// </summary>
    public string DottedKey => Section + "." + Key;

    /// <summary>Whether the filter names this setting: its name, heading or unit, one of its
    /// choices, or a name it is known by. An empty filter matches every setting.</summary>
    public bool Matches(string filter) =>
        filter.Length == 0
        // Naming what it is called finds it — its shown name, its heading, its label or
        // its unit.
        || Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
        || Group.Contains(filter, StringComparison.OrdinalIgnoreCase)
        || Label.Contains(filter, StringComparison.OrdinalIgnoreCase)
        || Heading.Contains(filter, StringComparison.OrdinalIgnoreCase)
        || Unit.Contains(filter, StringComparison.OrdinalIgnoreCase)
        // Naming one of its choices finds the setting that offers it.
        || (Choices?.Any(choice => SettingCatalog.Says(choice.Label, filter)) ?? false)
        // A setting shown in the sidebar is found by "Sidebar", and one paired with a
        // tray setting by "Tray" as well.
        || (Kind == SettingKind.ShownIn && (
            SettingCatalog.Says("Sidebar", filter) ||
            (PairKey.Length > 0 && SettingCatalog.Says("Tray", filter))))
        || SettingCatalog.KnownAs(DottedKey, filter);

    /// <summary>The page this setting is filed under, as the catalog says it.</summary>
    public string Where => SettingCatalog.Said(Page);

    /// <summary>
    /// The shown name is the catalog's wording of Label, so searching by Name finds the label as
    /// displayed, while searching by Label finds it as written.
    /// </summary>
    public string Name => SettingCatalog.Said(Label);

    /// <summary>
    /// Description alone when there is no second text; otherwise both translated texts are joined
    /// into one paragraph.
    /// </summary>
    public string Explains => DescriptionToo.Length == 0
        ? Language.Of(Description)
        : Joined(Language.Of(Description), Language.Of(DescriptionToo));

    /// <summary>
    /// An empty first text gives the second unchanged, so no leading space appears; a second text
    /// that is empty still gets a trailing space after Western text.
    /// </summary>
    private static string Joined(string first, string second) =>
        // Text ending in full-width punctuation runs straight on; anything else is
        // separated by a space.
        first.Length == 0 ? second
        : first[^1] is '。' or '」' or '）'
            ? first + second
            : first + " " + second;

    /// <summary>
    /// Translated heading, searched alongside the untranslated Heading so either wording finds the
    /// setting.
    /// </summary>
    public string Group => Language.Of(Heading);
}
