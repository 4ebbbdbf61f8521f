using System.IO.Pipes;
using System.Text.Json;
using Quariro.Agent.Core.Emergency;
using Quariro.Agent.Core.Protocol;
using Quariro.Agent.Windows.Native;

namespace Quariro.Agent.Windows.Ipc;

/// <summary>Maps the StopOutcome codes on the admin pipe back to the enum.</summary>
internal static class AdminPipe
{
    /// <summary>
    /// Any unrecognised code, including an empty one, maps to Wrong.
    /// </summary>
    public static StopOutcome ParseOutcome(string code) => code switch
    {
        "opened" => StopOutcome.Opened,
        "lockedout" => StopOutcome.LockedOut,
        "notavailable" => StopOutcome.NotAvailable,
        "badformat" => StopOutcome.BadFormat,
        _ => StopOutcome.Wrong,
    };
}
