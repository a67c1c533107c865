using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Garmeza.Gui.Views;

/// <summary>
/// Tuning knobs for a dev build. A try build carries a json sidecar naming its branch and commit.
/// Every pick is saved to a picks file, together with the value it started at and where it was
/// picked, and is put back the next time this build opens while that start still holds. The card's
/// place is saved there too. Without that sidecar the whole thing does not exist: no tuner and no
/// indicator.
/// </summary>
public static partial class TryKnobs
{
    private static readonly List<Knob> All = new();

    private static readonly Dictionary<string, Knob> ById = new(StringComparer.Ordinal);

    /// <summary>What each saved pick looked like at the moment it was picked: its value, and what
    /// it was at the start when that was known. It goes back only while both still hold.</summary>
    private static readonly Dictionary<string, JsonElement> Saved = new(StringComparer.Ordinal);

    private static StackPanel? _rows;

    private static Border? _panel;

    /// <summary>Where the card was dragged to, relative to its corner.</summary>
    private static (double, double)? _cardAt;

    public static bool On => PicksFile != null;

    /// <summary>Where this build's picks are kept: the file the sidecar names, or try-picks.json
    /// beside the build's folder.</summary>
    public static string? PicksFile { get; private set; }

    /// <summary>The branch and commit this build was made from, straight from its sidecar.</summary>
    public static string Branch { get; private set; } = "";
    public static string Commit { get; private set; } = "";

    /// <summary>
    /// Reads a dev build's sidecar and turns the tuner on. True when there is one and it can be
    /// read; everywhere else the tuner does not exist and this changes nothing. The saved picks are
    /// then put back on the knobs.
    /// </summary>
    public static bool Use(string folder)
    {
        string sidecar = Path.Combine(folder, "try-build.json");
        if (!File.Exists(sidecar))
        {
            return false;
        }
        string branch, commit, picks;
        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(sidecar));
            JsonElement meta = document.RootElement;
            branch = Text(meta, "branch");
            commit = Text(meta, "commit");
            picks = Text(meta, "picks");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            return false;
        }
        // With no picks path given, the file sits in the parent of the build folder. For example,
        // builds/b42 gives builds/try-picks.json, so the picks outlive replacing that folder. A
        // trailing separator is trimmed first so the parent is the real one.
        if (picks.Length == 0)
        {
            // beside the build's own folder
            picks = Path.Combine(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder))) ?? folder, "try-picks.json");
        }
        Branch = branch;
        Commit = commit;
        PicksFile = picks;
        // The picks are loaded before any knob is restored, because Restore reads only from Saved.
        Load();
        foreach (Knob knob in All)
        {
            Restore(knob);
        }
        // The card may have been attached before this call. With no knobs it stays hidden.
        if (_panel != null)
        {
            _panel.IsVisible = All.Count > 0;
        }
        return true;
    }

    private static void Load()
    {
        // Entries from an earlier file are cleared, so a reload never restores a pick that is no
        // longer on disk.
        Saved.Clear();
        if (PicksFile == null || !File.Exists(PicksFile))
        {
            return;
        }
        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(PicksFile));
            JsonElement root = document.RootElement;
            // the card's place counts only when both coordinates are numbers
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("card", out JsonElement card)
                && card.ValueKind == JsonValueKind.Object
                && card.TryGetProperty("x", out JsonElement cx) && cx.ValueKind == JsonValueKind.Number
                && card.TryGetProperty("y", out JsonElement cy) && cy.ValueKind == JsonValueKind.Number)
            {
                _cardAt = (cx.GetDouble(), cy.GetDouble());
            }
            // only entries that are objects are kept: anything else in the file is ignored rather
            // than restored
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("picks", out JsonElement values) && values.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty pair in values.EnumerateObject())
                {
                    if (pair.Value.ValueKind == JsonValueKind.Object)
                    {
                        Saved[pair.Name] = pair.Value.Clone();
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // unreadable picks simply don't apply
        }
    }

    private static void Restore(Knob knob)
    {
        // a saved pick goes back only while its start still holds and the knob takes its value
        if (Saved.TryGetValue(knob.Id, out JsonElement entry)
            && entry.TryGetProperty("default", out JsonElement savedDefault) && knob.IsStart(savedDefault)
            && entry.TryGetProperty("value", out JsonElement value) && knob.Take(value))
        {
            knob.Picked(Text(entry, "branch"), Text(entry, "commit"), Text(entry, "set"));
            // Once taken, the entry leaves Saved. From then on Write emits it from the knob, not
            // from the stale copy.
            Own(knob.Id);
        }
    }

    /// <summary>Drops the saved copy of a pick: the knob itself now holds it.</summary>
    internal static void Own(string id)
    {
        Saved.Remove(id);
    }

    /// <summary>Collects pointer-motion picks (slider drags that never commit) into one file write.</summary>
    private static DispatcherTimer? _saving;

    internal static void SaveSoon()
    {
        if (PicksFile == null)
        {
            return;
        }
        _dirty = true; // from the moment the pick is made, not from when the disk catches up
        // Wired only once. Later calls just restart the 300 ms timer, so a burst of picks gives a
        // single write 300 ms after the last one.
        if (_saving == null)
        {
            // closing inside the debounce window must still land the picks
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Write();
            _saving = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _saving.Tick += (_, _) => { _saving.Stop(); Save(); };
        }
        _saving.Stop();
        _saving.Start();
    }

    /// <summary>
    /// Writes the picks now, out of band of the debounce, which it cancels.
    /// </summary>
    public static void Save()
    {
        _saving?.Stop();
        _dirty = true;
        Write();
    }

    private static bool _dirty;

    /// <summary>
    /// Keeps the exit hook and the debounce timer from writing the file at once.
    /// </summary>
    private static readonly object Writing = new();

    /// <summary>
    /// Both the exit hook and the timer call this. The flag is cleared inside the lock before the
    /// bytes are built, so a pick made during the write sets it again and is written on the next
    /// pass. A failed write sets it back, so the picks are retried instead of lost.
    /// </summary>
    private static void Write()
    {
        string? target = PicksFile;
        if (target == null || !_dirty)
        {
            return;
        }
        // claimed before writing: a pick made meanwhile must write again
        lock (Writing)
        {
            _dirty = false;
            try
            {
                using MemoryStream ram = new();
                using (Utf8JsonWriter json = new(ram, new JsonWriterOptions { Indented = true }))
                {
                    json.WriteStartObject();
                    json.WriteString("saved", Now());
                    json.WriteString("branch", Branch);
                    json.WriteString("commit", Commit);
                    if (_cardAt is (double ox, double oy))
                    {
                        json.WriteStartObject("card");
                        json.WriteNumber("x", Math.Round(ox, 1));
                        json.WriteNumber("y", Math.Round(oy, 1));
                        json.WriteEndObject();
                    }
                    json.WriteStartObject("picks");
                    // each kept knob: its value, where it started, and where it was picked
                    HashSet<string> wrote = new(StringComparer.Ordinal);
                    foreach (Knob knob in All.Where(knob => knob.Kept))
                    {
                        json.WriteStartObject(knob.Id);
                        json.WriteString("label", knob.Label);
                        json.WritePropertyName("value");
                        knob.WriteValue(json);
                        json.WritePropertyName("default");
                        knob.WriteStart(json);
                        json.WriteString("said", knob.Said);
                        json.WriteString("branch", knob.PickedOn);
                        json.WriteString("commit", knob.PickedAt);
                        json.WriteString("set", knob.PickedWhen);
                        json.WriteEndObject();
                        wrote.Add(knob.Id);
                    }
                    // saved picks that were not put back are carried over unchanged
                    foreach (KeyValuePair<string, JsonElement> pair in Saved.OrderBy(pair => pair.Key, StringComparer.Ordinal))
                    {
                        if (wrote.Add(pair.Key))
                        {
                            json.WritePropertyName(pair.Key);
                            pair.Value.WriteTo(json);
                        }
                    }
                    json.WriteEndObject();
                    json.WriteEndObject();
                }
                string? folder = Path.GetDirectoryName(target);
                // GetDirectoryName gives empty for a bare file name. There is then no folder to
                // create.
                if (!string.IsNullOrEmpty(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                // through a renamed companion file, so a reader never sees half a file
                string companion = target + ".new";
                File.WriteAllBytes(companion, ram.ToArray());
                // The rename replaces the target in one step. A crash then leaves either the old
                // file or the new one, with at most a stray .new beside it.
                File.Move(companion, target, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _dirty = true; // write again on the next save
            }
        }
    }

    /// <summary>
    /// The picks as text, for pasting: the build's branch and short commit, then each knob's label,
    /// value, whether it is at its start (or what that start was), and its id.
    /// </summary>
    public static string Summary()
    {
        StringBuilder text = new();
        text.Append("Try picks");
        if (Branch.Length > 0)
        {
            text.Append(": ").Append(Branch);
        }
        if (Commit.Length > 0)
        {
            // The commit is cut to its first 8 characters here and in Where. A shorter commit is
            // used whole.
            text.Append(" at ").Append(Commit.Length > 8 ? Commit[..8] : Commit);
        }
        foreach (Knob knob in All)
        {
            text.Append('\n').Append(knob.Label).Append(": ").Append(knob.Said);
            text.Append(knob.AtStart ? " (default)" : " (default " + knob.SaidStart + ")");
            text.Append(" [").Append(knob.Id).Append(']');
        }
        return text.ToString();
    }

    /// <summary>Puts every knob back to where it started.</summary>
    public static void ResetAll()
    {
        foreach (Knob knob in All)
        {
            knob.Reset();
        }
        if (On)
        {
            Save();
        }
    }

    /// <summary>
    /// Gives an empty string for anything missing, non-string or non-object, so callers never
    /// handle null.
    /// </summary>
    private static string Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";

    internal static string Now() =>
        DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// The tuner card, floating at the top right of the shell, in its second column and row where
    /// it has them. Dragging the card by its top row moves it; the picks file remembers where, so
    /// it is there again next time the app opens.
    /// </summary>
    public static void Attach(Grid shell)
    {
        // Attach does nothing while the tuner is off, and runs only once. A second call would add
        // another card to the shell.
        if (!On || _panel != null)
        {
            return;
        }
        _rows = new StackPanel { Spacing = 6 };
        foreach (Knob knob in All)
        {
            _rows.Children.Add(knob.Row());
        }
        // the commit is worth seeing exactly while the picks are: thin, beside the toggle,
        // hidden until then
        TextBlock where = new()
        {
            Text = Where(),
            FontSize = 11,
            Foreground = Palette.TextSecondary,
            IsVisible = false,
            Margin = new Thickness(0, 0, 8, 0), // so the toggle button cannot sit on the last letters
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Button copy = SmallKey("Copy picks");
        string copyLabel = (string)copy.Content!;
        // Runs on the UI thread after the await. When no clipboard is present or the copy fails,
        // the label stays unchanged.
        copy.Click += async (_, _) =>
        {
            IClipboard? clipboard = TopLevel.GetTopLevel(copy)?.Clipboard;
            if (clipboard == null)
            {
                return;
            }
            try
            {
                await clipboard.SetTextAsync(Summary());
            }
            catch (Exception)
            {
                return; // no clipboard right now: nothing to say back
            }
            copy.Content = "Copied";
            Action later = () => { copy.Content = copyLabel; };
            DispatcherTimer.RunOnce(later, TimeSpan.FromMilliseconds(1200));
        };
        Button reset = SmallKey("Reset all");
        reset.Click += (_, _) => ResetAll();
        // reset and copy sit as one line along the foot
        Grid keys = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 4, 0, 0) };
        keys.Children.Add(reset);                 // column 0
        Grid.SetColumn(copy, 2);
        keys.Children.Add(copy);
        StackPanel body = new() { Spacing = 8, IsVisible = false, Width = 400 };
        body.Children.Add(new ScrollViewer { Content = _rows, MaxHeight = 520, HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
        body.Children.Add(keys);
        Button show = new()
        {
            Content = "Try",
            FontSize = 11,
            Padding = new Thickness(8, 2),
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right,
        };
        show.Click += (_, _) =>
        {
            body.IsVisible = where.IsVisible = !body.IsVisible;
            where.Text = Where();
        };
        Grid top = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        top.Children.Add(where);
        Grid.SetColumn(show, 1);
        top.Children.Add(show);
        Border panel = new()
        {
            Background = Palette.Modal,
            BorderBrush = Palette.ModalEdge,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 12, 16, 0),
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Child = new StackPanel { Spacing = 8, Children = { top, body } },
            ZIndex = 1001, // over the rest of the shell
            IsVisible = All.Count > 0,
        };
        _panel = panel;
        // Clamped, so a shell with one column or row, or none, uses index 0.
        int last = Math.Min(1, shell.ColumnDefinitions.Count - 1);
        Grid.SetColumn(_panel, last);
        Grid.SetRow(_panel, Math.Min(1, shell.RowDefinitions.Count - 1));
        shell.Children.Add(_panel);
        Draggable(_panel, top, shell);
    }

    /// <summary>
    /// Moves the panel by dragging its top row, kept within the shell; where it was left is saved
    /// with the picks.
    /// </summary>
    private static void Draggable(Border panel, Panel top, Control shell)
    {
        // the panel moves by a transform away from where the layout puts it
        TranslateTransform moved = new();
        panel.RenderTransform = moved;
        top.Background = Brushes.Transparent; // the whole header line catches the grab, not only the words on it
        top.Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.SizeAll);
        (Point, double, double)? grab = null;
        // a press on a button, slider or scroll bar keeps that control's own press; a left press
        // anywhere else picks the panel up
        panel.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            // Any left press outside a button, slider or scroll bar starts a drag, not only a
            // press on the top row. The search stops at the panel, so the shell's own controls
            // never count.
            if (e.GetCurrentPoint(panel).Properties.IsLeftButtonPressed
                && (e.Source as Visual)?.GetSelfAndVisualAncestors().TakeWhile(one => one != panel)
                    .Any(one => one is Button || one is Slider || one is ScrollBar) != true)
            {
                grab = (e.GetPosition(shell), moved.X, moved.Y);
                // Capture keeps move events coming even when the pointer leaves the card during a
                // fast drag.
                e.Pointer.Capture(panel);
                e.Handled = true;
            }
        });
        panel.AddHandler(InputElement.PointerMovedEvent, (_, e) =>
        {
            if (grab is (Point from, double x, double y))
            {
                Point was = e.GetPosition(shell) - from;
                Drop(x + was.X, y + was.Y);
            }
        });
        panel.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
        {
            if (grab != null)
            {
                grab = null;
                e.Pointer.Capture(null);
                TryKnobs._cardAt = (moved.X, moved.Y); // relative to its corner, within the shell
                TryKnobs._dirty = true;
                TryKnobs.SaveSoon();
            }
        });
        // When capture is lost, the drag is abandoned without saving the place.
        panel.AddHandler(InputElement.PointerCaptureLostEvent, (_, _) => grab = null);
        (double, double)? wanted = _cardAt; // the saved place, until the shell has a size
        // Clamps the offset so the panel stays within the shell. The lower bound -b.X brings the
        // panel's left edge to the shell's left edge. The upper bound is the room to its right.
        // Max keeps the range valid when the panel is wider than the shell, pinning it to the left
        // edge. For example, with b.X = 300, b.Right = 700 and a shell 1000 wide, X may run from
        // -300 to 300.
        void Drop(double x, double y)
        {
            Rect b = panel.Bounds;
            moved.X = Math.Clamp(x, -b.X, Math.Max(-b.X, shell.Bounds.Width - b.Right));
            moved.Y = Math.Clamp(y, -b.Y, Math.Max(-b.Y, shell.Bounds.Height - b.Bottom));
        }
        // Runs on every size change of the shell or the panel. The first time both have a width,
        // it applies the saved place once. After that it re-clamps the current offset, so a
        // shrinking window never strands the card outside.
        void Work()
        {
            // before the first layout the bounds are empty, so the saved place waits until both
            // the shell and the panel have a size; after that the panel is kept within the shell
            if (wanted is (double x, double y) && shell.Bounds.Width > 0 && panel.Bounds.Width > 0)
            {
                wanted = null;
                Drop(x, y);
            }
            else
            {
                Drop(moved.X, moved.Y);
            }
        }
        shell.SizeChanged += (_, _) => Work();
        panel.SizeChanged += (_, _) => Work();
    }

    /// <summary>
    /// Empty only when both branch and commit are empty. A commit alone shows its first 8
    /// characters.
    /// </summary>
    private static string Where() =>
        Branch.Length + (Commit.Length > 8 ? Commit[..8] : Commit).Length == 0
            ? ""
            : (Branch.Length > 0
                ? Branch + (Commit.Length > 0 ? " at " + Commit[..Math.Min(8, Commit.Length)] : "")
                : Commit[..Math.Min(8, Commit.Length)]);

    internal static Button SmallKey(string label) => new()
    {
        Content = label,
        FontSize = 11,
        Padding = new Thickness(8, 1),
        MinWidth = 0,
        VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
    };

    /// <summary>One tuning: a display and its value, changed in place on the widget shown.</summary>
    public abstract partial class Knob
    {
        /// <summary>The knob's name in the picks file, the same across builds.</summary>
        public required string Id { get; init; }

        /// <summary>What the card calls it.</summary>
        public required string Label { get; init; }

        /// <summary>Whether its pick is written to the file: it has left where it started.</summary>
        public bool Kept => !AtStart;

        /// <summary>The branch, commit and time of the build where the pick was made.</summary>
        public string PickedOn { get; private set; } = "";
        public string PickedAt { get; private set; } = "";
        public string PickedWhen { get; private set; } = "";

        /// <summary>Notes where the pick was made: on this build when a value is changed here, or as saved when one is put back.</summary>
        public void Picked(string branch, string commit, string set)
        {
            PickedOn = branch;
            PickedAt = commit;
            PickedWhen = set;
        }

        /// <summary>The value as words, as the card shows it.</summary>
        public abstract string Said { get; }

        /// <summary>Where the value started this build, as the same sort of text as
        /// <see cref="Said"/>.</summary>
        public abstract string SaidStart { get; }

        /// <summary>
        /// Whether the value is still the one it started at.
        /// </summary>
        public abstract bool AtStart { get; }

        /// <summary>Puts it back to where it started and shows that.</summary>
        public abstract void Reset();

        /// <summary>The widget, bound to the value, for the tuner card.</summary>
        internal abstract Control Row();

        /// <summary>Its pick as a json value.</summary>
        internal abstract void WriteValue(Utf8JsonWriter json);

        /// <summary>Where it started, as a json value.</summary>
        internal abstract void WriteStart(Utf8JsonWriter json);

        /// <summary>Whether the value this build starts with is the one the save last wrote for it.</summary>
        internal abstract bool IsStart(JsonElement saved);

        /// <summary>Takes the saved pick; false when it does not fit here.</summary>
        internal abstract bool Take(JsonElement saved);
    }
}
