using System;
using System.Diagnostics;
using System.IO;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// Says where a clip opens on double click, from the settings: the player unless
/// the settings say a file's kind opens with the system's handler. A file the
/// player cannot open always goes to the system's handler.
public static class OpensIn {
    /// <summary>
    /// A file the player cannot open short-circuits before the settings are read, so a null
    /// settings object still sends it to the system.
    /// </summary>
    public static bool DefaultApp(SettingsModel? settings, string path) =>
        !FileKinds.CanOpen(path)
        || settings?.Value(FileKinds.IsPicture(path) ? "window.open_pictures_with" : "window.open_with") == "system";

    /// False only when the start itself failed, so a refusal is not mistaken for
    /// opening elsewhere.
    public static bool Launch(string path) {
        try {
            // Shell execution hands the path to whatever the system registers for its kind;
            // without it a clip path would be started as a program.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return true;
        } catch (Exception) { return false; }
    }

    /// <summary>
    /// The message is looked up through Language first and only then filled with the file name, so
    /// the translated text keeps its {0} slot.
    /// </summary>
    public static Notice Refused(string path) => new() {
        Title = string.Format(System.Globalization.CultureInfo.CurrentCulture, Language.Of("Windows could not open {0}."), Path.GetFileName(path)),
        Tone = NoticeTone.Problem,
        Actions = [new NoticeAction(Language.Of("Show in folder"), () => Chrome.ShowInExplorer(path), Accented: true)]
    };
}
