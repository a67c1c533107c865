namespace Garmeza.Gui.Settings;

/// <summary>How a language puts the count of something next to the noun.</summary>
public enum Plural
{
    One,
    Few,
    Many,
    Other,
}

/// <summary>
/// OneOther is zero, so an unset Counting reads as OneOther.
/// </summary>
public enum Counting
{
    OneOther,
    ZeroIsOne,
    Single,
    Slavic,
    Polish,
}
