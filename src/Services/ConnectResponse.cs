/*
 * Holds a server's JSON connect reply: snake_case names map to key, endpoint and address, while
 * Dns binds by property name.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace VpnApp.Services;

public record ConnectResponse(
    [property:JsonPropertyName("server_public_key")] string ServerPublicKey,
    [property:JsonPropertyName("server_endpoint")] string ServerEndpoint,
    [property:JsonPropertyName("assigned_ip")] string AssignedIp,
    string Dns
);
