/*
 * Test doubles for the agent's edges, plus Rig, which assembles the core the way the service does.
 * Rig uses a temporary data folder, file stores for the lockout, emergency, stop and state data, a
 * shutdown coordinator that records instead of running shutdown.exe, and IpcOverlay under
 * WindowsAdapter writing to a RecordingIpc. Each recorder locks its list because link and pipe
 * tests feed it from other threads while the test reads. Tests build a Rig, call Runtime.Start,
 * push server messages through Rig.State or a transport, then inspect Recorded, Ipc, Starter and
 * Countdown; disposing the Rig deletes its folder.
 */
using Quariro.Agent.Core.Emergency;
using Quariro.Agent.Core.Hardening;
using Quariro.Agent.Core.Infrastructure;
using Quariro.Agent.Core.Protocol;
using Quariro.Agent.Core.Runtime;
using Quariro.Agent.Core.Supervision;
using Quariro.Agent.Core.Time;
using Quariro.Agent.Windows;
using Quariro.Agent.Windows.Ipc;

namespace Quariro.Agent.Tests;

/// <summary>A clock the test moves by hand; wall and monotonic time move together unless told otherwise.</summary>
public sealed class ManualClock : IAgentClock
{
    /// <summary>
    /// These are only start values; Advance moves both by the same amount, while setting either
    /// property alone lets wall and monotonic time drift apart.
    /// </summary>
    public DateTimeOffset WallNow { get; set; } = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);
    public long MonotonicMs { get; set; } = 1_000_000;

    public void Advance(TimeSpan by)
    {
        WallNow += by;
        // The cast drops any fraction of a millisecond.
        MonotonicMs += (long)by.TotalMilliseconds;
    }
}

/// <summary>The outbox's wire: what the agent would have told the server, by event name.</summary>
public sealed class RecordingOutbox : IAgentOutbox
{
    public List<(string Name, object Payload)> Sent { get; } = new();

    /// <summary>
    /// Filters a copy taken under the lock, so callers can enumerate the result while other threads
    /// keep sending.
    /// </summary>
    public IEnumerable<T> Of<T>() { lock (Sent) return Sent.Select(s => s.Payload).OfType<T>().ToList(); }

    private void Add(string name, object payload) { lock (Sent) Sent.Add((name, payload)); }

    public void SendAck(AckMessage message) => Add("ack", message);
    public void SendCommandAck(CommandAckMessage message) => Add("commandAck", message);
    public void SendEvent(AgentEventMessage message) => Add("event", message);
    public void SendEmergencyUsed(EmergencyUsedMessage message) => Add("emergencyUsed", message);
    public void SendProgramStopped(ProgramStoppedMessage message) => Add("programStopped", message);
    public void SendProgramResumed(ProgramResumedMessage message) => Add("programResumed", message);
    /// <summary>
    /// Recorded with an empty payload; the task completes at once.
    /// </summary>
    public Task SendStoppingAsync() { Add("stopping", new { }); return Task.CompletedTask; }
}

/// <summary>What the service side hands to the overlay pipe.</summary>
public sealed class RecordingIpc : IIpcOutbox
{
    public List<IpcMessage> Sent { get; } = new();
    public void Send(IpcMessage message) { lock (Sent) Sent.Add(message); }
    /// <summary>
    /// Null until anything is sent.
    /// </summary>
    public IpcMessage? Last { get { lock (Sent) return Sent.LastOrDefault(); } }
}

/// <summary>The process starter at the OS edge: records the shutdown.exe call instead of making it.</summary>
public sealed class RecordingStarter : IProcessStarter
{
    public List<ShutdownCall> Calls { get; } = new();
    public void Start(ShutdownCall call) { lock (Calls) Calls.Add(call); }
}

/// <summary>
/// Close is recorded as a null entry, so a countdown shown for 45 s and then closed reads as [45 s,
/// null].
/// </summary>
public sealed class RecordingCountdown : IShutdownCountdown
{
    public List<TimeSpan?> Shown { get; } = new();
    public void Show(TimeSpan duration) { lock (Shown) Shown.Add(duration); }
    public void Close() { lock (Shown) Shown.Add(null); }
}

/// <summary>
/// The core as AgentWorker joins it, less the Windows edge: controllers sharing one EntryLockout
/// on file stores, IpcOverlay under WindowsAdapter, the shutdown coordinator, the state cache.
/// </summary>
public sealed class Rig : IDisposable
{
    public readonly string Folder;
    public readonly ManualClock Clock;
    public readonly IAgentOutbox Outbox;
    public readonly RecordingIpc Ipc = new();
    public readonly RecordingStarter Starter = new();
    public readonly RecordingCountdown Countdown = new();
    public readonly ICredentialStore Credentials;
    public readonly EntryLockout Lockout;
    public readonly EmergencyController Emergency;
    public readonly StopController Stop;
    public readonly ShutdownCoordinator Coordinator;
    public readonly AgentRuntime Runtime;

    public Rig(string? folder = null, ManualClock? clock = null, IAgentOutbox? outbox = null,
        ICredentialStore? credentials = null, PolicyKeeper? keeper = null, IBandwidthLimiter? limiter = null)
    {
        // Any argument left null gets a fresh default; a folder passed in is still deleted on
        // Dispose.
        Folder = folder ?? Directory.CreateTempSubdirectory("quariro-").FullName;
        Clock = clock ?? new ManualClock();
        Outbox = outbox ?? new RecordingOutbox();
        // The default credentials already hold a token, so the rig starts with one stored.
        if (credentials is null)
        {
            var store = new InMemoryCredentialStore();
            store.SetToken("token-1");
            credentials = store;
        }
        Credentials = credentials;
        Lockout = new EntryLockout(new FileLockoutStore(Path.Combine(Folder, "entry-lockout.json")), Clock);
        Emergency = new EmergencyController(new FileEmergencyStore(Path.Combine(Folder, "emergency.json")), Clock, Outbox, lockout: Lockout);
        Stop = new StopController(new FileStopStore(Path.Combine(Folder, "stop.json")), Clock, Outbox, lockout: Lockout);
        // Captured by the coordinator's lambda before assignment, as in Program.Run; until then
        // that lambda yields false.
        AgentRuntime? runtime = null;
        Coordinator = new ShutdownCoordinator(Starter, Countdown, Outbox, WindowsShutdown.Normal, WindowsShutdown.Forced,
            () => runtime?.CurrentAction == Core.Planning.PlannedAction.Unlock);
        var overlay = new IpcOverlay(Ipc);
        // The limiter reaches WindowsAdapter only when a test supplies one, and is null otherwise.
        runtime = new AgentRuntime(new WindowsAdapter(overlay, Coordinator, limiter),
            new FileStateCache(Path.Combine(Folder, "state.json")), Outbox, Clock, Credentials, Emergency, Stop,
            new StopPolicyEffects(keeper, Coordinator.CancelPending));
        runtime.DisplayReceived += overlay.SetDisplay;
        runtime.DesiredStateApplied += state =>
        {
            if (state.Desired.Mode == DesiredMode.Unlocked) Coordinator.CancelPending();
        };
        Runtime = runtime;
    }

    /// <summary>
    /// A cast, so it throws when the Rig was built with another outbox, such as a TransportOutbox.
    /// </summary>
    public RecordingOutbox Recorded => (RecordingOutbox)Outbox;

    public void Dispose() => Directory.Delete(Folder, recursive: true);

    /// <summary>A state message as the server sends it, through the protocol parser.</summary>
    public static StateMessage State(long seq, string mode, DateTimeOffset serverNow, string extra = "") =>
        ProtocolParser.ParseState($$$"""
            {"version":"v{{{seq}}}","seq":{{{seq}}},"serverNow":"{{{serverNow:O}}}",
             "desired":{"mode":"{{{mode}}}"{{{extra}}}},
             "display":{"loungeName":"Lounge","deviceName":"PC-7","locale":"en"}}
            """)!;

    /// <summary>A small scrypt cost keeps the tests quick.</summary>
    public static string Hash(string digits) => EmergencyHash.Create(digits, new byte[16], 16, 1, 1);

    public static string StopHash(string password) => StopPasswordHash.Create(password, new byte[16], 16, 1, 1);

    /// <summary>
    /// Polls every 20 ms on the monotonic tick count, then checks once more after the deadline so a
    /// condition met at the last moment still counts.
    /// </summary>
    public static bool Eventually(Func<bool> condition, int milliseconds = 10_000)
    {
        var until = Environment.TickCount64 + milliseconds;
        while (Environment.TickCount64 < until)
        {
            if (condition()) return true;
            Thread.Sleep(20);
        }
        return condition();
    }
}
