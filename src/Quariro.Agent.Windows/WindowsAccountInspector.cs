namespace Quariro.Agent.Windows;

using System.Runtime.InteropServices;
using System.Security.Principal;
using Quariro.Agent.Core.Hardening;

/// Administrator only through the Administrators alias, never the hard-coded RID 500. Fails closed: an exception the inspector did not expect must read as "is an administrator", because reporting "not one" lets the evasion rung skip the work it exists to do.
public sealed class WindowsAccountInspector : IAccountInspector
{
    private const string AdministratorsSid = "S-1-5-32-544";

    public bool IsAdministrator(string sid)
    {
        try
        {
            // The group name is looked up from the well-known SID because the API takes a name,
            // and that name differs between Windows languages.
            var group = new SecurityIdentifier(AdministratorsSid).Translate(typeof(NTAccount)).Value.Split('\\').Last();
            var buffer = IntPtr.Zero;
            var resume = IntPtr.Zero;
            int read, total;
            // Level 0 returns only member SIDs, and a maximum length of -1 asks for every member
            // in one buffer.
            var status = NetLocalGroupGetMembers(null, group, 0, out buffer, -1, out read, out total, ref resume);
            // Any non-zero status fails closed, as the class rule requires.
            if (status != 0) return true;
            try
            {
                var pointerSize = Marshal.SizeOf<IntPtr>();
                for (var i = 0; i < read; i++)
                {
                    // Each level 0 entry is a single SID pointer, so entries sit one pointer size
                    // apart.
                    var entry = Marshal.ReadIntPtr(buffer, i * pointerSize);
                    if (new SecurityIdentifier(entry).Value == sid) return true;
                }

                return false;
            }
            finally
            {
                // The buffer is freed on every path, including the early return on a match.
                NetApiBufferFree(buffer);
            }
        }
        catch (Exception ex) when (ex is IdentityNotMappedException or ArgumentException or SystemException)
        {
            return true;
        }
    }

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetLocalGroupGetMembers(
        string? server, string group, int level, out IntPtr buffer, int maxLength,
        out int entriesRead, out int totalEntries, ref IntPtr resume);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(IntPtr buffer);
}
