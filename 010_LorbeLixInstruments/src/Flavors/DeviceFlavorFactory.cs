/*
 * Builds device descriptions. A local device is opened briefly to read its licenses. A network
 * address is probed over TCP, then opened to read its single server's serial, access mode and
 * licenses. Failures become Failed flavors carrying the error message, except a self-check failure
 * on a local device. Merger flavors wrap network flavors that already exist.
 */
using System.Net;
using System.Net.Sockets;
using LorbeLix.Foundation;
using LorbeLix.Foundation.Interfaces;
using ElriVik.TimeTagger;

namespace LorbeLix.Instruments.Flavors;

public class DeviceFlavorFactory(IRequestShutdown shutdownHost) : INetworkDeviceFlavorFactory, ILocalDeviceFlavorFactory
{
    public ILocalDeviceFlavor CreateLocalDeviceFlavor(string serialNumber) => CreateDeviceFlavor(serialNumber);

    public static ILocalDeviceFlavor CreateDeviceFlavor(string serialNumber)
    {
        try
        {
            // The device is disposed when the method returns, so only the serial number and
            // license sets outlive it.
            using var tagger = TT.createTimeTagger(serialNumber);
            var licenseSets = DeviceLicenseFactory.CreateDeviceLicenseSets(tagger.getDeviceLicense());

            var deviceFlavor = new LocalDeviceFlavor(serialNumber, licenseSets);

            return deviceFlavor;
        }
        catch (SelfCheckFailedException)
        {
            // This is rethrown so it reaches the caller instead of becoming a FailedDeviceFlavor.
            throw;
        }
        catch (Exception e)
        {
            return new FailedDeviceFlavor(serialNumber, e.Message);
        }
    }

    public async Task<INetworkDeviceFlavorResult> CreateNetworkDeviceFlavor(string address, CancellationToken cancellationToken)
    {
        try
        {
            // Clean up address - remove any trailing whitespace or carriage returns
            address = address.Trim();

            // Check if the server is reachable...
            await EnsureServerIsReachable(address, cancellationToken).ConfigureAwait(false);

            // Abort here if cancellation has been requested...
            cancellationToken.ThrowIfCancellationRequested();

            // Create the device
            using var networkDevice = TT.createTimeTaggerNetwork(address);
            var servers = networkDevice.getServers();
            // Exactly one server is required behind the address.
            Checker.MustBe(servers.Length == 1);
            var server = servers[0];
            var serial = server.getSerial();
            var licenseSets = DeviceLicenseFactory.CreateDeviceLicenseSets(server.getDeviceLicense());

            return new NetworkDeviceFlavor(address, serial, server.getAccessMode(), licenseSets, shutdownHost);
        }
        catch (Exception e)
        {
            // Every exception, including cancellation, a failed probe or an unparsable address,
            // becomes a FailedNetworkDeviceFlavor with its message.
            return new FailedNetworkDeviceFlavor(address, e.Message);
        }
    }

    private static async Task EnsureServerIsReachable(string address, CancellationToken cancellationToken)
    {
        // Without an explicit port there is nothing to probe; the library call resolves the address itself.
        // Exception w/ message if not
        using var probe = new TcpClient();
        if (IPEndPoint.TryParse(address, out var ipAddress) && ipAddress.Port != 0)
        {
            await probe.ConnectAsync(ipAddress, cancellationToken).ConfigureAwait(false);
            return;
        }
        var separator = address.LastIndexOf(':');
        if (separator > 0 && separator == address.IndexOf(':') && int.TryParse(address[(separator + 1)..], out var port))
        {
            await probe.ConnectAsync(address[..separator], port, cancellationToken).ConfigureAwait(false);
        }
    }

    public IDeviceFlavor CreateNetworkMergerDeviceFlavor(IReadOnlyList<INetworkDeviceFlavor> targets)
        => new NetworkMergerDeviceFlavor(targets, shutdownHost);
}
