using System;
using System.Linq;
using System.Text.Json;
using Quariro.Agent.Core.Protocol;

namespace Quariro.Agent.Core.Supervision;

/// <summary>
/// Scoped, non-secret display vocabulary shared by the launcher and Agent.
/// Keys never cross IPC; the supervisor stays a relay that never touches the
/// credential.
/// </summary>
public sealed record IpcMessage(
    IpcType Type,
    string? LoungeName = null,
    string? DeviceName = null,
    string? Locale = null,
    int? SecondsLeft = null,
    string? Code = null,
    string? Mode = null,
    int? Minutes = null,
    // A validated authenticated session image. Never a credential.
    string? Payload = null);

/// <summary>
/// One frame per message, four-byte little-endian length prefix over
/// UTF-8 JSON. Both the encoder and the decoder are bounded: the
/// supervisor holds no per-connection state and the Agent must survive a
/// peer that lies about lengths.
/// </summary>
public static class IpcCodec
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public const int MaxFrameBytes = 4096;
    public const int MaxTextChars = 80;
    /// <summary>Frame limit for a session message, whose payload may hold up
    /// to MaxPayloadChars characters; every other IPC message remains far
    /// smaller.</summary>
    public const int MaxSessionFrameBytes = 128 * 1024;
    public const int MaxPayloadChars = 65_536;

    public static byte[] Encode(IpcMessage message)
    {
        // The body is built first because the size limits apply to encoded bytes, not characters.
        var body = JsonSerializer.SerializeToUtf8Bytes(new Wire(
            message.Type.ToString().ToLowerInvariant(),
            message.LoungeName,
            message.DeviceName,
            message.Locale,
            message.SecondsLeft,
            message.Code,
            message.Mode,
            message.Minutes,
            message.Payload),
            Options);
        if (message.Payload is not null && message.Type != IpcType.Session)
            throw new ArgumentException("only a session carries a payload", nameof(message));
        // A session frame may reach 131,072 bytes, while any other stops at 4,096.
        if (body.Length > (message.Type == IpcType.Session ? MaxSessionFrameBytes : MaxFrameBytes))
            throw new ArgumentException("message too large", nameof(message));
        var frame = new byte[4 + body.Length];
        BitConverter.TryWriteBytes(frame.AsSpan(0, 4), body.Length);
        body.CopyTo(frame, 4);
        return frame;
    }

    /// <summary>Returns the body length declared by a four-byte header, or
    /// null when the header is truncated or declares an absurd length.</summary>
    public static int? ReadLength(ReadOnlySpan<byte> header, int maxBytes = MaxFrameBytes)
    {
        if (header.Length < 4)
            return null;
        var length = BitConverter.ToInt32(header[..4]);
        // Zero and negative lengths are rejected. A session reader must pass MaxSessionFrameBytes,
        // or valid session frames fail here.
        return length is <= 0 || length > maxBytes ? null : length;
    }

    public static IpcMessage? Decode(ReadOnlySpan<byte> body, int maxBytes = MaxFrameBytes)
    {
        if (body.Length == 0 || body.Length > maxBytes)
            return null;
        Wire? wire;
        try
        {
            wire = JsonSerializer.Deserialize<Wire>(body, Options);
        }
        catch (JsonException)
        {
            return null;
        }
        // Enum.TryParse also accepts numeric text, and a missing type fails to parse. IsDefined
        // rejects numbers with no member, such as "10".
        if (wire is null || !Enum.TryParse<IpcType>(wire.Type, true, out var type)
            || !Enum.IsDefined(type))
        {
            return null;                // closed set: the launcher must survive unknown tags
        }
        // The limit is checked against the actual body, so a non-session message stays within
        // 4,096 bytes even when the caller allows more.
        if (!PayloadAllowed(type, wire.Payload, body.Length))
            return null;
        if (!Sane(wire.LoungeName) || !Sane(wire.DeviceName) || !Sane(wire.Code))
            return null;
        // The match is exact and case-sensitive.
        if (wire.Locale is not (null or "ar" or "en"))
            return null;
        // Both ranges span at most one day: 86,400 seconds here and 1,440 minutes below.
        if (wire.SecondsLeft is < 0 or > 86_400)
            return null;
        // Connection must carry online or offline, and only there is null refused.
        if (!ModeAllowed(type, wire.Mode))
            return null;
        if (wire.Minutes is < 1 or > 1_440)
            return null;
        return new IpcMessage(
            type,
            wire.LoungeName,
            wire.DeviceName,
            wire.Locale,
            wire.SecondsLeft,
            wire.Code,
            wire.Mode,
            wire.Minutes,
            wire.Payload);
    }

    /// <summary>A payload is legal only on a session message, within its
    /// 65,536-character budget; every other message must carry none and
    /// stay within the common frame cap.</summary>
    private static bool PayloadAllowed(IpcType type, string? payload, int bodyLength)
    {
        if (type != IpcType.Session)
            return payload is null && bodyLength <= MaxFrameBytes;
        // A session without a payload is legal.
        return payload is null || payload.Length <= MaxPayloadChars;
    }

    // The field is typed plainly, so an incoming value is only checked against
    // the allowed set before it decides anything: a wrong mode cannot land this
    // agent in state it has no transition for.
    private static bool ModeAllowed(IpcType type, string? mode) => type switch
    {
        IpcType.Connection => mode is "online" or "offline",
        _ => mode is null || mode is "pause" or "full",
    };

    /// <summary>
    /// Control characters, including newlines, are refused in display text.
    /// </summary>
    private static bool Sane(string? text) =>
        text is null || (text.Length <= MaxTextChars && !text.Any(char.IsControl));

    // The encoded message itself.
    private sealed record Wire(
        string Type,
        string? LoungeName,
        string? DeviceName,
        string? Locale,
        int? SecondsLeft,
        string? Code,
        string? Mode,
        int? Minutes,
        string? Payload);
}

/// <summary>
/// The Agent's own IPC process identity: a pipe peer is acceptable only as
/// the exact process the launcher recorded at startup.
/// </summary>
public static class IpcClientCheck
{
    /// <summary>
    /// A null recorded id rejects every peer.
    /// </summary>
    public static bool IsLaunchedProcess(int clientProcessId, int? launchedProcessId) =>
        launchedProcessId is int expected && clientProcessId == expected;
}

/// <summary>
/// Serializes an authenticated session view for its fixed-frame IPC
/// transport and back, through the same validating parser as every other
/// wire boundary; the supervisor stays a relay that never touches the
/// credential.
/// </summary>
public static class SessionViewWire
{
    public static IpcMessage ToMessage(SessionView? view)
    {
        var image = view is null ? null : Serialize(view);
        return new IpcMessage(IpcType.Session, Payload: image);
    }

    public static bool TryRead(IpcMessage message, out SessionView? view)
    {
        view = null;
        if (message.Type != IpcType.Session)
            return false;
        // A null or empty payload means no session view and still counts as a valid read.
        if (string.IsNullOrEmpty(message.Payload))
            return true;
        try
        {
            if (ProtocolParser.ParseSession(message.Payload) is not SessionViewMessage result ||
                result.View is not { } sessionView)
                return false;
            view = sessionView;
            return true;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// The payload is the feed's own envelope rather than the bare view, seq 1 with serverNow repeated
    /// at top level, because TryRead reads it back through ProtocolParser.ParseSession.
    /// </summary>
    private static string Serialize(SessionView view) =>
        JsonSerializer.Serialize(
            new { seq = 1, session = view, serverNow = view.ServerNow },
            Options);

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}
