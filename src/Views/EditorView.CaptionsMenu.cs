using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.VisualTree;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Garmeza.Gui.Views;

/// Edit/play — one view with two faces.
/// Editing: the clip to look at before saving — trim it here (the control in the
/// bottom bar), frame it square against the round cursor, a still; Edit overlay and
/// Save are in the settings bar. Reviewing (leapt from Media): a recording to watch
/// and organise — scrub, speed, fullscreen, rename, export, move to Trash.
public sealed partial class EditorView : UserControl, IBottomBar, IHeaderTools
{
    private void LetSaid() {
        if (!this._saidMoving.HasValue) {
            return;
        }
        (double left, double bottom, double? scale, bool fill) moved = this._saidMoving.GetValueOrDefault();
        // The pending move is cleared before anything is stored, so a second call finds nothing to
        // do.
        this._saidMoving = null;
        this.KeepSaidHere(moved);
        this.RememberCut();
        this.ShowTheCaptions();
        this.ShowLayerBox();
    }

    /// The chip's look stays from here on: for a recording as the captions' place
    /// here, otherwise into the captions' own set.
    private void KeepSaidHere((double left, double bottom, double? scale, bool fill) moved) {
        // A positive frame aspect marks a recording. For one, the place is stored on the timeline
        // instead of in the captions' own set.
        if (this._timeline.FrameAspect > 0) {
            // A recording: the captions' place here. A move without a new size keeps
            // the size that was in hand.
            Timeline.SaidPlace? was = this._timeline.CaptionsPlaceHere;
            this._timeline.CaptionsPlaceHere = new Timeline.SaidPlace(
                Math.Round(moved.left, 3), Math.Round(moved.bottom, 3),
                moved.fill && moved.scale.HasValue ? Math.Round(moved.scale.Value, 4) : was?.Scale);
            return;
        }
        Dictionary<string, string> changes = new(StringComparer.Ordinal) {
            ["left"] = Math.Round(moved.left, 3).ToString("0.###", CultureInfo.InvariantCulture),
            ["bottom"] = Math.Round(moved.bottom, 3).ToString("0.###", CultureInfo.InvariantCulture),
        };
        if (moved.fill && moved.scale.HasValue) {
            changes["scale"] = Math.Round(moved.scale.Value, 4).ToString("0.####", CultureInfo.InvariantCulture);
        }
        // The cut is not remembered here. LetSaid calls RememberCut itself after this.
        this.MakeOwnSaid(changes, remember: false);  // RememberCut rides the user's rows
    }

    /// A new own-set: every setting this clip will read — own, else mine — with the
    /// changes laid over.
    private void MakeOwnSaid(IReadOnlyDictionary<string, string> changes, bool remember = true) {
        SettingsModel settings = this._recentSettings;
        if (settings is null) {
            return;
        }
        // What the clip reads now — its own set, else the settings' — with the changes
        // laid over.
        Dictionary<string, string> words = CaptionsChoices.ParseWords(this.OwnSaid ?? new CaptionsChoices(settings, null).OwnWords(null));
        foreach ((string key, string value) in changes) {
            words[key] = value;
        }
        // The whole merged set is written back as the clip's own words, not just the changed keys.
        this._timeline.CaptionsOwn = new CaptionsChoices(settings, words).OwnWords(null);
        if (remember) {
            this.RememberCut();
        }
    }

    /// The off window key for the captions: hide the overlays, or show them back.
    private void ToggleCaptionsTrack() => this.FlipEye(SaidPiece);

    /// The said menu: this clip's captions, opened from the body.
    private void OpenSaidMenu() => this.OpenOverlayMenu(this.SaidMenuFor(onStrip: false));

    /// The captions menu as it reads here and now — from the body, or from the strip
    /// (`onStrip`), where the press gives the mark the rows act on; everything else
    /// regards wherever the shown clip is now.
    private ContextMenu SaidMenuFor(bool onStrip, bool beside = false) {
        if (this.Reviewing || this._recentSettings == null) {
            return null;
        }
        List<Control> rows = new();
        MenuItem restyle = new() { Header = Language.Of("Captions style...") };
        // The press position is taken now, when the menu is built, so clicking the row later still
        // seeks to where the menu opened.
        double pressedAt = onStrip && !double.IsNaN(this._menuAt) ? this._menuAt : double.NaN;
        restyle.Click += (_, _) => { if (!double.IsNaN(pressedAt)) { this.Seek(pressedAt); } this.OpenSaidStyle(); };
        rows.Add(restyle);
        if (this.SaidNow() is var shown && shown.HasValue && this.SaidEditable(shown.Value.Item1)) {
            MenuItem edit = new() { Header = Language.Of("Edit this caption") };
            edit.Click += (_, _) => this.EditSaidLine();
            rows.Add(edit);
        }
        rows.Add(new Separator());
        MenuItem mine = new() { Header = Language.Of("Back to my Settings"), IsEnabled = this._timeline.CaptionsOwn is not null || this._timeline.HasCaptionsPlaces };
        mine.Click += (_, _) => this.SaidBackToSettings();
        MenuItem every = new() { Header = Language.Of("Save as default") };
        ToolTip.SetTip(every, CaptionsStylePopover.SaveAsDefaultTip);
        every.Click += (_, _) => this.SaidForEveryClip();
        // The reset row opens beside the pointer when asked to, or when opened from the strip
        // while the main view is portrait.
        rows.Add(this.ResetRow(SaidPiece, beside || (onStrip && this.MainIsPortrait)));
        rows.Add(mine);
        rows.Add(every);
        rows.Add(new Separator());
        // The mark is where the strip's menu opened, else where the seekbar shows now.
        // Split and Delete lead the added group.
        double at = onStrip && !double.IsNaN(this._menuAt) ? this._menuAt : this._timeline.Position;
        // Split is enabled only when a caption covers the mark.
        MenuItem split = new() { Header = Language.Of("Split here"), InputGesture = new KeyGesture(Key.S, KeyModifiers.None), IsEnabled = this._timeline.CaptionsAt(at) };
        split.Click += (_, _) => { if (this._timeline.SplitCaptions(at)) { this.OverlayChanged(); } };
        MenuItem delete = new() { Header = Language.Of("Delete"), InputGesture = new KeyGesture(Key.Delete, KeyModifiers.None) };
        delete.Click += (_, _) => { if (this._timeline.DeleteCaptionsPart()) { this.OverlayChanged(); } };
        MenuItem captionsCut = SaidMakeRow();
        this.ReadySaidMakeRow(captionsCut);
        rows.Add(captionsCut);
        rows.Add(split);
        rows.AddRange(this.ShownRows(SaidPiece));
        rows.Add(delete);
        if (this._timeline.SaidOwned) {
            MenuItem reset = new() { Header = Language.Of("Reset captions") };
            reset.Click += (_, _) => { if (this._timeline.ResetSaid()) { this.RememberCut(); this.FollowSaidEdits(); } };
            rows.Add(reset);
        }
        return new ContextMenu { ItemsSource = rows };
    }

    /// The row that brings removed captions back, shown here again.
    private MenuItem SaidRestoreRow() {
        MenuItem row = new();
        Says(() => row.Header = Language.Of("Restore captions"));
        row.Click += (_, _) => {
            if (this._timeline.BringBackCaptions()) {
                this._timeline.CaptionsShownHere = true;
                this.OverlayChanged();
            }
        };
        return row;
    }

    /// The back row: drops this clip's own captions set and places, so the
    /// settings answer again.
    private void SaidBackToSettings() {
        // Nothing is undone or remembered when there is no own set and no stored place.
        if (this._timeline.CaptionsOwn == null && !this._timeline.HasCaptionsPlaces) {
            return;
        }
        this._timeline.CaptionsOwn = null;
        this._timeline.ForgetCaptionsPlaces();
        this.RememberCut();
        this.ShowTheCaptions();
        this.ShowLayerBox();
    }

    /// What this clip's captions read now becomes what every clip reads.
    private void SaidForEveryClip() {
        SettingsModel settings = this._recentSettings;
        if (settings is null || this.SaidHere is not { } here) {
            return;
        }
        CaptionsChoices every = new(settings, null);
        foreach (string key in CaptionsChoices.EditKeys) {
            // Every editable key is copied from what this clip reads, so the settings' own set
            // matches it.
            every.Set(key, here.Get(key));
        }
        this.ShowTheCaptions();
        this.ShowLayerBox();
    }

    private bool OpenSaidStyle() {
        // While editing, the layer box is shown before the checks below, even if the card then
        // does not open.
        if (!this.Reviewing) {
            this.StillForCard();
        }
        if (this.Reviewing || this._recentSettings == null || !this.UpForCard(SaidPiece)) {
            return false;
        }
        // Only one style card is open at a time: any open captions, presses or webcam card is
        // closed first.
        this.CloseSaidStyle();
        this.ClosePressesStyle();
        this.CloseWebcamStyle();
        CaptionsStylePopover body = new(() => this.SaidHere);
        Popup popup = new() { Child = body, IsLightDismissEnabled = true, OverlayDismissEventPassThrough = true, ShouldUseOverlayLayer = true };
        body.Picked += (change, letter) => {
            this.MakeOwnSaid(new Dictionary<string, string> { [change] = letter });
            this.ShowTheCaptions();
            this.ShowLayerBox();
        };
        body.ForEveryClip += () => this.SaidForEveryClip();
        body.CloseRequested += this.CloseSaidStyle;
        popup.Closed += (_, _) => {
            // The field is cleared only if it still holds this popup. A newer card may already
            // have replaced it.
            if (Equals(this._saidStyle, popup)) {
                this._saidStyle = null;
            }
            this._saidStylePopover = null;
            this.UnholdBox();
        };
        this.PlaceByThePointer(popup);
        this._stage.Children.Add(popup);
        this._saidStyle = popup;
        this._saidStylePopover = body;
        popup.Open();
        return true;
    }

    /// The style set opened from the caption row's chevron rather than its own menu.
    private void OpenSaidStyleFromRow() {
        if (this.Reviewing) {
            return;
        }
        if (this.SaidBoxAt(this._timeline.Position) is null) {
            // Onto the first caption chip in the captions' span, a moment into it (0.3 s,
            // or its middle when shorter); the span's start when there is none.
            (double from, double to) = this._timeline.CaptionsSpan;
            (double Start, double End, string) chip = this._timeline.CaptionChipsForTest.FirstOrDefault(one => one.Item2 > from && one.Item1 < to);
            // The seek goes 0.3 s into the chip, or to its middle when the chip is shorter. A 0.4
            // s chip starting at 2 seeks to 2.2.
            this.Seek(chip.Item3 is null ? from : Math.Max(chip.Start, from) + Math.Min(0.3, (chip.End - chip.Start) / 2));
        }
        this.ShowLayerBox();
        this.OpenSaidStyle();
    }

    /// The open captions card follows the captions' place; it closes when the
    /// captions are off or out of sight.
    private void FollowSaidStyle() {
        if (this._saidStyle is null || this._saidStylePopover is not { } body) {
            return;
        }
        if (!this._laidOverlay.IsVisible || !this._laidOverlay.PlaceOf(SaidPiece).HasValue) {
            this.CloseSaidStyle();  // the captions off or the clip out of sight
            return;
        }
        body.Follow();
    }

    /// <summary>
    /// Closes the captions style card. The field is cleared before Close, so when the Closed
    /// handler runs it finds the field no longer points to this popup and leaves it alone.
    /// </summary>
    private void CloseSaidStyle() {
        if (this._saidStyle is not { } popup) {
            return;
        }
        this._saidStyle = null;
        this._saidStylePopover = null;
        popup.Close();  // the Closed handler drops the hold
    }

    /// At the press that opened it (else the view's centre): the card opens below and
    /// to the right of that spot, sliding or flipping to stay in view.
    private void PlaceByThePointer(Popup popup) {
        // With no recorded press, the card anchors at the view's centre.
        Point press = this._pressedAt ?? new Point(this.Bounds.Width / 2, this.Bounds.Height / 2);
        popup.PlacementTarget = this;
        popup.Placement = PlacementMode.AnchorAndGravity;
        // A 24-unit square centred on the press sets the card 12 units off the pointer.
        popup.PlacementRect = new Rect(press.X - 12, press.Y - 12, 24, 24);
        popup.PlacementAnchor = PopupAnchor.BottomRight;
        popup.PlacementGravity = PopupGravity.BottomRight;
        popup.PlacementConstraintAdjustment =
            PopupPositionerConstraintAdjustment.SlideX
            | PopupPositionerConstraintAdjustment.SlideY
            | PopupPositionerConstraintAdjustment.FlipX
            | PopupPositionerConstraintAdjustment.FlipY;
        popup.HorizontalOffset = 0;
        popup.VerticalOffset = 0;
    }

    /// A card is open — the style sets or the caption's edit card.
    private bool CardOpen =>
        this._saidStyle?.IsOpen == true || this._pressesStyle?.IsOpen == true
            || this._webcamStyle?.IsOpen == true || this._textCard?.IsOpen == true;

    /// Whether the press came from an open card's own tree: climbs the visual parents,
    /// and the logical Parent where they run out or at a popup's root; a window ends
    /// the climb, and an element met twice ends it too.
    private bool PressOnCard(object source) {
        Popup[] cards = { this._saidStyle, this._pressesStyle, this._webcamStyle, this._textCard };
        HashSet<StyledElement> seen = new(ReferenceEqualityComparer.Instance);
        // Each step goes up through the visual parent. At a popup root or an overlay host it
        // switches to the logical Parent, so a press inside a card's popup can reach the card
        // itself. The seen set stops a parent chain that loops back on itself.
        for (StyledElement element = source as StyledElement; element is not null && seen.Add(element);
             element = element is TopLevel && element is not PopupRoot ? null
                 : element is not (PopupRoot or OverlayPopupHost) && element is Visual visual && visual.GetVisualParent() is { } host ? host
                 : element.Parent) {
            foreach (Popup card in cards) {
                // A card matches as the Popup itself or as its Child. A press inside the popup's
                // content may reach either one first.
                if (card?.IsOpen == true && (ReferenceEquals(element, card) || ReferenceEquals(element, card.Child))) {
                    return true;
                }
            }
        }
        return false;
    }

    /// Before a card opens while editing: the layer box shown.
    private void StillForCard() {
        this.ShowLayerBox();
    }

    /// Whether the layer box stays away: only a plain edit of a shown picture with a
    /// file and a known, non-empty size gets one.
    private bool NoLayerBox =>
        this.Reviewing || this._still || this.Framing || this.HidingClip || this.Inking || this._lookingCloser
            || !this._showingPicture || !this.HasFile
            || this._info is not { Width: > 0, Height: > 0 };

    /// What happens when a video ends: "loop", "next", else "stop".
    private string ClipEnd {
        get {
            string end = this.ClipEndForTest ?? this._recentSettings?.Value("window.clip_end");
            // Any value other than loop or next, including a missing one, reads as stop.
            return end is "loop" or "next" ? end : "stop";
        }
    }

    public string ClipEndForTest { get; set; }

    public int ClipEndsForTest { get; private set; }

    private Button MakeEndKey() {
        Button key = TransportKey(Glyph("\uE137", 18), "", 32);
        key.Click += (_, _) => this.NextClipEnd();
        this._endKey = key;
        this.ShowEndKey();
        return key;
    }

    private void NextClipEnd() {
        // FindIndex gives -1 when the current end is missing from ClipEnds. The step after that
        // wraps to index 0, so the cycle always lands on a listed entry.
        int at = Array.FindIndex(ClipEnds, end => end.Item1 == this.ClipEnd);
        // The modulo wraps from the last entry back to the first. With three ends, index 2 goes on
        // to 0.
        string next = ClipEnds[(at + 1) % ClipEnds.Length].Item1;
        // While a test value is set, the cycle changes only that value and the settings are left
        // untouched.
        if (this.ClipEndForTest != null) {
            this.ClipEndForTest = next;
        } else {
            this._recentSettings?.Set("window.clip_end", next);
        }
        this.ShowEndKey();
    }

    private void ShowEndKey() {
        if (this._endKey is null) {
            return;
        }
        (string, string, string) shown = Array.Find(ClipEnds, one => one.Item1 == this.ClipEnd);
        // The glyph text is replaced and resized only when it changed, so the button is not laid
        // out again for nothing.
        if (this._endKey.Content is TextBlock glyph && glyph.Text != shown.Item3) {
            glyph.Text = shown.Item3;
            Snug(glyph);
        }
        ToolTip.SetTip(this._endKey, string.Format(Language.Of("When the video ends: {0}"), Language.Of(shown.Item2)));
    }

    /// A recording reached its end: loop the page, or step on to the next playable
    /// file. False when it just stops.
    private bool AtTheClipsEnd() {
        if (!this.Reviewing || this._still || !this.HasFile) {
            return false;
        }
        switch (this.ClipEnd) {
            case "loop":
                // A page of a quarter second or less does not loop, which keeps a tiny page from
                // restarting over and over. Such a page falls through and just stops.
                if (this.PageLength > 0.25) {
                    this.ClipEndsForTest++;
                    this.Seek(this.PageStart);
                    this.PlayAtThePiecesSpeed(this.PageStart);
                    this.PlayOn();
                    this.ShowPlayState();
                    return true;
                }
                break;
            case "next":
                string next = this.NextPlayable();
                if (next != null) {
                    this.ClipEndsForTest++;
                    // The next file is opened through Stepping rather than straight away.
                    this.Stepping(() => this.PlayRequested?.Invoke(next));
                    return true;
                }
                break;
        }
        return false;
    }

    /// The next file in order that is not a picture.
    private string NextPlayable() {
        string at = this._path;
        // The walk stops after 10000 steps. A step source that never returns null and only gives
        // pictures would otherwise loop forever; such a walk returns null.
        for (int step = 0; step < 10000; step++) {
            string next = this._steps.Next(at);
            if (next == null) {
                return null;
            }
            if (!FileKinds.IsPicture(next)) {
                return next;
            }
            at = next;
        }
        return null;
    }

    /// <summary>
    /// With a flip down the turn count goes forward by half a turn, so 1 becomes 3 and 3 becomes 1,
    /// kept within 0..3. The two flips combine by XOR, so two flips cancel out.
    /// </summary>
    private (int, bool) ForDll => (this._flipDown ? (this._turns + 2) % 4 : this._turns, this._flip ^ this._flipDown);

    public event Action FullscreenRequested;

    public Func<bool> GoBack { get; set; }

    public bool Filling { get; private set; }

    /// The floating bar when filling, else the first shown of the play row, the
    /// strip (trim or seek) and the transport.
    public Control BottomBar => this.Filling
        ? this._floating
        : new Control[] { this._playRow, this.Reviewing ? (Control)this._seekbar : this._timeline, this._transport }
            .FirstOrDefault(part => part is not null && part.IsVisible);

    private void ShowKeyRows(bool shown) {
        this._transport.IsVisible = shown;
        this._headerTools.IsVisible = shown;
        if (this._playRow != null) {
            this._playRow.IsVisible = shown;
        }
    }

    public bool Reviewing { get; }

    public Control HeaderTitle => this._titledEmpty ? null : this._head;

    public Func<double> HeaderNameEnd { get; set; }

    private double NameEnd(Control head) {
        // A missing, zero or negative name end gives 0.
        if (this.HeaderNameEnd?.Invoke() is not double end || end <= 0) {
            return 0;
        }
        // The result is taken relative to the head's own left margin and never goes below zero.
        return Math.Max(0, end - head.Margin.Left);
    }

    public Control HeaderTools => this._headerTools;

    /// While reviewing, the header tools end over the picture's column rather than
    /// the side column; the lead is kept for ToolsBeside.
    private void ToolsOverPicture() {
        // This does nothing while a slide is in progress.
        if (this._sliding != null) {
            return;
        }
        double right = 0;
        double scale = LayoutHelper.GetLayoutScale(this._headerTools);
        if (this.Reviewing && !this.Filling && this._headerTools.IsVisible
            && TopLevel.GetTopLevel(this) is { } top
            && this._body is { } body
            && body.ColumnDefinitions is { Count: 3 } columns
            && body.TranslatePoint(default, top) is { } bodyAt
            && this._headerTools.TranslatePoint(new Point(this._headerTools.Bounds.Width, 0), top) is { } toolsEnd) {
            double pictureEnd = bodyAt.X + columns[0].ActualWidth + columns[1].ActualWidth;
            double margin = this._headerTools.UseLayoutRounding
                ? LayoutHelper.RoundLayoutThickness(this._headerTools.Margin, scale).Right
                : this._headerTools.Margin.Right;
            // The lead is the distance from the tools' right edge past the picture's end, minus
            // the side column. ToolsBeside adds a new column width back to it later. For example,
            // a tools end plus margin of 900, a picture end of 700 and a column of 180 give a lead
            // of 20.
            this._toolsLead = toolsEnd.X + margin - pictureEnd - columns[2].ActualWidth;
            // The margin moves only when a side column is open. With a zero-width column the tools
            // stay at the edge, but the lead is still recorded.
            if (columns[2].ActualWidth > 0) {
                // Rounding happens in device pixels and then divides back. At scale 1.5, 200.2
                // becomes round(300.3)/1.5, which is 200, so the margin lands on whole device
                // pixels.
                right = Math.Max(0, Math.Round((toolsEnd.X + margin - pictureEnd) * scale) / scale);
            }
        }
        // The margin is compared in device pixels, so changes smaller than a pixel do not set it
        // again and cause another layout pass.
        if (Math.Round(this._headerTools.Margin.Right * scale) != Math.Round(right * scale)) {
            this._headerTools.Margin = new Thickness(0, 0, right, 0);
        }
    }

    /// The header tools kept beside a side column of the given width.
    private void ToolsBeside(double column) {
        if (!this.Reviewing || this.Filling || !this._headerTools.IsVisible || this._toolsLead is not double lead) {
            return;
        }
        double scale = LayoutHelper.GetLayoutScale(this._headerTools);
        // The new right margin is the column width plus the stored lead, never below zero, rounded
        // to whole device pixels.
        double right = Math.Max(0, Math.Round((column + lead) * scale) / scale);
        if (Math.Round(this._headerTools.Margin.Right * scale) != Math.Round(right * scale)) {
            this._headerTools.Margin = new Thickness(0, 0, right, 0);
        }
    }

    /// A header chip: the glyph, and its words when it has a label; square without.
    private Button HeaderKey(string glyph, Func<string> label, out TextBlock words, Func<string> tip = null, bool accent = false) {
        words = label != null ? new TextBlock { VerticalAlignment = VerticalAlignment.Center } : null;
        StackPanel content = new() { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(Icons.Ink(glyph, 14, null));
        if (words != null) {
            content.Children.Add(words);
        }
        Button button = new() {
            Height = 28,
            MinHeight = 0,
            MinWidth = 0,
            Width = words == null ? 28 : double.NaN,
            Padding = words == null ? new Thickness(0) : new Thickness(10, 0, 12, 0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Content = content,
        };
        button.Classes.Add(accent ? "accent" : "chip");
        TextBlock said = words;
        if (said != null) {
            said.PropertyChanged += (_, e) => {
                if (e.Property == TextBlock.TextProperty) {
                    // A labelled chip's accessible name follows its visible text whenever the text
                    // changes.
                    AutomationProperties.SetName(button, said.Text);
                }
            };
        } else {
            NamedByTip(button);
        }
        Says(() => {
            if (said != null) {
                said.Text = label();
            }
            ToolTip.SetTip(button, tip?.Invoke());
        });
        // The tooltip is closed on click so it does not stay over the button after the press.
        button.Click += (_, _) => ToolTip.SetIsOpen(button, false);
        return button;
    }

    private Button HeaderKey(string glyph, Func<string> label, Func<string> tip = null, bool accent = false) =>
        this.HeaderKey(glyph, label, out _, tip, accent);

    private double Below(Control head) =>
        this._body?.TranslatePoint(default, head) is { } at ? at.X : 0;

    public event Action<Notice> Notice;

    public Func<IEnumerable<Control>> Over { get; set; }

    public event Action BackRequested;

    public event Action<string> Exported;

    public event Action<string> Deleting;

    public event Action<string> Deleted;

    public event Action RanOut;

    public event Action<string> RevealRequested;

    public event Action<string> PlayRequested;

    public event Action<Opening> EditRequested;

    public event Action<Opening> OtherPageRequested;

    public Func<string, string, Task<GarmezaResponse>> Send { get; set; }

    public IReadOnlyList<string> Encodable { get; set; }

    public bool CanEncode { get; set; }

    /// Words that follow the language: kept to say again, and said now.
    private void Says(Action say) {
        // The action is kept so it runs again when the language changes, and it also runs now.
        this._said.Add(say);
        say();
    }
}
