using System.Globalization;
using System.Text;

namespace Garmeza.Gui.Settings;

/// <summary>
/// The settings window's pending state — every edit a user has started but
/// not yet sent away. A card writes into, and reads from, this model and
/// nothing else: the loaded file changes only by being re-Load()ed from what
/// the service saved, so switching away mid-edit can never read a half-typed
/// value back as if it were already configured.
/// </summary>
public sealed class SettingsModel
{
    private IniDocument _document = IniDocument.Parse("");
    private readonly Dictionary<string, string> _pending = new(StringComparer.Ordinal);

    // What each delivered edit set, read in place of the loaded file until the
    // next Load().
    private readonly Dictionary<string, string> _applied = new(StringComparer.Ordinal);

    public event Action Changed;

    public bool IsDirty => _pending.Count > 0;

    public void Load(string iniText)
    {
        _document = IniDocument.Parse(iniText);
        _applied.Clear();
        // The copy lets entries be removed while iterating; an edit the reload now matches is no
        // longer pending.
        foreach (var (key, value) in new List<KeyValuePair<string, string>>(_pending))
        {
            if (value == _document.Value(key))
            {
                _pending.Remove(key);
            }
        }

        Changed?.Invoke();
    }

    public string Value(string dottedKey) => _pending.TryGetValue(dottedKey, out var pending) ? pending : SavedValue(dottedKey);

    /// <summary>
    /// What the service last said — the configuration in force, not what the
    /// panel currently holds.
    /// </summary>
    public string SavedValue(string dottedKey) => _applied.TryGetValue(dottedKey, out var saved) ? saved : _document.Value(dottedKey);

    /// <summary>
    /// The edits the service has not yet agreed to. A read, not a clearing: a
    /// save the service then refuses leaves the edit sitting here to be offered
    /// for another try. What moves it forwards is Commit(), told of the edits a
    /// PUT actually delivered.
    /// </summary>
    public IReadOnlyDictionary<string, string> Pending()
    {
        KeepTheClipInsideTheReplay();
        return new Dictionary<string, string>(_pending, StringComparer.Ordinal);
    }

    /// <summary>
    /// A replay shortened below the clip length would ask the service for a
    /// clip longer than it has, so the clip length is brought down to the
    /// replay's.
    /// </summary>
    private void KeepTheClipInsideTheReplay()
    {
        // Example: pending replay 30 with clip 60 sets clip to 30. A replay of zero or less, or a
        // value that is not an integer, leaves the clip alone.
        if (_pending.TryGetValue("replay.duration_seconds", out var pending)
            && int.TryParse(pending, NumberStyles.Integer, CultureInfo.InvariantCulture, out var replay) && replay > 0
            && int.TryParse(Value("service.save_seconds"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var clip) && clip > replay)
        {
            Set("service.save_seconds", pending);
        }
    }

    public void Commit(IReadOnlyDictionary<string, string> sent)
    {
        // SavedValue is read before _applied is updated, so it still holds the value from before
        // this send.
        foreach (var (key, value) in sent)
        {
            var saved = SavedValue(key);
            _applied[key] = value;
            // A key sent without a pending edit becomes pending at its old saved value, which
            // keeps it different from what the service now holds.
            if (!_pending.TryGetValue(key, out var pending))
            {
                _pending[key] = saved;
            }
            else if (pending == value)
            {
                _pending.Remove(key);
            }
        }

        Changed?.Invoke();
    }

    public void Set(string dottedKey, string value)
    {
        // Setting a value back to the saved one drops the edit rather than keeping a pending entry
        // that matches.
        if (value == SavedValue(dottedKey))
        {
            if (_pending.Remove(dottedKey))
            {
                Changed?.Invoke();
            }

            return;
        }

        // A repeat of the same value raises no Changed.
        if (_pending.TryGetValue(dottedKey, out var pending) && pending == value)
        {
            return;
        }

        _pending[dottedKey] = value;
        Changed?.Invoke();
    }

    /// <summary>Drops every pending edit back to what was last loaded.</summary>
    public void Revert()
    {
        if (_pending.Count == 0)
        {
            return;
        }

        _pending.Clear();
        Changed?.Invoke();
    }

    /// <summary>
    /// The whole pending state as one payload. bitrate_auto is the record that
    /// the chosen rate is a hardware ceiling and not one chosen by hand, so it
    /// rides along whenever a rate does.
    /// </summary>
    public string PendingPayload()
    {
        KeepTheClipInsideTheReplay();
        var text = new StringBuilder();
        foreach (var (key, value) in _pending)
        {
            text.Append(key).Append('=').Append(value).Append('\n');
        }

        foreach (var prefix in new[] { "video", "recording" })
        {
            // bitrate_auto is added only when a rate is pending and it has a non-empty value, and
            // only when it is not pending itself, so it is never written twice.
            if (_pending.ContainsKey(prefix + ".bitrate_kbps") && !_pending.ContainsKey(prefix + ".bitrate_auto")
                && Value(prefix + ".bitrate_auto") is { Length: > 0 })
            {
                text.Append(prefix).Append(".bitrate_auto=").Append(Value(prefix + ".bitrate_auto")).Append('\n');
            }
        }

        return text.ToString();
    }
}
