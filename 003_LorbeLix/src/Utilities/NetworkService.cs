/*
 * Tracks the machine's Ethernet interfaces that have an IPv4 address, in a cache keyed by
 * interface name. The cache is filled at construction, refreshed after bursts of network change
 * events, and refreshed after a successful MTU change. Static helpers check IPv4 strings, test
 * subnet membership and suggest a free host address. They work on big-endian 32-bit values.
 * Reverse DNS lookup and a netsh-based MTU setter complete the service.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reactive;
using System.Reactive.Linq;
using DynamicData;
using LorbeLix.Primitives;
using NetworkInterface = System.Net.NetworkInformation.NetworkInterface;

namespace LorbeLix.Utilities;

public class NetworkService : INetworkService
{
    private readonly SourceCache<NetworkInterfaceInfo, string> _source = new(i => i.Name);
    public IObservableCache<NetworkInterfaceInfo, string> NetworkInterfaces => _source;
    private readonly IDisposable _subscription;

    public NetworkService()
    {
        // The cache is filled before any change event arrives, so it holds data right after
        // construction.
        RefreshInterfaces();
        var networkAddressChanges = Observable
            .FromEventPattern<NetworkAddressChangedEventHandler, EventArgs>(
                h => NetworkChange.NetworkAddressChanged += h,
                h => NetworkChange.NetworkAddressChanged -= h);
        var networkAvailabilityChanges = Observable
            .FromEventPattern<NetworkAvailabilityChangedEventHandler, NetworkAvailabilityEventArgs>(
                h => NetworkChange.NetworkAvailabilityChanged += h,
                h => NetworkChange.NetworkAvailabilityChanged -= h);


        // Address and availability events often arrive in bursts, so Throttle runs one refresh
        // once 500 ms pass without a new event.
        _subscription = networkAddressChanges.Select(_ => Unit.Default)
            .Merge(networkAvailabilityChanges.Select(_ => Unit.Default))
            .Throttle(TimeSpan.FromMilliseconds(500))
            .Subscribe(_ => RefreshInterfaces());
    }


    public Task<string?> ResolveHostNameAsync(string ipAddress)
    {
      return  TryGetHostNameAsync(ipAddress);
    }

    private void RefreshInterfaces()
    {
        var currentInterfaces = GetCurrentInterfaces();
        _source.EditDiff(currentInterfaces, EqualityComparer<NetworkInterfaceInfo>.Default);
    }

    private static IEnumerable<NetworkInterfaceInfo> GetCurrentInterfaces()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Non-Ethernet interfaces are skipped. So are interfaces without an IPv4 unicast
            // address, and only the first such address is reported.
            if (nic.NetworkInterfaceType != NetworkInterfaceType.Ethernet) continue;

            var unicast = nic.GetIPProperties().UnicastAddresses
                .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
            if (unicast is null) continue;

            var mac = FormatMacAddress(nic.GetPhysicalAddress());
            var subnetMask = unicast.IPv4Mask.ToString();
            // MTU falls back to 1500 when no IPv4 properties are returned. Speed is in bits per
            // second, so 1_000_000_000 becomes 1.0.
            var mtu = nic.GetIPProperties().GetIPv4Properties()?.Mtu ?? 1500;
            var speedGbps = nic.Speed / 1_000_000_000.0;

            yield return new NetworkInterfaceInfo(
                nic.Description,
                unicast.Address.ToString(),
                mac,
                subnetMask,
                mtu,
                speedGbps,
                nic.OperationalStatus == OperationalStatus.Up,
                nic.Name);
        }
    }

    /// <summary>
    /// Each byte becomes two uppercase hex digits, giving for example "00:1A:2B:3C:4D:5E".
    /// </summary>
    private static string FormatMacAddress(PhysicalAddress address)
    {
        var bytes = address.GetAddressBytes();
        return string.Join(":", bytes.Select(b => b.ToString("X2")));
    }

    /// <summary>
    /// Only the form is checked: four dot-separated parts, each an integer from 0 to 255. "1.2.3"
    /// fails, and surrounding spaces are trimmed first.
    /// </summary>
    public static bool IsIpAddressValid(string address)
    {
        if (address == null) return false;
        address = address.Trim();
        var parts = address.Split('.');
        if (parts.Length != 4) return false;

        return parts.All(part => int.TryParse(part, out var value) && value is >= 0 and <= 255);
    }

    public static bool IsInSubnet(string ipAddress, string subnetMask, string candidateAddress)
    {
        IPAddress ip, mask, candidate;
        if (!IPAddress.TryParse(ipAddress, out ip)) return false;
        if (!IPAddress.TryParse(subnetMask, out mask)) return false;
        if (!IPAddress.TryParse(candidateAddress, out candidate)) return false;

        var maskUint = ToUInt32(mask.GetAddressBytes());
        var base_ = ToUInt32(ip.GetAddressBytes()) & maskUint;
        var cand = ToUInt32(candidate.GetAddressBytes()) & maskUint;
        return cand == base_;
    }

    public static string SuggestIpAddressFromSameSubnet(string ipAddress, string subnetMask)
    {
        IPAddress ip;
        if (!IPAddress.TryParse(ipAddress, out ip))
            throw new ArgumentException($"'{ipAddress}' is not a valid IPv4 address.", nameof(ipAddress));

        IPAddress mask;
        if (!IPAddress.TryParse(subnetMask, out mask))
            throw new ArgumentException($"'{subnetMask}' is not a valid IPv4 subnet mask.", nameof(subnetMask));

        var uint_ = ToUInt32(ip.GetAddressBytes());
        var maskUint = ToUInt32(mask.GetAddressBytes());
        var network = uint_ & maskUint; // network address (.0)
        var broadcast = network | ~maskUint; // broadcast address (last)

        // smallest host = network + 1, skip if same as PC IP
        for (var candidate = network + 1; candidate < broadcast; candidate++)
        {
            if (candidate == uint_) continue;
            return new IPAddress(ToBytes(candidate)).ToString();
        }

        throw new InvalidOperationException(
            $"Subnet {new IPAddress(ToBytes(network))}/{subnetMask} has no " +
            $"available host address other than the PC address {ipAddress}.");
    }

    private static uint ToUInt32(byte[] b) =>
        (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];

    private static byte[] ToBytes(uint v) =>
    [
        (byte)(v >> 24), (byte)(v >> 16),
        (byte)(v >> 8), (byte)v
    ];

    /// <summary>
    /// Any lookup failure returns null instead of throwing, which lets callers keep the raw
    /// address.
    /// </summary>
    private static async Task<string?> TryGetHostNameAsync(string ipAddress)
    {
        try
        {
            if (ipAddress == "127.0.0.1") return "localhost";
            return (await Dns.GetHostEntryAsync(ipAddress).ConfigureAwait(false)).HostName;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The name is wrapped in quotes inside the netsh arguments, so a quote in it is rejected. The
    /// command runs unelevated first and is retried elevated on a non-zero exit. Exit 1223 returns
    /// quietly without a refresh, and any other failure throws with the code.
    /// </summary>
    public async Task SetInterfaceMtuAsync(string connectionName, int mtu, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionName);
        if (connectionName.Contains('"'))
            throw new ArgumentException("Connection name must not contain quotes", nameof(connectionName));
        if (mtu <= 0) throw new ArgumentOutOfRangeException(nameof(mtu), "MTU must be positive");

        var args = $"interface ipv4 set subinterface \"{connectionName}\" mtu={mtu} store=persistent";

        var result = await ProcessHelperService.RunCommandAsync("netsh", args, cancellationToken);
        if (result == 0)
        {
            RefreshInterfaces();
            return;
        }

        // Elevation required — one UAC prompt
        var elevated =
            await ProcessHelperService.RunCommandElevatedAsync("netsh", args, cancellationToken);
        if (elevated == 0)
        {
            RefreshInterfaces();
            return;
        }

        if (elevated == 1223) // user cancelled the UAC prompt — not an error
            return;

        throw new InvalidOperationException(
            $"Failed to set MTU to {mtu} on interface \"{connectionName}\" (netsh exit code {elevated}).");
    }

    public void Dispose()
    {
        _subscription.Dispose();
        _source.Dispose();
    }
}

/// <summary>
/// Each Create returns a new, independent service.
/// </summary>
public class NetworkServiceFactory : INetworkServiceFactory
{
    public INetworkService Create() => new NetworkService();
}
