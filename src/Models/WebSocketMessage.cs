using System.Text.Json.Serialization;

namespace OrderPrint.Models;

/// <summary>
/// Envelope of every message in both directions. Payload is written as its runtime type and read
/// back as a JsonElement.
/// </summary>
public class WebSocketMessage
{
    [JsonPropertyName("type")] public string Type { get; set; } = string.Empty;
    [JsonPropertyName("timestamp")] public string Timestamp { get; set; } = string.Empty;
    [JsonPropertyName("payload")] public object? Payload { get; set; }
}
