/*
 * Builds the export card's end states: a failure reason from a short failure word, the last
 * "finishing" stage, and the done screen with its actions. On success, SucceedAsync records the
 * written path in _result, raises Exported, optionally copies the file to the clipboard, then lays
 * out a heading, a draggable preview and a grid of action buttons. When PostPages has a page for
 * the current place, a button for that page goes first. The action buttons read _result when
 * clicked, not at build time. Fail and Canceled both end in Stopped, each with its own heading and
 * a reason.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed partial class ExportCard : ModalCard
{
    /// <summary>
    /// Turns a failure word from the export run into a reason for the user; bytes is the target
    /// size that "fit" and "over" talk about.
    /// </summary>
    private void FailWith(string word, long bytes, bool replacing)
    {
        // "fit" works out its reason from the current clip and choices, while "over" only formats
        // the size.
        string why = word switch
        {
            "noencoder" => HardwareLimits.NoEncoder,
            "fit" => WhyTooSmallNow(bytes),
            "over" => string.Format(CultureInfo.CurrentCulture, Language.Of("The file kept coming out over {0}. Trim the clip shorter or pick a bigger size."), SizeOf(bytes)),
            "full" => Language.Of("The drive is full. Free up some space or export somewhere else."),
            "missing" => Language.Of("A file this export needs is no longer there."),
            "busy" => Language.Of("Another export is still running. Try again when it is done."),
            "notover" => Language.Of("The file with that name could not be overwritten, so the export was saved beside it under another name."),
            "laid" => Language.Of("A video on a track over the main one can't be read for export. Take it off the edit and try again."),
            "toobig" => Language.Of("The clip is too big for the Recycle Bin, so it was kept, and the edited copy was saved beside it."),
            "notbinned" => Language.Of("The clip could not go to the Recycle Bin, so it was kept, and the edited copy was saved beside it."),
            _ => null,
        };
        if (why != null)
        {
            Fail(why, replacing);
            return;
        }
        // Unknown words get a generic heading and are passed on as details; an empty word passes
        // no details at all.
        Fail(Language.Of("Something went wrong"), replacing, null, word.Length > 0 ? word : null);
    }

    /// <summary>
    /// Falls back to the one-argument WhyTooSmall, with the size clamped to zero or more, when
    /// there is no positive size or the clip's dimensions are unknown; otherwise it hands
    /// WhyTooSmall a test that checks a length and size against a real plan.
    /// </summary>
    private string WhyTooSmallNow(long bytes)
    {
        var clip = _source.Facts;
        if (bytes <= 0 || clip == null || clip.Width <= 0 || clip.Height <= 0)
            return WhyTooSmall(Math.Max(0L, bytes));

        // When Shaped, the canvas gives the output size and the height cap is set to 0; otherwise
        // the clip's own size and the chosen preset's MaxHeight apply.
        bool shaped = Shaped;
        int width = shaped ? Canvas.Width : clip.Width;
        int height = shaped ? Canvas.Height : clip.Height;
        // The chosen preset's codec ceiling wins; without a preset the card's own codec choice is
        // used.
        var codec = WrittenIn(clip.Codec, _chosen?.Ceiling ?? _codecChoice, clip.Encodable);
        int cap = shaped ? 0 : _chosen?.MaxHeight ?? 0;
        var rate = _chosen?.MaxFps ?? 0;
        // The source's Seconds is used when positive, else the clip's full length.
        double seconds = _source.Seconds > 0d ? _source.Seconds : clip.Seconds;
        // The lambda captures the values worked out above, so WhyTooSmall can try other lengths
        // and sizes without touching card state.
        return WhyTooSmall(bytes, seconds, (length, size) => Fits(clip, width, height, codec, cap, rate, length, size));
    }

    /// <summary>Whether some plan fits the clip, at this size and rate cap, into a size for a length.</summary>
    private static bool Fits(ClipFacts clip, int width, int height, string codec, int cap, int rate, double length, long size)
        => PlanFit(width, height, clip.Fps, length, !clip.Silent, size, codec, cap, rate) is not null;

    /// <summary>
    /// Runs once: the _finishing flag makes repeat calls do nothing.
    /// </summary>
    private void Finishing()
    {
        if (_finishing) return;
        _finishing = true;
        _stage.Text = Language.Of("Finishing export…");
        _progress.IsIndeterminate = true;
        _cancel.IsEnabled = false;
        // The tip goes on _cancelBox, not on the cancel button, and tells the user why cancel is
        // off.
        ToolTip.SetTip(_cancelBox, Language.Of("Too late to stop: the clip is written."));
    }

    /// <summary>
    /// _working is cleared and _result set before anything else, because the buttons and preview
    /// built below read _result.
    /// </summary>
    private async Task SucceedAsync(string output, bool replaced, bool toClipboard, string also = null)
    {
        _working = false;
        _result = output;
        _alsoWritten = also;
        // The companion file is announced before the main output, so listeners see it first.
        if (also != null) Exported?.Invoke(also);
        Exported?.Invoke(output);
        if (replaced)
        {
            // Renamed fires only when the output landed under a different, non-empty path than the
            // source; AfterReplace runs either way.
            if (!SameFile(_source.Path, output) && output.Length > 0)
                _source.Renamed?.Invoke(output);
            _source.AfterReplace(true);
        }

        // Short-circuit: no copy is tried unless toClipboard is set, and copied stays false.
        bool copied = toClipboard && await this.CopyAsync(output, also);
        // When the card is in the background, the outcome, including the copy result, is reported
        // through SayAway.
        if (InBackground) SayAway(true, output, also, copied, null);

        long size = 0L;
        try
        {
            // A failed length read leaves size at 0, and the heading is still built.
            size = new FileInfo(output).Length;
        }
        catch (Exception)
        {
        }

        var lines = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 8,
        };
        lines.Children.Add(DoneHead(output, also, size));
        var post = PostPages.For(_placeKey);
        // This note is added only when a copy was asked for and failed; its wording depends on
        // whether the clipboard was the chosen destination.
        if (toClipboard && !copied)
        {
            lines.Children.Add(new TextBlock
            {
                Text = copied
                    ? Language.Of("On the clipboard. Paste it where it goes.")
                    : _where == Where.Clipboard
                        ? Language.Of("The clipboard could not take it. Press Copy to clipboard to try again.")
                        : Language.Of("The clipboard could not take it; drag it from its folder instead."),
                FontSize = 13,
                Opacity = 0.8,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 0),
            });
        }

        // Clipboard-only exports get just Open in player and Copy; the actions that need a file on
        // disk are left out.
        bool hasFile = _where != Where.Clipboard;
        var here = new StackPanel();
        var outside = new StackPanel();
        here.Children.Add(Doing(Language.Of("Open in player"), () => OpenInPlayer(_result)));
        if (hasFile)
        {
            here.Children.Add(Doing(Language.Of("Open in editor"), () => OpenInEditor(_result)));
            here.Children.Add(Doing(Language.Of("Show in Library"), () => ShowInLibrary(_result)));
            outside.Children.Add(Doing(Language.Of("Show in folder"), () => ShowInFolder(_result)));
        }

        // Index 0 is Copied, 1 is Not copied and 2 is the default label. They share one Panel, and
        // ShowOnly keeps exactly one visible.
        var said = new[] { Language.Of("Copied"), Language.Of("Not copied"), Language.Of("Copy to clipboard") }
            .Select(words => new TextBlock { Text = words, HorizontalAlignment = HorizontalAlignment.Center })
            .ToArray();
        ShowOnly(said, 2);
        // Doing gets an empty action because the real handler needs the copy button itself, which
        // exists only after this line.
        var copy = Doing(new Panel { Children = { said[0], said[1], said[2] } }, () => { });
        copy.Click += (_, _) => CopyAgain(copy, said);
        outside.Children.Add(copy);

        // PostPlace reorders the buttons added above, so their order in here and outside matters.
        PostPlace(post, lines, here, outside);
        Go(Step.Done, true, true);
        Fill(lines);
    }

    /// <summary>
    /// Builds a button that copies the result to the clipboard and then opens the post page. It
    /// stays disabled while this runs, and the finally re-enables it even if the copy throws.
    /// </summary>
    private Button OpenPost(PostPages.PostPage post, Panel lines)
    {
        var button = new Button { Content = SiteWords(post, "Open {0}"), Classes = { "doing", "post" } };
        AutomationProperties.SetName(button, string.Format(CultureInfo.CurrentCulture, Language.Of("Open {0}"), post.Site));
        SelectableTextBlock unopened = null;
        button.Click += async (_, _) =>
        {
            button.IsEnabled = false;
            try
            {
                await this.CopyAsync(_result);
                // The address note is added only when Open returns a non-default value, and only
                // once per button.
                if (PostPages.Open(post) == default || unopened != null) return;
                unopened = new SelectableTextBlock
                {
                    Text = Language.Of("Your browser could not be opened. Copy this address into it.") + "\n" + post.Address,
                    FontSize = 12,
                    Foreground = Palette.TextSecondary,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                // Inserted before the last child of lines, which is the preview-and-buttons grid
                // once PostPlace has added it.
                lines.Children.Insert(Math.Max(0, lines.Children.Count - 1), unopened);
            }
            finally
            {
                button.IsEnabled = true;
            }
        };
        return button;
    }

    /// <summary>
    /// Puts the site's logo where {0} sits in the translated words. For example, "Open {0}" gives
    /// the text "Open" followed by the logo. If the translation has no {0}, the whole text is
    /// formatted with the site name instead.
    /// </summary>
    private static Control SiteWords(PostPages.PostPage post, string words)
    {
        string text = Language.Of(words);
        int at = text.IndexOf("{0}", StringComparison.Ordinal);
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        if (at < 0)
        {
            row.Children.Add(new TextBlock
            {
                Text = string.Format(CultureInfo.CurrentCulture, text, post.Site),
                VerticalAlignment = VerticalAlignment.Center,
            });
            return row;
        }
        string before = text.Substring(0, at).Trim();
        if (before.Length > 0)
            row.Children.Add(new TextBlock { Text = before, VerticalAlignment = VerticalAlignment.Center });
        var logo = Logo(post.Mark, post.MarkSize);
        ToolTip.SetTip(logo, null);
        row.Children.Add(logo);
        // at + 3 skips the three characters of "{0}".
        string after = text.Substring(at + 3).Trim();
        if (after.Length > 0)
            row.Children.Add(new TextBlock { Text = after, VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    /// <summary>
    /// Takes the buttons out of both panels and lays them out as one list: the post button, the
    /// last outside button, the first two here buttons, then the rest. For a file export, here is
    /// player, editor, library and outside is folder, copy, which gives (post,) copy, player,
    /// editor, folder, library.
    /// </summary>
    private void PostPlace(PostPages.PostPage post, Panel lines, Panel here, Panel outside)
    {
        var hereButtons = here.Children.OfType<Button>().ToList();
        var outsideButtons = outside.Children.OfType<Button>().ToList();
        // The panels are cleared so their buttons are free to join the new grid; a control can
        // have only one parent.
        here.Children.Clear();
        outside.Children.Clear();

        var all = new List<Button>();
        if (post != null) all.Add(OpenPost(post, lines));
        all.AddRange(outsideButtons.TakeLast(1));
        all.AddRange(hereButtons.Take(2));
        all.AddRange(outsideButtons.SkipLast(1));
        all.AddRange(hereButtons.Skip(2));
        // Without a post button, an odd leftover is placed first; with one, it is placed last.
        var buttons = Buttons(all, post == null);

        // Column 0 holds the preview and hint, column 2 the 320-wide buttons; rows are preview, an
        // 8-pixel gap, then hint.
        var place = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,20,320"),
            RowDefinitions = new RowDefinitions("Auto,8,Auto"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 10, 0, 0),
        };
        place.Children.Add(ClipToDrag(224, 126));
        var hint = new TextBlock
        {
            Text = post == null
                ? Language.Of("Drag or paste it where it goes.")
                : string.Format(CultureInfo.CurrentCulture, Language.Of("Drag or paste it into your post on {0}."), post.Site),
            FontSize = 12,
            Foreground = Palette.TextSecondary,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Width = 224,
        };
        Grid.SetRow(hint, 2);
        place.Children.Add(hint);
        Grid.SetColumn(buttons, 2);
        place.Children.Add(buttons);
        lines.Children.Add(place);
    }

    /// <summary>
    /// Three or fewer buttons go one per row across all columns. More are paired into columns 0 and
    /// 2, and every other grid row is an 8-pixel gap, so logical row r sits at grid row r * 2.
    /// </summary>
    private static Grid Buttons(IReadOnlyList<Button> doing, bool firstAlone)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,8,*"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        bool oneColumn = doing.Count <= 3;
        bool odd = !oneColumn && doing.Count % 2 == 1;
        int rows = oneColumn ? doing.Count : (doing.Count + 1) / 2;
        for (int row = 0; row < rows; row++)
        {
            if (row > 0) grid.RowDefinitions.Add(new RowDefinition(8, GridUnitType.Pixel));
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }
        for (int i = 0; i < doing.Count; i++)
        {
            var button = doing[i];
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.HorizontalContentAlignment = HorizontalAlignment.Center;
            int row, column, span;
            if (oneColumn)
            {
                row = i;
                column = 0;
                span = 3;
            }
            else
            {
                // With an odd count, one button spans the whole row. Five buttons with firstAlone:
                // i=0 is row 0 alone, i=1 goes to slot 2 (row 1, column 0), i=2 to slot 3 (row 1,
                // column 2), and i=4 to slot 5 (row 2, column 2).
                bool alone = odd && (firstAlone ? i == 0 : i == doing.Count - 1);
                int slot = odd && firstAlone && i > 0 ? i + 1 : i;
                row = slot / 2;
                column = alone ? 0 : slot % 2 * 2;
                span = alone ? 3 : 1;
            }
            Grid.SetRow(button, row * 2);
            Grid.SetColumn(button, column);
            Grid.SetColumnSpan(button, span);
            grid.Children.Add(button);
        }
        return grid;
    }

    /// <summary>
    /// Builds a preview of the written clip that can be dragged out as a file.
    /// </summary>
    private Control ClipToDrag(double wide, double tall)
    {
        var image = new Image { Stretch = Stretch.UniformToFill, Width = wide, Height = tall };
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
        var picture = new Panel
        {
            Width = wide,
            Height = tall,
            Cursor = new Cursor(StandardCursorType.Hand),
            Background = Brushes.Transparent,
        };
        picture.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(4),
            ClipToBounds = true,
            Background = Brushes.Black,
            Child = image,
        });
        picture.Children.Add(PictureEdge.Build(4));

        // still and _result are captured here so the background task doesn't read card fields off
        // the UI thread.
        var still = _source.Still;
        string written = _result;
        var box = Thumbnails.Box.Of(wide, tall, Host?.RenderScaling ?? 1d, true);
        // Tries the source's still first, then a thumbnail of the written file; the image is set
        // on the UI thread, and any failure leaves the black background.
        _ = Task.Run(async () =>
        {
            try
            {
                var bitmap = still != null ? await still() : null;
                if (bitmap == null)
                    bitmap = await Thumbnails.GetAsync(written, box, 0L, default(CancellationToken));
                if (bitmap != null)
                    await Dispatcher.UIThread.InvokeAsync(() => image.Source = bitmap);
            }
            catch (Exception)
            {
            }
        });

        // A drag starts only after a left press and a move of 4 pixels or more on either axis.
        PointerPressedEventArgs press = null;
        var from = default(Point);
        bool dragging = false;
        picture.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(picture).Properties.IsLeftButtonPressed)
            {
                press = e;
                from = e.GetPosition(picture);
            }
        };
        picture.PointerReleased += (_, _) => press = null;
        picture.PointerMoved += async (_, e) =>
        {
            if (dragging || press == null) return;
            // The pressing event is kept because DoDragDropAsync starts from it; press is cleared
            // so one press starts at most one drag.
            var held = press;
            var at = e.GetPosition(picture);
            if (Math.Abs(at.X - from.X) < 4 && Math.Abs(at.Y - from.Y) < 4) return;
            press = null;
            var storage = Host?.StorageProvider;
            if (storage == null) return;
            var file = await storage.TryGetFileFromPathAsync(_result);
            if (file == null) return;
            var data = new DataTransfer();
            data.Add(DataTransferItem.CreateFile(file));
            // dragging blocks new drags while this one runs and is reset even if DoDragDropAsync
            // throws.
            dragging = true;
            try
            {
                await DragDrop.DoDragDropAsync(held, data, DragDropEffects.Copy);
            }
            catch (Exception)
            {
            }
            finally
            {
                dragging = false;
            }
        };
        return picture;
    }

    /// <summary>
    /// words may be text or any control, such as the stacked copy labels.
    /// </summary>
    private static Button Doing(object words, Action go)
    {
        var button = new Button { Content = words, Classes = { "doing" } };
        button.Click += (_, _) => go();
        return button;
    }

    /// <summary>
    /// These actions raise their request and close the card; ShowInFolder leaves the card open.
    /// </summary>
    private void OpenInPlayer(string path) { PlayRequested?.Invoke(path); Close(); }

    private void OpenInEditor(string path) { EditRequested?.Invoke(path); Close(); }

    private void ShowInLibrary(string path) { RevealRequested?.Invoke(path); Close(); }

    private static void ShowInFolder(string path) => Chrome.ShowInExplorer(path);

    /// <summary>Shows one of the words and hides the others.</summary>
    private static void ShowOnly(TextBlock[] said, int shown)
    {
        for (int i = 0; i < said.Length; i++) said[i].IsVisible = i == shown;
    }

    /// <summary>Copies the written file to the clipboard again, and says whether it went.</summary>
    private async void CopyAgain(Button copy, TextBlock[] said)
    {
        // The button is disabled while the copy runs, so clicks can't overlap; the label then
        // shows Copied or Not copied.
        copy.IsEnabled = false;
        ShowOnly(said, await CopyAsync(_result) ? 0 : 1);
        copy.IsEnabled = true;
    }

    private void Fail(string text, bool replaced = false, string store = null, string details = null)
    {
        Stopped(Language.Of("Not exported"), text, replaced, store, details);
    }

    private void Canceled(bool replaced)
    {
        // Uses WrittenFirst's account of what was written, and says nothing was written when it
        // returns null.
        Stopped(Language.Of("Canceled"), WrittenFirst() ?? Language.Of("Nothing was written."), replaced, null, null);
    }
}
