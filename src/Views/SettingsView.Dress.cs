/*
 * Builds the shared button styling for settings cards, plus a few pickers for portrait and webcam
 * options. Dress adds a run of styles to one card, keyed by the button classes "segment",
 * "overlaytile" and "swatch". Styles for hover, pressed, disabled and "picked" are layered on top
 * of those classes, and their order counts because later matching styles win. The picker builders
 * pass labels, a current-value getter and callbacks on to Segments, MarkSegments and Swatches.
 * PortraitLooks instead writes the static _portraitBlur field that PortraitBlur also sets.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// The styles go into the card's own Styles collection, so they reach only buttons inside that
    /// card. The picked and disabled rules are added after the general hover rules so that they
    /// override them.
    /// </summary>
    static void Dress(StyledElement card)
    {
        // One Setter instance is shared by several styles. It pins RenderTransform to identity,
        // undoing any transform that another matching style would apply to these buttons.
        var still = new Setter(RenderTransformProperty, TransformOperations.Identity);

        // A segment has no background, border or padding of its own, and its content stretches to
        // fill the whole segment.
        card.Styles.Add(new Style(x => x.OfType<Button>().Class("segment"))
        {
            Setters =
            {
                new Setter(BackgroundProperty, Brushes.Transparent),
                new Setter(BorderThicknessProperty, new Thickness(0)),
                new Setter(CornerRadiusProperty, new CornerRadius(0)),
                new Setter(PaddingProperty, new Thickness(0)),
                new Setter(MinHeightProperty, 0d),
                new Setter(VerticalAlignmentProperty, VerticalAlignment.Stretch),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(FontSizeProperty, 13d),
                still
            }
        });

        // Overlay pick tiles and the round color swatches.
        card.Styles.Add(new Style(x => x.OfType<Button>().Class("overlaytile"))
        {
            Setters =
            {
                new Setter(BackgroundProperty, new DynamicResourceExtension("ComboBoxBackground")),
                new Setter(BorderBrushProperty, Palette.SurfaceEdge),
                new Setter(BorderThicknessProperty, new Thickness(1)),
                new Setter(CornerRadiusProperty, new CornerRadius(3)),
                new Setter(PaddingProperty, new Thickness(0)),
                new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(VerticalAlignmentProperty, VerticalAlignment.Top),
                new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(VerticalContentAlignmentProperty, VerticalAlignment.Stretch),
                still
            }
        });
        // The swatch's corners are rounded by 14. It looks round only when the button is no larger
        // than 28 across.
        card.Styles.Add(new Style(x => x.OfType<Button>().Class("swatch"))
        {
            Setters =
            {
                new Setter(BackgroundProperty, Brushes.Transparent),
                new Setter(BorderThicknessProperty, new Thickness(0)),
                new Setter(PaddingProperty, new Thickness(0)),
                new Setter(CornerRadiusProperty, new CornerRadius(14)),
                new Setter(MinHeightProperty, 0d),
                new Setter(MinWidthProperty, 0d),
                new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(VerticalContentAlignmentProperty, VerticalAlignment.Center),
                still
            }
        });
        // Hover and pressed looks are set on the template part named PART_ContentPresenter,
        // because a setter on the Button would not override a value styled directly on that part.
        foreach (var state in new[] { ":pointerover", ":pressed" })
        {
            // A hovered or pressed segment gets the SegmentHover background with no border.
            card.Styles.Add(new Style(x => x.OfType<Button>().Class("segment").Class(state).Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, SegmentHover),
                    new Setter(ContentPresenter.BorderBrushProperty, Brushes.Transparent),
                    new Setter(ForegroundProperty, new DynamicResourceExtension("TextControlForeground"))
                }
            });
            // A tile keeps its normal background on hover, and only its border changes to
            // TileHover.
            card.Styles.Add(new Style(x => x.OfType<Button>().Class("overlaytile").Class(state).Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("ComboBoxBackground")),
                    new Setter(ContentPresenter.BorderBrushProperty, TileHover),
                    new Setter(ForegroundProperty, new DynamicResourceExtension("TextControlForeground"))
                }
            });
            // Swatches show no hover or pressed background or border at all.
            card.Styles.Add(new Style(x => x.OfType<Button>().Class("swatch").Class(state).Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                    new Setter(ContentPresenter.BorderBrushProperty, Brushes.Transparent)
                }
            });
            // The identity transform is set again for each class in each state. This keeps a state
            // style from reintroducing a transform, and each lambda captures its own name and
            // state.
            foreach (var name in new[] { "segment", "overlaytile", "swatch" })
            {
                card.Styles.Add(new Style(x => x.OfType<Button>().Class(name).Class(state))
                {
                    Setters = { still }
                });
            }
        }

        // Segments not picked sit back a little, and come forward when hovered.
        card.Styles.Add(new Style(x => x.OfType<Button>().Class("segment").Not(y => y.Class("picked")))
        {
            // Unpicked segments are dimmed to 0.7 opacity, while picked ones keep the default of
            // 1.
            Setters = { new Setter(OpacityProperty, 0.7) }
        });
        // Hovering an unpicked segment raises it to 0.9, still below a picked one.
        card.Styles.Add(new Style(x => x.OfType<Button>().Class("segment").Not(y => y.Class("picked")).Class(":pointerover"))
        {
            Setters = { new Setter(OpacityProperty, 0.9) }
        });

        // Tiles: the surface edge while disabled, the accent ring once picked.
        card.Styles.Add(new Style(x => x.OfType<Button>().Class("overlaytile").Class(":disabled").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("ComboBoxBackground")),
                new Setter(ContentPresenter.BorderBrushProperty, Palette.SurfaceEdge),
                new Setter(ForegroundProperty, new DynamicResourceExtension("TextControlForeground"))
            }
        });
        // The accent border on a picked tile replaces the SurfaceEdge border set by the base tile
        // style.
        card.Styles.Add(new Style(x => x.OfType<Button>().Class("overlaytile").Class("picked"))
        {
            Setters = { new Setter(BorderBrushProperty, Palette.Accent) }
        });
        // A picked tile also gets the PickedRing shadow on its content part.
        card.Styles.Add(new Style(x => x.OfType<Button>().Class("overlaytile").Class("picked").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters = { new Setter(ContentPresenter.BoxShadowProperty, PickedRing) }
        });
        // Because this style comes after the disabled tile style, a tile that is both picked and
        // disabled keeps the accent border instead of SurfaceEdge.
        card.Styles.Add(new Style(x => x.OfType<Button>().Class("overlaytile").Class("picked").Class(":disabled").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters = { new Setter(ContentPresenter.BorderBrushProperty, Palette.Accent) }
        });

        // A picked segment or tile keeps its look while hovered or pressed.
        foreach (var state in new[] { ":pointerover", ":pressed" })
        {
            // A transparent background here overrides SegmentHover from the earlier loop, so a
            // picked segment does not change on hover or press.
            card.Styles.Add(new Style(x => x.OfType<Button>().Class("segment").Class("picked").Class(state).Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) }
            });
            // The accent border here overrides TileHover for picked tiles.
            card.Styles.Add(new Style(x => x.OfType<Button>().Class("overlaytile").Class("picked").Class(state).Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters = { new Setter(ContentPresenter.BorderBrushProperty, Palette.Accent) }
            });
        }
    }

    /// <summary>
    /// The property can only be written, and it shares its static field with PortraitLooks, so the
    /// value is shared by all views.
    /// </summary>
    public static bool PortraitBlur { set => _portraitBlur = value; }

    // "Fill" or "Fit" for a portrait picture; "Fit" turns on the blurred backdrop.
    static Segments PortraitLooks(Action follow)
    {
        // The labels are passed as functions rather than fixed strings. Their order sets the
        // indexes: Fill is 0 and Fit is 1.
        var looks = new Segments() { Flips = true };
        looks.Add("\uE5E9", () => Language.Of("Fill"), null);
        looks.Add("\uE233", () => Language.Of("Fit"), null);
        // When index 1 (Fit) is picked, _portraitBlur becomes true; any other index, such as 0 for
        // Fill, sets it to false. follow runs after the field is written, so it already sees the
        // new value.
        looks.Picked += index =>
        {
            _portraitBlur = index == 1;
            follow();
        };
        // This gives the whole group a single accessible name, apart from the labels of each
        // segment.
        AutomationProperties.SetName(looks, Language.Of("Fill or fit"));
        return looks;
    }

    /// <summary>Rectangle, rounded or circle: what the camera picture sits in.</summary>
    internal static Control WebcamShapes(Func<string> current, Action<string> picked, List<Action> follow) => MarkSegments(
        [
            ("rectangle", Language.Of("Rectangle"), ShapeMark(0)),
            ("rounded", Language.Of("Rounded"), ShapeMark(4)),
            ("circle", Language.Of("Circle"), ShapeMark(-1))
        ], current, picked, follow);

    /// <summary>
    /// Each pair holds a stored key and a label key, so "none" is shown with the label "Off". The
    /// getter, the callback and the follow list are passed on unchanged.
    /// </summary>
    internal static Control WebcamScreens(Func<string> current, Action<string> picked, List<Action> follow) => Segments(
        [("none", "Off"), ("green", "Green"), ("blue", "Blue")], current, picked, follow);

    /// <summary>
    /// The border color picker is built from the BorderColors set, with the final flag set to
    /// false.
    /// </summary>
    internal static Control WebcamBorderColors(Func<string> current, Action<string> picked, List<Action> follow) =>
        Swatches(BorderColors, current, picked, follow, false);

    /// <summary>
    /// This lets other code within the assembly apply the same card styling.
    /// </summary>
    internal static void WebcamDress(StyledElement card) => Dress(card);

    /// <summary>
    /// A new Button is created and passed with its glyph, tip and name to Marked, and that call's
    /// result is returned.
    /// </summary>
    static Button MarkKey(string glyph, string tip, string name) => Marked(new Button(), glyph, tip, name);
}
