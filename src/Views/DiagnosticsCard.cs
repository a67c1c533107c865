/*
 * Modal card offering to copy diagnostics to the clipboard or save a support file, leaving the
 * button pressed in Result for the caller to read after the card closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed class DiagnosticsCard : ModalCard
{
	public enum Choice { None, Copy, Save }
	public Choice Result { get; private set; } = Choice.None;

	public DiagnosticsCard()
	{
		Width = 460;
		var close = Quiet(Language.Of("Close"), true);
		// Close goes through Cancel without setting Result, so it stays None.
		close.Click += (_, _) => Cancel();
		var save = Quiet(Language.Of("Save support file"));
		save.Click += (_, _) =>
		{
			Result = Choice.Save;
			Close();
		};
		var copy = Primary(Language.Of("Copy to clipboard"), true);
		copy.Click += (_, _) =>
		{
			Result = Choice.Copy;
			Close();
		};
		var what = new TextBlock { Text = Language.Of("Copy a few lines about this PC to paste into a message, or save a file with the log and crash reports to attach to an email to support@garmeza.download."), TextWrapping = TextWrapping.Wrap, Opacity = 0.85 };
		Build(Language.Of("Diagnostics"), what, copy, null, [close, save, copy]);
	}
}
