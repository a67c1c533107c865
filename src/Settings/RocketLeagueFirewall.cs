#pragma warning disable RCS1090
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace Garmeza.Gui.Settings;

// A Windows Firewall rule that stops other devices from reaching Rocket League's
// stats port. Adding, changing or removing it takes an administrator; reading it
// does not.
public static partial class RocketLeagueFirewall
{
    public sealed record Reading(bool Known, bool Present, string Ports, bool Working, bool FirewallOn, bool PolicyOverrides)
    {
        /// <summary>
        /// The rule's ports must equal the port exactly as text. A rule listing several ports or a
        /// range does not cover it, even if the port is among them.
        /// </summary>
        public bool Covers(int port) => Present
            && Working
            && Ports == port.ToString(CultureInfo.InvariantCulture);
    }

    public enum Outcome { Done, Canceled, Failed }

    // A read that could not settle, or that ran off Windows.
    public static Reading Unknown { get; } = new Reading(false, false, "", false, true, false);

    private static int _changes;

    public static event Action? Changed;

    // The last reading taken, which is all a screen may look at. It never waits,
    // so paint stays cheap; ReadAsync and ChangeAsync are what refresh it. Only
    // ever written on the UI thread.
    public static Reading Last { get; private set; } = Unknown;

    public static bool Changing { get; private set; }
    public static bool Heading { get; private set; }

    // True only once the change has outlived the grace period below. Before that
    // nothing is shown.
    public static bool Waiting { get; private set; }

    // The end of the last change, so a screen can say it worked until the next one
    // begins.
    public static Outcome? LastOutcome { get; private set; }

    // Short enough that the confirmation is still on screen when the prompt
    // returns, long enough that nobody sees it flicker.
    public static TimeSpan WaitingAfter { get; } = TimeSpan.FromSeconds(1);

    public static Func<Reading>? ReadForTest { get; }
    public static Func<string, Task<Outcome>>? RunForTest { get; }

    public static async Task<Reading> ReadAsync()
    {
        // The read runs on the thread pool, but Last is only assigned on the UI thread.
        var reading = await Task.Run(ReadNow).ConfigureAwait(false);
        await Dispatcher.UIThread.InvokeAsync(() => Take(reading));

        return reading;
    }

    // Reads on the calling thread; a read that fails is Unknown.
    public static Reading ReadNow()
    {
        var test = ReadForTest;

        if (test != null)
            return test();

        try
        {
            return ReadFromWindows();
        }
        catch (Exception)
        {
            return Unknown;
        }
    }

    public static Task<Outcome> TurnOnAsync(int port, IntPtr owner)
    {
        // When a rule is already present it is set instead of added, which keeps one rule under
        // the name. The choice rests on Last, not on a fresh read.
        string arguments = Last.Present ? SetArguments(port) : AddArguments(port);

        return ChangeAsync(arguments, true, owner);
    }

    public static Task<Outcome> TurnOffAsync(IntPtr owner)
    {
        return ChangeAsync($"advfirewall firewall delete rule name=\"{Rule}\"", false, owner);
    }

    public static async Task<Outcome?> RemoveIfThereAsync(IntPtr owner)
    {
        var reading = await ReadAsync();

        // Null means there was no rule, so no prompt was shown.
        return reading.Present ? await TurnOffAsync(owner) : null;
    }

    // Makes sure an existing rule covers the port. Does nothing when there is no
    // rule or when it already does.
    public static async Task<Outcome?> FollowPortAsync(int port, IntPtr owner)
    {
        var reading = await ReadAsync();

        // A rule that is disabled, not blocking or not inbound counts as not covering the port, so
        // it is set again. The result is null when no change was attempted.
        return reading.Present && !reading.Covers(port) ? await TurnOnAsync(port, owner) : null;
    }

    public static void ForgetOutcome()
    {
        // After this, a screen no longer shows the previous result.
        LastOutcome = null;
    }

    private static async Task<Outcome> ChangeAsync(string arguments, bool heading, IntPtr owner)
    {
        // Only one change runs at a time. A second call made while one is running returns Failed
        // and leaves every flag as it was.
        if (Changing)
            return Outcome.Failed;

        Changing = true;
        Heading = heading;
        Waiting = false;

        // Each change gets a new number, so its grace timer can tell whether it still belongs to
        // the change in progress.
        int change = ++_changes;

        Changed?.Invoke();

        // The timer runs off the UI thread and posts back. The counter check stops a late timer
        // from an earlier change marking a newer one as waiting. For example, change 1 ends at 0.4
        // s and change 2 starts at 0.8 s. When change 1's timer fires at 1 s it sees change 1
        // against _changes 2 and does nothing.
        _ = Task.Delay(WaitingAfter).ContinueWith(_ => Dispatcher.UIThread.Post(() =>
        {
            if (Changing && change == _changes)
            {
                Waiting = true;

                Changed?.Invoke();
            }
        }), TaskScheduler.Default);

        Outcome outcome;

        try
        {
            var test = RunForTest;

            outcome = test != null
                ? await test(arguments)
                : await RunElevatedAsync(arguments, owner);
        }
        catch (Exception)
        {
            outcome = Outcome.Failed;
        }

        // The outcome is stored before the re-read, so the Changed raised by Take already sees it.
        LastOutcome = outcome;

        // The re-read comes before Changing is cleared. That way a screen never shows the change
        // as over while still holding the old reading.
        await ReadAsync();

        Changing = false;
        Waiting = false;

        Changed?.Invoke();

        return outcome;
    }

    private static void Take(Reading reading)
    {
        // Records compare by value, so an identical reading changes nothing and raises no event.
        if (reading == Last)
            return;

        Last = reading;

        Changed?.Invoke();
    }

    // Reads the firewall's policy and the rule through COM, by vtable slot.
    [SupportedOSPlatform("windows")]
    private static unsafe Reading ReadFromWindows()
    {

        // The result is kept because only a call that succeeded is balanced by CoUninitialize. Any
        // non-negative result counts, including when COM was already initialized on this thread.
        int initialized = CoInitializeEx(IntPtr.Zero, 0);
        var policy = IntPtr.Zero;
        var container = IntPtr.Zero;
        var rule = IntPtr.Zero;

        try
        {
            var policyClass = PolicyClass;
            var policyInterface = PolicyInterface;

            if (CoCreateInstance(ref policyClass, IntPtr.Zero, 1, ref policyInterface, out policy) < 0
                || policy == IntPtr.Zero)
            {
                return Unknown;
            }

            // Any current profile with the firewall off means the rule does nothing.
            var profilesOk = true;
            int profiles;

            if (Call(policy, 7, &profiles) >= 0)
            {
                // Each of bits 1, 2 and 4 in the current-profile mask is checked on its own. A
                // profile not in effect is skipped, so it cannot make profilesOk false.
                foreach (var profileBit in new[] { 1, 2, 4 })
                {
                    if ((profiles & profileBit) == 0)
                        continue;

                    short enabled;

                    if (CallProfile(policy, 8, profileBit, &enabled) >= 0 && enabled == 0)
                        profilesOk = false;
                }
            }

            int overrideMerge;
            // A failed call counts as no override rather than making the reading Unknown.
            bool policyOverrides = Call(policy, 28, &overrideMerge) >= 0 && overrideMerge != 0;

            if (CallOut(policy, 18, &container) < 0 || container == IntPtr.Zero)
                return Unknown;

            var name = Marshal.StringToBSTR(Rule);

            int getRule;

            try
            {
                getRule = CallItem(container, 10, name, &rule);
            }
            finally
            {
                Marshal.FreeBSTR(name);
            }

            // The firewall could be read but has no rule by that name, so the reading is Known but
            // not Present.
            if (getRule < 0 || rule == IntPtr.Zero)
                return new Reading(true, false, "", false, profilesOk, policyOverrides);

            var ports = IntPtr.Zero;
            string localPorts = "";

            // When the ports cannot be read they stay empty, so Covers is false for every port.
            if (CallOut(rule, 17, &ports) >= 0 && ports != IntPtr.Zero)
            {
                localPorts = Marshal.PtrToStringBSTR(ports);
                Marshal.FreeBSTR(ports);
            }

            // Enabled, inbound, and blocking.
            short ruleEnabled;
            int direction;
            int action;
            bool working = CallShort(rule, 33, &ruleEnabled) >= 0 && ruleEnabled != 0
                && Call(rule, 27, &direction) >= 0 && direction == 1
                && Call(rule, 41, &action) >= 0 && action == 0;

            return new Reading(true, true, localPorts.Trim(), working, profilesOk, policyOverrides);
        }
        finally
        {
            // Release runs in the reverse order of acquisition, and skips any pointer that was
            // never filled.
            foreach (var com in new[] { rule, container, policy })
            {
                if (com != IntPtr.Zero)
                    Release(com);
            }

            if (initialized >= 0)
                CoUninitialize();
        }
    }

    // The prompt runs on a thread of its own in a single-threaded apartment, as
    // ShellExecuteExW wants.
    [SupportedOSPlatform("windows")]
    private static Task<Outcome> RunElevatedAsync(string arguments, IntPtr owner)
    {
        // Continuations run asynchronously, so code awaiting this task does not resume on the
        // prompt thread.
        var done = new TaskCompletionSource<Outcome>(TaskCreationOptions.RunContinuationsAsynchronously);

        var worker = new Thread(() =>
        {
            try
            {
                done.TrySetResult(RunElevated(arguments, owner));
            }
            catch (Exception)
            {
                // The task always completes, even when RunElevated throws, so ChangeAsync never
                // hangs with Changing set.
                done.TrySetResult(Outcome.Failed);
            }
        })
        {
            IsBackground = true,
            Name = "Firewall prompt",
        };

        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();

        return done.Task;
    }

    // Absolute path, so the elevated process never comes from PATH.
    [SupportedOSPlatform("windows")]
    private static Outcome RunElevated(string arguments, IntPtr owner)
    {
        string netsh = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "netsh.exe");

        var info = new ShellExecuteInfo
        {
            Size = Marshal.SizeOf<ShellExecuteInfo>(),
            Mask = 0x0500 | 0x0040,
            Window = owner,
            Verb = "runas",
            File = netsh,
            Parameters = arguments,
            Show = 0,
        };

        if (!ShellExecuteExW(ref info))
            return Marshal.GetLastWin32Error() == 1223 ? Outcome.Canceled : Outcome.Failed;

        if (info.Process == IntPtr.Zero)
            return Outcome.Failed;

        try
        {
            // Longer than a prompt sits open for, but not forever.
            if (WaitForSingleObject(info.Process, 60000) != 0)
                return Outcome.Failed;

            // Only a readable exit code of zero from netsh counts as Done.
            return GetExitCodeProcess(info.Process, out uint code) && code == 0 ? Outcome.Done : Outcome.Failed;
        }
        finally
        {
            CloseHandle(info.Process);
        }
    }

    // A block rule for inbound TCP on the port, in every profile.
    public static string AddArguments(int port)
    {
        // InvariantCulture keeps the port as plain ASCII digits in every locale, which netsh
        // requires.
        return string.Create(CultureInfo.InvariantCulture,
            $"advfirewall firewall add rule name=\"{Rule}\" dir=in action=block protocol=TCP localport={port} " +
            $"profile=any enable=yes description=\"Added by GARMEZA. Stops other devices from reaching Rocket League's " +
            $"stats port. Turn it off in GARMEZA, Game Events, Rocket League.\"");
    }

    // Changes the rule GARMEZA made.
    public static string SetArguments(int port)
    {
        return string.Create(CultureInfo.InvariantCulture,
            $"advfirewall firewall set rule name=\"{Rule}\" new enable=yes action=block protocol=TCP localport={port}");
    }

    // The port from the settings, or the default when it is not a usable one.
    public static int PortOf(SettingsModel settings)
    {
        return int.TryParse(settings.Value("game_events.rocket_league_port"), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out int port) && port is > 0 and <= 65535 ? port : 49123;
    }

    private const string Rule = "GARMEZA Rocket League";

    private static readonly Guid PolicyClass = new("e2b3c97f-6ae1-41ac-817a-f6f92166d7dd");
    private static readonly Guid PolicyInterface = new("98325047-c671-4174-8d81-defcd3f03186");

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShellExecuteInfo
    {
        /// <summary>
        /// Size is filled with the marshaled size of this struct, so the field order below must
        /// match the native layout.
        /// </summary>
        public int Size;
        public uint Mask;
        public IntPtr Window;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string? Verb;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string File;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string Parameters;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string? Directory;

        public int Show;
        public IntPtr InstanceApp;
        public IntPtr IdList;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string? Class;

        public IntPtr ClassKey;
        public uint HotKey;
        public IntPtr IconOrMonitor;
        public IntPtr Process;
    }

    [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [SupportedOSPlatform("windows")]
    private static extern bool ShellExecuteExW(ref ShellExecuteInfo info);

    [DllImport("kernel32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

    [DllImport("kernel32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern bool GetExitCodeProcess(IntPtr process, out uint code);

    [DllImport("kernel32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("ole32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern int CoInitializeEx(IntPtr reserved, uint model);

    [DllImport("ole32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern void CoUninitialize();

    [DllImport("ole32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern int CoCreateInstance(ref Guid classId, IntPtr outer, uint context, ref Guid interfaceId, out IntPtr instance);

    // COM methods called by their slot in the object's vtable; each returns the HRESULT.
    private static unsafe void* Slot(IntPtr com, int slot) => (*(void***)com)[slot];

    private static unsafe int Call(IntPtr com, int slot, int* value) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, int*, int>)Slot(com, slot))(com, value);

    private static unsafe int CallProfile(IntPtr com, int slot, int profile, short* value) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, int, short*, int>)Slot(com, slot))(com, profile, value);

    private static unsafe int CallOut(IntPtr com, int slot, IntPtr* value) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)Slot(com, slot))(com, value);

    private static unsafe int CallItem(IntPtr com, int slot, IntPtr name, IntPtr* value) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, IntPtr*, int>)Slot(com, slot))(com, name, value);

    private static unsafe int CallShort(IntPtr com, int slot, short* value) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, short*, int>)Slot(com, slot))(com, value);

    // IUnknown::Release is slot 2.
    private static unsafe void Release(IntPtr com) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, uint>)Slot(com, 2))(com);
}
