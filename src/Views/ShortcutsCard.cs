namespace Garmeza.Gui.Views;

using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Garmeza.Gui.Settings;

/// <summary>
/// The shortcuts card: every shortcut, in columns, with what each one does. The editor's card and the
/// player's card are the same type; the constructor's flag picks which keys are listed. <para>
/// Every word goes through <see cref="Language"/>, so the card reads in the program's language.</para>
/// </summary>
public sealed class ShortcutsCard : ModalCard {
  public ShortcutsCard(bool player = false) {
    Width = 980;
    // 320 is passed to FitToContent as the card's lower bound, so a short window still shows a
    // usable listing.
    FitToContent(320);

    // The same button is Primary, IsCancel and the cancel argument to Build, so Esc and the button
    // both close the card the same way.
    var close = Primary(Language.Of("Close"), true);
    close.IsCancel = true;
    close.Click += (_, _) => Close();

    // The middle column is a fixed 40 gap. The two star columns share the rest of the width
    // evenly.
    var columns = new Grid { ColumnDefinitions = new("*,40,*") };
    // The player's card lists the player's keys; otherwise the editor's. Either way there is one box,
    // with one scrollbar.
    var (left, right) = player ? PlayerColumns() : Columns();
    var first = Column(left);
    var second = Column(right);
    Grid.SetColumn(second, 2);
    columns.Children.Add(first);
    columns.Children.Add(second);

    // Two columns are wide and short; one column is narrow and long. On a narrow card the right
    // column simply goes under the left one.
    var stacked = false;
    columns.SizeChanged += (_, e) => {
      // 796 is close to the card's 980 width less its chrome. Below that, two columns of 218-wide
      // key areas plus the 40 gap leave the descriptions too little room. Because of the stacked
      // flag, a resize that stays on the same side of the threshold rebuilds nothing.
      var narrow = e.NewSize.Width < 796;
      // This guard keeps the handler from replacing the definitions on every size change.
      // Replacing them sets off another layout pass, which would fire the handler again.
      if (narrow == stacked) return;
      stacked = narrow;
      // The two layouts must change together. Column definitions "*", row definitions "Auto,Auto",
      // and the second column moved to row 1 and column 0 make the stacked form. Moving the column
      // without the rows would draw both columns over each other in one cell.
      columns.ColumnDefinitions = new(narrow ? "*" : "*,40,*");
      columns.RowDefinitions = new(narrow ? "Auto,Auto" : "*");
      Grid.SetColumn(second, narrow ? 0 : 2);
      Grid.SetRow(second, narrow ? 1 : 0);
      // The top margin only stands in for the 40 gap column once the columns are stacked. It goes
      // back to zero when they sit side by side, where the gap column already separates them.
      second.Margin = new(0, narrow ? 24 : 0, 0, 0);
    };

    // The rows are hardly more than a line each, so the whole listing scrolls vertically only.
    var scroll = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = columns };
    scroll.Classes.Add("card");

    Build(Language.Of("Keyboard shortcuts"), scroll, close, null, close);
  }

  /// <summary>One line of the card: the keys that do it, and what it does.</summary>
  public sealed record Row(string[][] Keys, Func<string>? Pointer, Func<string> What);

  /// <summary>
  /// The editor's shortcuts: a left and a right column, each a list of titled groups of rows.
  /// </summary>
  public static ((string Group, Row[] Rows)[] Left, (string Group, Row[] Rows)[] Right) Columns() {
    // Modifier names are translated once and reused in every row, so every cap for the same key
    // shows the same text.
    var ctrl = Language.Of("Ctrl");
    var shift = Language.Of("Shift");
    Row[] playing = [
      new([[Language.Of("Space")]], null, () => Language.Of("Play or pause")),
      new([["J"], ["K"], ["L"]], null, () => Language.Of("Play backward, stop, play forward")),
      new([["\u2190"], ["\u2192"]], null, () => Language.Of("Five seconds back or on")),
      new([[shift, "\u2190"], [shift, "\u2192"]], null, () => Language.Of("One second back or on")),
      new([[","], ["."]], null, () => Language.Of("A frame back or on")),
      new([["\u2191"], ["\u2193"]], null, () => Language.Of("The piece before or after")),
      new([[Language.Of("Page Up")], [Language.Of("Page Down")]], null, () => Language.Of("The moment before or after")),
      new([[Language.Of("Home", "key")], [Language.Of("End")]], null, () => Language.Of("The start or the end")),
      new([["F"]], null, () => Language.Of("Full screen")),
    ];
    Row[] strip = [
      new([["+"], ["-"]], null, () => Language.Of("Zoom the strip in or out")),
      new([[ctrl, "0"], [shift, "Z"], ["\\"]], null, () => Language.Of("Fit the whole edit")),
      new([[ctrl, "A"]], null, () => Language.Of("Select everything on the strip")),
      new([[Language.Of("Esc")]], null, () => Language.Of("Zoom back out, leave full screen")),
    ];

    Row[] editing = [
      new([["S"], [ctrl, "K"]], null, () => Language.Of("Split at the playhead")),
      new([["I"], ["["], ["Q"]], null, () => Language.Of("Trim start to the playhead")),
      new([["O"], ["]"], ["W"]], null, () => Language.Of("Trim end to the playhead")),
      new([[ctrl, "T"]], null, () => Language.Of("Crossfade")),
      new([[ctrl, "R"]], null, () => Language.Of("Speed")),
      new([[shift, "C"]], null, () => Language.Of("Crop")),
      new([["R"], [shift, "R"]], null, () => Language.Of("Rotate right or left")),
      new([["B"]], null, () => Language.Of("Blur")),
      new([["T"]], null, () => Language.Of("Add text at the playhead")),
      new([["D"]], null, () => Language.Of("Draw at the playhead")),
      new([[ctrl, shift, "S"]], null, () => Language.Of("Detach audio")),
      new([[shift, "I"], [shift, "O"]], null, () => Language.Of("Start or end the export range at the playhead")),
      new([["X"], [shift, "X"]], null, () => Language.Of("Export range around what is selected, or clear it")),
      new([[Language.Of("Del")]], null, () => Language.Of("Delete the piece")),
      new([[shift, Language.Of("Del")]], null, () => Language.Of("Delete the piece and leave its space")),
      new([[ctrl, "Z"], [ctrl, "Y"], [ctrl, shift, "Z"]], null, () => Language.Of("Undo, redo")),
      new([[ctrl, "S"]], null, () => Language.Of("Save edit")),
    ];
    Row[] mouse = [
      new([[ctrl]], () => Language.Of("click"), () => Language.Of("Select another as well, or not")),
      new([[shift]], () => Language.Of("click"), () => Language.Of("Select all from the last one selected")),
      new([[ctrl]], () => Language.Of("drag"), () => Language.Of("An end of a piece: change its speed")),
      new([[ctrl]], () => Language.Of("hold"), () => Language.Of("While dragging: no snapping")),
      new([[Language.Of("Alt")]], () => Language.Of("drag"), () => Language.Of("A piece: slip what it plays")),
      new([[shift]], () => Language.Of("drag"), () => Language.Of("A track's level: set it on every piece")),
      new([[shift]], () => Language.Of("drag"), () => Language.Of("The ruler: mark an export range")),
      new([], () => Language.Of("double-click"), () => Language.Of("The ruler: clear the export range")),
      new([], () => Language.Of("drag"), () => Language.Of("A piece that crossfades: make the crossfade longer or shorter")),
      new([], () => Language.Of("right-click"), () => Language.Of("A piece: what can be done to it")),
    ];

    // Each side's groups are stacked in this order, with the titles used as they are translated.
    var left = (new[] { (Language.Of("Playing"), playing), (Language.Of("The strip"), strip) });
    var right = (new[] { (Language.Of("Editing"), editing), (Language.Of("With the mouse"), mouse) });
    return (left, right);
  }

  /// <summary>The player's shortcuts, in the same two columns of titled groups.</summary>
  public static ((string Group, Row[] Rows)[] Left, (string Group, Row[] Rows)[] Right) PlayerColumns() {
    // Alt is used here only for stepping between files, so it gets its own variable in the
    // player's list.
    var ctrl = Language.Of("Ctrl");
    var shift = Language.Of("Shift");
    var alt = Language.Of("Alt");
    Row[] playing = [
      new([[Language.Of("Space")]], null, () => Language.Of("Play or pause")),
      new([[Language.Of("Page Up")], [Language.Of("Page Down")]], null, () => Language.Of("The moment before or after")),
      new([["J"], ["K"], ["L"]], null, () => Language.Of("Play backward, stop, play forward")),
      new([[shift, "."], [shift, ","]], null, () => Language.Of("Faster or slower")),
      new([["\u2190"], ["\u2192"]], null, () => Language.Of("Five seconds back or on")),
      new([[shift, "\u2190"], [shift, "\u2192"]], null, () => Language.Of("One second back or on")),
      new([[ctrl, "\u2190"], [ctrl, "\u2192"], [","], ["."]], null, () => Language.Of("A frame back or on")),
      new([[Language.Of("Home", "key")], [Language.Of("End")]], null, () => Language.Of("The start or the end")),
    ];
    Row[] sound = [
      new([["\u2191"], ["\u2193"]], null, () => Language.Of("Louder or quieter")),
      new([["M"]], null, () => Language.Of("Mute")),
    ];
    Row[] picture = [
      new([["C"]], null, () => Language.Of("Captions")),
      new([["I"]], null, () => Language.Of("Input overlay")),
      new([["W"]], null, () => Language.Of("Webcam")),
      new([["D"]], null, () => Language.Of("Draw on the picture")),
      new([["+"], ["-"]], null, () => Language.Of("Zoom in or out")),
      new([["1"], ["0"]], null, () => Language.Of("Actual size, or the whole picture")),
      new([["F"]], null, () => Language.Of("Full screen")),
      new([[Language.Of("Esc")]], null, () => Language.Of("Zoom back out, leave full screen")),
    ];
    Row[] files = [
      new([[alt, "\u2190"], [alt, "\u2192"]], null, () => Language.Of("The file before or after")),
      new([[Language.Of("Esc")], [Language.Of("Backspace")]], null, () => Language.Of("Back to the page before")),
      new([["P"]], null, () => Language.Of("Playlist")),
      new([["E"]], null, () => Language.Of("Open in Editor")),
      new([["S"]], null, () => Language.Of("Save this frame as a picture")),
      new([[shift, "S"]], null, () => Language.Of("Copy this frame")),
      new([[ctrl, "C"]], null, () => Language.Of("Copy")),
      new([[ctrl, shift, "C"]], null, () => Language.Of("Copy path")),
      new([[ctrl, "D"]], null, () => Language.Of("Favorite")),
      new([["F2"]], null, () => Language.Of("Rename")),
      new([[Language.Of("Del")]], null, () => Language.Of("Delete")),
      new([[shift, Language.Of("Del")]], null, () => Language.Of("Delete permanently")),
      new([[ctrl, "Z"], [ctrl, "Y"], [ctrl, shift, "Z"]], null, () => Language.Of("Undo, redo")),
    ];

    var left = (new[] { (Language.Of("Playing"), playing), (Language.Of("Sound"), sound) });
    var right = (new[] { (Language.Of("The picture"), picture), (Language.Of("Files"), files) });
    return (left, right);
  }

  /// <summary>A column: groups with their words over them, so a reader sees which keys come together.</summary>
  private static Control Column((string Group, Row[] Rows)[] groups) {
    // The 14 spacing separates the groups, while the rows inside a group sit with no gap so they
    // read as one list.
    var column = new StackPanel { Spacing = 14 };
    foreach (var (group, rows) in groups) {
      var panel = new StackPanel();
      panel.Children.Add(new TextBlock { Text = group, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Palette.TextSecondary, Margin = new(0, 0, 0, 4) });
      foreach (var row in rows) panel.Children.Add(Line(row));
      column.Children.Add(panel);
    }
    return column;
  }

  /// <summary>One row: the keys, then what the pointer does if the key alone is not it all, then the words.</summary>
  private static Control Line(Row row) {
    var keys = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    // Keys is an array of alternatives, each an array of keys pressed together. Alternatives are
    // shown with "/" between them and the keys of one combination with "+". For example,
    // [[ctrl,"0"],[shift,"Z"],["\\"]] shows as Ctrl + 0 / Shift + Z / \.
    for (var i = 0; i < row.Keys.Length; i++) {
      if (i > 0) keys.Children.Add(Between("/"));
      for (var j = 0; j < row.Keys[i].Length; j++) {
        if (j > 0) keys.Children.Add(Between("+"));
        keys.Children.Add(Cap(row.Keys[i][j]));
      }
    }
    if (row.Pointer is { } pointer) {
      // Mouse rows with no keys, such as a bare "double-click", show the action alone. A "+" is
      // written only when there is a key before it.
      if (row.Keys.Length > 0) keys.Children.Add(Between("+"));
      keys.Children.Add(new TextBlock { Text = pointer(), FontSize = 13, Opacity = 0.75, VerticalAlignment = VerticalAlignment.Center });
    }

    // Descriptions wrap in the star column, so a long translation makes its row taller rather than
    // getting cut off.
    var what = new TextBlock { Text = row.What(), FontSize = 13, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
    Grid.SetColumn(what, 1);

    // A rule under each line reads as a single listing. The minimum height is what keeps the
    // one-line rows level.
    return new Border {
      MinHeight = 31,
      BorderBrush = Palette.Edge,
      BorderThickness = new(0, 0, 0, 1),
      Padding = new(0, 3),
      Child = new Grid { ColumnDefinitions = new("218,*"), Children = { keys, what } },
    };
  }

  /// <summary>A key combination written as text, one cap a key.</summary>
  internal static Control Caps(string combination) {
    var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    // An empty part means the "+" key itself was written; it becomes one "+" cap, not one per
    // empty part.
    var seen = new List<string>();
    // Split on '+' gives empty parts wherever a "+" key was written: "Ctrl++" splits into "Ctrl",
    // "", "". Those empties collapse into one "+" cap, so the result is the two caps Ctrl and +.
    // Whitespace-only parts count as empty because of the trim.
    foreach (var part in combination.Split('+')) {
      if (part.Trim().Length == 0) {
        // This checks only the last entry, so consecutive empty parts give one "+" cap, while a
        // "+" key written again after another key still gets its own cap.
        if (seen.Count == 0 || seen[^1] != "+") seen.Add("+");
        continue;
      }
      seen.Add(part.Trim());
    }
    for (var i = 0; i < seen.Count; i++) {
      if (i > 0) panel.Children.Add(Between("+"));
      panel.Children.Add(Cap(seen[i]));
    }
    return panel;
  }

  private static Control Cap(string key) => new Border {
    MinWidth = 23,
    Height = 23,
    VerticalAlignment = VerticalAlignment.Center,
    Padding = new(6, 0),
    // A cap, not a field: the thicker bottom edge makes it read as a key.
    Background = Palette.Button,
    BorderBrush = Palette.ButtonEdge,
    BorderThickness = new(1, 1, 1, 2),
    CornerRadius = new(5),
    Child = CapLabel.Make(key, 12, FontWeight.Normal),
  };

  /// <summary>What is said between two caps, in a quieter colour than the card's words.</summary>
  private static Control Between(string mark) => new TextBlock {
    Text = mark,
    FontSize = 12,
    Foreground = Palette.TextTertiary,
    Margin = new(4, 0),
    VerticalAlignment = VerticalAlignment.Center,
  };
}
