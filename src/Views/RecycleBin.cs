using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;

namespace Garmeza.Gui.Views;

/// <summary>
/// A scan's deletions, as the user's recycle bin sees them — and putting one back.
/// </summary>
public static class RecycleBin
{
    private static readonly Guid RecycleBinFolder = new("B7534046-3ECB-4C18-BE4E-64CD4CB7D6AC");
    private static readonly Guid EnumItems = new("94f60519-2850-4924-aa5a-d15e84868039");
    private static readonly Guid UiObject = new("3981e225-f559-11d3-8e3a-00c04f6837d5");

    /// <summary>
    /// Which records to restore, in place of the shell. When set, <see cref="Restore"/>
    /// returns its answer and touches no bin.
    /// </summary>
    public static Func<IReadOnlyList<string>, IReadOnlyList<string>>? Restoring { get; }

    /// <summary>
    /// Whether a path may be held by the current user's recycle bin: its volume's bin
    /// holds a record for it written since <paramref name="sinceUtc"/>, or the volume
    /// could not be looked into at all.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static Func<string, bool> Holding(IEnumerable<string> paths, DateTime sinceUtc)
    {
        if (!OperatingSystem.IsWindows()) { return Trash.Taken(sinceUtc).ContainsKey; }
        // Volume roots are cached per full path, so the final check for each path does not call
        // into the OS again.
        var volumes = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var unread = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var none = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? id = null;
        try { using var me = WindowsIdentity.GetCurrent(); id = me.User?.Value; }
        catch (Exception)
        {
            // Without an identity no bin can be named; every volume counts as unread.
        }
        // Two seconds of slack for the rounding of the stamps either side.
        var since = sinceUtc.AddSeconds(-2);

        string? Volume(string full)
        {
            if (volumes.TryGetValue(full, out var known)) { return known; }
            var buffer = new StringBuilder(1024);
            // Failures are cached as null too, so a volume that cannot be resolved is asked about
            // only once. The later check calls Volume again and reuses these entries.
            return volumes[full] = GetVolumePathNameW(full, buffer, buffer.Capacity) ? buffer.ToString() : null;
        }

        foreach (var one in paths.Select(FullOrEmpty).Where(full => full.Length > 0).Select(Volume)
            .Where(one => one is not null).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // Without a user SID there is no bin folder to look in, so the volume is marked
                // unread and counts as held.
                if (id is null) { unread.Add(one!); continue; }
                var own = new DirectoryInfo(Path.Combine(one!, "$Recycle.Bin", id));
                if (!own.Exists) { none.Add(one!); continue; }
                foreach (var @record in own.EnumerateFiles("$I*").Where(record => record.LastWriteTimeUtc >= since))
                {
                    var original = OriginalOf(File.ReadAllBytes(@record.FullName));
                    if (original is not null) { taken.Add(original); }
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                unread.Add(one!);
            }
        }
        // Whatever cannot be looked into counts as held.
        return path => { var full = FullOrEmpty(path); var one = full.Length == 0 ? null : Volume(full); return one is null || unread.Contains(one) || (!none.Contains(one) && taken.Contains(full)); };
    }

    private static string FullOrEmpty(string path) { try { return Path.GetFullPath(path); } catch (Exception) { return ""; } }

    /// <summary>
    /// The path a <c>$Recycle.Bin</c> record's own header names, for either header
    /// form. <c>null</c> when the record holds none.
    /// </summary>
    public static string? OriginalOf(byte[] record)
    {
        // Both header forms keep the version as an Int64 at 0 and the path at or after 24, so
        // anything shorter than 28 bytes has no path to read.
        if (record.Length < 28) { return null; }
        switch (BitConverter.ToInt64(record, 0))
        {
            // The fixed form: the path as UTF-16 at 24, in a field of 520 bytes.
            case 1:
                {
                    // Records shorter than the full 520-byte field are still read, up to their own
                    // end, and the path stops at the first NUL.
                    var tail = Encoding.Unicode.GetString(record, 24, Math.Min(520, record.Length - 24));
                    var end = tail.IndexOf('\0');
                    return end < 0 ? tail : tail[..end];
                }
            // The variable form: the path's length in characters at 24, then the
            // path as UTF-16 at 28.
            case 2:
                {
                    var length = BitConverter.ToInt32(record, 24);
                    // The length is in UTF-16 characters, so it is doubled into bytes, and the sum
                    // is done in long so a huge stored length cannot wrap past the check. With a
                    // length of 10, the record must hold at least 28 + 20 = 48 bytes.
                    return length <= 0 || 28L + length * 2L > record.Length ? null : Encoding.Unicode.GetString(record, 28, length * 2).TrimEnd('\0');
                }
            default: return null;
        }
    }

    /// <summary>
    /// Puts back the items recorded for <paramref name="paths"/> in the shell's own
    /// bin. Returns the paths it restored.
    ///
    /// Only this user's records written since <paramref name="sinceUtc"/>, less two
    /// seconds, are eligible. Each item is put back through its context menu's
    /// <c>undelete</c> verb, and counts as restored once it is in place again.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static IReadOnlyList<string> Restore(IReadOnlyList<string> paths, DateTime sinceUtc, nint owner)
    {
        // A hook is set here, so the shell and the disk are not touched at all.
        if (Restoring is { } restoring) { return restoring(paths); }
        if (!OperatingSystem.IsWindows()) { return Trash.Restore(paths, sinceUtc); }
        var want = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var me = WindowsIdentity.GetCurrent();
            var id = me.User?.Value;
            var since = sinceUtc.AddSeconds(-2);
            foreach (var root in paths.Select(FullOrEmpty)
                         .Where(full => full.Length > 0).Select(full => Path.GetPathRoot(full) ?? "")
                         .Where(root => root.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var own = new DirectoryInfo(Path.Combine(root, "$Recycle.Bin", id ?? ""));
                // The same rule applies here: with no user SID or no bin folder on that drive,
                // nothing from that root can be restored.
                if (id is null || !own.Exists) { continue; }
                foreach (var @record in own.EnumerateFiles("$I*").Where(record => record.LastWriteTimeUtc >= since))
                {
                    var original = OriginalOf(File.ReadAllBytes(@record.FullName));
                    // Records that name none of the requested paths are skipped, so an older item
                    // in the bin is never put back by mistake.
                    if (original is null || !paths.Any(path => string.Equals(FullOrEmpty(path), original, StringComparison.OrdinalIgnoreCase))) { continue; }
                    // The item itself is the $R file beside its $I record.
                    want[Path.Combine(@record.DirectoryName!, "$R" + @record.Name[2..])] = original;
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // An unreadable bin restores nothing.
        }
        // Nothing matched, so the shell bin is never opened.
        if (want.Count == 0) { return Array.Empty<string>(); }

        var restored = new List<string>();
        IShellItem? folder = null;
        IEnumShellItems? items = null;
        try
        {
            SHGetKnownFolderItem(RecycleBinFolder, 0, 0, typeof(IShellItem).GUID, out folder);
            folder.BindToHandler(0, EnumItems, typeof(IEnumShellItems).GUID, out var unk);
            items = (IEnumShellItems)Marshal.GetObjectForIUnknown(unk);
            // The cast object keeps its own reference, so the raw pointer from BindToHandler is
            // released at once. Undelete does the same with its menu.
            Marshal.Release(unk);
            // The loop stops as soon as every wanted item has been handled, so the rest of the bin
            // is not walked.
            while (want.Count > 0 && items.Next(1, out var item, out var got) == 0 && got == 1)
            {
                try
                {
                    // This display-name form is expected to give the item's file-system path
                    // inside the bin, which is the $R path used as the key in want.
                    item.GetDisplayName(unchecked((uint)0x8005_8000), out var unmanagedName);
                    var name = Marshal.PtrToStringUni(unmanagedName);
                    Marshal.FreeCoTaskMem(unmanagedName);
                    // Remove runs before Undelete, so a name is tried at most once even when the
                    // undelete fails or the item never comes back.
                    if (name is not null && want.Remove(name, out var source) && Undelete(item, owner))
                    {
                        // Wait up to three seconds for the item to be back in place,
                        // pumping messages meanwhile.
                        var clock = Stopwatch.StartNew();
                        while (!File.Exists(source) && !Directory.Exists(source) && clock.ElapsedMilliseconds < 3000)
                        {
                            // The undelete verb may need this thread's messages to finish, so the
                            // queue is drained while waiting instead of only sleeping. A final
                            // value of 1 removes each message from the queue.
                            while (PeekMessageW(out var message, 0, 0, 0, 1)) { TranslateMessage(message); DispatchMessageW(message); }
                            Thread.Sleep(10);
                        }
                        // An item counts as restored only once its original path exists again. A
                        // verb that succeeds but takes longer than three seconds is left out of
                        // the result.
                        if (File.Exists(source) || Directory.Exists(source)) { restored.Add(source); }
                    }
                }
                catch (Exception error) when (error is COMException or InvalidCastException)
                {
                    // One unusable item never decides the rest.
                }
                finally { Marshal.ReleaseComObject(item); }
            }
        }
        catch (Exception error) when (error is COMException or InvalidCastException)
        {
            // Keep what was restored so far.
        }
        finally
        {
            if (items is not null) { Marshal.ReleaseComObject(items); }
            if (folder is not null) { Marshal.ReleaseComObject(folder); }
        }
        return restored;
    }

    /// <summary>
    /// With <c>--test-bin-undo &lt;path&gt;</c>: bins the file and restores it.
    /// 0 when it is back, 1 when not, 3 when it could not be binned; <c>null</c>
    /// for any other arguments.
    /// </summary>
    public static int? SelfTest(string[] args)
    {
        if (args.Length < 2 || args[0] != "--test-bin-undo") { return null; }
        var path = Path.GetFullPath(args[1]);
        // since is taken before the erase, so the record that erase writes falls inside the
        // window.
        var since = DateTime.UtcNow;
        // Code 3 means the erase did not send exactly one item to the bin, so there is nothing to
        // restore.
        if (LibraryView.Erase(new[] { path }, true, 0).Binned.Count != 1) { return 3; }
        // Success needs both one reported restore and the file present again at its own path.
        return Restore(new[] { path }, since, 0).Count == 1 && File.Exists(path) ? 0 : 1;
    }

    [SupportedOSPlatform("windows")]
    private static bool Undelete(IShellItem item, nint owner)
    {
        item.BindToHandler(0, UiObject, typeof(IContextMenu).GUID, out var unk);
        var menu = (IContextMenu)Marshal.GetObjectForIUnknown(unk);
        Marshal.Release(unk);
        var popup = CreatePopupMenu();
        var verb = Marshal.StringToHGlobalAnsi("undelete");
        try
        {
            // The menu must be filled before a verb can be invoked by name. Command ids run from 1
            // to 0x7fff.
            menu.QueryContextMenu(popup, 0, 1, 0x7fff, 0);
            var command = new CommandInfo
            {
                Size = (uint)Marshal.SizeOf<CommandInfo>(), Mask = 0x400, Window = owner,
                Verb = verb, Show = 1,
            };
            // Only an HRESULT of 0 counts as success.
            return menu.InvokeCommand(ref command) == 0;
        }
        finally
        {
            Marshal.FreeHGlobal(verb);
            DestroyMenu(popup);
            Marshal.ReleaseComObject(menu);
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [SupportedOSPlatform("windows")]
    private static extern bool GetVolumePathNameW(string fileName, StringBuilder volumePath, int length);

    [DllImport("shell32.dll", PreserveSig = false)]
    [SupportedOSPlatform("windows")]
    private static extern void SHGetKnownFolderItem(
        in Guid folder, int flags, nint token, in Guid interfaceId,
        [MarshalAs(UnmanagedType.Interface)] out IShellItem item);

    private struct CommandInfo
    {
        public uint Size;
        public uint Mask;
        public nint Window;
        public nint Verb;
        public nint Parameters;
        public nint Directory;
        public int Show;
        public uint HotKey;
        public nint Icon;
    }

    private struct Message
    {
        public nint Window;
        public uint Id;
        public nuint W;
        public nint L;
        public uint Time;
        public int X;
        public int Y;
        public uint Private;
    }

    [DllImport("user32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern bool PeekMessageW(out Message message, nint window, uint first, uint last, uint remove);

    [DllImport("user32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern bool TranslateMessage(in Message message);

    [DllImport("user32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern nint DispatchMessageW(in Message message);

    [DllImport("user32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern nint CreatePopupMenu();

    [DllImport("user32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern bool DestroyMenu(nint menu);

    [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(nint context, in Guid handler, in Guid interfaceId, out nint made);
        void GetParent(out IShellItem parent);
        void GetDisplayName(uint form, out nint name);
        void GetAttributes(uint mask, out uint attributes);
        void Compare(IShellItem other, uint hint, out int order);
    }

    [ComImport, Guid("70629033-e363-4a28-a567-0db78006e6d7"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IEnumShellItems
    {
        [PreserveSig]
        int Next(uint count, out IShellItem item, out uint fetched);
        void Skip(uint count);
        void Reset();
        void Clone(out IEnumShellItems copy);
    }

    [ComImport, Guid("000214e4-0000-0000-c000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IContextMenu
    {
        [PreserveSig]
        int QueryContextMenu(nint menu, uint index, uint first, uint last, uint flags);
        [PreserveSig]
        int InvokeCommand(ref CommandInfo command);
        [PreserveSig]
        int GetCommandString(nuint command, uint type, nint reserved, nint name, uint length);
    }
}
