/*
 * Keeps print jobs in a SQLite table in the given data folder so queued orders survive restarts.
 * The constructor opens one connection that stays open for the object's lifetime and creates the
 * schema, and every other method reuses that connection. A job enters as 'pending', and the caller
 * takes the oldest pending row, marks it 'printing', and then either deletes it on success or
 * records a failure. A failure puts the row back to 'pending' or, once retries run out, to
 * 'failed'.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using OrderPrint.Models;

namespace OrderPrint.Printing;

public class PrintQueue : IDisposable
{
    /// <summary>
    /// Built from the constructor's data path, so the database file is always "orderprint.db" in
    /// that folder.
    /// </summary>
    private readonly string _connectionString;
    private readonly ILogger<PrintQueue> _logger;
    /// <summary>
    /// Null only until Initialize runs in the constructor, so the other methods use the
    /// null-forgiving operator.
    /// </summary>
    private SqliteConnection? _connection;

    public PrintQueue(ILogger<PrintQueue> logger, string dataPath)
    {
        _logger = logger;
        var dbPath = Path.Combine(dataPath, "orderprint.db");
        _connectionString = $"Data Source={dbPath}";
        Initialize();
    }

    private void Initialize()
    {
        _connection = new SqliteConnection(_connectionString);
        _connection.Open();

        using var command = _connection.CreateCommand();
        command.CommandText = @"
            CREATE TABLE IF NOT EXISTS print_queue (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                order_id TEXT NOT NULL UNIQUE,
                order_number INTEGER NOT NULL,
                html TEXT NOT NULL,
                created_at TEXT NOT NULL,
                retry_count INTEGER DEFAULT 0,
                status TEXT DEFAULT 'pending',
                last_error TEXT
            );
            CREATE INDEX IF NOT EXISTS idx_status ON print_queue(status);
        ";
        command.ExecuteNonQuery();

        _logger.LogInformation("Print queue database initialized");
    }

    /// <summary>
    /// Because order_id is UNIQUE, INSERT OR REPLACE swaps out any existing row for the same order.
    /// This gives it a new id, resets retry_count to 0 and last_error to null, and makes it pending
    /// again.
    /// </summary>
    public async Task EnqueueAsync(string orderId, int orderNumber, string html)
    {
        using var command = _connection!.CreateCommand();
        command.CommandText = @"
            INSERT OR REPLACE INTO print_queue (order_id, order_number, html, created_at, status)
            VALUES (@orderId, @orderNumber, @html, @createdAt, 'pending')
        ";
        command.Parameters.AddWithValue("@orderId", orderId);
        command.Parameters.AddWithValue("@orderNumber", orderNumber);
        command.Parameters.AddWithValue("@html", html);
        // The round-trip "o" format of a UTC time has a fixed width, so the text ordering used by
        // DequeueAsync matches the chronological order.
        command.Parameters.AddWithValue("@createdAt", DateTime.UtcNow.ToString("o"));

        await command.ExecuteNonQueryAsync();
        _logger.LogInformation("Order #{OrderNumber} queued for printing", orderNumber);
    }

    /// <summary>
    /// Only reads the row and does not change its status, so calling this twice returns the same
    /// job until the caller marks it. Rows that are 'printing' or 'failed' are skipped, and an
    /// empty queue gives null.
    /// </summary>
    public async Task<QueuedOrder?> DequeueAsync()
    {
        using var command = _connection!.CreateCommand();
        command.CommandText = @"
            SELECT id, order_id, order_number, html, created_at, retry_count, status, last_error
            FROM print_queue
            WHERE status = 'pending'
            ORDER BY created_at ASC
            LIMIT 1
        ";

        using var reader = await command.ExecuteReaderAsync();
        if (await reader.ReadAsync())
        {
            return new QueuedOrder
            {
                Id = reader.GetInt64(0),
                OrderId = reader.GetString(1),
                OrderNumber = reader.GetInt32(2),
                Html = reader.GetString(3),
                CreatedAt = DateTime.Parse(reader.GetString(4)),
                RetryCount = reader.GetInt32(5),
                Status = reader.GetString(6),
                LastError = reader.IsDBNull(7) ? null : reader.GetString(7)
            };
        }

        return null;
    }

    /// <summary>
    /// Moves the row out of 'pending' so DequeueAsync and GetPendingCountAsync stop seeing it while
    /// it prints.
    /// </summary>
    public async Task MarkAsPrintingAsync(long id)
    {
        using var command = _connection!.CreateCommand();
        command.CommandText = "UPDATE print_queue SET status = 'printing' WHERE id = @id";
        command.Parameters.AddWithValue("@id", id);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// A successful print removes the row entirely rather than storing a 'printed' status.
    /// </summary>
    public async Task MarkAsPrintedAsync(long id)
    {
        using var command = _connection!.CreateCommand();
        command.CommandText = "DELETE FROM print_queue WHERE id = @id";
        command.Parameters.AddWithValue("@id", id);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// SQLite evaluates the CASE against the old retry_count before the increment. With maxRetries
    /// 3, failures at counts 0, 1 and 2 return the row to 'pending' (counts become 1, 2, 3). The
    /// fourth failure, at count 3, sets 'failed' with count 4.
    /// </summary>
    public async Task MarkAsFailedAsync(long id, string error, int maxRetries = 3)
    {
        using var command = _connection!.CreateCommand();
        command.CommandText = @"
            UPDATE print_queue
            SET status = CASE WHEN retry_count >= @maxRetries THEN 'failed' ELSE 'pending' END,
                retry_count = retry_count + 1,
                last_error = @error
            WHERE id = @id
        ";
        command.Parameters.AddWithValue("@id", id);
        command.Parameters.AddWithValue("@error", error);
        command.Parameters.AddWithValue("@maxRetries", maxRetries);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Counts only 'pending' rows, so jobs currently printing or permanently failed are excluded.
    /// </summary>
    public async Task<int> GetPendingCountAsync()
    {
        using var command = _connection!.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM print_queue WHERE status = 'pending'";
        return Convert.ToInt32(await command.ExecuteScalarAsync());
    }

    public void Dispose()
    {
        _connection?.Close();
        _connection?.Dispose();
    }
}
