namespace Garmeza.Gui.Settings;

/// <summary>One category of settings: its title, the settings it holds and what it is about.</summary>
public sealed record SettingCategory(
    string Title,
    IReadOnlyList<SettingDescriptor> Settings,
    string Description = "",
    string Key = "",
    bool DrawsItself = false,
    string Filter = "")
{
    /// <summary>The name this category is remembered by: its key when it has one, its title
    /// in lower case otherwise.</summary>
    public string Id => Key.Length > 0 ? Key : Title.ToLowerInvariant();

    /// <summary>
    /// Translated title for display; Id keeps using the untranslated key or title, so renaming a
    /// translation does not change it.
    /// </summary>
    public string Name => Language.Of(Title);

    /// <summary>
    /// Translated description; an empty Description is passed to Language.Of as it stands.
    /// </summary>
    public string Explains => Language.Of(Description);
}

/// <summary>A titled group of categories that are shown together.</summary>
public sealed record SettingGroup(string Title, IReadOnlyList<SettingCategory> Categories)
{
    public string Name => Language.Of(Title);

    /// <summary>
    /// Current-culture casing makes "AUDIO" and "audio" both "Audio"; an empty name gives an empty
    /// heading rather than failing on Name[0].
    /// </summary>
    public string Heading =>
        Name.Length == 0
            ? ""
            : char.ToUpper(Name[0], System.Globalization.CultureInfo.CurrentCulture) +
              Name[1..].ToLower(System.Globalization.CultureInfo.CurrentCulture);
}
