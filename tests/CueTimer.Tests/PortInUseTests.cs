/*
 * Holds a loopback port with a plain TcpListener and starts two servers on it. The REST API fails
 * with an IOException-derived error, while the cue-state server returns without running. A retry
 * after the port is freed serves its /cue feed.
 */
using System.Net;
using System.Net.Sockets;
using CueTimer.Core.Engine;
using CueTimer.Services.Api;
using CueTimer.Services.CueState;
using CueTimer.Services.Settings;
using Microsoft.Extensions.Logging.Abstractions;

namespace CueTimer.Tests;

public class PortInUseTests
{
    [Fact]
    public async Task Servers_on_a_port_in_use_do_not_report_running_and_the_cue_state_server_starts_once_it_is_free()
    {
        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint.
        var taken = new TcpListener(IPAddress.Loopback, 0);
        taken.Start();
        var port = ((IPEndPoint)taken.LocalEndpoint).Port;

        using var api = new HttpApiService(NullLogger<HttpApiService>.Instance);
        await Assert.ThrowsAnyAsync<IOException>(() => api.StartAsync(port));
        Assert.False(api.IsRunning);

        using var engine = new TimerEngine();
        using var cueState = new CueStateHttpServer(engine, new SettingsManager(NullLogger<SettingsManager>.Instance),
            NullLogger<CueStateHttpServer>.Instance);
        await cueState.StartAsync(port, false);
        Assert.False(cueState.IsRunning);

        taken.Stop();
        await cueState.StartAsync(port, false);
        using var http = new HttpClient();
        Assert.Contains("\"state\"", await http.GetStringAsync($"http://127.0.0.1:{port}/cue"));
    }
}
