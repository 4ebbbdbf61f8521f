namespace Quariro.Agent.Core.Hardening;

/// <summary>Single registry value the lockdown writes and verifies.</summary>
public sealed record PolicyValue(string SubKey, string Name, int Data);

/// <summary>
/// Snapshot view of the Windows policy values quariro applies and inspects. The catalogue is intentionally flat — every value is independent so
/// Apply/Verify/Restore can iterate it without bespoke branches.
/// </summary>
public static class PolicyCatalog
{
    /// <summary>
    /// These subkeys carry no hive prefix; readers pair them with a customer SID.
    /// </summary>
    private const string System = @"Software\Microsoft\Windows\CurrentVersion\Policies\System";
    private const string Explorer = @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";
    private const string WindowsSystem = @"Software\Policies\Microsoft\Windows\System";

    /// <summary>Each entry is one DWORD value the agent writes during Apply.</summary>
    public static readonly IReadOnlyList<PolicyValue> All = new[]
    {
        new PolicyValue(System, "DisableTaskMgr", 1),
        new PolicyValue(Explorer, "NoRun", 1),
        new PolicyValue(System, "DisableRegistryTools", 1),
        new PolicyValue(WindowsSystem, "DisableCMD", 1),
        new PolicyValue(Explorer, "NoWinKeys", 1),
        new PolicyValue(System, "HideFastUserSwitching", 1),
        new PolicyValue(Explorer, "NoLogoff", 1),
        new PolicyValue(System, "DisableChangePassword", 1),
    };

    /// <summary>Narrow accessor for the Task Manager policy.</summary>
    public static readonly PolicyValue TaskManager = All[0];
}
