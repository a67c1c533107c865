using System.Globalization;

namespace Garmeza.Gui.Settings;

/// <summary>Size units, and how they are written and read.</summary>
public static class FileSizes
{
    /// <summary>Smallest first.</summary>
    public enum Unit { KB, MB, GB, TB }

    /// <summary>The number with its unit, in the app's language.</summary>
    public static string Said(string figure, Unit unit) => string.Format(CultureInfo.InvariantCulture, Frame(unit), figure);

    /// <summary>The unit's acronym on its own.</summary>
    public static string Symbol(Unit unit) => Said("", unit).Trim();

    /// <summary>The unit an acronym names, if it names one.</summary>
    public static Unit? Named(string unit) => unit switch
    {
        "KB" => Unit.KB,
        "MB" => Unit.MB,
        "GB" => Unit.GB,
        "TB" => Unit.TB,
        _ => null,
    };

    /// <summary>The frame a unit's number arrives in - a whole phrase, so a language can order it its own way.</summary>
    private static string Frame(Unit unit) => unit switch
    {
        Unit.KB => Language.Of("{0} KB"),
        Unit.MB => Language.Of("{0} MB"),
        Unit.GB => Language.Of("{0} GB"),
        _ => Language.Of("{0} TB"),
    };
}
