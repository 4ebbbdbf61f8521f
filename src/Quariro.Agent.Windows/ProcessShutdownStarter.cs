namespace Quariro.Agent.Windows;

using System.Diagnostics;
using Quariro.Agent.Core.Runtime;

/// Starts the installed shutdown binary detached from the agent, so the machine can power down while the loop is being torn apart.
public sealed class ProcessShutdownStarter : IProcessStarter
{
    public void Start(ShutdownCall call)
    {
        var info = new ProcessStartInfo(call.File) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in call.Arguments)
        {
            // ArgumentList quotes each argument on its own, so none is split or merged.
            info.ArgumentList.Add(argument);
        }

        // Disposing releases only the process handle. The started shutdown keeps running after the
        // agent lets go of it.
        using var process = Process.Start(info);
    }
}
