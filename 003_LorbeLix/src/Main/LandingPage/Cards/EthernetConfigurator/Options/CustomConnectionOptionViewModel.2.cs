/*
 * Connection option where the user picks a network interface and a tagger IP address through a
 * dialog. The label and an observable link configuration follow SelectedInterface and
 * TaggerAddress. Running the select command opens the dialog; accepted values are copied back and
 * the option is marked selected. CreateEthernetLinkInfo requires both values to be set, so it
 * depends on an earlier accepted dialog.
 */
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Utilities;
using LorbeLix.Utilities.ProfileManagement;

namespace LorbeLix.Main.LandingPage.Cards.EthernetConfigurator.Options;

public sealed class CustomConnectionOptionViewModel: EthernetConnectionOptionViewModel, IDisposable
{
    private readonly INetworkService _networkService;
    private readonly IMessagingInteractions _messagingInteractions;
    private readonly ITelemetryService _telemetryService;
    private NetworkInterfaceInfo? _selectedInterface;
    private string? _taggerAddress;

    public NetworkInterfaceInfo? SelectedInterface
    {
        get => _selectedInterface;
        set => this.RaiseAndSetIfChanged(ref _selectedInterface, value);
    }

    public string? TaggerAddress
    {
        get => _taggerAddress;
        set => this.RaiseAndSetIfChanged(ref _taggerAddress, value);
    }

    public override IObservable<EthernetLinkConfiguration?> Configuration { get; }

    private readonly CompositeDisposable _cleanup = new();

    public CustomConnectionOptionViewModel(INetworkService networkService, IMessagingInteractions messagingInteractions,
                                           ITelemetryService telemetryService)
    {
        _networkService = networkService;
        _messagingInteractions = messagingInteractions;
        _telemetryService = telemetryService;
        SelectCommand = ReactiveCommand.Create(ShowDialog);

        // The label reads "Customize Ethernet" until an interface is chosen, then for example
        // "Custom (eth0)" for an interface named eth0.
        this.WhenAnyValue(x => x.SelectedInterface, i => i != null ? $"Custom ({i.Name})" : "Customize Ethernet")
            .Subscribe(label => Label = label).DisposeWith(_cleanup);

        // Emits again when the interface, its connection name or the address changes. It yields
        // null while no interface is chosen; otherwise it yields a configuration whose address may
        // still be null.
        Configuration = this.WhenAnyValue(x => x.SelectedInterface, x => x.SelectedInterface.ConnectionName,
            x => x.TaggerAddress, (ifc, _, address) =>
            {
                if (ifc == null) return null;

                return new EthernetLinkConfiguration(ifc.ConnectionName, address);
            });
    }

    private void ShowDialog()
    {
        var vm = new CustomEthernetConnectionDialogViewModel(_networkService, _messagingInteractions,
            _telemetryService, SelectedInterface, TaggerAddress);
        // The dialog view model is disposed when the method exits, whether it returns early,
        // completes or throws.
        using var dialog = vm;
        // Any result other than an explicit true, such as cancel or null, leaves the current
        // values and selection unchanged.
        if (_messagingInteractions.ShowCustomDialog(vm) != true) return;

        var iface = vm.SelectedInterface;

        // An accepted dialog with no interface chosen changes nothing, including the selection
        // state.
        if (iface is not null)
        {
            SelectedInterface = iface.Interface;
            TaggerAddress = vm.TaggerIpAddress;
            IsSelected = true;
        }
    }

    public override EthernetLinkInfo CreateEthernetLinkInfo()
    {
        // Both values must be set. The address must then be a valid IP and lie in the interface's
        // subnet; either failure throws a FriendlyException that names the address or the
        // interface.
        Checker.MustBe(SelectedInterface is not null);
        Checker.MustBe(TaggerAddress is not null);
        if (!NetworkService.IsIpAddressValid(TaggerAddress))
            throw new FriendlyException($"Invalid Time Tagger IP address is set ({TaggerAddress})");
        if (!NetworkService.IsInSubnet(SelectedInterface.IpAddress, SelectedInterface.SubnetMask, TaggerAddress))
            throw new FriendlyException($"Time Tagger IP address is not in the same subnet as the selected interface ({SelectedInterface.Name})");
        return new EthernetLinkInfo(TaggerAddress, SelectedInterface.IpAddress, SelectedInterface.MacAddress,
            SelectedInterface.Mtu);
    }

    public void Dispose()
    {
        _cleanup.Dispose();
    }
}
