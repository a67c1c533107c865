using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Garmeza;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>The export dialog: how a clip is framed, and where it goes.</summary>
public sealed partial class ExportCard : ModalCard
{
    /// <summary>What a tier keeps of the screen, shaped to the file it will deliver: the full rectangle where that is the same shape, the full width where the screen is taller than the file wants, or the full height where it is the other way round. Zoom cuts the window down without changing its shape; focus is where it sits in the part that is left out. Even values, so the crop is valid input to the encoder, which rejects an odd size outright.</summary>
    public static PixelRect CropFor(int sourceWidth, int sourceHeight, int frameWidth, int frameHeight, double focusX, double focusY, double zoom)
    {
        // This rounds down to even for positive values, so 7 becomes 6 and 6 stays 6.
        static int Even(int value) => value - value % 2;
        // The focus is clamped to 0..1 and negative slack to 0, so the offset always lies in
        // 0..slack. Rounding is away from zero and then down to even: a slack of 7 at 0.5 gives
        // 3.5, which rounds to 4 and stays 4.
        static int Slid(int slack, double focus) => Even(Math.Clamp((int)Math.Round(slack * Math.Clamp(focus, 0, 1), MidpointRounding.AwayFromZero), 0, Math.Max(0, slack)));

        // Any empty size yields an all-zero rectangle instead of a division or a throw further
        // down.
        if (sourceWidth <= 0 || sourceHeight <= 0 || frameWidth <= 0 || frameHeight <= 0)
        {
            return default;
        }

        // The window keeps the file's shape.
        var tall = (long)sourceWidth * frameHeight >= (long)sourceHeight * frameWidth;
        var width = tall ? WidthFor(frameWidth, frameHeight, Even(sourceHeight)) : Even(sourceWidth);
        var height = tall ? Even(sourceHeight) : WidthFor(frameHeight, frameWidth, Even(sourceWidth));

        // Zoom divides both sides of the window, up to four times.
        var magnify = Math.Clamp(zoom, 1, 4);
        // At zoom 1 the sizes are left unrounded, so they stay exactly as WidthFor gave them.
        if (magnify > 1)
        {
            // Both sides are divided by the same factor, so the shape is kept up to the even
            // rounding. For example, 608×1080 at zoom 2 becomes 304×540.
            width = Even((int)Math.Round(width / magnify, MidpointRounding.AwayFromZero));
            height = Even((int)Math.Round(height / magnify, MidpointRounding.AwayFromZero));
        }

        // Never smaller than two pixels, never bigger than the screen.
        width = Math.Clamp(width, 2, Math.Max(2, Even(sourceWidth)));
        height = Math.Clamp(height, 2, Math.Max(2, Even(sourceHeight)));

        // Each offset is the slack on that side times the focus, so the window never runs past the
        // screen. For example, a width of 608 on a 1920 screen leaves 1312 of slack, and a focus
        // of 0.5 puts it at 656.
        return new PixelRect(Slid(sourceWidth - width, focusX), Slid(sourceHeight - height, focusY), width, height);
    }

    /// <summary>How tall the preview is drawn: the source's own shape where it fits, and shorter where it does not. Capped, so an ordinary landscape source keeps its size exactly.</summary>
    static double PreviewTall(PixelSize source) =>
        Math.Min(400, Math.Round(612 * (source.Width > 0 && source.Height > 0 ? (double)source.Height / source.Width : 0.5625)));

    /// <summary>The preview, with its hint above it and the framing choices below it.</summary>
    Control FramePage()
    {
        // A source with no size is drawn as 16:9, so the preview still gets a shape.
        var source = _source.Width > 0 && _source.Height > 0
            ? new PixelSize(_source.Width, _source.Height)
            : new PixelSize(16, 9);

        var preview = _preview = new Framing
        {
            Source = source,
            Frame = Canvas,
            Whole = _whole,
            Blurred = _blur,
            Along = _focusX,
            Down = _focusY,
            Zoom = _zoom,
            Height = PreviewTall(source)
        };
        // The preview's framing is copied back into the card's state before the side panel is
        // redrawn.
        preview.Aimed += () =>
        {
            _focusX = preview.Along;
            _focusY = preview.Down;
            _zoom = preview.Zoom;
            ShowAside();
        };

        if (_source.Still is { } still)
        {
            // The still is not awaited, so the page shows at once. Its errors are caught inside.
            _ = ShowStillAsync(still, preview);
        }

        _hint = new TextBlock
        {
            Name = "Subtitle",
            FontSize = 13,
            Opacity = 0.7,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 8)
        };
        Said();

        // A button of its own, over the preview's corner.
        if (_reset.Parent is Panel parent)
        {
            parent.Children.Remove(_reset);
        }

        _reset.HorizontalAlignment = HorizontalAlignment.Right;
        _reset.VerticalAlignment = VerticalAlignment.Bottom;
        _reset.Margin = new Thickness(0, 0, 8, 8);

        var overPreview = new Panel { UseLayoutRounding = true };
        overPreview.Children.Add(preview);
        overPreview.Children.Add(_reset);

        var frame = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto") };
        frame.Children.Add(_hint);
        Grid.SetRow(overPreview, 1);
        frame.Children.Add(overPreview);
        var choice = FramingTiles();
        choice.Margin = new Thickness(0, 12, 0, 0);
        Grid.SetRow(choice, 2);
        frame.Children.Add(choice);
        var wash = FramingChoices();
        Grid.SetRow(wash, 3);
        frame.Children.Add(wash);
        return frame;
    }

    /// <summary>The vertical clip's heading for the layout as it stands, or null where there is nothing of its own to say about it.</summary>
    string VerticalHeadNow()
    {
        // Null means no heading is shown. That happens when there is no heading function, no
        // webcam, inputs or captions, no shape, a mismatched canvas while both versions are made,
        // or an unmeasured source.
        if (_source.VerticalHead is not { } head
            || !_source.HasWebcam && !_source.HasPresses && !_source.HasCaptions
            || !Shaped
            || _both && !OfShape(Canvas)
            || _source.Width <= 0 || _source.Height <= 0)
        {
            return null;
        }

        var frame = Canvas;
        // Fit passes no crop, and the blur only counts while fit is on. The webcam and input
        // overlay count only where the source has them.
        return head(new VerticalLayout(frame, _whole ? null : CropFor(_source.Width, _source.Height, frame.Width, frame.Height, _focusX, _focusY, _zoom), _whole && _blur, _withWebcam && _source.HasWebcam, _withPresses && _source.HasPresses));
    }

    /// <summary>The text over the preview, which says something else once whole is on.</summary>
    void Said()
    {
        if (_hint is not null)
        {
            _hint.Text = !_whole
                ? Language.Of("Drag to move the window. Scroll to zoom.")
                : _blur
                    ? Language.Of("The whole clip fits on the screen, over a blurred copy of itself.")
                    : Language.Of("The whole clip fits on the screen, with black above and below.");
        }
    }

    /// <summary>The options under the framing tiles: the webcam and the input overlay where a vertical clip has them, and the blur.</summary>
    Control FramingChoices()
    {
        CheckBox Offered(string name, bool on, Action<bool> changed)
        {
            var box = new CheckBox { Content = Language.Of(name), IsChecked = on };
            box.IsCheckedChanged += (_, _) => changed(box.IsChecked == true);
            return box;
        }

        var options = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 20, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0), MinHeight = 32 };

        var vertical = _source.VerticalHead is not null;
        if (vertical && _source.HasWebcam)
        {
            options.Children.Add(Offered("Webcam", _withWebcam, on => _withWebcam = on));
        }

        if (vertical && _source.HasPresses)
        {
            options.Children.Add(Offered("Input overlay", _withPresses, on => _withPresses = on));
        }

        // This detaches the same shared blur box for the same reason: one parent at a time.
        if (_blurred.Parent is Panel blurred)
        {
            blurred.Children.Remove(_blurred);
        }

        options.Children.Add(_blurred);
        return options;
    }

    void Recentring()
    {
        // Small and low, over the preview's corner.
        _reset.Content = Icons.Ink("\uE13F", 14);
        _reset.Width = 28;
        _reset.Height = 28;
        _reset.MinWidth = 0;
        _reset.Padding = new Thickness(0);
        _reset.Background = Palette.Modal;
        _reset.BorderBrush = Palette.ButtonEdge;
        _reset.BorderThickness = new Thickness(1);
        _reset.IsVisible = false;
        ToolTip.SetTip(_reset, Language.Of("Back to the middle, at full width."));
        // The click does nothing while there is no preview.
        _reset.Click += (_, _) => _preview?.Recentre();
    }

    ListBox FramingTiles()
    {
        var two = new List<StackPanel>
        {
            Row(Glyph("\uE5E9", 20), Language.Of("Fill"), false),
            Row(Glyph("\uEA52", 20), Language.Of("Fit"), true)
        };

        var list = new ListBox
        {
            ItemsSource = two,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            SelectedIndex = _whole ? 1 : 0,
            ItemsPanel = new FuncTemplate<Panel>(() => new UniformGrid { Columns = 2 })
        };
        list.Classes.Add("roomy");
        list.Classes.Add("tiles");
        list.Classes.Add("thin");
        ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        list.SelectionChanged += (_, _) =>
        {
            // The Fit row carries true and the Fill row carries false, so the tag is the new value
            // of whole.
            if (list.SelectedItem is StackPanel { Tag: bool whole })
            {
                Chose(whole);
            }
        };
        return list;
    }

    void Chose(bool whole)
    {
        _whole = whole;
        if (_preview is not null)
        {
            _preview.Whole = whole;
        }

        Said();

        ShowAside();
    }

    /// <summary>
    /// Small tolerances keep float drift from counting as a move away from centre, at zoom 1.
    /// </summary>
    bool Moved => Math.Abs(_focusX - 0.5) > 0.001 || Math.Abs(_focusY - 0.5) > 0.001 || _zoom > 1.001;

    /// <summary>The still behind the preview, once it arrives; without it the preview keeps its blank frame.</summary>
    static async Task ShowStillAsync(Func<Task<Bitmap>> ask, Framing preview)
    {
        // Any failure, or a null still, leaves the preview on its blank frame.
        Bitmap still = null;
        try
        {
            still = await ask();
        }
        catch (Exception)
        {
        }

        if (still is not null)
        {
            preview.Still = still;
        }
    }

    List<StackPanel> WhereRows()
    {
        var rows = new List<StackPanel>();
        // Copy and Replace only appear when the file is not going out as it is.
        if (!_asItIs && !_untouchedAsItIs)
        {
            rows.Add(Row(Glyph("\uE5D7", 22), Language.Of("Save as a copy"), Where.Copy));
            if (Replaceable)
            {
                rows.Add(Row(Glyph("\uEFED", 22), Language.Of(OthersReplaced.Count > 0 ? "Replace the clips" : "Replace the clip"), Where.Replace));
            }
        }

        rows.Add(Row(Glyph("\uE8F1", 22), Language.Of("Save as..."), Where.Elsewhere));
        rows.Add(Row(Glyph("\uE4C0", 22), Language.Of("Copy to clipboard"), Where.Clipboard));
        return rows;
    }

    Control WherePage()
    {
        var rows = WhereRows();

        var portrait = ShowsPortrait;
        // The old portrait image is cleared first, so a page without a portrait leaves none
        // behind.
        PortraitPreviewForTest = null;

        var list = new ListBox
        {
            ItemsSource = rows,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            SelectedIndex = rows.FindIndex(row => row.Tag is Where where && where == _where),
            ItemsPanel = new FuncTemplate<Panel>(() => new UniformGrid { Columns = portrait ? 1 : 2 })
        };
        list.Classes.Add("roomy");
        list.Classes.Add("tiles");
        if (portrait)
        {
            list.Classes.Add("one");
        }

        _whereList = list;
        ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        list.SelectionChanged += (_, _) =>
        {
            if (list.SelectedItem is StackPanel { Tag: Where where })
            {
                _where = where;
                ShowName();

                ShowAside();
            }
        };

        var stack = new StackPanel { Spacing = 14 };
        stack.Children.Add(list);

        stack.Children.Add(NameRow());

        // The tier row already holds the SDR choice when there is one, so the else keeps it from
        // being added twice.
        if (TierRow() is { } tier)
        {
            stack.Children.Insert(0, tier);
        }
        else if (SdrRow() is { } sdr)
        {
            stack.Children.Insert(0, sdr);
        }

        return portrait ? PortraitBeside(stack) : stack;
    }

    /// <summary>Whether there is a portrait still to show beside the way-out list.</summary>
    bool ShowsPortrait => _versions?.PortraitStill is not null && (_both || _source == _versions.Portrait);

    /// <summary>The portrait still beside the way-out list, with a link that asks for it in the editor.</summary>
    Control PortraitBeside(Control options)
    {
        var ask = _versions.PortraitStill;

        var image = new Image { Stretch = Stretch.Fill };
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);

        var inside = new Panel();
        inside.Children.Add(new Border { Background = Brushes.Black, CornerRadius = new CornerRadius(4), ClipToBounds = true, Child = image });
        inside.Children.Add(PictureEdge.Build(4));

        var change = new Button
        {
            Content = new TextBlock { Text = Language.Of("Change in the Editor"), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center },
            Padding = default,
            MinWidth = 0,
            MinHeight = 0,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        change.Classes.Add("link");
        change.Click += (_, _) =>
        {
            // The request is raised before the card closes.
            PortraitRequested?.Invoke();
            Close();
        };

        var column = new PortraitColumn(options, inside, change);
        // Every resize asks again. ShowPortraitAsync decides whether that means a new request.
        column.Sized += pixels => _ = ShowPortraitAsync(ask, image, column, pixels);
        PortraitPreviewForTest = image;
        return column;
    }

    Image PortraitPreviewForTest { get; set; }

    /// <summary>The portrait still at the size the column is drawn at, asked for once per size.</summary>
    async Task ShowPortraitAsync(Func<PixelSize, Task<Bitmap>> ask, Image into, PortraitColumn column, PixelSize pixels)
    {
        try
        {
            // The still is cached by size, so the same size is only asked for once. A null answer
            // returns before the cache is touched, so the last good still stays.
            if (_portraitStill?.Item1 != pixels)
            {
                var still = await ask(pixels);
                if (still is null)
                {
                    return;
                }

                _portraitStill = (pixels, still);
            }

            // Only where the column still wants that size.
            if (column.Pixels == pixels)
            {
                into.Source = _portraitStill.Value.Item2;
            }
        }
        catch (Exception)
        {
        }
    }

    Control TierRow()
    {
        _tierSaid = null;
        TierKeysForTest = null;
        if (_tier?.Family is not { } family)
        {
            return null;
        }

        var tiers = Places.Where(one => one.Family == family).ToList();

        var keys = new Segments { HorizontalAlignment = HorizontalAlignment.Center };
        foreach (var one in tiers)
        {
            string why = Refusal(one);
            // The refusal is worked out once per tier. A non-null reason is passed with the key
            // for that tier.
            keys.Add(null, () => $"{one.Tier} · {Cap(one)}", why is null ? null : () => why);
        }

        keys.On = tiers.IndexOf(_tier);
        keys.Picked += index => PickTier(keys, tiers[index], index);
        TierKeysForTest = keys;

        _tierSaid = new TextBlock { FontSize = 12, Foreground = Palette.Red, IsVisible = false, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };

        var column = new StackPanel { Spacing = 8 };
        column.Children.Add(keys);
        column.Children.Add(_tierSaid);

        if (SdrRow() is { } alternate)
        {
            // With the SDR choice beside them, the tiers move into one row with it.
            keys.HorizontalAlignment = HorizontalAlignment.Left;
            column.Children.Remove(keys);
            column.Children.Insert(0, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center, Children = { keys, alternate } });
        }

        SayTier();
        return column;
    }

    /// <summary>HDR or SDR for the place this card answers, where that place keeps HDR and its plan is not h264.</summary>
    Control SdrRow()
    {
        SdrKeysForTest = null;
        // The choice is offered only for an HDR source with known facts, a place that keeps HDR,
        // and a plan other than h264.
        if (HdrPlace is not { KeepsHdr: true } hdr || !_source.Hdr || _source.Facts is not { } facts ||
            Plans(hdr, facts) is not (_, _, not "h264"))
        {
            return null;
        }

        var keys = new Segments { HorizontalAlignment = HorizontalAlignment.Center };
        keys.Add(null, () => "HDR", null);
        keys.Add(null, () => "SDR", null);
        keys.On = SdrForDiscord ? 1 : 0;
        keys.Picked += index =>
        {
            keys.On = index;
            PickSdr(index == 1);
        };

        SdrKeysForTest = keys;
        return keys;
    }

    Segments SdrKeysForTest { get; set; }

    /// <summary>Whichever feed this card is answering, whether it chose a tier itself or was reopened with the last one.</summary>
    Place HdrPlace => _tier ?? (_placeKey is { } name ? Places.FirstOrDefault(place => place.Name == name) : null);

    /// <summary>Switches between HDR and SDR, choosing again for the place it answers.</summary>
    void PickSdr(bool sdr)
    {
        // Picking the side already on does nothing. Without a place there is nothing to choose
        // again.
        if (sdr == SdrForDiscord || HdrPlace is not { } hdr)
        {
            return;
        }

        SdrForDiscord = sdr;
        if (_tier is not null)
        {
            Rechoose(hdr);
            return;
        }

        var place = Of(hdr, _source.Facts);
        var asItIs = AsItIs(place);
        // Where the file can go out untouched, the lossless choice stands in for the place.
        _chosen = asItIs ? Lossless() : place;
        // A new choice can change the size page, so the old one is dropped.
        _pages.Remove(Step.Size);
        // The as-it-is state flips only when it differs. It needs the source to be measured as
        // well as the place allowing it.
        if (_asItIs != (asItIs && _source.Measured))
        {
            _asItIs = !_asItIs;
            // Copy and Replace are not offered while as-is, so a selection of either moves to the
            // clipboard.
            if (_asItIs && _where is Where.Copy or Where.Replace)
            {
                _where = Where.Clipboard;
            }

            ShowWhereRows();
        }
    }

    Segments TierKeysForTest { get; set; }

    void PickTier(Segments keys, Place tier, int index)
    {
        keys.On = index;
        // The tier is remembered even when it is already the current one. Only a change chooses
        // again.
        Remember(tier);
        if (tier == _tier)
        {
            return;
        }

        _tier = tier;
        Rechoose(tier);
    }
}
