/*
 * Shows a summary of a list value and lets the user edit it in an AudioAppsCard modal. The click
 * opens the card and writes its result back through Value. Value comes from the optional read
 * delegate when one is given, otherwise from the stored field. A differing assignment raises
 * Changed and refreshes the text and tooltip. While in the visual tree, the button also refreshes
 * whenever AudioApps reports newly learnt names.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>A Windows-11 ComboBox: tall field, 32px, with the names behind its codes.</summary>
public sealed class AppListButton : Button
{
	private readonly TextBlock _summary;
	/// <summary>
	/// When present, its result replaces _value on every read, so the stored field only shows
	/// without it.
	/// </summary>
	private readonly Func<string>? _read;
	private string _value;

	public event Action<string>? Changed;

	protected override Type StyleKeyOverride => typeof(Button);

	public AppListButton(string value, Func<string>? read = null)
	{
		_summary = new TextBlock { TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
		_value = value;
		_read = read;
		MinHeight = 32;
		HorizontalAlignment = HorizontalAlignment.Right;
		HorizontalContentAlignment = HorizontalAlignment.Stretch;
		VerticalContentAlignment = VerticalAlignment.Center;
		this.Bind(BackgroundProperty, this.GetResourceObservable("ComboBoxBackground"));
		this.Bind(BorderBrushProperty, this.GetResourceObservable("ComboBoxBorderBrush"));
		BorderThickness = new Thickness(1);
		Padding = new Thickness(12, 6, 10, 6);

		var caret = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Foreground = Palette.TextSecondary };
		Icons.Dress(caret, "\uE48E", 11);

		var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
		row.Children.Add(_summary);
		Grid.SetColumn(caret, 1);
		caret.Margin = new Thickness(12, 0, 0, 0);
		row.Children.Add(caret);
		Content = row;
		Refresh();

		Click += async (_, _) => await OpenAsync();

		// A name learnt on screen arrives while the card is open: show it.
		AttachedToVisualTree += (_, _) => AudioApps.NamesLearnt += Refresh;
		// Each attach adds one handler and each detach removes it, so a button off screen stops
		// refreshing.
		DetachedFromVisualTree += (_, _) => AudioApps.NamesLearnt -= Refresh;
	}

	public string Value
	{
		get => _read?.Invoke() ?? _value;
		set
		{
			// Compares against the current read, so Changed fires only for a real difference.
			if (value == Value) return;
			_value = value;
			Changed?.Invoke(value);
			Refresh();
		}
	}

	public void Refresh()
	{
		var value = Value;
		_summary.Text = AudioApps.Summary(value);
		ToolTip.SetTip(this, _summary.Text);
		// An app known only by its code is named in the background.
		var codes = AudioApps.Parse(value);
		if (codes.Any(entry => !AudioApps.IsNamed(entry)))
			AudioAppsCard.NameAsync(codes);
	}

	private async Task OpenAsync()
	{
		var card = new AudioAppsCard(Value);
		var layer = ModalLayer.For(this);
		// Without a modal layer for this button, the card is hosted in its window instead.
		if (layer is not null) await layer.ShowAsync(card);
		else await ModalLayer.HostAsync(card, TopLevel.GetTopLevel(this) as Window);
		// Goes through the setter, so an unchanged result raises no Changed.
		Value = card.Value;               // one notice per closed card
	}
}
