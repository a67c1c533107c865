using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// One silent line at the Home's foot: what the engine is doing this minute. Seeded once the page is
/// drawn, then kept by the engine's own rings — the same signal the tray wears.
/// </summary>
public sealed class HomeStatus : StackPanel
{
    private readonly TextBlock _word;
    private readonly TextBlock _name;
    /// <summary>
    /// Starts as a key Show never builds, so the first running update always draws, even after
    /// being hidden.
    /// </summary>
    private string _shown = "\0";

    public HomeStatus()
    {
        Orientation = Orientation.Horizontal;
        Spacing = 8;
        Margin = new Thickness(0, 2, 0, 4);
        IsVisible = false;
        _word = new TextBlock { FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center };
        _name = new TextBlock
        {
            FontSize = 13.5,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 360,
        };
        Children.Add(_word);
        Children.Add(_name);
    }

    /// <summary>What the engine is doing right now; hidden off, and when it has no word to itself.</summary>
    public void Show(EngineStats? stats)
    {
        if (stats is not { Running: true })
        {
            IsVisible = false;
            // Clearing the key after hiding makes the next running update draw again, even if the
            // words are the same.
            _shown = "";
            return;
        }
        var (word, weight) = StatusLine.Word(stats);
        var name = stats.NoTarget ? "" : StatusLine.NameOf(stats);
        // The key holds the language and theme too, so a change to either redraws the line with
        // the same words.
        var shown = word + "|" + name + "|" + Language.Wording + "|" + Application.Current?.ActualThemeVariant;
        if (shown == _shown) return;
        _shown = shown;
        IsVisible = true;
        Palette.Word(_word, word, weight);
        _name.Foreground = Palette.TextSecondary;
        _name.Text = "·  " + name;
        // With no target, only the engine's word shows and the dot separator is hidden along with
        // the name.
        _name.IsVisible = name.Length > 0;
    }
}

/// <summary>The engine's state in words, as the rail's target button says it.</summary>
public static class StatusLine
{
    /// <summary>The state word and its colour; the accent where the rail gives none.</summary>
    public static (string Word, IBrush Colour) Word(EngineStats stats)
    {
        var (word, colour) = RailTarget.State(stats);
        return (word, colour ?? Palette.Accent);
    }

    /// <summary>What is being recorded, named as the rail names it: the program's known name, else the
    /// target's name, else its description.</summary>
    public static string NameOf(EngineStats stats) =>
        ProgramNames.Known(stats.TargetPath) is { Length: > 0 } named ? named
        : stats.TargetName.Length > 0 ? stats.TargetName
        : stats.TargetDescription;
}
