/*
 * Keeps the state of a multi-page export card and moves it from page to page. The constructor
 * picks a source (a cut range, or the portrait or landscape version on show), reads any preset to
 * pick a target and a first page, then builds the buttons and shows that page. Go builds each page
 * the first time it is needed, caches most of them, and sets the title, the back step and the
 * buttons for it. The chosen destination is saved and recalled per place in the WheresPicked
 * string, as '|'-separated "place=value" entries.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed partial class ExportCard
{
    /// <summary>
    /// The clip actually exported: the range's source when a range was given, otherwise the
    /// portrait or landscape version on show.
    /// </summary>
    private ExportSource _source;
    private ExportVersions? _versions;
    private bool _both;
    /// <summary>
    /// The source and versions exactly as passed in, before a range takes their place.
    /// </summary>
    private readonly (ExportSource Source, ExportVersions? Versions) _entire;
    private readonly ExportRange? _range;  // a part of the clip, if that's what was cut
    /// <summary>
    /// Set when a range was passed; while it is set, RecallWhere won't bring Replace back.
    /// </summary>
    private bool _ranged;
    private int? _versionShown;
    private readonly Panel _body = new() { Height = 412, Margin = new Thickness(2, 0, 2, 6) };
    private readonly Panel _clip = new() { ClipToBounds = true, Margin = new Thickness(-2, 0, -2, -6) };
    /// <summary>
    /// Pages built so far; Go stores only Size, Custom, Where, and Frame for a non-custom target.
    /// </summary>
    private readonly Dictionary<Step, Control> _pages = [];
    private Step _step;                  // the page on screen
    /// <summary>
    /// The page Go shows first; it gets no back arrow.
    /// </summary>
    private readonly Step _first;        // the one that needed showing
    private Target? _chosen;

    private Place? _tier;
    private TextBlock _tierSaid = null!;
    private readonly ComboBox _codec = new() { VerticalAlignment = VerticalAlignment.Center };
    private string _codecChoice = "hevc";
    private readonly ComboBox _resolution = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly ComboBox _rate = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly NumericUpDown _widthBox = new();
    private readonly NumericUpDown _heightBox = new();
    private readonly NumericUpDown _rateBox = new();
    private IReadOnlyList<int> _heights = [];
    private IReadOnlyList<int> _rates = [];
    private bool _linking;
    private bool _customHeard;
    private bool _resolutionHeard;
    private bool _rateHeard;
    private IReadOnlyList<string> _offered = [];
    private StackPanel _pair;

    private readonly NumericUpDown _custom = new()
    {
        Minimum = 5, Maximum = 5, Value = 5, Increment = 5, Width = 140, FormatString = "0",
    };
    private readonly CheckBox _unlimited = new()
    {
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24, 0, 0, 0),
    };
    private readonly CheckBox _keep = new() { IsChecked = true };
    private readonly CheckBox _vertical = new();
    private IReadOnlyList<PixelSize> _frames = [];

    /// <summary>
    /// Set to Clipboard by the SDR copy preset or an as-it-is target; RecallWhere may replace it
    /// with the saved pick.
    /// </summary>
    private Where _where;
    // A copy in hand also goes to the clipboard.
    private readonly CheckBox _also = new()
    {
        Content          = Language.Of("Also copy to clipboard"),
        IsVisible        = false,
    };
    /// <summary>
    /// The preset place's name, used as the key for saving and recalling the destination; null for
    /// a custom or absent preset, so nothing is kept.
    /// </summary>
    private string? _placeKey;

    // Kept for the next card, as long as it's on.
    public static bool KeepsWheres { get; set; } = true;

    // The last pick for a place, and whether it was coming along as well.
    private static (Where Where, bool Also)? WhereKept(string place)
    {
        // Entries are split on '|', trimmed and stripped of blanks; each should read
        // "place=value".
        foreach (var one in WheresPicked.Split('|',
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var split = one.LastIndexOf('=');
            // Splits at the last '='; entries with no '=' or an empty place name are skipped.
            if (split <= 0 || one[..split] != place)
                continue;

            var it = one[(split + 1)..];
            var also = it.EndsWith("+also", StringComparison.Ordinal);
            // For the entry "A=copy+also" and place "A": the value "copy+also" ends in "+also",
            // the last five characters are cut, "copy" parses case-insensitively to Where.Copy,
            // and (Copy, true) comes back. The first matching entry decides, so a value that won't
            // parse gives null rather than a search of later entries.
            return Enum.TryParse(also ? it[..^5] : it, ignoreCase: true, out Where where)
                ? (where, also) : null;
        }

        return null;
    }

    /// <summary>
    /// Copy and Replace are withheld when the clip goes out untouched (_asItIs or
    /// _untouchedAsItIs); Replace also needs Replaceable; every other destination is always
    /// offered.
    /// </summary>
    private bool Offers(Where where) => where switch
    {
        Where.Copy    => !_asItIs && !_untouchedAsItIs,
        Where.Replace => !_asItIs && !_untouchedAsItIs && Replaceable,
        _             => true,
    };

    /// <summary>
    /// A joined source can be replaced only when its Others list is known, and never while both
    /// versions are exported.
    /// </summary>
    private bool Replaceable => (!_source.Joins || _source.Others != null) && !_both;

    /// <summary>
    /// Empty rather than null when the source names no others.
    /// </summary>
    private IReadOnlyList<string> OthersReplaced => _source.Others ?? [];

    // The last choice for this place, if it's still on offer.
    private void RecallWhere()
    {
        // Needs keeping switched on, a place key and a saved entry for it.
        if (!KeepsWheres || _placeKey == null || WhereKept(_placeKey) is not { } kept)
            return;

        // && binds before ||, so any offered pick comes back except Replace, which also needs a
        // whole clip (no range) with no others to replace.
        if (Offers(kept.Where) && (kept.Where != Where.Replace || !_ranged && OthersReplaced.Count == 0))
            _where = kept.Where;

        // The extra checkbox is restored even when the saved destination wasn't, but stays off
        // while the destination is the clipboard.
        _also.IsChecked = kept.Also && _where != Where.Clipboard;
    }

    // Kept per place, so one place's answer can't come back as another's. The
    // clipboard's saved without its extra, which only means something beside a
    // file on disk.
    private void KeepWhere()
    {
        // A place name holding '|' or '=' would break the entry format WhereKept parses, so it is
        // not saved.
        if (!KeepsWheres || _placeKey is not { } place || place.Contains('|') || place.Contains('='))
            return;

        // Copy with the box ticked gives "copy+also"; Clipboard always gives "clipboard", ticked
        // or not.
        var value = _where.ToString().ToLowerInvariant() + (_where == Where.Clipboard || !_also.IsChecked.GetValueOrDefault() ? "" : "+also");
        // Drops this place's old entry and any without a place name; the other entries keep their
        // order and the new one is appended last, so each place has at most one entry.
        var kept = WheresPicked.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(one => one.LastIndexOf('=') is var split and > 0 && one[..split] != place);
        WheresPicked = string.Join("|", kept.Append($"{place}={value}"));
    }

    // Whether the name in the box is one typed rather than the one filled in.
    private bool NameTyped => _nameFilled != null
        ? !string.Equals(_name.Text ?? "", _nameFilled, StringComparison.Ordinal)
        : (_name.Text ?? "").Length > 0;

    private readonly TextBox _name = new()
    {
        FontSize = 15, MinHeight = 40, VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Center,
    };
    private readonly TextBlock _nameSaid = new()
    {
        FontSize = 12, Foreground = Palette.Red, IsVisible = false, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(2, 0, 0, 0),
    };
    private readonly TextBlock _nameWarned = new()
    {
        FontSize = 12, Opacity = 0.75, TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center,
    };
    private Control? _nameWarnedLine;
    private Control? _saidUnder;
    private readonly TextBlock _binSaid = new()
    {
        FontSize = 12, Opacity = 0.75, TextWrapping = TextWrapping.Wrap, IsVisible = false,
        Margin = new Thickness(2, 0, 0, 0),
    };
    private bool? _noBin;
    private Control? _nameRow;
    private bool _nameHeard;
    private string? _nameFilled;  // what was filled in there, to tell it from one typed over it
    private bool _asItIs;
    private bool _untouchedAsItIs;
    /// <summary>
    /// Starts from the shared BlurredBars setting, so each card opens as the last one left it.
    /// </summary>
    private bool _blur = BlurredBars;
    private readonly CheckBox _blurred;
    private readonly Button _reset = new() { Classes = { "recentre" } };
    private readonly Button _next;
    private readonly Button _export;
    private readonly Button _cancel;
    private readonly Button _background;
    private readonly Border _cancelBox;
    private readonly ProgressBar _progress = new()
    {
        Minimum = 0, Maximum = 100, Height = 6, IsIndeterminate = true, Width = 260,
    };
    // What's being done right now, above the bar.
    private readonly TextBlock _stage = new()
    {
        FontSize = 13, Opacity = 0.75, HorizontalAlignment = HorizontalAlignment.Center,
    };
    private string _stageWords = "";
    private StackPanel? _waiting;
    private bool _working;
    private bool _canceled;
    private bool _finishing;
    private string _result = "";
    private readonly bool _sdrCopy;
    private bool _whole;
    /// <summary>
    /// Framing starts centred at no zoom.
    /// </summary>
    private double _focusX = 0.5, _focusY = 0.5, _zoom = 1;
    private Framing _preview = null!;
    private TextBlock? _hint;
    private bool _withWebcam = true;
    private bool _withPresses = true;
    private ListBox _whereList = null!;
    private Image? _stillImage;
    private (PixelSize Extent, Avalonia.Media.Imaging.Bitmap Bitmap)? _portraitStill;
    private Segments? _segments;
    private Segments? _otherSegments;
    private TextBlock? _writtenSaid;
    private int? _runOf;
    private string? _writtenFirst;
    public event System.Action<string>? Exported;
    public event System.Action<string>? RevealRequested;
    public event System.Action<string>? PlayRequested;
    public event System.Action<string>? EditRequested;
    public event System.Action? PortraitRequested;
    private Avalonia.Controls.TopLevel? _host;
    private bool _replacingNow;
    private bool _failedAway;
    private bool _abandoned;
    private bool _puttingAway;
    private System.Threading.Tasks.Task? _saying;
    private bool _wroteOver;

    private string? _alsoWritten;

    private static Func<string, bool>? _check;

    private static Func<string, MediaDetails>? _probe;

    /// <summary>
    /// Returns the smallest Discord place limit the file fits under, capped at the file size plus a
    /// quarter, or 0 for an empty size or no fitting place. For 9,000,000 bytes and limits of
    /// 10,000,000 and 50,000,000: the cap is 11,250,000, so both give 10,000,000, and the result is
    /// 10,000,000.
    /// </summary>
    public static long SdrCopyCap(long fileBytes)
    {
        if (fileBytes <= 0)
            return 0;

        return Places
            .Where(place => place.Family == "Discord" && fileBytes <= place.Bytes)
            .Select(place => Math.Min(place.Bytes, fileBytes + fileBytes / 4))
            .DefaultIfEmpty(0)
            .Min();
    }

    public ExportCard(ExportSource source, string? preset = null, bool now = false, ExportVersions? versions = null, ExportRange? range = null)
    {
        SettingRow.KeepColumn(this);
        _entire = (source, versions);
        _range = range;
        // From here on the range's source and versions stand in for the whole clip's; _entire
        // still holds the originals.
        _ranged = range != null;
        if (range != null)
            (source, versions) = (range.Source, range.Versions);
        _versions = versions;
        // With versions, the exported source follows whichever shape is on show.
        _source = versions == null ? source : versions.PortraitShown ? versions.Portrait : versions.Landscape;
        Width = 660;

        // Starts a lossless export straight away, once the card is in the visual tree.
        if (now)
        {
            _chosen = Lossless();
            _first = Step.Working;
            AttachedToVisualTree += StartNow;
        }

        // Checked against the given source, so a range's HDR flag decides; the copy goes lossless
        // to the clipboard with no pages to walk through.
        if (preset == "Copy as SDR" && source.CanEncode && source.Hdr)
        {
            _sdrCopy = true;
            _chosen = Lossless();
            _where = Where.Clipboard;
            _first = Step.Working;
            AttachedToVisualTree += StartNow;
        }
        else if (preset != null && preset != "Copy as SDR" && source.CanEncode)
        {
            // An unknown preset name leads to a custom target; a known place the clip is too long
            // or too small for is ignored, leaving _first unset.
            var place = Places.FirstOrDefault(one => one.Name == preset);
            if (place == null || !TooLong(source.Seconds, place.MaxSeconds) && !TooSmall(place, source.Facts))
            {
                var target = place == null ? Custom() : Of(place, source.Facts);
                if (place != null)
                {
                    Remember(place);
                    _placeKey = place.Name;
                }

                // When the clip already meets the place's target, it goes lossless; it is only
                // treated as as-it-is (and sent to the clipboard) when the source has been
                // measured.
                var asItIs = place != null && this.AsItIs(target);
                _chosen = asItIs ? Lossless() : target;
                _asItIs = asItIs && source.Measured;
                if (_asItIs)
                    _where = Where.Clipboard;
                // Custom page for an unknown preset; framing when the place is framed and its
                // frame's shape differs from the clip's; otherwise straight to the destination.
                _first = place == null ? Step.Custom : place.Framed && !OfShape(place.Frame) ? Step.Frame : Step.Where;
            }
        }

        // Must follow the preset handling, since it reads _placeKey and the as-it-is flags set
        // there.
        RecallWhere();

        _blurred = new CheckBox
        {
            Content   = Language.Of("Blurred bars"),
            IsVisible = false,
            IsChecked = _blur,
        };
        _blurred.IsCheckedChanged += (_, _) => OnBlurredChanged();
        var aside = new StackPanel { Children = { _also } };

        _next = ModalCard.Primary(Language.Of("Next"), true);
        _next.IsVisible = false;
        _next.Click += (_, _) => OnNext();
        _export = ModalCard.Primary(Language.Of("Export"), true);
        _export.IsVisible = false;
        _export.Click += (_, _) => OnExport();
        _background = ModalCard.Quiet(Language.Of("Export in the background"), true);
        _background.IsVisible = false;
        _background.Click += (_, _) => OnBackground();
        Closed += () => OnClosed();
        AttachedToVisualTree += (_, _) => OnAttached();
        _cancel = ModalCard.Quiet(Language.Of("Cancel"), true);
        _cancel.Click += (_, _) => OnCancel();
        _cancelBox = new Border { Child = _cancel, Background = Brushes.Transparent };

        Recentring();
        Dress();
        _clip.Children.Add(_body);
        Build(Language.Of("Export"), _clip, null, aside, [_cancelBox, _next, _export, _background]);
        // The first page appears without sliding in.
        Go(_first, true, false);
    }

    /// <summary>Blurred bars behind a fitted picture, kept for the next card too.</summary>
    private void OnBlurredChanged()
    {
        // Also writes the shared setting, so the next card opens with the same choice.
        _blur = BlurredBars = _blurred.IsChecked == true;
        if (_preview is not null) _preview.Blurred = _blur;
        Said();
    }

    /// <summary>On from the custom page to the framing, when the frame's shape is not the clip's, else to
    /// where it goes; on from the framing to where it goes.</summary>
    private void OnNext()
        => Go(_step == Step.Custom && Shaped && !OfShape(Canvas) && !_both ? Step.Frame : Step.Where, forward: true);

    private void OnExport() => _ = RunAsync();

    private void OnBackground() => ToBackground();

    /// <summary>Stops a running export (the service is asked to, and the card says so when it has);
    /// otherwise closes the card.</summary>
    private async void OnCancel()
    {
        if (!_working)
        {
            Close();
            return;
        }
        // A second press, or one while finishing, is ignored; a failed request is swallowed, and
        // the button stays disabled.
        if (_canceled || _finishing) return;
        _canceled = true;
        _cancel.IsEnabled = false;
        try { await _source.Send("EXPORT_CANCEL", null); } catch (Exception) { }
    }

    /// <summary>A card closed with its export still running lets go of it, unless it was only put away.</summary>
    private void OnClosed()
    {
        // Closing mid-export marks it abandoned, except when the card was only put away or already
        // runs in the background.
        if (_working && !_puttingAway && !InBackground) _abandoned = true;
    }

    /// <summary>The window it shows in, kept for when it is no longer shown.</summary>
    private void OnAttached() => _host = TopLevel.GetTopLevel(this) ?? _host;

    /// <summary>
    /// Builds the page on first visit, or on a revisit to Where refreshes the name; then slides it
    /// in, sets the back step, the title and which buttons show.
    /// </summary>
    private void Go(Step step, bool forward, bool animate = true)
    {
        _step = step;
        if (!_pages.TryGetValue(step, out var page))
        {
            page = step switch
            {
                Step.Custom    => ModalCard.Scrolling(CustomPage()),
                Step.Frame     => FramePage(),
                Step.Where     => WherePage(),
                Step.Working   => _waiting ??= new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment   = VerticalAlignment.Center,
                    Spacing             = 14,
                    Children            = { new Loader(80), _stage, _progress },
                },
                Step.Done      => new Panel(),
                _              => Roomy(ModalCard.Scrolling(SizePage())),
            };
            // A custom frame is built fresh each time it's shown.
            if (step is Step.Size or Step.Custom or Step.Where
                || step == Step.Frame && _chosen is { Bytes: >= 0 })
                _pages[step] = page;
        }
        else if (step == Step.Where)
        {
            ShowName();
        }

        Slide(page, forward, animate);
        ModalCard.FitBody(_body, page, 612, animate);

        // A target with negative Bytes is the custom one; no target counts as not custom.
        var custom = _chosen?.Bytes < 0;
        // Back from Where goes to Frame when the canvas has a shape other than the clip's and only
        // one version is exported, else to Custom for a custom target, else to Size. Steps not
        // listed map to themselves.
        var before = step switch
        {
            Step.Custom => Step.Size,
            Step.Frame  => custom ? Step.Custom : Step.Size,
            Step.Where  => Shaped && !OfShape(Canvas) && !_both ? Step.Frame : custom ? Step.Custom : Step.Size,
            _           => step,
        };
        // No back arrow on the first page, nor on pages that map to themselves (Working, Done,
        // Size).
        var toBefore = step == _first || before == step
            ? null as Action
            : () => Go(before, false);

        Retitle(step switch
        {
            Step.Custom  => Language.Of("Custom"),
            Step.Frame   => Language.Of("Framing"),
            Step.Where   => Language.Of("Where it goes"),
            Step.Working => Language.Of("Exporting"),
            Step.Done    => Language.Of("Export finished"),
            _            => Language.Of("Export"),
        }, toBefore);

        _next.IsVisible   = step is Step.Custom or Step.Frame;
        _export.IsVisible = step == Step.Where;
        // Can't be sent to the background while a replacement is being written.
        _background.IsVisible = step == Step.Working && !_replacingNow;
        var done = step == Step.Done;
        _cancel.Content = done ? Language.Of("Close") : Language.Of("Cancel");
        _cancel.Classes.Set("accent", done);
        _cancel.IsDefault = done;
        if (done)
        {
            _cancel.IsEnabled = true;
            ToolTip.SetTip(_cancelBox, null);
        }
        // The card can't be dismissed mid-export.
        Dismissable = step != Step.Working;
        ShowAside();
    }

    private static Control Roomy(Control page)
    {
        if (page is ScrollViewer scrolling)
        {
            scrolling.Margin  = new Thickness(-2, 0, -2, 0);
            scrolling.Padding = new Thickness(2, 0, 2, 0);
        }

        return page;
    }

    /// <summary>
    /// Only a custom target can be turned vertical.
    /// </summary>
    private bool Vertical => _chosen is { Bytes: < 0 } && _vertical.IsChecked.GetValueOrDefault();

    /// <summary>
    /// Default (0 by 0) when nothing is chosen, so Shaped is then false.
    /// </summary>
    private PixelSize Canvas => Vertical ? ChosenFrame() : _chosen?.Frame ?? default;

    private bool Shaped => Canvas is { Width: > 0, Height: > 0 };

    /// <summary>
    /// Compares width-to-height ratios within 0.01: a 1920x1080 clip matches a 1280x720 frame (both
    /// about 1.778) but not a 1080x1920 one. Any zero side gives false.
    /// </summary>
    private bool OfShape(PixelSize frame) =>
        frame.Width > 0 && frame.Height > 0 && _source.Width > 0 && _source.Height > 0
        && Math.Abs((double)_source.Width / _source.Height - (double)frame.Width / frame.Height) < 0.01;

    /// <summary>
    /// Without motion the page lands at rest. Otherwise it starts transparent, 48px to the right
    /// going forward or to the left going back, and the transitions are attached only at Loaded
    /// priority. That way the start values render first, and the move to rest animates.
    /// </summary>
    private void Slide(Control page, bool forward, bool animate)
    {
        _body.Children.Clear();
        // Cleared first, so resetting opacity and offset isn't itself animated.
        page.Transitions = null;
        if (!animate || !Motion.Enabled)
        {
            page.Opacity = 1;
            page.RenderTransform = TransformOperations.Parse("translateX(0px)");
            _body.Children.Add(page);
            return;
        }

        page.Opacity = 0;
        page.RenderTransform = TransformOperations.Parse(forward ? "translateX(48px)" : "translateX(-48px)");
        _body.Children.Add(page);
        Dispatcher.UIThread.Post(() =>
        {
            page.Transitions = Motion.On(Visual.OpacityProperty, Visual.RenderTransformProperty, Motion.Normal);
            page.Opacity = 1;
            page.RenderTransform = TransformOperations.Parse("translateX(0px)");
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Swaps content in place with no slide and no resizing; Fill adds the resize.
    /// </summary>
    private void Show(Control content)
    {
        _body.Children.Clear();
        content.Opacity = 1;
        _body.Children.Add(content);
    }

    private void Fill(Control content)
    {
        Show(content);
        ModalCard.FitBody(_body, content, 612, true);
    }

    /// <summary>
    /// Shifting by 20 turns bytes into whole mebibytes, rounding down: 5,000,000 bytes gives 4.
    /// </summary>
    private int LosslessMegabytes => (int)(_source.LosslessBytes >> 20);

    // The places in groups: one of its own for each without a family, and the
    // whole family for the first of each.
    public static IReadOnlyList<IReadOnlyList<Place>> Tiles => Places
        .Where(place => place.Family == null || Places.First(one => one.Family == place.Family) == place)
        .Select<Place, IReadOnlyList<Place>>(place => place.Family != null
            ? Places.Where(one => one.Family == place.Family).ToArray()
            : new[] { place })
        .ToList();
}
