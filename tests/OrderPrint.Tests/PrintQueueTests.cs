/*
 * Checks PrintQueue's row rules: a repeated order id overwrites its row, dequeue picks the oldest
 * pending row, and failures go back to pending until the retry limit. xUnit builds a new instance
 * for each test, so every test gets an empty queue in its own temporary directory.
 */
using Microsoft.Extensions.Logging.Abstractions;
using OrderPrint.Printing;
using Xunit;

namespace OrderPrint.Tests;

public class PrintQueueTests : IDisposable
{
    private readonly string _dataPath = Path.Combine(Path.GetTempPath(), "orderprint-queue-" + Guid.NewGuid().ToString("N"));
    private readonly PrintQueue _queue;

    public PrintQueueTests()
    {
        Directory.CreateDirectory(_dataPath);
        // The queue keeps its data under this path, so the directory must exist before it is
        // built.
        _queue = new PrintQueue(NullLogger<PrintQueue>.Instance, _dataPath);
    }

    public void Dispose()
    {
        // Releases the queue before its directory is deleted.
        _queue.Dispose();
        Directory.Delete(_dataPath, true);
    }

    [Fact]
    public async Task RepeatedOrderIdReplacesItsRow()
    {
        await _queue.EnqueueAsync("order-1", 1, "<p>old</p>");
        await _queue.EnqueueAsync("order-1", 1, "<p>new</p>");

        // One pending row, not two, shows that the second enqueue replaced the first row.
        Assert.Equal(1, await _queue.GetPendingCountAsync());
        var order = await _queue.DequeueAsync();
        Assert.Equal("<p>new</p>", order!.Html);
    }

    [Fact]
    public async Task DequeueGivesOldestPendingAndSkipsPrintingAndFailedRows()
    {
        await _queue.EnqueueAsync("order-1", 1, "<p>1</p>");
        await _queue.EnqueueAsync("order-2", 2, "<p>2</p>");
        await _queue.EnqueueAsync("order-3", 3, "<p>3</p>");

        // DequeueAsync only reads a row: order-3 still counts as pending after it is dequeued, and
        // it leaves once MarkAsPrintedAsync runs.
        var first = await _queue.DequeueAsync();
        Assert.Equal("order-1", first!.OrderId);
        await _queue.MarkAsPrintingAsync(first.Id);

        var second = await _queue.DequeueAsync();
        Assert.Equal("order-2", second!.OrderId);
        // With maxRetries 0, the first failure marks the row failed at once, so it is skipped like
        // a printing row.
        await _queue.MarkAsFailedAsync(second.Id, "broken", maxRetries: 0);

        var third = await _queue.DequeueAsync();
        Assert.Equal("order-3", third!.OrderId);
        Assert.Equal(1, await _queue.GetPendingCountAsync());
        await _queue.MarkAsPrintedAsync(third.Id);
        Assert.Null(await _queue.DequeueAsync());
    }

    [Fact]
    public async Task FailureReturnsRowToPendingUntilRetryLimitThenMarksFailed()
    {
        await _queue.EnqueueAsync("order-1", 7, "<p>7</p>");

        // Each failure under the limit puts the row back as pending with one more retry, so the
        // loop sees RetryCount 0, 1 and then 2.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var order = await _queue.DequeueAsync();
            Assert.Equal(attempt, order!.RetryCount);
            await _queue.MarkAsPrintingAsync(order.Id);
            await _queue.MarkAsFailedAsync(order.Id, "Printer not available", 3);
        }

        // After three failures RetryCount is 3 and the last error is kept. This fourth failure,
        // with no MarkAsPrintingAsync before it, reaches the limit and marks the row failed.
        var last = await _queue.DequeueAsync();
        Assert.Equal("Printer not available", last!.LastError);
        await _queue.MarkAsFailedAsync(last.Id, "Printer not available", 3);

        Assert.Null(await _queue.DequeueAsync());
        Assert.Equal(0, await _queue.GetPendingCountAsync());
    }
}
