/*
 * Runs WebSocketClient against the order-server stub, which accepts only "right-token". The right
 * token connects once, and a wrong one is refused and tried again.
 */
using Microsoft.Extensions.Logging.Abstractions;
using OrderPrint.Configuration;
using OrderPrint.WebSocket;
using Xunit;

namespace OrderPrint.Tests;

public class WebSocketClientTests
{
    [Theory]
    [InlineData("right-token", true)]
    [InlineData("wrong-token", false)]
    public void ConnectsOnlyWithTheServersTokenAndRetriesOtherwise(string token, bool connects)
    {
        using var server = new OrderServerProcess("right-token");
        var settings = new PrinterSettings { WebSocketUrl = server.WebSocketUrl, Token = token, ReconnectDelaySeconds = 1 };
        // ReconnectDelaySeconds of 1 makes the client try again quickly after each refusal.
        var client = new WebSocketClient(settings, NullLogger<WebSocketClient>.Instance);

        // Not awaited; the test polls IsConnected and the server's output instead.
        _ = client.ConnectAsync(CancellationToken.None);
        try
        {
            if (connects)
            {
                Assert.True(OrderServerProcess.WaitUntil(() => client.IsConnected));
                Assert.Equal(1, server.CountLines("AUTH accepted"));
            }
            else
            {
                // Two refusals show that the client tried again after AUTH_FAILED, not just once.
                Assert.True(OrderServerProcess.WaitUntil(() => server.CountLines("AUTH refused") >= 2));
                Assert.False(client.IsConnected);
            }
        }
        finally
        {
            // Runs before the server process is killed, because the using on server ends after
            // this block.
            client.Dispose();
        }
    }
}
