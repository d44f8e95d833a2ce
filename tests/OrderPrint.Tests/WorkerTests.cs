/*
 * Sends orders through a running Worker to the order-server stub and checks what the stub prints
 * when it receives messages. Each test starts its own stub process and PDF folder, builds the
 * Worker from in-memory settings, and waits until it connects. Printed orders must be acked
 * "printed" and leave a PDF. Orders that fail to print are acked "queued" and left in the
 * program's database. Pings are answered, and an order with a missing field is not acked and does
 * not end the connection.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace OrderPrint.Tests;

/// <summary>
/// Orders end to end through Worker, against the order-server stand-in, with Chromium from its
/// stand-in and the CUPS PDF printer that .ci/run starts.
/// </summary>
public class WorkerTests : IDisposable
{
    private readonly OrderServerProcess _server = new("worker-token");
    private readonly string _pdfPath = Path.Combine(Path.GetTempPath(), "orderprint-pdf-" + Guid.NewGuid().ToString("N"));
    private Worker? _worker;

    public void Dispose()
    {
        // The Worker is stopped before its server is killed, and only if a test started it.
        _worker?.StopAsync(CancellationToken.None).Wait();
        _server.Dispose();
        if (Directory.Exists(_pdfPath)) Directory.Delete(_pdfPath, true);
    }

    private void StartWorker(string printMode, int pingIntervalSeconds = 30)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["PrinterSettings:WebSocketUrl"] = _server.WebSocketUrl,
            ["PrinterSettings:Token"] = "worker-token",
            ["PrinterSettings:PrintMode"] = printMode,
            ["PrinterSettings:PdfSavePath"] = _pdfPath,
            ["PrinterSettings:PingIntervalSeconds"] = pingIntervalSeconds.ToString()
        }).Build();
        _worker = new Worker(NullLogger<Worker>.Instance, configuration, NullLoggerFactory.Instance);
        _worker.StartAsync(CancellationToken.None).Wait();
        // Allows up to 60 seconds, since the Worker has to start and authenticate first.
        Assert.True(OrderServerProcess.WaitUntil(() => _worker.IsConnected, 60));
    }

    /// <summary>
    /// The fresh id keeps ACK lines from different orders and test runs apart.
    /// </summary>
    private static string NewOrderId() => "test-" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Has the server send a well-formed order, and gives its new id.
    /// </summary>
    private string SendOrder(int orderNumber)
    {
        var orderId = NewOrderId();
        // The doubled braces become literal JSON braces. For 501 this sends
        // {"orderId":"test-…","orderNumber":501,"html":"<h1>Order 501</h1>"}. The stub records the
        // id, so the Worker's ACK draws no ERROR.
        _server.Send("ORDER", $"{{\"orderId\":\"{orderId}\",\"orderNumber\":{orderNumber},\"html\":\"<h1>Order {orderNumber}</h1>\"}}");
        return orderId;
    }

    [Fact]
    public void OrderIsSavedAsPdfAndAckedPrinted()
    {
        StartWorker("SavePdfOnly");
        var orderId = SendOrder(501);

        // The stub prints each message it receives as type plus payload JSON, so this is the exact
        // ACK text.
        Assert.True(_server.WaitForLine($"ACK {{\"orderId\":\"{orderId}\",\"status\":\"printed\"}}"));
        var pdf = Assert.Single(Directory.GetFiles(_pdfPath, "Order_501_*.pdf"));
        // A saved PDF begins with the characters "%PDF".
        Assert.StartsWith("%PDF", File.ReadAllText(pdf).Substring(0, 4));
    }

    [Fact]
    public void OrderThatFailsToPrintIsStoredAndAckedQueued()
    {
        // Under Mono the shell "print" verb can't start, so PrintOnly takes the failure path.
        StartWorker("PrintOnly");
        var orderId = SendOrder(502);

        Assert.True(_server.WaitForLine($"ACK {{\"orderId\":\"{orderId}\",\"status\":\"queued\"}}"));
        // The Worker's shared database is not in any test folder, so the row is found by its order
        // id and order number.
        var dbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Jalvetra", "OrderPrint", "orderprint.db");
        using var connection = new SqliteConnection($"Data Source={dbPath}");
        connection.Open();
        using var command = connection.CreateCommand();
        // Deleted as it is checked, so that the program's own queue never prints a test order.
        command.CommandText = "DELETE FROM print_queue WHERE order_id = @orderId AND order_number = 502";
        command.Parameters.AddWithValue("@orderId", orderId);
        // A count of 1 shows that exactly one row was stored for this order.
        Assert.Equal(1, command.ExecuteNonQuery());
    }

    [Fact]
    public void ServerPingIsAnsweredAndClientPingsOnItsInterval()
    {
        // An interval of 1 second makes the Worker's own PING show up quickly.
        StartWorker("SavePdfOnly", pingIntervalSeconds: 1);

        // The stub prints only the messages it receives, so this PING line comes from the Worker.
        Assert.True(_server.WaitForLine("PING"));
        _server.Send("PING");

        // Likewise, PONG is printed only when the Worker answers the stub's PING.
        Assert.True(_server.WaitForLine("PONG"));
    }

    [Fact]
    public void OrderWithAMissingFieldIsNotAckedAndTheConnectionStays()
    {
        StartWorker("SavePdfOnly");
        var badId = NewOrderId();

        // This order has no orderNumber.
        _server.Send("ORDER", $"{{\"orderId\":\"{badId}\",\"html\":\"<h1>No number</h1>\"}}");
        var goodId = SendOrder(503);

        Assert.True(_server.WaitForLine($"ACK {{\"orderId\":\"{goodId}\""));
        // This text would appear only in an ACK for the bad order, and "Disconnected" would mean
        // the connection was dropped.
        Assert.Equal(0, _server.CountLines(badId + "\",\"status"));
        Assert.Equal(0, _server.CountLines("Disconnected"));
    }
}
