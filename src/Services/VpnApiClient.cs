using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace VpnApp.Services;

/// <summary>
/// Client of the VPN service's API at the address in AppSettings. The token handed out at login
/// is sent on every later call.
/// </summary>
public class VpnApiClient
{
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(AppSettings.Load().ApiBaseUrl),
        Timeout = TimeSpan.FromSeconds(15)
    };

    private record LoginResponse(string Token);

    /// <summary>
    /// False when the server refuses the credentials; any other failure throws.
    /// </summary>
    public async Task<bool> LoginAsync(string email, string password)
    {
        using var response = await _http.PostAsJsonAsync("api/login", new { email, password });
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            return false;
        response.EnsureSuccessStatusCode();
        var login = await response.Content.ReadFromJsonAsync<LoginResponse>();
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login!.Token);
        return true;
    }

    public async Task<List<ServerInfo>> GetServersAsync() =>
        await _http.GetFromJsonAsync<List<ServerInfo>>("api/servers") ?? [];

    public async Task<ConnectResponse> ConnectAsync(string publicKeyBase64, string serverId)
    {
        using var response = await _http.PostAsJsonAsync("api/connect", new { public_key = publicKeyBase64, server_id = serverId });
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<ConnectResponse>())!;
    }

    public async Task DisconnectAsync(string publicKeyBase64, string serverId)
    {
        using var response = await _http.PostAsJsonAsync("api/disconnect", new { public_key = publicKeyBase64, server_id = serverId });
        response.EnsureSuccessStatusCode();
    }
}
