using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text.Json;

namespace SolnoVia;

/// <summary>
/// Carries the page's messages to the overlay: a WebSocket server on
/// <c>http://localhost:{port}/</c> (loopback only) that serves the first socket from the page
/// that launched the overlay. Each JSON text message becomes a <see cref="BridgeMessage"/>.
/// <see cref="RunAsync"/> returns once the page closes the socket, and throws when the port is
/// held or the page drops.
/// </summary>
public sealed class Bridge
{
    public const int DefaultPort = 47600;

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly int _port;
    private readonly Action<BridgeMessage> _onMessage;
    private readonly string? _origin;

    /// <summary>
    /// <paramref name="launchUrl"/> is the link the page opened, <c>calbelor-overlay:</c> and the
    /// page's address. A page of any other origin is refused; without the link, every page is.
    /// </summary>
    public Bridge(int port, Action<BridgeMessage> onMessage, string? launchUrl)
    {
        _port = port;
        _onMessage = onMessage;
        _origin = Uri.TryCreate(launchUrl?[(launchUrl.IndexOf(':') + 1)..], UriKind.Absolute, out var page)
            ? page.GetLeftPart(UriPartial.Authority) : null;
    }

    public async Task RunAsync()
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{_port}/");
        // A port already held makes Start throw, which ends RunAsync.
        listener.Start();

        WebSocket socket;
        while (true)
        {
            var context = await listener.GetContextAsync();
            // A browser always names the page's origin; a socket with none comes from a program here.
            var origin = context.Request.Headers["Origin"];
            // Exact string match: a different scheme, host case or port is refused.
            if (context.Request.IsWebSocketRequest && (origin is null || origin == _origin))
            {
                socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                // Only this first socket is served; later requests go unanswered while it lives.
                break;
            }
            // Refused requests get 400 and the loop waits for the next one.
            context.Response.StatusCode = 400;
            context.Response.Close();
        }

        using (socket)
        {
            // A message longer than the buffer, or sent in several frames, is gathered in message
            // until EndOfMessage.
            var buffer = new byte[4096];
            using var message = new MemoryStream();
            while (true)
            {
                // A drop without a close handshake throws here and out of RunAsync.
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    return;
                }
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;

                // Binary messages are gathered, then discarded.
                if (result.MessageType == WebSocketMessageType.Text) Deliver(message.ToArray());
                message.SetLength(0);
            }
        }
    }

    private void Deliver(byte[] json)
    {
        BridgeMessage? m;
        try
        {
            // Web defaults bind camelCase names such as "monitor". A field that is absent keeps
            // its default.
            m = JsonSerializer.Deserialize<BridgeMessage>(json, JsonOptions);
        }
        catch (JsonException)
        {
            return;   // Not valid JSON: dropped; the next message still counts.
        }
        // The JSON literal null gives null and is dropped.
        if (m is not null) _onMessage(m);
    }
}
