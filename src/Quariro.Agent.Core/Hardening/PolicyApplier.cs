using Quariro.Agent.Core.Time;

namespace Quariro.Agent.Core.Hardening;

/// <summary>
/// Raised when policies would be written for an administrator account.
/// </summary>
public sealed class AdministratorRefusedException : Exception
{
    public AdministratorRefusedException(string sid) : base($"Policies are never written for an administrator account ({sid}).") { }
}

/// <summary>
/// Writes, re-checks and restores the policies on the protected account.
/// </summary>
public sealed class PolicyApplier
{
    private readonly IRegistryFacade _registry;
    private readonly IAccountInspector _accounts;
    private readonly IPolicyJournal _journal;

    public PolicyApplier(IRegistryFacade registry, IAccountInspector accounts, IPolicyJournal journal)
    {
        _registry = registry;
        _accounts = accounts;
        _journal = journal;
    }

    /// <param name="customerSid">The customer account, never anyone else's.</param>
    public void Apply(string customerSid)
    {
        if (_accounts.IsAdministrator(customerSid))
            throw new AdministratorRefusedException(customerSid);
        foreach (var value in PolicyCatalog.All)
        {
            // The previous value is recorded only the first time, so a second Apply does not save
            // the agent's own value as the original.
            if (!_journal.TryGet(customerSid, value, out _))
                _journal.Set(customerSid, value, _registry.ReadDword(customerSid, value.SubKey, value.Name));
            _registry.WriteDword(customerSid, value.SubKey, value.Name, value.Data);
            _registry.DenyWriteTo(customerSid, value.SubKey);
        }
    }

    /// <summary>
    /// Looks for anything the customer changed while the policy should have been in place. Returns what it had to do, so
    /// the caller can record the incident rather than this class reaching back up into the service for it.
    /// </summary>
    public IReadOnlyList<PolicyValue> Reapply(string customerSid)
    {
        // Checked on every pass as well as in Apply, since the account can become an administrator
        // after the policies were first written.
        if (_accounts.IsAdministrator(customerSid))
            throw new AdministratorRefusedException(customerSid);
        var fixedUp = new List<PolicyValue>();
        foreach (var value in PolicyCatalog.All)
        {
            var current = _registry.ReadDword(customerSid, value.SubKey, value.Name);
            // A missing value reads as null and so counts as changed; only differing values are
            // rewritten and reported.
            if (current == value.Data) continue;
            fixedUp.Add(value);
            _registry.WriteDword(customerSid, value.SubKey, value.Name, value.Data);
            _registry.DenyWriteTo(customerSid, value.SubKey);
        }
        return fixedUp;
    }

    public void Restore(string customerSid)
    {
        foreach (var value in PolicyCatalog.All)
        {
            // Write access is given back even for values with no journal entry.
            _registry.RestoreWriteAccess(customerSid, value.SubKey);
            if (!_journal.TryGet(customerSid, value, out var before)) continue;
            if (before is {} n) _registry.WriteDword(customerSid, value.SubKey, value.Name, n);
            else _registry.DeleteValue(customerSid, value.SubKey, value.Name);
        }
        // With the journal empty, the next Apply records the current values afresh as the ones to
        // give back.
        _journal.Clear(customerSid);
    }
}
