/*
 * Maintains two live caches of network devices: addresses returned by a scan that runs every
 * second, and servers listed in the settings. Both sources become NetworkDevice objects. These are
 * grouped by address and port, and each group keeps one entry, with a scanned device taking
 * priority over a manual one. KnownDevices builds on DiscoveredDevices and holds each device once
 * its first real flavor and its location are known. Every subscription and cache is added to
 * _cleanup, so disposing the discovery stops the scan and releases all of them together.
 */
using System.Net.NetworkInformation;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Primitives;
using InstrumentsContext = LorbeLix.Instruments.InstrumentsContext;

namespace LorbeLix.Utilities;

public class NetworkDiscovery : INetworkDiscovery
{
    private readonly CompositeDisposable _cleanup = new();
    public IObservableCache<INetworkDevice, string> DiscoveredDevices { get; }
    public IObservableCache<KnownNetworkDevice, string> KnownDevices { get; }

    internal NetworkDiscovery(ApplicationSettings settings, INetworkDeviceFlavorFactory flavorFactory,
        INetworkService networkService)
    {
        // Scanned addresses are keyed with an "Auto: " prefix and settings entries with "Manual:
        // ", so the same address from both sources gives two distinct keys.
        var metaDevices = new SourceCache<string, string>(address => "Auto: " + address);
        var autoDiscoveredServers =
            settings.Servers.ToObservableChangeSet()
                .AddKey(d => "Manual: " + d.Address);


        DiscoveredDevices = metaDevices.Connect().Transform(address => new NetworkDevice(address, DeviceDiscoverySource.Discovered, flavorFactory, networkService))
            .Merge(autoDiscoveredServers.Transform(d => new NetworkDevice(d.Address, DeviceDiscoverySource.Manual, flavorFactory, networkService)))
            .DisposeMany().Group(d => (d.Address, d.Port))
            .MergeMany(g => g.Cache.Connect().SortAndVirtualize<NetworkDevice, string>(
                    SortExpressionComparer<INetworkDevice>.Ascending(d => d.DiscoverySource switch
                    {
                        DeviceDiscoverySource.Discovered => 0,
                        _ => 1
                    }),
                    Observable.Return(new VirtualRequest(0, 1))))
            .Transform<INetworkDevice, NetworkDevice, string>(x => x)
            .AsObservableCache()
            .DisposeWith(_cleanup);

        // A device appears here only after its Flavor stream emits an INetworkDeviceFlavor,
        // because FirstAsync waits for that. CombineLatest then reissues the entry when Location
        // changes from the raw address to the resolved host name.
        KnownDevices = DiscoveredDevices.Connect()
            .TransformOnObservable(d => d.Flavor.OfType<INetworkDeviceFlavor>().FirstAsync().CombineLatest(d.Location,
                (flavour, location) => new KnownNetworkDevice(location, flavour)))
            .AsObservableCache().DisposeWith(_cleanup);

        // StartWith(0) scans at once, then every second on the task pool. A throwing scan is
        // logged and yields nothing, so the timer keeps running. EditDiff compares addresses
        // case-insensitively and only adds or removes what changed.
        Observable.Interval(TimeSpan.FromSeconds(1), RxSchedulers.TaskpoolScheduler).StartWith(0)
            .SelectMany(_ => Observable.Defer(() => Observable.Return(InstrumentsContext.MetaTimeTagger.ScanNetworkDevices())).Catch((Exception e) =>
            {
                Context.Logger.LogWarning(e, "Failed to scan network devices");
                return Observable.Empty<ICollection<string>>();
            }))
            .Subscribe(devices => metaDevices.EditDiff(devices, StringComparer.InvariantCultureIgnoreCase))
            .DisposeWith(_cleanup);
    }

    public void Dispose()
    {
        _cleanup.Dispose();
    }

    public class Factory(ApplicationSettings settings, INetworkDeviceFlavorFactory flavorFactory,
        INetworkService networkService) : INetworkDiscoveryFactory
    {
        public INetworkDiscovery Create() => new NetworkDiscovery(settings, flavorFactory, networkService);
    }

    /// <summary>
    /// A device endpoint that starts probing for its flavor and resolving its host name as soon as
    /// it is constructed.
    /// </summary>
    private class NetworkDevice : INetworkDevice, IDisposable
    {
        public string Address { get; }
        public int Port { get; }
        public DeviceDiscoverySource DiscoverySource { get; }
        public IObservable<string> Location { get; }
        public IObservable<INetworkDeviceFlavorResult> Flavor { get; }

        private readonly CompositeDisposable _cleanup = new();

        public NetworkDevice(string addressAndPort, DeviceDiscoverySource discoverySource,
            INetworkDeviceFlavorFactory flavorFactory, INetworkService networkService)
        {
            DiscoverySource = discoverySource;
            var split = addressAndPort.Split(':');
            Address = split[0];
            Port = split.Length > 1 ? int.Parse(split[1]) : 41101;
            var attempt = 0;
            // Only the first attempt is capped by a linked 2-second timeout, because attempt is
            // never reset, even after Retry resubscribes. Results repeat every 6 seconds until one
            // is an INetworkDeviceFlavor, which is still emitted. Replay(1) with Connect starts
            // probing immediately and gives late subscribers the latest result.
            var flavor = Observable.FromAsync(c => flavorFactory.CreateNetworkDeviceFlavor(addressAndPort, ++attempt == 1
                    ? CancellationTokenSource.CreateLinkedTokenSource(c, new CancellationTokenSource(TimeSpan.FromSeconds(2)).Token).Token
                    : c), RxSchedulers.TaskpoolScheduler)
                .RepeatWhen(x => x.Delay(TimeSpan.FromSeconds(6)))
                .TakeUntilInclusive(result => result is INetworkDeviceFlavor)
                .Retry()
                .Replay(1);
            flavor.Connect().DisposeWith(_cleanup);
            Flavor = flavor;

            // Emits "address:port" at once, then "hostname:port" if the lookup returns a name. A
            // null lookup leaves the address form in place.
            var location = Observable.StartAsync(async () => await networkService.ResolveHostNameAsync(Address))
                .WhereNotNull().StartWith(Address).Select(a => $"{a}:{Port}").Replay(1);
            location.Connect().DisposeWith(_cleanup);
            Location = location;
        }

        public void Dispose()
        {
            _cleanup.Dispose();
        }
    }
}
