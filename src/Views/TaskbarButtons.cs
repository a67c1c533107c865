using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using Garmeza.Gui;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// The five thumbnail buttons and the overlay badge on the taskbar button, which Windows draws on
/// the button and on nothing else, so a recording or a held replay buffer can be stopped or saved
/// without the window to hand.
/// </summary>
public sealed partial class TaskbarButtons : IDisposable
{
    private const uint WmShowWindow = 0x0018;
    private const uint WmCommand = 0x0111;
    private const uint ThumbButtonClicked = 0x1800;
    private const int FirstButtonId = 4400;

    private const uint ThbIcon = 0x2;
    private const uint ThbTooltip = 0x4;
    private const uint ThbFlags = 0x8;
    private const uint ThbfDisabled = 0x1;

    /// <summary>Runs one of the commands in <see cref="TaskbarActions"/>.</summary>
    private readonly Action<TaskbarCommand> _clicked;

    /// <summary>The taskbar's, for the buttons to exist again after Explorer restarts.</summary>
    private readonly uint _buttonCreatedMessage;

    /// <summary>What the window's button on the taskbar says about capture, against <see cref="CaptureDot"/>.</summary>
    private TaskbarMark _overlay;

    /// <summary>Which badge it last showed, so a poll only reaches the taskbar when that changes.</summary>
    private TaskbarMark _marked;

    /// <summary>Whether the capture badge is drawn while capture runs.</summary>
    public bool CaptureDot { get; set; }

    private ITaskbarList3? _taskbar;

    /// <summary>The window's handle, taken when the window is attached.</summary>
    private IntPtr _window;

    private bool _registered;

    /// <summary>How often registration has been tried since the last restart, so a broken taskbar is left alone.</summary>
    private int _attempts;

    /// <summary>Whether the window is shown, so that showing it again registers the buttons afresh.</summary>
    private bool _shown;

    /// <summary>The timer for a later try at registering, for when the taskbar was not ready yet.</summary>
    private DispatcherTimer? _retry;

    /// <summary>Every icon drawn so far, by its shape, kept rather than re-drawn each poll.</summary>
    private readonly Dictionary<TaskbarIcon, IntPtr> _icons = new();

    /// <summary>What the engine is doing now, which is what every button says and whether it can be pressed.</summary>
    private EngineStats _state = new();

    /// <summary>The system's small icon size, read when the window is attached.</summary>
    private int _size = 16;

    /// <summary>The icon drawn for each badge.</summary>
    private readonly IntPtr[] _marks = new IntPtr[3];

    /// <summary>The size each kept badge was drawn at, which is what tells one that no longer fits to be redrawn.</summary>
    private readonly int[] _markSizes = new int[3];

    /// <summary>What the taskbar's own bar currently shows, to reach it only when it changes.</summary>
    private int _progress = -1;

    [DllImport("user32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    [SupportedOSPlatform("windows")]
    private static extern uint RegisterWindowMessageW(string name);

    [DllImport("user32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern bool DestroyIcon(IntPtr icon);

    [DllImport("user32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern bool IsWindowVisible(IntPtr window);

    public TaskbarButtons(Action<TaskbarCommand> clicked)
    {
        _clicked = clicked;
        // Registered once; the taskbar sends this message each time it makes the window's button,
        // and zero means registering failed, which OnMessage checks for.
        if (OperatingSystem.IsWindows())
            _buttonCreatedMessage = RegisterWindowMessageW("TaskbarButtonCreated");
    }

    /// <summary>
    /// Reads the window's handle and hooks its messages, which is how the presses of the buttons and
    /// the taskbar's own notices arrive.
    /// </summary>
    public void Attach(Window window)
    {
        try
        {
            _window = window.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;

            if (_window == IntPtr.Zero)
            {
                return;
            }

            Avalonia.Controls.Win32Properties.AddWndProcHookCallback(window, OnMessage);

            // Index 49 is the small icon width; the clamp keeps drawn icons between 16 and 48
            // whatever the system reports.
            _size = Math.Clamp(GetSystemMetrics(49), 16, 48);

            _shown = IsWindowVisible(_window);
        }
        catch (Exception)
        {
            _window = IntPtr.Zero;
        }
    }

    /// <summary>Restates the buttons after the language has changed.</summary>
    public void Relabel() => Update();

    /// <summary>
    /// What the engine is doing, from the poll already asking it: the capture badge against the
    /// setting, and the buttons, each reached only when it is what moved.
    /// </summary>
    public void Show(EngineStats stats)
    {
        var overlay = TaskbarActions.MarkFor(stats, CaptureDot);

        if (overlay != _overlay)
        {
            _overlay = overlay;
            // The badge is told apart from the buttons, since it also depends on CaptureDot, which
            // Same does not compare.
            Tell();
        }

        // Same compares only the fields the buttons read, so a poll that moves nothing else costs
        // no call to the taskbar.
        if (Same(stats, _state))
        {
            return;
        }

        _state = stats;

        Update();
    }

    /// <summary>
    /// Shows an encode's progress on the taskbar button. <c>null</c> takes the bar away.
    /// </summary>
    public void Exporting(double? fraction)
    {
        // Clamped to 0..1 so the value handed on never exceeds the total of 1000.
        _exporting = fraction is null ? null : Math.Clamp(fraction.Value, 0, 1);

        Tell();
    }

    /// <summary>The encode's fraction, which the taskbar's own bar is told of, or none where there is no encode.</summary>
    private double? _exporting;

    /// <summary>
    /// Puts the capture badge and the encode's progress on the window's button. Each is told only
    /// when it changes, and only while the buttons are registered.
    /// </summary>
    private void Tell()
    {
        if (!_registered || _taskbar is null || _window == IntPtr.Zero)
        {
            return;
        }

        try
        {
            // The mark's number doubles as its slot in _marks and _markSizes, which hold three;
            // None is 0 and never has an icon drawn.
            var slot = (int)_overlay;

            if (_overlay != _marked || ((int)_overlay != 0 && _size != _markSizes[slot]))
            {
                // A badge drawn at another size than the one now asked for is drawn afresh, so the
                // taskbar does not scale it.
                if ((int)_overlay != 0 && _size != _markSizes[slot])
                {
                    // The old badge is taken off before its icon is destroyed, so the taskbar
                    // never holds a destroyed handle.
                    _taskbar.SetOverlayIcon(_window, IntPtr.Zero, null);
                    if (_marks[slot] is not 0)
                    {
                        DestroyIcon(_marks[slot]);
                    }

                    _marks[slot] = TaskbarPainter.DrawMark(_size, _overlay == TaskbarMark.Capturing);
                    _markSizes[slot] = _size;
                }

                _taskbar.SetOverlayIcon(_window,
                    _overlay == TaskbarMark.None ? IntPtr.Zero : _marks[slot],
                    _overlay switch
                    {
                        TaskbarMark.Recording => Language.Of("Recording"),
                        TaskbarMark.Capturing => Language.Of("Active"),
                        _ => null
                    });

                _marked = _overlay;
            }

            // Thousandths, so a fraction of 0.4567 shows as 457 of 1000; -1 stands for no bar.
            var progress = _exporting is { } share ? (int)Math.Round(share * 1000) : -1;

            if (progress != _progress)
            {
                if (progress < 0)
                {
                    _taskbar.SetProgressState(_window, 0);
                }
                else
                {
                    // The state is set only when a bar first appears, since going from none to
                    // some needs it, and repeating it on every step is not needed.
                    if (_progress < 0)
                    {
                        _taskbar.SetProgressState(_window, 2);
                    }

                    _taskbar.SetProgressValue(_window, (ulong)progress, 1000);
                }

                _progress = progress;
            }
        }
        catch (Exception)
        {
        }
    }

    private static bool Same(EngineStats a, EngineStats b) =>
        a.Running == b.Running
        && a.Paused == b.Paused
        && a.Recording == b.Recording
        && a.Capturing == b.Capturing
        && a.NoTarget == b.NoTarget
        && a.NoEncoder == b.NoEncoder
        && a.ScreenshotsOnly == b.ScreenshotsOnly
        && a.BufferedSeconds > 0 == b.BufferedSeconds > 0;

    /// <summary>Hears the messages the button presses travel as, and the ones the taskbar sends.</summary>
    private IntPtr OnMessage(IntPtr handle, uint message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // The check against zero keeps a failed registration from matching message zero.
        if (message == _buttonCreatedMessage && _buttonCreatedMessage is not 0)
        {
            // The taskbar has made the window's button anew, for instance after Explorer restarted,
            // so the buttons are registered again.
            Restart();

            return IntPtr.Zero;
        }

        if (message == WmShowWindow)
        {
            var becomesVisible = wParam != IntPtr.Zero;

            // Buttons are registered afresh only on a hidden-to-shown change, not on every show
            // message.
            if (becomesVisible && !_shown)
            {
                _shown = true;

                Restart();
            }
            else if (!becomesVisible)
            {
                _shown = false;
            }

            return IntPtr.Zero;
        }

        if (message == WmCommand && (uint)wParam >> 16 == ThumbButtonClicked)
        {
            // The low word carries the button id; subtracting FirstButtonId turns it into an index
            // in Order, and ids out of range fall through unhandled.
            var index = (int)((uint)wParam & 0xFFFF) - FirstButtonId;

            if (index >= 0 && index < TaskbarActions.Order.Count)
            {
                _clicked(TaskbarActions.Order[index]);
                handled = true;

                return IntPtr.Zero;
            }
        }

        return IntPtr.Zero;
    }

    /// <summary>Forgets the registration and asks for the buttons again.</summary>
    private void Restart()
    {
        // The attempt count starts again, so each restart gets its own round of tries.
        _attempts = 0;
        _registered = false;

        Register();
    }

    /// <summary>
    /// Hands the taskbar the five buttons, then puts the badge and the progress back on them. A few
    /// later tries follow, for a taskbar that was still starting.
    /// </summary>
    private void Register()
    {
        try
        {
            _taskbar = (ITaskbarList3)new TaskbarList();
            _taskbar.HrInit();

            // Or-ed in, so a later try that fails does not forget an earlier one that took.
            _registered |= Send(add: true);

            // Whatever the taskbar showed before is gone, so the badge and the bar are told afresh.
            _marked = TaskbarMark.None;
            // Both remembered states are reset, so Tell sends the badge and bar again rather than
            // thinking the taskbar still has them.
            _progress = -1;

            Tell();
        }
        catch (Exception)
        {
            _taskbar = null;
            _registered = false;
        }

        // At most three tries per restart, four seconds apart, after which a taskbar that still
        // refuses is left alone.
        if (++_attempts < 3)
        {
            _retry ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };

            // One timer, restarted rather than stacked, so each try waits once.
            _retry.Tick -= OnRetry;
            _retry.Tick += OnRetry;
            _retry.Start();
        }
    }

    /// <summary>Tries the registration once more.</summary>
    private void OnRetry(object? sender, EventArgs e)
    {
        _retry?.Stop();

        Register();
    }

    /// <summary>Restates the buttons to the taskbar, which is what moves when what each of them says does.</summary>
    private void Update()
    {
        if (!_registered || _taskbar is null)
        {
            return;
        }

        try
        {
            Send(add: false);
        }
        catch (Exception)
        {
            // A failed update marks the buttons unregistered, so further polls stop calling until
            // a restart registers them again.
            _registered = false;
        }
    }

    /// <summary>
    /// Hands the taskbar the five buttons, adding them or updating the ones it has. Returns whether
    /// the taskbar took them.
    /// </summary>
    private bool Send(bool add)
    {
        if (_taskbar is null)
        {
            return false;
        }

        var buttons = Buttons();
        var size = Marshal.SizeOf<ThumbButton>();
        // The taskbar takes the buttons as one unmanaged array of THUMBBUTTON, so each struct is
        // laid out at its own offset in one block.
        var block = Marshal.AllocHGlobal(size * buttons.Length);

        try
        {
            for (var i = 0; i < buttons.Length; i++)
            {
                Marshal.StructureToPtr(buttons[i], block + (i * size), false);
            }

            var hr = add
                ? _taskbar.ThumbBarAddButtons(_window, (uint)buttons.Length, block)
                : _taskbar.ThumbBarUpdateButtons(_window, (uint)buttons.Length, block);

            return hr is 0;
        }
        finally
        {
            // The block is freed whatever the call returned, since the taskbar is done with it
            // once the call ends.
            Marshal.FreeHGlobal(block);
        }
    }

    private IntPtr IconFor(TaskbarIcon shape)
    {
        if (_icons.TryGetValue(shape, out var existing))
        {
            return existing;
        }

        var drawn = TaskbarPainter.Draw(shape, _size);
        // Icons are kept by shape; drawing the same shape again would leak a handle, and Dispose
        // destroys them all.
        _icons[shape] = drawn;

        return drawn;
    }

    private ThumbButton[] Buttons()
    {
        var buttons = new ThumbButton[TaskbarActions.Order.Count];

        for (var index = 0; index < buttons.Length; index++)
        {
            var command = TaskbarActions.Order[index];

            buttons[index] = new ThumbButton
            {
                Mask = ThbIcon | ThbTooltip | ThbFlags,
                Id = (uint)(FirstButtonId + index),
                Icon = IconFor(TaskbarActions.IconFor(command, _state)),
                Tip = TaskbarActions.LabelFor(command, _state),
                Flags = TaskbarActions.EnabledFor(command, _state) ? 0u : ThbfDisabled
            };
        }

        return buttons;
    }

    public void Dispose()
    {
        foreach (var drawn in _icons.Values)
        {
            DestroyIcon(drawn);
        }

        for (var i = 0; i < _marks.Length; i++)
        {
            if (_marks[i] is not 0)
            {
                DestroyIcon(_marks[i]);
            }
        }

        _icons.Clear();

        for (var i = 0; i < _marks.Length; i++)
        {
            _marks[i] = IntPtr.Zero;
            _markSizes[i] = 0;
        }

        _taskbar = null;
    }

    [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList3
    {
        void HrInit();
        void AddTab(IntPtr window);
        void DeleteTab(IntPtr window);
        void ActivateTab(IntPtr window);
        void SetActiveAlt(IntPtr window);
        void MarkFullscreenWindow(IntPtr window, [MarshalAs(UnmanagedType.Bool)] bool full);
        void SetProgressValue(IntPtr window, ulong completed, ulong total);
        void SetProgressState(IntPtr window, int flags);
        void RegisterTab(IntPtr tab, IntPtr owner);
        void UnregisterTab(IntPtr tab);
        void SetTabOrder(IntPtr tab, IntPtr before);
        void SetTabActive(IntPtr tab, IntPtr owner, uint reserved);

        /// <summary>
        /// PreserveSig returns the HRESULT instead of throwing, so Send can report refusal as
        /// false.
        /// </summary>
        [PreserveSig]
        int ThumbBarAddButtons(IntPtr window, uint count, IntPtr buttons);

        [PreserveSig]
        int ThumbBarUpdateButtons(IntPtr window, uint count, IntPtr buttons);

        void ThumbBarSetImageList(IntPtr window, IntPtr images);
        void SetOverlayIcon(IntPtr window, IntPtr icon, [MarshalAs(UnmanagedType.LPWStr)] string? text);
        void SetThumbnailTooltip(IntPtr window, [MarshalAs(UnmanagedType.LPWStr)] string? tip);
        void SetThumbnailClip(IntPtr window, IntPtr rect);
    }

    /// <summary>The layout <c>THUMBBUTTON</c> declares, the icon being an <c>HICON</c>.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ThumbButton
    {
        public uint Mask;
        public uint Id;
        public uint Bitmap;
        public IntPtr Icon;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string Tip;

        public uint Flags;
    }
}
