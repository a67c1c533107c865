using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// Identifies the library panel context a button click refers to.
/// </summary>
public sealed record LibraryAction(string Verb, SettingKind Kind, string Section, string Name);
