/*
 * Turns inbound event JSON into typed messages, returning null whenever a required field is
 * missing, of the wrong JSON kind, out of range or too long. Each public Parse method first calls
 * Open, which only returns a document whose root is an object. It then reads fields through the
 * shared Text, Long, Date and NullableDate helpers and stops at the first failure. A using
 * declaration disposes every document before return, so only extracted values leave. Session
 * payloads go to SessionViewParser with the same root element.
 */
using System.Globalization;
using System.Text.Json;

namespace Quariro.Agent.Core.Protocol;

/// <summary>Parses inbound Socket.IO event payloads.
/// Unknown fields are ignored; malformed messages return nulls.</summary>
public static class ProtocolParser
{
    /// <summary>Character budget for text fields; longer values are rejected.</summary>
    private const int MaxText = 200;

    public static StateMessage? ParseState(string json)
    {
        using var doc = Open(json);
        if (doc == null) return null;
        var root = doc.RootElement;

        if (!Text(root, "version", out var version)) return null;
        // seq must be a whole number of at least 1, so zero, negatives and fractions like 1.5 all
        // reject the message.
        if (!Long(root, "seq", out var seq) || seq < 1) return null;
        // Date only reports success with a non-null value, so this null test just permits
        // serverNow.Value below.
        if (!Date(root, "serverNow", out var serverNow) || serverNow == null) return null;
        if (!root.TryGetProperty("desired", out var desired) ||
            desired.ValueKind != JsonValueKind.Object) return null;

        // An unrecognised mode string still passes as DesiredMode.Unknown; only a missing or
        // non-string mode rejects the state.
        if (!ReadMode(desired, out var mode)) return null;
        if (!NullableDate(desired, "lockAt", out var lockAt)) return null;
        if (!NullableDate(desired, "warnAt", out var warnAt)) return null;

        // Unlike other fields, a missing, non-numeric or out-of-Int32 speedLimitKbps leaves the
        // limit null instead of rejecting, and no range is applied here.
        int? kbps = null;
        if (desired.TryGetProperty("speedLimitKbps", out var k) &&
            k.ValueKind == JsonValueKind.Number && k.TryGetInt32(out var kval))
        {
            kbps = kval;
        }

        // ReadDisplay never rejects, so display problems cannot drop an otherwise valid state.
        return new StateMessage(
            version,
            seq,
            new DesiredState(mode, lockAt, warnAt, kbps),
            ReadDisplay(root),
            serverNow.Value);
    }

    public static SessionViewMessage? ParseSession(string json)
    {
        using var doc = Open(json);
        return doc == null ? null : SessionViewParser.Parse(doc.RootElement);
    }

    public static CommandMessage? ParseCommand(string json)
    {
        using var doc = Open(json);
        if (doc == null) return null;
        var root = doc.RootElement;

        if (!Text(root, "commandId", out var id)) return null;
        if (!Text(root, "name", out var name)) return null;
        if (!Date(root, "issuedAt", out var issuedAt) || issuedAt == null) return null;
        // The 0..int.MaxValue bound keeps the (int) cast below from wrapping; 3000000000 is
        // rejected instead of turning negative.
        if (!Long(root, "ttlSec", out var ttl) || ttl < 0 || ttl > int.MaxValue) return null;

        // Only a literal JSON true sets force; the string "true", the number 1 or absence all give
        // false.
        var force = root.TryGetProperty("force", out var f) && f.ValueKind == JsonValueKind.True;
        return new CommandMessage(id, name, issuedAt.Value, (int)ttl, force);
    }

    /// <summary>Hard cap on hashes per delivery — a larger payload is rejected whole.</summary>
    public const int MaxEmergencyHashes = 50;

    /// <summary>Length ceiling on a single emergency password hash.</summary>
    private const int MaxHashChars = 300;

    /// <summary>
    /// Absent or null succeeds with null, while a non-string or over-long string fails and makes
    /// the caller return null.
    /// </summary>
    private static bool OptionalHash(JsonElement e, string name, out string? value)
    {
        value = null;
        if (!e.TryGetProperty(name, out var el) || el.ValueKind == JsonValueKind.Null)
            return true;                                  // absent — "no password"
        if (el.ValueKind != JsonValueKind.String) return false;
        var s = el.GetString();
        if (s == null || s.Length > MaxHashChars) return false;
        value = s;
        return true;
    }

    public static EmergencyHashesMessage? ParseEmergencyHashes(string json)
    {
        using var doc = Open(json);
        if (doc == null) return null;
        var root = doc.RootElement;

        if (!Long(root, "fromIndex", out var from) || from < 0) return null;
        if (!root.TryGetProperty("hashes", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return null;
        // The count is checked before any element is read, so 51 entries are rejected at once even
        // if each is valid.
        if (arr.GetArrayLength() > MaxEmergencyHashes) return null;

        var list = new List<string>();
        foreach (var e in arr.EnumerateArray())
        {
            // One empty, non-string or over-long entry discards the whole batch rather than
            // keeping the good entries.
            if (e.ValueKind != JsonValueKind.String || e.GetString() is not { Length: > 0 } h
                                                    || h.Length > MaxHashChars)
                return null;
            list.Add(h);
        }
        return new EmergencyHashesMessage(from, list);
    }

    /// <summary>The wire carries hashes of the operator phrase, never the phrase itself.</summary>
    public static StopPasswordMessage? ParseStopPassword(string json)
    {
        using var doc = Open(json);
        if (doc == null) return null;
        var root = doc.RootElement;

        // Here version is a number of zero or more, unlike the string version in state messages.
        if (!Long(root, "version", out var version) || version < 0) return null;
        if (!OptionalHash(root, "branchHash", out var branch)) return null;
        if (!OptionalHash(root, "deviceHash", out var device)) return null;
        return new StopPasswordMessage(version, branch, device);
    }

    public static StopAckMessage? ParseStopAck(string json)
    {
        using var doc = Open(json);
        return doc != null && Date(doc.RootElement, "at", out var at) && at != null
            ? new StopAckMessage(at.Value) : null;
    }

    /// <summary>Exact length of a rotated token, in Base64url characters.</summary>
    public const int RotateTokenLength = 43;

    public static RotateMessage? ParseRotate(string json)
    {
        using var doc = Open(json);
        if (doc == null || !Text(doc.RootElement, "token", out var token)) return null;
        // 32 bytes of entropy → 43 Base64url characters, and nothing else is a valid token.
        if (token!.Length != RotateTokenLength) return null;
        // Every character must come from the URL-safe Base64 alphabet with no padding, so '=', '+'
        // or '/' reject the token.
        foreach (var c in token)
        {
            var base64Url = c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9'
                or '-' or '_';
            if (!base64Url) return null;
        }
        return new RotateMessage(token);
    }

    /// <summary>Strict parse of <c>device:pong</c> — ack with required serverNow provenance
    /// and the optional <c>minAgentVersion</c> the server resolved for this product.
    /// An unparseable <c>serverNow</c> is treated as absent; an unparseable version
    /// string is dropped.</summary>
    public static DateTimeOffset? ParsePongServerNow(string json) => ParsePong(json)?.ServerNow;

    public static PongMessage? ParsePong(string json)
    {
        using var doc = Open(json);
        if (doc == null) return null;
        if (!Date(doc.RootElement, "serverNow", out var now) || now == null) return null;
        // A minAgentVersion that System.Version cannot parse, such as "7" with no minor part,
        // becomes null while the pong is still accepted.
        var min = Text(doc.RootElement, "minAgentVersion", out var raw)
                  && System.Version.TryParse(raw, out _) ? raw : null;
        return new PongMessage(now.Value, min);
    }

    // ---- internal --------------------------------------------------------

    /// <summary>Parses JSON and ensures the root is an object. Returns null on
    /// malformed JSON or a non-object root.</summary>
    private static JsonDocument? Open(string json)
    {
        try
        {
            var doc = JsonDocument.Parse(json);
            // A valid array or scalar root is rejected too, and the document is disposed here
            // because no caller receives it.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                doc.Dispose();
                return null;
            }
            return doc;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Registry display info. Missing → empty names / "en".
    /// Locale must be exactly "ar" to flip direction; anything else (absent, other) is "en".</summary>
    private static DisplayInfo ReadDisplay(JsonElement root)
    {
        if (!root.TryGetProperty("display", out var display) ||
            display.ValueKind != JsonValueKind.Object)
        {
            return new DisplayInfo("", "", "en");
        }

        // Results are ignored: on failure Text leaves "", so a missing or over-long name becomes
        // an empty string, which is why the ! below holds.
        Text(display, "loungeName", out var ln);
        Text(display, "deviceName", out var dn);
        var hasLocale = Text(display, "locale", out var raw);
        // Only the exact lowercase "ar" selects it; "AR" or "ar-SA" fall back to "en".
        var locale = hasLocale && raw == "ar" ? "ar" : "en";
        return new DisplayInfo(ln!, dn!, locale);
    }

    private static bool ReadMode(JsonElement desired, out DesiredMode mode)
    {
        mode = DesiredMode.Unknown;
        if (!desired.TryGetProperty("mode", out var m) || m.ValueKind != JsonValueKind.String)
            return false;
        mode = m.GetString() switch
        {
            "locked" => DesiredMode.Locked,
            "unlocked" => DesiredMode.Unlocked,
            "released" => DesiredMode.Released,
            _ => DesiredMode.Unknown,
        };
        return true;
    }

    /// <summary>Reads a non-empty, bounded string property; false if absent, non-string,
    /// or over MaxText characters.</summary>
    private static bool Text(JsonElement e, string name, out string? value)
    {
        value = "";
        if (!e.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String)
            return false;
        var s = el.GetString();
        // Length counts UTF-16 code units, so a 200-unit limit can mean fewer visible characters.
        if (string.IsNullOrEmpty(s) || s.Length > MaxText) return false;
        value = s;
        return true;
    }

    private static bool Long(JsonElement e, string name, out long value)
    {
        value = 0;
        return e.TryGetProperty(name, out var el) &&
               el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out value);
    }

    private static bool Date(JsonElement e, string name, out DateTimeOffset? value)
    {
        value = null;
        if (!e.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String)
            return false;
        // AssumeUniversal reads an offset-less string as UTC, and AdjustToUniversal shifts offsets
        // to zero, so 12:00+02:00 becomes 10:00+00:00.
        if (!DateTimeOffset.TryParse(
                el.GetString(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var d))
            return false;
        value = d;
        return true;
    }

    private static bool NullableDate(JsonElement e, string name, out DateTimeOffset? value)
    {
        value = null;
        // Only a present, non-null value reaches Date, where a non-string or unparseable value
        // fails.
        if (!e.TryGetProperty(name, out var el) || el.ValueKind == JsonValueKind.Null)
            return true;   // absent or explicit null is valid
        return Date(e, name, out value);
    }
}
