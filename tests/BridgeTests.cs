/*
 * Runs the bridge on an unused loopback port and checks end to end that only a WebSocket from the
 * launch link's origin is served, that each complete JSON text message reaches the callback in
 * order while invalid JSON is skipped, and that the run ends when the page closes.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;

namespace SolnoVia.Tests;

public class BridgeTests
{
    [Fact]
    public async Task PageMessagesArriveUntilThePageCloses()
    {
        // Binding to port 0 makes the OS pick an unused loopback port, and stopping the listener
        // frees that port for the bridge.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();

        var received = new List<BridgeMessage>();
        var run = new Bridge(port, received.Add, "calbelor-overlay:https://app.example.com/room/7").RunAsync();

        // A plain GET isn't a WebSocket request, so the bridge answers 400 and keeps listening.
        using (var http = new HttpClient())
            Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync($"http://localhost:{port}/")).StatusCode);

        using (var other = new ClientWebSocket())
        {
            other.Options.SetRequestHeader("Origin", "https://other.example");
            await Assert.ThrowsAsync<WebSocketException>(() => other.ConnectAsync(new Uri($"ws://localhost:{port}/"), CancellationToken.None));
        }

        using var page = new ClientWebSocket();
        page.Options.SetRequestHeader("Origin", "https://app.example.com");
        await page.ConnectAsync(new Uri($"ws://localhost:{port}/"), CancellationToken.None);
        await Send(page, """{"type":"pose","monitor":1,"user":"ana","label":"Ana","x":0.25,"y":0.5,"click":1}""", true);
        // Invalid JSON is dropped without ending the run.
        await Send(page, "not json", true);
        // The shape is split inside 0.2 across two frames, and the bridge buffers until
        // EndOfMessage, so only the joined text is parsed.
        await Send(page, """{"type":"shape","kind":"arrow","ax":0.1,"ay":0.""", false);
        await Send(page, """2,"bx":0.3,"by":0.4,"persist":1}""", true);
        await page.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        // Closing makes RunAsync return, and the timeout keeps a hang from stalling the test.
        await run.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Collection(received,
            pose =>
            {
                Assert.Equal(("pose", 1, "ana", "Ana"), (pose.Type, pose.Monitor, pose.User, pose.Label));
                Assert.Equal((0.25, 0.5, 1), (pose.X, pose.Y, pose.Click));
            },
            shape =>
            {
                // Monitor was never sent, so it keeps its default of 0.
                Assert.Equal(("shape", 0, "arrow", 1), (shape.Type, shape.Monitor, shape.Kind, shape.Persist));
                Assert.Equal((0.1, 0.2, 0.3, 0.4), (shape.Ax, shape.Ay, shape.Bx, shape.By));
            });
    }

    private static Task Send(ClientWebSocket page, string text, bool endOfMessage) =>
        page.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, endOfMessage, CancellationToken.None);
}
