using System.Security.Cryptography;

namespace Quariro.Agent.Core.Infrastructure;

/// <summary>
/// Secret de revendication : 256 bits aléatoires cryptographiques, base64url sans
/// remplissage. 32 octets encodent en exactement 43 caractères.
/// </summary>
public static class ClaimSecretGenerator
{
    public const int Length = 43;

    /// <summary>
    /// Standard base64 of 32 bytes is 44 characters ending in one '='. Trimming it and mapping +
    /// and / gives 43 base64url characters.
    /// </summary>
    public static string Create() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
}
