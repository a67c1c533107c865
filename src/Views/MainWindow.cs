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

    /// <summary>
    /// Asks the service and hands back its reply. Unconnected, or when the link breaks on the way,
    /// the reply is a NotRunning error, so callers read one kind of answer.
    /// </summary>
    private async Task<GarmezaResponse> AskAsync(string verb, string? payload = null)
    {
        if (_connected)
        {
            try
            {
                return await _client.SendAsync(verb, payload);
            }
            // A request queued behind a reconnect that failed finds the client unconnected.
            catch (Exception e) when (e is IOException or InvalidOperationException)
            {
                ServiceGone();
            }
        }
        return new GarmezaResponse(false, "", "NotRunning", Language.Of("GARMEZA is not running."));
    }

    /// <summary>Sends a verb whose reply is only ok or not, and says a refusal.</summary>
    private async Task SendAsync(string verb)
    {
        GarmezaResponse r = await AskAsync(verb);
        if (!r.Ok && r.ErrorCode != "NotRunning")
        {
            Say(new Notice
            {
                Title = Language.Of(r.ErrorMessage),
                Tone = NoticeTone.Problem,
                Copyable = true,
            });
        }
    }

    /// <summary>Every change is saved 700 ms after the last one.</summary>
    private void ScheduleSave()
    {
        _save.Stop();
        _save.Start();
    }

    /// <summary>
    /// A setting changed from outside the settings page. A change still going on (a slider being
    /// dragged) waits for the debounced save; a finished one is saved at once.
    /// </summary>
    private async Task ApplySettingAsync(string key, string value, bool continuing)
    {
        _settings.Set(key, value);
        if (continuing) return;
        _save.Stop();
        await SaveAsync();
    }

    /// <summary>
    /// Sends what is pending of the settings, the game list and the games. What went through is
    /// taken as saved, and the file's new stamp as known, so the next poll does not read back our
    /// own write.
    /// </summary>
    private async Task SaveAsync()
    {
        if (!_settings.IsDirty && !_gameList.IsDirty) return;
        if (!_connected)
        {
            // The edits stay pending and are sent once connected again.
            Say(new Notice
            {
                Title = Language.Of("GARMEZA is not responding right now, so nothing can be saved. Try again in a moment."),
                Tone = NoticeTone.Problem,
                Key = "save",
            });
            return;
        }
        try
        {
            if (_settings.IsDirty)
            {
                var sent = _settings.Pending();
                GarmezaResponse r = await _client.SendAsync("SET_CONFIG", _settings.PendingPayload());
                if (!r.Ok)
                {
                    SaveRefused(r);
                    return;
                }
                _settingsWritten = SettingsStamp.AfterSave(_settingsWritten, r.Lines());
                _settings.Commit(sent);
            }
            if (_gameList.ListDirty)
            {
                var sent = _gameList.Snapshot();
                GarmezaResponse r = await _client.SendAsync("SET_GAMELIST", _gameList.Payload());
                if (!r.Ok)
                {
                    SaveRefused(r);
                    return;
                }
                _gameListWritten = SettingsStamp.AfterSave(_gameListWritten, r.Lines(), "gamelist");
                _gameList.Commit(sent);
            }
            // The games file is never written over when it could not be read.
            if (_gameList.Games.IsDirty && !_gamesUnread)
            {
                var sent = _gameList.Games.Snapshot();
                GarmezaResponse r = await _client.SendAsync("SET_GAMES", _gameList.Games.Payload());
                if (!r.Ok)
                {
                    SaveRefused(r);
                    return;
                }
                _gamesWritten = SettingsStamp.AfterSave(_gamesWritten, r.Lines(), "games");
                _gameList.Games.Commit(sent);
            }
        }
        catch (IOException)
        {
            ServiceGone();
        }
    }

    private void SaveRefused(GarmezaResponse r) => Say(new Notice
    {
        Title = Language.Of(r.ErrorMessage),
        Tone = NoticeTone.Problem,
        Key = "save",
        Copyable = true,
    });

    /// <summary>Reads the game list and the games' own settings from the service.</summary>
    private async Task ReloadGameListAsync()
    {
        if (!_connected)
        {
            return;
        }
        try
        {
            GarmezaResponse list = await _client.SendAsync("GET_GAMELIST");
            if (!list.Ok)
            {
                return;
            }
            GarmezaResponse games = await _client.SendAsync("GET_GAMES");
            _gameList.Load(list.Payload);
            _gamesUnread = !games.Ok;
            if (games.Ok)
            {
                _gameList.Games.Load(games.Payload);
            }
            _gameListLoaded = true;
        }
        catch (IOException)
        {
            ServiceGone();
        }
    }

    /// <summary>
    /// Reads the audio inputs and outputs. Read again (<paramref name="again"/>), it tells whether
    /// they differ from before; the first time, whether they were read.
    /// </summary>
    private async Task<bool> LoadAudioDevicesAsync(bool again)
    {
        if (!_connected)
        {
            return false;
        }
        try
        {
            IReadOnlyList<AudioInput> inputs = await ListAudioDevicesAsync("AUDIO_INPUTS");
            IReadOnlyList<AudioInput> outputs = await ListAudioDevicesAsync("AUDIO_OUTPUTS");
            if (inputs == null || outputs == null)
            {
                return false;
            }
            bool moved = !inputs.SequenceEqual(_audioDevices.Inputs) || !outputs.SequenceEqual(_audioDevices.Outputs);
            _audioDevices = _audioDevices with { Inputs = inputs, Outputs = outputs };
            return !again || moved;
        }
        catch (IOException)
        {
            ServiceGone();
            return false;
        }
    }

    /// <summary>The programs running now, for the list of apps whose sound is recorded.</summary>
    private async Task<IReadOnlyList<OpenProgram>> RunningAppsAsync()
    {
        List<OpenProgram> programs = new List<OpenProgram>();
        GarmezaResponse r = await AskAsync("RUNNING_APPS");
        if (!r.Ok)
        {
            return programs;
        }
        foreach (string line in r.Lines())
        {
            string[] parts = line.Split('\t');
            if (parts.Length >= 3 && parts[1].Length > 0)
            {
                programs.Add(new OpenProgram(parts[0], parts[1], parts[2]));
            }
        }
        return programs;
    }

    private async Task LoadLicenseStatusAsync()
    {
        GarmezaResponse r = await AskAsync("LICENSE_STATUS");
        if (!r.Ok)
        {
            return;
        }
        _license = LicenseStatus.Parse(r.Lines());
        _settingsView.ShowLicense(_license);
        ShowLicenseCard();
    }

    private async Task LoadUpdateStatusAsync()
    {
        GarmezaResponse r = await AskAsync("UPDATE_STATUS");
        if (!r.Ok)
        {
            return;
        }
        _updates = UpdateStatus.Parse(r.Lines());
        _settingsView.ShowUpdates(_updates);
    }

    /// <summary>
    /// Runs a licence verb and says how it went: a key that has ended (error code KeyEnded) is
    /// told apart when the caller has words for it. The licence is read again either way.
    /// </summary>
    private async Task LicenseActionAsync(string verb, string done, string failed, string? ended = null)
    {
        GarmezaResponse r = await AskAsync(verb);
        Say(r.Ok
            ? new Notice { Title = done, Tone = NoticeTone.Done, Key = "license" }
            : new Notice
            {
                Title = ended != null && r.ErrorCode == "KeyEnded" ? ended : failed,
                Detail = NoticeStack.Reason(r.ErrorMessage),
                Tone = NoticeTone.Problem,
                Key = "license",
                Copyable = true,
            });
        await LoadLicenseStatusAsync();
    }

    /// <summary>The profiles and presets the service has, for the Library management page.</summary>
    private async Task LoadLibraryAsync()
    {
        GarmezaResponse r = await AskAsync("LIBRARY");
        if (r.Ok)
        {
            _library = LibraryState.Parse(r.Lines());
        }
    }

    /// <summary>The encoder presets the service offers for each codec, for the video pages.</summary>
    private async Task LoadEncoderPresetsAsync()
    {
        GarmezaResponse r = await AskAsync("ENCODER_PRESETS");
        if (r.Ok) _presets = EncoderPreset.Parse(r.Lines());
    }

    /// <summary>The codecs this machine's encoder makes, and those it makes at ten bits, from
    /// <c>codec TAB bits</c> lines; the home's quick settings follow them.</summary>
    private async Task LoadCodecsAsync()
    {
        GarmezaResponse r = await AskAsync("CODECS");
        if (!r.Ok) return;
        var rows = r.Lines().Select(line => line.Split('\t')).ToList();
        _codecs = rows.Select(row => row[0]).ToList();
        _tenBitCodecs = rows.Where(row => row.Length > 1 && row[1] == "10").Select(row => row[0]).ToList();
        _homeView.Configure(_codecs, _tenBitCodecs, _hdrAvailable, _noEncoder);
    }

    /// <summary>How the desktop binds the hotkeys, as the service sees it; null when it does not say.</summary>
    private async Task ReadDesktopKeysAsync()
    {
        GarmezaResponse r = await AskAsync("DESKTOP_KEYS");
        if (r.Ok)
        {
            _settingsView.DesktopKeys = DesktopKeys.Parse(r.Payload);
        }
    }
}
