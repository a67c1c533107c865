using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// The export dialog's card.
/// </summary>
public sealed partial class ExportCard : ModalCard
{
    /// <summary>
    /// Re-says what choosing <paramref name="tier"/> would spend. No job runs
    /// until Export is pressed.
    /// </summary>
    private void Rechoose(Place tier)
    {
        // The source's facts decide what the tier turns into; when the result would be the clip as
        // it is, the lossless choice stands in for it.
        var chosen = Of(tier, _source.Facts);
        bool asIs = AsItIs(chosen);
        _chosen = asIs ? Lossless() : chosen;

        // The size page depends on the choice, so it is built anew.
        _pages.Remove(Step.Size);

        // For an untouched clip, whether the result is its exact bytes decides
        // where it may go.
        if (_source.Untouched && _untouchedAsItIs != (asIs && _source.Measured))
        {
            // Flipped only when it differs from the new state, so the rows are rebuilt only on a
            // real change.
            _untouchedAsItIs = !_untouchedAsItIs;
            // An exact copy of an untouched clip may not replace it or be written beside it under
            // a new name, so such a choice falls back to the clipboard.
            if (_untouchedAsItIs && _where is Where.Replace or Where.Copy)
                _where = Where.Clipboard;
            ShowWhereRows();
        }
        SayTier();
    }

    private void ShowWhereRows()
    {
        if (_whereList is null) return;
        var rows = WhereRows();
        _whereList.ItemsSource = rows;
        // FindIndex gives -1 when the current place is not among the rows, which leaves nothing
        // selected.
        _whereList.SelectedIndex = rows.FindIndex(row => row.Tag is Where w && w == _where);
        ShowName();
        ShowAside();
        RefitWhere();
    }

    private void SayTier()
    {
        if (_tierSaid is null) return;
        string? refusal = _tier is { } tier ? Refusal(tier) : null;
        _tierSaid.Text = refusal ?? "";
        // Only a change in visibility refits the page, so the same refusal with new text costs no
        // layout pass.
        if (_tierSaid.IsVisible != (refusal is not null))
        {
            _tierSaid.IsVisible = refusal is not null;
            // The page's height changed with the refusal.
            RefitWhere();
        }
        // The Export button also depends on the refusal, so the name check runs again here.
        CheckName();
    }

    private bool TierRefused
        => _tierSaid is not null && _tier is { } tier && Refusal(tier) is not null;

    // The name box fills the space it is given, so its label rides with it.
    private Control NameRow()
    {
        var label = new TextBlock
        {
            Text = Language.Of("Name"),
            FontSize = 14,
            Opacity = 0.75,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 12, 0),
        };
        var ext = new TextBlock
        {
            Text = ".mp4",
            FontSize = 14,
            Foreground = Palette.TextSecondary,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 2, 0),
        };
        var row = new Grid { ColumnDefinitions = new("Auto,*,Auto") };
        row.Children.Add(label);

        // Re-asked on every pass, so the box travels wherever the card draws it.
        (_name.Parent as Panel)?.Children.Remove(_name);
        (_nameSaid.Parent as Panel)?.Children.Remove(_nameSaid);
        (_nameWarned.Parent as Panel)?.Children.Remove(_nameWarned);
        (_binSaid.Parent as Panel)?.Children.Remove(_binSaid);
        Grid.SetColumn(_name, 1);
        row.Children.Add(_name);
        Grid.SetColumn(ext, 2);
        row.Children.Add(ext);
        // Listened for once, although the row is built again.
        if (!_nameHeard)
        {
            _nameHeard = true;
            // Subscribing on every rebuild would run CheckName once for each time the row was
            // built.
            _name.TextChanged += (_, _) => CheckName();
            Chrome.LeaveFieldOnEnterOrEscape(_name);
        }

        // Built before the panel below it, since the panel takes this line as a child.
        _nameWarnedLine = NameWarnedLine();
        _saidUnder = new StackPanel
        {
            Spacing = 6,
            IsVisible = false,
            Margin = new Thickness(0, 9, 0, -9),
            Children = { _nameSaid, _nameWarnedLine, _binSaid },
        };

        _nameRow = new StackPanel { Spacing = 6, Children = { row, _saidUnder } };
        ShowName();
        return _nameRow;
    }

    private Control NameWarnedLine()
    {
        var icon = Icons.Ink("\uF561", 13, Palette.Accent);
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, -2, 6, -3);
        icon.ClipToBounds = false;
        Grid.SetColumn(_nameWarned, 1);
        var row = new Grid { ColumnDefinitions = new("Auto,*"), IsVisible = false, Margin = new Thickness(2, 0, 0, 0) };
        row.Children.Add(icon);
        row.Children.Add(_nameWarned);
        return row;
    }

    private void ShowName()
    {
        if (_nameRow is null) return;
        bool shows = _where is Where.Copy or Where.Replace;
        // The drive is asked only once per card and the answer is cached in _noBin. An empty
        // directory is passed when the source path has none.
        bool warn = _where == Where.Replace && (_noBin ??= FileKinds.NoRecycleBin(Path.GetDirectoryName(_source.Path) ?? ""));
        // Only a replace also sends the other clips to the bin, so other places count none.
        int others = _where == Where.Replace ? OthersReplaced.Count : 0;
        _binSaid.Text = warn
            ? Language.Of(others > 0
                ? "This drive has no Recycle Bin, so the clips will be permanently deleted."
                : "This drive has no Recycle Bin, so the clip will be permanently deleted.")
            : others > 0
                ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Language.Count(others,
                        "The other clip goes to the Recycle Bin too.",
                        "The other {0} clips go to the Recycle Bin too."),
                    others)
                : "";
        bool binSays = _binSaid.Text.Length > 0;
        bool changed = _nameRow.IsVisible != shows || _binSaid.IsVisible != binSays;
        _nameRow.IsVisible = shows;
        _binSaid.IsVisible = binSays;
        if (changed) RefitWhere();
        // A name the user typed is never overwritten; only the suggested one follows the choice of
        // place.
        if (shows && !NameTyped)
        {
            // A replace proposes the clip's own name, while a rename proposes the first free copy
            // name.
            _nameFilled = _where == Where.Replace
                ? Path.GetFileNameWithoutExtension(_source.Path)
                : CopyName(_source.Path, File.Exists);
            _name.Text = _nameFilled;
        }
        CheckName();
    }

    private void CheckName()
    {
        bool shows = _nameRow is { IsVisible: true };
        string? said = shows
            ? NameProblem(_source.Path, _name.Text ?? "", _where == Where.Replace, Reads)
            : null;
        // The overwrite warning is shown only when there is no blocking problem, so at most one of
        // the two lines is visible.
        string? warned = shows && said is null
            ? NameWarning(_source.Path, _name.Text ?? "", _where == Where.Replace, File.Exists)
            : null;
        _nameSaid.Text = said ?? "";
        _nameWarned.Text = warned ?? "";
        bool warnedShown = _nameWarnedLine is { IsVisible: true };
        if (_nameSaid.IsVisible != (said != null) || warnedShown != (warned != null))
        {
            _nameSaid.IsVisible = said != null;
            if (_nameWarnedLine is not null) _nameWarnedLine.IsVisible = warned != null;
            RefitWhere();
        }
        if (_saidUnder is not null) _saidUnder.IsVisible = said != null || warned != null || _binSaid.IsVisible;
        // Export stays disabled while the name has a problem or the tier is refused. A warning
        // alone does not block it.
        _export.IsEnabled = said == null && !TierRefused;
    }

    /// <summary>
    /// A path the export reads from, either the clip itself or any path named in the request,
    /// counts as one that cannot be written to.
    /// </summary>
    private bool Reads(string path)
        => SameFile(_source.Path, path)
           || _source.Request.Contains(path, StringComparison.OrdinalIgnoreCase);

    private void RefitWhere()
    {
        if (_step == Step.Where && _pages.TryGetValue(Step.Where, out Control? page))
            FitBody(_body, page, 612, true, null, 4);
    }

    /// <summary>
    /// Surrounding spaces are trimmed, so " clip " writes "clip.mp4" beside the source.
    /// </summary>
    private string NamedPath()
        => Path.Combine(Path.GetDirectoryName(_source.Path) ?? "", (_name.Text ?? "").Trim() + ".mp4");

    public static string CopyName(string source, Func<string, bool> taken)
    {
        string dir = Path.GetDirectoryName(source) ?? "";
        string stem = Path.GetFileNameWithoutExtension(source);
        // The second copy is taken as readily as the first, so the number keeps
        // going until one is free.
        for (int n = 1; n < 1000; n++)
        {
            // The numbers go "(edited)", "(edited 2)", "(edited 3)"… and use invariant digits so
            // the name does not depend on the culture.
            string s = stem + (n == 1 ? " (edited)" : $" (edited {n.ToString(System.Globalization.CultureInfo.InvariantCulture)})");
            string p = Path.Combine(dir, s + ".mp4");
            // A name whose unfinished part file is still there is taken too.
            if (!taken(p) && !taken(p + ".part"))
                return s;
        }
        // When all 999 names are taken, the first is offered anyway, and the name check then warns
        // about overwriting it.
        return stem + " (edited)";
    }

    public static string? NameWarning(string source, string name, bool replacing, Func<string, bool> taken)
    {
        string typed = name.Trim();
        string to = Path.Combine(Path.GetDirectoryName(source) ?? "", typed + ".mp4");
        // An empty name gets no warning here. Replacing the clip under its own name, matched
        // without regard to case, is the intended overwrite and is not warned about.
        if (typed.Length == 0 || (replacing && IsTheClip(source, typed, to))) return null;

        return taken(to)
            ? Language.Of("A file with that name already exists. Exporting will overwrite it.")
            : null;
    }

    /// <summary>What stops a name from being written: none given, a letter no file name may hold, a
    /// name the system keeps for a device, or a file the export itself reads from (the clip it
    /// replaces under its own name aside). Null when the name will do.</summary>
    public static string? NameProblem(string source, string name, bool replacing, Func<string, bool> reads)
    {
        string typed = name.Trim();
        if (typed.Length == 0) return Language.Of("Give the file a name.");
        if (typed.Any(FileKinds.Refused) || typed.EndsWith('.') || FileKinds.DeviceName(typed))
            return Language.Of("A file can't have that name.");
        string to = Path.Combine(Path.GetDirectoryName(source) ?? "", typed + ".mp4");
        if (replacing && IsTheClip(source, typed, to)) return null;
        return reads(to) ? Language.Of("The export reads from that file. Give it another name.") : null;
    }

    private static bool IsTheClip(string source, string trimmed, string path)
        => SameFile(source, path)
           || string.Equals(trimmed, Path.GetFileNameWithoutExtension(source), StringComparison.OrdinalIgnoreCase);

    private void ShowAside()
    {
        _also.IsVisible = _step == Step.Where && _where != Where.Clipboard;
        _blurred.IsVisible = _whole;
        _reset.IsVisible = !_whole && Moved;
    }

    private static Button StepRow(string title, string said, Control icon, Action go)
    {
        var chevron = Glyph("\uE48E", 12);
        chevron.Foreground = Palette.TextSecondary;
        chevron.Margin = new Thickness(12, 0, 4, 0);
        var row = new Grid { ColumnDefinitions = new("Auto,*,Auto") };
        row.Children.Add(new Panel
        {
            Width = 26,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 16, 0),
            Children = { icon },
        });
        var text = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeight.Normal },
            },
        };
        // The second line is added only when there is text for it, so a row without one keeps a
        // single line.
        if (said.Length > 0)
            text.Children.Add(new TextBlock
            {
                Text = said,
                FontSize = 12,
                Foreground = Palette.TextSecondary,
                Margin = new Thickness(0, 2, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 2,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        Grid.SetColumn(chevron, 2);
        row.Children.Add(chevron);
        var button = new Button { Content = row };
        button.Classes.Add("steprow");
        button.Click += (_, _) => go();
        return button;
    }

    // ---------------------------------------------------------------- helpers

    private static StackPanel Row(Control icon, string title, object tag)
    {
        icon.Margin = new Thickness(0, 0, 12, 0);
        icon.VerticalAlignment = VerticalAlignment.Center;
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Tag = tag,
            Children =
            {
                icon,
                new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis },
            },
        };
    }

    /// <summary>
    /// Gives an unavailable choice a tooltip. Disabling the control would be the
    /// usual way to make it unavailable, but a disabled control cannot raise a
    /// tooltip at all, so the explanation would go with the refusal.
    /// </summary>
    private static Control Explained(Control row, string why)
    {
        // The transparent background makes the whole border area hit-testable, so hovering between
        // the glyphs still shows the tip.
        var border = new Border
        {
            Child = row,
            Background = Brushes.Transparent,
        };
        ToolTip.SetTip(border, why);
        return border;
    }

    private static TextBlock Glyph(string glyph, double size)
        => Icons.Ink(glyph, size, null);

    /// <summary>
    /// The Garmeza mark, in the image fitting the theme.
    /// </summary>
    public static Control Logo(string file, double size)
    {
        var image = new Image
        {
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);

        void Apply()
        {
            string name = LogoAsset(file, Application.Current?.ActualThemeVariant ?? ThemeVariant.Dark);
            try
            {
                using var stream = AssetLoader.Open(new Uri($"avares://GARMEZA GUI/Assets/{name}"));
                // Load failures are swallowed and the image stays as it was, so a missing asset
                // leaves the logo blank rather than stopping the card.
                image.Source = new Bitmap(stream);
            }
            catch (Exception) { }
        }

        Apply();
        // Only a dark image has a twin, so only its owner needs to hear the theme
        // change.
        if (InkTwins.ContainsKey(file)) image.ActualThemeVariantChanged += (_, _) => Apply();
        return image;
    }

    public static string LogoAsset(string file, ThemeVariant theme)
        => theme == ThemeVariant.Light && InkTwins.TryGetValue(file, out var ink) ? ink : file;

    /// <summary>
    /// The folder a share's temporary files go to.
    /// </summary>
    public static string TemporaryFolder
            => Path.Combine(Path.GetTempPath(), "GARMEZA", "share");

    /// <summary>
    /// Deletes the temporary files older than a day.
    /// </summary>
    /// <param name="inUse">Files still in use, kept as they are.</param>
    public static void SweepTemporary(string? folder = null, IEnumerable<string>? inUse = null)
    {
        folder ??= TemporaryFolder;
        var kept = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string path in inUse ?? Array.Empty<string>())
        {
            // A path that cannot be made full is skipped, so it protects nothing rather than
            // stopping the sweep.
            try { kept.Add(Path.GetFullPath(path)); }
            catch (Exception) { }
        }
        string[] files;
        try
        {
            files = Directory.Exists(folder) ? Directory.GetFiles(folder) : Array.Empty<string>();
        }
        catch (Exception)
        {
            // An unreadable folder ends the sweep quietly; it is retried the next time.
            return;
        }
        var now = DateTime.UtcNow;
        foreach (string file in files)
        {
            try
            {
                // Compared as full paths without regard to case, so a file in use is kept however
                // its path was spelled.
                if (Due(file, now) && !kept.Contains(Path.GetFullPath(file)))
                    File.Delete(file);
            }
            catch (Exception) { }
        }
    }

    /// <returns>True when a file older than a day was left behind.</returns>
    public static bool AnyTemporaryDue(string? folder = null)
    {
        folder ??= TemporaryFolder;
        var now = DateTime.UtcNow;
        try
        {
            return Directory.Exists(folder) && Directory.EnumerateFiles(folder).Any(file => Due(file, now));
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool Due(string file, DateTime now)
    {
        try
        {
            // The later of the file's two times, leaving out any in the future.
            var when = new[] { FileTimes.StartOf(new FileInfo(file)), File.GetLastWriteTimeUtc(file) }.Where(time => time <= now).DefaultIfEmpty().Max();
            // Strictly more than one day, so a file last touched 24 hours ago to the tick is still
            // kept.
            return now - when > TimeSpan.FromDays(1);
        }
        catch (Exception)
        {
            // A file that vanished or cannot be read is never due, so the sweep leaves it alone.
            return false;
        }
    }

    /// <summary>
    /// Which of the times the written file keeps: both when it replaces the
    /// source or is written over it, only the written one otherwise.
    /// </summary>
    public static KeptTimes TimesKept(string source, bool replacing, string? picked)
    {
        // A null picked path never matches the source, so the result then rests on replacing
        // alone.
        return replacing || SameFile(source, picked) ? KeptTimes.Both : KeptTimes.Written;
    }

    /// <summary>
    /// Whether both paths name one file, by where it lies rather than by how the
    /// text was typed.
    /// </summary>
    public static bool SameFile(string path, string? other)
    {
        if (other is null) return false;
        // Case is ignored and any path that cannot be resolved counts as a different file.
        try { return string.Equals(Path.GetFullPath(path), Path.GetFullPath(other), StringComparison.OrdinalIgnoreCase); }
        catch (Exception) { return false; }
    }

    private long ChosenBytes()
    {
        // Zero means no byte limit. That covers no choice, the original kept, a checked unlimited
        // box, and a custom size under 1 MB.
        if (_chosen is null || _chosen.Original) return 0;
        if (_chosen.Bytes >= 0) return _chosen.Bytes;
        if (_unlimited.IsChecked == true) return 0;
        double mb = (double)(_custom.Value ?? 0);
        // The value is in MiB, so 8 gives 8 × 1024 × 1024 = 8,388,608 bytes.
        return mb >= 1 ? (long)(mb * 1024 * 1024) : 0;
    }

    private async Task RunAsync()
    {
        if (_working || TierRefused) return;

        // Only an export that has not been abandoned and shares this one's Home blocks a new run.
        if (Running is { Abandoned: false } also && also != this && also.Home == Home)
        {
            string? doing = also.Writing;
            Fail(doing is null
                ? Language.Of("Another export is still running. Try again when it is done.")
                : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Language.Of("{0} is still being exported. Try again when it is done."),
                    Path.GetFileName(doing)));
            return;
        }

        // Claimed before the first await, so a second press finds this card running.
        Running = this;
        _abandoned = false;
        Writing = null;
        SayAwayChanged();
        try
        {
            await RunEitherAsync();
        }
        finally
        {
            var saying = _saying;
            // The background report is awaited before the slots are released, so it finishes
            // before another export can start.
            if (saying is not null) { await saying; _saying = null; }
            if (Running == this) Running = null;
            // A background export that failed keeps its place, so its failure stays visible.
            if (Away == this && !_failedAway) Away = null;
            if (InBackground && !_failedAway) GoneForGood();
            SayAwayChanged();
        }
    }

    private async Task RunEitherAsync()
    {
        if (!_sdrCopy) KeepWhere();
        // Cleared at each run.
        _wroteOver = false;
        ExportVersions? versions;
        // A pair is exported only when a pair of versions exists. Otherwise the single export runs
        // with the current source.
        if (_both && (versions = _versions) is not null)
        {
            // The landscape version first, the portrait copy beside it; a pass
            // that fails stops the pair.
            bool toClipboard = _where == Where.Clipboard || _also.IsChecked == true;
            string? first;
            string? second;
            try
            {
                _source = versions.Landscape;
                _runOf = 1;
                first = await RunAsync(null, false);
                // A null result means the landscape pass failed, and the portrait pass is then
                // skipped.
                if (first is null) return;
                _source = versions.Portrait;
                _runOf = 2;
                _writtenFirst = first;
                _writtenSaid = null;
                // After writing over a file, an existing portrait name may be reused unless the
                // export reads from it.
                second = await RunAsync(Beside(first, Language.Of("portrait"),
                    _wroteOver ? path => !Reads(path) : null), false);
            }
            finally
            {
                _writtenFirst = null;
                // The source goes back to landscape even when a pass throws, so the dialog shows
                // the clip it opened with.
                _source = versions.Landscape;
                _runOf = null;
            }
            // With both passes written, the success names both files. With only the first, it is
            // reported on its own below.
            if (second is not null) { await SucceedAsync(second, false, toClipboard, first); return; }
            Exported?.Invoke(first);
            if (toClipboard && await this.CopyAsync(first) && _writtenSaid is not null)
                _writtenSaid.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Language.Of("The landscape version was written as {0} and copied to the clipboard."),
                    Path.GetFileName(first));
            return;
        }

        _runOf = null;
        await RunAsync(null, true);
    }

    /// <summary>
    /// The export that is running now.
    /// </summary>
    public static ExportCard? Running
    {
        get;
        private set;
    }

    /// <summary>
    /// The export whose progress was sent to the background.
    /// </summary>
    public static ExportCard? Away
    {
        get;
        private set;
    }

    public static event Action? AwayChanged;

    private static void SayAwayChanged() => AwayChanged?.Invoke();

    /// <summary>
    /// Raised when an export's progress has changed.
    /// </summary>
    public static event Action? Progressed;

    /// <summary>
    /// What this export is writing now, or null.
    /// </summary>
    public string? Writing { get; private set; }

    /// <summary>
    /// How far the pass in progress has got, 0 to 1.
    /// </summary>
    public double Fraction { get; private set; }

    /// <summary>
    /// Whether the pass is being held back.
    /// </summary>
    public bool Held { get; private set; }

    /// <summary>
    /// Whether this export's progress shows in the background rather than in
    /// its dialog.
    /// </summary>
    public bool InBackground { get; private set; }

    /// <summary>
    /// Whether what is left running should be ignored so another export can
    /// begin, rather than awaited.
    /// </summary>
    public bool Abandoned => _abandoned;

    /// <summary>
    /// Raised once, when this export lets go of its progress.
    /// </summary>
    public event Action? Gone;

    private void GoneForGood()
    {
        var f = Gone;
        // Cleared before invoking, so the event is raised at most once even if a handler calls
        // back in.
        Gone = null;
        f?.Invoke();
    }

    /// <summary>
    /// Puts the dialog away and leaves the export's progress showing in the
    /// background, until <see cref="ComeBack"/>.
    /// </summary>
    /// <param name="anyway">Even while the original is being replaced.</param>
    /// <returns>Whether the export went on in the background.</returns>
    public bool ToBackground(bool anyway = false)
    {
        // A replace in progress stays in the foreground unless the caller insists.
        if (!_working || _replacingNow && !anyway) return false;
        _host = TopLevel.GetTopLevel(this) ?? _host;
        InBackground = true;
        // Only one export is in the background at a time, so the earlier one lets
        // go of its progress.
        if (Away is { } old && old != this) old.GoneForGood();
        Away = this;
        _failedAway = false;
        SayAwayChanged();
        // Set while the dialog is being put away.
        _puttingAway = true;
        try { Close(); }
        finally { _puttingAway = false; }
        return true;
    }

    /// <summary>
    /// Brings the progress forward again, and says so.
    /// </summary>
    public void ComeBack()
    {
        InBackground = false;
        _failedAway = false;
        if (Away == this) Away = null;
        SayAwayChanged();
    }

    // -------------------------------------------------------------- scripting

    /// <summary>"path=&lt;file&gt;" &amp;/or "done=1".</summary>
    private void SayAway(bool done, string path, string? also = null, bool copied = false, string? reason = null)
    {
        string data = "path=" + path + (done ? "\ndone=1" : "")
            + (copied ? "\ncopied=1" : "")
            + (also is null ? "" : "\nalso=" + also)
            // A line break ends a field, so none is left in the reason.
            + (string.IsNullOrEmpty(reason) ? ""
                : "\nreason=" + reason.Replace('\n', ' ').Replace('\r', ' '));
        _saying = Notify(data);
    }

    /// <summary>
    /// What the earlier of the two files from a split export is said to be,
    /// or null when there is none.
    /// </summary>
    private string? WrittenFirst()
    {
        string? first = _writtenFirst;
        return first is null
            ? null
            : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Language.Of("The landscape version was written as {0}."),
                Path.GetFileName(first));
    }

    /// <summary>
    /// The path's own name with "word" in brackets before the extension,
    /// numbered from 2 until it is free.
    /// </summary>
    private static string Beside(string path, string word, Func<string, bool>? over = null)
    {
        string dir = Path.GetDirectoryName(path) ?? "";
        string stem = Path.GetFileNameWithoutExtension(path);
        string ext = Path.GetExtension(path);

        // A name the caller may write over is taken as it is.
        string first = Path.Combine(dir, stem + " (" + word + ")" + ext);
        // Without an override callback, or when it declines the first name, numbering starts at
        // "(word 2)".
        if (over is not null && over(first)) return first;

        int seen = 2;
        // Taking a free name and writing it are separate steps, so a file created in between is
        // not detected.
        while (File.Exists(first))
        {
            first = Path.Combine(dir, stem + " (" + word + " " + seen + ")" + ext);
            seen++;
        }
        return first;
    }
}
