/*
 * Small editor helpers. They re-render text and ink clip pictures whose files are missing, phrase
 * how selected clips differ, and build a save-dialog file type. The remaining handlers forward
 * requests, save, reopen the match side and hand keyboard focus back to the view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Garmeza.Gui.Media;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed partial class EditorView
{
    /// <summary>
    /// The filter is named after the format and matches "*." followed by the format's extension.
    /// </summary>
    internal static FilePickerFileType PickerType(StillFormat format)
        => new(PictureSave.Named(format)) { Patterns = ["*." + PictureSave.Extension(format)] };

    private Timeline.LineState WithPicturesBack(Timeline.LineState line)
        => line with { Pieces = line.Pieces.Select(PictureBack).ToArray() };

    /// <summary>A text or ink clip whose rendered picture file is gone gets it rendered again.</summary>
    private Timeline.Clip PictureBack(Timeline.Clip piece)
    {
        // A text clip is rendered again only when it has words, a text style and a picture path
        // that no longer exists; the first item of the render result becomes the new path. If
        // rendering yields nothing, the clip goes on to the ink check.
        if (piece.Words is { } words && piece.Text is { } style
            && piece.Picture is { } picture && !File.Exists(picture)
            && TextPicture.Render(words, style, EditFrame) is { } text)
            return piece with { Picture = text.Item1 };

        if (piece.Ink is { } ink
            && piece.Picture is { } drawn && !File.Exists(drawn)
            && InkPicture.Render(ink) is { } inked)
            return piece with { Picture = inked.Item1 };

        return piece;
    }

    /// <summary>Adds "a, b and c" to what is said when the clips differ in the asked-for respect.</summary>
    private static void SayDiffering<T>(IEnumerable<ClipInfo> infos, List<string> said, Func<ClipInfo, T> of, Func<T, string> say)
    {
        // Distinct runs on the raw values before they become text. Kinds A, B and C give "A, B"
        // and "C" inside the localized "{0} and {1}" pattern, while a single kind adds nothing.
        List<string> kinds = infos.Select(of).Distinct().Select(say).ToList();
        if (kinds.Count > 1)
            said.Add(string.Format(CultureInfo.CurrentCulture, Language.Of("{0} and {1}"),
                string.Join(", ", kinds.Take(kinds.Count - 1)), kinds[kinds.Count - 1]));
    }

    private void SaveAndFocus(object? sender, RoutedEventArgs e)
    {
        SaveEdit();
        // Focus goes back to the view after saving.
        base.Focus(NavigationMethod.Unspecified);
    }

    private void RequestEdit(Opening opening) => EditRequested?.Invoke(opening);

    private void RequestReveal(string path) => RevealRequested?.Invoke(path);

    private void BackToMatchSide()
    {
        PlaylistUp = false;
        ShowMatchSide();
    }

    private void FocusBack(object? sender, EventArgs e) => base.Focus(NavigationMethod.Unspecified);

    private void OnPieceMenuOpening(object? sender, RoutedEventArgs e)
    {
        // Each time the menu opens, _menuLane is reset to -1 and PieceMenu builds a fresh menu for
        // the timeline.
        _menuLane = -1;
        _timeline.ContextMenu = PieceMenu();
    }
}
