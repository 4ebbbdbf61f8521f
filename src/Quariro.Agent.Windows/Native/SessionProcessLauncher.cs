/*
 * Launches the overlay in the interactive console session and hands back a handle the supervisor
 * can watch. Launch returns null when no console session is attached, throws a Win32Exception with
 * the last error when any token or process step fails, and closes each native handle in nested
 * finally blocks in reverse order of opening. The new process is wrapped in a WatchedProcess,
 * which reports exit through its Exited event and can kill the process.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Quariro.Agent.Core.Supervision;

namespace Quariro.Agent.Windows.Native;

/// <summary>
/// Starts the overlay executable inside the active console session from the
/// SYSTEM service.
///
/// Flow: the token of our own process (SYSTEM, session 0) is duplicated into a
/// PRIMARY token, its session id is rewritten to the active console session, and
/// CreateProcessAsUser starts the requested command line with that token.
/// </summary>
public sealed class SessionProcessLauncher : IOverlayLauncher
{
    private readonly string _exePath;
    private readonly string _arguments;

    public SessionProcessLauncher(string exePath, string arguments)
    {
        _exePath = exePath;
        _arguments = arguments;
    }

    /// <summary>The id of the process most recently started by <see cref="Launch"/>.</summary>
    public int? LaunchedProcessId { get; private set; }

    public IOverlayProcess? Launch()
    {
        var session = WTSGetActiveConsoleSessionId();
        if (session == 0xFFFFFFFF)
            return null;
        if (!OpenProcessToken(Process.GetCurrentProcess().Handle,
            TokenAccess.AssignPrimary | TokenAccess.Duplicate
            | TokenAccess.Query | TokenAccess.AdjustDefault | TokenAccess.AdjustSessionId,
            out var ours))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            if (!DuplicateTokenEx(ours, TokenAccess.MaximumAllowed, IntPtr.Zero,
                SecurityImpersonation, TokenPrimary, out var primary))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                // SetTokenInformation takes the value by reference, so the session id is copied
                // into a local; its length is sizeof(uint), four bytes.
                var information = session;
                if (!SetTokenInformation(primary, TokenSessionIdClass, ref information, sizeof(uint)))
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                // cb must hold the marshalled size of the struct, and winsta0\default is the
                // interactive desktop of the session, where the overlay has to appear.
                var startup = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>(), lpDesktop = @"winsta0\default" };
                // Only the executable path is quoted, so a path with spaces stays one token; for
                // example C:\Program Files\Q\o.exe with arguments --x becomes "C:\Program
                // Files\Q\o.exe" --x, and the arguments are passed unchanged.
                var commandLine = "\"" + _exePath + "\" " + _arguments;
                // The application name is null, so the first token of the command line names the
                // executable; handles are not inherited and the child is started with
                // CREATE_NO_WINDOW.
                if (!CreateProcessAsUser(primary, null, commandLine, IntPtr.Zero, IntPtr.Zero,
                    false, CreateNoWindow, IntPtr.Zero, null, ref startup, out var info))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                // The process is tracked again by id through Process.GetProcessById; its handle is
                // closed only after that, so the id cannot pass to another process in between.
                CloseHandle(info.hThread);
                // This is set before the WatchedProcess is built, so it holds the id even if
                // building the wrapper throws.
                LaunchedProcessId = info.dwProcessId;
                try { return new WatchedProcess(info.dwProcessId); }
                finally { CloseHandle(info.hProcess); }
            }
            finally
            {
                // The primary token is only needed for CreateProcessAsUser, so it is released once
                // the launch has run, whether it succeeded or not.
                CloseHandle(primary);
            }
        }
        finally
        {
            CloseHandle(ours);
        }
    }

    /// <summary>The overlay's process, watched until it leaves on its own.</summary>
    private sealed class WatchedProcess : IOverlayProcess
    {
        private readonly Process _process;

        /// <summary>
        /// Raising is enabled before the handler is attached, and HasExited is checked afterwards,
        /// so an exit that happened before the subscription is still reported.
        /// </summary>
        public WatchedProcess(int id)
        {
            _process = Process.GetProcessById(id);
            _process.EnableRaisingEvents = true;
            _process.Exited += (_, _) => Exited?.Invoke();
            if (_process.HasExited)
                Exited?.Invoke();
        }

        public event Action? Exited;

        /// <summary>
        /// An InvalidOperationException from Process is read as exited, so callers always get an
        /// answer.
        /// </summary>
        public bool HasExited
        {
            get
            {
                try { return _process.HasExited; }
                catch (InvalidOperationException) { return true; }
            }
        }

        /// <summary>
        /// An InvalidOperationException from Kill is swallowed, so Kill can be called without
        /// checking state first.
        /// </summary>
        public void Kill()
        {
            try { _process.Kill(); }
            catch (InvalidOperationException) { }
        }
    }

    /// <summary>
    /// The values are the Win32 TOKEN_* access rights; AdjustSessionId is the right that
    /// SetTokenInformation needs to change the session id.
    /// </summary>
    [Flags]
    private enum TokenAccess : uint
    {
        AssignPrimary = 0x0001, Duplicate = 0x0002, Query = 0x0008,
        AdjustDefault = 0x0080, AdjustSessionId = 0x0100,
        MaximumAllowed = 0x02000000,
    }

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(
        IntPtr process, TokenAccess access, out IntPtr token);

    /// <summary>
    /// SECURITY_IMPERSONATION_LEVEL and TOKEN_TYPE values passed to DuplicateTokenEx to get a
    /// primary token that CreateProcessAsUser accepts.
    /// </summary>
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(
        IntPtr existing, TokenAccess access, IntPtr attributes,
        int impersonation, int type, out IntPtr token);

    /// <summary>
    /// TokenSessionId in the Win32 TOKEN_INFORMATION_CLASS enum.
    /// </summary>
    private const int TokenSessionIdClass = 12;

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(
        IntPtr token, int informationClass, ref uint information, int length);

    private const uint CreateNoWindow = 0x08000000;

    /// <summary>
    /// Field order must match STARTUPINFOW exactly; Unicode CharSet marshals the strings as wide
    /// strings for the W entry point.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars;
        public int dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    private struct ProcessInformation
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(
        IntPtr token, string? application, string commandLine,
        IntPtr processAttributes, IntPtr threadAttributes, bool inherit,
        uint flags, IntPtr environment, string? directory,
        ref StartupInfo startup, out ProcessInformation info);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
