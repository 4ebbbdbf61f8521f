namespace Quariro.Agent.Windows;

using System.Security.AccessControl;
using System.Security.Principal;

/// The folder under ProgramData where the agent keeps its own files.
public static class ProgramDataFolder
{
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quariro");

    /// Resets the ACL to LocalSystem + Administrators only, without inheriting from the parent, so a fresh install converges instead of keeping whatever the previous install set.
    public static string Ensure(string? path = null)
    {
        // Null means the default folder under ProgramData. CreateDirectory also returns an
        // existing folder unchanged, so repeated calls are fine.
        path ??= DefaultPath;
        var info = Directory.CreateDirectory(path);

        // Replace, do not trust inheritance: a previous install tightens the file ACLs, and those files must converge when the new install relaxes them again.
        var security = new DirectorySecurity();
        // Protected with preserveInheritance false drops the parent's entries instead of copying
        // them in.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

        var identities = new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid };
        foreach (var identity in identities)
        {
            // ContainerInherit and ObjectInherit with no propagation flags cover the folder
            // itself, its subfolders and its files.
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(identity, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }

        info.SetAccessControl(security);
        return info.FullName;
    }
}
