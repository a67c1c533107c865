using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;

namespace Garmeza.Gui.Views;

/// <summary>
/// The menu a head opens: one row per moment, each its head, its words and its
/// time, picked by clicking its row. Opened below the head or above it.
/// </summary>
public static class MomentMenu
{
    public static ContextMenu Open(Control owner, Rect head, bool under,
        IReadOnlyList<(Moment Moment, string Caption)> rows, Action<int> picked)
    {
        var face = TextElement.GetFontFamily(owner);
        var items = new List<Control>();
        for (var i = 0; i < rows.Count; i++)
        {
            // Copied so each row's click reports its own index rather than the loop's last value.
            var place = i;
            var (moment, caption) = rows[i];
            var mark = new TextBlock { Text = moment.Says, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            var time = new TextBlock { Text = caption, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0), Foreground = Palette.TextSecondary };
            Grid.SetColumn(mark, 1);
            Grid.SetColumn(time, 2);
            var item = new MenuItem
            {
                Classes = { "moment" },
                Header = new Grid
                {
                    ColumnDefinitions = new("Auto,*,Auto"),
                    Children = { new Face(moment, face), mark, time },
                },
            };
            // Screen readers get the words and time together, since the header is built from
            // separate pieces.
            AutomationProperties.SetName(item, moment.Says + " · " + caption);
            item.Click += (_, _) => picked(place);
            items.Add(item);
        }
        // The head's rectangle anchors the menu, so it opens against the pin rather than at the
        // pointer.
        var menu = new ContextMenu { ItemsSource = items, Placement = under ? PlacementMode.Bottom : PlacementMode.Top, PlacementRect = head };
        menu.Open(owner);
        return menu;
    }

    /// <summary>
    /// The entry's head at the size of a menu row, drawn by the same code that
    /// draws it on the seek bar.
    /// </summary>
    sealed class Face : Control
    {
        readonly Moment _moment;
        readonly FontFamily? _face;

        public Face(Moment moment, FontFamily? face)
        {
            _moment = moment;
            _face = face;
            // Sized for a single-count head at sixteen pixels, giving 24 by 16.
            Width = MomentHead.Width(1) * 16 / 20;
            Height = 16;
            VerticalAlignment = VerticalAlignment.Center;
        }

        public override void Render(DrawingContext context)
            => MomentHead.Draw(context, Bounds.Width / 2, Bounds.Height, 0,
                _moment.Colour, _moment.Mark, _moment.Count, _face!, size: 16);
    }
}
