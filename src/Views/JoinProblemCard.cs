/*
 * Builds a fixed-width modal that explains why clips can't be joined: the reason, optional dimmed
 * help, and optional selectable detail. Without a store page it offers only a Close button; with
 * one, a button tries to open that page through the shell, closing the card on success and showing
 * a hidden error line on failure.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>What cannot be joined, why, and what would make it possible.</summary>
public sealed class JoinProblemCard : ModalCard
{
internal static Func<string, bool> OpenStore { get; } = page =>
{
try
{
// Success means Start did not throw; the process handle is disposed right away.
using (System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(page) { UseShellExecute = true }))

return true;
}
catch (Exception)
{
// Any exception becomes false, which makes the caller show the failure line.
return false;
}
};

/// <summary>A line of card prose, dimmed on request.</summary>
private static TextBlock Prose(string text, double top = 0, bool dim = false)
{
var t = new TextBlock() { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 14, LineHeight = 22d };
t.Margin = new Thickness(0, top, 0, 0);

return Palette.Prose(t, dim);
}

public JoinProblemCard(string reason, string help, string detail, string? store = null, string? title = null)
{
var theTitle = title ?? Language.Of("These clips can't be edited together");

Width = 520;

var body = new StackPanel();

body.Children.Add(Prose(reason));

if (!string.IsNullOrEmpty(help)) body.Children.Add(Prose(help, 10, dim: true));

// copyable detail
if (!string.IsNullOrEmpty(detail))
{
var detailText = new SelectableTextBlock
{
Text = detail, TextWrapping = TextWrapping.Wrap, FontSize = 12,
Foreground = Palette.TextTertiary
};
detailText.Margin = new Thickness(0, 12, 0, 0);
body.Children.Add(detailText);
}

if (store == null)
{
var ok = ModalCard.Primary(Language.Of("Close"));

ok.IsCancel = true;
ok.Click += (_, _) => Close();

Build(theTitle, body, ok, null, [ok]);

return;
}

// if the page won't come up, say that instead of letting the modal sit there
var failed = Prose(Language.Of("The Store could not be opened."), 12);

// Stays hidden until an open attempt fails.
failed.IsVisible = false;
body.Children.Add(failed);

var get = ModalCard.Primary(Language.Of("Get the extension"));

get.Click += (_, _) =>
{
// On failure the card stays open so the user can retry or close.
if (OpenStore(store))
Close();

else
failed.IsVisible = true;
};

var quiet = ModalCard.Quiet(Language.Of("Close"));

quiet.Click += (_, _) => Close();

Build(theTitle, body, get, null, [quiet, get]);
}
}
