/*
 * Builds the agent and its overlay in the user's session, then blocks on the WPF dispatcher until
 * an explicit shutdown and returns app.Run's exit code. A loaded config selects a Socket.IO
 * transport to its API address. Without one the agent runs on an offline transport and never
 * pairs. The emergency and stop controllers share one EntryLockout and reach the overlay through
 * direct gateways, and runtime events feed the overlay and the session strip. The shutdown
 * coordinator and the runtime refer to each other through nullable locals captured by lambdas, so
 * the construction order below matters.
 */
using System.Diagnostics;
using System.Windows;
using Quariro.Agent.Core.Emergency;
using Quariro.Agent.Core.Hardening;
using Quariro.Agent.Core.Infrastructure;
using Quariro.Agent.Core.Net;
using Quariro.Agent.Core.Planning;
using Quariro.Agent.Core.Protocol;
using Quariro.Agent.Core.Runtime;
using Quariro.Agent.Core.Time;
using Quariro.Agent.Windows;
using Quariro.Agent.Windows.Ui;

namespace Quariro.Agent.App;

public static partial class Program
{
    /// <summary>
    /// The agent and its overlay in one process in the signed-in user's session: AgentWorker's
    /// composition without what only the service has (pipes, admin pipe, launcher, supervisor,
    /// session watch, policy keeper). The WPF pieces stand where the service has their pipe twins.
    /// </summary>
    private static int Run()
    {
        FreeConsole();
        var folder = ProgramDataFolder.Ensure();
        // Null when config.json is missing or invalid; the transport choice and the pairing check
        // both branch on that null.
        var config = AgentConfig.TryLoad(folder);
        var credentials = new DpapiCredentialStore(folder);
        var clock = new SystemAgentClock();

        IAgentTransport transport = config is not null
            ? new SocketIoTransport(config.ApiBaseUrl, config.AllowInsecureDevelopment)
            : new OfflineTransport();
        var outbox = new TransportOutbox(transport);

        // Both controllers receive this same instance, backed by entry-lockout.json in the data
        // folder.
        var entryLockout = new EntryLockout(
            new FileLockoutStore(Path.Combine(folder, "entry-lockout.json")), clock);
        var emergency = new EmergencyController(
            new FileEmergencyStore(Path.Combine(folder, "emergency.json")), clock, outbox,
            lockout: entryLockout);
        var stop = new StopController(new FileStopStore(Path.Combine(folder, "stop.json")), clock, outbox,
            lockout: entryLockout);

        // Closing overlay windows must not end the process: the agent runs for the whole session.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var overlay = new WpfOverlayHost(app.Dispatcher);
        var strip = new SessionStripHost(app.Dispatcher, "en");
        using var aboutTray = new AboutTray(() => overlay.Locale, strip);
        WireStrip(strip, overlay);
        overlay.SetEmergencyGateway(new DirectEmergencyGateway(emergency));
        overlay.SetStopGateway(new DirectStopGateway(stop));

        // Declared before the coordinator so its lambda can capture it; until the assignment
        // below, that lambda reports false.
        AgentRuntime? runtime = null;
        ShutdownCoordinator? coordinator = null;
        coordinator = new ShutdownCoordinator(
            new ProcessShutdownStarter(),
            new WpfShutdownCountdown(app.Dispatcher, () => overlay.Locale),
            outbox,
            WindowsShutdown.Normal,
            WindowsShutdown.Forced,
            () => runtime?.CurrentAction == PlannedAction.Unlock);
        var stopEffects = new StopPolicyEffects(null, () => coordinator?.CancelPending());

        runtime = new AgentRuntime(
            new WindowsAdapter(overlay, coordinator), new FileStateCache(Path.Combine(folder, "state.json")),
            outbox, clock, credentials, emergency, stop, stopEffects);
        runtime.DisplayReceived += overlay.SetDisplay;
        runtime.SessionViewChanged += strip.OnSessionView;
        runtime.DesiredStateApplied += state =>
        {
            // An unlocked desired state cancels any shutdown the coordinator has pending.
            if (state.Desired.Mode == DesiredMode.Unlocked) coordinator.CancelPending();
        };

        var host = new AgentHost(runtime, transport, credentials, new AgentHostOptions
        {
            AgentVersion = Version,
            OnFault = fault => Trace.TraceError("quariro-agent fault: " + fault),
        });
        // Subscribing first and then setting the strip from IsConnected means a change landing
        // between the two is still shown.
        host.ConnectionChanged += connected => strip.SetOffline(!connected);
        strip.SetOffline(!host.IsConnected);
        // The link and pairing run off the dispatcher thread, which belongs to the windows.
        _ = Task.Run(() => host.RunAsync(CancellationToken.None));

        // Pairing starts only with no stored token, a readable link store and a config giving the
        // API address.
        if (credentials.Token is null && !credentials.LinkUnreadable && config is not null)
        {
            var pairing = new PairingFlow(new HttpPairingApi(NewHttp(config)), credentials, clock, Version,
                Environment.MachineName, null, stop.Wipe);
            _ = Task.Run(() => pairing.RunAsync(new WpfPairingScreen(app.Dispatcher, PairingLocale()), CancellationToken.None));
        }

        return app.Run();
    }
}
