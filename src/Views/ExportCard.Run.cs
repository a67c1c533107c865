/*
 * Builds a newline-separated key=value export request from the card's current choices, sends it as
 * EXPORT through the source, then polls EXPORT_STATUS every 200 ms until the run finishes, fails,
 * is canceled or is abandoned. Encoding keys come first (target size, reencode, quality, keep,
 * codec, caps, frame and crop), then the destination from the chosen Where option, then the
 * replace and recycle keys. While polling it updates the progress bar, the stage text and the
 * Fraction and Held state; on "done" it stamps file times and can hand off to SucceedAsync.
 * StartNow detaches itself and starts a run once the card is shown.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Media;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed partial class ExportCard : ModalCard
{
    /// <summary>
    /// Pages of the card; RunAsync moves to Working with Go unless the card is already there.
    /// </summary>
    enum Step
    {
        Size = 0,
        Custom = 1,
        Frame = 2,
        Where = 3,
        Working = 4,
        Done = 5,
    }

    /// <summary>
    /// Destination choices: Copy and Replace go through the name row, Elsewhere asks a save picker,
    /// and Clipboard writes into TemporaryFolder.
    /// </summary>
    enum Where
    {
        Copy = 0,
        Replace = 1,
        Elsewhere = 2,
        Clipboard = 3,
    }

    /// <summary>
    /// A non-null into overrides every destination and turns replace off; finish decides whether
    /// SucceedAsync runs. Returns the output path from the status, or null after a failure, cancel,
    /// abandonment, a closed picker or a rejected name.
    /// </summary>
    async Task<string?> RunAsync(string? into, bool finish)
    {
        long target = ChosenBytes();
        // A positive SDR cap from the source's lossless size replaces the chosen size as the
        // target.
        long sdrCap = _sdrCopy ? SdrCopyCap(_source.LosslessBytes) : 0;
        if (sdrCap > 0) target = sdrCap;
        bool fine = _chosen?.Original == true || _sdrCopy;
        // Lifted comparisons make a null _chosen count as not custom here, so only the checkbox
        // path or fine can force a re-encode.
        bool reencode = (_chosen?.Bytes < 0 && _unlimited.IsChecked == true) || fine;
        bool encodes = target > 0 || reencode;
        // A vertical header, when present, stands in for the source's request and later suppresses
        // the frame and preset height keys.
        string? head = encodes ? VerticalHeadNow() : null;
        string request = head ?? _source.Request;
        if (target > 0)
            request += "\ntarget=" + target.ToString(CultureInfo.InvariantCulture);
        if (reencode) request += "\nreencode=1";
        // A non-SDR fine export asks for source quality and keep; an SDR copy asks for source
        // quality only when no cap applies, since a cap already set the target.
        if (fine)
            request += !_sdrCopy ? "\nquality=source\nkeep=1" : sdrCap > 0 ? "" : "\nquality=source";
        else if (encodes && _chosen?.Bytes < 0
              && _keep.IsVisible && _keep.IsChecked == true && _codecChoice != "h264")
            request += "\nkeep=1";
        else if (encodes && _chosen?.KeepsHdr == true && _source.Hdr)
            request += "\nkeep=1";
        if (encodes)
        {
            // An SDR copy keeps the source codec when it is known; otherwise the preset's Ceiling
            // is used, falling back to _codecChoice.
            request += "\ncodec=" + (_sdrCopy && _source.Codec.Length > 0 ? _source.Codec
                                     : _chosen?.Ceiling ?? _codecChoice);
            if (_chosen?.Aac == true) request += "\nsound=aac";
            // Custom sizes take height and frame-rate caps from the controls; a value of zero or
            // less adds nothing.
            if (_chosen?.Bytes < 0)
            {
                int cap = ChosenHeight(), rate = ChosenRate();
                if (cap > 0) request += "\nmax_height=" + cap.ToString(CultureInfo.InvariantCulture);
                if (rate > 0) request += "\nmax_fps=" + rate.ToString(CultureInfo.InvariantCulture);
            }
            // Frame keys go in only without a header and for a shaped export; when both shapes are
            // made, the canvas must match the current shape.
            if (head == null && Shaped && (!_both || OfShape(Canvas)))
            {
                PixelSize s = Canvas;
                request += "\nframe=" + s.Width.ToString(CultureInfo.InvariantCulture) + "x" + s.Height.ToString(CultureInfo.InvariantCulture);
                // A crop is sent as x,y,width,height only when cropping and the source size is
                // known; an empty rectangle sends no crop. Showing the whole frame with blur asks
                // for blurred bars instead.
                if (!_whole && _source.Width > 0 && _source.Height > 0)
                {
                    PixelRect cut = CropFor(_source.Width, _source.Height,
                                            s.Width, s.Height,
                                            _focusX, _focusY, _zoom);
                    if (cut.Width > 0 && cut.Height > 0)
                        request += "\ncrop=" + cut.X.ToString(CultureInfo.InvariantCulture) + ","
                                 + cut.Y.ToString(CultureInfo.InvariantCulture) + ","
                                 + cut.Width.ToString(CultureInfo.InvariantCulture) + ","
                                 + cut.Height.ToString(CultureInfo.InvariantCulture);
                }
                else if (_whole && _blur)
                    request += "\nbars=blur";
            }
            else if (head == null && _chosen?.MaxHeight > 0)
                request += "\nmax_height=" + _chosen.MaxHeight.ToString(CultureInfo.InvariantCulture);
            if (_chosen?.MaxFps > 0)
                request += "\nmax_fps=" + _chosen.MaxFps.ToString(CultureInfo.InvariantCulture);
        }

        // Copying to the clipboard needs the follow-up step even without the checkbox.
        bool also = _where == Where.Clipboard || _also.IsChecked == true;
        // An override path never replaces the source.
        bool replace = _where == Where.Replace && into == null;
        string? chosenPath = null;
        Avalonia.Platform.Storage.IStorageProvider? storage = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (into != null)
            request += "\nout=" + into;
        else if (_where == Where.Elsewhere)
        {
            if (storage == null) return null;
            Avalonia.Platform.Storage.IStorageFolder? folderAt = null;
            // If the folder cannot be resolved, the picker simply opens without a start location.
            try { folderAt = await storage.TryGetFolderFromPathAsync(Path.GetDirectoryName(_source.Path) ?? ""); } catch (Exception) { }
            Avalonia.Platform.Storage.IStorageFile? file = await storage.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
                {
                    Title = Language.Of("Export as"),
                    SuggestedStartLocation = folderAt,
                    SuggestedFileName = Path.GetFileNameWithoutExtension(_source.Path) + " (edited)",
                    DefaultExtension = "mp4",
                    ShowOverwritePrompt = true,
                    FileTypeChoices = new[]
                    {
                        new Avalonia.Platform.Storage.FilePickerFileType(Language.Of("MP4 video")) { Patterns = new[] { "*.mp4" } },
                    }
                });
            string? path = file?.TryGetLocalPath();
            // A closed picker or a file with no local path ends the run before anything is sent.
            if (string.IsNullOrEmpty(path)) return null;
            chosenPath = path;
            // Picking the source file itself becomes a replace rather than an out= path.
            if (SameFile(_source.Path, path))
                replace = true;
            else
                request += "\nout=" + path;
            folderAt = null;
        }
        else if (_where == Where.Clipboard)
        {
            try { Directory.CreateDirectory(TemporaryFolder); }
            catch (Exception) { Fail(Language.Of("The temporary folder could not be made."), false); return null; }
            string stem = Path.GetFileNameWithoutExtension(_source.Path);
            string first = Path.Combine(TemporaryFolder, stem + " (" + (_sdrCopy ? "SDR" : "shared") + ").mp4");
            // Avoids clobbering earlier temporary files: if "clip (shared).mp4" exists, "clip
            // (shared 2).mp4" is tried, then 3, and so on.
            for (int n = 2; File.Exists(first); n++)
                first = Path.Combine(TemporaryFolder, stem + " (" + (_sdrCopy ? "SDR" : "shared") + " " + n + ").mp4");
            request += "\nout=" + first;
        }

        if (_nameRow != null && into == null && _where is Where.Copy or Where.Replace)
        {
            string name = (_name.Text ?? "").Trim();
            // A warning that has not yet been shown stops this click; CheckName shows it, and the
            // next click goes ahead.
            bool unwarned = NameWarning(_source.Path, name, replace, File.Exists) != null
                && _nameWarnedLine is not { IsVisible: true };
            if (NameProblem(_source.Path, name, replace, Reads) != null || unwarned)
            {
                CheckName();
                return null;
            }
            _wroteOver = NameWarning(_source.Path, name, replace, File.Exists) != null;
            string untouched = replace ? Path.GetFileNameWithoutExtension(_source.Path)
                                       : CopyName(_source.Path, File.Exists);
            // out= is only sent when the typed name differs, ignoring case, from the default the
            // process would use anyway.
            if (!string.Equals(name, untouched, StringComparison.OrdinalIgnoreCase))
                request += "\nout=" + NamedPath();
        }

        // Times are read before the export so the result can be stamped with them once it exists.
        KeptTimes kept = TimesKept(_source.Path, replace, chosenPath);
        FileTimes? timesApplied = FileTimes.Of(_source.Path);
        if (replace)
        {
            request += "\nreplace=1";
            if (_where == Where.Replace)
                foreach (string other in OthersReplaced)
                    request += "\nrecycle=" + other;
            // BeforeReplace runs before the request goes out, since the process is told to replace
            // this file.
            _source.BeforeReplace();
        }
        _working = true;
        _finishing = false;
        _canceled = false;
        _cancel.IsEnabled = true;
        ToolTip.SetTip(_cancelBox, null);
        string words = encodes ? Language.Of("Encoding") : Language.Of("Copying");
        // _runOf 1 and 2 mark the landscape and portrait passes of a two-shape export; other
        // values use the plain wording.
        _stageWords = _runOf is 1 ? string.Format(CultureInfo.CurrentCulture, Language.Of("{0} the landscape version…"), words)
                    : _runOf is 2 ? string.Format(CultureInfo.CurrentCulture, Language.Of("{0} the portrait version…"), words)
                    : (encodes ? Language.Of("Encoding…") : Language.Of("Copying…"));
        _stage.Text = _stageWords;
        _progress.IsIndeterminate = true;
        _progress.Value = 0;
        _replacingNow = replace;
        Fraction = 0;
        Held = false;
        if (_step != Step.Working) Go(Step.Working, forward: true);

        GarmezaResponse answer = await _source.Send("EXPORT", request);
        if (!answer.Ok)
        {
            // A missing encoder is passed on as the "noencoder" key rather than the raw message.
            FailWith(answer.ErrorCode == "NoEncoder" ? "noencoder" : answer.ErrorMessage, target, replace);
            return null;
        }
        // Strips the four-character "out=" prefix; without such a line the previous Writing stays.
        Writing = answer.Lines().FirstOrDefault(line => line.StartsWith("out=", StringComparison.Ordinal))?[4 ..] ?? Writing;
        SayAwayChanged();

        for (;;)
        {
            // _abandoned is checked after every wait, so abandoning takes effect within about 200
            // ms.
            await Task.Delay(200);
            if (_abandoned)
            {
                _working = false;
                // Cancellation is best effort; its failure does not change the null result.
                try { await _source.Send("EXPORT_CANCEL", null); } catch (Exception) { }
                return null;
            }

            GarmezaResponse status = await _source.Send("EXPORT_STATUS", null);
            if (!status.Ok)
            {
                FailWith(status.ErrorMessage, target, replace);
                return null;
            }
            string state = "", stage = "", output = "", error = "";
            double fraction = 0;
            bool held = false;
            // Lines without '=' and unknown keys are skipped; an unparsable progress leaves the
            // fraction at 0.
            foreach (string pair in status.Lines())
            {
                int gap = pair.IndexOf('=');
                if (gap < 0) continue;
                string key = pair[..gap], value = pair[(gap + 1) ..];
                switch (key)
                {
                    case "state": state = value; break;
                    case "stage": stage = value; break;
                    case "progress": double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out fraction); break;
                    case "out": output = value; break;
                    case "error": error = value; break;
                    case "held": held = value == "1"; break;
                }
            }
            if (output.Length > 0) Writing = output;
            if (state == "running")
            {
                // Listeners hear of changes of at least half a percent or of the held flag: 0.420
                // to 0.424 is silent, 0.420 to 0.425 notifies.
                if (Math.Abs(fraction - Fraction) >= 0.005 || held != Held)
                {
                    Fraction = fraction; Held = held;
                    if (InBackground) SayAwayChanged();
                    Progressed?.Invoke();
                }
                if (stage == "finishing") { Finishing(); }
                else
                {
                    _stage.Text = held ? Language.Of("Slowed down while you play") : _stageWords;
                    // The bar stays indeterminate until the first positive fraction arrives.
                    if (fraction > 0)
                    {
                        _progress.IsIndeterminate = false;
                        _progress.Value = fraction * 100;
                    }
                }
                continue;
            }
            if (state == "done")
            {
                // Stamping uses the output path from the status, not the requested one.
                if (timesApplied is { } then) then.Stamp(output, kept);
                if (finish) await SucceedAsync(output, replace, also, null);
                return output;
            }
            // Any state other than running or done ends the run; a user cancel is reported before
            // any error.
            if (_canceled)
            {
                Canceled(replace);
                return null;
            }
            if (error == "codec")
            {
                // The store link depends on the source codec; other codecs fail without a link.
                string? helpAt = _source.Codec switch
                {
                    "hevc" => "ms-windows-store://pdp/?productid=9NMZLZ57R3T7",
                    "av1" => "ms-windows-store://pdp/?productid=9MVZQVXJBQ9V",
                    _ => null,
                };
                Fail(helpAt == null
                        ? Language.Of("Windows cannot read this clip to export it this way. Lossless works without.")
                        : string.Format(CultureInfo.CurrentCulture,
                            Language.Of("This clip is {0}, and Windows needs an extension from the Store to export it this way. Lossless works without."),
                            _source.Codec == "av1" ? "AV1" : "HEVC"),
                    replace, helpAt);
                return null;
            }
            FailWith(error, target, replace);
            return null;
        }
    }

    async void StartNow(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Unsubscribing first keeps a later re-attach from starting a second run.
        AttachedToVisualTree -= StartNow;
        await RunAsync();
    }
}
