namespace Quariro.Agent.Windows;

using System.Diagnostics;

/// Runs a PowerShell command and reports whether it exited cleanly. The QoS cmdlets have no .NET API, so this is the only way to reach them.
public sealed class PowerShellRunner : IPowerShellRunner
{
    public bool Run(string script)
    {
        var info = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // The script goes in as a single argument after -Command, with no manual quoting.
        foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", script })
        {
            info.ArgumentList.Add(argument);
        }

        using var process = Process.Start(info);
        if (process is null)
        {
            return false;
        }

        // A command still running after 30 seconds is killed and counts as failed.
        if (!process.WaitForExit(30_000))
        {
            process.Kill(entireProcessTree: true);
            return false;
        }
        return process.HasExited && process.ExitCode == 0;
    }
}
