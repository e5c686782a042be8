/*
 * Starts a new API server from ApiStub.Create before each test, on a port the system picks, and
 * saves its address into settings. The tests then drive VpnApiClient through login, the server
 * list, connect and disconnect, and a login with nothing listening. Each client has to be made
 * after the settings are saved, because VpnApiClient reads the base address only when it is
 * constructed.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using VpnApp.Services;
using VpnApp.ViewModels;
using Xunit;

namespace VpnApp.Tests;

/// <summary>VpnApiClient against the stand-in API server, pointed at it through AppSettings.</summary>
public class ApiClientTests : IAsyncLifetime
{
    private const string Email = "demo@example.com";
    private const string Password = "demo1234";
    private WebApplication _stub = null!;

    public async Task InitializeAsync()
    {
        _stub = ApiStub.Create(["--urls", "http://127.0.0.1:0"]);
        await _stub.StartAsync();
        // Urls holds the bound address only once StartAsync has run, so with port 0 the real port
        // is known only here.
        new AppSettings { ApiBaseUrl = _stub.Urls.First() }.Save();
    }

    public async Task DisposeAsync() => await _stub.DisposeAsync();

    [Fact]
    public async Task SignsInAndThenListsServersWithItsToken()
    {
        var api = new VpnApiClient();
        // Before a successful login no token header is sent, so the secured group answers 401 and
        // GetFromJsonAsync throws.
        await Assert.ThrowsAsync<HttpRequestException>(() => api.GetServersAsync());
        Assert.False(await api.LoginAsync(Email, "wrong"));

        Assert.True(await api.LoginAsync(Email, Password));
        var servers = await api.GetServersAsync();

        var frankfurt = Assert.Single(servers, s => s.Id == "de-fra");
        Assert.Equal(("Frankfurt #1", "Germany", "Frankfurt", "127.0.0.1:51820"),
            (frankfurt.Name, frankfurt.Country, frankfurt.City, frankfurt.ServerEndpoint));
        var relay = new ServerListItem(Assert.Single(servers, s => s.Country is null));
        Assert.Equal(("", ""), (relay.Country, relay.City));
    }

    [Fact]
    public async Task ConnectsAndDisconnectsWithTheClientKey()
    {
        var keys = new KeyService();
        keys.Initialize();
        var api = new VpnApiClient();
        await api.LoginAsync(Email, Password);

        var response = await api.ConnectAsync(keys.PublicKeyBase64, "de-fra");

        // Host numbers start at 2 and the leases belong to the server made for this test, so the
        // first key to connect gets .2.
        Assert.Equal(("127.0.0.1:51820", "10.8.0.2/32", "10.8.0.1"),
            (response.ServerEndpoint, response.AssignedIp, response.Dns));
        Assert.Equal(32, Convert.FromBase64String(response.ServerPublicKey).Length);
        await api.DisconnectAsync(keys.PublicKeyBase64, "de-fra");
        // An unknown server id gets a 404, which EnsureSuccessStatusCode turns into the exception.
        await Assert.ThrowsAsync<HttpRequestException>(() => api.ConnectAsync(keys.PublicKeyBase64, "nowhere"));
    }

    [Fact]
    public async Task LoginThrowsWhenTheServerCannotBeReached()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Stopping the listener frees the port, so the login that follows meets a refused
        // connection.
        listener.Stop();
        new AppSettings { ApiBaseUrl = $"http://127.0.0.1:{closedPort}/" }.Save();

        await Assert.ThrowsAsync<HttpRequestException>(() => new VpnApiClient().LoginAsync(Email, Password));
    }
}
