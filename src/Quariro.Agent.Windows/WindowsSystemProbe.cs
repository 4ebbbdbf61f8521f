/*
 * Answers hardening checks about the machine: whether the data folder grants access only to
 * LocalSystem and Administrators, whether the overlay is supervised (as reported by the injected
 * callback), and which Windows edition is installed.
 */
namespace Quariro.Agent.Windows;

using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using Quariro.Agent.Core.Hardening;

public sealed class WindowsSystemProbe : ISystemProbe
{
    private readonly string _programData;
    private readonly Func<bool> _overlaySupervised;

    public WindowsSystemProbe(string programData, Func<bool> overlaySupervised)
    {
        _programData = programData;
        _overlaySupervised = overlaySupervised;
    }

    public bool ServiceAclOk()
    {
        if (!Directory.Exists(_programData)) return false;
        var allowed = new HashSet<string>
        {
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null).Value,
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Value,
        };
        var acl = new DirectoryInfo(_programData).GetAccessControl();
        // Both explicit and inherited rules are checked; a Deny rule never fails the check, so an
        // ACL holding no Allow rules at all also passes.
        return acl.GetAccessRules(true, true, typeof(SecurityIdentifier))
            .Cast<FileSystemAccessRule>()
            .All(rule => rule.AccessControlType != AccessControlType.Allow
                      || allowed.Contains(rule.IdentityReference.Value));
    }

    public bool OverlaySupervised() => _overlaySupervised();

    public string Edition()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        // A missing key, a missing value or a non-string value all yield "unknown".
        return key?.GetValue("EditionID") as string ?? "unknown";
    }
}
