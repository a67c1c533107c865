/*
 * Runs the window's IPC client against a separately started service process, and gives each test
 * its own temporary folder that holds both the socket and the service's data. Setup walks up from
 * the test binary until it finds the service executable, starts it with both environment variables
 * aimed at that folder, and points the static SocketTransport.Folder at the same place. It then
 * retries ConnectAsync until it connects. Each test sends verb strings through SendAsync and reads
 * the reply with a parser. Teardown disposes the client before it stops the process and deletes
 * the folder.
 */
using System.Diagnostics;
using Garmeza.Gui.Ipc;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Tests;

// The window's client against the stand-in service (stubs/garmeza-service, built to stubs/bin),
// started as a process on a socket and data folder of its own.
public sealed class ClientTests : IAsyncLifetime
{
    readonly string _folder = Directory.CreateTempSubdirectory("garmeza-ipc-").FullName;
    Process _service = null!;
    readonly GarmezaClient _client = new();

    public async ValueTask InitializeAsync()
    {
        // Climbs one parent folder at a time from the test output folder until stubs/bin/garmeza
        // exists beneath it.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "bin", "garmeza"))) root = Path.GetDirectoryName(root)!;
        var start = new ProcessStartInfo(Path.Combine(root, "stubs", "bin", "garmeza")) { RedirectStandardError = true };
        start.Environment["GARMEZA_DATA"] = Path.Combine(_folder, "data");
        start.Environment["GARMEZA_SOCKET_FOLDER"] = _folder;
        // Must be set before ConnectAsync so the client looks for the socket where the service was
        // told to create it.
        SocketTransport.Folder = _folder;
        _service = Process.Start(start)!;
        // Retries up to 100 times, 100 ms apart, so the service gets about ten seconds to come up.
        for (var tries = 0; await _client.ConnectAsync() != GarmezaConnectResult.Connected; tries++)
        {
            Assert.True(tries < 100, "the stand-in service did not come up");
            await Task.Delay(100);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _client.DisposeAsync();
        // The broken-link test has already killed the service, so it is killed here only if still
        // alive.
        if (!_service.HasExited) _service.Kill();
        await _service.WaitForExitAsync();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task A_verb_changes_the_state_the_next_stats_reply_shows()
    {
        // The data folder is new, so the notice counter starts at 0.
        Assert.Equal(0, EngineStats.Parse((await _client.SendAsync("STATS")).Lines()).NoticeSeq);
        Assert.True((await _client.SendAsync("SCREENSHOT")).Ok);
        // Without a licence the replay stays stopped.
        Assert.Equal("LicenseNeeded", (await _client.SendAsync("TOGGLE_PAUSE")).ErrorCode);
        var stats = EngineStats.Parse((await _client.SendAsync("STATS")).Lines());
        Assert.True(stats.Paused);
        // After the two verbs the counter has moved by exactly one.
        Assert.Equal(1, stats.NoticeSeq);
        Assert.Equal(_service.Id, _client.ServerProcessId);
    }

    [Fact]
    public async Task An_error_reply_carries_its_code_and_detail()
    {
        // Nothing is ever written at this path inside the fresh folder.
        var reply = await _client.SendAsync("REPAIR_RECORDING", Path.Combine(_folder, "none.mp4"));
        Assert.False(reply.Ok);
        Assert.Equal("InvalidArgument", reply.ErrorCode);
        Assert.Equal("There is no such recording.", reply.ErrorMessage);
    }

    [Fact]
    public async Task Every_licence_verb_is_refused_while_the_licence_is_none()
    {
        Assert.Equal("none", LicenseStatus.Parse((await _client.SendAsync("LICENSE_STATUS")).Lines()).State);
        var reply = await _client.SendAsync("LICENSE_ACTIVATE AAAA-BBBB");
        Assert.False(reply.Ok);
        Assert.Equal("LicenseRefused", reply.ErrorCode);
    }

    [Fact]
    public async Task A_saved_setting_is_read_back_and_its_stamp_taken()
    {
        // The counter before saving; AfterSave must yield one more from the SET_CONFIG reply.
        long known = EngineStats.Parse((await _client.SendAsync("STATS")).Lines()).SettingsWritten;
        var settings = new SettingsModel();
        settings.Load((await _client.SendAsync("GET_CONFIG")).Payload);
        settings.Set("replay.duration_seconds", "90");
        var reply = await _client.SendAsync("SET_CONFIG", settings.PendingPayload());
        Assert.Equal(known + 1, SettingsStamp.AfterSave(known, reply.Lines()));
        var again = new SettingsModel();
        again.Load((await _client.SendAsync("GET_CONFIG")).Payload);
        Assert.Equal("90", again.Value("replay.duration_seconds"));
        // A key left untouched still reads back its value after the save.
        Assert.Equal("30", again.Value("service.save_seconds"));
    }

    [Fact]
    public async Task A_broken_link_throws_and_a_dead_service_is_not_running()
    {
        _service.Kill();
        await _service.WaitForExitAsync();
        await Assert.ThrowsAsync<IOException>(() => _client.SendAsync("STATS"));
        // A second send also fails, so a failed link is not reopened on send.
        await Assert.ThrowsAsync<IOException>(() => _client.SendAsync("STATS"));
        Assert.Equal(GarmezaConnectResult.NotRunning, await _client.ConnectAsync());
    }
}
