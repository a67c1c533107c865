using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// Asks before the licence key is taken off this PC: recording stops here until a key is entered
/// again, and the key stays the owner's for another PC, so it can be copied first.
/// </summary>
public sealed class RemoveKeyCard : ModalCard
{
    /// <summary>True only when Remove was pressed.</summary>
    public bool Confirmed { get; private set; }

    /// <summary>What the card has to say beyond itself: the key copied, or not.</summary>
    public event Action<Notice>? Notice;

    public RemoveKeyCard(LicenseStatus license)
    {
        Width = 480;
        var cancel = Quiet(Language.Of("Cancel"), true);
        cancel.Click += (_, _) => Cancel();
        var remove = Primary(Language.Of("Remove key"), true);
        remove.Click += (_, _) => { Confirmed = true; Close(); };

        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(Palette.Prose(new TextBlock
        {
            Text = Language.Of("GARMEZA stops recording on this PC until a key is entered again. The key stays yours, to use on another PC."),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            LineHeight = 22,
        }, false));

        // The key itself, with a way to keep it before it leaves this PC.
        if (license.Key.Length > 0)
        {
            var copy = Quiet(Language.Of("Copy key"));
            copy.Click += async (_, _) => await CopyAsync(license.Key);
            body.Children.Add(new DockPanel
            {
                Children =
                {
                    Docked(copy),
                    new SelectableTextBlock { Text = license.Key, FontSize = 14, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis },
                },
            });
        }

        Build(Language.Of("Remove the key from this PC?"), body, cancel, null, cancel, remove);
    }

    private static Control Docked(Control control)
    {
        DockPanel.SetDock(control, Dock.Right);
        control.Margin = new Thickness(12, 0, 0, 0);
        return control;
    }

    private async System.Threading.Tasks.Task CopyAsync(string key)
    {
        try
        {
            if (TopLevel.GetTopLevel(this)?.Clipboard is not { } board) throw new InvalidOperationException();
            await board.SetTextAsync(key);
            Notice?.Invoke(new Notice { Title = Language.Of("Key copied"), Tone = NoticeTone.Done });
        }
        catch (Exception)
        {
            Notice?.Invoke(new Notice { Title = Language.Of("The key could not be copied."), Tone = NoticeTone.Problem });
        }
    }
}
