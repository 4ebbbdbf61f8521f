/*
 * Runs the agent's link end to end against the StandIn server over Socket.IO with
 * allowInsecureDevelopment set: server.Order tells the server what to accept or emit, and
 * server.Event returns an event the agent sent, optionally the one matching a predicate. The first
 * two tests join AgentHost, a Rig whose outbox is a TransportOutbox on the same transport, and a
 * credential store seeded with the token the server accepts. They then follow server messages into
 * IPC messages, acks and credential changes. The remaining tests pin ReconnectPolicy's delays
 * directly and run PairingFlow over HTTP until the server claims the shown code.
 */
using Quariro.Agent.Core.Emergency;
using Quariro.Agent.Core.Infrastructure;
using Quariro.Agent.Core.Net;
using Quariro.Agent.Core.Supervision;
using Quariro.Agent.Windows.Ipc;

namespace Quariro.Agent.Tests;

/// <summary>The link and pairing, through the stand-in server.</summary>
public class LinkTests
{
    [Fact]
    public async Task A_locked_state_from_the_server_shows_the_overlay_and_is_acked_then_unlocked_hides_it()
    {
        using var server = new StandIn();
        server.Order(new { accept = "token-link" });
        var credentials = new InMemoryCredentialStore();
        credentials.SetToken("token-link");
        var transport = new SocketIoTransport(server.BaseUrl, allowInsecureDevelopment: true);
        using var rig = new Rig(outbox: new TransportOutbox(transport), credentials: credentials);
        var host = new AgentHost(rig.Runtime, transport, credentials, new AgentHostOptions { AgentVersion = "1.2.3" });
        using var stop = new CancellationTokenSource();
        var run = host.RunAsync(stop.Token);

        var hello = server.Event("hello");
        // The hello carries the host's version and the store's install id.
        Assert.Equal("1.2.3", (string?)hello["agentVersion"]);
        Assert.Equal(credentials.InstallId, (string?)hello["installId"]);

        server.Order(new
        {
            emit = "state",
            payload = new { version = "v1", seq = 1, serverNow = rig.Clock.WallNow, desired = new { mode = "locked" },
                display = new { loungeName = "Lounge", deviceName = "PC-7", locale = "ar" } },
        });
        // The state is handled off the test thread, so the test polls; the locale comes from the
        // state's display block.
        Assert.True(Rig.Eventually(() => rig.Ipc.Sent.ToList().Any(m =>
            m is { Type: IpcType.Show, LoungeName: "Lounge", DeviceName: "PC-7", Locale: "ar" })));
        // Each applied state is acked with its own seq.
        server.Event("ack", ack => (string?)ack["reason"] == "applied" && (long?)ack["seq"] == 1);

        server.Order(new
        {
            emit = "state",
            payload = new { version = "v2", seq = 2, serverNow = rig.Clock.WallNow, desired = new { mode = "unlocked" } },
        });
        Assert.True(Rig.Eventually(() => rig.Ipc.Last?.Type == IpcType.Hide));
        server.Event("ack", ack => (string?)ack["reason"] == "applied" && (long?)ack["seq"] == 2);

        var rotated = new string('R', 43);
        // The agent answers a rotation with the new token's hash prefix and stores the new token.
        server.Order(new { emit = "rotate", payload = new { token = rotated } });
        server.Event("rotateAck", ack => (string?)ack["tokenHashPrefix"] == TokenRotation.HashPrefix(rotated));
        Assert.Equal(rotated, credentials.Token);

        // Cancelling ends the run, and the agent sends stopping on its way out.
        await stop.CancelAsync();
        await run.WaitAsync(TimeSpan.FromSeconds(10));
        server.Event("stopping");
    }

    [Fact]
    public async Task A_revoke_releases_the_pc_wipes_the_link_and_ends_the_dialling()
    {
        using var server = new StandIn();
        server.Order(new { accept = "token-revoked" });
        var credentials = new InMemoryCredentialStore();
        credentials.SetToken("token-revoked");
        var transport = new SocketIoTransport(server.BaseUrl, allowInsecureDevelopment: true);
        using var rig = new Rig(outbox: new TransportOutbox(transport), credentials: credentials);
        var run = new AgentHost(rig.Runtime, transport, credentials).RunAsync(CancellationToken.None);
        server.Event("hello");
        // Straight after hello, with no state received yet, the overlay is already shown.
        Assert.Equal(IpcType.Show, rig.Ipc.Last!.Type);
        server.Order(new { emit = "emergencyHashes", payload = new { fromIndex = 1, hashes = new[] { Rig.Hash("12345678901234") } } });
        server.Order(new { emit = "stopPassword", payload = new { version = 1, branchHash = Rig.StopHash("lounge-owner") } });
        // Polled so that the revoke below comes only after the password is stored.
        Assert.True(Rig.Eventually(() => rig.Stop.HasPassword));

        server.Order(new { emit = "revoked" });

        // A revoke ends RunAsync by itself, without any cancellation.
        await run.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(IpcType.Hide, rig.Ipc.Last!.Type);
        Assert.Null(credentials.Token);
        Assert.True(rig.Runtime.IsRevoked);
        // After the revoke, neither the emergency codes nor the stop password can be used.
        Assert.Equal(EmergencyResult.NotAvailable, rig.Emergency.TryCode("12345678901234").Result);
        Assert.Equal(StopOutcome.NotAvailable, rig.Stop.TryStop("lounge-owner", StopMode.Pause, 30).Outcome);
    }

    [Fact]
    public void The_close_reason_picks_the_reconnect_delay()
    {
        // Revoked gives null, meaning no further dialling; replaced and shutdown give fixed delays
        // of 60 s and 15 s.
        Assert.Null(ReconnectPolicy.Delay("revoked", 0, 0.5));
        Assert.Equal(TimeSpan.FromSeconds(60), ReconnectPolicy.Delay("replaced", 0, 0.5));
        Assert.Equal(TimeSpan.FromSeconds(15), ReconnectPolicy.Delay("shutdown", 0, 0.5));
        Assert.Equal(TimeSpan.Zero, ReconnectPolicy.Delay("silent", 9, 0.5));
        // Matching is case-sensitive: Revoked is not treated as revoked and gets a computed delay;
        // for invalid, the value with 40 as the second argument is 60 s.
        Assert.Equal(TimeSpan.FromSeconds(4), ReconnectPolicy.Delay("Revoked", 3, 0.5));
        Assert.Equal(TimeSpan.FromSeconds(1), ReconnectPolicy.Delay("invalid", 0, 1));
        Assert.Equal(TimeSpan.FromSeconds(60), ReconnectPolicy.Delay("invalid", 40, 1));
    }

    [Fact]
    public async Task Pairing_shows_the_code_stores_the_claim_secret_and_the_server_then_accepts_only_that_token()
    {
        using var server = new StandIn();
        var credentials = new InMemoryCredentialStore();
        var ipc = new RecordingIpc();
        var flow = new PairingFlow(new HttpPairingApi(new HttpClient { BaseAddress = server.BaseUrl }), credentials,
            new ManualClock(), "1.2.3", "PC-7", TimeSpan.FromMilliseconds(50));
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var run = flow.RunAsync(new IpcPairingScreen(ipc), cancel.Token);

        // The pairing code reaches the screen as a Pair message while no token is stored yet.
        Assert.True(Rig.Eventually(() => ipc.Last is { Type: IpcType.Pair, Code: not null }));
        Assert.Equal("PC-7", ipc.Last!.DeviceName);
        Assert.Null(credentials.Token);
        // The server claims the code that was shown, which lets the flow finish.
        server.Order(new { claim = ipc.Last!.Code });
        await run;

        // The claim secret becomes the link token.
        Assert.Equal(credentials.ClaimSecret, credentials.Token);
        Assert.Equal("LINKED", ipc.Last!.Code);

        await using var linked = new SocketIoTransport(server.BaseUrl, allowInsecureDevelopment: true);
        // The server accepts the stored token and refuses any other with the unauthorized code.
        await linked.ConnectAsync(credentials.Token!, credentials.InstallId, cancel.Token);
        await using var stranger = new SocketIoTransport(server.BaseUrl, allowInsecureDevelopment: true);
        var refused = await Assert.ThrowsAsync<TransportException>(
            () => stranger.ConnectAsync("another-token", credentials.InstallId, cancel.Token));
        Assert.Equal("unauthorized", refused.Code);
    }
}
