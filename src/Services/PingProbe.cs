using System.Net.NetworkInformation;

namespace VpnApp.Services;

public static class PingProbe
{
    /// <summary>
    /// Round trip in ms of an ICMP echo to the host of an "ip:port" or "[ipv6]:port" endpoint;
    /// null when it times out, fails or the endpoint can't be parsed.
    /// </summary>
    public static async Task<int?> ProbeEndpointAsync(string endpoint, int timeoutMs)
    {
        var colon = endpoint.LastIndexOf(':');
        if (colon <= 0)
            return null;
        var host = endpoint[..colon].Trim('[', ']');
        try
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(host, timeoutMs);
            return reply.Status == IPStatus.Success ? (int)reply.RoundtripTime : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
