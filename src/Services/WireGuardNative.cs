/*
 * Declares wireguard.dll exports for adapter creation, configuration and state, and packs one
 * interface with a single peer into the flat byte layout that WireGuardSetConfiguration takes.
 * BuildConfiguration allocates and zeroes an unmanaged buffer. It then writes the interface
 * header, the peer record and the allowed-IP entries in order, through a running offset.
 * WriteEndpoint and WriteAllowedIp fill the fixed-size endpoint and allowed-IP slots. The returned
 * pointer and size fit the iface and bytes parameters of WireGuardSetConfiguration.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace VpnApp.Services;

// Low-level P/Invoke wrapper built directly on wireguard.dll.
// It lets us manage the tunnel from inside the process: create the adapter,
// push a binary configuration and bring it up.

public static class WireGuardNative
{
    private const string DllName = "wireguard.dll";

    /// <summary>
    /// CharSet.Unicode marshals name and tunnelType as UTF-16, and SetLastError lets callers read a
    /// failure code through Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport(DllName, CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr WireGuardCreateAdapter(
        string name, string tunnelType, IntPtr requestedGuid);

    [DllImport(DllName)]
    public static extern void WireGuardCloseAdapter(IntPtr adapter);

    [DllImport(DllName, SetLastError = true)]
    public static extern bool WireGuardSetConfiguration(
        IntPtr adapter, IntPtr iface, uint bytes);

    /// <summary>
    /// The size is passed by ref, so the native call can write a byte count back into it.
    /// </summary>
    [DllImport(DllName, SetLastError = true)]
    public static extern bool WireGuardGetConfiguration(
        IntPtr adapter, IntPtr iface, ref uint bytes);

    [DllImport(DllName, SetLastError = true)]
    public static extern bool WireGuardSetAdapterState(IntPtr adapter, AdapterState state);

    [DllImport(DllName, SetLastError = true)]
    public static extern bool WireGuardGetAdapterState(IntPtr adapter, out AdapterState state);

    public enum AdapterState : uint
    {
        Down = 0,
        Up = 1
    }

    /// <summary>
    /// Each value is one bit, OR-ed into the leading 32-bit flags field of the interface record.
    /// </summary>
    [Flags]
    public enum InterfaceFlag : uint
    {
        HasPublicKey = 1 << 0,
        HasPrivateKey = 1 << 1,
        HasListenPort = 1 << 2,
        ReplacePeers = 1 << 3
    }

    [Flags]
    public enum PeerFlag : uint
    {
        HasPublicKey = 1 << 0,
        HasPresharedKey = 1 << 1,
        HasPersistentKeepalive = 1 << 2,
        HasEndpoint = 1 << 3,
        ReplaceAllowedIps = 1 << 5,
        Remove = 1 << 6,
        Update = 1 << 7
    }

    // Builds the Byte_Configuration blob (packed little-endian structs) expected
    // by WireGuardSetConfiguration. Caller owns the returned pointer; always free
    // it with Marshal.FreeHGlobal.
    public static unsafe (IntPtr ptr, uint size) BuildConfiguration(
        byte[] privateKey, byte[] publicKey, byte[] peerPublicKey,
        IPEndPoint endpoint, (IPAddress Address, byte Cidr)[] allowedIps)
    {
        // The interface header takes 80 bytes and the peer record 136, and each allowed IP adds
        // 24; for example, two allowed IPs give 216 + 48 = 264 bytes.
        uint totalSize = (uint)(216 + 24 * allowedIps.Length);
        IntPtr buffer = Marshal.AllocHGlobal((int)totalSize);
        // Zeroing lets every field skipped by only advancing o, such as padding and PresharedKey,
        // read as zero.
        new Span<byte>((void*)buffer, (int)totalSize).Clear();
        int o = 0;

        // WIREGUARD_INTERFACE
        InterfaceFlag ifFlags = InterfaceFlag.HasPublicKey | InterfaceFlag.HasPrivateKey | InterfaceFlag.ReplacePeers;
        // o tracks the byte offset, and each write advances it by that field's width, so the order
        // of writes defines the layout.
        Marshal.WriteInt32(buffer, o, (int)ifFlags); o += 4;
        Marshal.WriteInt16(buffer, o, 0); o += 2; // ListenPort
        // Each key array needs at least 32 bytes, or Marshal.Copy throws.
        Marshal.Copy(privateKey, 0, buffer + o, 32); o += 32;
        Marshal.Copy(publicKey, 0, buffer + o, 32); o += 32;
        o += 2; // padding
        // Exactly one peer record follows, matching the single peer size in totalSize.
        Marshal.WriteInt32(buffer, o, 1); o += 4; // PeersCount
        o += 4; // padding

        // WIREGUARD_PEER
        PeerFlag peerFlags = PeerFlag.HasPublicKey | PeerFlag.HasPersistentKeepalive
                             | PeerFlag.HasEndpoint | PeerFlag.ReplaceAllowedIps;
        Marshal.WriteInt32(buffer, o, (int)peerFlags); o += 4;
        Marshal.WriteInt32(buffer, o, 0); o += 4; // Reserved
        Marshal.Copy(peerPublicKey, 0, buffer + o, 32); o += 32;
        // This stays zero from Clear, and HasPresharedKey is not set.
        o += 32; // PresharedKey
        // A keepalive of 25 seconds.
        Marshal.WriteInt16(buffer, o, 25); o += 2; // PersistentKeepalive
        o += 2; // padding
        // The 28-byte slot fits an IPv6 socket address, and an IPv4 endpoint uses only its first 8
        // bytes.
        WriteEndpoint(buffer + o, endpoint); o += 28;
        Marshal.WriteInt64(buffer, o, 0); o += 8; // TxBytes
        Marshal.WriteInt64(buffer, o, 0); o += 8; // RxBytes
        Marshal.WriteInt64(buffer, o, 0); o += 8; // LastHandshake
        // This count must equal the number of 24-byte entries reserved in totalSize.
        Marshal.WriteInt32(buffer, o, allowedIps.Length); o += 4;
        o += 4; // padding

        // WIREGUARD_ALLOWED_IP[]
        foreach (var (address, cidr) in allowedIps)
        {
            WriteAllowedIp(buffer + o, address, cidr);
            o += 24;
        }

        return (buffer, totalSize);
    }

    private static void WriteEndpoint(IntPtr ptr, IPEndPoint ep)
    {
        // Any endpoint that is not IPv4 is written in the IPv6 form.
        if (ep.AddressFamily == AddressFamily.InterNetwork)
        {
            Marshal.WriteInt16(ptr, 0, (short)AddressFamily.InterNetwork); // AF_INET = 2
            // The port is stored big-endian, as socket address structures expect.
            short port = IPAddress.HostToNetworkOrder((short)ep.Port);
            Marshal.WriteInt16(ptr, 2, port);
            Marshal.Copy(ep.Address.GetAddressBytes(), 0, ptr + 4, 4);
        }
        else
        {
            Marshal.WriteInt16(ptr, 0, (short)AddressFamily.InterNetworkV6); // AF_INET6 = 23
            short port = IPAddress.HostToNetworkOrder((short)ep.Port);
            Marshal.WriteInt16(ptr, 2, port);
            Marshal.WriteInt32(ptr, 4, 0); // FlowInfo
            // The address begins after the family, port and flow info, and the trailing 4 bytes
            // stay zero.
            Marshal.Copy(ep.Address.GetAddressBytes(), 0, ptr + 8, 16);
        }
    }

    private static void WriteAllowedIp(IntPtr ptr, IPAddress address, byte cidr)
    {
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            // The 4-byte IPv4 address fills the start of a 16-byte address field, and the
            // remaining 12 bytes stay zero.
            Marshal.Copy(address.GetAddressBytes(), 0, ptr, 4);
            Marshal.WriteInt16(ptr + 16, (short)AddressFamily.InterNetwork);
        }
        else
        {
            Marshal.Copy(address.GetAddressBytes(), 0, ptr, 16);
            Marshal.WriteInt16(ptr + 16, (short)AddressFamily.InterNetworkV6);
        }
        // The prefix length sits at offset 18, and bytes 19 to 23 remain zero padding.
        Marshal.WriteByte(ptr + 18, cidr);
    }
}
