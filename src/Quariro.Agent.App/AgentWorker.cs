using System.Diagnostics;
using System.Net.Http;
using Microsoft.Extensions.Hosting;
using Quariro.Agent.Core.Emergency;
using Quariro.Agent.Core.Hardening;
using Quariro.Agent.Core.Infrastructure;
using Quariro.Agent.Core.Net;
using Quariro.Agent.Core.Planning;
using Quariro.Agent.Core.Protocol;
using Quariro.Agent.Core.Runtime;
using Quariro.Agent.Core.Supervision;
using Quariro.Agent.Core.Time;
using Quariro.Agent.Windows;
using Quariro.Agent.Windows.Ipc;
using Quariro.Agent.Windows.Native;

namespace Quariro.Agent.App;

/// <summary>
/// Composition root of quariro-agent. Pairing on first run, the pipe to the overlay, the
/// supervisor that keeps overlays alive, and the WebSocket link. Only emergency, stop and
/// shutdown cross into the runtime; everything else goes through its interfaces.
/// </summary>
internal sealed class AgentWorker : BackgroundService
{
    private readonly string _version;
    private readonly IHostApplicationLifetime _lifetime;

    public AgentWorker(string version, IHostApplicationLifetime lifetime)
    {
        _version = version;
        _lifetime = lifetime;
    }

    /// <summary>Whether the worker crashed; the entry point turns this into the exit code.</summary>
    public static bool Failed { get; private set; }

    /// <summary>Examines the console user's hardening state, or null when nobody is signed in.</summary>
    private static DoctorReport? ReadHardening(string folder)
    {
        // No console user means no profile to examine, so the caller gets null rather than a
        // report.
        string? sid = ActiveSession.UserSid();
        if (sid is null) return null;
        // The process count includes this one, so the predicate is true only while another process
        // with the same name is running.
        return new Doctor(
            new WindowsRegistryFacade(),
            new WindowsAccountInspector(),
            new WindowsSystemProbe(folder, () => Process.GetProcessesByName("quariro-agent").Length > 1))
            .Examine(sid);
    }

    /// <summary>The policy keeper, only when policies were switched on for this machine.</summary>
    private static PolicyKeeper? CreatePolicyKeeper(string folder)
    {
        // Only the marker file's presence counts; its contents are never read.
        if (!File.Exists(Path.Combine(folder, "policies.enabled"))) return null;
        return new PolicyKeeper(
            new PolicyApplier(
                new WindowsRegistryFacade(),
                new WindowsAccountInspector(),
                new FilePolicyJournal(Path.Combine(folder, "policy-journal.json"))),
            ActiveSession.UserSid);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await RunAsync(stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Normal shutdown.
        }
        catch (Exception)
        {
            // A crashed worker must leave the service in an error state instead of reporting a
            // clean SERVICE STOPPED, and its detail must not reach the event log.
            Failed = true;
            // Exit code 1 with StopApplication makes the host stop with a failure instead of
            // idling with a dead worker.
            Environment.ExitCode = 1;
            _lifetime.StopApplication();
        }
    }

    /// <summary>Builds the runtime, supervisor and link, and runs until the host stops.</summary>
    private async Task RunAsync(CancellationToken stoppingToken)
    {
        var folder = ProgramDataFolder.Ensure();
        var config = AgentConfig.TryLoad(folder);
        var credentials = new DpapiCredentialStore(folder);
        var clock = new SystemAgentClock();

        // Transport before the outbox: the outbox buffers whatever the transport sends.
        IAgentTransport transport = config is not null
            ? new SocketIoTransport(config.ApiBaseUrl, config.AllowInsecureDevelopment)
            : new OfflineTransport();
        var outbox = new TransportOutbox(transport);

        // The launcher before the pipe: the pipe reports the pid of the overlay it launched.
        var launcher = new SessionProcessLauncher(Environment.ProcessPath!, "overlay");

        // Emergency and stop are the only commands the worker handles itself. They run synchronously
        // on the pipe thread, as required when the overlay reads the answer blocking.
        var entryLockout = new EntryLockout(
            new FileLockoutStore(Path.Combine(folder, "entry-lockout.json")), clock);
        var emergency = new EmergencyController(
            new FileEmergencyStore(Path.Combine(folder, "emergency.json")), clock, outbox,
            lockout: entryLockout);
        var stop = new StopController(new FileStopStore(Path.Combine(folder, "stop.json")), clock, outbox,
            lockout: entryLockout);
        // Declared with await using so the pipe is disposed when RunAsync returns, after the loop
        // and the awaited tasks.
        await using var pipe = new PipeIpcServer(
            () => launcher.LaunchedProcessId,
            raw => emergency.TryCode(raw),
            request => stop.TryStop(request.Text, request.Mode, request.Minutes));
        await using var adminPipe = new AdminPipeServer(password => stop.TryResume(password));

        var overlay = new IpcOverlay(pipe);
        var countdown = new IpcCountdown(pipe);
        var policyKeeper = CreatePolicyKeeper(folder);

        // Declared before the coordinator so its predicate can capture the variable. Until the
        // runtime is assigned, that predicate reads null and so returns false.
        AgentRuntime? runtime = null;
        ShutdownCoordinator? coordinator = null;
        coordinator = new ShutdownCoordinator(
            new ProcessShutdownStarter(),
            countdown,
            outbox,
            WindowsShutdown.Normal,
            WindowsShutdown.Forced,
            () => runtime?.CurrentAction == PlannedAction.Unlock);
        // The lambda reads the coordinator at call time, so it sees the instance assigned above.
        var stopEffects = new StopPolicyEffects(policyKeeper, () => coordinator?.CancelPending());

        runtime = new AgentRuntime(
            new WindowsAdapter(overlay, coordinator, limiter: null), new FileStateCache(Path.Combine(folder, "state.json")),
            outbox, clock, credentials, emergency, stop, stopEffects);
        runtime.DisplayReceived += overlay.SetDisplay;
        runtime.SessionViewChanged += pipe.SendSession;
        runtime.DesiredStateApplied += state =>
        {
            // Unlocking cancels any pending shutdown, so a countdown started earlier does not run
            // to completion.
            if (state.Desired.Mode == DesiredMode.Unlocked) coordinator.CancelPending();
        };

        // Passed to the policy keeper on each tick to report tampering.
        Action reportTamper = () => outbox.SendEvent(new AgentEventMessage("tamper"));
        var supervisor = new Supervisor(
            launcher,
            new WindowsSessionLocker(),
            clock,
            () => runtime?.CurrentAction,
            () => outbox.SendEvent(new AgentEventMessage("tamper")));

        pipe.Start();
        adminPipe.Start();
        supervisor.Start();

        var host = new AgentHost(runtime, transport, credentials, new AgentHostOptions
        {
            AgentVersion = _version,
            HardeningReport = () => ReadHardening(folder),
            OnFault = fault => Trace.TraceError("quariro-agent fault: " + fault),
        });
        host.ConnectionChanged += pipe.SendConnection;
        // The event reports only changes, so the current state is pushed once to give the overlay
        // a starting value.
        pipe.SendConnection(host.IsConnected);
        // The link runs in the background while the loop below runs. It is awaited only at the
        // end, together with pairing.
        var link = host.RunAsync(stoppingToken);

        // Pairing only on an unpaired machine with a configured server; a stored link that
        // cannot be read is not treated as unpaired.
        Task pairingTask;
        if (credentials.Token is not null || credentials.LinkUnreadable || config is null)
        {
            pairingTask = Task.CompletedTask;
        }
        else
        {
            // Pairing calls are capped at 15 seconds each, so a server that does not answer cannot
            // hold the flow indefinitely.
            var pairingApi = new HttpPairingApi(new HttpClient
            {
                BaseAddress = config.ApiBaseUrl,
                Timeout = TimeSpan.FromSeconds(15),
            });
            pairingTask = new PairingFlow(pairingApi, credentials, clock, _version, Environment.MachineName, null, stop.Wipe)
                .RunAsync(new IpcPairingScreen(pipe), stoppingToken);
        }

        // One tick: drop what the steward closed, relaunch what is missing, and answer a
        // session change at once so no session is left unguarded for a poll interval.
        uint session = ActiveSession.Id();
        // Polls every 500 ms. Supervision, session checks and policy upkeep all run on this one
        // thread.
        while (!stoppingToken.IsCancellationRequested)
        {
            supervisor.Tick();

            uint nowSession = ActiveSession.Id();
            if (nowSession != session)
            {
                session = nowSession;
                supervisor.OnSessionChange();
            }

            policyKeeper?.Tick(clock, reportTamper);

            try
            {
                await Task.Delay(500, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // A break rather than a throw lets the cleanup below run on shutdown.
                break;
            }
        }

        // Overlays stop being supervised before the worker waits for the link and pairing to
        // finish.
        supervisor.Stop();
        // Faults from either task surface here and reach the catch in ExecuteAsync. Cancellation
        // on shutdown is absorbed there as a normal stop.
        await Task.WhenAll(link, pairingTask).ConfigureAwait(false);
    }
}
