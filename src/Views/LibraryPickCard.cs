using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>Lets the person pick one file (or several) out of the Library. The tab and folder she left on and the sort
/// orders she chose are remembered for the next pick.</summary>
public sealed class LibraryPickCard : ModalCard
{
    /// <summary>
    /// Static, so the tab and folder outlive this card and carry over to every later pick in the
    /// same run; null until a pick has closed once.
    /// </summary>
    static ValueTuple<string, string>? leftOn;
    static string? orders;
    readonly LibraryView library = new();
    readonly Button answer;
    readonly Func<int, string> say;

    /// <summary>What she picked.</summary>
    public IReadOnlyList<string> Result { get; private set; } = [];

    /// <summary>Everything the pick showed at the moment it closed, in the order it was on screen.</summary>
    public IReadOnlyList<string> Listing { get; private set; } = [];

    /// <param name="answer">Words for the right-side button, given how many files are picked.</param>
    public LibraryPickCard(string title, Func<int, string> answer, SettingsModel settings, Favorites stars,
                           LibraryFolders folders, bool clipsOnly, bool many)
    {
        say = answer;
        library.Stars = stars;
        library.Folders = folders;
        library.PickWord = answer;
        // Restored before OpenOn, so the folder opens already in the remembered sort.
        if (orders is { } saw) library.SortOrders = saw;
        if (leftOn is (var kind, var folder)) library.OpenOn(kind, folder);

        // Picking is what closes this: from the library itself, or through the button at the end.
        library.Chosen += Take;
        library.PickChanged += Say;
        Closed += library.LetGoOfPictures;

        Button cancel = Quiet(Language.Of("Cancel"), secondary: true);
        cancel.Click += (_, _) => Cancel();

        // Built with the wording for one file; Say replaces it at the end of the constructor once
        // the real count is known.
        this.answer = Primary(answer(1), secondary: true);
        this.answer.Click += (_, _) => Take(library.PickedFiles());

        Build(title, library, library, aside: null, cancel, this.answer);

        library.ShowPicking(settings, clipsOnly, many);
        Say();
    }

    void Say()
    {
        int picked = library.PickedFiles().Count;
        // The wording is never asked for zero files: with nothing picked the text reads as for
        // one, and the button is disabled instead.
        answer.Content = say(Math.Max(1, picked));
        answer.IsEnabled = picked > 0;
    }

    void Take(IReadOnlyList<string> files)
    {
        // An empty pick is ignored and the card stays open, so Result is never set to an empty
        // list by a pick.
        if (files.Count == 0) return;
        Result = files;
        // Taken before Close, while the library still shows what was on screen.
        Listing = library.ListedFiles();
        Remember();
        Close();
    }

    public override void Cancel()
    {
        // Cancelling remembers too, so the next pick opens where this one was left even when
        // nothing was taken.
        Remember();
        base.Cancel();
    }

    /// <summary>Laid against the room the window offers, never its own natural height, so an empty library does not
    /// shrink the card.</summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        var size = new Size(Across(availableSize.Width), Down(availableSize.Height));
        base.MeasureOverride(size);
        return size;
    }

    void Remember()
    {
        leftOn = (library.TabLeftOn, library.FolderLeftOn);
        orders = library.SortOrders;
    }

    /// <summary>How wide the card spreads: all the width the layer gives it (which keeps its own margin), kept between
    /// 480 and 1100; 1100 when the room is not finite.</summary>
    static double Across(double room) => double.IsFinite(room) ? Math.Max(480, Math.Min(1100, room)) : 1100;

    /// <summary>How tall the card rises to: the height the window has less its margin, kept between 360 and 880; 880 when
    /// the room is not finite.</summary>
    static double Down(double room) => double.IsFinite(room) ? Math.Max(360, Math.Min(880, room - 88)) : 880;
}
