namespace Garmeza.Gui.Settings;

// What the helper process reports back about checking for updates — where the check
// has got to, and the answer once it has one.
public sealed record UpdateStatus(
    string State, string Version, string Latest, string Released, string Download,
    IReadOnlyList<string> Notes, IReadOnlyList<string> CurrentNotes,
    string Problem, long LastCheck,
    bool Downloading = false, long Downloaded = 0, long DownloadTotal = 0,
    bool CountingFiles = false,
    bool Ready = false, bool Installing = false,
    // A problem with the download or the updater, as opposed to the check — and what is
    // being done about it, and whether that means the update will go through anyway.
    string DownloadProblem = "", bool WillInstall = false, string Waiting = "",
    bool ReplayKept = false, string DownloadWaiting = "",
    // How far along the current download is, as a fraction — 0 to 100, or -1 when
    // it is not known.
    int Percent = -1)
{
    /// <summary>
    /// This is the starting picture before the helper has reported anything, with empty notes, no
    /// check time and percent -1.
    /// </summary>
    public static readonly UpdateStatus Unknown = new(
        "unknown", "", "", "", "", [], [], "", 0);

    public bool Checking => State == "checking";
    public bool Available => State == "available";

    // Whether this is the same picture as another, for the poll to tell whether there is
    // anything new to show — on the text as well, because the notes can change between
    // two checks while the version stays what it was, and comparing only the other way
    // would leave the old notes standing until something else happened to move.
    public bool SameAs(UpdateStatus other)
    {
        // Record equality compares the lists by reference, so two parses of the same lines would
        // never be equal. Borrowing the other side's lists lets == settle every other field, and
        // SequenceEqual then compares the list contents item by item.
        var theSame = this with { Notes = other.Notes, CurrentNotes = other.CurrentNotes } == other;
        return theSame && Notes.SequenceEqual(other.Notes)
            && CurrentNotes.SequenceEqual(other.CurrentNotes);
    }

    public static UpdateStatus Parse(IEnumerable<string> lines)
    {
        var state = "unknown"; var version = ""; var latest = ""; var released = "";
        var download = ""; var problem = ""; var notes = new List<string>();
        var heading = new List<string>();
        long when = 0, downloaded = 0, total = 0;
        var inProgress = false; var counting = false; var ready = false; var installing = false;
        var problemOfDownload = ""; var willInstall = false; var waiting = "";
        var replayKept = false; var downloadWaiting = "";
        // -1 rather than 0 for not known — an update with nothing downloaded yet and one
        // the helper has not said a word about shouldn't look the same.
        var percent = -1;
        foreach (var line in lines)
        {
            var split = line.IndexOf('=');
            // Lines without '=' are skipped. Splitting at the first '=' keeps any later '=' as
            // part of the value.
            if (split < 0) continue;
            var value = line[(split + 1)..];
            // Unknown keys are ignored. A repeated key keeps its last value, except the two note
            // keys, which append in the order they arrive.
            switch (line[..split])
            {
                case "state": state = value; break;
                case "version": version = value; break;
                case "latest": latest = value; break;
                case "released": released = value; break;
                case "download": download = value; break;
                case "problem": problem = value; break;
                case "note": notes.Add(value); break;
                case "current_note": heading.Add(value); break;
                // A failed TryParse writes 0 through the out variable, so a malformed later line
                // resets an earlier good value to 0 rather than leaving it.
                case "last_check": long.TryParse(value, out when); break;
                // Only the exact text "1" counts as true; "true", "yes" or "01" read as false.
                case "downloading": inProgress = value == "1"; break;
                case "counting_files": counting = value == "1"; break;
                case "ready": ready = value == "1"; break;
                case "installing": installing = value == "1"; break;
                case "will_install": willInstall = value == "1"; break;
                case "download_problem": problemOfDownload = value; break;
                case "waiting": waiting = value; break;
                case "replay_kept": replayKept = value == "1"; break;
                case "download_waiting": downloadWaiting = value; break;
                case "downloaded": long.TryParse(value, out downloaded); break;
                case "download_total": long.TryParse(value, out total); break;
                case "percent":
                    // NumberStyles.None rejects signs, spaces and separators, so "-5", " 5" and
                    // values that overflow int all become -1 (not known). Anything above 100 is
                    // capped, so "150" gives 100.
                    percent = int.TryParse(value, System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out var n)
                        ? Math.Min(n, 100)
                        : -1;
                    break;
            }
        }
        return new UpdateStatus(state, version, latest, released, download, notes, heading,
            problem, when, inProgress, downloaded, total, counting, ready, installing,
            problemOfDownload, willInstall, waiting, replayKept, downloadWaiting, percent);
    }
}
