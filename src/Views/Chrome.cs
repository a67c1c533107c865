using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Garmeza.Gui.Views;

// small window chrome helpers: scroll thumb sizing, wheel and key handling, drop-down placement, icon and path buttons
public static class Chrome
{
    // reveal the file and leave it selected, otherwise the nearest folder that still exists
    public static bool ShowInExplorer(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            // Elsewhere than Windows the file's folder is opened (xdg-open), below.
            if (File.Exists(path) && OperatingSystem.IsWindows())
            {
                string full = System.IO.Path.GetFullPath(path);
                if (SelectInShell(full)) return true;
                // Used when the shell call fails. Any exception, such as on another platform, is
                // caught and returns false.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe")
                {
                    Arguments = "/select,\"" + full + "\"", UseShellExecute = true
                });
                return true;
            }
            // A path that is neither a file nor a folder starts the search from its parent.
            string? dir = Directory.Exists(path) ? path : System.IO.Path.GetDirectoryName(path);
            // walk up until a folder that exists is found
            while (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) dir = System.IO.Path.GetDirectoryName(dir);
            // No existing ancestor, for example a bare name with no folder part, gives false.
            if (string.IsNullOrEmpty(dir)) return false;
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dir)
            {
                UseShellExecute = true, WorkingDirectory = dir
            });
            return true;
        }
        catch (Exception) { return false; }
    }

    // open the folder with its item already chosen
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    [SupportedOSPlatform("windows")]
    private static extern IntPtr ILCreateFromPathW(string path);
    [DllImport("shell32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern void ILFree(IntPtr item);
    [DllImport("shell32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern int SHOpenFolderAndSelectItems(IntPtr folder, uint count, IntPtr items, uint flags);

    private static bool SelectInShell(string full)
    {
        // Starts at zero so the finally frees only an item that was actually created.
        IntPtr item = IntPtr.Zero;
        try
        {
            item = ILCreateFromPathW(full);
            // With a count of 0, the one item is opened in its parent folder and selected. Zero is
            // the success result.
            return item != IntPtr.Zero && SHOpenFolderAndSelectItems(item, 0, IntPtr.Zero, 0) == 0;
        }
        catch (Exception) { return false; }
        finally { if (item != IntPtr.Zero) ILFree(item); }
    }

    // size the scroll thumb to a whole number of device pixels at the current render scale
    public static void FitScrollThumb(TopLevel top)
    {
        double scale = top.RenderScaling;
        // Whole device pixels, less 2, then back to layout units. At scale 1.25: round(10) - 2 = 8
        // device pixels, so 6.4. At scale 1 the width is 6.
        double device = Math.Round(8 * scale) - 2;
        Application.Current!.Resources["ScrollThumbWidth"] = device / scale;
    }

    // the wheel over a closed field scrolls the surrounding view instead of changing the field's value
    public static void IgnoreWheel(Control field) =>
        field.AddHandler(InputElement.PointerWheelChangedEvent, (_, e) =>
        {
            if (field is ComboBox { IsDropDownOpen: true }) return;
            // Handled while tunnelling, so the field never gets the wheel. The surrounding view is
            // scrolled here instead.
            e.Handled = true;
            if (field.FindAncestorOfType<ScrollViewer>() is { } sv)
            {
                // Clamped at 0 when the content is shorter than the viewport.
                double max = Math.Max(0, sv.Extent.Height - sv.Viewport.Height);
                sv.Offset = sv.Offset.WithY(Scrolling.Aim(sv.Offset.Y, e.Delta.Y, max,
                    Scrolling.NotchDistance(sv.Viewport.Height)));
            }
        }, RoutingStrategies.Tunnel);

    private const double LiftMatch = 4;

    // keep the open list inside the window, lifting it above the control when it would run past the lower edge
    public static void KeepDropDownInWindow(ComboBox box)
    {
        box.DropDownOpened += (_, _) =>
        {
            var top = TopLevel.GetTopLevel(box);
            var at = top == null ? null : box.TranslatePoint(new Point(0, 0), top);
            if (top == null || at == null) return;
            double height = top.ClientSize.Height;
            double bottom = at.Value.Y + box.Bounds.Height + LiftMatch;
            box.MaxDropDownHeight = DropDownRoom(height, bottom);
            var popup = box.GetVisualDescendants().OfType<Popup>().FirstOrDefault();
            if (popup == null) return;
            popup.VerticalOffset = LiftMatch;
            // once the list has been laid out, lift it by however much it still overflows
            Dispatcher.UIThread.Post(() =>
            {
                // The list may have closed before this posted work runs.
                if (!box.IsDropDownOpen) return;
                // At Loaded priority the popup child has been measured. Before that its height
                // would be 0.
                popup.VerticalOffset = LiftMatch + DropDownLift(height, bottom, popup.Child?.Bounds.Height ?? 0);
            }, DispatcherPriority.Loaded);
        };
    }
    /// <summary>
    /// Keeps a 12 margin above the window's lower edge but never goes below 132. Window 800, bottom
    /// 700: 88, so 132.
    /// </summary>
    public static double DropDownRoom(double windowHeight, double bottom) =>
        Math.Max(132, windowHeight - 12 - bottom);
    /// <summary>
    /// This is zero or negative and is added to the popup offset. Window 800, bottom 500, list 400:
    /// 800 - 12 - 500 - 400 = -112, so the offset becomes -108 and lifts the list.
    /// </summary>
    public static double DropDownLift(double windowHeight, double bottom, double listHeight) =>
        Math.Min(0, windowHeight - 12 - bottom - listHeight);

    // a width that fits the longest entry plus room for the arrow, clamped to the given bounds
    public static double WidthFor(IEnumerable<string> items, double least, double most)
    {
        double max = 0;
        foreach (string s in items)
            max = Math.Max(max, new FormattedText(s, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    new Typeface(FontFamily.Default), 14, Brushes.Black).Width);
        // The 60 covers the arrow and padding. least must not exceed most, or Math.Clamp throws.
        // An empty list gives least.
        return Math.Clamp(max + 60, least, most);
    }

    // a grid of round dots, columns by rows
    public static Control Dots(int columns, int rows, double size, IBrush fill)
    {
        var grid = new Grid { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        for (int c = 0; c < columns; c++) grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        for (int r = 0; r < rows; r++) grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        for (int c = 0; c < columns; c++)
            for (int r = 0; r < rows; r++)
            {
                var bead = new Ellipse { Width = size, Height = size, Fill = fill, Margin = new Thickness(1) };
                Grid.SetColumn(bead, c);
                Grid.SetRow(bead, r);
                grid.Children.Add(bead);
            }
        return grid;
    }

    // the game controller glyph, centred
    public static Control Controller(double size)
    {
        var glyph = Icons.Ink("\uE967", size, null);
        glyph.TextAlignment = TextAlignment.Center;
        return glyph;
    }

    // a bare icon button for the title bar and the window controls
    public static Button IconButton(string glyph, string tip, double size = 14) => new()
    {
        Content = Icons.Ink(glyph, size),
        [ToolTip.TipProperty] = tip,
        [AutomationProperties.NameProperty] = tip,
        VerticalAlignment = VerticalAlignment.Center
    };

    // a button showing a folder path
    public static Button PathButton(string label) => new()
    {
        Content = label,
        VerticalAlignment = VerticalAlignment.Top,
        VerticalContentAlignment = VerticalAlignment.Center,
        HorizontalContentAlignment = HorizontalAlignment.Center
    };

    // after a spinner button press, put the caret at the end of the text instead of selecting it
    public static void KeepSelectionOnSpin(NumericUpDown spinner)
    {
        Action pin = () =>
        {
            foreach (var box in spinner.GetVisualDescendants().OfType<TextBox>())
            {
                int end = box.Text?.Length ?? 0;
                box.SelectionEnd = box.SelectionStart = end;
            }
        };
        spinner.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            // Presses inside the text box are left alone, so clicking still places the caret.
            // handledEventsToo is set so presses on the spinner buttons still arrive here.
            if (e.Source is Visual v && v.FindAncestorOfType<TextBox>() != null) return;
            // Background priority runs after the spin has updated and selected the text.
            Dispatcher.UIThread.Post(pin, DispatcherPriority.Background);
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    public static void LeaveFieldOnEnterOrEscape(Control field) =>
        field.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key is not (Key.Enter or Key.Escape)) return;
            // Handled so the field does not also act on the key.
            e.Handled = true;
            TopLevel.GetTopLevel(field)?.FocusManager?.Focus(null);
        }, RoutingStrategies.Tunnel, handledEventsToo: true);

}
