using Avalonia.Controls;
using Avalonia.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// Asked when a kind of file is given a new folder: whether the Library keeps showing what is in
/// the old one, or leaves it behind. The files themselves stay where they are either way.
/// </summary>
public sealed class OldFolderCard : ModalCard
{
    public enum Choice { Leave, Keep, Cancel }

    /// <summary>Stays Cancel unless a button sets it, so closing the card any other way cancels the change.</summary>
    public Choice Result { get; private set; } = Choice.Cancel;

    public OldFolderCard(FileKind kind, string was, string now)
    {
        Width = 480;
        var cancel = Quiet(Language.Of("Cancel"), cancel: true);
        cancel.Click += (_, _) => Cancel();
        var leave = Quiet(Language.Of("Leave them"));
        leave.Click += (_, _) => { Result = Choice.Leave; Close(); };
        var keep = Primary(Language.Of("Keep showing"), cancel: true);
        keep.Click += (_, _) => { Result = Choice.Keep; Close(); };

        // The old folder is named, so it is clear which files stay behind.
        var body = new TextBlock
        {
            Text = (was.Length > 0 ? was : FileKinds.DefaultFolder(kind)) + "\n" + Language.Of("Changing the folder doesn't move them."),
            TextWrapping = TextWrapping.Wrap,
            Opacity = .85,
        };
        Build(Language.Of("Keep showing the old folder in the Library?"), body, keep, null, cancel, leave, keep);
    }
}
