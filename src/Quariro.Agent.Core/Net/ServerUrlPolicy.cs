namespace Quariro.Agent.Core.Net;

/// <summary>
/// Decides which server address may receive a credential. Secure schemes only,
/// because a bearer token must never travel in the clear.
///
/// Plain HTTP and WS are a development escape, never a production allowance,
/// and are accepted only when the caller explicitly opts in.
/// </summary>
public static class ServerUrlPolicy
{
    /// <summary>True when the address may be dialled with a credential attached.</summary>
    public static bool IsAllowed(Uri url, bool allowInsecureDevelopment)
    {
        // A relative address has no scheme to check.
        if (!url.IsAbsoluteUri)
        {
            return false;
        }

        // Uri.Scheme is lower-case, so exact matches cover any casing. In the fallback below, the
        // or combines patterns, so the opt-in guards both http and ws.
        if (url.Scheme is "https" or "wss")
        {
            return true;
        }

        // Plaintext http or ws only when explicitly opted in.
        return allowInsecureDevelopment && url.Scheme is "http" or "ws";
    }
}
