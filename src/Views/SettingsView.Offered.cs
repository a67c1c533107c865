using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.VisualTree;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public partial class SettingsView
{
    // The settings a page offers here: the Stream Deck ones only with a deck, its look and
    // editor page only where the deck's keys are, and the Steam screenshot row only where it applies
    private IEnumerable<SettingDescriptor> Offered(IEnumerable<SettingDescriptor> settings)
    {
        foreach (var setting in settings)
        {
            if (setting.Heading == "Stream Deck")
            {
                if (Deck == default) continue;
                if ((setting.Key == "deck_look" || setting.Key == "deck_editor_page") && !DeckKeysHere) continue;
            }
            if (!SteamScreenshotRowHere && setting.DottedKey == "service.save_on_steam_screenshot") continue;
            yield return setting;
        }
    }

    // While something is being asked the view takes no input; nested asks are counted
    private async Task<T> Asking<T>(Func<Task<T>> ask)
    {
        _asking++;
        // Only the outermost ask turns input off, and only its end turns input back on.
        if (_asking == 1) IsHitTestVisible = false;
        try { return await ask(); }
        finally
        {
            // Runs even when the ask throws, so input is never left blocked.
            if (--_asking == 0) IsHitTestVisible = true;
        }
    }

    // What the last update check found, then when it was made
    public IEnumerable<string> Updates
    {
        get
        {
            // With no version from the check, the app's own version is shown.
            var from = _updates.Version.Length > 0 ? _updates.Version : AppVersion.Current;
            switch (_updates.State)
            {
                case "available":
                    yield return string.Format(CultureInfo.CurrentCulture,
                        Language.Of("GARMEZA {0} is available. You have {1}."), _updates.Latest, from);
                    break;
                case "uptodate": yield return string.Format(CultureInfo.CurrentCulture, Language.Of("GARMEZA {0} is the latest version."), from); break;
                case "failed": yield return Language.Of("Could not check for updates."); break;
                case "checking":
                    yield return Language.Of("Checking for updates") + new string('.', _dots);
                    // While checking, no last-checked line follows.
                    yield break;
                default: yield return string.Format(CultureInfo.CurrentCulture, Language.Of("You have GARMEZA {0}. Nothing has been checked yet this session."), from); break;
            }
            // Zero means no check has ever been recorded.
            if (_updates.LastCheck > 0)
                 yield return string.Format(CultureInfo.CurrentCulture, Language.Of("Last checked {0}"), Language.Day(DateTimeOffset.FromUnixTimeSeconds(_updates.LastCheck).ToLocalTime().DateTime, true, false, true));
        }
    }
}
