using System;
using System.Runtime.InteropServices;
using Avalonia.Input;

namespace Garmeza.Gui.Linux;

/// <summary>
/// What a key types under the X keyboard layout in use, for key events that carry no symbol: the
/// key's place is turned into its X key code, the layout's symbol for it is read at the active group,
/// plain or shifted, and the symbol is turned into its character.
/// </summary>
public static class XKeySymbols
{
    private static IntPtr _display;
    private static bool _tried;

    /// <summary>The character the key types, shifted or not; null off X11, or for a key that types none.</summary>
    public static string? Typed(PhysicalKey key, bool shift)
    {
        if (!OperatingSystem.IsLinux() || Evdev(key) is not { } code) return null;
        var display = Display();
        if (display == IntPtr.Zero) return null;
        try
        {
            // The first byte of the state is the active group (the layout chosen among several).
            var state = new byte[64];
            int group = XkbGetState(display, UseCoreKeyboard, state) == 0 ? state[0] : 0;
            // X key codes are the kernel's codes moved up by 8.
            var keycode = (byte)(code + 8);
            var symbol = XkbKeycodeToKeysym(display, keycode, group, shift ? 1 : 0);
            if (symbol == 0 && group != 0) symbol = XkbKeycodeToKeysym(display, keycode, 0, shift ? 1 : 0);
            return symbol == 0 ? null : Character(symbol);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>The symbol's character: from libxkbcommon where it is there, else by the rules X sets
    /// for Latin-1 and for symbols that carry their Unicode number.</summary>
    internal static string? Character(ulong symbol)
    {
        uint point;
        try { point = xkb_keysym_to_utf32((uint)symbol); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            point = symbol is >= 0x20 and <= 0x7e or >= 0xa0 and <= 0xff ? (uint)symbol
                : symbol is >= 0x01000100 and <= 0x0110ffff ? (uint)(symbol - 0x01000000) : 0;
        }
        // Control characters (Return, Tab, BackSpace as characters) are not something a key "types" here.
        if (point < 0x20 || point == 0x7f) return null;
        return char.ConvertFromUtf32((int)point);
    }

    private static IntPtr Display()
    {
        if (_tried) return _display;
        _tried = true;
        try
        {
            if (Environment.GetEnvironmentVariable("DISPLAY") is { Length: > 0 }) _display = XOpenDisplay(IntPtr.Zero);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            _display = IntPtr.Zero;
        }
        return _display;
    }

    /// <summary>The kernel's code for the key at this place, for keys that type characters.</summary>
    internal static int? Evdev(PhysicalKey key) => key switch
    {
        PhysicalKey.Digit1 => 2, PhysicalKey.Digit2 => 3, PhysicalKey.Digit3 => 4, PhysicalKey.Digit4 => 5,
        PhysicalKey.Digit5 => 6, PhysicalKey.Digit6 => 7, PhysicalKey.Digit7 => 8, PhysicalKey.Digit8 => 9,
        PhysicalKey.Digit9 => 10, PhysicalKey.Digit0 => 11, PhysicalKey.Minus => 12, PhysicalKey.Equal => 13,
        PhysicalKey.Q => 16, PhysicalKey.W => 17, PhysicalKey.E => 18, PhysicalKey.R => 19, PhysicalKey.T => 20,
        PhysicalKey.Y => 21, PhysicalKey.U => 22, PhysicalKey.I => 23, PhysicalKey.O => 24, PhysicalKey.P => 25,
        PhysicalKey.BracketLeft => 26, PhysicalKey.BracketRight => 27,
        PhysicalKey.A => 30, PhysicalKey.S => 31, PhysicalKey.D => 32, PhysicalKey.F => 33, PhysicalKey.G => 34,
        PhysicalKey.H => 35, PhysicalKey.J => 36, PhysicalKey.K => 37, PhysicalKey.L => 38,
        PhysicalKey.Semicolon => 39, PhysicalKey.Quote => 40, PhysicalKey.Backquote => 41, PhysicalKey.Backslash => 43,
        PhysicalKey.Z => 44, PhysicalKey.X => 45, PhysicalKey.C => 46, PhysicalKey.V => 47, PhysicalKey.B => 48,
        PhysicalKey.N => 49, PhysicalKey.M => 50, PhysicalKey.Comma => 51, PhysicalKey.Period => 52, PhysicalKey.Slash => 53,
        PhysicalKey.NumPadMultiply => 55, PhysicalKey.Space => 57,
        PhysicalKey.NumPad7 => 71, PhysicalKey.NumPad8 => 72, PhysicalKey.NumPad9 => 73, PhysicalKey.NumPadSubtract => 74,
        PhysicalKey.NumPad4 => 75, PhysicalKey.NumPad5 => 76, PhysicalKey.NumPad6 => 77, PhysicalKey.NumPadAdd => 78,
        PhysicalKey.NumPad1 => 79, PhysicalKey.NumPad2 => 80, PhysicalKey.NumPad3 => 81, PhysicalKey.NumPad0 => 82,
        PhysicalKey.NumPadDecimal => 83, PhysicalKey.IntlBackslash => 86, PhysicalKey.IntlRo => 89,
        PhysicalKey.NumPadDivide => 98, PhysicalKey.NumPadEqual => 117, PhysicalKey.NumPadComma => 121,
        PhysicalKey.IntlYen => 124,
        _ => null,
    };

    private const uint UseCoreKeyboard = 0x0100;

    [DllImport("libX11.so.6")]
    private static extern IntPtr XOpenDisplay(IntPtr name);

    [DllImport("libX11.so.6")]
    private static extern int XkbGetState(IntPtr display, uint device, byte[] state);

    [DllImport("libX11.so.6")]
    private static extern ulong XkbKeycodeToKeysym(IntPtr display, byte keycode, int group, int level);

    [DllImport("libxkbcommon.so.0")]
    private static extern uint xkb_keysym_to_utf32(uint keysym);
}
