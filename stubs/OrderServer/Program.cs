// Stand-in for the shop's order server, which can't be had here. It speaks OrderPrint's WebSocket
// protocol on /ws: it checks AUTH against --token, answers AUTH_OK with --shop, sends each message
// POSTed to /send/{type}, prints every message it gets, answers PING with PONG, sends PING every
// --ping-seconds, and answers an ACK for an order it never sent with ERROR.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

var token = app.Configuration["token"] ?? throw new InvalidOperationException("--token is required");
var shopName = app.Configuration["shop"] ?? "Stand-in Shop";
var pingInterval = TimeSpan.FromSeconds(int.Parse(app.Configuration["ping-seconds"] ?? "20"));
var sentOrderIds = new ConcurrentDictionary<string, bool>();
var sendLock = new SemaphoreSlim(1, 1);
WebSocket? printer = null;

async Task SendAsync(WebSocket socket, string type, object? payload)
{
    var json = JsonSerializer.Serialize(new { type, timestamp = DateTime.UtcNow.ToString("o"), payload });
    await sendLock.WaitAsync();
    try
    {
        await socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);
    }
    finally
    {
        sendLock.Release();
    }
}

async Task<JsonNode?> ReceiveAsync(WebSocket socket)
{
    var buffer = new byte[8192];
    using var stream = new MemoryStream();
    WebSocketReceiveResult result;
    do
    {
        result = await socket.ReceiveAsync(buffer, CancellationToken.None);
        if (result.MessageType == WebSocketMessageType.Close) return null;
        stream.Write(buffer, 0, result.Count);
    } while (!result.EndOfMessage);
    return JsonNode.Parse(stream.ToArray());
}

app.UseWebSockets();

app.Map("/ws", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        return;
    }

    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    try
    {
        var auth = await ReceiveAsync(socket);
        if ((string?)auth?["type"] != "AUTH" || (string?)auth["payload"]?["token"] != token)
        {
            Console.WriteLine("AUTH refused");
            await SendAsync(socket, "AUTH_FAILED", new { error = "Invalid printer token" });
            await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "Authentication failed", CancellationToken.None);
            return;
        }

        Console.WriteLine("AUTH accepted");
        await SendAsync(socket, "AUTH_OK", new { shopName });
        printer = socket;
        using var pinger = new Timer(_ => _ = SendAsync(socket, "PING", null), null, pingInterval, pingInterval);

        while (await ReceiveAsync(socket) is { } message)
        {
            var type = (string?)message["type"];
            var payload = message["payload"];
            Console.WriteLine($"{type} {payload?.ToJsonString()}");

            if (type == "PING")
            {
                await SendAsync(socket, "PONG", null);
            }
            else if (type == "ACK" && !sentOrderIds.ContainsKey(payload?["orderId"]?.ToString() ?? ""))
            {
                await SendAsync(socket, "ERROR", new { code = "UNKNOWN_ORDER", message = $"No order {payload?["orderId"]} was sent" });
            }
        }
    }
    catch (WebSocketException ex)
    {
        Console.WriteLine($"Connection lost: {ex.Message}");
    }
    Console.WriteLine("Disconnected");
});

// Sends the JSON body, as given, as the payload of a message of that type: POST /send/ORDER with
// {orderId, orderNumber, html} sends an order (one with a field missing too), and POST /send/ERROR
// with {code, message} sends an error.
app.MapPost("/send/{type}", async (string type, HttpRequest request) =>
{
    var payload = request.ContentLength > 0 ? await JsonNode.ParseAsync(request.Body) : null;
    if (printer is not { State: WebSocketState.Open } socket)
        return Results.Conflict("No printer client is connected");

    if (type == "ORDER" && payload?["orderId"]?.ToString() is { } orderId)
        sentOrderIds[orderId] = true;
    await SendAsync(socket, type, payload);
    Console.WriteLine($"{type} sent {payload?.ToJsonString()}");
    return Results.Accepted();
});

app.Run();
