/*
 * Checks that a loopback ping returns a time within the timeout, and that an endpoint with no
 * colon gives null before any ping is sent.
 */
using VpnApp.Services;
using Xunit;

namespace VpnApp.Tests;

public class PingProbeTests
{
    [Fact]
    public async Task MeasuresALoopbackEndpoint()
    {
        var ms = await PingProbe.ProbeEndpointAsync("127.0.0.1:51820", 1500);
        Assert.NotNull(ms);
        Assert.InRange(ms.Value, 0, 1500);
    }

    [Fact]
    public async Task GivesNullForAMalformedEndpoint()
    {
        Assert.Null(await PingProbe.ProbeEndpointAsync("no port here", 1500));
    }
}
