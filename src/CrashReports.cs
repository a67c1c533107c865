using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace Garmeza.Gui;

/// <summary>
/// Writes a report when the program takes an exception with it, and for one it caught and still
/// counts as the trouble: whatever reaches the dispatcher, whatever is thrown on a thread of its
/// own. Exceptions of tasks that nothing waited for are told to the dialog, not written.
///
/// An access violation in native code is one this program never sees - no report is written
/// for it here.
/// </summary>
public static partial class CrashReports
{
    /// <summary>One report per exception, whatever reaches it a second time.</summary>
    /// <remarks>
    /// Only the last exception written is kept, and compared by reference.
    /// </remarks>
    private static Exception? _written;

    /// <summary>The dialog, if one is standing - gives the trouble's summary a place to go.</summary>
    /// <remarks>
    /// Null until a dialog is set: a line told before then is dropped.
    /// </remarks>
    public static Func<string, Task>? Trouble { get; set; }

    /// <summary>
    /// The per-user local folder joined with "Crashes"; both report writers put their files here
    /// and nowhere else.
    /// </summary>
    public static string Folder { get; } = Path.Combine(KnownFolders.Local, "Crashes");

    /// <summary>Hooks the exceptions that escape a thread, and the task exceptions nothing observed.</summary>
    public static void Install()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Write(e.ExceptionObject as Exception);

        TaskScheduler.UnobservedTaskException += (_, e) =>
            Unobserved(e.Exception);
    }

    /// <summary>Hooks the exceptions that reach the UI thread's dispatcher unhandled.</summary>
    public static void WatchDispatcher()
    {
        Dispatcher.UIThread.UnhandledException += (_, e) =>
            Write(e.Exception);
    }

    /// <summary>An exception the program caught by itself, and still says was the trouble - an update that did not start.</summary>
    /// <remarks>
    /// Written like a crash report, with kind=error.
    /// </remarks>
    public static void WriteError(Exception exception) => Write(exception, kind: "error");

    /// <summary>
    /// Every path to a report ends here, under one lock, so two threads going down at once write
    /// one file each in turn and never a half of each.
    /// </summary>
    private static void Write(Exception? exception, string kind = "crash")
    {
        if (exception is null)
            return;

        lock (Gate)
        {
            // The same exception, reaching the window a second time, is not a second report -
            // and a different one keeps a report on each of them.
            if (ReferenceEquals(exception, _written))
                return;

            // Set before the file is written, so a failure while writing still counts this
            // exception as done and it is not tried again.
            _written = exception;

            try
            {
                var when = DateTime.Now;

                // The exception that is said of the report is the one that is acted on: the one
                // the window caught is a wrapper around the one that was thrown.
                var caught = exception.GetBaseException();

                var report = new StringBuilder();
                report.Append("GARMEZA ").Append(kind).Append(" report\n");
                report.Append("version=").Append(AppVersion.Current).Append('\n');
                report.Append("part=window\n");
                report.Append("kind=").Append(kind).Append('\n');
                report.Append("when=").Append(when.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Append('\n');
                // The value a .NET exception carries as a native exception code, so these reports
                // line up with the native ones of the other parts.
                report.Append("code=0xE0434352\n");
                report.Append("what=.NET exception\n");
                report.Append("exception=").Append(caught.GetType().FullName).Append('\n');
                report.Append("methods=").Append(TopMethods(caught)).Append('\n');
                report.Append("thread=").Append(Environment.CurrentManagedThreadId.ToString(
                    CultureInfo.InvariantCulture)).Append('\n');
                report.Append("uptime=").Append(((long)Stopwatch.GetElapsedTime(Started).TotalSeconds)
                    .ToString(CultureInfo.InvariantCulture)).Append('\n');
                report.Append('\n');
                // The full chain as text, source folders cut to file names; the frames after it
                // carry what resolves to lines.
                report.Append(StripPaths(exception.ToString())).Append('\n');
                report.Append(Frames(exception));

                Directory.CreateDirectory(Folder);

                // One file a second: a second report in the same second of the same version
                // overwrites the first.
                var file = "GARMEZA GUI " + AppVersion.Current + " " +
                           when.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture) + ".txt";

                // Built in memory and put down once, in one stream: the program is going down
                // with this exception, and whoever sends the report should find a finished file.
                File.WriteAllText(Path.Combine(Folder, file), report.ToString().Replace("\r\n", "\n"));
            }
            catch (Exception)
            {
                // It is already going down. One more exception over the report is not the one
                // that mattered.
            }
        }
    }

    /// <summary>Tells a line to the dialog that is standing, cut to at most <paramref name="most"/>
    /// characters.</summary>
    public static void Say(string line, int most = 300)
    {
        // Read once, so a dialog cleared between the check and the call is not called as null.
        var trouble = Trouble;
        if (trouble is not null && line.Length > 0)
            SayAsync(trouble, line.Length > most ? line[..most] : line);
    }

    /// <summary>
    /// The places a task's exception that nothing waited for was told from - once per place, and
    /// no more than twenty places. Such an exception is raised where the task is finalized, which
    /// is not the place that called it.
    /// </summary>
    private static readonly HashSet<string> TroublesSaid = new();

    private static void Unobserved(AggregateException exception)
    {
        // AggregateException.ToString is a report in itself, and may be far too many pages to be
        // one: what is reported is what happened, and where.
        foreach (var inner in exception.Flatten().InnerExceptions)
        {
            var place = "a task's exception went unobserved: " + inner.GetType().FullName +
                        " in " + TopMethods(inner);
            lock (Gate)
            {
                // At most twenty places are told, each of them once.
                if (TroublesSaid.Count >= 20 || !TroublesSaid.Add(place))
                    continue;
            }

            // Only the first line of the message, cut to 160 characters, goes with the place.
            var said = inner.Message.Split('\n')[0].Trim();
            if (said.Length > 160)
                said = said[..160];

            var trouble = Trouble;
            if (trouble is not null)
                SayAsync(trouble, $"{place}: {said}");
        }
    }

    private static async Task SayAsync(Func<string, Task> trouble, string line)
    {
        try
        {
            // Not awaited by its callers: the dialog's own failure is kept here instead of
            // becoming one more unobserved task.
            await trouble(line).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // the report does not depend on the dialog, on whatever slip came second
        }
    }

    /// <summary>When the class was first used - the start of a report's uptime.</summary>
    private static readonly long Started = Stopwatch.GetTimestamp();

    /// <summary>Guards the last exception written and the places already told.</summary>
    private static readonly object Gate = new();

    /// <summary>The first three methods of the exception's stack, joined innermost first, or
    /// "(no stack)".</summary>
    internal static string TopMethods(Exception exception)
    {
        // Relies on the "at " prefix of .NET stack lines; a stack with none gives "(no stack)".
        var names = (exception.StackTrace ?? "").Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.StartsWith("at ", StringComparison.Ordinal))
            .Select(line => line[3..])
            // The method, without its parameters.
            .Select(line => line.IndexOf('(') is var call and > 0 ? line[..call] : line)
            .Take(3)
            .ToList();

        return names.Count > 0 ? string.Join(" < ", names) : "(no stack)";
    }

    /// <summary>The frames of each exception in the chain, one a line: metadata token, IL offset,
    /// module, type and method - what tools/crash-lines.cs resolves into file and line against the
    /// exact build's symbols.</summary>
    [UnconditionalSuppressMessage("Trimming", "IL2026",
        Justification = "A name in a crash report: a method whose metadata was trimmed is written as " +
                        "its token alone.")]
    public static string Frames(Exception exception)
    {
        var frames = new StringBuilder();
        var blocks = 0;

        for (var e = exception; e is not null; e = e.InnerException)
        {
            // A StackTrace is a report in itself, and the callers are what is wanted: the ones
            // that resolve into the program's own code.
            StackFrame[] stack;
            // A frame set that cannot be built skips this exception but keeps walking its inner
            // ones.
            try { stack = new StackTrace(e).GetFrames(); }
            catch (Exception) { continue; }
            if (stack.Length == 0)
                continue;

            // The first block carries the heading; every later block, one per inner exception with
            // frames, is marked "inner:".
            frames.Append(blocks++ == 0 ? "\nframes (tools/crash-lines.cs):\n" : "inner:\n");
            foreach (var frame in stack)
            {
                var method = frame.GetMethod();
                var offset = frame.GetILOffset();
                // Frames with no method or no IL offset, such as native ones, have nothing to
                // resolve and are left out.
                if (method is null || offset == -1)
                    continue;

                // Token as 8 hex digits and offset as 4, e.g. "0x06000123+IL_001a", the form the
                // resolving tool reads.
                frames.Append("  0x").Append(method.MetadataToken.ToString("x8", CultureInfo.InvariantCulture))
                    .Append("+IL_").Append(offset.ToString("x4", CultureInfo.InvariantCulture))
                    .Append(' ').Append(method.Module.Name)
                    .Append(' ').Append(method.DeclaringType?.FullName).Append('.').Append(method.Name)
                    .Append('\n');
            }
        }

        return frames.ToString();
    }

    /// <summary>Source paths in a stack trace cut to their file names - the build machine's
    /// folders are nothing a report needs.</summary>
    internal static string StripPaths(string text) => SourcePath().Replace(text, match =>
        " in " + Path.GetFileName(match.Groups["path"].Value) + ":line " + match.Groups["line"].Value);

    /// <summary>
    /// Lazy up to ":line", so a path holding spaces is still taken whole.
    /// </summary>
    [GeneratedRegex(@" in (?<path>[^\r\n]+?):line (?<line>\d+)")]
    private static partial Regex SourcePath();

    /// <summary>For testing: when GARMEZA_TEST_WINDOW_CRASH is set to kind[:delay[:held]], takes
    /// a crash of that kind after delay seconds (5 by default); a hang holds the UI thread for
    /// held seconds (45 by default).</summary>
    public static void ArmTest()
    {
        var spec = Environment.GetEnvironmentVariable("GARMEZA_TEST_WINDOW_CRASH");
        if (string.IsNullOrEmpty(spec))
        {
            return;
        }

        var colon = spec.Split(':');
        var kind = colon[0];
        // A part missing or not a number falls back: "hang" waits 5 seconds and holds 45, "hang:2"
        // holds 45 after 2.
        var delay = colon.Length > 1 && int.TryParse(colon[1], out var d) ? d : 5;
        var held = colon.Length > 2 && int.TryParse(colon[2], out var s) ? s : 45;

        _ = Task.Run(async () =>
        {
            // After the window is up.
            await Task.Delay(TimeSpan.FromSeconds(delay));

            switch (kind)
            {
                case "throw":
                    // The dispatcher, exactly: an exception thrown on the UI thread reaches the
                    // window, not the task that was running when it did.
                    Dispatcher.UIThread.Post(() => throw new InvalidOperationException("GARMEZA_TEST_WINDOW_CRASH throw"));
                    break;

                case "throw-thread":
                    // The same exception, on a thread of its own: it reaches the AppDomain's
                    // UnhandledException.
                    new Thread(() => throw new InvalidOperationException("GARMEZA_TEST_WINDOW_CRASH throw-thread"))
                        .Start();
                    break;

                case "unobserved":
                    // Two tasks that throw, and that nothing waits for.
                    for (var i = 0; i < 2; i++)
                    {
                        // Each task captures the loop variable, so the number in its message is
                        // whatever i holds when it runs.
                        _ = Task.Run(() => throw new TimeoutException("GARMEZA_TEST_WINDOW_CRASH unobserved " + i));
                    }

                    // their exceptions are raised when the tasks are finalized
                    await Task.Delay(500);
                    // Collect, run the finalizers that raise the exceptions, and collect again for
                    // what they released.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    break;

                case "hang":
                    // the UI thread is held for the given seconds
                    Dispatcher.UIThread.Post(() => Thread.Sleep(TimeSpan.FromSeconds(held)));
                    break;

                case "failfast":
                    // Environment.FailFast does not raise UnhandledException: no report is
                    // written for it here
                    Environment.FailFast("GARMEZA_TEST_WINDOW_CRASH failfast");
                    break;

                case "av":
                    // A true access violation - not an exception .NET can see, so no report is
                    // written for it here.
                    ZeroMemory(16, 4);
                    break;
            }
        });
    }

    // kernel32's RtlZeroMemory: the av seam above writes through it to an address nothing owns.
    [LibraryImport("kernel32.dll", EntryPoint = "RtlZeroMemory")]
    [SupportedOSPlatform("windows")]
    private static partial void ZeroMemory(nint destination, nint length);
}
