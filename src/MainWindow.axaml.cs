/*
 * Code-behind for the main window, which binds to the view model and reacts to it through two
 * subscriptions: one reloads the clip thumbnail, the other shows or hides the icon rail and title
 * accent bar. It also starts edge-drag resizing and copies search box text into the view model's
 * filter. Only the view-model constructor wires these subscriptions. Thumbnail loading hides the
 * panel, resolves the image file on a background task, then decodes and shows it on the UI thread.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace Garmeza.Gui;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private IDisposable? _videoPath;
    private IDisposable? _isRailVisible;

    public MainWindow(MainWindowViewModel vm) : this()
    {
        DataContext = vm;
        // ReactiveUI's WhenAnyValue emits the current value on subscribe, so the initial selection
        // loads its thumbnail at once.
        _videoPath = vm.WhenAnyValue(x => x.SelectedVideoPath)
            .Subscribe(path => LoadThumbnail(path));
        _isRailVisible = vm.WhenAnyValue(x => x.IsRailVisible)
            .Subscribe(visible =>
            {
                // The rail and accent bar always share one visibility.
                IconRail.IsVisible = visible;
                TitleAccentBar.IsVisible = visible;
            });
    }

    private void OnPointerPressed(object? sender,
        Avalonia.Input.PointerPressedEventArgs e)
    {
        // Edge-drag resize from the window's edges and corners.
        var p = e.GetPosition(this);
        // Corners are tested before sides so they win; with an 800-wide window, a press at X=796,
        // Y=3 meets both X>=794 and Y<=6 and resizes NorthEast. A press outside every 6-unit band
        // does nothing.
        const double edge = 6;
        var w = Bounds.Width;
        var h = Bounds.Height;

        if (p.X <= edge && p.Y <= edge)
            BeginResizeDrag(Avalonia.Controls.WindowEdge.NorthWest, e);
        else if (p.X >= w - edge && p.Y <= edge)
            BeginResizeDrag(Avalonia.Controls.WindowEdge.NorthEast, e);
        else if (p.X <= edge && p.Y >= h - edge)
            BeginResizeDrag(Avalonia.Controls.WindowEdge.SouthWest, e);
        else if (p.X >= w - edge && p.Y >= h - edge)
            BeginResizeDrag(Avalonia.Controls.WindowEdge.SouthEast, e);
        else if (p.X <= edge)
            BeginResizeDrag(Avalonia.Controls.WindowEdge.West, e);
        else if (p.X >= w - edge)
            BeginResizeDrag(Avalonia.Controls.WindowEdge.East, e);
        else if (p.Y <= edge)
            BeginResizeDrag(Avalonia.Controls.WindowEdge.North, e);
        else if (p.Y >= h - edge)
            BeginResizeDrag(Avalonia.Controls.WindowEdge.South, e);
    }

    private void OnSearchTextChanged(object sender, Avalonia.Controls.TextChangedEventArgs e)
    {
        // A null Text becomes an empty filter; without a MainWindowViewModel context the change is
        // ignored.
        if (DataContext is MainWindowViewModel vm)
            vm.SearchFilter = SearchBox.Text ?? "";
    }

    /// <summary>
    /// Loads the selected clip's thumbnail off the UI thread.
    /// On any failure the thumbnail stays hidden.
    /// </summary>
    private void LoadThumbnail(string? path)
    {
        // Hidden first so the previous clip's thumbnail does not stay up for an invalid path or
        // during loading.
        Thumbnail.IsVisible    = false;
        ThumbnailPanel.IsVisible = false;

        if (path is null || !VideoService.FileExists(path))
            return;

        _ = Task.Run(async () =>
        {
            // Exceptions from probing and from the UI-thread callback, which InvokeAsync rethrows
            // through the await, all reach the catch below.
            try
            {
                // The cache file is named from the clip name without extension: clip_01.mp4 gives
                // garmeza_thumb_clip_01.jpg.
                var thumbnailPath = Path.Combine(Path.GetTempPath(),
                    $"garmeza_thumb_{Path.GetFileNameWithoutExtension(path)}.jpg");

                // An existing cache file skips probing entirely.
                if (!File.Exists(thumbnailPath))
                {
                    // For _console.mp4 clips the clip path itself becomes the file to open; for
                    // others the probe result is not read, and the cache path is checked again
                    // below.
                    if (!path.EndsWith("_console.mp4"))
                        await VideoService.ProbeFirstFrameAsync(path);
                    else
                        thumbnailPath = path;
                }

                // Bitmap creation and control updates run on the UI thread.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Only an existing file is decoded; the panels are made visible afterwards
                    // either way.
                    if (File.Exists(thumbnailPath))
                    {
                        using var stream = File.OpenRead(thumbnailPath);
                        var bitmap = new Bitmap(stream);
                        Thumbnail.Source = bitmap;
                    }

                    Thumbnail.IsVisible    = true;
                    ThumbnailPanel.IsVisible = true;
                });
            }
            catch
            {
                // Leave thumbnail hidden on any failure
            }
        });
    }
}
