/*
 * Builds the failure view an export card shows when an export stops, and holds the clipboard and
 * file-reading helpers the card uses. Stopped clears the working state, reports to the background
 * channel when the card is away, then builds a centered panel with an icon, the message, any
 * written-output text, an optional store button and a copy-details link. It then moves the card to
 * the Done step. The clipboard helpers resolve the host window through the visual tree or a stored
 * fallback. The two-path copy tries a service first, then places a file list on the clipboard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Platform.Storage;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Garmeza.Gui.Views;

public sealed partial class ExportCard : ModalCard
{
    /// <summary>
    /// The store and details arguments each add their own control only when they are non-null. The
    /// panel is filled only after the step, title and back action are set.
    /// </summary>
    private void Stopped(string title, string text, bool replaced, string? store = null, string? details = null)
    {
        _working = false;
        if (replaced)
            _source.AfterReplace(false);

        // When the card runs in the background, the failure is also reported there, with written
        // text appended when it differs from the message: "Failed." with "Saved a.txt" becomes
        // "Failed. Saved a.txt".
        if (InBackground)
        {
            _failedAway = true;
            var writtenAway = WrittenFirst();
            SayAway(false, Writing, null, false,
                writtenAway != null && writtenAway != text ? text + " " + writtenAway : text);
        }

        var panel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 10,
            MaxWidth = 560
        };
        panel.Children.Add(Icons.Heading("\uF561", 30, Palette.Red));

        var said = new TextBlock
        {
            Text = text,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        panel.Children.Add(said);

        // _writtenSaid is reset so it ends up pointing at this view's block for the written text.
        // When that text equals the message, it reuses the message block instead of showing the
        // same line twice.
        _writtenSaid = null;
        var written = WrittenFirst();
        if (written != null)
        {
            if (written == text)
            {
                _writtenSaid = said;
            }
            else
            {
                var writtenText = new TextBlock
                {
                    Text = written,
                    FontSize = 13,
                    Opacity = 0.8,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                _writtenSaid = writtenText;
                panel.Children.Add(writtenText);
            }
        }

        if (store != null)
        {
            // The hint starts hidden and is revealed only through the callback passed to the store
            // button.
            var unopened = new TextBlock
            {
                Text = Settings.Language.Of("The Store could not be opened."),
                FontSize = 12,
                Foreground = Palette.TextSecondary,
                HorizontalAlignment = HorizontalAlignment.Center,
                IsVisible = false
            };
            panel.Children.Add(EditorView.ExtensionButton(store, () => unopened.IsVisible = true));
            panel.Children.Add(unopened);
        }

        if (details != null)
            panel.Children.Add(CopyDetails(details));

        Go(Step.Done, true, true);
        Retitle(title, () => Go(Step.Where, false, true));
        Fill(panel);
    }

    /// <summary>
    /// Both labels share one Panel, so swapping their opacity changes the shown text without
    /// resizing the button.
    /// </summary>
    private Button CopyDetails(string details)
    {
        var copy = new TextBlock
        {
            Text = Settings.Language.Of("Copy details"),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        var copied = new TextBlock
        {
            Text = Settings.Language.Of("Copied"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Opacity = 0
        };

        var button = new Button
        {
            Content = new Panel { Children = { copy, copied } }
        };
        button.Classes.Add("link");
        button.Padding = default;
        button.MinWidth = 0;
        button.MinHeight = 0;
        button.Cursor = new Cursor(StandardCursorType.Hand);
        button.HorizontalAlignment = HorizontalAlignment.Center;
        button.Click += async (_, _) =>
        {
            var clipboard = Host?.Clipboard;
            // Without a clipboard the click does nothing and the label keeps saying "Copy
            // details".
            if (clipboard == null)
                return;
            await clipboard.SetTextAsync(details);
            copy.Opacity = 0;
            copied.Opacity = 1;
        };
        return button;
    }

    private Task<bool> CopyAsync(string path) => CopyAsync(Host, path, null);

    public static Func<string, bool>? CopyForTest { get; set; }

    /// <summary>
    /// Prefers the top level found from the visual tree and falls back to _host when the card isn't
    /// attached to one.
    /// </summary>
    private TopLevel? Host => TopLevel.GetTopLevel(this) ?? _host;

    public TopLevel? Home => Host;

    private async Task<bool> CopyAsync(string path, string? also)
    {
        // A null second path or a set test hook falls back to the single-path copy.
        if (also == null || CopyForTest != null)
            return await CopyAsync(path);

        var top = Host;
        if (top?.Clipboard == null || top.StorageProvider == null)
            return false;

        try
        {
            var files = new List<IStorageItem>();
            // Paths that don't resolve to a storage item are skipped. If none resolve, the copy
            // reports false.
            foreach (var file in new[] { also, path })
            {
                var item = await top.StorageProvider.TryGetFileFromPathAsync(file);
                if (item != null)
                    files.Add(item);
            }
            if (files.Count == 0)
                return false;

            // The service call gets both raw paths even when only one of them resolved; a true
            // result skips the clipboard.
            if (await ClipboardFiles.ToServiceAsync(new[] { also, path }, 1, null))
                return true;

            await top.Clipboard.SetDataAsync(new ClipboardFiles(files.ToArray(), 1, null, null));
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null for I/O or access errors and for content whose header doesn't match; other
    /// exceptions propagate.
    /// </summary>
    private static async Task<byte[]?> BytesAsync(string path)
    {
        try
        {
            var bytes = await File.ReadAllBytesAsync(path);
            return IsPng(bytes) ? bytes : null;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Compares the first eight bytes with a fixed sequence; input shorter than eight bytes returns
    /// false.
    /// </summary>
    public static bool IsPng(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 8 && bytes.Slice(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });

    private static Bitmap? Readable(string path)
    {
        try
        {
            // Any exception while decoding the file yields null instead of a bitmap.
            return new Bitmap(path);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
