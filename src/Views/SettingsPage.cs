using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// The settings page: a search box and the sidebar of pages, grouped as the catalog groups them,
/// beside the body where the chosen page is drawn. Picking a page says so twice: first that it
/// was picked (for the window's history), then that it is wanted (for the window to show it).
/// </summary>
public sealed class SettingsPage : UserControl
{
    private readonly StackPanel _list = new() { Margin = new Thickness(0, 4, 8, 12) };
    private readonly ContentControl _body = new();
    private readonly Dictionary<string, ToggleButton> _items = new(StringComparer.OrdinalIgnoreCase);
    private string _chosen = "";
    // What the search last asked for; the box's text changes are told only when they change it.
    private string _said = "";

    /// <summary>Where the settings are searched; the window puts the focus here on Ctrl+F.</summary>
    public TextBox Search { get; } = new()
    {
        Name = "SettingsSearch",
        Margin = new Thickness(0, 0, 8, 8),
    };

    /// <summary>A page was picked in the sidebar, before it is shown.</summary>
    public event Action<SettingCategory>? CategoryPicked;

    /// <summary>A page is wanted on screen.</summary>
    public event Action<SettingCategory>? CategoryRequested;

    /// <summary>What is searched for changed; empty when the search is left.</summary>
    public event Action<string>? SearchChanged;

    /// <summary>What the page shows beside the sidebar: the settings view.</summary>
    public Control? Body
    {
        get => _body.Content as Control;
        set => _body.Content = value;
    }

    public SettingsPage()
    {
        Search.TextChanged += (_, _) =>
        {
            var text = (Search.Text ?? "").Trim();
            if (text == _said) return;
            _said = text;
            // While searching no page of the sidebar is the one shown.
            Mark(text.Length > 0 ? "" : _chosen);
            SearchChanged?.Invoke(text);
        };
        Search.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape || (Search.Text ?? "").Length == 0) return;
            Search.Text = "";
            e.Handled = true;
        };
        Fill();
        var side = new DockPanel { Width = 232, Margin = new Thickness(12, 12, 0, 0) };
        DockPanel.SetDock(Search, Dock.Top);
        side.Children.Add(Search);
        side.Children.Add(new ScrollViewer { Content = _list, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
        Grid.SetColumn(_body, 1);
        _body.Margin = new Thickness(16, 12, 0, 0);
        Content = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Children = { side, _body } };
        // Filled again when shown: the language may have changed while the page was away, as it does at start.
        AttachedToVisualTree += (_, _) => { Fill(); Language.Changed += Fill; };
        DetachedFromVisualTree += (_, _) => Language.Changed -= Fill;
    }

    /// <summary>Opens a page by its id, as the sidebar would; an id naming no page opens nothing.</summary>
    public void Open(string id)
    {
        var category = SettingCatalog.Categories.FirstOrDefault(one => one.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
            // A setting's dotted key, or a section's id (Captions, Input Overlay), opens the page it is on.
            ?? SettingCatalog.Categories.FirstOrDefault(one => one.Settings.Any(setting => setting.DottedKey.Equals(id, StringComparison.OrdinalIgnoreCase) || setting.Section.Equals(id, StringComparison.OrdinalIgnoreCase)));
        if (category is not null) Pick(category);
    }

    /// <summary>The page the window shows, lit in the sidebar; a search's results light none.</summary>
    public void Shown(SettingCategory category)
    {
        if (category.Id != "search") _chosen = category.Id;
        Mark(_said.Length > 0 ? "" : _chosen);
    }

    private void Pick(SettingCategory category)
    {
        // A page picked while searching leaves the search, without asking for its results again.
        _said = "";
        Search.Text = "";
        _chosen = category.Id;
        Mark(_chosen);
        CategoryPicked?.Invoke(category);
        CategoryRequested?.Invoke(category);
    }

    /// <summary>Lights the sidebar's entry for the page shown, and only that one.</summary>
    private void Mark(string id)
    {
        foreach (var (key, item) in _items)
            item.IsChecked = key.Equals(id, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Builds the sidebar from the catalog, in the language the window speaks.</summary>
    private void Fill()
    {
        Search.PlaceholderText = Language.Of("Search settings");
        AutomationProperties.SetName(Search, Search.PlaceholderText);
        _list.Children.Clear();
        _items.Clear();
        foreach (var group in SettingCatalog.Groups)
        {
            _list.Children.Add(new TextBlock
            {
                Text = group.Heading,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = Palette.TextSecondary,
                Margin = new Thickness(10, _list.Children.Count == 0 ? 4 : 16, 0, 4),
            });
            foreach (var category in group.Categories)
            {
                // Drawn as the rail draws its rows (the window's "nav" styles), a child row each.
                var item = new RadioButton
                {
                    Content = new TextBlock { Text = SettingCatalog.PageName(group, category) == category.Title ? category.Name : SettingCatalog.Said(SettingCatalog.PageName(group, category)),
                        TextTrimming = TextTrimming.CharacterEllipsis },
                    Classes = { "nav", "navchild" },
                    GroupName = "settingspages",
                    Cursor = new Cursor(StandardCursorType.Hand),
                    IsChecked = category.Id.Equals(_chosen, StringComparison.OrdinalIgnoreCase) && _said.Length == 0,
                };
                AutomationProperties.SetName(item, category.Name);
                // The button keeps the checked state the page gives it, not the one a click toggles.
                item.Click += (_, _) => Pick(category);
                item.IsCheckedChanged += (_, _) => item.IsChecked = category.Id.Equals(_chosen, StringComparison.OrdinalIgnoreCase) && _said.Length == 0;
                _items[category.Id] = item;
                _list.Children.Add(item);
            }
        }
    }
}
