using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Garmeza.Gui.Media;

/// <summary>Files fetched from pinned addresses, checked against a recorded length and SHA-256.</summary>
public static class PinnedFetch
{
    /// <summary>The client every pinned fetch goes through; no overall timeout.</summary>
    static readonly HttpClient Web = new(EdgeRoute.Handler(TimeSpan.FromSeconds(15))) { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>No bytes for a minute ends an attempt.</summary>
    static readonly TimeSpan Stall = TimeSpan.FromSeconds(60);

    /// <summary>The ways a fetch can fail.</summary>
    public enum Trouble
    {
        /// <summary>The source itself wouldn't serve.</summary>
        Unreachable,
        /// <summary>It served, but not these bytes: length or hash differ.</summary>
        Damaged,
        /// <summary>The target couldn't take the download.</summary>
        TooFull,
    }

    /// <summary>Carries which way a fetch failed.</summary>
    public sealed class Failure(Trouble kind, Exception inner = null)
        : Exception(kind.ToString(), inner) { public Trouble Kind { get; } = kind; }

    /// <summary>Whether the file at <paramref name="path"/> already holds exactly these bytes.</summary>
    public static bool Matches(string path, long bytes, string sha256)
    {
        var file = new FileInfo(path);
        // The length is checked first, so a wrong-sized file is rejected without hashing it.
        if (!file.Exists || file.Length != bytes) return false;
        using var stream = file.OpenRead();
        // The hex comparison ignores case. Convert.ToHexString gives uppercase, and the recorded
        // hash may be either case.
        return string.Equals(Convert.ToHexString(SHA256.HashData(stream)), sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Only HTTPS addresses, or plain HTTP to this machine itself.</summary>
    public static bool Allowed(string address, out Uri source)
        => Uri.TryCreate(address, UriKind.Absolute, out source)
           && (source.Scheme == Uri.UriSchemeHttps || (source.Scheme == Uri.UriSchemeHttp && source.IsLoopback));

    /// <summary>A pinned file: the parts its body comes in, its size as sent, and its length and
    /// SHA-256 once unpacked. A body whose sent size differs from its length is gzip.</summary>
    public sealed record Pin(System.Collections.Generic.IReadOnlyList<Uri> Parts, long Packed, long Bytes, string Sha256);

    /// <summary>
    /// Fetches <paramref name="pin"/> to <paramref name="target"/>, through a file beside it that
    /// only takes the name once its length and hash are right. Nothing is fetched where the target
    /// already matches. Throws <see cref="Failure"/>, or the cancel.
    /// </summary>
    public static async Task FetchAsync(Pin pin, string target, IProgress<double> progress, CancellationToken cancel)
    {
        if (Matches(target, pin.Bytes, pin.Sha256)) return;
        if (!pin.Parts.All(part => Allowed(part.ToString(), out _)) || !IsHex(pin.Sha256)) throw new Failure(Trouble.Unreachable);
        var part = target + ".part";
        // Cancelled by the caller, or once no byte has come for a whole Stall.
        using var stalled = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await using (var body = new Parts(pin.Parts, pin.Packed, stalled.Token))
            await using (var file = File.Create(part))
            {
                var counted = new Counted(body, read =>
                {
                    stalled.CancelAfter(Stall);
                    progress?.Report(body.Sent > 0 ? Math.Min(1, read / (double)body.Sent) : 0);
                });
                stalled.CancelAfter(Stall);
                await using Stream unpacked = pin.Packed != pin.Bytes ? new GZipStream(counted, CompressionMode.Decompress) : counted;
                await unpacked.CopyToAsync(file, stalled.Token).ConfigureAwait(false);
            }
            if (!Matches(part, pin.Bytes, pin.Sha256)) throw new Failure(Trouble.Damaged);
            File.Move(part, target, overwrite: true);
        }
        catch (Exception failure) when (failure is not Failure && !cancel.IsCancellationRequested)
        {
            Forget(part);
            // Disk full is ERROR_DISK_FULL (0x70) or ERROR_HANDLE_DISK_FULL (0x27) on Windows, ENOSPC (28) elsewhere.
            throw new Failure(failure switch
            {
                InvalidDataException => Trouble.Damaged,
                IOException io when (io.HResult & 0xFFFF) is 0x70 or 0x27 or 28 => Trouble.TooFull,
                _ => Trouble.Unreachable,
            }, failure);
        }
        catch (Exception)
        {
            Forget(part);
            throw;
        }
    }

    public static bool IsHex(string text)
    {
        // An empty string passes; this checks characters only, not length.
        foreach (char c in text)
            if (!Uri.IsHexDigit(c)) return false;
        return true;
    }

    /// <summary>The given parts read in order as one body, each requested only once the one
    /// before it has run out.</summary>
    sealed class Parts : Stream
    {
        readonly System.Collections.Generic.IReadOnlyList<Uri> _parts;
        readonly CancellationToken _cancel;
        HttpResponseMessage _response; Stream _body; int _next;

        public Parts(System.Collections.Generic.IReadOnlyList<Uri> parts, long packed, CancellationToken cancel)
        { _parts = parts; _cancel = cancel; Sent = packed; }

        /// <summary>The whole body's length: the packed size given, or a single part's own
        /// Content-Length once its reply arrived.</summary>
        public long Sent { get; private set; }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        /// <summary>
        /// The synchronous read blocks on the async path using the token given at construction.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count), _cancel).AsTask().GetAwaiter().GetResult();
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancel) => ReadAsync(buffer.AsMemory(offset, count), cancel).AsTask();

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancel = default)
        {
            for (; ; )
            {
                // Each part is requested lazily: the next request is only sent once the previous
                // body has been fully read.
                if (_body == null)
                {
                    // Once every part is spent, 0 marks the end of the combined body. An empty
                    // list ends at once.
                    if (_next >= _parts.Count) return 0;
                    Uri address = _parts[_next++];
                    // Requests use the construction token rather than the per-read one, so
                    // cancelling a single read doesn't abort the whole fetch.
                    _response = await EdgeRoute.SendAsync(
                        Web, () => new HttpRequestMessage(HttpMethod.Get, address),
                        HttpCompletionOption.ResponseHeadersRead, _cancel).ConfigureAwait(false);
                    // A failing status throws here, in the middle of the read. Parts that were
                    // already read are not rewound.
                    _response.EnsureSuccessStatusCode();
                    // Content-Length only replaces the given size when there is a single part.
                    // With several parts, each one's length covers only a piece of the body.
                    if (_parts.Count == 1 && _response.Content.Headers.ContentLength is long sent) Sent = sent;
                    _body = await _response.Content.ReadAsStreamAsync(_cancel).ConfigureAwait(false);
                }
                int read = await _body.ReadAsync(buffer, cancel).ConfigureAwait(false);
                if (read > 0) return read;
                // An exhausted part is closed before the loop moves to the next, so only one
                // response is open at a time.
                await CloseCurrent().ConfigureAwait(false);
            }
        }

        async ValueTask CloseCurrent()
        {
            if (_body != null) { await _body.DisposeAsync().ConfigureAwait(false); _body = null; }
            _response?.Dispose(); _response = null;
        }

        public override async ValueTask DisposeAsync()
        { await CloseCurrent().ConfigureAwait(false); await base.DisposeAsync().ConfigureAwait(false); }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { _body?.Dispose(); _body = null; _response?.Dispose(); _response = null; }
            base.Dispose(disposing);
        }
    }

    /// <summary>Reports the running count of bytes read through it after every read.</summary>
    sealed class Counted(System.IO.Stream inner, Action<long> told) : Stream
    {
        readonly System.IO.Stream _inner = inner; readonly Action<long> _told = told; long _read;
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => _read; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override int Read(byte[] buffer, int offset, int count) => Told(_inner.Read(buffer, offset, count));
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancel = default)
        { var read = await _inner.ReadAsync(buffer, cancel).ConfigureAwait(false); return Told(read); }
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancel)
        => ReadAsync(buffer.AsMemory(offset, count), cancel).AsTask();
        /// <summary>
        /// The callback receives the running total, not the size of this read. A 0-byte read
        /// repeats the last total.
        /// </summary>
        int Told(int read) { _read += read; _told(_read); return read; }
    }

    static void Forget(string path)
    {
        try { File.Delete(path); } catch (Exception) { }
    }
}
