using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Settings;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garmeza.Gui.Views;

/// <summary>What the window can do, asked of it in one place.</summary>
public sealed record NoticeHands(
    Action<string> Play,
    Action<string> Reveal,
    Action<string> ShowInFolder,
    Action<string> OpenFile,
    Action<FileKind> OpenLibrary,
    Action<FileKind> OpenFolder,
    Action UpdateNow,
    Action ShowUpdates,
    Action? ShowLicense = null,
    Action? ShowExport = null,
    /// <summary>Go to a page of the window.</summary>
    Action<string>? ShowPage = null,
    /// <summary>Open a page of Windows' own settings.</summary>
    Action<string>? OpenWindowsSettings = null,
    /// <summary>Hand the program a file to edit. Null where there is none.</summary>
    Action<string>? Edit = null,
    /// <summary>Restart a Steam that is running.</summary>
    Action? RestartSteam = null,
    /// <summary>Start a Steam that is not running.</summary>
    Action? StartSteam = null,
    /// <summary>Put that program on the list that is never recorded.</summary>
    Action<string>? DontRecord = null,
    /// <summary>Ask for the screen again.</summary>
    Action? ChooseScreen = null,
    /// <summary>Turn the KDE popups off: for everything (true), or only for GARMEZA (false).</summary>
    Action<bool>? ShowKdePopups = null);

/// <summary>Turns a service notice into one to show, and shows it.</summary>
public static class ServiceNotices
{
    /// <summary>Put a notice the service reported on the stack, and clear one it settled.
    ///
    /// A notice of the kind "settled" clears the notice with its key. A standing notice with a key
    /// first forgets the one that had the same key.</summary>
    public static void Take(NoticeStack stack, ServiceNotice record, NoticeHands hands, bool updatesOnScreen)
    {
        ArgumentNullException.ThrowIfNull(stack);
        ArgumentNullException.ThrowIfNull(record);

        if (record.Kind == "settled")
        {
            // A "settled" record with an empty key clears nothing; it is still never shown.
            if (record.Key.Length > 0) stack.Clear(record.Key);
            return;
        }

        var notice = ToNotice(record, hands, updatesOnScreen);
        if (notice is null) return;
        // Only a standing notice drops the one with its key before showing; a passing notice is
        // shown without forgetting anything first.
        if (notice.Standing && notice.Key is { } key) stack.Forget(key);
        stack.Show(notice);
    }

    /// <summary>What the service chose to say, with the buttons and the click answers live against it.
    ///
    /// The words are the service's. The tone, the keying and the buttons are decided here.</summary>
    public static Notice? ToNotice(ServiceNotice record, NoticeHands hands, bool updatesOnScreen)
    {
        // A license stop is never shown here, and neither is a notice with no title, whatever its
        // kind.
        if (record.Kind == "license_stop" || record.Title.Length == 0) return null;

        // Asking "what changed" while the list of changes is already on screen is asking for the
        // page that is showing.
        var holder = record.Kind is "update_available" or "updated";
        // Both update kinds are dropped while the updates are on screen, including an update whose
        // button would install it.
        if (holder && updatesOnScreen) return null;

        var path = record.Path;
        var actions = new List<NoticeAction>();

        // A keepsake names its file, and a person can want that file: open it, and show it where it is.
        if (record.Kind is "replay_saved" or "recording" or "screenshot"
            && path.Length > 0)
        {
            actions.Add(new NoticeAction(Language.Of("Open"), () => hands.Play(path)));
            actions.Add(new NoticeAction(Language.Of("Show in Library"), () => hands.Reveal(path)));
        }
        if (record.Kind == "export_done" && path.Length > 0)
        {
            actions.Add(new NoticeAction(Language.Of("Open"), () => hands.Play(path)));
            actions.Add(new NoticeAction(Language.Of("Show in folder"), () => hands.ShowInFolder(path), Accented: false));
        }
        if (record.Kind == "export_failed" && hands.ShowExport is { } export)
        {
            actions.Add(new NoticeAction(Language.Of("Show"), export));
        }

        // Where it went because the library moved is where it was saved — the notice names it,
        // and a person is looking for it by that name a few seconds later.
        if (record.Key?.StartsWith("saved_elsewhere", StringComparison.Ordinal) is true
            && path.Length > 0)
        {
            actions.Add(new NoticeAction(Language.Of("Show in Library"), () => hands.Reveal(path)));
        }

        if (record.Kind == "update_available")
        {
            if (record.Update == "available")
            {
                actions.Add(new NoticeAction(Language.Of("Download and install"), hands.UpdateNow, Accented: false));
            }
            else if (record.Update == "downloaded")
            {
                actions.Add(new NoticeAction(Language.Of("Install now"), hands.UpdateNow, Accented: false));
            }
        }
        if (holder) actions.Add(new NoticeAction(Language.Of("What changed"), hands.ShowUpdates));
        if (record.Kind == "trial_ending" && hands.ShowLicense is { } license)
        {
            actions.Add(new NoticeAction(Language.Of("License"), license));
        }

        // The answer to a problem takes you where the switch is.
        if (record.Fix == "dont_record" && record.Program.Length > 0 && hands.DontRecord is { } dontRecord)
        {
            // The program is copied out so the button keeps the name this record gave it.
            var program = record.Program;
            actions.Add(new NoticeAction(Language.Of("Exclude"), () => dontRecord(program), Accented: false));
        }
        else if (record.Fix == "kde_popups" && hands.ShowKdePopups is { } show)
        {
            actions.Add(new NoticeAction(Language.Of("Turn it off"), () => show(true), Accented: false));
            actions.Add(new NoticeAction(
                Language.Of("Only turn it off for GARMEZA"), () => show(false), Accented: false));
        }
        else if (FixFor(record.Fix, hands) is { } answer)
        {
            actions.Add(answer);
        }

        // What clicking the notice itself does.
        Action? click;
        bool navigates;
        // These two kinds ignore the service's click: an available update always opens the
        // updates, and a failed export always opens the export, which may be null when the window
        // has no export page.
        if (record.Kind == "update_available")
        {
            click = hands.ShowUpdates;
            navigates = true;
        }
        else if (record.Kind == "export_failed")
        {
            click = hands.ShowExport;
            navigates = true;
        }
        else
        {
            (click, navigates) = ClickFor(record.Click, path, FilesOf(record.Kind), hands);
        }

        // An install that failed is a problem even on an "update_available" notice; the Problem
        // tone is what makes the desktop line say warning=1.
        var tone = record.Warning || record.Kind == "replay_failed"
            || record.Update == "install_failed"
                ? NoticeTone.Problem
                : NoticeTone.Done;
        // A problem with a fix stays until it is answered, and so do the KDE popups and the
        // screen that was not kept.
        var standing = record.Kind is "kde_popups" or "screen_not_kept"
            || (tone == NoticeTone.Problem && record.Fix.Length > 0);

        return new Notice
        {
            Title = record.Title,
            Detail = record.Detail.Length > 0 ? record.Detail : null,
            Tone = tone,
            Actions = actions,
            Click = click,
            ClickNavigates = navigates,
            Key = record.Key.Length > 0 ? record.Key : KeyOf(record.Kind) ?? (standing ? $"fix:{record.Fix}" : null),
            Standing = standing,
            Waiting = record.Progress,
            Copyable = record.Kind == "replay_failed",
        };
    }

    /// <summary>The button that goes somewhere that changes the problem, if it has one — from
    /// the fix the service said.
    ///
    /// A fix the window does not know has no button.</summary>
    static NoticeAction? FixFor(string fix, NoticeHands hands)
    {
        switch (fix)
        {
            case "storage":
            {
                // The hand is read once into a local, so the button calls the ShowPage that was
                // there when the notice was made.
                var show = hands.ShowPage;
                return show is null ? null : new NoticeAction(Language.Of("Storage"), () => show("Storage"));
            }
            case "replays":
            {
                var show = hands.ShowPage;
                return show is null ? null : new NoticeAction(Language.Of("Replays"), () => show("Replays"));
            }
            case "hotkeys":
            {
                var show = hands.ShowPage;
                return show is null ? null : new NoticeAction(Language.Of("Hotkeys"), () => show("Hotkeys"));
            }
            // Windows keeps these switches, and the notice is answered there.
            case "camera": return OpenWindows("ms-settings:privacy-webcam", hands);
            case "microphone": return OpenWindows("ms-settings:privacy-microphone", hands);
            case "gamebar": return OpenWindows("ms-settings:gaming-gamedvr", hands);
            case "steam":
            {
                var restart = hands.RestartSteam;
                return restart is null ? null : new NoticeAction(Language.Of("Restart Steam"), restart, Accented: false);
            }
            case "steam_start":
            {
                var start = hands.StartSteam;
                return start is null ? null : new NoticeAction(Language.Of("Start Steam"), start, Accented: false);
            }
            // Ask for the screen again.
            case "screen":
            {
                var choose = hands.ChooseScreen;
                return choose is null ? null : new NoticeAction(Language.Of("Choose again"), choose, Accented: false);
            }
            default: return null;
        }
    }

    /// <summary>A button that opens a page of Windows' own settings, where the window can.</summary>
    static NoticeAction? OpenWindows(string address, NoticeHands hands)
    {
        // Every Windows page shares one button label; only the address differs.
        var open = hands.OpenWindowsSettings;
        return open is null ? null : new NoticeAction(Language.Of("Windows Settings"), () => open(address), Accented: false);
    }

    /// <summary>A notice for a desktop that does the showing, as key=value lines.
    ///
    /// The title is one line; each line of the detail is a line of its own; and the last says
    /// whether it is a warning.</summary>
    public static string ForDesktop(Notice notice)
    {
        // The title must stay one key=value line, so a line break in it becomes a space:
        // "Saved\r\nclip" gives "title=Saved  clip".
        var lines = new List<string> { $"title={notice.Title.Replace('\r', ' ').Replace('\n', ' ')}" };
        if (!string.IsNullOrEmpty(notice.Detail))
        {
            // Splitting on '\n' and trimming '\r' handles both line endings; a blank line in the
            // detail still gives an empty "detail=" line.
            foreach (var line in notice.Detail.Split('\n'))
                lines.Add($"detail={line.TrimEnd('\r')}");
        }
        // This line is always last, and is written even when there is no detail.
        lines.Add($"warning={(notice.Tone == NoticeTone.Problem ? "1" : "0")}");
        return string.Join('\n', lines);
    }

    /// <summary>What clicking the notice itself does, where it does something, and whether it
    /// goes somewhere in the window.</summary>
    static (Action? Click, bool Navigates) ClickFor(string click, string path, FileKind files, NoticeHands hands)
    {
        if (click == "changelog") return (hands.ShowUpdates, true);

        // No path, so there is no file to show: open the list or the folder of that kind.
        if (path.Length == 0)
        {
            // With no path, "player", "editor" and "file" have nothing to open and give no click.
            return click == "library" ? (() => hands.OpenLibrary(files), true)
                : click == "folder" ? (() => hands.OpenFolder(files), false)
                : (null, false);
        }
        return click switch
        {
            "library" => (() => hands.Reveal(path), true),
            "player" => (() => hands.Play(path), true),
            // Only where there is an editor to hand the file to.
            "editor" when hands.Edit is { } edit => (() => edit(path), true),
            "folder" => (() => hands.ShowInFolder(path), false),
            "file" => (() => hands.OpenFile(path), false),
            _ => (null, false),
        };
    }

    /// <summary>Which list a kind's file is listed on, so opening one from a notice lands on the file.</summary>
    static FileKind FilesOf(string kind) => kind switch
    {
        "recording" => FileKind.Recording,
        "screenshot" => FileKind.Screenshot,
        _ => FileKind.Replay,
    };

    /// <summary>The key a kind's notice takes, so a later one replaces it rather than adding a second.
    ///
    /// A kind with no key here has none.</summary>
    static string? KeyOf(string kind) => kind switch
    {
        "audio_changed" => "audio",
        "marker" => "marker",
        "update_available" or "updated" => "update",
        "license" => "license",
        _ => null,
    };
}
