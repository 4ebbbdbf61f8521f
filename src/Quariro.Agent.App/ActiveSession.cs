using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Quariro.Agent.App;

/// <summary>
/// The console session id, asked on every tick of the worker loop.
/// </summary>
internal static class ActiveSession
{
    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out nint token);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    /// <summary>
    /// Called on every tick, so it stays a single native call with no token work.
    /// </summary>
    public static uint Id() => WTSGetActiveConsoleSessionId();

    /// <summary>
    /// The console user's SID, or null when no user token is available for the console session.
    /// </summary>
    public static string? UserSid()
    {
        uint session = WTSGetActiveConsoleSessionId();
        // uint.MaxValue means no session is attached to the console. Without a token there is no
        // user to report either.
        if (session == uint.MaxValue || !WTSQueryUserToken(session, out var token)) return null;
        try
        {
            // WindowsIdentity keeps its own duplicate of the token, so the original handle is
            // closed in finally.
            using var identity = new WindowsIdentity(token);
            return identity.User?.Value;
        }
        finally { CloseHandle(token); }
    }
}
