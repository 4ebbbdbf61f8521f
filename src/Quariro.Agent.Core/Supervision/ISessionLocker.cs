namespace Quariro.Agent.Core.Supervision;

/// <summary>
/// Locks, confirms and releases the user's session, or signs it out.
/// </summary>
public interface ISessionLocker
{
    bool Lock();
    void SignOut();
    bool Confirm();
    void Release();
}
