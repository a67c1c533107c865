using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed partial class ExportCard : ModalCard
{
    /// <summary>
    /// Readies a thumbnail for the card's image. It is taken from <paramref name="still"/> when
    /// one is given, and otherwise made from the file itself in the size of <paramref name="box"/>.
    /// The picture can be dragged out as the file it shows.
    /// </summary>
    private void Picture(Panel column, string written, Func<Task<Bitmap?>>? still, Thumbnails.Box box)
    {
        const double preview = 320;
        Image image = new()
        {
            MaxWidth = preview,
            MaxHeight = preview,
            Stretch = Stretch.Uniform,
            Opacity = still == null ? 0 : 1,
        };
        // The panel always takes the full preview width, and its height follows the aspect ratio,
        // capped at the preview size. With a width of 320 and an aspect of 0.5625, the height is
        // 180; with an aspect of 2, it stays at 320.
        double width = preview, height = Math.Min(preview, width * box.Tall / box.Wide);
        if (still != null)
        {
            // The box height is matched to the panel so a thumbnail made from the file fits it
            // without rescaling.
            box = new Thumbnails.Box(box.Wide, (int)Math.Round(height), box.Fill);
        }
        Panel picture = new()
        {
            Width = width,
            Height = height,
            HorizontalAlignment = HorizontalAlignment.Center,
            ClipToBounds = true,
            Background = Palette.InputField,
            Children = { image },
        };
        PointerPressedEventArgs? press = null;
        Point from = default;
        bool dragging = false;
        picture.Cursor = new Cursor(StandardCursorType.SizeAll);
        picture.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(picture).Properties.IsLeftButtonPressed) return;
            press = e;
            from = e.GetPosition(picture);
        };
        // Releasing before the pointer travels four pixels leaves it as a click, with no drag.
        picture.PointerReleased += (_, _) => press = null;
        picture.PointerMoved += async (_, e) =>
        {
            if (dragging || press == null) return;
            // The press that started the gesture is kept because the drag has to be started from
            // that press event, not from the move.
            PointerPressedEventArgs pressed = press;
            Point now = e.GetPosition(picture);
            // A click is allowed to tremble a pixel or two - only a deliberate move of the
            // pointer across the picture counts as the start of a drag.
            if (Math.Abs(now.X - from.X) < 4 && Math.Abs(now.Y - from.Y) < 4) return;
            // Cleared before the first await so later moves during the file lookup cannot start a
            // second drag.
            press = null;
            IStorageProvider? provider = Host?.StorageProvider;
            if (provider == null) return;
            IStorageFile? file = await provider.TryGetFileFromPathAsync(_result);
            if (file == null) return;
            // The file itself is carried, never its path.
            DataTransfer data = new();
            data.Add(DataTransferItem.CreateFile(file));
            // The flag holds off new drags for as long as the platform drag runs, and it is reset
            // even when the drag throws.
            dragging = true;
            try { await DragDrop.DoDragDropAsync(pressed, data, DragDropEffects.Copy); }
            catch (Exception) { }
            finally { dragging = false; }
        };
        _ = Task.Run(async () =>
        {
            try
            {
                Bitmap? bitmap = still != null ? await still() : null;
                bitmap ??= await Thumbnails.GetAsync(written, box);
                if (bitmap == null) return;
                // The bitmap is loaded on a worker thread, but the image may only be touched on
                // the UI thread.
                await Dispatcher.UIThread.InvokeAsync(() => image.Source = bitmap);
            }
            catch (Exception) { }
        });
        // Index 1 places the picture just after the first child of the column.
        column.Children.Insert(1, picture);
    }

    /// <summary>
    /// Puts the file on the clipboard: a screenshot as a picture where the window can take one,
    /// otherwise as a file, through the system first and Avalonia's clipboard after.
    /// </summary>
    /// <summary>A copy of a file in the temporary folder under its own name (numbered when that is taken),
    /// for the clipboard to hand on; the copy's path, or why it could not be made.</summary>
    public static Task<(string? Copy, string? Why)> WithClipboardName(string path, Action<string, string, bool> copy)
        => Task.Run<(string?, string?)>(() =>
        {
            try
            {
                Directory.CreateDirectory(TemporaryFolder);
                string target = FileKinds.FreePath(TemporaryFolder, Path.GetFileNameWithoutExtension(path),
                    Path.GetExtension(path).TrimStart('.'), File.Exists);
                copy(path, target, false);
                return (target, null);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return (null, e.Message); }
        });

    public static async Task<bool> CopyAsync(TopLevel? top, string path, string? picture = null)
    {
        // When a test hook is set, the clipboard is never touched.
        Func<string, bool>? test = CopyForTest;
        if (test != null) return test(path);
        if (top?.Clipboard == null || top.StorageProvider == null) return false;
        if (FileKinds.Matches(FileKind.Screenshot, path) && top.TryGetPlatformHandle() is { } platform
            && platform.Handle != IntPtr.Zero)
        {
            // If the picture cannot be placed, the file copy below is tried instead.
            if (ClipboardImage.Put(platform.Handle, path, picture ?? path)) return true;
        }
        try
        {
            IStorageFile? file = await top.StorageProvider.TryGetFileFromPathAsync(path);
            if (file == null) return false;
            bool taken = false;
            string shown = picture ?? path;
            // Any result other than true falls through to Avalonia's clipboard.
            switch (await ClipboardFiles.ToServiceAsync([path], 1, taken ? shown : null))
            {
                case true:
                    return true;
                case false:
                    break;
            }

            bool still = taken && Path.GetExtension(shown).Equals(".png", StringComparison.OrdinalIgnoreCase);
            byte[]? png = still ? await BytesAsync(shown) : null;
            Bitmap? thumbnail = taken && png == null ? await Task.Run(() => Readable(shown)) : null;
            await top.Clipboard.SetDataAsync(new ClipboardFiles([file], 1, thumbnail, png));
            return true;
        }
        catch (Exception) { return false; }
    }
}
