/*
 * Keeps an authenticated WebSocket link to the server. ConnectAsync loops through connecting,
 * sending AUTH and receiving; after a failure it waits for a delay that doubles up to a limit,
 * then tries again. Messages are read whole and dispatched by Type: ORDER payloads are raised
 * through OnOrderReceived, and PING is answered with PONG. Once authenticated, a timer sends PING
 * at a fixed interval. All sends share one semaphore, and the loop, the timer and SendAckAsync
 * share the socket and the authentication flag.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using OrderPrint.Configuration;
using OrderPrint.Models;

namespace OrderPrint.WebSocket;

public class WebSocketClient : IDisposable
{
    private readonly PrinterSettings _settings;
    private readonly ILogger<WebSocketClient> _logger;
    private System.Net.WebSockets.ClientWebSocket? _webSocket;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Resets to ReconnectDelaySeconds on AUTH_OK.
    /// </summary>
    private int _reconnectDelay;
    private bool _isAuthenticated;
    private System.Threading.Timer? _pingTimer;
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    /// <summary>
    /// An open socket that has not yet received AUTH_OK counts as disconnected.
    /// </summary>
    public bool IsConnected => _webSocket?.State == WebSocketState.Open && _isAuthenticated;

    public event Func<OrderPayload, Task>? OnOrderReceived;
    public event Action<bool>? OnConnectionStateChanged;

    public WebSocketClient(PrinterSettings settings, ILogger<WebSocketClient> logger)
    {
        _settings = settings;
        _logger = logger;
        _reconnectDelay = settings.ReconnectDelaySeconds;
    }

    public async Task ConnectAsync(CancellationToken cancellationToken)
    {
        // Linked so either the caller's token or Dispose can end the loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        while (!_cts.Token.IsCancellationRequested)
        {
            try
            {
                await ConnectInternalAsync(_cts.Token);
                // ReceiveLoopAsync returns normally once the socket leaves Open, and the while
                // loop then reconnects at once with no delay.
                await ReceiveLoopAsync(_cts.Token);
            }
            catch (OperationCanceledException) when (_cts.Token.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "WebSocket connection failed");
                _isAuthenticated = false;
                OnConnectionStateChanged?.Invoke(false);

                _logger.LogInformation("Reconnecting in {Delay} seconds...", _reconnectDelay);
                await Task.Delay(TimeSpan.FromSeconds(_reconnectDelay), _cts.Token);

                // Exponential backoff
                _reconnectDelay = Math.Min(_reconnectDelay * 2, _settings.MaxReconnectDelaySeconds);
            }
        }
    }

    private async Task ConnectInternalAsync(CancellationToken cancellationToken)
    {
        // Each attempt gets a new ClientWebSocket, since a closed or aborted one cannot connect
        // again.
        _webSocket?.Dispose();
        _webSocket = new ClientWebSocket();

        _logger.LogInformation("Connecting to {Url}...", _settings.WebSocketUrl);
        await _webSocket.ConnectAsync(new Uri(_settings.WebSocketUrl), cancellationToken);

        _logger.LogInformation("Connected, authenticating...");

        // Send auth
        var authMessage = new WebSocketMessage
        {
            Type = "AUTH",
            Timestamp = DateTime.UtcNow.ToString("o"),
            Payload = new AuthPayload { Token = _settings.Token }
        };
        await SendMessageAsync(authMessage, cancellationToken);

        // Wait for response
        var response = await ReceiveMessageAsync(cancellationToken);
        // The first reply must be AUTH_OK or AUTH_FAILED; anything else, including null when the
        // socket is no longer open, throws and takes the reconnect path.
        if (response?.Type == "AUTH_OK")
        {
            _isAuthenticated = true;
            _reconnectDelay = _settings.ReconnectDelaySeconds;

            var shopName = "Unknown";
            if (response.Payload is JsonElement payload)
            {
                // GetProperty throws when shopName is missing, which also fails this attempt and
                // leads to a reconnect.
                var shopNameProp = payload.GetProperty("shopName");
                shopName = shopNameProp.GetString() ?? "Unknown";
            }

            _logger.LogInformation("Authenticated with {ShopName}", shopName);
            OnConnectionStateChanged?.Invoke(true);

            // Start ping timer
            StartPingTimer();
        }
        else if (response?.Type == "AUTH_FAILED")
        {
            var error = "Unknown error";
            if (response.Payload is JsonElement payload)
            {
                var errorProp = payload.GetProperty("error");
                error = errorProp.GetString() ?? error;
            }
            _logger.LogError("Authentication failed: {Error}", error);
            throw new Exception($"Authentication failed: {error}");
        }
        else
        {
            throw new Exception($"Unexpected response: {response?.Type}");
        }
    }

    private void StartPingTimer()
    {
        // Disposing the previous timer leaves one ping timer across reconnects.
        _pingTimer?.Dispose();
        _pingTimer = new System.Threading.Timer(
            async _ =>
            {
                // Runs on a pool thread with nothing awaiting it, so its exceptions are caught and
                // logged here.
                if (IsConnected)
                {
                    try
                    {
                        var pingMessage = new WebSocketMessage
                        {
                            Type = "PING",
                            Timestamp = DateTime.UtcNow.ToString("o")
                        };
                        await SendMessageAsync(pingMessage, _cts?.Token ?? CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to send ping");
                    }
                }
            },
            null,
            TimeSpan.FromSeconds(_settings.PingIntervalSeconds),
            TimeSpan.FromSeconds(_settings.PingIntervalSeconds));
    }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested && _webSocket?.State == WebSocketState.Open)
        {
            var message = await ReceiveMessageAsync(cancellationToken);
            if (message == null)
            {
                continue;
            }

            // Types other than ORDER, PING and ERROR are ignored.
            switch (message.Type)
            {
                case "ORDER":
                    // Awaited inline, so the next message is not read until the order handler,
                    // printing and ack included, has finished.
                    await HandleOrderAsync(message);
                    break;
                case "PING":
                    // Send PONG
                    var pongMessage = new WebSocketMessage
                    {
                        Type = "PONG",
                        Timestamp = DateTime.UtcNow.ToString("o")
                    };
                    await SendMessageAsync(pongMessage, cancellationToken);
                    break;
                case "ERROR":
                    if (message.Payload is JsonElement errorPayload)
                    {
                        // A missing code or message property throws out of the loop and leads to a
                        // reconnect.
                        var code = errorPayload.GetProperty("code").GetString();
                        var msg = errorPayload.GetProperty("message").GetString();
                        _logger.LogWarning("Server error: [{Code}] {Message}", code, msg);
                    }
                    break;
            }
        }
    }

    private async Task HandleOrderAsync(WebSocketMessage message)
    {
        try
        {
            // Fields are read by name; a missing or mistyped one throws, is logged below, and the
            // order gets no ack.
            if (message.Payload is JsonElement payload)
            {
                var order = new OrderPayload
                {
                    OrderId = payload.GetProperty("orderId").GetString() ?? "",
                    OrderNumber = payload.GetProperty("orderNumber").GetInt32(),
                    Html = payload.GetProperty("html").GetString() ?? ""
                };

                _logger.LogInformation("Received order #{OrderNumber}", order.OrderNumber);

                if (OnOrderReceived != null)
                {
                    await OnOrderReceived(order);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to process order");
        }
    }

    public async Task SendAckAsync(string orderId, string status)
    {
        // Acks made while disconnected are dropped, not retried. The loop's token is not passed, so
        // an order that finishes while the service stops is still acked.
        if (!IsConnected)
        {
            return;
        }

        var ackMessage = new WebSocketMessage
        {
            Type = "ACK",
            Timestamp = DateTime.UtcNow.ToString("o"),
            Payload = new AckPayload
            {
                OrderId = orderId,
                Status = status
            }
        };

        await SendMessageAsync(ackMessage, CancellationToken.None);
    }

    private async Task SendMessageAsync(WebSocketMessage message, CancellationToken cancellationToken)
    {
        // While the socket is not Open the message is dropped with no error, so callers cannot
        // tell it was not sent.
        if (_webSocket?.State != WebSocketState.Open)
        {
            return;
        }

        var json = JsonSerializer.Serialize(message);
        var bytes = Encoding.UTF8.GetBytes(json);
        // The ping timer sends from a pool thread while the receive loop sends ACK and PONG, and a
        // socket takes only one send at a time.
        await _sendLock.WaitAsync(cancellationToken);
        try
        {
            await _webSocket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancellationToken);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task<WebSocketMessage?> ReceiveMessageAsync(CancellationToken cancellationToken)
    {
        if (_webSocket?.State != WebSocketState.Open)
        {
            return null;
        }

        // A message larger than the 8192-byte buffer takes several reads; each part is appended
        // until EndOfMessage, so the JSON is decoded only when complete.
        var buffer = new byte[8192];
        using var stream = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);

            if (result.MessageType == WebSocketMessageType.Close)
            {
                // A close frame is handled as a failure, so ConnectAsync logs it and reconnects
                // after the delay.
                throw new Exception("Server closed connection");
            }

            stream.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);

        var json = Encoding.UTF8.GetString(stream.ToArray());
        // A JSON null body returns null, which the receive loop skips; malformed JSON throws out
        // of the loop.
        return JsonSerializer.Deserialize<WebSocketMessage>(json);
    }

    public void Dispose()
    {
        // Stopping the ping timer first keeps it from sending while the token is cancelled and the
        // socket disposed.
        _pingTimer?.Dispose();
        _cts?.Cancel();
        _webSocket?.Dispose();
    }
}
