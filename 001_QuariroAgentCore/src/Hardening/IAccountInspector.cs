namespace Quariro.Agent.Core.Hardening;

/// <summary>
/// Ordered from full protection to none: Weak accounts are still held, Refused ones cannot be.
/// </summary>
public enum AccountVerdict
{
    /// <summary>Standard user.</summary>
    Ok,
    /// <summary>An administrator.</summary>
    Weak,
    /// <summary>An account that cannot be held at all.</summary>
    Refused
}

/// <summary>
/// Who is being handed to the agent, which decides what the protection is worth.
/// </summary>
public interface IAccountInspector
{
    /// <summary>
    /// True when the account with this SID is an administrator.
    /// </summary>
    bool IsAdministrator(string sid);
}
