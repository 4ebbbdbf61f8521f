namespace Quariro.Agent.Core.Infrastructure;

public interface ICredentialStore
{
    /// <summary>
    /// A null Token alone does not mean unpaired; LinkUnreadable tells an unreadable credential
    /// apart.
    /// </summary>
    string? Token { get; }
    string InstallId { get; }
    string ClaimSecret { get; }

    /// <summary>
    /// True when a credential file exists but could not be read this session. This is not the same as no
    /// credential: pairing against that would orphan a device slot the server had already charged.
    /// </summary>
    bool LinkUnreadable { get; }

    void SetToken(string token);
    void WipeLink();
    string GetOrCreateClaimSecret();
}
