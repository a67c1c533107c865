using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Garmeza.Gui.Ipc;

/// <summary>
/// The window's one link to the service: a request and its reply at a time, in the order asked.
/// Waited on synchronously while the window closes, so nothing inside comes back to the UI thread.
/// </summary>
public sealed class GarmezaClient : IAsyncDisposable
{
    private readonly IServiceTransport _transport;
    private readonly SemaphoreSlim _turn = new(1, 1);
    private Stream? _stream;
    // A link that was dropped: a request after it ends as one in flight would, with an IOException.
    private bool _dropped;

    public GarmezaClient() : this(new SocketTransport()) { }

    public GarmezaClient(IServiceTransport transport) => _transport = transport;

    public bool Connected => _stream is not null;

    /// <summary>The service's process, 0 while not connected.</summary>
    public int ServerProcessId => _stream is { } stream ? _transport.ServerProcessId(stream) : 0;

    /// <summary>Connects once; a link already open stays and counts as Connected.</summary>
    public async Task<GarmezaConnectResult> ConnectAsync(int timeoutMs = 2000, CancellationToken ct = default)
    {
        await _turn.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_stream is not null) return GarmezaConnectResult.Connected;
            var (result, stream) = await _transport.OpenAsync(timeoutMs, ct).ConfigureAwait(false);
            _stream = stream;
            _dropped = false;
            return result;
        }
        finally { _turn.Release(); }
    }

    /// <summary>
    /// Sends one verb line (a verb and its arguments) with an optional payload and reads the reply.
    /// A broken link is dropped and thrown as IOException; unconnected, InvalidOperationException.
    /// </summary>
    public async Task<GarmezaResponse> SendAsync(string verb, string? payload = null)
    {
        await _turn.WaitAsync().ConfigureAwait(false);
        try
        {
            var stream = _stream ?? throw (_dropped ? new IOException("The link to the service was dropped.")
                : new InvalidOperationException("Not connected to the service."));
            try
            {
                await WireFormat.WriteAsync(stream, verb, payload, CancellationToken.None).ConfigureAwait(false);
                return await WireFormat.ReadReplyAsync(stream, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException or System.Net.Sockets.SocketException)
            {
                Interlocked.CompareExchange(ref _stream, null, stream);
                _dropped = true;
                await stream.DisposeAsync().ConfigureAwait(false);
                throw e as IOException ?? new IOException(e.Message, e);
            }
        }
        finally { _turn.Release(); }
    }

    /// <summary>
    /// Drops the link; the next ConnectAsync opens a new one. It does not wait for a request in
    /// flight: that one ends with an IOException.
    /// </summary>
    public async Task DisconnectAsync()
    {
        if (Interlocked.Exchange(ref _stream, null) is { } stream)
        {
            _dropped = true;
            await stream.DisposeAsync().ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync() => await DisconnectAsync().ConfigureAwait(false);
}
