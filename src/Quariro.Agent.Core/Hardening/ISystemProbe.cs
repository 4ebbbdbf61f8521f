namespace Quariro.Agent.Core.Hardening;

/// <summary>
/// Whether the system under us is still the system we hardened: the service's own ACL untouched, the
/// overlay supervised, and which edition is running.
/// </summary>
public interface ISystemProbe
{
    /// <summary>
    /// False here means the system changed since it was hardened.
    /// </summary>
    bool ServiceAclOk();
    bool OverlaySupervised();
    string Edition();
}
