/*
 * Drives TunnelService.Connect, GetStatistics and Disconnect with fixed keys against the
 * wireguard.dll and netsh the test environment provides. It checks that a failing netsh leaves no
 * adapter behind, and reads back the bytes BuildConfiguration writes at the offsets GetStatistics
 * also relies on.
 */
using System.Net;
using System.Runtime.InteropServices;
using VpnApp.Services;
using Xunit;

namespace VpnApp.Tests;

/// <summary>TunnelService and the configuration layout, against the wireguard.dll and netsh stand-ins.</summary>
public class TunnelServiceTests
{
    /// <summary>
    /// Three different fill bytes make each 32-byte key recognisable when the layout is read back.
    /// </summary>
    private static readonly byte[] PrivateKey = Enumerable.Repeat((byte)1, 32).ToArray();
    private static readonly byte[] PublicKey = Enumerable.Repeat((byte)2, 32).ToArray();
    private static readonly byte[] ServerKey = Enumerable.Repeat((byte)3, 32).ToArray();
    private static readonly IPEndPoint Endpoint = IPEndPoint.Parse("127.0.0.1:51820");

    [Fact]
    public void ConnectsReportsTrafficAndDisconnects()
    {
        var tunnel = new TunnelService();
        TestEnvironment.TakeNetshCalls();

        tunnel.Connect(PrivateKey, PublicKey, ServerKey, Endpoint, "10.8.0.2/32", "10.8.0.1");

        var calls = TestEnvironment.TakeNetshCalls();
        Assert.Contains(calls, c => c.Contains("set address name=VpnApp") && c.Contains("address=10.8.0.2 mask=255.255.255.255"));
        Assert.Contains(calls, c => c.Contains("set dnsservers name=VpnApp") && c.Contains("address=10.8.0.1"));
        Assert.Contains(calls, c => c.Contains("add route prefix=0.0.0.0/1 interface=VpnApp"));
        Assert.Contains(calls, c => c.Contains("add route prefix=128.0.0.0/1 interface=VpnApp"));
        // The stand-in counts one handshake when the adapter goes up: 148 bytes out, 92 in.
        Assert.Equal((148UL, 92UL), tunnel.GetStatistics());

        tunnel.Disconnect();
        // Disconnect zeroed the adapter handle, so GetStatistics returns (0, 0) without calling
        // the driver, and the second Disconnect returns at once for the same reason.
        Assert.Equal((0UL, 0UL), tunnel.GetStatistics());
        tunnel.Disconnect();
    }

    [Fact]
    public void AFailedConnectThrowsAndLeavesNoAdapter()
    {
        var tunnel = new TunnelService();
        // The netsh child process inherits this variable. The finally clears it so that later
        // tests, which run one at a time, get a working netsh.
        Environment.SetEnvironmentVariable("NETSH_FAIL", "1");
        try
        {
            var error = Assert.Throws<InvalidOperationException>(() =>
                tunnel.Connect(PrivateKey, PublicKey, ServerKey, Endpoint, "10.8.0.2/32", "10.8.0.1"));
            // RunNetsh puts what netsh printed into the exception message, so this text is netsh's
            // own failure output.
            Assert.Contains("The requested operation failed.", error.Message);
        }
        finally
        {
            Environment.SetEnvironmentVariable("NETSH_FAIL", null);
        }
        // Connect's catch ran Disconnect before rethrowing, so no adapter handle remains.
        Assert.Equal((0UL, 0UL), tunnel.GetStatistics());
    }

    [Fact]
    public void BuildConfigurationWritesTheDriverLayout()
    {
        var (ptr, size) = WireGuardNative.BuildConfiguration(PrivateKey, PublicKey, ServerKey,
            Endpoint, [(IPAddress.Any, 0), (IPAddress.IPv6Any, 0)]);
        try
        {
            // 264 is 216 bytes of header and one peer plus two 24-byte allowed ranges at 216 and
            // 240, and GetStatistics accepts any size from 216 up.
            Assert.Equal(264u, size);
            var bytes = new byte[size];
            Marshal.Copy(ptr, bytes, 0, (int)size);
            Assert.Equal(PrivateKey, bytes[6..38]);
            Assert.Equal(PublicKey, bytes[38..70]);
            Assert.Equal(1, BitConverter.ToInt32(bytes, 72));          // PeersCount
            Assert.Equal(ServerKey, bytes[88..120]);                   // peer public key
            Assert.Equal(25, BitConverter.ToInt16(bytes, 152));        // keepalive
            Assert.Equal(2, BitConverter.ToInt16(bytes, 156));         // AF_INET
            // 51820 is 0xCA6C, so network order puts 0xCA first.
            Assert.Equal(new byte[] { 0xCA, 0x6C }, bytes[158..160]); // port 51820, network order
            Assert.Equal(new byte[] { 127, 0, 0, 1 }, bytes[160..164]);
            Assert.Equal(2, BitConverter.ToInt32(bytes, 208));         // allowed ranges
            Assert.Equal(2, BitConverter.ToInt16(bytes, 216 + 16));    // 0.0.0.0/0
            Assert.Equal(0, bytes[216 + 18]);
            Assert.Equal(23, BitConverter.ToInt16(bytes, 240 + 16));   // ::/0
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }
}
