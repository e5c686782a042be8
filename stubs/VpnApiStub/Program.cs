// Stand-in for the VPN service's API, which can't be had here. It serves the calls VpnApiClient
// makes (login, servers, connect, disconnect) from the users and servers in data.json.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

ApiStub.Create(args).Run();

public record StubUser(string Email, string Password);
public record StubServer(string Id, string Name, string? Country, string? City, string FlagEmoji,
    string ServerEndpoint, string Subnet, string Dns);
public record StubData(List<StubUser> Users, List<StubServer> Servers);
public record LoginRequest(string Email, string Password);
public record PeerRequest(string PublicKey, string ServerId);

public static class ApiStub
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var app = builder.Build();

        var data = JsonSerializer.Deserialize<StubData>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")), Json)!;
        var serverKey = new X25519PrivateKeyParameters(new SecureRandom());
        var serverPublicKey = Convert.ToBase64String(serverKey.GeneratePublicKey().GetEncoded());
        var tokens = new ConcurrentDictionary<string, string>();
        // Host numbers handed out per server, by client public key.
        var leases = data.Servers.ToDictionary(s => s.Id, _ => new Dictionary<string, int>());

        app.MapPost("/api/login", (LoginRequest login) =>
        {
            if (!data.Users.Any(u => u.Email == login.Email && u.Password == login.Password))
                return Results.Unauthorized();
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            tokens[token] = login.Email;
            return Results.Ok(new { token });
        });

        var secured = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ") && tokens.ContainsKey(header["Bearer ".Length..])
                ? await next(context)
                : Results.Unauthorized();
        });

        secured.MapGet("/servers", () => data.Servers.Select(s =>
            new { s.Id, s.Name, s.Country, s.City, s.FlagEmoji, s.ServerEndpoint }));

        secured.MapPost("/connect", (PeerRequest peer) =>
        {
            var server = data.Servers.FirstOrDefault(s => s.Id == peer.ServerId);
            if (server is null)
                return Results.NotFound(new { error = "unknown server" });
            var key = new byte[33];
            if (!Convert.TryFromBase64String(peer.PublicKey ?? "", key, out var length) || length != 32)
                return Results.BadRequest(new { error = "public key must be 32 bytes of base64" });

            var hosts = leases[server.Id];
            int host;
            lock (hosts)
            {
                // The same key gets the same address again; a new key the lowest free one (.1 is the server's).
                if (!hosts.TryGetValue(peer.PublicKey!, out host))
                {
                    host = Enumerable.Range(2, 253).FirstOrDefault(n => !hosts.ContainsValue(n));
                    if (host == 0)
                        return Results.Conflict(new { error = "no free address" });
                    hosts[peer.PublicKey!] = host;
                }
            }
            var network = server.Subnet[..server.Subnet.LastIndexOf('.')];
            return Results.Ok(new
            {
                ServerPublicKey = serverPublicKey,
                server.ServerEndpoint,
                AssignedIp = $"{network}.{host}/32",
                server.Dns
            });
        });

        secured.MapPost("/disconnect", (PeerRequest peer) =>
        {
            if (!leases.TryGetValue(peer.ServerId ?? "", out var hosts))
                return Results.NotFound(new { error = "unknown server" });
            lock (hosts)
                hosts.Remove(peer.PublicKey ?? "");
            return Results.Ok();
        });

        return app;
    }
}
