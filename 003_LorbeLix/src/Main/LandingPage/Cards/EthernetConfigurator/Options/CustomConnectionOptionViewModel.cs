/*
 * Offers an Ethernet connection where the user picks the interface and the instrument IP address
 * in a modal dialog. Running SelectCommand opens the dialog. On confirmation the chosen interface
 * and address are stored, which updates the label and the Configuration stream, and the option is
 * marked selected. CreateEthernetLinkInfo later checks the stored address against the interface's
 * subnet before it builds the link details.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Utilities;
using LorbeLix.Utilities.ProfileManagement;

namespace LorbeLix.Main.LandingPage.Cards.EthernetConfigurator.Options;

public sealed class CustomConnectionOptionViewModel : EthernetConnectionOptionViewModel, IDisposable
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

    /// <summary>
    /// Holds the label subscription, which Dispose releases.
    /// </summary>
    private readonly CompositeDisposable _cleanup = [];

    public CustomConnectionOptionViewModel(
        INetworkService networkService,
        IMessagingInteractions messagingInteractions,
        ITelemetryService telemetryService
    )
    {
        _networkService = networkService;
        _messagingInteractions = messagingInteractions;
        _telemetryService = telemetryService;

        SelectCommand = ReactiveCommand.Create(ShowDialog);

        // The label follows the chosen interface: an interface named eth1 shows "Custom (eth1)",
        // and with no interface the label is "Customize Ethernet".
        this.WhenAnyValue(x => x.SelectedInterface, i => i is { } ? $"Custom ({i.Name})" : "Customize Ethernet")
            .Subscribe(label => Label = label)
            .DisposeWith(_cleanup);

        // The stream also watches the interface's ConnectionName, so a renamed connection emits a
        // new value. It emits null until an interface is chosen, and the address inside may still
        // be null.
        Configuration = this.WhenAnyValue(x => x.SelectedInterface, x => x.SelectedInterface.ConnectionName,
            x => x.TaggerAddress,
            (ifc, _, address) =>
                ifc is null ? null : new EthernetLinkConfiguration(ifc.ConnectionName, address)
        );
    }

    private void ShowDialog()
    {
        CustomEthernetConnectionDialogViewModel vm = new(_networkService, _messagingInteractions, _telemetryService,
            SelectedInterface, TaggerAddress);
        try
        {
            // Any result other than an explicit true, such as false or null, leaves the current
            // choice unchanged.
            if (_messagingInteractions.ShowCustomDialog(vm) != true)
            {
                return;
            }

            if (vm.SelectedInterface is not { } selection)
            {
                return;
            }

            SelectedInterface = selection.Interface;
            TaggerAddress = vm.TaggerIpAddress;

            IsSelected = true;
        }
        finally
        {
            // The dialog view model is disposed on every path, including both early returns.
            vm.Dispose();
        }
    }

    public override EthernetLinkInfo CreateEthernetLinkInfo()
    {
        // Both values are set only after a confirmed dialog, so calling this before one fails
        // here.
        Checker.MustBe(SelectedInterface is not null);
        Checker.MustBe(TaggerAddress is not null);
        if (!NetworkService.IsIpAddressValid(TaggerAddress))
        {
            throw new FriendlyException($"Invalid Time Tagger IP address is set ({TaggerAddress})");
        }

        // The address is tested against the interface's own address and mask, so a valid address
        // on another subnet is still rejected with a message that names the interface.
        if (!NetworkService.IsInSubnet(SelectedInterface.IpAddress, SelectedInterface.SubnetMask, TaggerAddress))
        {
            throw new
                FriendlyException(
                    $"Time Tagger IP address is not in the same subnet as the selected interface ({SelectedInterface.Name})");
        }

        return new EthernetLinkInfo(TaggerAddress, SelectedInterface.IpAddress, SelectedInterface.MacAddress,
            SelectedInterface.Mtu);
    }

    public void Dispose()
    {
        _cleanup.Dispose();
    }
}
