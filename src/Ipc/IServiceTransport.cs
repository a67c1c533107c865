using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace Garmeza.Gui.Ipc;

/// <summary>Connects to the service.</summary>
public interface IServiceTransport
{
    /// <summary>
    /// A label only; the interface sets no rule tying it to OpenAsync.
    /// </summary>
    string Name { get; }
    /// <summary>Connects to the running service once.</summary>
    Task<(GarmezaConnectResult result, Stream? stream)> OpenAsync(int timeoutMs, CancellationToken ct);
    /// <summary>The process on the other end of the stream.</summary>
    int ServerProcessId(Stream stream);
}
