using System.Text.Json.Serialization;

namespace OrderPrint.Models;

/// <summary>
/// Body of the ack message. Status is "printed" or "queued".
/// </summary>
public class AckPayload
{
    [JsonPropertyName("orderId")] public string OrderId { get; set; } = string.Empty;
    [JsonPropertyName("status")] public string Status { get; set; } = string.Empty;
}
