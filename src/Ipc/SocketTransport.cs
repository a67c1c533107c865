using System;
using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Garmeza.Gui.Ipc;

/// <summary>
/// The control channel over a Unix domain socket, <c>garmeza.sock</c> in <see cref="Folder"/>.
/// On connect the service greets with one line, <c>GARMEZA &lt;protocol&gt;</c>; every message after
/// that is framed as <see cref="WireFormat"/> writes it.
/// </summary>
public sealed class SocketTransport : IServiceTransport
{
    /// <summary>The protocol the greeting must name; a service of another build names another.</summary>
    public const string Protocol = "1";

    static string? _folder;

    /// <summary>
    /// Where the socket lives: GARMEZA_SOCKET_FOLDER when set (tests point it at a temp folder),
    /// else the user's runtime folder on Linux, else the local data folder.
    /// </summary>
    public static string Folder
    {
        get => _folder ??= Environment.GetEnvironmentVariable("GARMEZA_SOCKET_FOLDER") is { Length: > 0 } set ? set
            : Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR") is { Length: > 0 } runtime ? Path.Combine(runtime, "garmeza")
            : KnownFolders.Local;
        set => _folder = value;
    }

    public static string SocketPath => Path.Combine(Folder, "garmeza.sock");

    public string Name => SocketPath;

    public async Task<(GarmezaConnectResult result, Stream? stream)> OpenAsync(int timeoutMs, CancellationToken ct)
    {
        if (!File.Exists(SocketPath)) return (GarmezaConnectResult.NotRunning, null);
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(timeoutMs);
        try
        {
            await socket.ConnectAsync(new UnixDomainSocketEndPoint(SocketPath), timeout.Token).ConfigureAwait(false);
        }
        catch (SocketException e)
        {
            socket.Dispose();
            // A socket file with nobody listening behind it is a service that is gone.
            return (e.SocketErrorCode is SocketError.ConnectionRefused or SocketError.AddressNotAvailable
                ? GarmezaConnectResult.NotRunning : GarmezaConnectResult.Busy, null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            socket.Dispose();
            return (GarmezaConnectResult.Busy, null);
        }
        var stream = new NetworkStream(socket, ownsSocket: true);
        var refused = Refused(stream);
        if (refused is null)
        {
            string? greeting;
            try { greeting = await WireFormat.ReadLineAsync(stream, timeout.Token).ConfigureAwait(false); }
            catch (Exception e) when (e is IOException or OperationCanceledException) { greeting = null; }
            refused = greeting is null ? GarmezaConnectResult.Busy
                : !greeting.StartsWith("GARMEZA ", StringComparison.Ordinal) ? GarmezaConnectResult.NotOurs
                : greeting == "GARMEZA busy" ? GarmezaConnectResult.Busy
                : greeting != "GARMEZA " + Protocol ? GarmezaConnectResult.VersionMismatch
                : null;
        }
        if (refused is { } result)
        {
            await stream.DisposeAsync().ConfigureAwait(false);
            return (result, null);
        }
        return (GarmezaConnectResult.Connected, stream);
    }

    /// <summary>
    /// A service run by another account is not talked to: by root it is Elevated, by anyone else
    /// Untrusted. Only Unix sockets say who is on the other end.
    /// </summary>
    static GarmezaConnectResult? Refused(NetworkStream stream)
    {
        if (OperatingSystem.IsWindows()) return null;
        var (_, uid) = Peer(stream.Socket);
        uint own = geteuid();
        if (uid == own) return null;
        return uid == 0 ? GarmezaConnectResult.Elevated : GarmezaConnectResult.Untrusted;
    }

    public int ServerProcessId(Stream stream)
        => stream is NetworkStream network && !OperatingSystem.IsWindows() ? Peer(network.Socket).Pid : 0;

    /// <summary>SO_PEERCRED: struct ucred { pid_t pid; uid_t uid; gid_t gid; }.</summary>
    static (int Pid, uint Uid) Peer(Socket socket)
    {
        Span<byte> cred = stackalloc byte[12];
        socket.GetRawSocketOption(1 /* SOL_SOCKET */, 17 /* SO_PEERCRED */, cred);
        return (BinaryPrimitives.ReadInt32LittleEndian(cred),
            BinaryPrimitives.ReadUInt32LittleEndian(cred[4..]));
    }

    [DllImport("libc")]
    static extern uint geteuid();

    /// <summary>
    /// Hands one payload to the service on a connection of its own (the clipboard the window is
    /// giving up, <c>TAKE_CLIPBOARD</c>); true when the service took it.
    /// </summary>
    public async Task<bool> GiveAsync(string payload)
    {
        var (result, stream) = await OpenAsync(2000, CancellationToken.None).ConfigureAwait(false);
        if (result != GarmezaConnectResult.Connected || stream is null) return false;
        await using (stream.ConfigureAwait(false))
        {
            try
            {
                await WireFormat.WriteAsync(stream, "TAKE_CLIPBOARD", payload, CancellationToken.None).ConfigureAwait(false);
                var reply = await WireFormat.ReadReplyAsync(stream, CancellationToken.None).ConfigureAwait(false);
                return reply.Ok;
            }
            catch (IOException) { return false; }
        }
    }
}

/// <summary>
/// The wire format, both ways alike: a head line, a line with the body's length in UTF-8 bytes,
/// then the body. A request's head is the verb line (<c>LICENSE_ACTIVATE key</c>), its body the
/// payload; a reply's head is <c>ok</c> or <c>err &lt;code&gt;</c>, its body the payload or the
/// error's detail. Lines end in \n.
/// </summary>
public static class WireFormat
{
    public static async Task WriteAsync(Stream stream, string head, string? body, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(body ?? "");
        var start = Encoding.UTF8.GetBytes(head + "\n" + bytes.Length + "\n");
        var all = new byte[start.Length + bytes.Length];
        start.CopyTo(all, 0);
        bytes.CopyTo(all, start.Length);
        await stream.WriteAsync(all, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>One message: its head and body; null when the other side closed before a head.</summary>
    public static async Task<(string Head, string Body)?> ReadAsync(Stream stream, CancellationToken ct)
    {
        var head = await ReadLineAsync(stream, ct).ConfigureAwait(false);
        if (head is null) return null;
        var size = await ReadLineAsync(stream, ct).ConfigureAwait(false);
        if (!int.TryParse(size, out var length) || length < 0)
            throw new IOException("The channel sent no body length.");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, ct).ConfigureAwait(false);
        return (head, Encoding.UTF8.GetString(body));
    }

    public static async Task<GarmezaResponse> ReadReplyAsync(Stream stream, CancellationToken ct)
    {
        var message = await ReadAsync(stream, ct).ConfigureAwait(false)
            ?? throw new IOException("The service closed the channel.");
        var (head, body) = message;
        if (head == "ok") return GarmezaResponse.Success(body);
        if (head.StartsWith("err", StringComparison.Ordinal))
            return new GarmezaResponse(false, "", head.Length > 4 ? head[4..].Trim() : "", body);
        throw new IOException("The service answered out of turn: " + head);
    }

    /// <summary>A line without its \n, read a byte at a time so nothing past it is taken.</summary>
    public static async Task<string?> ReadLineAsync(Stream stream, CancellationToken ct)
    {
        var line = new MemoryStream();
        var one = new byte[1];
        while (true)
        {
            if (await stream.ReadAsync(one, ct).ConfigureAwait(false) == 0)
            {
                if (line.Length == 0) return null;
                throw new IOException("The channel closed inside a line.");
            }
            if (one[0] == (byte)'\n') return Encoding.UTF8.GetString(line.GetBuffer(), 0, (int)line.Length);
            line.WriteByte(one[0]);
        }
    }
}
