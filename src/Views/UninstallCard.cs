/*
 * Drives a confirmation card for uninstalling and exchanges text lines with a separate uninstaller
 * process. The constructor shows Ask. Uninstall sends "remove" or "remove settings" through Answer
 * and moves to Removing, while Keep sends "keep" and closes. Listen wires Answer to an output
 * writer and starts a background thread that reads lines, turns them into news with Parse and
 * posts them to Hear on the UI thread. Hear moves Removing to Done or Failed, or closes the card
 * when the other side goes away. ExitCode then reports the outcome from the step left showing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

/// The uninstall confirmation card. It asks, tells the uninstaller the answer, shows the outcome it reports back
/// and ends with an exit code.
public sealed class UninstallCard : ModalCard
{
    /// <summary>
    /// Ask leads to Removing, then Done or Failed; only Go changes Showing.
    /// </summary>
    public enum Step { Ask, Removing, Done, Failed }

    private readonly string _recordings;
    private readonly bool _hasSettings;
    private readonly bool _subscribed;

    private readonly Button _keep;
    private readonly Button _uninstall;
    private readonly Button _open;
    private readonly Button _close;
    private Control? _askPage;

    private readonly Grid _body = new();

    private bool _deleteSettings;
    private string _failure = "";
    /// <summary>
    /// Set by whichever of Keep or Remove runs first, so only one answer is ever sent, even on a
    /// double click.
    /// </summary>
    private bool _answered;
    /// <summary>
    /// Set by the Closed handler, after which Cancel does nothing.
    /// </summary>
    private bool _over;
    /// <summary>
    /// When set, it overrides the step-based exit code; Remove sets it to 0 when no Answer is
    /// wired.
    /// </summary>
    private int? _code;

    public Action<string>? Answer { get; set; }
    public Step Showing { get; private set; }

    /// <summary>
    /// For example, closing from Ask gives 2, closing during Removing after the other side leaves
    /// gives 1, and Done gives 0.
    /// </summary>
    public int ExitCode => _code ?? Showing switch
    {
        Step.Done => 0,
        Step.Removing or Step.Failed => 1,
        _ => 2,
    };

    /// <param name="subscribed">The license being uninstalled renews, so the card says that uninstalling does not
    /// cancel it and offers the link to do so.</param>
    public UninstallCard(string recordings, bool hasSettings, bool subscribed = false)
    {
        _recordings = recordings;
        _hasSettings = hasSettings;
        _subscribed = subscribed;
        Width = 500;

        Closed += () => _over = true;

        _keep = Quiet(Language.Of("Keep GARMEZA"), dismisses: true);
        _keep.Click += (_, _) => Keep();

        _uninstall = Primary(Language.Of("Uninstall"), dismisses: false);
        _uninstall.Click += (_, _) => Remove();

        _open = Quiet(Language.Of("Open recordings folder"), dismisses: false);
        _open.Click += (_, _) => Chrome.ShowInExplorer(_recordings);

        _close = Primary(Language.Of("Close"), dismisses: true);
        // Go reassigns IsCancel on every step, so this only covers the moment before the first Go.
        _close.IsCancel = true;
        _close.Click += (_, _) => Close();

        Build(Language.Of("Uninstall GARMEZA from this PC?"), _body, _keep, null, _keep, _close, _uninstall, _open);
        // Not animated, so the first page appears in place.
        Go(Step.Ask, animate: false);
    }

    /// <summary>
    /// Applies news from the uninstaller; Listen posts each parsed line here on the UI thread.
    /// </summary>
    public void Hear(UninstallNews news, string text = "")
    {
        switch (news)
        {
            // Done and Failed count only while removing, so a late or repeated report after an
            // outcome is shown is ignored.
            case UninstallNews.Done when Showing == Step.Removing:
                Go(Step.Done);
                break;
            case UninstallNews.Failed when Showing == Step.Removing:
                _failure = Failure(text);
                Go(Step.Failed);
                break;
            // Once Done or Failed is showing, the reader's final Gone is ignored and the outcome
            // stays on screen.
            case UninstallNews.Gone when Showing is Step.Ask or Step.Removing:
                Close();
                break;
        }
    }

    /// Removing cannot be canceled.
    public override void Cancel()
    {
        if (_over) return;
        // While removing, only Hear can end the card.
        if (Showing == Step.Removing) return;
        // From Ask, cancelling answers "keep"; from Done or Failed it just closes.
        if (Showing == Step.Ask) Keep(); else Close();
    }

    private void Keep()
    {
        if (_answered) return;
        _answered = true;
        Say("keep");
        Close();
    }

    private void Remove()
    {
        if (_answered) return;
        _answered = true;
        // With no listener there is nobody to answer, so the card closes with exit code 0 instead
        // of entering Removing.
        if (Answer is null) { _code = 0; Close(); return; }
        // Passing -1 to the Win32 AllowSetForegroundWindow lets any process bring its window to
        // the foreground.
        AllowSetForegroundWindow(-1);
        // The switch on the ask page decides which answer is sent.
        Say(_deleteSettings ? "remove settings" : "remove");
        Go(Step.Removing);
    }

    private void Say(string line)
    {
        // An exception from the listener is swallowed so that it does not escape the click
        // handler.
        try { Answer?.Invoke(line); }
        catch (Exception) { }
    }

    private void Go(Step step, bool animate = true)
    {
        Showing = step;
        // Removing cannot be dismissed; every other step can.
        Dismissable = step != Step.Removing;
        // Keep is the cancel button only while asking, and Close becomes both default and cancel
        // on the outcome pages.
        _keep.IsVisible = _keep.IsCancel = step == Step.Ask;
        _uninstall.IsVisible = step == Step.Ask;
        _open.IsVisible = step == Step.Done;
        _close.IsVisible = _close.IsDefault = _close.IsCancel = step is Step.Done or Step.Failed;
        Retitle(step switch
        {
            Step.Removing => Language.Of("Uninstalling GARMEZA…"),
            Step.Done => Language.Of("GARMEZA is uninstalled"),
            Step.Failed => Language.Of("GARMEZA could not be uninstalled"),
            _ => Language.Of("Uninstall GARMEZA from this PC?"),
        });

        // Removing shows a loader, and Failed shows the reported text or a generic line when none
        // came.
        Control page = step switch
        {
            Step.Removing => new Loader(80) { HorizontalAlignment = HorizontalAlignment.Center },
            Step.Done => DonePage(),
            Step.Failed => Prose(_failure.Length > 0 ? _failure : Language.Of("Something went wrong")),
            _ => _askPage ??= AskPage(),
        };
        Slide(page, animate);

        // The focus follows the page; Removing focuses the card itself.
        Control focus = step switch { Step.Ask => _keep, Step.Removing => this, _ => _close };
        // Posted at Loaded priority so the new page is in the tree before focus moves.
        Dispatcher.UIThread.Post(() => focus.Focus(), DispatcherPriority.Loaded);
    }

    private void Slide(Control page, bool animate)
    {
        _body.Children.Clear();
        // Clearing transitions first stops the reset values below from animating, which matters
        // for the reused ask page.
        page.Transitions = null;
        if (!animate || !Motion.Enabled)
        {
            page.Opacity = 1;
            page.RenderTransform = TransformOperations.Parse("translateX(0px)");
            _body.Children.Add(page);
            return;
        }

        // Insert while invisible and offset, then start the transitions and change the target.
        page.Opacity = 0;
        page.RenderTransform = TransformOperations.Parse("translateX(48px)");
        _body.Children.Add(page);
        // Posting lets the transparent, offset state render first, so the transition then runs
        // from 48px to the resting place.
        Dispatcher.UIThread.Post(() =>
        {
            page.Transitions = Motion.On(OpacityProperty, RenderTransformProperty, Motion.Normal);
            page.Opacity = 1;
            page.RenderTransform = TransformOperations.Parse("translateX(0px)");
        }, DispatcherPriority.Loaded);
    }

    private Control AskPage()
    {
        var mark = new Image { Height = 26, HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 0, 0, 21), Source = Palette.Wordmark(ActualThemeVariant) };
        // Hidden when no wordmark exists for the theme in use at build time.
        mark.IsVisible = mark.Source is not null;
        // Keeps the wordmark in step with theme changes; the handler is added once because the
        // page is cached.
        ActualThemeVariantChanged += (_, _) => mark.Source = Palette.Wordmark(ActualThemeVariant);
        // The switch writes _deleteSettings, which Remove reads to choose its answer.
        var delete = SettingRow.BoxedSwitch(Language.Of("Also delete my settings"), Language.Of("Hotkeys, games and capture settings. Your license stays."), false, on => _deleteSettings = on);
        delete.Margin = new(0, 16, 0, 0);
        // With no settings to delete, the switch stays visible but cannot be turned on.
        if (!_hasSettings)
        {
            // Disabled rather than hidden.
            delete.IsEnabled = false;
            delete.Opacity = 0.45;
        }

        var page = new StackPanel
        {
            Children = { mark, Prose(Language.Of("Your replays, recordings and screenshots stay where they are.")), delete },
        };
        if (_subscribed)
        {
            // Inserted after the wordmark, so the notice and cancel row come before the replays
            // text.
            page.Children.Insert(1, Prose(Language.Of("Uninstalling doesn't cancel your subscription. You can cancel it on the GARMEZA website, now or any time later.")));
            page.Children.Insert(2, CancelRow());
        }
        return page;
    }

    private Control CancelRow()
    {
        var row = new StackPanel { Margin = new(0, 10, 0, 14) };
        var cancel = Quiet(Language.Of("Cancel subscription"), dismisses: false);
        cancel.HorizontalAlignment = HorizontalAlignment.Center;
        cancel.Click += (_, _) =>
        {
            // A successful open needs nothing more; only a failure replaces the button.
            if (ExternalLink.Open(CancelUrl) == LinkOpened.Opened) return;
            // The browser could not be opened, so show the address instead of leaving a dead button.
            row.Children.Clear();
            row.Children.Add(Prose(Language.Of("Your browser could not be opened. Copy this address into it.")));
            row.Children.Add(new SelectableTextBlock { Text = CancelUrl, FontSize = 14, HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 6, 0, 0) });
        };
        row.Children.Add(cancel);
        return row;
    }

    private static Control DonePage()
    {
        // The tick is the only content, and the title carries the words.
        var tick = Icons.Heading("\uE460", 40, Palette.Accent);
        tick.Margin += new Thickness(0, 0, 0, 21);
        return new StackPanel { Children = { tick } };
    }

    private static TextBlock Prose(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        TextAlignment = TextAlignment.Center,
        FontSize = 14,
        LineHeight = 22,
        Opacity = 0.9,
        Margin = new(8, 0, 8, 0),
    };

    /// Known failures are translated; anything else is shown as it was said.
    private static string Failure(string said) => said switch
    {
        "GARMEZA did not finish closing. Wait a moment, then try again." => Language.Of("GARMEZA did not finish closing. Wait a moment, then try again."),
        "Some of GARMEZA's files are still in use. Close GARMEZA, then uninstall again." => Language.Of("Some of GARMEZA's files are still in use. Close GARMEZA, then uninstall again."),
        "GARMEZA is running as administrator. Exit it from the tray, then uninstall again." => Language.Of("GARMEZA is running as administrator. Exit it from the tray, then uninstall again."),
        _ => said,
    };

    /// A line from the uninstaller: <c>done</c>, <c>failed</c> or <c>failed [words]</c>. No line at all means the
    /// other side is gone; anything else says nothing.
    public static (UninstallNews News, string Text) Parse(string? line)
    {
        // Null stands for end of input.
        if (line is null) return (UninstallNews.Gone, "");
        // For example, " failed  files busy " trims to "failed  files busy" and yields Failed with
        // "files busy". A leading byte order mark is dropped as well.
        var said = line.Trim().TrimStart('\uFEFF');
        if (said == "done") return (UninstallNews.Done, "");
        if (said == "failed") return (UninstallNews.Failed, "");
        if (said.StartsWith("failed ", StringComparison.Ordinal)) return (UninstallNews.Failed, said["failed ".Length..].Trim());
        return (UninstallNews.Nothing, "");
    }

    /// Wires a card to standard input and output. False when standard input is neither a file nor a pipe.
    public static bool Attach(UninstallCard card)
    {
        // A console handle is neither, so a card run by hand is not attached.
        var piped = GetFileType(GetStdHandle(StdInputHandle)) is FileTypeDisk or FileTypePipe;
        if (piped is false) return false;
        // UTF-8 without a byte order mark in both directions, and output flushes after each line,
        // which ends in a bare newline.
        var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        Listen(card, input, output);
        return true;
    }

    /// Separate from Attach so that any reader and writer can be used.
    public static Thread Listen(UninstallCard card, TextReader input, TextWriter output)
    {
        // A write failure means the other side left, and the answer is dropped.
        card.Answer = line =>
        {
            try
            {
                output.WriteLine(line);
                output.Flush();
            }
            // The other side left.
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        };
        var reader = new Thread(() =>
        {
            try
            {
                while (input.ReadLine() is { } line)
                {
                    var (news, text) = Parse(line);
                    // Unknown lines are dropped on the reader thread, and the rest go to Hear on
                    // the UI thread.
                    if (news is not UninstallNews.Nothing)
                        Dispatcher.UIThread.Post(() => card.Hear(news, text));
                }
            }
            // The other side went away.
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            // Reached after end of input or a caught read error, so either way the card hears
            // Gone; Hear ignores it once an outcome is showing.
            Dispatcher.UIThread.Post(() => card.Hear(UninstallNews.Gone));
        })
        {
            // Background, so a reader blocked on input does not keep the process alive.
            IsBackground = true,
            Name = "Uninstaller line",
        };
        reader.Start();
        return reader;
    }

    public static string SettingsFolder => KnownFolders.Settings;
    public static string LicensePath => Path.Combine(SettingsFolder, "license.json");

    /// Whether the license at the path is a paid, renewing one that has not expired. A license that cannot be read
    /// counts as not renewing.
    public static bool SubscriptionRuns(string path)
    {
        try
        {
            // The license is a JSON object whose payload string is base64 of a second JSON object
            // that holds the fields.
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            if (!document.RootElement.TryGetProperty("payload", out var payload) || payload.ValueKind is not JsonValueKind.String)
                return false;
            using var fields = JsonDocument.Parse(Convert.FromBase64String(payload.GetString()!));
            // Missing or non-string fields read as empty, which fails every comparison below.
            string Field(string name) => fields.RootElement.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.String ? value.GetString() ?? "" : "";
            // An expiry that is missing or cannot be parsed counts as not expired; a parsed one,
            // read as UTC when it carries no offset, must be later than now.
            return Field("product") == "GARMEZA"
                && Field("kind") == "paid"
                && Field("renews") == "1"
                && (!DateTimeOffset.TryParse(Field("expires"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var end) || end > DateTimeOffset.UtcNow);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or FormatException or ArgumentException or InvalidOperationException) { return false; }
    }
    public static string ConfigPath => Path.Combine(SettingsFolder, "config.ini");

    private const string CancelUrl = "https://vendor.example/cancel";

    /// Reads the file, trying up to three times while it reads empty. Any error gives an empty string.
    public static string ReadSettings(string path)
    {
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // Any open or read error ends at once with an empty string, without retrying.
            try
            {
                // Sharing read, write and delete lets the file be read while another process has
                // it open for writing or is removing it.
                using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(file, new UTF8Encoding(false));
                var text = reader.ReadToEnd();
                // An empty read is retried: at most three reads, with a 50 ms pause after each
                // empty one, so about 150 ms at most.
                if (text.Length > 0) return text;
            }
            catch (Exception) { return ""; }
            Thread.Sleep(50);
        }
        return "";
    }

    /// <summary>
    /// Win32 values for GetStdHandle's standard-input selector and for the disk and pipe kinds that
    /// GetFileType reports.
    /// </summary>
    const int StdInputHandle = -10;
    const uint FileTypeDisk = 1;
    const uint FileTypePipe = 3;

    /// <summary>
    /// Windows-only imports used by Attach and Remove.
    /// </summary>
    [DllImport("kernel32.dll")][SupportedOSPlatform("windows")] static extern nint GetStdHandle(int which);
    [DllImport("kernel32.dll")][SupportedOSPlatform("windows")] static extern uint GetFileType(nint handle);

    [DllImport("user32.dll")][SupportedOSPlatform("windows")]
    static extern bool AllowSetForegroundWindow(int process);
}
