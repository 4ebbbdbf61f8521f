namespace Quariro.Agent.Core.Hardening;

/// <summary>
/// The registry as the hardening code needs it: DWORD values only, and the customer's write permission on a
/// key taken away and given back.
/// </summary>
public interface IRegistryFacade
{
    /// <summary>
    /// Null means the value is absent; restoring that state takes DeleteValue, not a write.
    /// </summary>
    int? ReadDword(string sid, string subKey, string name);
    void WriteDword(string sid, string subKey, string name, int data);
    void DeleteValue(string sid, string subKey, string name);
    void DenyWriteTo(string sid, string subKey);
    void RestoreWriteAccess(string sid, string subKey);
}
