using System.Security.Principal;

namespace Quariro.Agent.Core.Hardening;

/// <summary>Everything we need to know about the machine's lockdown state.</summary>
/// <remarks>
/// <para>
/// A record rather than a bag of booleans so a caller cannot half-populate a report and have it accepted, and so two runs with the same inputs compare equal
/// (the panel and the log report the same thing without coordinating). <see cref="IsAdminAccount"/> is deliberately here too:
/// `netsh` and service changes silently degrade when the agent runs as a standard user, and a lockdown that quietly stops being applied is indistinguishable
/// from a working one until someone reads the log.
/// </para>
/// <para>
/// How to read the booleans: each "hardening" flag is <c>true</c> when that specific guarantee holds, so a healthy machine reads all-true. The exception is
/// overlay presence: <c>OverlaySupervised</c> is an observation, not a guarantee, so an absent overlay is a diagnostic rather than a boot guarantee.
/// </para>
/// </remarks>
public sealed record DoctorReport(
    bool IsAdminAccount,
    bool TaskManagerDisabled,
    bool PoliciesApplied,
    bool ServiceAclOk,
    bool OverlaySupervised,
    string Edition);

/// <summary>
/// Probes the host's Windows lockdown state and assembles a <see cref="DoctorReport"/>.
/// </summary>
public sealed class Doctor
{
    private readonly IRegistryFacade _registry;
    private readonly IAccountInspector _accounts;
    private readonly ISystemProbe _probe;

    public Doctor(IRegistryFacade registry, IAccountInspector accounts, ISystemProbe probe)
    {
        _registry = registry;
        _accounts = accounts;
        _probe = probe;
    }

    /// <summary>Snapshot the lockdown state for the given customer.</summary>
    /// <remarks>
    /// All the read-side work lives here so that <c>doctor</c> is a single observation rather than a sequence of
    /// partial ones: the panel and the log describe the same instant.
    /// </remarks>
    public DoctorReport Examine(string customerSid)
    {
        // A value that is absent or differs from the catalogue counts as not applied. With eight
        // entries, seven matches still gives PoliciesApplied false.
        var applied = PolicyCatalog.All.Count(p => _registry.ReadDword(customerSid, p.SubKey, p.Name) == p.Data);
        // TaskManager is also All[0], so it is counted above as well. TaskManagerDisabled being
        // false always implies PoliciesApplied is false.
        var taskMgr = PolicyCatalog.TaskManager;
        // Every registry read takes the customer SID, so the report describes that one account's
        // values, not the machine-wide state.
        return new DoctorReport(
            IsAdminAccount: _accounts.IsAdministrator(customerSid),
            TaskManagerDisabled: _registry.ReadDword(customerSid, taskMgr.SubKey, taskMgr.Name) == taskMgr.Data,
            PoliciesApplied: applied == PolicyCatalog.All.Count,
            ServiceAclOk: _probe.ServiceAclOk(),
            OverlaySupervised: _probe.OverlaySupervised(),
            Edition: _probe.Edition());
    }
}
