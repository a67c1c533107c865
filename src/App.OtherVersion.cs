/*
 * Loads the Avalonia application, applies a light or dark theme override read from settings.json,
 * and on the classic desktop lifetime builds the main window around a new view model. Before the
 * window exists, the view model is asked to check for an evaluation prompt using a qa-captures
 * folder inside the data directory. ResolveThemeOverride is static and turns every failure into
 * null, so startup falls back to the default theme instead of failing.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Microsoft.Win32;

namespace Garmeza.Gui;

/// <summary>
/// Avalonia application root. The theme is picked in OnFrameworkInitializationCompleted
/// from the user's tray-theme setting.
/// </summary>
public partial class App : Avalonia.Application
{
    /// <summary>
    /// Colours of the application's solid colour brush resources, in declaration order.
    /// </summary>
    internal static readonly uint[] ThemeBrushColors =
    {
        0xFFB24200, 0xFFEBEBEB, 0xFFFFFFFF, 0xFFD4D4D4, 0xFFFFFFFF, 0xFFD4D4D4,
        0x2C808080, 0x2C808080, 0xFFFFFFFF, 0xFFD4D4D4, 0x2C808080, 0x2C808080,
        0x1E808080, 0x2C808080, 0x2C808080, 0x4C808080, 0x5A808080, 0x5A808080,
        0x00FFFFFF, 0xFFFF6000, 0xFFFFFFFF, 0xFFD4D4D4, 0xFFFFFFFF, 0xFFD4D4D4,
        0xE4000000, 0x80646464, 0xA0646464, 0xC0646464, 0x3AFF6000, 0x4AFF6000,
        0x26FF6000, 0xFF111111, 0xFF111111, 0xFF111111, 0xFFFFFFFF, 0xFFFFFFFF,
        0xFFFFFFFF, 0xFFFFFFFF, 0x80000000, 0x00FFFFFF, 0x00FFFFFF, 0x00FFFFFF,
        0x00FFFFFF,
    };

    /// <summary>
    /// Each call builds new brush objects, one per entry and in the same order; Color.FromUInt32
    /// reads each value as ARGB.
    /// </summary>
    internal static SolidColorBrush[] CreateThemeBrushes()
        => ThemeBrushColors.Select(c => new SolidColorBrush { Color = Color.FromUInt32(c) }).ToArray();

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // A null result leaves RequestedThemeVariant as XAML or the default set it.
        var themeOverride = ResolveThemeOverride();
        if (themeOverride is not null)
            RequestedThemeVariant = themeOverride;

        // Other lifetimes get no main window or evaluation check.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var vm = new MainWindowViewModel();

            var dataDir = AppDataResolver.GetDataDirectory();
            var evalCaptureDir = System.IO.Path.Combine(dataDir, "qa-captures");
            // Runs before MainWindow is constructed, so any prompt happens before the window
            // subscribes to the view model.
            vm.CheckAndPromptEvaluation(evalCaptureDir, dataDir);

            desktop.MainWindow = new MainWindow(vm);
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Reads Settings.TrayTheme from settings.json in the data directory and
    /// maps it to a <see cref="ThemeVariant"/>.
    /// </summary>
    public static ThemeVariant? ResolveThemeOverride()
    {
        try
        {
            var dataDir = AppDataResolver.GetDataDirectory();
            var path    = System.IO.Path.Combine(dataDir, "settings.json");
            // A missing file is treated the same as "auto".
            if (!File.Exists(path)) return null;

            var json = File.ReadAllText(path);
            var settings = JsonSerializer.Deserialize(json, SettingsJsonContext.Default.Settings);
            // A null document or missing TrayTheme becomes "auto"; trimming plus case-insensitive
            // comparison lets " Dark " select the dark variant.
            var theme = (settings?.TrayTheme ?? "auto").Trim();

            if (string.Equals(theme, "light", StringComparison.OrdinalIgnoreCase))
                return ThemeVariant.Light;
            if (string.Equals(theme, "dark", StringComparison.OrdinalIgnoreCase))
                return ThemeVariant.Dark;
            // Any unrecognised value also ends here.
            return null; // "auto" — follow system
        }
        catch
        {
            // Read and JSON parse errors fall back to the default theme.
            return null;
        }
    }
}
