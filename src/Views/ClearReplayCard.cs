/*
 * Asks the user to confirm a change while the replay still holds seconds recorded under the old
 * setting. The constructor wires three buttons so each either sets Result and closes or cancels,
 * builds the body sentence around the duration from Length, and hands the pieces to Build.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// The card for when switching what "Save the last" means while the replay holds
/// seconds from the old setting.
public sealed class ClearReplayCard : ModalCard
{
    public enum Choice { Cancel, SaveFirst, Change }

    /// <summary>
    /// Stays Cancel unless the save-first or change button overwrites it.
    /// </summary>
    public Choice Result { get; private set; } = Choice.Cancel;

    public ClearReplayCard(double heldSeconds, string name = "")
    {
        Width = 460;
        var quiet = Quiet(Language.Of("Cancel"), cancel: true);
        quiet.Click += (_, _) => Cancel();
        var saveFirst = Quiet(Language.Of("Save and change"));
        saveFirst.Click += (_, _) => { Result = Choice.SaveFirst; Close(); };
        var change = Primary(Language.Of("Change"), cancel: true);
        change.Click += (_, _) => { Result = Choice.Change; Close(); };

        // A non-breaking space keeps a duration such as "2 min" from wrapping across lines.
        var held = Length(heldSeconds).Replace(' ', '\u00A0');
        // An empty name selects the sentence without a replay name.
        var text = name.Length > 0
            ? string.Format(Language.Numbers,
                Language.Of("Your {0} replay holds the last {1}. Save it first to keep it."), name, held)
            : string.Format(Language.Numbers,
                Language.Of("Your replay holds the last {0}. Save it first to keep it."), held);
        var body = new TextBlock
        {
            Name = "Held",
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            Opacity = .85,
        };
        // The button's own name stays the short utterance; the consequence
        // is read when the user lands on it, not glued into the label.
        AutomationProperties.SetHelpText(saveFirst, text);
        Build(Language.Of("Changing this clears your replay."), body, saveFirst, null, quiet, saveFirst, change);
    }

    public static string Length(double seconds)
    {
        var formatNumber = Language.Numbers;
        // Seconds are rounded first, so 125.4 becomes 125 and formats as "2 min 5s", while 59.6
        // becomes 60 and formats as "1 min".
        var whole = (int)System.Math.Round(seconds);
        if (whole < 60) return string.Format(formatNumber, Language.Of("{0}s"), whole.ToString(formatNumber));
        return whole % 60 == 0
            ? string.Format(formatNumber, Language.Of("{0} min"), (whole / 60).ToString(formatNumber))
            : string.Format(formatNumber, Language.Of("{0} min {1}s"), whole / 60, (whole % 60).ToString(formatNumber));
    }
}
