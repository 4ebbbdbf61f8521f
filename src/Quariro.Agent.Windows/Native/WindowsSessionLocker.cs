using System;
using System.Runtime.InteropServices;
using Quariro.Agent.Core.Supervision;

namespace Quariro.Agent.Windows.Native;

/// <summary>
/// Disconnects the active console session — the Windows lock screen — without
/// starting any process.
/// </summary>
public sealed class WindowsSessionLocker : ISessionLocker
{
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSDisconnectSession(IntPtr server, uint sessionId, bool wait);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSLogoffSession(IntPtr server, uint sessionId, bool wait);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQuerySessionInformation(
        IntPtr server, uint sessionId, int infoClass, out IntPtr buffer, out uint bytes);

    /// <summary>
    /// WTSConnectState in WTS_INFO_CLASS and WTSDisconnected in WTS_CONNECTSTATE_CLASS.
    /// </summary>
    private const int WtsConnectState = 8;
    private const int WtsDisconnected = 4;

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    /// <summary>
    /// The session Lock disconnected. Confirm asks about it, because once it is disconnected the
    /// console gets a session of its own.
    /// </summary>
    private uint _disconnected = 0xFFFFFFFF;

    /// <summary>Disconnects the active console session.</summary>
    public bool Lock()
    {
        var session = _disconnected = WTSGetActiveConsoleSessionId();
        // With wait false the call returns before the disconnect completes; Confirm checks the
        // outcome later.
        return session != 0xFFFFFFFF && WTSDisconnectSession(IntPtr.Zero, session, wait: false);
    }

    /// <summary>Logs off the user of the active console session.</summary>
    public void SignOut()
    {
        var session = WTSGetActiveConsoleSessionId();
        // If no session is attached to the console, nothing is done and no error is reported.
        if (session != 0xFFFFFFFF)
            WTSLogoffSession(IntPtr.Zero, session, wait: false);
    }

    /// <summary>True once Windows itself reports the session that Lock disconnected as disconnected.</summary>
    public bool Confirm()
    {
        var session = _disconnected;
        if (session == 0xFFFFFFFF
            || !WTSQuerySessionInformation(IntPtr.Zero, session, WtsConnectState, out var buffer, out _))
            return false;
        try
        {
            // The buffer holds one int-sized connect state, and it is freed whatever the result.
            return Marshal.ReadInt32(buffer) == WtsDisconnected;
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    /// <summary>No-op: a disconnect holds nothing to release.</summary>
    public void Release() { }
}
