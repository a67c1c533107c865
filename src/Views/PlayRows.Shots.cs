/*
 * Builds the rows of a play history list and the clip thumbnails inside them. Row lays a face out
 * as a grid of cells, a file strip and an end mark over hover, opened, fade and stripe layers. It
 * then wires opening, keys, clicks, match picking, deletion and context menus to the callbacks in
 * PlayHands. Files fills a strip with Shot tiles, and each tile shares its menu and picking with
 * its hover preview through HoverHands. Thumbnails and their HDR and length tags load
 * asynchronously through Load and Marks, either at once or deferred through Unread, and stop
 * quietly on failure or cancellation.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public static partial class PlayRows
{
    /// <summary>
    /// The grid columns are build, a 14 gap, strip, a 14 gap, gap, an Auto slot, a 16 gap, the
    /// files column and an end slot.
    /// </summary>
    internal static Control Row(Color tone, IReadOnlyList<Control?> cells, Control files, bool thin, PlayEntry row, PlayHands hands, bool flat = false)
    {
        (double build, double strip, double gap, double width) = Columns(thin);
        var grid = new Grid
        {
            Margin = new Thickness(14, 0, 10, 0),
            ColumnDefinitions = new ColumnDefinitions($"{build},14,{strip},14,{gap},Auto,16,*,Auto")
        };
        // Null cells are skipped, but their index still sets the column. Cell i goes to column
        // min(i*2, 5), so cells 0, 1 and 2 land in columns 0, 2 and 4, and cell 3 and any later
        // cells share column 5.
        for (int i = 0; i < cells.Count; i++)
            if (cells[i] is { } cell)
            {
                cell.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(cell, Math.Min(i * 2, 5));
                if (i == 3)
                {
                    cell.Margin = new Thickness(14, 0, 0, 0);
                    cell.Classes.Add("build");
                }
                grid.Children.Add(cell);
            }
        // This empty "build" panel sits in column 5 and is width + 14 wide. The Auto column
        // therefore keeps that minimum width even when cell 3 is null or narrower.
        grid.Children.Add(new Avalonia.Controls.Panel { Width = width + 14, Classes = { "build" } });
        Grid.SetColumn(grid.Children[^1], 5);
        files.VerticalAlignment = VerticalAlignment.Center;
        files.HorizontalAlignment = HorizontalAlignment.Left;
        Grid.SetColumn(files, 7);
        grid.Children.Add(files);
        // The end mark goes in the last Auto column, and only when EndMark returns one.
        var mark = EndMark(Studio(hands));
        if (mark is not null)
        {
            var slot = EndSlot(mark);
            Grid.SetColumn(slot, 8);
            grid.Children.Add(slot);
        }
        var stripe = new Border { Width = 4, Background = new SolidColorBrush(tone), HorizontalAlignment = HorizontalAlignment.Left };
        var hover = new Border { Background = Brushes.Transparent, IsHitTestVisible = false };
        var opened = OpenedLayer();
        // Children draw in the order they are added, so the grid ends up above the hover, opened,
        // fade and stripe layers.
        var inside = new Avalonia.Controls.Panel();
        inside.Children.Add(hover);
        inside.Children.Add(opened);
        // The fade and the 4-wide tone stripe are added only outside Studio and only when the tone
        // has some opacity.
        if (Studio(hands) is false && tone.A > 0)
        {
            inside.Children.Add(new Fade(tone, 26, 26 / 3.0));
            inside.Children.Add(stripe);
        }
        inside.Children.Add(grid);
        var face = new Border { Height = thin ? 62 : 74, CornerRadius = new CornerRadius(flat ? 0 : 6), ClipToBounds = true, Background = flat ? Brushes.Transparent : Palette.Filled, Child = inside };
        Hovered(face, on => hover.Background = on ? Lift : Brushes.Transparent);
        // With an Open handler, the whole row opens the entry. A row with a match also joins match
        // picking when picks exist.
        if (hands.Open is { } open)
        {
            face.Cursor = new Cursor(StandardCursorType.Hand);
            Openable(face, row, opened, mark);
            face.Classes.Add("keyrow");
            Keyed(face, () => Spoken(row), () => open(row), on => hover.Background = on ? Lift : Brushes.Transparent);
            Clicked(face, () => open(row));
            if (row.Match is { } match && hands.Picks is { } picks)
            {
                var held = new PickedMatch(match, row.Files, null);
                picks.MatchRow(face, held, on => MarkPicked(face, on));
                face.ContextMenu = MatchMenu(face, held, picks);
                face.KeyDown += (_, e) =>
                {
                    // Delete acts only when the face itself has focus, with no modifier or Shift
                    // alone. Shift passes true, the same flag the "Delete match permanently" item
                    // passes.
                    if (e.Key == Key.Delete && ReferenceEquals(e.Source, face) && e.KeyModifiers is KeyModifiers.None or KeyModifiers.Shift)
                    {
                        e.Handled = true;
                        picks.DeleteMatches(These(held, picks), e.KeyModifiers == KeyModifiers.Shift);
                    }
                };
            }
            else if (row.Match is { } minted) face.ContextMenu = MatchMenu(face, new PickedMatch(minted, row.Files, null), null);
        }
        else if (row.Files.Count > 0)
        {
            face.Cursor = new Cursor(StandardCursorType.Hand);
            Keyed(face, () => row.Match is { } match
                ? $"{(MatchChip.Ended(match, true).Item1 is { Length: > 0 } ended ? ended : Language.Of("Match"))}, {Clock(When(row))}"
                : What(row, true), () => hands.Play(row.Files[0], row.Files), on => hover.Background = on ? Lift : Brushes.Transparent);
            Clicked(face, () => hands.Play(row.Files[0], row.Files));
        }
        // Only a Strip gets a "more" behaviour. With an Open handler, "more" opens the entry.
        // Otherwise it toggles a hidden wrap of every file below the face.
        if (files is not Strip fileStrip) return face;
        if (hands.Open is { } opens) { fileStrip.MorePressed += () => opens(row); return face; }
        var all = new GlideWrap { Margin = new Thickness(14, 10, 0, 0), IsVisible = false };
        fileStrip.MorePressed += () =>
        {
            // The wrap is filled on the first press only, with int.MaxValue as the room so no file
            // is left out. Later presses just flip its visibility, and strip.Open mirrors that.
            if (all.Children.Count is 0) Fill(all, row.Files, hands, fileStrip.Cancel, int.MaxValue);
            all.IsVisible = fileStrip.Open = !all.IsVisible;
        };
        return new StackPanel { Children = { face, all } };
    }

    /// <summary>
    /// Acts on every held match when this row's match Id is among them, and otherwise on this match
    /// alone. For example, with three matches held including this one, all three are returned;
    /// right-clicking an unheld row returns only itself.
    /// </summary>
    static IReadOnlyList<PickedMatch> These(PickedMatch held, FilePicks? picks) =>
        picks?.MatchesHeld is { Count: > 0 } allHeld && allHeld.Any(one => one.Match.Id == held.Match.Id) ? allHeld : new[] { held };

    /// <summary>
    /// The delete items appear only with picks, and the permanent one only when the match has
    /// files. The separator is likewise added only with picks.
    /// </summary>
    static ContextMenu MatchMenu(Control face, PickedMatch held, FilePicks? picks)
    {
        var items = new List<Control>();
        IReadOnlyList<PickedMatch> these = new[] { held };
        MenuItem? delete = null, erase = null;
        if (picks is not null)
        {
            delete = new MenuItem { Header = Language.Of("Delete match"), InputGesture = new KeyGesture(Key.Delete) };
            delete.Click += (_, _) => picks.DeleteMatches(these);
            items.Add(delete);
            if (held.Files.Count > 0)
            {
                erase = new MenuItem { Header = Language.Of("Delete match permanently"), InputGesture = new KeyGesture(Key.Delete, KeyModifiers.Shift) };
                erase.Click += (_, _) => picks.DeleteMatches(these, true);
                items.Add(erase);
            }
            items.Add(new Separator());
        }
        var remove = new MenuItem { Header = Language.Of("Remove from History") };
        remove.Click += async (_, _) =>
        {
            // The target list is copied before the confirmation is awaited. Reopening the menu
            // reassigns these, and without the copy a different set could be removed.
            var taking = these;
            int n = taking.Count;
            if (!await GameListView.ConfirmAsync(face, Counted(n, "Remove this match from History?", "Remove these {0} matches from History?"), n is 1 ? Language.Of("Its results are permanently deleted. Its clips and screenshots stay.") : Language.Of("Their results are permanently deleted. Their clips and screenshots stay."), Language.Of("Remove"))) return;
            foreach (var one in taking) Matches.Remove(one.Match);
        };
        items.Add(remove);
        var menu = new ContextMenu { ItemsSource = items };
        // Each opening recomputes the target set and relabels the items with its count, so one
        // label reads "Delete 3 matches" when three are held.
        menu.Opening += (_, _) =>
        {
            these = These(held, picks);
            int n = these.Count;
            if (delete is not null) delete.Header = Counted(n, "Delete match", "Delete {0} matches");
            if (erase is not null) erase.Header = Counted(n, "Delete match permanently", "Delete {0} matches permanently");
            remove.Header = Counted(n, "Remove from History", "Remove {0} matches from History");
        };
        return menu;
    }

    static Control Files(PlayEntry row, PlayHands hands, bool thin, CancellationToken cancel, int room = 4)
    {
        // A row with no files gets an empty panel in place of a strip.
        if (row.Files.Count is 0) return new Avalonia.Controls.Panel();
        double width = thin ? 89 : 103, height = thin ? 50 : 58;
        // The strip is told the total count and the full file list, but only the first room files
        // (4 by default) become tiles here.
        var strip = new Strip { ShotWidth = width, ShotHeight = height, Total = row.Files.Count, Cancel = cancel, Files = row.Files, FromLeft = true };
        foreach (var file in row.Files.Take(room))
            strip.Children.Add(Shot(file, row.Files, hands, width, height, cancel, small: false, marks: true, frame: true, radius: 0));
        return strip;
    }

    /// <summary>One clip's face in a strip or grid: its thumbnail, hover preview, keys, menu and frame.</summary>
    public static Border Shot(SavedFile file, IReadOnlyList<SavedFile> order, PlayHands hands, double width, double height,
        CancellationToken cancel, bool small = false, bool marks = true, bool frame = true, double radius = 0, bool later = true, int read = 0, double marksWords = 0)
        => Shot(file, order, hands, width, height, cancel, marks, frame, out _, small, null, later, radius, read, marksWords);

    /// <summary>One clip's face, handing out its hover frame; a left press sets the clip's pick and reports it to picked.</summary>
    static Border Shot(SavedFile file, IReadOnlyList<SavedFile> order, PlayHands hands, double width, double height,
        CancellationToken cancel, bool marks, bool hoverFrame, out Border frame, bool small = false, Action<bool>? picked = null, bool later = false, double radius = 0, int read = 0, double marksWords = 0)
    {
        var picture = new Image { Stretch = Stretch.UniformToFill };
        RenderOptions.SetBitmapInterpolationMode(picture, BitmapInterpolationMode.HighQuality);
        var panel = new Avalonia.Controls.Panel { Children = { picture } };
        // Uses a positive radius as given, and otherwise 3 for small tiles and 4 for the rest.
        var corner = new CornerRadius(radius > 0 ? radius : small ? 3 : 4);
        frame = new Border { CornerRadius = corner, BorderThickness = new Thickness(1.5), BorderBrush = Palette.Accent, IsVisible = false, IsHitTestVisible = false };
        var wash = new Border { CornerRadius = corner, IsVisible = false, IsHitTestVisible = false };
        wash[!Border.BackgroundProperty] = new DynamicResourceExtension("AccentPickBrush");
        // Layers from bottom to top are picture, edge, pick wash and accent frame, none of which
        // except the picture takes hits.
        var shot = new Border
        {
            Width = width, Height = height, CornerRadius = corner, ClipToBounds = true, Background = Blank, Cursor = new Cursor(StandardCursorType.Hand),
            Child = new Avalonia.Controls.Panel { Children = { panel, PictureEdge.Build(corner.TopLeft), wash, frame } }
        };
        // With later set, loading is registered with Unread instead of started. Load is a local
        // function, so it can be named here before its declaration.
        if (later) Unread.AddOrUpdate(shot, Load);
        else Load();
        void Load()
        {
            PlayRows.Load(picture, file, cancel, BoxFor(width, height));
            if (marks) Marks(panel, file, height, cancel, false, marksWords);
        }
        // The card opens a file of the order as the tile does, and pages through the same order.
        HoverPreview.Attach(shot, panel, file.Path, file.Version, cancel,
            path => hands.Play(order.FirstOrDefault(one => string.Equals(one.Path, path, StringComparison.OrdinalIgnoreCase)) ?? file, order),
            () => order.Select(one => one.Path).ToList(), null, HoverHands(hands, order));

        // lit is the layer currently used as the highlight, and it starts as the accent frame.
        // Small tiles light it only while washed; other tiles light it while hovered or keyed.
        // Leaving with the pointer clears both over and keyed.
        bool over = false, keyed = false, washed = false;
        var lit = frame;
        var edge = frame;
        void Frame() => lit.IsVisible = small ? washed : over || keyed;
        shot.PointerEntered += (_, _) => { over = true; Frame(); };
        shot.PointerExited += (_, _) => { over = keyed = false; Frame(); };
        // A tile is a tab stop only when rows have no Open handler.
        KeyboardNavigation.SetIsTabStop(shot, hands.Open is null);
        // Evaluated whenever it is used, so the spoken text follows the current pick state, as in
        // "Unpick" plus the file's description.
        string key() => (hands.Picks?.Picked.Contains(file.Path) == true ? Language.Of("Unpick") : Language.Of("Pick")) + " " + What(file, false);
        Keyed(shot, key, () => hands.Picks?.Toggle(file, order), on => { keyed = on; Frame(); });
        // The first callback sets washed. The second clears washed and picks the accent frame as
        // the lit layer when on, or the wash when off, then redraws.
        hands.Picks?.Own(shot, file, order, () => washed = true, on => { washed = false; lit = on ? edge : wash; Frame(); });
        shot.PointerPressed += (_, e) =>
        {
            // Ignores anything but a left press, tiles without a picked callback, and presses that
            // Picks reports as inside it.
            if (!e.GetCurrentPoint(shot).Properties.IsLeftButtonPressed || picked is null || hands.Picks?.Inside(e.Source as StyledElement) is true) return;
            e.Handled = true;
            // Without Picks, the ?? true makes on false, so Set is skipped and picked receives
            // false.
            bool on = !(hands.Picks?.Picked.Contains(file.Path) ?? true);
            hands.Picks?.Set(file, on);
            picked(on);
        };
        // A shared menu needs picking. The tunnel handler reports the file and order before the
        // menu opens. Without both, each tile gets its own Open, Edit and Show in Library menu.
        if (hands.Menu is { } menu && hands.Picking is { } picking)
        {
            shot.ContextMenu = menu;
            shot.AddHandler(Avalonia.Input.InputElement.ContextRequestedEvent, (_, e) => ShowMenu(shot, file, order, menu, picking, e), RoutingStrategies.Tunnel);
            return shot;
        }
        var open = new MenuItem { Header = Language.Of("Open") };
        open.Click += (_, _) => hands.Play(file, order);
        var edit = new MenuItem { Header = Language.Of("Edit") };
        edit.Click += (_, _) => hands.Edit(file);
        var reveal = new MenuItem { Header = Language.Of("Show in Library") };
        reveal.Click += (_, _) => hands.Reveal(file.Path);
        shot.ContextMenu = new ContextMenu { ItemsSource = new[] { open, edit, reveal } };
        return shot;
    }

    /// <summary>A card's hover preview of its clip, played and paged as that clip alone.</summary>
    public static void Preview(Border frame, Avalonia.Controls.Panel layers, SavedFile clip, PlayHands hands, CancellationToken cancel)
    {
        // The order holds only this clip, so playing and paging from the preview never leave it.
        IReadOnlyList<SavedFile> order = [clip];
        HoverPreview.Attach(frame, layers, clip.Path, clip.Version, cancel, _ => hands.Play(clip, order), () => [clip.Path], null, HoverHands(hands, order));
    }

    /// <summary>Tells the shared menu which file it opens on, before it opens.</summary>
    static void ShowMenu(Control face, SavedFile file, IReadOnlyList<SavedFile> order, ContextMenu menu, Action<SavedFile, IReadOnlyList<SavedFile>> picking, ContextRequestedEventArgs e)
    {
        // Reattaches the shared menu if something replaced it, then reports the file and order it
        // opens on.
        if (face.ContextMenu != menu) face.ContextMenu = menu;
        picking(file, order);
    }

    /// <summary>The menu and keys a file's hover preview shares with its thumbnail, or null when there is no menu or picking</summary>
    internal static HoverPreview.Hands? HoverHands(PlayHands hands, IReadOnlyList<SavedFile> order)
    {
        // Returns null unless both the shared menu and picking are set.
        if (hands.Menu is not { } menu || hands.Picking is not { } picking) return null;
        bool Picking(string path)
        {
            // Paths are matched case-insensitively. A path missing from the order reports false
            // and calls nothing.
            var one = order.FirstOrDefault(one => string.Equals(one.Path, path, StringComparison.OrdinalIgnoreCase));
            if (one is null) return false;
            picking(one, order);
            return true;
        }

        return new HoverPreview.Hands(menu, Picking, e => LibraryView.KeyOnMenu(menu, e));
    }

    /// <summary>The HDR and length tags on a drawn thumbnail, read from the file itself</summary>
    internal static async void Marks(Avalonia.Controls.Panel panel, SavedFile file, double height, CancellationToken cancel, bool top = false, double words = 0)
    {
        MediaDetails media;
        // Any failure to read media details drops the tags silently. So does a null result or a
        // cancelled token.
        try { media = await MediaInfo.GetAsync(file.Path, file.Version, cancel); }
        catch (Exception) { return; }
        if (media is null || cancel.IsCancellationRequested) return;
        var group = new TagCorner(panel, height, words, top);
        // HDR is tagged only at heights of 54 or more and not in the top corner. A thin strip tile
        // (50 high) shows only its length, while a full tile (58 high) can show both.
        if (media.Hdr && height >= 54 && !top) group.Add(new PictureTag("HDR"));
        if (media.Duration > TimeSpan.Zero) group.Add(new PictureTag(LibraryView.Clock(media.Duration.TotalSeconds)));
        // The corner group is added only when it holds at least one tag.
        if (group.Count > 0) panel.Children.Add(group);
    }

    /// <summary>The tag size for a picture of this height, between 10 and 15</summary>
    internal static double TagSize(double tall) => Math.Clamp(Math.Round((7 + tall * 0.035) * 2) / 2, 10, 15);

    /// <summary>The number a badge sits apart from its picture's edge by</summary>
    internal static double TagInset(double size) => Math.Clamp(Math.Round(size * .5), 4, 8);

    /// <summary>The thumbnail size to decode for a tile this wide</summary>
    public static int ShotSizeFor(double width) => width <= 208 ? 208 : width * 1.5 <= 416 ? 416 : width * 1.5 <= 640 ? 640 : 960;

    /// <summary>The thumbnail box for a tile of this size at the screen scale</summary>
    public static Thumbnails.Box BoxFor(double width, double height) => Thumbnails.Box.Of(width, height, Thumbnails.Scale, fill: true);

    /// <summary>Draw a file's thumbnail into an image at a square size</summary>
    public static void Load(Image image, SavedFile file, CancellationToken cancel, int size = 208) => Load(image, file, cancel, Thumbnails.Box.Square(size));

    /// <summary>
    /// Fetches at most twice. Errors, a null bitmap or cancellation end it quietly, and a true from
    /// Show ends it after drawing. A false from Show starts one more fetch, and after the second
    /// the method gives up.
    /// </summary>
    public static async void Load(Image image, SavedFile file, CancellationToken cancel, Thumbnails.Box box)
    {
        int attempt = 0;
        while (attempt < 2)
        {
            Bitmap? drawn;
            try { drawn = await Thumbnails.GetAsync(file.Path, box, file.Version, cancel); }
            catch (Exception) { return; }
            if (drawn is null || cancel.IsCancellationRequested) return;
            if (Thumbnails.Show(image, Thumbnails.Key(file.Path, box, file.Version), drawn)) return;
            attempt++;
        }
    }
}
