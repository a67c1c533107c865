using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Garmeza.Gui.Settings;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using AC = Avalonia.Controls;
using AL = Avalonia.Layout;
using AM = Avalonia.Media;
using static System.Math;
using MenuItem = Avalonia.Controls.MenuItem;
using CheckBox = Avalonia.Controls.CheckBox;
using ToggleSwitch = Avalonia.Controls.ToggleSwitch;
using Thickness = Avalonia.Thickness;

namespace Garmeza.Gui.Views;

/// <summary>
/// The Home page: the quick settings strip over the recent play sessions.
/// </summary>
public sealed partial class HomeView : AC.UserControl, IHeaderTools, IPaneRoom, IKeepsPlace
{
  /// <summary>Passes straight through to the pane, which is what decides the disk action.</summary>
  public void Use(FileActions actions)
  {
    _actions = actions;
    _menus.Use(actions);
  }

  void ChipMoved(object? sender, PointerEventArgs e)
  {
    var at = e.GetPosition(_chipRow);
    // A drag only begins once the left button is held and the pointer has moved at least 4 px
    // sideways from the press, so a short wobble stays a click. BeginCarry runs inside this test,
    // and it has side effects.
    if (_carried is null && !(_pressed is { } under && e.GetCurrentPoint(_chipRow).Properties.IsLeftButtonPressed && Math.Abs(at.X - _pressedAt.X) >= 4 && BeginCarry(under, e))) return;
    var by = at.X - _pressedAt.X;
    Offset(_carried!, by, 0);
    var slot = DropIndex(_slots, _carriedFrom, by, 0);
    // The gap is only rearranged when the drop slot actually changes, not on every pointer move.
    if (slot == _carriedTo) return;
    _carriedTo = slot;
    OpenTheGap();
  }

  bool BeginCarry(AC.Button chip, PointerEventArgs e)
  {
    var chips = Carried();
    var from = chips.IndexOf(chip);
    // There is nothing to reorder with fewer than two chips. Clearing _pressed stops the drag from
    // being retried on every later move.
    if (from < 0 || chips.Count < 2) { _pressed = null; return false; }
    // The slots are measured while the strip still sits as it does: Bounds are layout space, and only the drawing has moved, so every slot is where it will come home to.
    _slots = chips.Select(one => one.Bounds).ToArray();
    _carried = chip; _carriedFrom = from; _carriedTo = from;
    // Everyone glides home together when they let go. The one carried holds still instead: it transfers to the hand at once, and what lies in the spaces slides under it and past it.
    foreach (var one in chips) Glide(one, one != chip);
    chip.ZIndex = 1;
    // The gesture is read off the row that holds the chips, wherever the pointer has roamed since.
    e.Pointer.Capture(chip);
    return true;
  }

  async void ChipReleased(object? sender, PointerReleasedEventArgs e)
  {
    _pressed = null;
    if (_carried is not { } chip) return;
    e.Handled = true;
    var from = _carriedFrom;
    var to = _carriedTo;
    // Where everyone is going is worked out from the slot plan rather than read back out of the panel’s arithmetic, which is what the dance itself must not depend on (see <see cref="Lands"/>).
    var lands = Lands(from, to);
    _carried = null; _carriedFrom = -1;
    e.Pointer.Capture(null);
    // The tidy-up goes slow, and every chip glides into its slot: what is carried home glides as much as what was never lifted, so nothing snaps or bounces, and the landing reads as the close of the same gesture.
    Glide(chip, true);
    // This moves the chip from its measured slot to its landing spot. For example, a slot at X 120
    // landing at 40 gives an offset of -80.
    Offset(chip, lands[from] - _slots[from].X, 0);
    // The 170 ms wait lets the glide play out before the chip drops back to ZIndex 0 and the strip
    // is rebuilt in its new order.
    await System.Threading.Tasks.Task.Delay(170);
    chip.ZIndex = 0;
    if (from != to) Rearrange(from, to);
  }

  /// <summary>Lets go without remembering: nothing was rearranged, and every chip glides back to the slot it was last remembered in.</summary>
  void CancelCarry()
  {
    if (_carried is null) return;
    _carried = null; _carriedFrom = -1;
    // Clearing the shown keys makes ShowQuick rebuild the strip from the stored order, which drops
    // every offset left from the drag.
    _shownKeys.Clear();
    ShowQuick();
  }

  /// <summary>Lets the spaces between the held chips drift to where the hole now is, so what is not being held is seen to make way before the carried chip comes.</summary>
  void OpenTheGap()
  {
    var chips = Carried();
    var lands = Lands(_carriedFrom, _carriedTo);
    for (var at = 0; at < chips.Count && at < _slots.Length; at++)
      if (at != _carriedFrom) Offset(chips[at], lands[at] - _slots[at].X, 0);
  }

  /// <summary>Where every chip of the strip would come to rest if those two changed place—computed from the slots the strip was measured with, which is what lets the tidy-up land on the very spot the slot plan said whether or not the panel’s arithmetic agrees about the gaps.</summary>
  double[] Lands(int from, int to)
  {
    // Worked example: slots of width 50, 70 and 60 starting at X 0, with spacing 8, moving from 0
    // to 2. The order becomes 1, 2, 0, so lands[1]=0, lands[2]=78 and lands[0]=146.
    var order = Enumerable.Range(0, _slots.Length).ToList();
    // An index out of range leaves the order as measured, so each chip lands where the packing
    // from the first slot puts it.
    if (from >= 0 && from < order.Count && to >= 0 && to < order.Count)
    { order.RemoveAt(from); order.Insert(to, from); }
    // With no slots, an empty array comes back.
    var start = _slots.Length == 0 ? 0 : _slots[0].X;
    var lands = new double[_slots.Length];
    foreach (var at in order) { lands[at] = start; start += _slots[at].Width + _chipRow.Spacing; }
    return lands;
  }

  /// <summary>Puts the setting among the chosen ones, placed after the chips already on the strip (at most eleven places in), and remembers it so the strip can keep it in sight.</summary>
  void Bring(SettingDescriptor setting)
  {
    var key = setting.DottedKey;
    var chips = Chosen().Where(other => other.DottedKey != key).ToList();
    // This counts the strip's chips other than this one, capped at 11. With 14 others on the
    // strip, the setting goes in at place 11.
    var front = Math.Min(Carried().Count(chip => chip.Tag as string != key), 11);
    // This is capped again by the chosen list, which can be shorter than the strip.
    chips.Insert(Math.Min(front, chips.Count), setting);
    _bringing = key;
    Choose(chips);
    _chipRow.InvalidateArrange();
  }

  /// <summary>Once the row has arranged a newly brought chip, moves it forward to the last place still in sight if the row left it out of sight.</summary>
  void KeepInSight()
  {
    var key = _bringing;
    // While a chip is carried, the check waits and _bringing is kept for a later arrange.
    if (key is null || _carried is not null) return;
    var open = _chipRow.Children.OfType<AC.Button>().FirstOrDefault(chip => chip.Tag as string == key);
    if (open is null) return;
    // _bringing is cleared only once the chip is found, so the check repeats until the row holds
    // it.
    _bringing = null;
    if (_chipRow.Shows(open)) return;
    var keys = Chosen().Select(one => one.DottedKey).ToList();
    var from = keys.IndexOf(key);
    var to = _chipRow.LastPlaceInSight(open);
    // The chip is only ever moved forward, towards the front; a chip already at or before the last
    // place in sight stays where it is.
    if (from >= 0 && to >= 0 && to < from) Rearrange(from, to);
  }

  /// <summary>The add chip: a menu of everything that could still be brought in, or unpinned.</summary>
  AC.Button ChipAdd()
  {
    var add = new AC.Button { Name = "AddSetting", Classes = { "bare" }, Width = 28, Height = 28, MinHeight = 0, Padding = new Thickness(0), VerticalAlignment = AL.VerticalAlignment.Center, HorizontalContentAlignment = AL.HorizontalAlignment.Center, VerticalContentAlignment = AL.VerticalAlignment.Center, Content = new AC.Panel { Children = { Icons.Ink("\uE00D", 14, null) } } };
    Says(() => { ToolTip.SetTip(add, Language.Of("Add a setting to the quick settings, or unpin one that is here")); AutomationProperties.SetName(add, Language.Of("Add quick setting")); });
    var menu = new AC.ContextMenu();
    // The menu is rebuilt on each opening so it reflects the current pins. A right-click passes
    // true to Append, and a plain click passes false.
    add.ContextRequested += (_, e) => { menu.PlacementTarget = add; menu.Items.Clear(); var room = Chosen(); Append(menu, ChooseAdditions(room), true, room); e.Handled = true; };
    add.ContextMenu = menu;
    add.Click += (_, e) => { menu.PlacementTarget = add; menu.Items.Clear(); var room = Chosen(); Append(menu, ChooseAdditions(room), false, room); menu.Open(add); e.Handled = true; };
    return add;
  }

  /// <summary>A glyph drawn at the given size and ink, centred upright in a panel of its own.</summary>
  static Panel Mark(string glyph, double size, double ink)
  {
    var mark = Icons.Ink(glyph, size, null);
    mark.Opacity = ink;
    return new() { VerticalAlignment = AL.VerticalAlignment.Center, Children = { mark } };
  }

  /// <summary>What the chip reports, in the words (and the spacing) it is written in—a switch reports on/off, an option reports its saying, and a number names its unit so an ms menu does not read as a bare number.</summary>
  string ChipValue(SettingDescriptor setting)
  {
    var value = Value(setting.DottedKey);
    return setting.Kind switch
    {
      SettingKind.Boolean => Language.Of(value == "true" ? "On" : "Off"),
      SettingKind.Choice => SettingRow.ChoiceShown(setting.Choices ?? System.Array.Empty<SettingChoice>(), setting.DottedKey, value, setting.Fallback) is var at && at >= 0 && at < (setting.Choices?.Count ?? 0) ? setting.Choices![at].Name : value,
      _ when SettingRow.NoLimit(setting, value) => Language.Of("No limit"),
      _ when setting.Unit == "s" => string.Format(Language.Numbers, Language.Of("{0}s"), value),
      _ => (setting.Unit.Length == 0 ? "" : SettingRow.UnitSaid(setting.Unit, decimal.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var amount) ? amount : null)) is { Length: > 0 } unit
        ? value + " " + unit
        : value,
    };
  }

  /// <summary>The chip's name: a setting that shares its label with another on its page says which one it is, unless it is a video setting with no namesake on the strip; otherwise its short chip words, or its caption.</summary>
  static string ChipName(SettingDescriptor setting, IReadOnlyList<SettingDescriptor> shown)
  {
    if (Twinned(setting))
    {
      var clash = shown.Any(other => other.DottedKey != setting.DottedKey && other.Label == setting.Label && Twinned(other));
      return setting.Section == "video" && !clash ? setting.Name : Told(setting);
    }
    return ChipWords.TryGetValue(setting.DottedKey, out var words) ? Language.Of(words) : Caption(setting);
  }

  /// <summary>A title's words in the heading face, small and in the secondary ink.</summary>
  static AC.TextBlock TitleWords(string name)
  {
    var words = Display.Face(new CapsText { Text = name, FontSize = 11, FontWeight = FontWeight.SemiBold, VerticalAlignment = AL.VerticalAlignment.Center, TextTrimming = AM.TextTrimming.CharacterEllipsis }, Display.Kind.Heading);
    words[!AC.TextBlock.ForegroundProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextSecondaryBrush");
    return words;
  }

  /// <summary>The menu's title: the setting's caption as a small heading that cannot be picked.</summary>
  static AC.MenuItem MenuTitle(SettingDescriptor setting)
  {
    var text = Caption(setting);
    var caption = TitleWords(text);
    var item = new AC.MenuItem { Header = text, IsEnabled = false, Focusable = false, Classes = { "title" }, Template = new FuncControlTemplate<AC.MenuItem>((_, _) => new AC.Border { Background = AM.Brushes.Transparent, Padding = new Thickness(11, 8, 11, 6), Child = caption }) };
    AutomationProperties.SetName(item, text);
    return item;
  }

  public event Action<string, string, bool>? RequestSetting;

  /// <summary>The user's quick settings favourites (<see cref="Garmeza.Gui.Settings.Favorites"/>), loaded as the page is made so the strip is there before the first <see cref="Show"/>.</summary>
  public Garmeza.Gui.Settings.Favorites Stars { get; } = Garmeza.Gui.Settings.Favorites.Load();
  readonly List<Action> _said = [];

  /// <summary>Every label on the page speaks for itself, and says it again when the words change (<see cref="Language"/>).</summary>
  void Says(Action say) { _said.Add(say); say(); }

  void Relabel() { foreach (var say in _said) say(); }

  protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
  {
    base.OnAttachedToVisualTree(e);
    // Relabelling on attach picks up a language change made while the page was detached.
    Relabel();
    Language.Changed += Relabel;
    Language.Changed += RefreshRecent;
    Matches.Changed += MatchesChanged;
    Stars.Changed += StarsChanged;
    Stars.Starred += StarsFavored;
  }

  protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
  {
    base.OnDetachedFromVisualTree(e);
    // Each attach subscribes again, so these removals keep a re-attached page from handling every
    // event twice.
    Language.Changed -= Relabel;
    Language.Changed -= RefreshRecent;
    Matches.Changed -= MatchesChanged;
    Stars.Changed -= StarsChanged;
    Stars.Starred -= StarsFavored;
    _albums.Clear();
  }

  /// <summary>
  /// Posting moves the work onto the UI thread. Restarting the timer debounces it, so a burst of
  /// changes within 600 ms gives one refresh.
  /// </summary>
  void MatchesChanged() => Dispatcher.UIThread.Post(() => _matchesSettle.Start());

  DispatcherTimer? _settle;
  DispatcherTimer _matchesSettle => _settle ??= Settle();

  DispatcherTimer Settle()
  {
    var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
    timer.Tick += (_, _) =>
    {
      timer.Stop();
      // Nothing is refreshed while the window is minimised or hidden, and the tick does not retry.
      if (TopLevel.GetTopLevel(this) is AC.Window { WindowState: WindowState.Minimized } or AC.Window { IsVisible: false }) return;
      RefreshRecent();
    };
    return timer;
  }

  public HomeView()
  {
    var session = BuildSession();
    _sessionCard = new AC.Border { Child = Beside(session) };
    WireChips();
    WireZoom();
    // The last drawn sessions are redrawn as they are, without reloading, when the theme changes.
    Palette.OnThemeChanged(this, () => { if (_lastDrawn is (var recents, var imports)) Draw(recents, imports); });
    PlayRows.EveryMidnight(RefreshRecent);
    ScrollBars.FadeAtRest(_sessionScroll);
    ClipToBounds = false;
    Content = _sessionCard;
  }

  /// <summary>Passes what this machine can encode, so the video choices list only what it can actually make; a change makes the quick settings rebuild.</summary>
  public void Configure(IReadOnlyCollection<string> codecs, IReadOnlyCollection<string> tenBitCodecs, bool hdrAvailable, bool noEncoder = false)
  {
    // The codec lists are compared in order, so the same codecs in a different order still count
    // as a change.
    var changed = hdrAvailable != _hdrAvailable || noEncoder != _noEncoder || !codecs.SequenceEqual(_codecs) || !tenBitCodecs.SequenceEqual(_tenBitCodecs);
    _codecs = codecs; _tenBitCodecs = tenBitCodecs; _hdrAvailable = hdrAvailable; _noEncoder = noEncoder;
    // Clearing the shown keys forces the next ShowQuick to rebuild the chips against the new
    // encoder choices.
    if (changed) _shownKeys.Clear();
  }

  /// <summary>Shows the quick settings of the given settings and loads the recent sessions.</summary>
  public void Show(SettingsModel settings) { Refresh(settings); LoadSessions(); }

  public void RefreshRecent() { if (_settings is not null) LoadSessions(); }

  public void Refresh(SettingsModel settings) { _settings = settings; ShowQuick(); }

  /// <summary>What is pinned, in the order it was pinned in, being still on offer.</summary>
  IReadOnlyList<SettingDescriptor> Chosen() => (_settings?.Value("window.quick_settings") ?? "").Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries).Distinct(StringComparer.Ordinal).Select(key => Offered.TryGetValue(key, out var one) ? one : null).OfType<SettingDescriptor>().ToArray();

  /// <summary>The settings split by the category they sit in, for the menu that offers the rest: each setting is offered once, under the first category that holds it, withheld categories and sections are left out, and a category whose title recurs elsewhere is marked so.</summary>
  static IReadOnlyList<Offer> BuildPages()
  {
    // Titles are counted across every group, including categories that are withheld below.
    var repeated = Garmeza.Gui.Settings.SettingCatalog.Groups.SelectMany(group => group.Categories.Select(category => category.Title)).GroupBy(title => title, StringComparer.Ordinal).Where(group => group.Count() > 1).Select(group => group.Key).ToHashSet(StringComparer.Ordinal);
    var pages = new List<Offer>();
    // A setting belongs to the first category that offers it, so it is never offered twice.
    var claimed = new HashSet<string>(StringComparer.Ordinal);
    foreach (var group in Garmeza.Gui.Settings.SettingCatalog.Groups)
    {
      var page = group.Heading;
      foreach (var category in group.Categories)
      {
        if (Withheld.Contains(category.Id)) continue;
        // claimed.Add comes last, so only a setting that passes the other filters claims its key.
        // A setting that is filtered out can still be offered by a later category.
        var offered = category.Settings.Where(setting => !WithheldSections.Contains(setting.Section)).Where(setting => setting.Kind is SettingKind.Boolean or SettingKind.Choice or SettingKind.Integer).Where(setting => claimed.Add(setting.DottedKey)).ToArray();
        // A category left with nothing to offer gets no page at all.
        if (offered.Length > 0) pages.Add(new(category.Title, page, repeated.Contains(category.Title), offered));
      }
    }
    return pages;
  }

  /// <summary>Whether the setting has a heading and shares its label with another setting on its own page.</summary>
  static bool Twinned(SettingDescriptor setting) =>
    setting.Heading.Length > 0 && PageOf.TryGetValue(setting.DottedKey, out var page) && page.Settings.Count(other => other.Label == setting.Label) > 1;

  /// <summary>The setting's name, led by its group where it has a namesake on its page.</summary>
  static string Told(SettingDescriptor setting) => Twinned(setting) ? setting.Group + " · " + setting.Name : setting.Name;

  /// <summary>The setting's caption: led by its group where it has a namesake on its page, by its page where it has a namesake elsewhere, and its bare name otherwise.</summary>
  static string Caption(SettingDescriptor setting)
  {
    if (Twinned(setting)) return Told(setting);
    // A namesake on the same page was handled above. Here, a label shared anywhere else among the
    // offered settings is led by its page name.
    return Offered.Values.Count(other => other.Label == setting.Label) > 1 && PageOf.TryGetValue(setting.DottedKey, out var page) ? page.Name + " · " + setting.Name : setting.Name;
  }
}
