/*
 * Builds parts of the settings view: a placeholder picture, a list of folder names found under
 * given roots, the Library's stars and folder source, and segmented option pickers. Segments and
 * MarkSegments lay their options out as buttons in a horizontal row with one-pixel dividers, send
 * each click to "picked" with that option's value, and pass the row, "current" and the "follow"
 * list on to SegmentFrame. With exactly two options, Segments builds one flipping control instead
 * and appends its own refresh to "follow", so running that list later re-reads "current".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Garmeza.Gui.Settings;
using IO = System.IO;
using Platform = Avalonia.Platform.Storage;
namespace Garmeza.Gui.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// These are read-only views of static fields, but InstalledForTest returns the list itself, so
    /// changes made through it reach the field.
    /// </summary>
    public static bool StoresRead => _storesRead;
    public static List<GameShelf> InstalledForTest => _installedForTest;

    static Border DefaultPicture(double size)
    {
        // The mark is 62% of the box, rounded, so a size of 40 gives 24.8 and a mark of 25.
        var mark = Icons.Ink("\uE967", Math.Round(size * 0.62), null);
        mark.HorizontalAlignment = HorizontalAlignment.Center;
        mark.VerticalAlignment = VerticalAlignment.Center;
        mark.Opacity = 0.8;
        return new Border { Width = size, Height = size, CornerRadius = new CornerRadius(6),
                            Background = Palette.Hover, Child = mark };
    }

    /// The names of the folders directly under each of the given roots, hidden and system ones left out.
    public static List<string> GameFolders(IEnumerable<string> roots)
    {
        var folders = new List<string>();
        foreach (var root in roots)
        {
            // Any exception while reading one root is swallowed, so the remaining roots are still
            // scanned.
            try
            {
                // An empty root or a path that does not exist is skipped without an error.
                if (root.Length == 0 || !IO.Directory.Exists(root))
                {
                    continue;
                }
                // Only bare names are kept, not full paths, so a name under two roots appears
                // twice; there is no de-duplication. IgnoreInaccessible skips entries that cannot
                // be read.
                folders.AddRange(new IO.DirectoryInfo(root)
                    .EnumerateDirectories("*", new IO.EnumerationOptions
                    {
                        AttributesToSkip = IO.FileAttributes.Hidden | IO.FileAttributes.System,
                        IgnoreInaccessible = true
                    })
                    .Select(folder => folder.Name));
            }
            catch (Exception)
            {
            }
        }
        return folders;
    }

    /// The Library's stars, and which folders the Library reads today.
    public void UseLibrary(Favorites stars, Func<LibraryFolders> folders)
    {
        // The folders are taken as a function rather than a value, so each call sees the Library's
        // folders as they are at that moment.
        _libraryStars = stars;
        _libraryFolders = folders;
    }

    /// One segment-style button per option, lit where "current" says; two options become a single
    /// control that flips between their faces. "picked" is handed the option's value.
    static Control Segments(IReadOnlyList<(string value, string wording)> options,
        Func<string> current, Action<string> picked, List<Action> follow)
    {
        // With exactly two options, the choice is shown as one control that toggles rather than a
        // row of buttons.
        if (options.Count == 2)
        {
            var flips = new Segments { Flips = true, HorizontalAlignment = HorizontalAlignment.Right };
            foreach (var (_, said) in options)
            {
                flips.Add(null, () => Language.Of(said), null);
            }
            // Screen readers get both wordings joined, for example "On / Off".
            AutomationProperties.SetName(flips, Language.Of(options[0].wording)
                                                + " / " + Language.Of(options[1].wording));
            // Picked reports an index, which is mapped back to the value of that option.
            flips.Picked += i => picked(options[i].value);
            // Flips shows the face of the option it flips to, so lighting the current option
            // shows the other one. A current value matching neither lights none.
            void Lit()
            {
                var now = current();
                flips.On = options[0].value == now ? 0 : options[1].value == now ? 1 : -1;
            }
            // Lit runs once now to set the starting state, and it is added to "follow" so the
            // state can be refreshed when "current" changes.
            Lit();
            follow.Add(Lit);
            return flips;
        }
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var buttons = new List<(string value, Button btn, Control face)>();
        foreach ((string value, var said) in options)
        {
            // A divider goes only between buttons, so n options give n-1 lines.
            if (row.Children.Count > 0)
            {
                row.Children.Add(new Border { Width = 1, Background = SegmentLine });
            }
            var face = new TextBlock { Text = Language.Of(said), VerticalAlignment = VerticalAlignment.Center,
                                       HorizontalAlignment = HorizontalAlignment.Center,
                                       Margin = new Avalonia.Thickness(13, 0, 13, 0) };
            var b = new Button { Classes = { "segment" }, Content = face };
            AutomationProperties.SetName(b, Language.Of(said));
            // Each handler captures the value from its own iteration, so every button reports its
            // own option.
            b.Click += (_, _) => picked(value);
            buttons.Add((value, b, face));
            row.Children.Add(b);
        }
        // "current" and "follow" are handed on, so lighting and refresh for this row are done by
        // SegmentFrame.
        var seg = SegmentFrame(row, buttons, current, follow);
        seg.HorizontalAlignment = HorizontalAlignment.Right;
        return seg;
    }

    /// Options that each carry a mark: the mark is the button's face, and the wording is its tooltip
    /// and its name.
    static Control MarkSegments(IReadOnlyList<(string value, string wording, Control mark)> options,
        Func<string> current, Action<string> picked, List<Action> follow)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var buttons = new List<(string value, Button btn, Control label)>();
        foreach ((string value, var wording, Control mark) in options)
        {
            if (row.Children.Count > 0)
            {
                row.Children.Add(new Border { Width = 1, Background = SegmentLine });
            }
            mark.HorizontalAlignment = HorizontalAlignment.Center;
            mark.VerticalAlignment = VerticalAlignment.Center;
            // The width is fixed, so every mark button is the same size whatever its mark.
            var b = new Button { Classes = { "segment" }, Width = 36, Content = mark };
            // Unlike Segments, the wording is used as given and not passed through Language.Of.
            ToolTip.SetTip(b, wording);
            AutomationProperties.SetName(b, wording);
            b.Click += (_, _) => picked(value);
            buttons.Add((value, b, mark));
            row.Children.Add(b);
        }
        var seg = SegmentFrame(row, buttons, current, follow);
        seg.VerticalAlignment = VerticalAlignment.Center;
        return seg;
    }
}
