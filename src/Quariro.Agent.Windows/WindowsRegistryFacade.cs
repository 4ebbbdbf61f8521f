namespace Quariro.Agent.Windows;

using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using Quariro.Agent.Core.Hardening;

/// HKU per SID, not HKCU: the service runs as LocalSystem, whose own HKCU is not the user's.
public sealed class WindowsRegistryFacade : IRegistryFacade
{
    public int? ReadDword(string sid, string subKey, string name)
    {
        using var key = Registry.Users.OpenSubKey(sid + @"\" + subKey);
        // Null when the key or the value is missing, or when the value is not a DWORD.
        return key?.GetValue(name) is int value ? value : null;
    }

    public void WriteDword(string sid, string subKey, string name, int data)
    {
        // CreateSubKey also creates any missing keys along the path.
        using var key = Registry.Users.CreateSubKey(sid + @"\" + subKey, writable: true);
        key.SetValue(name, data, RegistryValueKind.DWord);
    }

    public void DeleteValue(string sid, string subKey, string name)
    {
        using var key = Registry.Users.OpenSubKey(sid + @"\" + subKey, writable: true);
        // A missing key or value is not an error.
        key?.DeleteValue(name, throwOnMissingValue: false);
    }

    /// Denies the user write access to the key and makes LocalSystem its owner. Idempotent: removes a previous Deny for the user first.
    public void DenyWriteTo(string sid, string subKey)
    {
        using var key = Registry.Users.OpenSubKey(
            sid + @"\" + subKey,
            RegistryKeyPermissionCheck.ReadWriteSubTree,
            RegistryRights.ReadPermissions | RegistryRights.ChangePermissions
                | RegistryRights.TakeOwnership);
        // A key that does not exist is left alone, so nothing is locked for it.
        if (key is null) return;

        EnableRestorePrivilege();
        var acl = key.GetAccessControl();
        acl.SetOwner(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null));
        var user = new SecurityIdentifier(sid);
        // RemoveAccessRuleAll matches on the user and Deny alone and ignores the rights given.
        // Repeated calls therefore never stack Deny entries.
        acl.RemoveAccessRuleAll(new RegistryAccessRule(user, RegistryRights.FullControl, AccessControlType.Deny));
        // The user keeps read access. Only changing values, subkeys, the key itself, its
        // permissions or its ownership is denied.
        acl.AddAccessRule(new RegistryAccessRule(
            user, RegistryRights.SetValue | RegistryRights.CreateSubKey | RegistryRights.Delete
                  | RegistryRights.ChangePermissions | RegistryRights.TakeOwnership,
            AccessControlType.Deny));
        key.SetAccessControl(acl);
    }

    public void RestoreWriteAccess(string sid, string subKey)
    {
        using var key = Registry.Users.OpenSubKey(
            sid + @"\" + subKey,
            RegistryKeyPermissionCheck.ReadWriteSubTree,
            RegistryRights.ReadPermissions | RegistryRights.ChangePermissions);
        if (key is null) return;

        var acl = key.GetAccessControl();
        // The rights mask does not narrow the match here either, so every Deny rule for the user
        // is removed.
        acl.RemoveAccessRuleAll(new RegistryAccessRule(new SecurityIdentifier(sid), RegistryRights.SetValue, AccessControlType.Deny));
        key.SetAccessControl(acl);
    }

    /// Only a SID in the process's own token may be made owner unless SeRestorePrivilege is
    /// enabled. An elevated console holds it disabled; LocalSystem sets itself and needs none.
    /// Where the token lacks it, nothing changes and SetAccessControl reports the refusal.
    private static void EnableRestorePrivilege()
    {
        if (!OpenProcessToken(Process.GetCurrentProcess().Handle, TokenAdjustPrivileges | TokenQuery, out var token))
            return;
        try
        {
            var privileges = new TokenPrivileges { PrivilegeCount = 1, Attributes = SePrivilegeEnabled };
            if (LookupPrivilegeValue(null, "SeRestorePrivilege", out privileges.Luid))
                AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero);
        }
        finally
        {
            CloseHandle(token);
        }
    }

    /// TOKEN_ADJUST_PRIVILEGES and TOKEN_QUERY, the token access rights.
    private const uint TokenAdjustPrivileges = 0x0020, TokenQuery = 0x0008;

    /// SE_PRIVILEGE_ENABLED in LUID_AND_ATTRIBUTES.
    private const uint SePrivilegeEnabled = 0x00000002;

    /// TOKEN_PRIVILEGES with one LUID_AND_ATTRIBUTES; Pack = 4 keeps the LUID at offset 4.
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivileges
    {
        public uint PrivilegeCount;
        public long Luid;
        public uint Attributes;
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValue(string? system, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(
        IntPtr token, bool disableAll, ref TokenPrivileges state, int length,
        IntPtr previous, IntPtr returnLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
