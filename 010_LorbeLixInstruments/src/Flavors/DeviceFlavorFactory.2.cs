/*
 * Probes a device, either local by serial number or remote by network address, reads its licenses
 * and wraps them in a flavor object. Any failure except a failed self-check comes back as a
 * failed-flavor object carrying the exception message. Device handles are opened only for the
 * probe and are disposed before returning, so a flavor opens its device again later. A network
 * probe first tries a plain TCP connect when the address names a port, then queries the server
 * list.
 */
namespace LorbeLix.Instruments.Flavors
{
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using LorbeLix.Foundation;
    using LorbeLix.Foundation.Interfaces;
    using ElriVik.TimeTagger;
    using Exception = System.Exception;
    using IPEndPoint = System.Net.IPEndPoint;
    using TcpClient = System.Net.Sockets.TcpClient;

    /// <inheritdoc />
    public class DeviceFlavorFactory(IRequestShutdown shutdownHost) : INetworkDeviceFlavorFactory
    {
        private readonly IRequestShutdown _shutdownHost = shutdownHost;

        public static ILocalDeviceFlavor CreateDeviceFlavor(string serialNumber)
        {
            try
            {
                using var ttLab = TT.createTimeTagger(serialNumber);
                // The first license becomes the primary one. The full array is kept only when
                // there are several, which LocalDeviceFlavor reads as a synchronizer setup. An
                // empty array fails on index 0 and ends in the catch below.
                var licenses = DeviceLicenseFactory.CreateDeviceLicenses(ttLab.getDeviceLicense());
                return new LocalDeviceFlavor(serialNumber, licenses[0])
                {
                    Licenses = licenses.Length > 1 ? licenses : null,
                };
            }
            catch (SelfCheckFailedException)
            {
                // A failed self-check is passed on to the caller rather than turned into a
                // FailedDeviceFlavor.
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
                // Trimmed before the probe so the TCP check and the library call see the same
                // text.
                address = address.Trim();
                await EnsureServerIsReachable(address, cancellationToken).ConfigureAwait(false);
                // Cancellation, like a refused connection, ends in the catch below and is returned
                // as a failed result rather than thrown.
                cancellationToken.ThrowIfCancellationRequested();
                using var ttLab = TT.createTimeTaggerNetwork(address);
                var servers = ttLab.getServers();
                Checker.MustBe(servers.Length == 1, "servers.Length == 1");
                var server = servers[0];
                var serialNumber = server.getSerial();
                var licenses = DeviceLicenseFactory.CreateDeviceLicenses(server.getDeviceLicense());
                return new NetworkDeviceFlavor(address, serialNumber, server.getAccessMode(), licenses[0], this._shutdownHost)
                {
                    Licenses = licenses.Length > 1 ? licenses : null,
                };
            }
            catch (Exception e)
            {
                return new FailedNetworkDeviceFlavor(address, e.Message);
            }
        }

        private static async Task EnsureServerIsReachable(string address, CancellationToken cancellationToken)
        {
            // Without an explicit port there is nothing to probe; the library call resolves the address itself.
            using var probe = new TcpClient();
            // An IP address with a port, such as one ending in ':41101', is probed at that
            // endpoint. One without a port parses with port 0 and falls through.
            if (IPEndPoint.TryParse(address, out var endPoint) && endPoint.Port != 0)
            {
                await probe.ConnectAsync(endPoint, cancellationToken).ConfigureAwait(false);
                return;
            }
            var separator = address.LastIndexOf(':');
            // A single colon marks host:port, e.g. 'host:41101'. IPv6 text without brackets has
            // several colons and is not probed, nor is a non-numeric port.
            if (separator > 0 && separator == address.IndexOf(':') && int.TryParse(address[(separator + 1)..], out var port))
            {
                await probe.ConnectAsync(address[..separator], port, cancellationToken).ConfigureAwait(false);
            }
        }

        public IDeviceFlavor CreateNetworkMergerDeviceFlavor(IReadOnlyList<INetworkDeviceFlavor> targets)
        {
            return new NetworkMergerDeviceFlavor(targets, this._shutdownHost);
        }
    }
}
