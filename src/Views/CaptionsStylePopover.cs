using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Language = Garmeza.Gui.Settings.Language;

namespace Garmeza.Gui.Views;

/// <summary>
/// The captions' look for one edit, shown as an overlay sheet.
///
/// Every change here is picked for that edit only. "Save as default" hands the look on
/// to Settings.
/// </summary>
public sealed class CaptionsStylePopover : Border
{
    /// <summary>
    /// Each call reads the edit's choices afresh, so the sheet always follows whatever the owner
    /// holds now rather than a copy taken when it opened.
    /// </summary>
    private readonly Func<CaptionsChoices> _choices;
    /// <summary>
    /// Every control adds here the step that reads its value back in, and Follow runs them all in
    /// the order they were added.
    /// </summary>
    private readonly List<Action> _follow = new();
    /// <summary>
    /// While true, control changes come from reading the choices back, and Pick drops them so they
    /// are never reported as picks.
    /// </summary>
    private bool _following;

    /// <summary>
    /// A caption setting picked here, given as its key and its value.
    /// </summary>
    public event Action<string, string>? Picked;

    /// <summary>
    /// Asks for this edit's captions look to become the default.
    /// </summary>
    public event Action? ForEveryClip;

    public event Action? CloseRequested;

    public static string SaveAsDefaultTip => Language.Of(
        "Your Settings take this look and place, so the Player and edits without their own use them.");

    public CaptionsStylePopover(Func<CaptionsChoices> choices)
    {
        _choices = choices;

        Width = 470;
        Background = Palette.Modal;
        BorderBrush = Palette.ModalEdge;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(8);
        BoxShadow = BoxShadows.Parse("0 10 30 0 #8C000000");
        AutomationProperties.SetName(this, Language.Of("Captions on this edit"));
        SettingsView.OverlayDress(this);

        var head = new StackPanel { Spacing = 2, Margin = new Thickness(16, 14, 16, 10) };
        head.Children.Add(new TextBlock
        {
            Text = Language.Of("Captions on this edit"), FontSize = 14, FontWeight = FontWeight.SemiBold
        });
        head.Children.Add(new TextBlock
        {
            Text = Language.Of("Changes show on the frame as you make them."),
            FontSize = 11.5, Foreground = Palette.TextSecondary, TextWrapping = TextWrapping.Wrap
        });

        var rows = new StackPanel();

        void Row(string name, Control control, Func<bool>? enabled = null)
        {
            var label = new TextBlock { Text = Language.Of(name), FontSize = 13, FontWeight = FontWeight.Medium };
            label.VerticalAlignment = VerticalAlignment.Center;

            var line = new Border
            {
                BorderBrush = Palette.ModalEdge, BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(16, 7), MinHeight = 44
            };
            // The label comes first and the control second in the row line.
            line.Child = new OverlayStylePopover.RowLine { Children = { label, control } };

            // A choice that does nothing right now says so instead of looking broken. It is
            // followed like every other reading, so a change in between is picked up.
            if (enabled != null)
                _follow.Add(() =>
                {
                    // A row is enabled afresh on every Follow, so it turns back on as soon as its
                    // condition holds again.
                    line.IsEnabled = enabled();
                    line.Opacity = line.IsEnabled ? 1 : 0.45;
                });
            rows.Children.Add(line);
        }

        Row("Look", SettingsView.OverlaySegments(new[]
        {
            ("highlight", "Highlight"), ("bar", "Bar"), ("big", "Big words"), ("plain", "Plain")
        }, () => _choices().Look, look => Pick("look", look), _follow));

        // The negative left margin makes up for the swatches' own spacing, so their first dot
        // lines up with the segment rows.
        var text = SettingsView.OverlaySwatches(() => _choices().Color, hex => Pick("color", hex), _follow);
        text.Margin = new Thickness(-6, 0, 0, 0);
        Row("Text color", text);

        // Meaningless where the words are all one colour.
        var current = SettingsView.OverlaySwatches(() => _choices().Highlight, hex => Pick("highlight", hex), _follow);
        current.Margin = new Thickness(-6, 0, 0, 0);
        Row("Current word", current, () => _choices().Look != "plain");

        Row("Size", SettingsView.OverlaySegments(new[]
        {
            ("small", "Small"), ("medium", "Medium"), ("large", "Large")
        }, () => _choices().Scale > 0 ? "" : _choices().Size, size => Pick("size", size), _follow));

        Row("Font", EnumCombo("Font", new[]
        {
            ("auto", "Automatic"), ("inter", "Inter"), ("segoe", "Segoe UI"),
            ("arial", "Arial"), ("impact", "Impact")
        }, () => _choices().Font, "font"));

        // How many words show at once.
        Row("Words on screen", EnumCombo("Words on screen", new[]
        {
            ("auto", "Automatic"), ("few", "A few"), ("some", "Some"), ("line", "Entire line")
        }, () => _choices().Words, "words"));

        // What the words are captioned from: "Your microphone" captions your voice, and
        // "All audio" the whole recording.
        Row("From", SettingsView.OverlaySegments(new[]
        {
            ("voice", "Your microphone"), ("mix", "All audio")
        }, () => _choices().From, from => Pick("from", from), _follow));

        Row("Languages", SettingsView.LanguagePicker(() => _choices().Languages,
            word => Pick("language", word), _follow));

        var close = ButtonWords(Language.Of("Close"));
        close.IsCancel = true;
        close.Click += (_, _) => CloseRequested?.Invoke();

        var everyClip = ButtonWords(Language.Of("Save as default"));
        ToolTip.SetTip(everyClip, SaveAsDefaultTip);
        everyClip.Click += (_, _) => ForEveryClip?.Invoke();

        var foot = new Border { Background = Palette.ModalFooter, CornerRadius = new CornerRadius(0, 0, 8, 8),
            BorderBrush = Palette.ModalEdge, BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(12, 10, 12, 10) };
        // Close is also the Leave button of the footer, in keeping with IsCancel set above.
        foot.Child = new OverlayStylePopover.Foot { Leave = close, Children = { close, everyClip } };

        // Head and foot must be added before rows, since the last child of a DockPanel fills
        // whatever space is left.
        var pick = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        DockPanel.SetDock(foot, Dock.Bottom);
        pick.Children.Add(head);
        pick.Children.Add(foot);
        pick.Children.Add(rows);
        Child = pick;

        // Asking for a word should not also be a way to lose the sheet it opened.
        AddHandler(PointerPressedEvent, (_, e) => e.Handled = true,
            Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, false);
        // Both the press and the release are marked handled, so neither one reaches whatever
        // closes the sheet on a click outside it.
        AddHandler(PointerReleasedEvent, (_, e) => e.Handled = true,
            Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, false);

        // Runs once the whole sheet is built, so every control begins showing the current choices
        // and nothing counts as a pick.
        Follow();
    }

    /// <summary>
    /// Reads the current choices again into every control of the sheet, without any of
    /// them counting as a pick.
    /// </summary>
    public void Follow()
    {
        _following = true;
        // The finally block clears the flag even when a reading step throws, so later picks are
        // not silenced.
        try { foreach (var line in _follow) line(); }
        finally { _following = false; }
    }

    /// <summary>
    /// A dropdown of options: choosing one picks its word for <paramref name="key"/>, and
    /// following selects the one the current choice names.
    /// </summary>
    private ComboBox EnumCombo(string name, (string Word, string Display)[] options,
        Func<string> current, string key)
    {
        var box = new ComboBox
        {
            Width = 180, ItemsSource = options.Select(option => Language.Of(option.Display)).ToList()
        };
        box.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when nothing is selected, and that case is never reported as a
            // pick.
            if (box.SelectedIndex >= 0 && box.SelectedIndex < options.Length)
                Pick(key, options[box.SelectedIndex].Word);
        };
        // A word that no option names gives -1 here, which leaves the box with no selection.
        _follow.Add(() => box.SelectedIndex = Array.FindIndex(options, option => option.Word == current()));
        AutomationProperties.SetName(box, Language.Of(name));
        return box;
    }

    /// <summary>
    /// Picks a word for this clip's setting. Nothing while the sheet is following the
    /// current choices.
    /// </summary>
    private void Pick(string key, string value)
    {
        if (!_following)
            Picked?.Invoke(key, value);
    }

    internal static Button ButtonWords(string words)
    {
        var button = new Button();
        button.Content = new TextBlock
        {
            Text = words, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center
        };
        AutomationProperties.SetName(button, words);
        return button;
    }
}
