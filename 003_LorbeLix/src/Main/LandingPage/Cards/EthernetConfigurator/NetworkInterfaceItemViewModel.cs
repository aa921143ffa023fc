/*
 * Exposes one NetworkInterfaceInfo as read-only bindable properties by mirroring each of its
 * fields through a ReactiveUI output property. Each property watches a path that starts at
 * Interface, so assigning a new Interface pushes fresh values to every property. Speed is clamped
 * first and then feeds SpeedText. All subscriptions share one CompositeDisposable that Dispose
 * releases.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using LorbeLix.Utilities;

namespace LorbeLix.Main.LandingPage.Cards.EthernetConfigurator;

public sealed class NetworkInterfaceItemViewModel : ReactiveObject, IDisposable
{
    /// <summary>
    /// Collects every subscription made in the constructor so that Dispose can end them all at
    /// once.
    /// </summary>
    private readonly CompositeDisposable _cleanup = new CompositeDisposable();
    private NetworkInterfaceInfo _info;

    private readonly ObservableAsPropertyHelper<string> _name;
    private readonly ObservableAsPropertyHelper<string> _ipAddress;
    private readonly ObservableAsPropertyHelper<string> _subnetMask;
    private readonly ObservableAsPropertyHelper<double> _speed;
    private readonly ObservableAsPropertyHelper<string> _speedText;
    private readonly ObservableAsPropertyHelper<string> _macAddress;
    private readonly ObservableAsPropertyHelper<int> _mtu;
    private readonly ObservableAsPropertyHelper<bool> _isConnected;
    private readonly ObservableAsPropertyHelper<string> _connectionName;

    public NetworkInterfaceItemViewModel(NetworkInterfaceInfo info)
    {
        // Assigned before the subscriptions are made, so each one starts from this info's values.
        Interface = info;

        this.WhenAnyValue(x => x.Interface.Name)
            .ToProperty(this, x => x.Name, out _name)
            .DisposeWith(_cleanup);

        this.WhenAnyValue(x => x.Interface.IpAddress)
            .ToProperty(this, x => x.IpAddress, out _ipAddress)
            .DisposeWith(_cleanup);

        this.WhenAnyValue(x => x.Interface.SubnetMask)
            .ToProperty(this, x => x.SubnetMask, out _subnetMask)
            .DisposeWith(_cleanup);

        // Negative speeds are clamped, so -1 becomes 0 and neither Speed nor SpeedText ever shows
        // a negative rate.
        this.WhenAnyValue(x => x.Interface.SpeedGbs)
            .Select(s => Math.Max(0d, s))
            .ToProperty(this, x => x.Speed, out _speed)
            .DisposeWith(_cleanup);

        // Reads the clamped Speed rather than the raw value, so it must come after Speed's helper
        // is created. The G format turns 2.5 into "2.5 Gbit/s" and 10 into "10 Gbit/s".
        this.WhenAnyValue(x => x.Speed)
            .Select(s => $"{s:G} Gbit/s")
            .ToProperty(this, x => x.SpeedText, out _speedText)
            .DisposeWith(_cleanup);

        this.WhenAnyValue(x => x.Interface.MacAddress)
            .ToProperty(this, x => x.MacAddress, out _macAddress)
            .DisposeWith(_cleanup);

        this.WhenAnyValue(x => x.Interface.Mtu)
            .ToProperty(this, x => x.Mtu, out _mtu)
            .DisposeWith(_cleanup);

        this.WhenAnyValue(x => x.Interface.IsConnected)
            .ToProperty(this, x => x.IsConnected, out _isConnected)
            .DisposeWith(_cleanup);

        this.WhenAnyValue(x => x.Interface.ConnectionName)
            .ToProperty(this, x => x.ConnectionName, out _connectionName)
            .DisposeWith(_cleanup);
    }

    public NetworkInterfaceInfo Interface
    {
        get => _info;
        // Raises a notification only when the reference changes, and that notification drives
        // every WhenAnyValue chain above.
        set => this.RaiseAndSetIfChanged(ref _info, value);
    }

    public string Name => _name.Value;

    public string IpAddress => _ipAddress.Value;

    public string SubnetMask => _subnetMask.Value;

    public double Speed => _speed.Value;

    public string SpeedText => _speedText.Value;

    public string MacAddress => _macAddress.Value;

    public int Mtu => _mtu.Value;

    public bool IsConnected => _isConnected.Value;

    public string ConnectionName => _connectionName.Value;

    /// <summary>
    /// After this, assigning Interface no longer updates any of the derived properties.
    /// </summary>
    public void Dispose()
    {
        _cleanup.Dispose();
    }
}
