using System.Security.Cryptography;
using System.Text;
using Quariro.Agent.Core.Infrastructure;
using Quariro.Agent.Core.Protocol;

namespace Quariro.Agent.Core.Net;

/// <summary>
/// Rotation du jeton : le nouveau jeton est persisté AVANT l'acquittement. Si
/// l'écriture échoue, aucun acquittement n'est rendu et le client garde l'ancien
/// jeton.
/// </summary>
public static class TokenRotation
{
    // Longueur du préfixe de hachage renvoyé dans l'acquittement.
    public const int HashPrefixChars = 8;

    public static RotateAckMessage? Store(ICredentialStore credentials, RotateMessage message)
    {
        // Any storage failure returns null, so no acknowledgement is produced and the stored token
        // stays the old one.
        try { credentials.SetToken(message.Token); }
        catch (Exception) { return null; }
        return new RotateAckMessage(HashPrefix(message.Token));
    }

    /// <summary>
    /// The first 8 lowercase hex characters of the SHA-256 of the UTF-8 token. The token itself is
    /// never echoed.
    /// </summary>
    public static string HashPrefix(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant()[..HashPrefixChars];
}
