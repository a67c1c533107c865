using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// <summary>
/// The card shown when this PC has no licence it can record with. It says why, and offers the
/// way on: subscribe, take the licence over from another PC, add trial days, try again, or
/// enter a key on a second page with a back arrow.
/// </summary>
public sealed class LicenseCard : ModalCard
{
    /// <summary>Handlers for the card's buttons.</summary>
    public Func<Task>? Buy { get; set; }
    public Func<Task>? UseHere { get; set; }
    public Func<Task>? Manage { get; set; }

    /// <summary>Activates a key: <c>null</c> once it is in place, otherwise the problem.</summary>
    public Func<string, Task<string?>>? Activate { get; set; }
    public Func<Task<string?>>? TryAgain { get; set; }
    /// <summary>Adds 30 days to this account's trial. Returns the problem, or <c>null</c>.</summary>
    public Func<Task<string?>>? AddDays { get; set; }

    /// <summary>Whether the card was put off with "Not now".</summary>
    public bool PutOff { get; private set; }

    /// <summary>What the card says, in one line.</summary>
    public string Summary => Headline();

    LicenseStatus _license;

    /// <summary>The panel holding the page on show.</summary>
    readonly Grid _body = new();

    /// <summary>The band's buttons.</summary>
    readonly Button _primary, _later, _activate;

    /// <summary>The card's two pages.</summary>
    Control? _front, _keyPage;
    TextBox? _key;
    TextBlock? _problem, _retryProblem;
    bool _onKeyPage, _trying;

    public LicenseCard(LicenseStatus license)
    {
        _license = license;
        Width = 500;
        Dismissable = false;

        _primary = Primary(Language.Of("Subscribe"), grow: false);
        _primary.Click += async (_, _) => await Act();

        _later = Quiet(Language.Of("Not now"), primary: true);
        _later.Click += (_, _) => { PutOff = true; Close(); };

        _activate = Primary(Language.Of("Activate"), grow: false);
        _activate.IsEnabled = false;
        _activate.Click += async (_, _) => await ActivateAsync();

        // The primary button and Activate share the band; which of them shows follows the page.
        Build(Headline(), _body, null, null, _later, _primary, _activate);
        CentreTitle();
        Show(license);
    }

    /// <summary>Closes the card.</summary>
    public void Lift() => Close();

    /// <summary>Shows a new licence status, remaking the front page only when what it says has changed.</summary>
    public void Show(LicenseStatus license)
    {
        _license = license;
        var said = FrontSaid();
        // Only a change in what the front page says remakes it. A poll that returns the same
        // status leaves the page as it is, scroll and all.
        var changed = said != _frontSaid;
        _frontSaid = said;

        // While a retry is running, the button keeps its "Trying…"/"Adding…" words. RetryAsync
        // puts the label back itself when the call returns.
        if (!_trying) _primary.Content = PrimaryLabel();
        MarkBand();

        if (_front == null || changed)
        {
            // The first build, done from the constructor, goes in without animation. Later
            // rebuilds slide in only when the text changed.
            var animate = _front != null;
            _front = FrontPage();
            // On the key page, the front page is rebuilt but not shown. CloseKeyPage shows the new
            // one and retitles, so that page stays current without taking the key page away.
            if (!_onKeyPage)
            {
                Go(_front, forward: false, animate && changed);
                Retitle(Headline());
            }
        }
    }

    /// <summary>
    /// Starts empty so the first Show always counts as a change.
    /// </summary>
    string _frontSaid = "";

    /// <summary>
    /// What the front page says, in one string, so <see cref="Show"/> can tell a change that
    /// matters from one that does not: remaking the page for nothing would put it back at the
    /// top and play its animation again under somebody who is reading it.
    /// </summary>
    string FrontSaid() => string.Join('\n', Headline(), Explanation(), PrimaryLabel(),
        Subscribed.ToString(), KeyFirst.ToString(), _license.Lapsed.ToString(), (_license.HeldUntil > 0).ToString());

    /// <summary>Whether the licensing server is out of reach, or has been for too long.</summary>
    bool CannotCheck => _license.Lapsed || _license.OfflineTooLong(DateTimeOffset.UtcNow);

    /// <summary>The card's title: what this PC's licence is waiting on.</summary>
    string Headline()
    {
        // The checks run in order. An unreachable server comes before a checkout elsewhere, and
        // both come before the state itself. That is because a cached state cannot be trusted
        // while neither can be checked.
        if (CannotCheck)
            return Language.Of("GARMEZA cannot reach its licensing server");

        if (_license.HeldUntil > 0)
            return Language.Of("GARMEZA is checked out to another PC");

        // Any state not named here, such as "expired", ends up in the last arm, which splits only
        // on trial or paid.
        return _license.State switch
        {
            "elsewhere" when _license.SamePc => Language.Of("GARMEZA is in use on another Windows account"),
            "elsewhere" => Language.Of("GARMEZA is in use on another PC"),
            "invalid" => Language.Of("This license cannot be used"),
            "none" => _license.Waiting switch
            {
                "refused" => Language.Of("This PC has had its free trial"),
                "missing" => Language.Of("GARMEZA cannot find its license"),
                "removed" => Language.Of("No key on this PC"),
                _ => Language.Of("The free trial has not started"),
            },
            _ => _license.Kind == "trial" ? Language.Of("Your free trial has ended") : Language.Of("Your subscription has ended"),
        };
    }

    /// <summary>A trial that has ended and can still be extended.</summary>
    bool AddsDays => _license.State == "expired" && _license.Kind == "trial" && _license.Extend && !CannotCheck;

    /// <summary>A paid plan that has ended.</summary>
    bool Subscribed => _license.State == "expired" && _license.Kind != "trial" && !CannotCheck;

    /// <summary>The key was removed here, or a paid key is in place that cannot be used:
    /// entering a key comes before buying.</summary>
    bool KeyFirst => _license.Removed || (_license.State == "invalid" && _license.Key.Length > 0
                      && _license.Kind is not ("" or "trial"));

    /// <summary>The key is in use on another PC, and a different one can be used here.</summary>
    bool AnotherKey => _license.State == "elsewhere" && !_license.SamePc && _license.HeldUntil == 0 && !CannotCheck;

    /// <summary>Whether the primary button asks again: the licensing server cannot be reached,
    /// the licence is checked out elsewhere, or the trial has not started.</summary>
    bool Retries => CannotCheck || _license.HeldUntil > 0
        || (_license.State == "none" && _license.Waiting is not ("refused" or "removed"));

    /// <summary>Between one answer that could not be taken in and attempting again.</summary>
    public static TimeSpan RetryPause { get; } = TimeSpan.FromSeconds(5);

    /// <summary>The primary button's words, following what it does.</summary>
    string PrimaryLabel()
    {
        // The order matches Act, so the label always names what a click does. Retries wins over
        // every other state, then a key elsewhere, then entering a key, then adding days.
        if (Retries) return Language.Of("Try again");
        if (_license.State == "elsewhere") return Language.Of("Use GARMEZA here");
        if (KeyFirst) return Language.Of("Enter your license key");
        return AddsDays ? Language.Of("Add 30 days") : Language.Of("Subscribe");
    }

    /// <summary>
    /// Puts a page in the body. Moving forward slides it in from the right, moving back from
    /// the left.
    /// </summary>
    void Go(Control page, bool forward, bool animate)
    {
        _body.Children.Clear();
        // Clears transitions left over from an earlier showing, so the reset to the start values
        // below lands at once instead of animating back.
        page.Transitions = null;

        if (!animate || !Motion.Enabled)
        {
            page.Opacity = 1;
            page.RenderTransform = TransformOperations.Parse("translateX(0px)");
            _body.Children.Add(page);
            return;
        }

        page.Opacity = 0;
        page.RenderTransform = TransformOperations.Parse(forward ? "translateX(48px)" : "translateX(-48px)");
        _body.Children.Add(page);

        // Runs at Loaded priority so the page is laid out at opacity 0 and shifted 48px before the
        // transitions are attached. Without the post, the target values would be set in the same
        // pass and the page would jump into place with no slide.
        Dispatcher.UIThread.Post(() =>
        {
            page.Transitions = Motion.On(OpacityProperty, RenderTransformProperty, Motion.Normal);
            page.Opacity = 1;
            page.RenderTransform = TransformOperations.Parse("translateX(0px)");
        }, DispatcherPriority.Loaded);
    }

    /// <summary>The page the card opens on: the wordmark, what the licence is waiting on, and
    /// the ways on from it.</summary>
    Control FrontPage()
    {
        var said = Explanation();

        var mark = new Image
        {
            Height = 26,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 16),
            Source = Palette.Wordmark(ActualThemeVariant),
        };
        // Hidden when the palette has no wordmark for the theme, so its 16px margin leaves no gap.
        mark.IsVisible = mark.Source != null;

        // The wordmark follows the theme.
        ActualThemeVariantChanged += (_, _) => mark.Source = Palette.Wordmark(ActualThemeVariant);

        _retryProblem = new TextBlock
        {
            Foreground = Palette.Red,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            IsVisible = false,
            Margin = new Thickness(8, 10, 8, 0),
        };

        var page = new StackPanel { Children = { mark, Prose(said, centred: true), _retryProblem } };

        if (Subscribed)
        {
            var manage = Quiet(Language.Of("Manage subscription"), primary: false);
            manage.HorizontalAlignment = HorizontalAlignment.Center;
            manage.Margin = new Thickness(0, 12, 0, 2);
            manage.Click += async (_, _) => await (Manage?.Invoke() ?? Task.CompletedTask);
            page.Children.Add(manage);
        }
        // No key link while the server is out of reach or the licence is checked out elsewhere,
        // since activating could not work. It is also left out when KeyFirst, because the primary
        // button already opens the key page.
        if (!CannotCheck && _license.HeldUntil == 0 && !KeyFirst)
        {
            var key = Quiet(AnotherKey ? Language.Of("Use a different key") : Language.Of("Have a valid license key?"), primary: false);
            key.HorizontalAlignment = HorizontalAlignment.Center;
            key.Margin = new Thickness(0, Subscribed ? 8 : 12, 0, 2);
            key.Click += (_, _) => OpenKeyPage();
            if (!AnotherKey)
            {
                page.Children.Add(key);
            }
            else
            {
                // Two buttons side by side: a different key, or buying another one.
                key.Margin = default;
                var pair = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 2) };
                pair.Children.Add(key);
                pair.Children.Add(GetKeyButton());
                page.Children.Add(pair);
            }
        }

        // The invalid wording applies only when "invalid" is the reason shown. When the headline
        // is about the server or a checkout, the general wording is used.
        page.Children.Add(Prose(
            _license.State == "invalid" && !CannotCheck && _license.HeldUntil == 0
                ? Language.Of("Recording and the replay are stopped until a license this PC can use is in place. Nothing else changes: your replays, recordings and screenshots are yours and stay on your disk.")
                : Language.Of("Recording and the replay are stopped until then. Nothing else changes: your replays, recordings and screenshots are yours and stay on your disk."),
            centred: true, dim: true, top: 10));

        return page;
    }

    /// <summary>What the primary button does, following the licence's state.</summary>
    async Task Act()
    {
        // Asking again, or adding days, shows its answer on the card.
        if (Retries)
        {
            await RetryAsync(TryAgain, Language.Of("Trying…"));
            return;
        }
        if (AddsDays)
        {
            await RetryAsync(AddDays, Language.Of("Adding…"));
            return;
        }

        // Taking the licence over here: the button stays off until the call has returned.
        if (_license.State == "elsewhere")
        {
            _primary.IsEnabled = false;
            // If UseHere is not set, the click does nothing and the button comes straight back.
            // The finally turns the button back on even when the call throws.
            try   { await (UseHere?.Invoke() ?? Task.CompletedTask); }
            finally { _primary.IsEnabled = true; }
            return;
        }

        if (KeyFirst)
        {
            OpenKeyPage();
            return;
        }

        // Subscribing opens a checkout in the browser, which may take a long while: the button
        // comes back after two seconds at the latest.
        _primary.IsEnabled = false;
        // The task is started before the wait and awaited after it. This way a fault from Buy
        // still surfaces even when it comes after the two-second mark.
        var buying = Buy?.Invoke() ?? Task.CompletedTask;
        await Task.WhenAny(buying, Task.Delay(TimeSpan.FromSeconds(2)));
        _primary.IsEnabled = true;
        await buying;
    }

    /// <summary>Asks once, shows the problem if there is one, and holds the button off for
    /// <see cref="RetryPause"/>.</summary>
    async Task RetryAsync(Func<Task<string?>>? ask, string waiting)
    {
        // With no handler set, the button's state is left alone and the click does nothing.
        if (ask == null) return;
        if (_retryProblem != null) _retryProblem.IsVisible = false;
        _trying = true;
        _primary.IsEnabled = false;
        _primary.Content = waiting;
        // If ask throws, _trying stays true and the button stays off. Show will then never reset
        // the label.
        var problem = await ask();
        _trying = false;
        _primary.Content = PrimaryLabel();
        // On success the button comes back at once. Only a reported problem holds it off for
        // RetryPause, which is five seconds, so repeated clicks cannot pile onto a server that is
        // failing.
        if (problem == null)
        {
            _primary.IsEnabled = true;
            return;
        }

        if (_retryProblem != null)
        {
            _retryProblem.Text = Sentence(problem);
            _retryProblem.IsVisible = true;
        }
        await Task.Delay(RetryPause);
        _primary.IsEnabled = true;
        // Set again after the pause because a Show during the wait may have changed the state.
        // This time _trying is already false.
        _primary.Content = PrimaryLabel();
    }

    /// <summary>The button that buys another key.</summary>
    Button GetKeyButton()
    {
        var key = Quiet(Language.Of("Buy a key"), primary: false);
        key.Click += async (_, _) => await (GetKey?.Invoke() ?? Task.CompletedTask);
        return key;
    }

    /// <summary>What the front page says under its title.</summary>
    string Explanation()
    {
        if (CannotCheck)
        {
            return CannotReach(Language.Of("GARMEZA has not been able to reach its licensing server."));
        }

        if (_license.HeldUntil > 0)
        {
            // HeldUntil is in Unix seconds. It is turned into local time only for display.
            var until = DateTimeOffset.FromUnixTimeSeconds(_license.HeldUntil).ToLocalTime().DateTime;
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, Language.Of("Another of your PCs has GARMEZA checked out to record without a connection, until {0}. Open GARMEZA on that PC while it is online and it comes back here on its own, or ask support to hand it back."), Language.Day(until, false, true, true));
        }

        return _license.State switch
        {
            "elsewhere" when _license.SamePc => Language.Of("Another Windows account on this PC is using your key right now. Take it over here to record on this account."),
            "elsewhere" => string.Format(System.Globalization.CultureInfo.CurrentCulture, Language.Of("Your key is in use on another PC right now. To use it here, press \"{0}\". To record on both at once, use a different key or buy another one."), Language.Of("Use GARMEZA here")),
            "invalid" => Sentence(_license.Problem),
            "none" => _license.Waiting switch
            {
                "refused" => Language.Of("This PC has already used its free trial. Subscribe to keep using GARMEZA. You can stop whenever you like. The checkout opens in your browser, and this PC licenses itself the moment the payment is through."),
                "missing" => Language.Of("This PC had a license, and the file holding it is gone. Try again to fetch it back from the licensing server, or enter your key."),
                "removed" => Language.Of("The key was removed from this PC. Enter a key to record here again."),
                "failed" => Language.Of("The licensing server answered, but the free trial did not start. GARMEZA tries again every five minutes on its own."),
                _ => CannotReach(Language.Of("GARMEZA needs its licensing server once, to start the free trial, and could not reach it.")),
            },
            _ when Subscribed => Language.Of("The subscription was canceled, or its last payment did not go through. A new checkout starts it again; the card and the invoices are on the subscription's own pages."),
            _ when AddsDays => Language.Of("You can add 30 more days to keep using GARMEZA, free and with nothing to pay."),
            _ => Language.Of("Subscribe to keep using GARMEZA. You can stop whenever you like. The checkout opens in your browser, and this PC licenses itself the moment the payment is through."),
        };
    }

    string CannotReach(string opening) =>
        opening + " " + (_license.ServerTrouble
                ? Language.Of("The licensing server itself is having trouble, so there is nothing to fix on this PC.")
                : _license.Online
                    ? Language.Of("This PC is online, so something on it or on its network is blocking GARMEZA: a firewall, an antivirus, a VPN or a network filter.")
                    : Language.Of("The connection may be down, or a firewall or your internet provider may be blocking it."))
            + " " + Language.Of("GARMEZA keeps trying, and recording starts the moment it gets through.");

    /// <summary>Turns the card to the key page, with a back arrow to the front page.</summary>
    void OpenKeyPage()
    {
        _onKeyPage = true;
        MarkBand();
        // The key page is built once and kept, so a half-typed key and any shown problem survive a
        // trip back to the front page. Its AnotherKey text is fixed from the first opening.
        _keyPage ??= KeyPage();
        Go(_keyPage, forward: true, animate: true);
        Retitle(Language.Of("Enter your license key"), () => CloseKeyPage());
        // Focus waits until the page is in the tree. Before it is loaded, focusing the box would
        // have no effect.
        Dispatcher.UIThread.Post(() => _key?.Focus(), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Shows the primary button on the front page and Activate on the key page.
    /// </summary>
    void MarkBand()
    {
        // Only one of the two buttons in the band shows at a time, so the band never offers both.
        _primary.IsVisible = !_onKeyPage;
        _activate.IsVisible = _onKeyPage;
    }

    void CloseKeyPage()
    {
        _onKeyPage = false;
        MarkBand();
        Go(_front!, forward: false, animate: true);
        Retitle(Headline());
    }

    Control KeyPage()
    {
        _key = new TextBox
        {
            PlaceholderText = "RPLD-XXXXX-XXXXX-XXXXX-XXXXX",
            FontSize = 15,
            MinHeight = 40,
            TextAlignment = TextAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(8, 16, 8, 0),
        };

        _problem = new TextBlock
        {
            Foreground = Palette.Red,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            IsVisible = false,
            Margin = new Thickness(8, 8, 8, 0),
        };

        // Activate is enabled only for text that is not blank after trimming. Any edit hides the
        // last problem.
        _key.TextChanged += (_, _) => { _activate.IsEnabled = (_key.Text ?? "").Trim().Length > 0; _problem.IsVisible = false; };
        // Return activates only while Activate is enabled. This keeps a blank key from being sent,
        // and stops a second send while one is in flight, because the button is off then.
        _key.KeyDown += async (_, e) => { if (e.Key == Key.Return && _activate.IsEnabled) { e.Handled = true; await ActivateAsync(); } };

        var page = new StackPanel
        {
            Children =
            {
                Prose(AnotherKey
                    ? Language.Of("Paste another key to record with it on this PC.")
                    : Language.Of("Paste the key you were sent. Buying gives this PC its license on its own, so this is for a key that came another way: from support, or for a PC that never heard the news."),
                    centred: true),
                _key,
                _problem,
            },
        };

        var findKey = Quiet(Language.Of("Find your key"), primary: false);
        findKey.Click += async (_, _) => await (FindKey?.Invoke() ?? Task.CompletedTask);

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 12, 0, 2),
        };
        if (AnotherKey) row.Children.Add(GetKeyButton());
        row.Children.Add(findKey);
        page.Children.Add(row);

        return page;
    }

    public Func<Task>? GetKey { get; set; }
    public Func<Task>? FindKey { get; set; }

    async Task ActivateAsync()
    {
        // The key page may not exist yet, or Activate may not be set. Either way nothing is sent.
        if (_key == null || _problem == null || Activate == null) return;
        var value = (_key.Text ?? "").Trim();
        if (value.Length == 0) return;

        _activate.IsEnabled = false;
        var problem = await Activate(value);
        // A null answer means the key is in place, so the card closes without PutOff being set.
        if (problem == null) { Close(); return; }

        _problem.Text = Sentence(problem);
        _problem.IsVisible = true;
        _activate.IsEnabled = true;
        _key.Focus();
        // On a problem, the key is selected so the next paste replaces it.
        _key.SelectAll();
    }

    /// <summary>A problem, put as a sentence the card can show.</summary>
    static string Sentence(string fragment) => NoticeStack.Reason(fragment);

    /// <summary>A paragraph of the card's text.</summary>
    static TextBlock Prose(string text, bool centred = false, bool dim = false, double top = 0)
    {
        var block = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = centred ? TextAlignment.Center : TextAlignment.Left,
            FontSize = 14,
            LineHeight = 22,
            Margin = new Thickness(centred ? 8 : 0, top, centred ? 8 : 0, 0),
        };
        return Palette.Prose(block, dim);
    }
}
