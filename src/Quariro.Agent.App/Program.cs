using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using Quariro.Agent.Core.Hardening;
using Quariro.Agent.Core.Supervision;
using Quariro.Agent.Windows;
using Quariro.Agent.Windows.Ipc;
using Quariro.Agent.Windows.Ui;

namespace Quariro.Agent.App;

public static partial class Program
{
    private static string Version =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    // WinExe runs without a console, so `doctor` and `policies` would print into the void.
    [DllImport("kernel32.dll")]
    private static extern bool FreeConsole();

    [STAThread]
    public static int Main(string[] args)
    {
        // With no arguments the agent runs in "run" mode.
        string mode = args.FirstOrDefault() ?? "run";
        try
        {
            return mode switch
            {
                "run" => Run(),
                "service" => Service.Run(args, Version),
                "overlay" => RunOverlay(),
                "doctor" => Doctor(args),
                "policies" => Policies(args),
                "resume" => Resume(),
                _ => Usage(),
            };
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException maps to exit code 2; other exceptions are not caught
            // here.
            Console.Error.WriteLine(ex.Message);
            return 2;
        }
    }

    private static int Usage()
    {
        Console.Error.WriteLine(
            "usage: quariro-agent run | service | overlay | doctor --sid <sid>" +
            " | policies apply|restore|reapply --sid <sid> [--allow-admin] | resume");
        // Exit code 64 marks a usage error, distinct from 2 for a failed command.
        return 64;
    }

    private static string Option(string[] args, string name)
    {
        // Takes the token after the first occurrence of the name, even if that token is another
        // option. A name given last, with no value, throws.
        return args.SkipWhile(a => a != name).Skip(1).FirstOrDefault()
            ?? throw new InvalidOperationException($"missing {name}");
    }

    /// <summary>Wires the strip to the overlay's unlock and locale changes.</summary>
    private static void WireStrip(SessionStripHost strip, WpfOverlayHost overlay)
    {
        overlay.UnlockedChanged += strip.OnUnlocked;
        overlay.LocaleChanged += strip.SetLocale;
    }

    /// <summary>The overlay's one-time pairing screen language.</summary>
    private static string PairingLocale() => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ar" ? "ar" : "en";

    /// <summary>An HTTP client for the configured server, 15 seconds per request.</summary>
    private static HttpClient NewHttp(AgentConfig config) => new()
    {
        BaseAddress = config.ApiBaseUrl,
        Timeout = TimeSpan.FromSeconds(15),
    };

    /// <summary>
    /// The overlay's input thread: one length-prefixed pipe session, with emergency requests
    /// travelling to the authority and verdicts (password, unlock with countdown,
    /// restart, power off, stop) streamed back. No polling anywhere: blocked reads in
    /// both directions.
    /// </summary>
    private static int RunOverlay()
    {
        FreeConsole();
        // Closing overlay windows must not end the process; only the pipe task below ends it.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var overlay = new WpfOverlayHost(app.Dispatcher);
        var strip = new SessionStripHost(app.Dispatcher, "en");
        using var aboutTray = new AboutTray(() => overlay.Locale, strip);
        WireStrip(strip, overlay);
        var client = new PipeOverlayClient(
            overlay,
            new WpfPairingScreen(app.Dispatcher, PairingLocale()),
            new WpfShutdownCountdown(app.Dispatcher, () => overlay.Locale));
        client.SessionViewReceived += strip.OnSessionView;
        client.ConnectionChanged += connected => strip.SetOffline(!connected);
        overlay.SetEmergencyGateway(client);
        // The overlay's Stop relays to the service.
        overlay.SetStopGateway(client);
        // The pipe session blocks on reads, so it runs off the dispatcher thread.
        _ = Task.Run(async () =>
        {
            try
            {
                await client.RunAsync(CancellationToken.None);
            }
            catch (Exception)
            {
                // The service closed the pipe (the stop or Restart grace ended), or the session
                // failed on anything else. Wind down instead of committing a window that can no
                // longer be closed.
            }
            // Shutdown has to run on the dispatcher thread, hence the Invoke.
            app.Dispatcher.Invoke(() => app.Shutdown(1));
        });
        // Returns the code given to Shutdown, so the process exits 1 once the pipe session ends.
        return app.Run();
    }

    /// <summary>
    /// The administrator's recovery path: on an elevated console, ask the password,
    /// send it to the service, and print the typed outcome. A non-administrator
    /// console refuses before the password is even read.
    /// </summary>
    private static int Resume()
    {
        // Checks the current token. A non-elevated console under UAC has the administrator role
        // filtered out, so it counts as non-administrator.
        bool administrator = new WindowsPrincipal(WindowsIdentity.GetCurrent())
            .IsInRole(WindowsBuiltInRole.Administrator);
        return ResumeCommand.RunAsync(
                administrator, ReadPasswordWithoutEcho, new AdminPipeClient(), Console.Out, Console.Error)
            .GetAwaiter().GetResult();
    }

    /// <summary>Reads a line with characters masked, or null when cancelled.</summary>
    private static string? ReadPasswordWithoutEcho()
    {
        Console.Error.Write("Password: ");
        var buffer = new System.Text.StringBuilder();
        while (true)
        {
            // Intercepted keys are not echoed, and no mask character is printed either.
            ConsoleKeyInfo key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter)
            {
                break;
            }

            if (key.Key == ConsoleKey.Escape)
            {
                return null;
            }

            if (key.Key == ConsoleKey.Backspace)
            {
                if (buffer.Length > 0)
                {
                    // Backspace on an empty buffer is ignored.
                    buffer.Length--;
                }
            }
            else if (!char.IsControl(key.KeyChar))
            {
                // Input is capped at 80 characters; further keys are silently dropped.
                if (buffer.Length < IpcCodec.MaxTextChars)
                {
                    buffer.Append(key.KeyChar);
                }
            }
        }

        // Enter was not echoed, so the line break is written here.
        Console.Error.WriteLine();
        return buffer.ToString();
    }

    /// <summary>
    /// Prints the Doctor report as JSON for the operator or the tests. Overlay liveness is
    /// probed from the command line so the core stays free of process APIs.
    /// Needs elevation for the registry reads.
    /// </summary>
    private static int Doctor(string[] args)
    {
        string sid = Option(args, "--sid");
        var doctor = new Doctor(
            new WindowsRegistryFacade(),
            new WindowsAccountInspector(),
            new WindowsSystemProbe(ProgramDataFolder.DefaultPath, OverlayRunning));
        // Web defaults serialize property names in camelCase.
        Console.WriteLine(JsonSerializer.Serialize(
            doctor.Examine(sid),
            new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true }));
        return 0;
    }

    /// <summary>
    /// The overlay process's main module is ours: another one, outside this process and outside
    /// session 0 where the service runs, means it is alive.
    /// </summary>
    private static bool OverlayRunning() =>
        System.Diagnostics.Process.GetProcessesByName("quariro-agent")
            .Any(p => p.Id != Environment.ProcessId && p.SessionId != 0);

    /// <summary>
    /// Applies or restores the customer's registry policies. Never applies to an
    /// administrator.
    /// </summary>
    private static int Policies(string[] args)
    {
        // args[1] is the action. When it is missing, the exception becomes exit code 2.
        string action = args.ElementAtOrDefault(1)
            ?? throw new InvalidOperationException("policies needs apply, restore or reapply");
        // Read before the action is checked, so an unknown action without --sid exits 2 instead of
        // printing usage.
        string sid = Option(args, "--sid");
        var accounts = new WindowsAccountInspector();
        var journal = new FilePolicyJournal(
            Path.Combine(ProgramDataFolder.Ensure(), "policy-journal.json"));
        var applier = new PolicyApplier(new WindowsRegistryFacade(), accounts, journal);
        switch (action)
        {
            case "apply":
                AccountVerdict verdict = AccountCheck.Evaluate(
                    accounts.IsAdministrator(sid),
                    args.Contains("--allow-admin"));
                if (verdict == AccountVerdict.Refused)
                {
                    throw new InvalidOperationException(
                        "That account is an administrator. Use a standard customer account (policies are never written for an administrator).");
                }

                // Nothing is written in this case, but the command still exits 0.
                if (verdict == AccountVerdict.Weak)
                {
                    Console.Error.WriteLine(
                        "Administrator allowed: the policies are NOT applied and this PC is reported weak.");
                }
                else
                {
                    applier.Apply(sid);
                }

                break;
            case "restore":
                applier.Restore(sid);
                break;
            case "reapply":
                // Reapply yields each value it had to restore.
                foreach (var value in applier.Reapply(sid))
                {
                    Console.WriteLine($"restored {value.Name}");
                }

                break;
            default:
                return Usage();
        }

        return 0;
    }
}
