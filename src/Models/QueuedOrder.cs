namespace OrderPrint.Models;

/// <summary>
/// A row of the print queue as DequeueAsync reads it.
/// </summary>
public class QueuedOrder
{
    public long Id { get; set; }
    public string OrderId { get; set; } = string.Empty;
    public int OrderNumber { get; set; }
    public string Html { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public int RetryCount { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? LastError { get; set; }
}
