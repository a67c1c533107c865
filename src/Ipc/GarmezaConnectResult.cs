/*
 * Lists the outcomes that a single attempt to reach the service can report.
 */
namespace Garmeza.Gui.Ipc;

public enum GarmezaConnectResult
{
    Connected, NotRunning, Busy, VersionMismatch, NotOurs, Untrusted, Elevated
}
