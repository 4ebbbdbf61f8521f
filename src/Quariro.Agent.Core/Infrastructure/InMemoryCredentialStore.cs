namespace Quariro.Agent.Core.Infrastructure;

/// <summary>
/// Secrets tenus en mémoire seulement, sans persistance.
/// </summary>
public sealed class InMemoryCredentialStore : ICredentialStore
{
    private string? _installId;

    public string? Token { get; private set; }

    /// <summary>
    /// The id is created on first read and then stays fixed for this instance.
    /// </summary>
    public string InstallId => _installId ??= Guid.NewGuid().ToString();

    public string? ClaimSecret { get; private set; }

    public bool LinkUnreadable { get; init; }

    public void SetToken(string token) => Token = token;

    /// <summary>Efface le jeton et le secret de revendication.</summary>
    public void WipeLink()
    {
        // InstallId is kept. Only the token and the claim secret are cleared.
        Token = null;
        ClaimSecret = null;
    }

    /// <summary>
    /// After WipeLink, the next call creates a fresh secret.
    /// </summary>
    public string GetOrCreateClaimSecret() => ClaimSecret ??= ClaimSecretGenerator.Create();
}
