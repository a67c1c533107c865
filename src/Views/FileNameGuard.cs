using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Garmeza.Gui.Settings;
using static Garmeza.Gui.Settings.Language;

namespace Garmeza.Gui.Views;

/// Keeps characters that a file name can't hold out of a text box, whether
/// they are typed, pasted or set. A balloon says why, and it goes away again
/// after a few seconds.
public static partial class FileNameGuard
{
    /// <summary>
    /// Attaching the same box again replaces its guard, but the handlers the old guard added on the
    /// box stay.
    /// </summary>
    public static void Attach(TextBox box) => Guards.AddOrUpdate(box, new Guard(box));

    /// The text without the characters a file name can't hold.
    public static string Clean(string text) => string.Concat(text.Where(c => !FileKinds.Refused(c)));

    /// Whether the text holds a refused character that can be seen, which
    /// makes it worth showing the balloon.
    static bool Visible(string text) => text.Any(c => c >= ' ' && FileKinds.Refused(c));

    /// The guard of each box, held weakly, so it goes when the box does.
    static readonly ConditionalWeakTable<TextBox, Guard> Guards = [];

    /// How long the balloon stays up.
    static readonly TimeSpan Linger = TimeSpan.FromSeconds(5);

    /// The guard of one box.
    sealed class Guard
    {
        readonly TextBox _box;

        /// The box's text as last accepted, for the next change to be
        /// compared with.
        string _last;

        /// Set when cleaned input was just let through while the balloon was
        /// up, so that the change it causes doesn't take the balloon down.
        bool _keepBalloon;

        /// The balloon, made the first time it is needed.
        Flyout? _balloon;

        /// Takes the balloon down after `Linger`. It is restarted each time
        /// the balloon is shown.
        readonly DispatcherTimer _timer = new() { Interval = Linger };

        /// Whether the balloon is up.
        public bool Showing => _balloon?.IsOpen ?? false;

        public Guard(TextBox box)
        {
            _box = box;
            _last = box.Text ?? "";

            // Tunnel, so the text is cleaned before the box itself handles the input.
            box.AddHandler(InputElement.TextInputEvent, Typed, RoutingStrategies.Tunnel);

            // Pasting is done here rather than by the box, so that what is
            // pasted can be cleaned first.
            box.AddHandler(TextBox.PastingFromClipboardEvent, Pasting, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            _timer.Tick += (_, _) => Hide();

            box.TextChanged += (_, _) => Changed();

            // The balloon goes with the focus, and with the box.
            box.LostFocus += (_, _) => Hide();
            // A flyout left open on a box that left the tree would have nothing to hang from.
            box.DetachedFromVisualTree += (_, _) => Hide();
        }

        /// Strips refused characters from typed text before the box takes it.
        void Typed(object? sender, TextInputEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Text))
            {
                return;
            }

            // Cleaning only removes characters, so an equal length means nothing was refused.
            var clean = FileNameGuard.Clean(e.Text);

            if (clean.Length == e.Text.Length)
            {
                // Good input takes down a balloon from an earlier refusal.
                Hide();
                return;
            }

            // Control characters are stripped quietly, without the balloon.
            if (Visible(e.Text))
            {
                Show();
            }

            if (clean.Length == 0)
            {
                // Handled so the box inserts nothing at all.
                e.Handled = true;
                return;
            }

            // The balloon stays up through the change this causes.
            _keepBalloon = Showing;
            e.Text = clean;
        }

        /// Pastes the clipboard's text, cleaned, in place of the box's own paste.
        async void Pasting(object? sender, RoutedEventArgs e)
        {
            // Without a clipboard or when read-only, the box's own paste goes ahead unchanged.
            if (_box.IsReadOnly || TopLevel.GetTopLevel(_box)?.Clipboard is not { } clipboard)
            {
                return;
            }

            // The box doesn't paste it itself.
            e.Handled = true;

            string? text;

            try
            {
                // A failed clipboard read drops the paste silently.
                text = await clipboard.TryGetTextAsync();
            }
            catch (Exception) { return; }

            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            var clean = FileNameGuard.Clean(text);

            if (clean.Length != text.Length && Visible(text))
            {
                Show();
            }

            if (clean.Length == 0)
            {
                return;
            }

            // The balloon stays up through the change this causes.
            _keepBalloon = clean.Length != text.Length && Showing;
            // Replaces the selection, or inserts at the caret when none, as a normal paste would.
            _box.SelectedText = clean;
        }

        /// Catches whatever reaches the text in other ways. It compares the
        /// text with what was last accepted and cleans only what changed.
        void Changed()
        {
            var text = _box.Text ?? "";

            // Also catches the echo of the guard's own Text assignments below, since `_last` is
            // set first.
            if (text == _last)
            {
                return;
            }

            // Only the changed run is cleaned: the start and end that are the
            // same as before are kept as they were.
            var start = 0;
            // Limits both scans so the kept start and end never overlap. With "ab" before and
            // "aXb" now, start is 1, endKept 1 and the changed run is "X".
            var limit = Math.Min(text.Length, _last.Length);

            while (start < limit && text[start] == _last[start])
            {
                start++;
            }

            var endKept = 0;

            // Counts only within what the prefix scan left, so repeated characters can't be
            // counted twice.
            while (endKept < limit - start && text[text.Length - 1 - endKept] == _last[_last.Length - 1 - endKept])
            {
                endKept++;
            }

            var changed = text[start .. (text.Length - endKept)];
            var clean = FileNameGuard.Clean(changed);

            if (clean.Length == changed.Length)
            {
                _last = text;

                if (_keepBalloon)
                {
                    _keepBalloon = false;
                }
                else
                {
                    Hide();
                }

                return;
            }

            if (Visible(changed))
            {
                Show();
            }

            if (clean.Length == 0)
            {
                // Nothing is left, so the old text comes back, with what was
                // replaced selected.
                var length = _last.Length - start - endKept;
                // `_last` is unchanged, so the Changed raised by this assignment returns at once.
                _box.Text = _last;

                _box.SelectionStart = start;
                _box.SelectionEnd = start + length;
            }
            else
            {
                // The cleaned run takes the place of the changed one, with
                // the caret after it.
                var chat = text[.. start] + clean + text[^endKept..];
                // Set before assigning Text so the nested Changed sees no difference.
                _last = chat;

                _box.Text = chat;

                // Start plus the cleaned run's length: with start 3 and "a:b" cleaned to "ab", the
                // caret lands at 5.
                var caret = _box.CaretIndex = start + clean.Length;
                _box.SelectionStart = _box.SelectionEnd = caret;
            }
        }

        /// Shows the balloon, or keeps it up for longer if it is already showing.
        void Show()
        {
            _balloon ??= new()
            {
                Content = new TextBlock
                {
                    Text = Of("A file name cannot contain any of \\ / : * ? \" < > |"),
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 280,
                },

                Placement = PlacementMode.BottomEdgeAlignedLeft,
                ShowMode = FlyoutShowMode.Transient,
            };

            if (!_balloon.IsOpen)
            {
                _balloon.ShowAt(_box);
            }

            // Stopping first restarts the full `Linger`.
            _timer.Stop();
            _timer.Start();
        }

        void Hide()
        {
            _timer.Stop();
            // A kept balloon never outlives an explicit hide.
            _keepBalloon = false;

            if (_balloon?.IsOpen ?? false)
            {
                _balloon.Hide();
            }
        }
    }
}
