/*
 * Exercises both directions of the overlay pipe. Outbound, the service-side senders record their
 * messages in a RecordingIpc; the test frames each with IpcCodec, writes them into a named pipe,
 * and checks what PipeOverlayClient passes to its overlay, pairing screen, countdown, session view
 * and connection events. Inbound, the client's emergency and stop requests are read off the pipe
 * and answered from a Rig's controllers in PipeIpcServer's reply shape. The codec test fixes which
 * frames are refused on encode and decode.
 */
using System.IO.Pipes;
using Quariro.Agent.Core.Emergency;
using Quariro.Agent.Core.Net;
using Quariro.Agent.Core.Protocol;
using Quariro.Agent.Core.Supervision;
using Quariro.Agent.Windows;
using Quariro.Agent.Windows.Ipc;

namespace Quariro.Agent.Tests;

/// <summary>
/// The overlay pipe: what the service side sends, encoded by IpcCodec and written by the test to
/// the pipe the overlay's client reads, and its requests answered as PipeIpcServer answers them.
/// </summary>
public class OverlayPipeTests
{
    /// <summary>
    /// Records calls as text in arrival order, under a lock because the client calls it from its
    /// RunAsync task.
    /// </summary>
    private sealed class Overlay : IOverlay
    {
        public readonly List<string> Calls = new();
        public void SetDisplay(DisplayInfo? display) { lock (Calls) Calls.Add($"display {display}"); }
        public void Show() { lock (Calls) Calls.Add("show"); }
        public void Hide() { lock (Calls) Calls.Add("hide"); }
        public void Warn(TimeSpan untilLock) { lock (Calls) Calls.Add($"warn {untilLock.TotalSeconds}"); }
    }

    private sealed class Pairing : IPairingScreen
    {
        public readonly List<string> Shown = new();
        public void ShowCode(string code, string deviceName) { lock (Shown) Shown.Add($"{code} {deviceName}"); }
        public void ShowLinked() { lock (Shown) Shown.Add("LINKED"); }
    }

    /// <summary>
    /// A session message with one live device and one item line.
    /// </summary>
    internal const string SessionJson = """
        {"seq":3,"serverNow":"2026-12-01T12:00:00Z","session":{"kind":"timed","startedAt":"2026-12-01T11:00:00Z",
         "lockAt":"2026-12-01T12:30:00Z","serverNow":"2026-12-01T12:00:00Z","currency":"EGP",
         "devices":[{"name":"PC-7","type":"pc","startedAt":"2026-12-01T11:00:00Z","ratePerHourMinor":2000,"self":true}],
         "items":[{"name":"Tea","quantity":2,"unitPriceMinor":500}]}}
        """;

    /// <summary>
    /// Each frame is a four-byte length header followed by a body of that length.
    /// </summary>
    private static async Task<IpcMessage> Read(Stream pipe)
    {
        var header = new byte[4];
        await pipe.ReadExactlyAsync(header);
        var body = new byte[IpcCodec.ReadLength(header)!.Value];
        await pipe.ReadExactlyAsync(body);
        return IpcCodec.Decode(body)!;
    }

    [Fact]
    public async Task The_service_senders_reach_the_overlay_and_its_requests_come_back_as_results()
    {
        // A fresh pipe name per run keeps repeated or parallel runs apart; the server allows a
        // single instance.
        var name = "quariro-test-" + Guid.NewGuid().ToString("N");
        await using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var overlay = new Overlay();
        var pairing = new Pairing();
        var countdown = new RecordingCountdown();
        var client = new PipeOverlayClient(overlay, pairing, countdown);
        SessionView? view = null;
        var online = new List<bool>();
        client.SessionViewReceived += v => view = v;
        client.ConnectionChanged += c => { lock (online) online.Add(c); };
        using var stop = new CancellationTokenSource();
        var run = client.RunAsync(name, stop.Token);
        // The client is already dialling before the server waits, so the connection completes
        // here.
        await server.WaitForConnectionAsync();

        var sent = new RecordingIpc();
        var ipcOverlay = new IpcOverlay(sent);
        ipcOverlay.SetDisplay(new DisplayInfo("Lounge", "PC-7", "ar"));
        ipcOverlay.Show();
        // 90.7 s reaches the overlay as exactly 90, so the fraction of a second is dropped on the
        // way.
        ipcOverlay.Warn(TimeSpan.FromSeconds(90.7));
        ipcOverlay.Hide();
        // What IpcCountdown sends for Show(45 s) and Close().
        sent.Send(new IpcMessage(IpcType.Warn, SecondsLeft: 45, Code: "shutdown"));
        // Zero seconds left reaches the countdown as Close, recorded as null; neither
        // shutdown-coded Warn appears among the overlay's calls.
        sent.Send(new IpcMessage(IpcType.Warn, SecondsLeft: 0, Code: "shutdown"));
        var screen = new IpcPairingScreen(sent);
        screen.ShowCode("482913", "PC-7");
        screen.ShowLinked();
        sent.Send(SessionViewWire.ToMessage(ProtocolParser.ParseSession(SessionJson)!.View));
        // What PipeIpcServer.SendConnection sends.
        sent.Send(new IpcMessage(IpcType.Connection, Mode: "online"));
        sent.Send(new IpcMessage(IpcType.Connection, Mode: "offline"));
        // All frames go out in one burst, and the pipe keeps their order.
        foreach (var message in sent.Sent) await server.WriteAsync(IpcCodec.Encode(message));
        await server.FlushAsync();

        // The two connection frames are written last, so once both are seen the earlier frames
        // have been read.
        Assert.True(Rig.Eventually(() => { lock (online) return online.Count == 2; }));
        Assert.Equal(["display DisplayInfo { LoungeName = Lounge, DeviceName = PC-7, Locale = ar }", "show", "warn 90", "hide"],
            overlay.Calls);
        Assert.Equal([TimeSpan.FromSeconds(45), null], countdown.Shown);
        Assert.Equal(["482913 PC-7", "LINKED"], pairing.Shown);
        // The session view arrives decoded from its wire form.
        Assert.Equal(("PC-7", 1, "EGP"), (view!.Devices[0].Name, view.Items.Count, view.Currency));
        Assert.Equal([true, false], online);

        using var rig = new Rig();
        // A hash at index 0 and a stop password, so the answers below come from real controllers.
        rig.Emergency.OnHashes(0, [Rig.Hash("12345678901234")]);
        rig.Stop.OnPassword(new StopPasswordMessage(1, Rig.StopHash("owner-pass"), null!));
        // Reads one request and writes one reply in PipeIpcServer's shape: the result name
        // lower-cased in Code and any lockout seconds in SecondsLeft. Any request that is not an
        // emergency is handled as a stop request.
        async Task Answer()
        {
            var request = await Read(server);
            var answer = request.Type == IpcType.Emergency
                ? rig.Emergency.TryCode(request.Code!) is var e
                    ? new IpcMessage(IpcType.EmergencyResult, Code: e.Result.ToString().ToLowerInvariant(), SecondsLeft: e.LockoutSeconds) : null
                : rig.Stop.TryStop(request.Code!, request.Mode == "full" ? StopMode.Full : StopMode.Pause, request.Minutes) is var s
                    ? new IpcMessage(IpcType.StopResult, Code: s.Outcome.ToString().ToLowerInvariant(), SecondsLeft: s.LockoutSeconds) : null;
            await server.WriteAsync(IpcCodec.Encode(answer!));
            await server.FlushAsync();
        }

        // Started before each TryAsync so a reader is waiting when the request is written;
        // awaiting it afterwards finishes each exchange before the next begins.
        var answered = Answer();
        Assert.Equal(new EmergencyAttempt(EmergencyResult.Wrong), await client.TryAsync("00000000000000"));
        await answered;
        answered = Answer();
        Assert.Equal(new EmergencyAttempt(EmergencyResult.Opened), await client.TryAsync("12345678901234"));
        await answered;
        answered = Answer();
        // A stop request carries a mode and minutes, and the controller ends up in Pause mode.
        Assert.Equal(new StopAttempt(StopOutcome.Opened), await client.TryAsync(new StopRequest("owner-pass", StopMode.Pause, 30)));
        await answered;
        Assert.Equal(StopMode.Pause, rig.Stop.Mode);

        await stop.CancelAsync();
        // Cancelling surfaces as OperationCanceledException from RunAsync.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
    }

    [Fact]
    public void The_codec_refuses_oversized_frames_unknown_types_control_characters_and_stray_payloads()
    {
        byte[] Body(string json) => System.Text.Encoding.UTF8.GetBytes(json);

        // Encoding refuses a 5000-character field and a Payload on a Show with ArgumentException.
        Assert.Throws<ArgumentException>(() => IpcCodec.Encode(new IpcMessage(IpcType.Show, LoungeName: new string('x', 5000))));
        Assert.Throws<ArgumentException>(() => IpcCodec.Encode(new IpcMessage(IpcType.Show, Payload: "{}")));
        // A length header of zero or above MaxFrameBytes is refused before any body is read.
        Assert.Null(IpcCodec.ReadLength(BitConverter.GetBytes(IpcCodec.MaxFrameBytes + 1)));
        Assert.Null(IpcCodec.ReadLength(BitConverter.GetBytes(0)));
        Assert.Null(IpcCodec.Decode(new byte[IpcCodec.MaxFrameBytes + 1]));
        // Decode returns null for an unknown type name, a numeric type string, a control character
        // in text, a locale outside the allowed set, a payload on a type without one, a connection
        // mode other than online or offline, and a stop for zero minutes.
        Assert.Null(IpcCodec.Decode(Body("""{"type":"reboot"}""")));
        Assert.Null(IpcCodec.Decode(Body("""{"type":"99"}""")));
        Assert.Null(IpcCodec.Decode(Body("""{"type":"show","loungeName":"Lounge\nPC"}""")));
        Assert.Null(IpcCodec.Decode(Body("""{"type":"show","locale":"fr"}""")));
        Assert.Null(IpcCodec.Decode(Body("""{"type":"hide","payload":"{}"}""")));
        Assert.Null(IpcCodec.Decode(Body("""{"type":"connection","mode":"maybe"}""")));
        Assert.Null(IpcCodec.Decode(Body("""{"type":"stop","code":"x","minutes":0}""")));
        // A plain show with only a lounge name decodes.
        Assert.Equal(IpcType.Show, IpcCodec.Decode(Body("""{"type":"show","loungeName":"Lounge"}"""))!.Type);
    }
}
