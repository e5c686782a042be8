using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;

namespace VpnApp.Services;

/// <summary>
/// The WireGuard tunnel: the adapter and its configuration through wireguard.dll, its address,
/// DNS server and routes through netsh.
/// </summary>
public class TunnelService
{
    private const string AdapterName = "VpnApp";
    private static readonly object LogLock = new();
    private readonly object _lock = new();
    private IntPtr _adapter;

    /// <summary>Brings the tunnel up; any failure removes what was made and throws.</summary>
    public void Connect(byte[] privateKey, byte[] publicKey, byte[] serverPublicKey,
        IPEndPoint endpoint, string assignedIp, string dns)
    {
        lock (_lock)
        {
            try
            {
                _adapter = WireGuardNative.WireGuardCreateAdapter(AdapterName, "WireGuard", IntPtr.Zero);
                if (_adapter == IntPtr.Zero)
                    throw new Win32Exception(Marshal.GetLastPInvokeError(), "Could not create the tunnel adapter.");

                var (config, size) = WireGuardNative.BuildConfiguration(privateKey, publicKey, serverPublicKey,
                    endpoint, [(IPAddress.Any, 0), (IPAddress.IPv6Any, 0)]);
                try
                {
                    if (!WireGuardNative.WireGuardSetConfiguration(_adapter, config, size))
                        throw new Win32Exception(Marshal.GetLastPInvokeError(), "Could not configure the tunnel.");
                }
                finally
                {
                    Marshal.FreeHGlobal(config);
                }

                if (!WireGuardNative.WireGuardSetAdapterState(_adapter, WireGuardNative.AdapterState.Up))
                    throw new Win32Exception(Marshal.GetLastPInvokeError(), "Could not bring the tunnel up.");

                var address = assignedIp.Split('/')[0];
                RunNetsh($"interface ipv4 set address name=\"{AdapterName}\" source=static address={address} mask=255.255.255.255");
                RunNetsh($"interface ipv4 set dnsservers name=\"{AdapterName}\" source=static address={dns} validate=no");
                // Two halves of the address space outrank the existing default route without replacing it.
                RunNetsh($"interface ipv4 add route prefix=0.0.0.0/1 interface=\"{AdapterName}\" store=active");
                RunNetsh($"interface ipv4 add route prefix=128.0.0.0/1 interface=\"{AdapterName}\" store=active");
            }
            catch
            {
                Disconnect();
                throw;
            }
        }
    }

    /// <summary>Sets the adapter down and closes it, which removes it with its routes.</summary>
    public void Disconnect()
    {
        lock (_lock)
        {
            if (_adapter == IntPtr.Zero)
                return;
            WireGuardNative.WireGuardSetAdapterState(_adapter, WireGuardNative.AdapterState.Down);
            WireGuardNative.WireGuardCloseAdapter(_adapter);
            _adapter = IntPtr.Zero;
        }
    }

    /// <summary>Bytes sent and received through the peer, read back from the driver.</summary>
    public (ulong tx, ulong rx) GetStatistics()
    {
        lock (_lock)
        {
            if (_adapter == IntPtr.Zero)
                return (0, 0);
            uint size = 0;
            WireGuardNative.WireGuardGetConfiguration(_adapter, IntPtr.Zero, ref size);
            var buffer = Marshal.AllocHGlobal((int)size);
            try
            {
                if (!WireGuardNative.WireGuardGetConfiguration(_adapter, buffer, ref size))
                    throw new Win32Exception(Marshal.GetLastPInvokeError(), "Could not read the tunnel configuration.");
                // The layout BuildConfiguration writes: PeersCount at 72, the peer at 80, and its
                // TxBytes and RxBytes 104 and 112 bytes into the peer.
                if (size < 216 || Marshal.ReadInt32(buffer, 72) < 1)
                    return (0, 0);
                return ((ulong)Marshal.ReadInt64(buffer, 184), (ulong)Marshal.ReadInt64(buffer, 192));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }

    /// <summary>Appends a timestamped line to tunnel.log in the app's data folder.</summary>
    public static void Log(string message)
    {
        lock (LogLock)
        {
            try
            {
                Directory.CreateDirectory(AppSettings.DataFolder);
                File.AppendAllText(Path.Combine(AppSettings.DataFolder, "tunnel.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
            catch (IOException) { }
        }
    }

    /// <summary>Runs Windows' netsh; a non-zero exit throws with what it printed.</summary>
    internal static void RunNetsh(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo("netsh", arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true
        })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"netsh {arguments} failed: {output.Trim()}");
    }
}
