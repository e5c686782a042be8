using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace VpnApp.Services;

/// <summary>
/// Blocks all outbound traffic but the tunnel's, with Windows Firewall through netsh.
/// </summary>
public static class KillSwitchService
{
    private const string RuleName = "VpnApp KillSwitch";
    private static bool _active;

    /// <summary>
    /// Allows UDP to the tunnel's endpoint and traffic from the adapter's addresses, then turns
    /// the outbound default to block.
    /// </summary>
    public static void Activate(string host, int port, string adapterName)
    {
        // Firewall rules can't name an adapter, so the adapter's own addresses stand for it.
        var localIps = string.Join(",", NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.Name == adapterName)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(a => a.Address));
        if (localIps.Length == 0)
            throw new InvalidOperationException($"The adapter {adapterName} has no IPv4 address.");

        _active = true;
        TunnelService.RunNetsh($"advfirewall firewall add rule name=\"{RuleName}\" dir=out action=allow protocol=UDP remoteip={host} remoteport={port}");
        TunnelService.RunNetsh($"advfirewall firewall add rule name=\"{RuleName}\" dir=out action=allow localip={localIps}");
        TunnelService.RunNetsh("advfirewall set allprofiles firewallpolicy blockinbound,blockoutbound");
    }

    /// <summary>
    /// Restores Windows' default outbound policy and deletes the rules; does nothing when the kill
    /// switch is not active.
    /// </summary>
    public static void Deactivate()
    {
        if (!_active)
            return;
        _active = false;
        TunnelService.RunNetsh("advfirewall set allprofiles firewallpolicy blockinbound,allowoutbound");
        TunnelService.RunNetsh($"advfirewall firewall delete rule name=\"{RuleName}\"");
    }
}
