using System;
using System.Collections.Generic;
using System.IO;

namespace Garmeza.Gui.Views;

/// <summary>
/// Watches a folder and tells whoever asked about it the folder changed. There's one watch
/// per folder, however many listeners ask. The watch begins with the first asker and ends
/// with the last.
/// </summary>
public static class FolderWatches
{
    /// <summary>Begins watching a folder for whoever asks, whether that's already watched or not.</summary>
    public static Lease Watch<T>(string folder, T owner, Action<T> changed, Action<T> failed)
        where T : class
    {
        // The listener keeps only the owner weakly, so each callback receives the owner back as an
        // argument instead of capturing it.
        var listener = new Listener(owner, o => changed((T)o), o => failed((T)o));

        lock (Gate)
        {
            // Pruning before the lookup means a folder whose pages were all collected without
            // disposing their leases gets a fresh watcher here rather than reusing one that is
            // already disposed.
            Prune();

            // Folder names are matched without regard to case, so "C:\Games" and "c:\games" share
            // one watch.
            if (!Watched.TryGetValue(folder, out var entry))
            {
                // The constructor throws for a missing or empty folder; nothing has been added to
                // the table yet, so a failed open leaves no entry behind.
                entry = Open(folder);
                Watched[folder] = entry;
            }

            entry.Listeners.Add(listener);
            return new Lease(folder, entry, listener);
        }
    }

    static Entry Open(string folder)
    {
        var watcher = new FileSystemWatcher(folder)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size,
            IncludeSubdirectories = true,
            InternalBufferSize = 64 * 1024,
        };

        var entry = new Entry(folder);
        try
        {
            watcher.Created += (_, _) => Tell(entry, false);
            watcher.Deleted += (_, _) => Tell(entry, false);
            watcher.Renamed += (_, _) => Tell(entry, false);
            watcher.Changed += (_, _) => Tell(entry, false);
            watcher.Error += (_, _) => Tell(entry, true);
            // Once raising starts, events can arrive on other threads before Watcher is assigned
            // below, which is why Tell treats Watcher as possibly null.
            watcher.EnableRaisingEvents = true;
        }
        catch (Exception)
        {
            // Handlers already attached would otherwise stay on a watcher that nothing holds or
            // disposes.
            watcher.Dispose();
            throw;
        }

        entry.Watcher = watcher;
        return entry;
    }

    static void Tell(Entry entry, bool failed)
    {
        var taken = new List<(object Owner, Listener Listener)>();

        lock (Gate)
        {
            // An event from a watcher that has since been replaced or released for this folder is
            // ignored, so its listeners hear nothing.
            if (!Watched.TryGetValue(entry.Folder, out var current) || !ReferenceEquals(current, entry))
                return;

            // After an error the entry leaves the table, so the next Watch of this folder opens a
            // new watcher instead of joining a broken one.
            if (failed) Watched.Remove(entry.Folder);

            foreach (var listener in entry.Listeners)
                if (listener.Owner.TryGetTarget(out var owner))
                    taken.Add((owner, listener));
        }

        // Callbacks run outside the lock, so a listener may call Watch or dispose its lease from
        // inside one without deadlocking.
        foreach (var (owner, listener) in taken)
            if (failed) listener.Failed(owner);
            else listener.Changed(owner);

        if (failed)
            entry.Watcher?.Dispose();
    }

    /// <summary>
    /// Disposing the same lease twice is harmless: the second Remove finds nothing, and the count
    /// check only acts when the entry is still the current one.
    /// </summary>
    static void Release(Lease lease)
    {
        FileSystemWatcher? dispose = null;

        lock (Gate)
        {
            lease.Entry.Listeners.Remove(lease.Listener);

            // The last away ends the watch rather than idling on a folder nobody's showing.
            if (lease.Entry.Listeners.Count == 0
                && Watched.TryGetValue(lease.Folder, out var entry)
                && ReferenceEquals(entry, lease.Entry))
            {
                Watched.Remove(lease.Folder);
                dispose = entry.Watcher;
            }
        }

        // Disposal happens outside the lock so a watcher's in-flight events, which take the lock
        // in Tell, can't deadlock against it.
        dispose?.Dispose();
    }

    /// <summary>
    /// Drops whatever lost all of its listeners without leaving, so a page that's just gone
    /// can't keep its watch alive however it went.
    /// </summary>
    static void Prune()
    {
        List<string>? emptied = null;
        foreach (var (folder, entry) in Watched)
        {
            entry.Listeners.RemoveAll(listener => !listener.Owner.TryGetTarget(out _));
            if (entry.Listeners.Count == 0) (emptied ??= []).Add(folder);
        }

        // Removal waits for this second loop because the dictionary can't change while the first
        // loop is enumerating it.
        foreach (var folder in emptied ?? [])
        {
            Watched[folder].Watcher?.Dispose();
            Watched.Remove(folder);
        }
    }

    public sealed class Lease : IDisposable
    {
        internal Lease(string folder, Entry entry, Listener listener)
        { Folder = folder; Entry = entry; Listener = listener; }

        public string Folder { get; }
        internal Entry Entry { get; }
        internal Listener Listener { get; }

        public void Dispose() => Release(this);
    }

    /// <summary>
    /// One current watch per folder, possibly with several listeners.
    /// </summary>
    internal sealed class Entry(string folder)
    {
        public string Folder { get; } = folder;
        public List<Listener> Listeners { get; } = [];
        public FileSystemWatcher? Watcher { get; set; }
    }

    /// <summary>
    /// A page that may keep this watch alive. Holding the page itself would keep it alive
    /// instead, since a page is the kind of thing that keeps whatever it holds alive.
    /// </summary>
    internal sealed class Listener
    {
        public Listener(object owner, Action<object> changed, Action<object> failed)
        { Owner = new WeakReference<object>(owner); Changed = changed; Failed = failed; }

        public WeakReference<object> Owner { get; }
        public Action<object> Changed { get; }
        public Action<object> Failed { get; }
    }

    static readonly object Gate = new();
    /// <summary>
    /// A 64 KB internal buffer keeps a burst of changes under a watched tree from overflowing and
    /// raising Error quickly.
    /// </summary>
    static readonly Dictionary<string, Entry> Watched = new(Comparer);

    static StringComparer Comparer => StringComparer.OrdinalIgnoreCase;
}
