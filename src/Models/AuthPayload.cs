using System.Text.Json.Serialization;

namespace OrderPrint.Models;

/// <summary>
/// Body of the auth message, which carries the printer token.
/// </summary>
public class AuthPayload
{
    [JsonPropertyName("token")] public string Token { get; set; } = string.Empty;
}
