/*
 * Builds the custom export page, with a file size limit, a codec and optional resolution and
 * framerate rows, each wrapped in a framed card. Static helpers work out the codecs, heights,
 * frames and frame rates to offer from the source's properties. Instance methods load these into
 * long-lived controls and read the user's choices back. The controls are reused across page
 * rebuilds, so each is detached from its old parent first, and the `*Heard` flags make sure event
 * handlers are attached only once. The width and height spinners update each other through `Link`,
 * which stops the second update from echoing back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed partial class ExportCard : ModalCard
{
    /// <summary>
    /// Switches the source between the landscape and portrait versions, using landscape when both
    /// are exported, and does nothing if neither the flag nor the source changes. Cached pages are
    /// cleared so that `Go` rebuilds the current step from the new source.
    /// </summary>
    private void PickVersion(bool portrait, bool both)
    {
        var versions = _versions;
        if (versions == null) return;
        var source = both || !portrait ? versions.Landscape : versions.Portrait;
        if (both == _both && source == _source) return;

        // Focus is checked before `Go` rebuilds the controls, so it can be put back on the version
        // keys at index 2, 1 or 0 afterwards.
        var kept = VersionKeysForTest is { IsKeyboardFocusWithin: true };
        _both = both;
        _source = source;
        // `Where.Replace` is not kept while both versions are exported, so it falls back to
        // `Copy`.
        if (_both && _where == Where.Replace) _where = Where.Copy;
        _pages.Clear();
        Go(_step, forward: true, animate: true);
        if (kept) KeepTheKeys(() => VersionKeysForTest, both ? 2 : portrait ? 1 : 0);
    }

    /// <summary>
    /// Lays out the controls two per row, alternating left and right columns. For example, five
    /// controls give three rows with the last right cell empty. With `even`, every row joins the
    /// "Tile" shared size group, so all rows take the tallest row's height.
    /// </summary>
    private static Grid Paired(IReadOnlyList<Control> rows, double gap = 8, bool even = false)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 10,
            RowSpacing = gap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetIsSharedSizeScope(grid, even);
        for (var i = 0; i < rows.Count; i++)
        {
            if (i % 2 == 0) grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto) { SharedSizeGroup = even ? "Tile" : null });
            Grid.SetRow(rows[i], i / 2);
            Grid.SetColumn(rows[i], i % 2);
            grid.Children.Add(rows[i]);
        }
        return grid;
    }

    /// <summary>
    /// Offers the codecs in `CodecOrder` up to and including the source's own codec, or all of them
    /// if the source codec isn't found. Entries after the first are dropped when `encodable` is
    /// non-empty and doesn't list them, so the first entry is always offered.
    /// </summary>
    public static IReadOnlyList<string> CodecsFor(string source, IReadOnlyList<string> encodable)
    {
        var position = Array.IndexOf(CodecOrder, source);
        var offered = new List<string>();
        for (var i = 0; i < CodecOrder.Length; i++)
        {
            var codec = CodecOrder[i];
            if (position >= 0 && i > position) continue;
            if (i > 0 && encodable is { Count: > 0 } && !encodable.Contains(codec)) continue;
            offered.Add(codec);
        }
        return offered;
    }

    public static string DefaultCodec(IReadOnlyList<string> offered) => offered.Contains("hevc") ? "hevc" : "h264";

    /// <summary>
    /// Scales the width to the given height while keeping the aspect ratio, rounds halves away from
    /// zero, then lowers an odd result to an even one. For example, 9:16 at height 2000 gives 1125,
    /// which becomes 1124.
    /// </summary>
    public static int WidthFor(int sourceWidth, int sourceHeight, int height)
    {
        var width = (int)Math.Round((double)sourceWidth * height / sourceHeight, MidpointRounding.AwayFromZero);
        return width - width % 2;
    }

    /// <summary>
    /// Returns the source height first, then the standard heights strictly below it. For example,
    /// 1200 gives [1200, 1080, 720, 480], and a height of zero or less gives an empty list.
    /// </summary>
    public static IReadOnlyList<int> HeightsFor(int sourceHeight)
    {
        if (sourceHeight <= 0) return [];
        var heights = new List<int> { sourceHeight };
        heights.AddRange(new[] { 2160, 1440, 1080, 720, 480 }.Where(height => height < sourceHeight));
        return heights;
    }

    /// <summary>
    /// Rounds the fps, then adds its divisors from source−1 down to 24, then 60 and 30 if they are
    /// lower, deduplicated and in descending order. For example, 120 gives [120, 60, 40, 30, 24],
    /// and 29.97 rounds to 30 and gives [30].
    /// </summary>
    public static IReadOnlyList<int> RatesFor(double fps)
    {
        var source = (int)Math.Round(fps);
        if (source <= 0) return [];

        var rates = new List<int> { source };
        for (var rate = source - 1; rate >= 24; rate--)
            if (source % rate == 0) rates.Add(rate);
        rates.AddRange(new[] { 60, 30 }.Where(rate => rate < source));
        return rates.Distinct().OrderByDescending(rate => rate).ToList();
    }

    private Control CustomPage()
    {
        // These controls may still sit in the previous build of this page, and a control can only
        // have one parent.
        foreach (var field in new Control[] { _custom, _unlimited, _codec, _keep, _resolution, _vertical, _widthBox, _heightBox, _rate, _rateBox })
            Freed(field);

        var first = !_customHeard;
        _customHeard = true;
        // The limit can go up to the lossless size but never below 5 MB, and it starts at 25 MB or
        // at the cap if that is lower. "No limit" starts checked when the lossless size is under 5
        // MB.
        var cap = Math.Max(5, LosslessMegabytes);
        _custom.Maximum = cap;
        _custom.Value = Math.Min(25, cap);
        if (first) SettingRow.AsField(_custom, FileSizes.Symbol(FileSizes.Unit.MB), 150);

        var limit = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        limit.Children.Add(_custom);
        _unlimited.Content = Language.Of("No limit");
        _unlimited.IsChecked = LosslessMegabytes < 5;
        if (first) _unlimited.IsCheckedChanged += (_, _) => _custom.IsEnabled = _unlimited.IsChecked != true;
        _custom.IsEnabled = _unlimited.IsChecked != true;
        _unlimited.Margin = new Thickness(16, 0, 0, 0);
        _unlimited.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_unlimited, 1);
        limit.Children.Add(_unlimited);

        // `_offered` is kept in a field so the selection handler can map an index back to a codec
        // id.
        var offered = _offered = CodecsFor(_source.Codec, _source.Encodable);
        _codecChoice = DefaultCodec(offered);
        _codec!.ItemsSource = offered.Select(Named).ToList();
        // If `DefaultCodec` returns "h264" but it isn't offered, `IndexOf` gives −1, so the first
        // entry is selected instead.
        _codec.SelectedIndex = Math.Max(0, offered.ToList().IndexOf(_codecChoice));
        Field(_codec, 150);
        _codec.IsEnabled = offered.Count > 1;
        _keep!.IsVisible = _source.Hdr || _source.TenBit;
        _keep.Margin = new Thickness(16, 0, 0, 0);
        _keep.VerticalAlignment = VerticalAlignment.Center;
        _keep.Content = Language.Of(_source.Hdr ? "Keep HDR" : "Keep 10-bit");
        if (first) _codec.SelectionChanged += (_, _) =>
        {
            // An index outside the offered list leaves the previous choice in place.
            _codecChoice = _codec.SelectedIndex >= 0 && _codec.SelectedIndex < _offered!.Count
                ? _offered[_codec.SelectedIndex] : _codecChoice;
            RefreshKeep();
        };
        RefreshKeep();
        var codec = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        codec.Children.Add(_codec);
        Grid.SetColumn(_keep, 1);
        codec.Children.Add(_keep);

        var page = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        page.Children.Add(Framed("\uECFA", Language.Of("File size limit"), limit, _custom));
        page.Children.Add(Framed("\uF4FB", Language.Of("Codec"), codec, _codec));
        // Rows whose source data is unknown are left out: `ResolutionRow` returns null without
        // dimensions, and `RateRow` returns null without fps.
        if (ResolutionRow() is { } resolution) page.Children.Add(resolution);
        if (RateRow() is { } rate) page.Children.Add(rate);
        return page;
    }

    private static void Freed(Control field) => (field.Parent as Panel)?.Children.Remove(field);

    private static string Named(string codec) => codec switch
    {
        "hevc" => "HEVC",
        "av1" => "AV1",
        _ => "H.264",
    };

    /// <summary>
    /// "Custom" always comes last, so its index equals the number of listed entries, which `Listed`
    /// and the `Chosen*` methods compare against.
    /// </summary>
    private static List<string> WithCustom(IEnumerable<string> labels) => [.. labels, Language.Of("Custom")];

    private static void Field(TemplatedControl field, double width)
    {
        field.Width = width;
        field.MinHeight = 32;
        field.VerticalAlignment = VerticalAlignment.Center;
        if (field is ComboBox box) box.VerticalContentAlignment = VerticalAlignment.Center;
        else if (field is NumericUpDown number) number.VerticalContentAlignment = VerticalAlignment.Center;
    }

    private static NumericUpDown Spinner(NumericUpDown box, double increment, string unit = "", double width = 128)
    {
        SettingRow.AsField(box, unit, width);
        box.Increment = (decimal)increment;
        box.HorizontalAlignment = HorizontalAlignment.Left;
        return box;
    }

    private Control? ResolutionRow()
    {
        if (_source.Width <= 0 || _source.Height <= 0) return null;
        Field(_resolution, 150);
        var first = !_resolutionHeard;
        _resolutionHeard = true;
        if (first)
        {
            Spinner(_heightBox, 2);
            Spinner(_widthBox, 2);
            // Editing the height sets the width from the current aspect ratio, clamped to the
            // width box's range.
            _heightBox.ValueChanged += (_, _) => Link(() =>
            {
                var height = (int)(_heightBox.Value ?? Sides().Height);
                _widthBox.Value = Clamped(_widthBox, WidthFor(Sides().Width, Sides().Height, height));
            });
            _widthBox.ValueChanged += (_, _) => Link(() =>
            {
                var width = (int)(_widthBox.Value ?? Sides().Width);
                // `WidthFor` is called with the sides swapped to get a height from a width. For
                // example, on 1920×1080 a width of 1280 gives a height of 720.
                _heightBox.Value = Clamped(_heightBox, WidthFor(Sides().Height, Sides().Width, width));
            });
        }
        // `_pair` is replaced on each build, so the handler below reads the field rather than a
        // captured copy.
        _pair = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false,
        };
        _pair.Children.Add(_widthBox);
        _pair.Children.Add(new TextBlock { Text = "×", Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center });
        _pair.Children.Add(_heightBox);
        var custom = _pair;
        if (first) _resolution.SelectionChanged += (_, _) =>
        {
            // The spinner pair is shown only while the trailing "Custom" entry is selected. The
            // cached frame page is then dropped and the body is refitted to the new height.
            if (_pair != null) _pair.IsVisible = _resolution.SelectedIndex >= Listed;
            _pages.Remove(Step.Frame);
            Refit();
        };
        _vertical.Content = Language.Of("Portrait");
        _vertical.Margin = new Thickness(16, 0, 0, 0);
        _vertical.VerticalAlignment = VerticalAlignment.Center;
        if (first) _vertical.IsCheckedChanged += (_, _) =>
        {
            Sizes();
            _pages.Remove(Step.Frame);
        };
        Sizes();
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        grid.Children.Add(_resolution);
        Grid.SetColumn(_vertical, 1);
        grid.Children.Add(_vertical);
        return Framed("\uE685", Language.Of("Resolution"),
            new StackPanel { Spacing = 10, Children = { grid, custom } }, _resolution);
    }

    /// <summary>
    /// Refits only while the custom page is the current step and is actually in the body.
    /// </summary>
    private void Refit()
    {
        if (_step == Step.Custom && _pages.TryGetValue(Step.Custom, out var page) && _body.Children.Contains(page))
            FitBody(_body, page, 612, true);
    }

    private int Listed => Vertical ? _frames.Count : _heights.Count;

    /// <summary>
    /// In portrait the aspect ratio is a fixed 9:16 rather than the source's.
    /// </summary>
    private PixelSize Sides() => Vertical ? new(9, 16) : new(_source.Width, _source.Height);

    /// <summary>
    /// Refills the resolution list for the current orientation, selects the first entry, and sets
    /// the spinner bounds inside `Link` so the value handlers don't fire while the bounds change.
    /// For a 1920×1080 landscape source, the height range is 240–1080 and the width range is
    /// 426–1920. In portrait, the height range is 480–3840 starting at 1920, and the width range is
    /// 270–2160 starting at 1080.
    /// </summary>
    private void Sizes()
    {
        var tall = Vertical;
        if (tall)
        {
            _frames = VerticalFramesFor(_source.Height);
            _resolution!.ItemsSource = WithCustom(_frames.Select(frame => $"{frame.Width} × {frame.Height}"));
        }
        else
        {
            _heights = HeightsFor(_source.Height);
            _resolution!.ItemsSource = WithCustom(_heights.Select(height => WidthFor(_source.Width, _source.Height, height) + " × " + height));
        }
        _resolution.SelectedIndex = 0;

        var least = tall ? 480 : Math.Min(240, _source.Height);
        var most = tall ? 3840 : _source.Height;
        var sides = Sides();
        Link(() =>
        {
            _heightBox.Minimum = least;
            _heightBox.Maximum = most;
            _heightBox.Value = tall ? 1920 : most;
            _widthBox.Minimum = WidthFor(sides.Width, sides.Height, least);
            _widthBox.Maximum = WidthFor(sides.Width, sides.Height, most);
            _widthBox.Value = WidthFor(sides.Width, sides.Height, (int)(_heightBox.Value ?? most));
        });
    }

    /// <summary>
    /// Always offers 1080×1920 and 720×1280, plus a frame at the source height when it is taller
    /// than 1920. For example, 2160 adds 1214×2160.
    /// </summary>
    public static IReadOnlyList<PixelSize> VerticalFramesFor(int sourceHeight)
    {
        var frames = new List<PixelSize> { new(1080, 1920), new(720, 1280) };
        if (sourceHeight > 1920) frames.Add(new(WidthFor(9, 16, sourceHeight), sourceHeight));
        return frames;
    }

    private PixelSize ChosenFrame()
    {
        // Rounds down to an even value of at least 2.
        static int Even(int value) => Math.Max(2, value - value % 2);

        if (_resolution!.SelectedIndex >= Listed)
            return new(Even((int)(_widthBox.Value ?? 1080)), Even((int)(_heightBox.Value ?? 1920)));
        return _frames.Count == 0 ? default : _frames[Math.Max(0, _resolution.SelectedIndex)];
    }

    /// <summary>
    /// The spinner allows 10 fps up to the source rate and starts at the source rate. It is shown
    /// only when the trailing "Custom" entry is selected. The handler reads `_rates` as a field
    /// because the list is replaced on each build.
    /// </summary>
    private Control? RateRow()
    {
        if (_source.Fps <= 0) return null;
        _rates = RatesFor(_source.Fps);
        _rate!.ItemsSource = WithCustom(_rates.Select(rate => string.Format(CultureInfo.CurrentCulture, Language.Of("{0} fps"), rate)));
        _rate.SelectedIndex = 0;
        Field(_rate, 150);
        _rate.Margin = new Thickness(0, 0, 12, 0);
        if (!_rateHeard)
        {
            _rateHeard = true;
            Spinner(_rateBox, 1, "fps", 140);
            _rate.SelectionChanged += (_, _) => _rateBox.IsVisible = _rate.SelectedIndex >= _rates.Count;
        }
        _rateBox.Minimum = 10;
        _rateBox.Maximum = _rates[0];
        _rateBox.Value = _rates[0];
        _rateBox.IsVisible = false;
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        grid.Children.Add(_rate);
        Grid.SetColumn(_rateBox, 1);
        grid.Children.Add(_rateBox);
        return Framed("\uF47F", Language.Of("Framerate"), grid, _rate);
    }

    private static decimal Clamped(NumericUpDown box, int value) =>
        Math.Clamp((decimal)value, box.Minimum, box.Maximum);

    /// <summary>
    /// Runs `set` with a flag raised, so change handlers that call `Link` again while it runs are
    /// skipped, not queued. The `finally` clears the flag even if `set` throws.
    /// </summary>
    private void Link(Action set)
    {
        if (_linking) return;
        _linking = true;
        try { set(); }
        finally { _linking = false; }
    }

    private int ChosenHeight()
    {
        // Returns 0 in portrait, without a source height or list, or when the first entry (the
        // source height itself) is selected. Otherwise it returns the listed height, or the
        // spinner value for "Custom".
        if (Vertical || _source.Height <= 0 || _heights.Count == 0 || _resolution!.SelectedIndex <= 0) return 0;
        if (_resolution.SelectedIndex < _heights.Count) return _heights[_resolution.SelectedIndex];
        return (int)(_heightBox.Value ?? _source.Height);
    }

    private int ChosenRate()
    {
        // Follows the same rule as `ChosenHeight`: the first entry is the source rate and yields
        // 0, and "Custom" reads the spinner.
        if (_source.Fps <= 0 || _rates.Count == 0 || _rate!.SelectedIndex <= 0) return 0;
        if (_rate.SelectedIndex < _rates.Count) return _rates[_rate.SelectedIndex];
        return (int)(_rateBox.Value ?? _rates[0]);
    }

    /// <summary>
    /// Places the label at the top right, the icon below it on the left, and the field beside the
    /// icon. The same label text is passed to `SettingRow.Name` for the `named` control.
    /// </summary>
    private static Border Framed(string glyph, string name, Control field, Control named)
    {
        var content = Glyph(glyph, 22);
        content.VerticalAlignment = VerticalAlignment.Center;
        var icon = new Panel { Height = 32, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(4, 0, 18, 0), Children = { content } };
        var label = new TextBlock
        {
            Text = name,
            FontSize = 12,
            Opacity = 0.75,
            Margin = new Thickness(0, 0, 0, 4),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        SettingRow.Name(named, name, "");
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), RowDefinitions = new RowDefinitions("Auto,Auto") };
        Grid.SetColumn(label, 1);
        body.Children.Add(label);
        Grid.SetRow(icon, 1);
        body.Children.Add(icon);
        Grid.SetColumn(field, 1);
        Grid.SetRow(field, 1);
        body.Children.Add(field);

        return new Border
        {
            Background = Palette.Filled,
            BorderBrush = Palette.Edge,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(18, 10, 18, 14),
            Child = body,
        };
    }
}
