using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;

namespace Quariro.Agent.Windows.Ui;

/// <summary>Opens an About link in the signed-in user's own browser or mail client — never as SYSTEM, where
/// Session 0 has no one to read it.</summary>
internal static class LinkOpener
{
    public static bool Allowed
    {
        get
        {
            // The identity is looked up afresh on every read and disposed straight after.
            using var identity = WindowsIdentity.GetCurrent();
            return AllowedFor(identity.IsSystem);
        }
    }

    /// <summary>The policy <see cref="Allowed"/> asks, apart from the identity lookup.</summary>
    internal static bool AllowedFor(bool runsAsSystem) => !runsAsSystem;

    public static void Open(string href)
    {
        if (!Allowed)
        {
            return;
        }
        try
        {
            // Shell execute hands the address to whatever the user has registered for its scheme,
            // such as a browser for https or a mail client for mailto.
            Process.Start(new ProcessStartInfo(href) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // A launch that fails, for example because no handler is registered, is ignored. Any
            // other exception still propagates.
            if (ex is Win32Exception or InvalidOperationException)
            {
                return;
            }
            throw;
        }
    }
}
