/*
 * JSON payload carrying a shop name, bound from "shopName".
 */
using System.Text.Json.Serialization;

namespace OrderPrint.Models;

public class AuthOkPayload
{
    [JsonPropertyName("shopName")] public string ShopName { get; set; } = string.Empty;
}
