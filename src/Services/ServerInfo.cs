using System.Text.Json.Serialization;

namespace VpnApp.Services;

/// <summary>
/// One server of the API's list; Country and City may be missing, so readers fall back on them.
/// </summary>
public record ServerInfo(
    [property:JsonPropertyName("id")] string Id,
    [property:JsonPropertyName("name")] string Name,
    [property:JsonPropertyName("country")] string? Country,
    [property:JsonPropertyName("city")] string? City,
    [property:JsonPropertyName("flag_emoji")] string? FlagEmoji,
    [property:JsonPropertyName("server_endpoint")] string ServerEndpoint
);
