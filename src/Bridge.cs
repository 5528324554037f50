using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text.Json;

namespace SolnoVia;

/// <summary>
/// Carries the page's messages to the overlay: a WebSocket server on
/// <c>http://localhost:{port}/</c> (loopback only) that serves the first page to connect.
/// Each JSON text message becomes a <see cref="BridgeMessage"/>. <see cref="RunAsync"/>
/// returns once the page closes the socket, and throws when the port is held or the page drops.
/// </summary>
public sealed class Bridge
{
    public const int DefaultPort = 47600;

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly int _port;
    private readonly Action<BridgeMessage> _onMessage;

    public Bridge(int port, Action<BridgeMessage> onMessage)
    {
        _port = port;
        _onMessage = onMessage;
    }

    public async Task RunAsync()
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{_port}/");
        listener.Start();

        WebSocket socket;
        while (true)
        {
            var context = await listener.GetContextAsync();
            if (context.Request.IsWebSocketRequest)
            {
                socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                break;
            }
            context.Response.StatusCode = 400;
            context.Response.Close();
        }

        using (socket)
        {
            var buffer = new byte[4096];
            using var message = new MemoryStream();
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    return;
                }
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;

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
            m = JsonSerializer.Deserialize<BridgeMessage>(json, JsonOptions);
        }
        catch (JsonException)
        {
            return;   // Not valid JSON: dropped; the next message still counts.
        }
        if (m is not null) _onMessage(m);
    }
}
