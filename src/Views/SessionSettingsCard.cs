using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Garmeza.Gui.Settings;
using Avalonia.Media;

namespace Garmeza.Gui.Views;

/// <summary>Settings offered when a game is recorded or a replay is started with custom settings. The rows start
/// from the saved settings, and anything changed here lasts for this run only.</summary>
public sealed class SessionSettingsCard : ModalCard
{
	SettingsModel defaults;
	AudioDevices devices;
	IReadOnlyList<string> presets;
	Func<string, Task<IReadOnlyList<KeyValuePair<string, string>>>>? readPreset;

	bool forRecording;
	/// <summary>What this machine's encoders allow, which narrows what the rows offer.</summary>
	EncoderLimits limits;
	/// <summary>What this run changes, by dotted key; set when Run is pressed.</summary>
	public IReadOnlyDictionary<string, string> Result { get; private set; }
	/// <summary>The name of the preset last loaded into this card. Empty when none has been loaded.</summary>
	public string LoadedPreset { get; private set; } = "";

	/// <summary>What this run has changed, by dotted key, against what each row would have anyway. Kept unless
	/// "everything back to default" clears it.</summary>
	readonly Dictionary<string, string> overrides = new(StringComparer.Ordinal);

	readonly DockPanel body = new();
	/// <summary>Every row built, so what each may offer can be narrowed again when a value changes.</summary>
	readonly List<(SettingDescriptor Setting, Control Row)> built = [];

	public SessionSettingsCard(SettingsModel defaults, bool forRecording,
		AudioDevices? devices = null, IReadOnlyList<string>? presets = null,
		Func<string, Task<IReadOnlyList<KeyValuePair<string, string>>>>? readPreset = null,
		EncoderLimits? limits = null)
	{
		SettingRow.KeepColumn(this);
		this.defaults = defaults;
		this.limits = limits!;
		this.devices = devices ?? AudioDevices.None;
		this.presets = presets ?? [];
		this.readPreset = readPreset;
		Width = 620;
		// As tall as what it holds, up to where the window is full.
		FitToContent(320);

		var restore = new Button { Content = Language.Of("Restore everything to default settings") };
		restore.Click += delegate
		{
			// With nothing overridden the rows already show the defaults, so a rebuild would only
			// lose focus and scroll position.
			if (overrides.Count == 0)
				return;
			overrides.Clear();
			Rebuild();
		};
		var cancel = Quiet(Language.Of("Cancel"), true);
		cancel.Click += delegate { Cancel(); };
		var run = Primary(Language.Of("Run"), true);
		run.Click += delegate
		{
			// The live dictionary is handed over, not a copy, so Result holds exactly the
			// overrides as they stood when Run was pressed.
			Result = overrides;
			Close();
		};
		// Set before the first Rebuild, since Following, Inherited and the tab filter all read it.
		this.forRecording = forRecording;
		Rebuild();
		Build(Language.Of(forRecording ? "Record with custom settings" : "Start replay with custom settings"), body, null, restore, [cancel, run]);
	}

	/// <summary>Recording's "Use video settings" carries over to this run; starting a replay has no such row.</summary>
	bool Following => forRecording && defaults.Value("recording.use_video_settings") != "false";

	/// <summary>What a row holds now: its override when there is one, else what it inherits.</summary>
	string Effective(string dottedKey) => overrides.TryGetValue(dottedKey, out string? own) ? own : Inherited(dottedKey);

	/// <summary>What a row shows when nothing here changed it; recording follows the video section while "Use video
	/// settings" is on.</summary>
	string Inherited(string dottedKey) =>
		Following && dottedKey.StartsWith("recording.", StringComparison.Ordinal)
			? defaults.Value("video." + dottedKey["recording.".Length..])
			: defaults.Value(dottedKey);

	/// <summary>Narrows what each row may offer, given the values all rows hold now.</summary>
	void Restrict()
	{
		foreach (var (setting, row) in built)
			SettingRow.Restrict(setting, row, Effective, limits);
	}

	void Rebuild()
	{
		// Rows are made anew from the overrides rather than updated, so a preset or a restore
		// shows in every row at once.
		body.Children.Clear();
		built.Clear();
		// Above the tabs, since a preset fills rows in all of them.
		if (Loader() is { } loader)
		{
			DockPanel.SetDock(loader, Dock.Top);
			body.Children.Add(loader);
		}
		// Recording hides the replay tabs and a replay hides the recording video tab; video
		// presets and "Use video settings" never get a row, because the run neither picks a preset
		// that way nor switches what recording follows.
		body.Children.Add(SettingRow.Tabbed(BuildRow,
			top => forRecording ? top is not ("Replay" or "Replay video") : top != "Recording video",
			setting => setting.Kind == SettingKind.VideoPreset || setting.DottedKey == "recording.use_video_settings",
			null));
		// After, so every row is there to be narrowed.
		Restrict();
	}

	Control? Loader()
	{
		// Without presets or a way to read one, the loader would offer nothing, so no row is
		// added.
		if (presets.Count == 0 || readPreset is null)
			return null;
		var combo = new ComboBox
		{
			ItemsSource = presets.ToList(), PlaceholderText = Language.Of("Choose a preset"), Width = 150,
			SelectedIndex = presets.ToList().IndexOf(LoadedPreset)
		};
		combo.SelectionChanged += async delegate
		{
			// Index -1 comes when the selection is cleared; the upper check guards against a stale
			// index.
			if (combo.SelectedIndex < 0 || combo.SelectedIndex >= presets.Count)
				return;
			string name = presets[combo.SelectedIndex];
			string section = forRecording ? "recording." : "video.";
			// Loaded values are merged into the existing overrides, so keys the preset lacks keep
			// whatever this run had already changed.
			foreach (var (key, value) in await readPreset(name))
			{
				// A preset's keys are relative to the section this run uses; only per-game settings are taken.
				string intended = section + key;
				if (SettingCatalog.PerGameSettings.Any(one => one.DottedKey == intended))
					overrides[intended] = value;
			}
			LoadedPreset = name;
			// Rebuilt after the await, so the rows, the combo's selection and the rollbacks all
			// pick up the preset.
			Rebuild();
		};
		return SettingRow.Lead(Language.Of("Start from a preset"),
			Language.Of("Fills the rows below in. Change any of them afterwards; this run does not follow the preset."), combo);
	}

	Control BuildRow(SettingDescriptor setting)
	{
		string key = setting.DottedKey;
		// Taken once when the row is built; later changes to other rows do not move what this row
		// compares against or rolls back to.
		string inherited = Inherited(key);
		string current = overrides.TryGetValue(key, out string? own) ? own : inherited;
		var label = new TextBlock { Text = setting.Name, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
		// The rollback appears only when the value differs, and puts back what the row inherits.
		(Panel rollbackHost, Button rollback) = SettingRow.Rollback();
		// Assigned before use: the rollback handler below reads it, and it is only wired after
		// BuildEditor returns.
		Control editor = null!;
		editor = BuildEditor(setting, current, value =>
		{
			// Not stored when it is what the row would be anyway.
			if (string.Equals(value, inherited, StringComparison.OrdinalIgnoreCase))
			{
				overrides.Remove(key);
				rollback.IsVisible = false;
			}
			else
			{
				overrides[key] = value;
				rollback.IsVisible = true;
			}
			// One row's value can narrow what the others offer, so every row is narrowed again
			// after each change.
			Restrict();
		});
		// The rollback shows exactly when an override exists, which a loaded preset can create
		// before the row is first built.
		rollback.IsVisible = overrides.ContainsKey(key);
		SettingRow.Name(editor, setting.Name, setting.Description.Length > 0 ? setting.Explains : "");
		// Writing the inherited value into the editor is expected to raise its change callback,
		// which then removes the override.
		rollback.Click += delegate { SettingRow.Write(setting, editor, inherited); };
		var row = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
			Margin = SettingRow.RowMargin
		};
		Control named = SettingRow.Named(label);
		Grid.SetColumn(named, 0);
		row.Children.Add(named);
		Grid.SetColumn(rollbackHost, 1);
		row.Children.Add(rollbackHost);
		Grid.SetColumn(editor, 2);
		row.Children.Add(editor);
		built.Add((setting, row));
		return row;
	}

	/// <summary>The control that edits one setting, by its kind.</summary>
	Control BuildEditor(SettingDescriptor setting, string current, Action<string> changed)
	{
		switch (setting.Kind)
		{
			case SettingKind.AudioInput:
			case SettingKind.AudioOutput:
			case SettingKind.Webcam:
				return SettingRow.AudioDevice(devices.For(setting.Kind), current, changed,
					setting.Kind == SettingKind.AudioOutput, setting.Kind == SettingKind.Webcam);
			case SettingKind.AudioApps:
				return SettingRow.AppList(current, changed);
			case SettingKind.Boolean:
				return SettingRow.Switch(current, changed);
			case SettingKind.Volume:
				return SettingRow.Volume(current, changed);
			case SettingKind.Choice:
				var choices = setting.Choices;
				var combo = new ComboBox { ItemsSource = SettingRow.ChoiceItems(setting, current, limits), Width = 150 };
				// Matched against the full Choices list, so indices here follow setting.Choices;
				// when no choice matches, nothing is selected.
				for (int index = 0; index < choices.Count; index++)
					if (string.Equals(choices[index].Value, current, StringComparison.OrdinalIgnoreCase))
					{
						combo.SelectedIndex = index;
						break;
					}
				combo.SelectionChanged += delegate
				{
					// A cleared selection gives -1 and is not passed on as a value.
					if (combo.SelectedIndex >= 0)
						changed(choices[combo.SelectedIndex].Value);
				};
				return combo;
			default:
				return SettingRow.Number(setting, current, changed);
		}
	}
}
