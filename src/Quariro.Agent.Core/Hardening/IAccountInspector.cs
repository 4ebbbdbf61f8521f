namespace Quariro.Agent.Core.Hardening;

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
