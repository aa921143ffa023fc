/*
 * Wraps one network device as a selectable list entry. Model, SerialNumber, IsFailed and
 * ErrorMessage are all derived from the Flavor output property through WhenAnyValue, so they
 * update together when the device reports its flavor. Two validation rules reject entries that are
 * unreachable or not in a control access mode. Manually added devices get a RemoveServer command
 * and are auto-selected if a working flavor arrives in time. Every subscription is held in
 * _cleanup and released in Dispose.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;
using LorbeLix.Foundation;
using LorbeLix.Instruments;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Utilities;
using LorbeLix.Widgets;
using ElriVik.TimeTagger;

namespace LorbeLix.Main.LandingPage.NetworkBrowser;

public class ServerItemViewModel : ReactiveValidationObject
{
    /// <summary>
    /// Manual entries are auto-selected only if a working flavor arrives within this window.
    /// </summary>
    private static readonly TimeSpan _preselectTimeout = TimeSpan.FromSeconds(3);
    private readonly ObservableAsPropertyHelper<INetworkDeviceFlavorResult?> _flavor;
    private readonly ObservableAsPropertyHelper<Model?> _model;
    private readonly ObservableAsPropertyHelper<string?> _serialNumber;
    private readonly ObservableAsPropertyHelper<bool> _isFailed;
    private readonly ObservableAsPropertyHelper<string?> _errorMessage;
    private readonly ObservableAsPropertyHelper<string> _displayAddress;
    private readonly CompositeDisposable _cleanup;
    private bool _isSelected;

    public INetworkDeviceFlavorResult? Flavor => _flavor.Value;

    public Model? Model => _model.Value;

    public string? SerialNumber => _serialNumber.Value;

    public bool IsFailed => _isFailed.Value;

    public string? ErrorMessage => _errorMessage.Value;
    public string Address { get; }

    public int Port { get; }

    public string AddressAndPort => $"{Address}:{Port}";

    public ReactiveCommand<Unit, Unit>? RemoveServer { get; }

    public ServerItemViewModel(INetworkDevice networkDevice)
    {
        _cleanup = new CompositeDisposable();
        Address = networkDevice.Address;
        Port = networkDevice.Port;
        // The command body does nothing, so any removal effect comes from whoever observes its
        // execution; discovered devices get null.
        RemoveServer = networkDevice.DiscoverySource == DeviceDiscoverySource.Manual
            ? ReactiveCommand.Create(() => { })
            : null;

        _flavor = networkDevice.Flavor.ToProperty(this, x => x.Flavor).DisposeWith(_cleanup);
        _model = this.WhenAnyValue(x => x.Flavor)
            .Select(f => f is null ? default(Model?) : (f as INetworkDeviceFlavor)?.Model ?? default(Model))
            .ToProperty(this, x => x.Model)
            .DisposeWith(_cleanup);
        _serialNumber = this.WhenAnyValue(x => x.Flavor)
            .Select(f => (f as INetworkDeviceFlavor)?.SerialNumber)
            .ToProperty(this, x => x.SerialNumber)
            .DisposeWith(_cleanup);
        // IsFailed is also true while Flavor is still null, because null does not match the type
        // test.
        _isFailed = this.WhenAnyValue(x => x.Flavor).Select(f => f is not INetworkDeviceFlavor)
            .ToProperty(this, x => x.IsFailed)
            .DisposeWith(_cleanup);
        _errorMessage = this.WhenAnyValue(x => x.Flavor)
            .Select(f => (f as FailedNetworkDeviceFlavor)?.Error)
            .ToProperty(this, x => x.ErrorMessage)
            .DisposeWith(_cleanup);

        // A null flavor also breaks this rule, so the entry is invalid until a working flavor
        // arrives.
        this.ValidationRule(x => x.Flavor, flavor => flavor is INetworkDeviceFlavor, "This server is unreachable")
            .DisposeWith(_cleanup);
        this.ValidationRule(x => x.Flavor,
            this.WhenAnyValue(x => x.Flavor).Select(f => (f as INetworkDeviceFlavor)?.ServerAccessMode),
            mode => mode is null or AccessMode.Control or AccessMode.SynchronousControl,
            mode => $"This server is in {mode} mode. Only servers in Control mode are supported")
            .DisposeWith(_cleanup);
        // "Unknown location" is shown until Location first emits.
        _displayAddress = networkDevice.Location.ToProperty(this, x => x.DisplayAddress, "Unknown location")
            .DisposeWith(_cleanup);

        if (networkDevice.DiscoverySource == DeviceDiscoverySource.Manual)
        {
            // Where skips failed flavors and Take(1) reacts only to the first working one. After 3
            // s, Timeout switches to an empty sequence, so no error is raised. ObserveOn sets
            // IsSelected on the main thread.
            this.WhenAnyValue(x => x.Flavor)
                .Where(flavor => flavor is INetworkDeviceFlavor)
                .Take(1)
                .Timeout(_preselectTimeout, Observable.Empty<NetworkDeviceFlavor>())
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe(_ => IsSelected = true)
                .DisposeWith(_cleanup);
        }
    }

    public string DisplayAddress => _displayAddress.Value;

    public bool IsSelected
    {
        get => _isSelected;
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }

    /// <summary>
    /// The subscriptions are disposed before the base cleanup runs.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        _cleanup.Dispose();
        base.Dispose(disposing);
    }
}
