/*
 * Builds the agent's server settings: the address comes from an environment variable or from
 * config.json in the given folder, and the insecure-development flag comes only from that file.
 * TryLoad wraps Load and turns the listed read, parse and validation failures into null. Load
 * refuses an empty address and any address that ServerUrlPolicy rejects.
 */
using System.Text.Json;
using Quariro.Agent.Core.Net;

namespace Quariro.Agent.App;

/// <summary>
/// The server address setting, read from config.json in the agent's data
/// folder, with an environment override.
/// </summary>
public sealed record AgentConfig(Uri ApiBaseUrl, bool AllowInsecureDevelopment)
{
    /// <summary>Null when not configured or unreadable.</summary>
    public static AgentConfig? TryLoad(string folder)
    {
        try
        {
            return Load(folder);
        }
        catch (Exception ex) when (ex is InvalidOperationException
            or System.Text.Json.JsonException
            or IOException
            or UnauthorizedAccessException
            or UriFormatException
            or ArgumentException)
        {
            // Only the listed exception types become null; any other exception still propagates.
            return null;
        }
    }

    public static AgentConfig Load(string folder)
    {
        var path = Path.Combine(folder, "config.json");
        string? raw = Environment.GetEnvironmentVariable("QUARIRO_API_URL");
        bool insecure = false;
        if (File.Exists(path))
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (doc.RootElement.TryGetProperty("apiBaseUrl", out var value))
            {
                // GetString throws InvalidOperationException for a value that is not a string, and
                // TryLoad catches that.
                string? fromFile = value.GetString();
                raw ??= fromFile; // an environment override wins over the file
            }

            // Only a literal JSON true enables the flag, so a string "true" or a missing property
            // leaves it false.
            insecure = doc.RootElement.TryGetProperty("allowInsecureDevelopment", out var flag)
                && flag.ValueKind == JsonValueKind.True;
        }

        // This is reached with null when the variable is unset and the file is absent or lacks
        // apiBaseUrl.
        if (string.IsNullOrWhiteSpace(raw))
        {
            throw new InvalidOperationException($"No server address: set apiBaseUrl in {path}.");
        }

        // A relative or malformed address throws UriFormatException here.
        var uri = new Uri(raw, UriKind.Absolute);
        if (!ServerUrlPolicy.IsAllowed(uri, insecure))
        {
            throw new InvalidOperationException("The server address must be https.");
        }

        return new AgentConfig(uri, insecure);
    }
}
