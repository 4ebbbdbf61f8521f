/*
 * Connects the agent to the server's /agent Socket.IO namespace and turns each named server event
 * into a C# event, passing on the first argument's raw JSON text. ConnectAsync closes any earlier
 * socket, builds a new one carrying the auth payload, wires the handlers, stores it in _socket and
 * only then connects. SendAsync and CloseAsync both work on that single _socket field, so sending
 * before a connect or after a close throws a "not-connected" TransportException.
 */
using System.Text.Json;
using SocketIOClient;

namespace Quariro.Agent.Core.Net;

/// <summary>
/// IAgentTransport s'appuie sur Socket.IO : JSON sur <c>wss://host/agent</c>.
///
/// <c>ConnectAsync</c> transmet le jeton et l'identifiant d'installation dans le
/// payload auth. Un serveur qui refuse l'accès rend <see cref="TransportException"/>
/// avec un code : <c>unauthorized</c>, <c>paused</c>, <c>unavailable</c> ou
/// <c>unreachable</c>.
///
/// Toute connexion précédente est close (<see cref="CloseAsync"/>) dans
/// ConnectAsync et DisposeAsync.
/// </summary>
public sealed class SocketIoTransport : IAgentTransport, IAsyncDisposable
{
    private const string ProtocolNamespace = "/agent";

    private readonly Uri _baseUrl;
    private readonly bool _allowInsecure;

    private SocketIO? _socket;

    public SocketIoTransport(Uri apiBaseUrl, bool allowInsecureDevelopment = false)
    {
        // A rejected address fails construction with ArgumentException, so no transport instance
        // ever holds it.
        if (!ServerUrlPolicy.IsAllowed(apiBaseUrl, allowInsecureDevelopment))
            throw new ArgumentException("The server address must be https (wss).", nameof(apiBaseUrl));

        _baseUrl = apiBaseUrl;
        _allowInsecure = allowInsecureDevelopment;
    }

    public event Action<string>? StateReceived;
    public event Action<string>? SessionReceived;
    public event Action<string>? CommandReceived;
    public event Action<string>? PongReceived;
    public event Action<string>? EmergencyHashesReceived;
    public event Action<string>? StopPasswordReceived;
    public event Action? ResumeReceived;
    public event Action<string>? StopAckReceived;
    public event Action<string>? RotateReceived;
    public event Action<string>? ByeReceived;
    public event Action? RevokedReceived;
    public event Action? Disconnected;

    // Options web : noms en camelCase, lecture insensible à la casse.
    private static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web);

    public bool AllowsInsecure => _allowInsecure;

    public async Task ConnectAsync(string token, string installId, CancellationToken cancellation)
    {
        await CloseAsync();

        // GetLeftPart(Authority) keeps only scheme, host and port, so any path in the base URL is
        // dropped before /agent is appended.
        var socket = new SocketIO(new Uri(_baseUrl.GetLeftPart(UriPartial.Authority) + ProtocolNamespace), new SocketIOOptions
        {
            Reconnection = false, // la reconnexion est propriété du worker
            Auth = new Dictionary<string, string> { ["token"] = token, ["installId"] = installId },
            ConnectionTimeout = TimeSpan.FromSeconds(15)
        });

        socket.On("state", response => Raise(StateReceived, response));
        socket.On("session", response => Raise(SessionReceived, response));
        socket.On("command", response => Raise(CommandReceived, response));
        socket.On("pong", response => Raise(PongReceived, response));
        socket.On("emergencyHashes", response => Raise(EmergencyHashesReceived, response));
        socket.On("stopPassword", response => Raise(StopPasswordReceived, response));
        socket.On("stopAck", response => Raise(StopAckReceived, response));
        // These two events carry no payload, so their handlers are invoked without reading any
        // argument.
        socket.On("resumeProgram", _ => { ResumeReceived?.Invoke(); return Task.CompletedTask; });
        socket.On("rotate", response => Raise(RotateReceived, response));
        socket.On("bye", response => Raise(ByeReceived, response));
        socket.On("revoked", _ => { RevokedReceived?.Invoke(); return Task.CompletedTask; });
        socket.OnDisconnected += (_, _) => Disconnected?.Invoke();

        // The field is set before connecting, so a failed or cancelled connect still leaves the
        // socket for the next CloseAsync to dispose.
        _socket = socket;
        try
        {
            await socket.ConnectAsync(cancellation);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown unchanged so that callers can tell a cancel apart from a
            // server refusal.
            throw;
        }
        catch (Exception exception)
        {
            // Every other failure, network errors included, becomes a TransportException whose
            // code is read from the message text.
            throw new TransportException(HandshakeCode(exception.Message), exception);
        }
    }

    public async Task SendAsync(string eventName, object payload)
    {
        var socket = _socket ?? throw new TransportException("not-connected");
        
        if (!socket.Connected)
            throw new TransportException("not-connected");
        
        // A null payload is sent as an empty object; web options give camelCase property names,
        // and the payload travels as a single argument.
        await socket.EmitAsync(eventName, new object[] { JsonSerializer.SerializeToElement(payload ?? new { }, Wire) });
    }

    public async ValueTask DisposeAsync() => await CloseAsync();

    private static Task Raise(Action<string>? handler, IEventContext response)
    {
        // Only argument zero is read, and its JSON text is passed on unparsed for the subscriber
        // to deserialize.
        handler?.Invoke(response.GetValue<JsonElement>(0).GetRawText());
        return Task.CompletedTask;
    }

    private async Task CloseAsync()
    {
        var socket = _socket;
        // The field is cleared first, so the old socket cannot be used for sending even if
        // disconnecting fails.
        _socket = null;
        if (socket is null) return;
        try
        {
            // Disconnect errors are swallowed so that Dispose is always reached.
            if (socket.Connected) await socket.DisconnectAsync();
        }
        catch (Exception)
        {
        }
        socket.Dispose();
    }

    // Le serveur transmet le motif du refus dans le message d'erreur. Tout motif
    // non reconnu, panne réseau comprise, prend le code 'unreachable'.
    private static string HandshakeCode(string message)
    {
        // The checks run in order and the first match wins, so a message containing both
        // "unauthorized" and "unavailable" yields "unauthorized".
        if (message.Contains("unauthorized", StringComparison.OrdinalIgnoreCase))
            return "unauthorized";
        if (message.Contains("paused", StringComparison.OrdinalIgnoreCase))
            return "paused";
        if (message.Contains("unavailable", StringComparison.OrdinalIgnoreCase))
            return "unavailable";
        return "unreachable";
    }
}
