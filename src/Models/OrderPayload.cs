/*
 * Binds a JSON order message with a numeric order number, a string identifier and an HTML body.
 */
using System.Text.Json.Serialization;

namespace OrderPrint.Models;

public class OrderPayload
{
    [JsonPropertyName("orderNumber")] public int OrderNumber { get; set; }
    [JsonPropertyName("orderId")] public string OrderId { get; set; } = string.Empty;
    [JsonPropertyName("html")] public string Html { get; set; } = string.Empty;
}
