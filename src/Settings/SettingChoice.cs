using System;

namespace Garmeza.Gui.Settings;

/// <summary>
/// A fixed value and the words it's shown as. Free text has none of
/// this: what's typed is both.
/// </summary>
public sealed record SettingChoice(string Value, string Label, Func<string> Shows = null)
{
    /// <summary>
    /// What it's shown as: the given function's text where there is one,
    /// otherwise the label in the language the screen's in.
    /// </summary>
    public string Name => Shows is { } shows ? shows() : SettingCatalog.Said(Label);
}
