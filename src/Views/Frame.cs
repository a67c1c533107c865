using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace Garmeza.Gui.Views;

/// <summary>
/// Our own picture instead of the frame Windows draws. We take the title bar's drawing away
/// and keep the edges Windows set up along each side, since they're what lets the window
/// snap and resize.
/// </summary>
public static class Frame
{
    [DllImport("user32.dll", EntryPoint = "DefWindowProcW")]
    private static extern IntPtr DefWindowProc(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", EntryPoint = "GetSystemMenu")]
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static extern IntPtr GetSystemMenu(IntPtr window, bool revert);

    [DllImport("user32.dll", EntryPoint = "EnableMenuItem")]
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static extern bool EnableMenuItem(IntPtr menu, uint item, uint flags);

    [DllImport("user32.dll", EntryPoint = "TrackPopupMenu")]
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static extern int TrackPopupMenu(IntPtr menu, uint flags, int x, int y, int reserved, IntPtr window, IntPtr rect);

    [DllImport("user32.dll", EntryPoint = "PostMessage")]
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

    public static TopEdge Chrome => _chrome;

    /// <summary>
    /// The 102 units are kept clear only in the flush style; every other style reserves none.
    /// </summary>
    public static double CornerWidth => Chrome == TopEdge.Flush ? 102 : 0;

    /// <summary>
    /// How text on a window is drawn and coloured, taken from one place for every window here.
    /// </summary>
    public static void Lettering(Window window)
    {
        // Antialias rendering is applied the same way on every window that goes through Lettering.
        TextOptions.SetTextRenderingMode(window, TextRenderingMode.Antialias);
        // Bound as a dynamic resource so the text colour follows a theme change without reopening
        // the window.
        window[!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("TextFillColorPrimaryBrush");
    }

    public static void ToggleMaximized(Window window) =>
        window.WindowState = window.WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;

    /// <summary>
    /// Wires the window into the custom frame described above. Call once per window, after
    /// any APIs that add to AddWindowStylesCallback or AddWndProcHookCallback, so our filter
    /// runs after theirs.
    /// </summary>
    public static void Adopt(Window window)
    {
        // Each callback runs after the ones added before it, which is why Adopt must be called
        // after other code that adds its own callbacks.
        Win32Properties.AddWindowStylesCallback(window, KeepTheCaption);
        Win32Properties.AddWndProcHookCallback(window, LetWindowsPaintTheFrame);

        // The client area reaches into the title bar so the app can draw its own 44-unit caption
        // strip there.
        window.ExtendClientAreaToDecorationsHint = true;
        window.ExtendClientAreaTitleBarHeightHint = 44;
        window.WindowDecorations = WindowDecorations.BorderOnly;
        Lettering(window);
        DrawnEdge(window);

        // Hooked once the window has opened, because that is when the native handle the hook
        // attaches to exists.
        window.Opened += (_, _) => OfferSystemMenu(window);
    }

    /// <summary>
    /// The window sits where Mica already put it rather than being drawn as a rectangle of
    /// our own.
    /// </summary>
    static void DrawnEdge(Window window)
    {
    }

    public static bool CaptionKept => _captionKept;

    static (uint Style, uint ExStyle) KeepTheCaption(uint style, uint exStyle)
    {
        // A window without WS_BORDER, or with the caption setting off, keeps its styles exactly as
        // they came in.
        if (!CaptionKept || (style & WS_BORDER) == 0)
            return (style, exStyle);

        // A bordered window gets its caption and system menu back, so Windows keeps
        // treating it as a captioned window.
        return (style |
                WS_CAPTION |
                WS_SYSMENU,

            exStyle);
    }

    public static bool FramePainted => _framePainted;

    static IntPtr LetWindowsPaintTheFrame(IntPtr window, uint message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message != WM_NCPAINT || !FramePainted)
            return IntPtr.Zero;

        // Marking it handled and calling DefWindowProc lets Windows paint the non-client frame
        // itself instead of leaving it to the framework.
        handled = true;
        return DefWindowProc(window, message, wParam, lParam);
    }

    /// <summary>
    /// Shows the native menu wherever a title bar's right-click lands. Hooked rather than
    /// overridden so it sits alongside any other hook on the window.
    /// </summary>
    static void OfferSystemMenu(Window window)
    {
        try
        {
            Win32Properties.AddWndProcHookCallback(window, (handle, message, wParam, lParam, ref handled) =>
            {
                if (message != WM_NCRBUTTONDOWN || (int)wParam != HTCAPTION)
                    return IntPtr.Zero;

                handled = true;
                // lParam carries screen coordinates as signed 16-bit halves; casting to short
                // keeps negative values on monitors placed left of or above the primary one.
                var at = lParam.ToInt64();
                ShowSystemMenu(window, handle, unchecked((short)(at & 0xffff)), unchecked((short)((at >> 16) & 0xffff)));
                // Returning zero with handled set stops the default right-click handling, so only
                // one menu appears.
                return IntPtr.Zero;
            });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Shows the native menu at a point: Restore, Move, Size, Minimize, Maximize, Close and
    /// every other command Windows already knows how to carry out, so none of them needs
    /// writing again.
    /// </summary>
    public static void OfferMenu(Window window, Point at)
    {
        try
        {
            // Returns quietly when the window has no native handle yet.
            if (window.TryGetPlatformHandle()?.Handle is not IntPtr handle || handle == IntPtr.Zero)
                return;

            // TrackPopupMenu expects screen coordinates, so the window-relative point is converted
            // first.
            var away = window.PointToScreen(at);
            ShowSystemMenu(window, handle, away.X, away.Y);
        }
        catch (Exception)
        {
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    static void ShowSystemMenu(Window window, IntPtr handle, int x, int y)
    {
        var menu = GetSystemMenu(handle, false);
        if (menu == IntPtr.Zero) return;

        var maximized = window.WindowState == WindowState.Maximized;
        var resizable = window.CanResize && !maximized;
        // Items are enabled or greyed to fit the current state: Restore only while maximized, Move
        // and Size only while not maximized.
        EnableMenuItem(menu, SC_RESTORE,  maximized ? MF_ENABLED : MF_GRAYED);
        EnableMenuItem(menu, SC_MOVE,     maximized ? MF_GRAYED : MF_ENABLED);
        EnableMenuItem(menu, SC_SIZE,     resizable ? MF_ENABLED : MF_GRAYED);
        EnableMenuItem(menu, SC_MAXIMIZE, resizable ? MF_ENABLED : MF_GRAYED);
        // Minimize is greyed for a window that doesn't show in the taskbar.
        EnableMenuItem(menu, SC_MINIMIZE, window.ShowInTaskbar ? MF_ENABLED : MF_GRAYED);
        EnableMenuItem(menu, SC_CLOSE,    MF_ENABLED);

        // TPM_RETURNCMD hands back the chosen command instead of sending it, and posting it as
        // WM_SYSCOMMAND then runs it through Windows' usual handling; 0 means the menu was
        // dismissed.
        var chosen = TrackPopupMenu(menu, TPM_RETURNCMD | TPM_RIGHTBUTTON,
            x, y, 0, handle, IntPtr.Zero);
        if (chosen != 0)
            PostMessage(handle, WM_SYSCOMMAND, chosen, IntPtr.Zero);
    }

    // --- Win32 --------------------------------------------------------------------------

    const uint WM_SYSCOMMAND = 0x0112;
    const int SC_RESTORE = 0xF120;
    const int SC_MOVE = 0xF010;
    const int SC_SIZE = 0xF000;
    const int SC_MINIMIZE = 0xF020;
    const int SC_MAXIMIZE = 0xF030;
    const int SC_CLOSE = 0xF060;
    const uint MF_ENABLED = 0x0000;
    const uint MF_GRAYED = 0x0001;
    const uint TPM_RIGHTBUTTON = 0x0002;
    const uint TPM_RETURNCMD = 0x0100;
    const uint WM_NCPAINT = 0x0085;
    const uint WM_NCRBUTTONDOWN = 0x00A5;
    const int HTCAPTION = 2;
    const uint WS_BORDER = 0x0080_0000;
    const uint WS_CAPTION = 0x00C0_0000;
    const uint WS_SYSMENU = 0x0008_0000;

    static TopEdge _chrome = TopEdge.Title;

    static bool _captionKept = true;

    static bool _framePainted = true;
}
