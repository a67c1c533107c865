using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Sends the given verb and parses tab-separated "id&lt;TAB&gt;description" lines. Returns null
    /// (not an empty list) when the service answers not-ok, so callers can tell failure from no
    /// devices.
    /// </summary>
    private async Task<IReadOnlyList<AudioInput>> ListAudioDevicesAsync(string verb)
	{
		GarmezaResponse r = await _client.SendAsync(verb);
		if (!r.Ok)
		{
			return null;
		}
		List<AudioInput> list = new List<AudioInput>();
		foreach (string line in r.Lines())
		{
			int tab = line.IndexOf('\t');
			// Lines without a tab are skipped rather than treated as an id with no description.
			if (tab < 0)
			{
				continue;
			}
			string id = line.Substring(0, tab);
			string desc = line.Substring(tab + 1);
			if (id == "default")
			{
				// The "default" entry is moved to the front with an empty id, and its description
				// is kept only as a parenthesised note.
				list.Insert(0, new AudioInput("", Language.Of("Windows Default"), "(" + desc + ")"));
			}
			else
			{
				list.Add(new AudioInput(id, desc, ""));
			}
		}
		return list;
	}

    private async Task<IReadOnlyList<InstalledGame>> RunInstalledAppsAsync()
	{
		List<InstalledGame> apps = new List<InstalledGame>();
		if (_connected)
		{
			try
			{
				GarmezaResponse response = await _client.SendAsync("INSTALLED_APPS");
				if (!response.Ok)
				{
					return apps;
				}
				foreach (string line in response.Lines())
				{
					string[] parts = line.Split('\t');
					// Needs both an id and a name. An optional third field of "1" marks a store
					// app.
					if (parts.Length >= 2 && parts[0].Length > 0 && parts[1].Length > 0)
					{
						bool uwp = parts.Length > 2 && parts[2] == "1";
						apps.Add(new InstalledGame(parts[0], parts[1], uwp ? "Microsoft Store" : "", ""));
					}
				}
			}
			catch (IOException)
			{
				// A broken link ends the listing, and whatever was read so far is still sorted and
				// returned.
				ServiceGone();
			}
		}
		return apps.OrderBy<InstalledGame, string>((InstalledGame app) => app.Name, (IComparer<string>)StringComparer.CurrentCultureIgnoreCase).ToList();
	}

    private async Task BindHotkeysAsync()
	{
		// Returns at once while an earlier wait is already running, so only one polling loop
		// exists.
		if (HotkeysWaiting)
		{
			return;
		}
		await ReadDesktopKeysAsync();
		DateTime stop = DateTime.UtcNow + TimeSpan.FromMinutes(2.0);
		while (_connected && DateTime.UtcNow < stop)
		{
			await ReadDesktopKeysAsync();
			_welcome?.ShowDesktopKeys(_settingsView.DesktopKeys);
			// Polls every 500 ms while the state is "later" or "waiting". A null state also ends
			// the wait.
			if (_settingsView.DesktopKeys?.Way != "later" && _settingsView.DesktopKeys?.Way != "waiting")
			{
				break;
			}
			await Task.Delay(500);
		}
		if (SettingsShown is SettingCategory category)
		{
			_settingsView.Show(category, _settings, _audioDevices, _presets, _hdrAvailable, _tenBitCodecs, _library, null, _target, _codecs, null, _displays);
		}
	}

    private async Task LoadSettingsAsync()
	{
		if (!_connected)
		{
			return;
		}
		try
		{
			GarmezaResponse r = await _client.SendAsync("GET_CONFIG");
			if (!r.Ok)
			{
				return;
			}
			// Window settings are applied only on the first successful load. Later loads reapply
			// the picture values instead.
			bool firstLoad = !_settingsLoaded;
			_settings.Load(r.Payload);
			_settingsLoaded = true;
			global::Garmeza.Gui.Views.EditorView.LetOldGamePlacesGo(_settings);
			if (firstLoad)
			{
				await ApplyWindowSettingsAsync();
			}
			else
			{
				ApplyPictureOriginals();
			}
			// Resetting to MinValue marks the drive measurements as stale.
			_drivesMeasured = DateTime.MinValue;
			SettingCategory categorySoFar = SettingsShown;
			if (categorySoFar != null)
			{
				_settingsView.Show(categorySoFar, _settings, _audioDevices, _presets, _hdrAvailable, _tenBitCodecs, _library, null, _target, _codecs, null, _displays);
			}
		}
		catch (IOException)
		{
			ServiceGone();
		}
	}
}
