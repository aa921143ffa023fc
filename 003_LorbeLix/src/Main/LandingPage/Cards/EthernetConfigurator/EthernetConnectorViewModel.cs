/*
 * Builds the list of connection choices for an Ethernet link and tracks which one is selected. The
 * choices are a USB-only option, a custom option, and one option per network interface whose speed
 * reaches SpeedThreshold and whose MTU is not sub-optimal. The constructor merges the fixed
 * options with the interface-derived ones into one published change stream. That stream feeds a
 * sorted bound collection, a fallback to USB-only when the selected option is removed, and the
 * SelectedOption property, while selecting one option unselects the others. TrySelect maps a saved
 * link configuration back onto one of these options.
 */
using DynamicData;
using DynamicData.Binding;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using LorbeLix.Main.LandingPage.Cards.EthernetConfigurator.Options;
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Utilities;
using LorbeLix.Utilities.ProfileManagement;
using System.Collections.ObjectModel;

namespace LorbeLix.Main.LandingPage.Cards.EthernetConfigurator;

public class EthernetConnectorViewModel : ReactiveObject, IDisposable
{
    private readonly CompositeDisposable _cleanup = new();

    private readonly ILogger _logger;
    private readonly INetworkService _networkService;
    private readonly UsbOnlyConnectionOptionViewModel _usbOnly = new();
    /// <summary>
    /// Minimum SpeedGbs an interface needs to be listed as its own option.
    /// </summary>
    public const double SpeedThreshold = 10;
    private readonly ReadOnlyObservableCollection<ConnectionOptionViewModel> _options;
    public ReadOnlyObservableCollection<ConnectionOptionViewModel> Options => _options;
    public ConnectionOptionViewModel SelectedOption => _selectedOption.Value;
    public bool IsEthernetConnectionSelected => _isEthernetConnectionSelected.Value;
    public const int OptimalMtuThreshold = 9000;
    private readonly ObservableAsPropertyHelper<ConnectionOptionViewModel> _selectedOption;
    private readonly ObservableAsPropertyHelper<bool> _isEthernetConnectionSelected;

    /// <summary>
    /// Chooses an option for a saved link: first a listed interface option, then the custom option,
    /// and USB-only as the last resort.
    /// </summary>
    public void TrySelect(EthernetLinkConfiguration? link)
    {
        // The interface option is used only when the link has no custom tagger address;
        // SingleOrDefault throws if two listed options share a connection name.
        ConnectionOptionViewModel? selectedOption = link is not null && link.CustomTaggerIpAddress == null
            ? Options.OfType<EthernetInterfaceConnectionOptionViewModel>()
                .SingleOrDefault(o => o.Interface.ConnectionName == link.Interface)
            : null;

        // Also reached when the interface exists but its option was filtered out for low speed or
        // sub-optimal MTU; the custom option then stands in for it.
        if (selectedOption is null && link is not null)
        {
            var ethInterface = _networkService.NetworkInterfaces.Items
                .SingleOrDefault(i => i.ConnectionName == link.Interface);

            if (ethInterface is not null)
            {
                var customOption = Options.OfType<CustomConnectionOptionViewModel>().Single();

                customOption.SelectedInterface = ethInterface;
                // Keeps the saved tagger address, otherwise suggests one in the interface's
                // subnet.
                customOption.TaggerAddress = link.CustomTaggerIpAddress ??
                                             NetworkService.SuggestIpAddressFromSameSubnet(ethInterface.IpAddress,
                                                 ethInterface.SubnetMask);
                selectedOption = customOption;
            }
        }

        // A null link or an interface that is not present ends up on USB-only.
        if (selectedOption is null)
            Options.Single(o => o is UsbOnlyConnectionOptionViewModel)
                .SilentlySelect();
        else
            selectedOption.SilentlySelect();
    }

    public virtual void Dispose()
    {
        _cleanup.Dispose();
    }

    public EthernetConnectorViewModel(INetworkService networkService, IMessagingInteractions messagingInteractions,
        ILogger logger, ITelemetryService telemetryService)
    {
        using var initializer = new Primitives.ObservableExtensions.InitializationToken();

        _networkService = networkService;
        _logger = logger;

        var sourceList = new SourceList<ConnectionOptionViewModel>().DisposeWith(_cleanup);
        sourceList.AddRange(
        [
            _usbOnly,
            new CustomConnectionOptionViewModel(networkService, messagingInteractions, telemetryService)
        ]);
        // Fixed options are keyed by type name and merged with the interface options; DisposeMany
        // disposes view models as they leave the set.
        var connect = sourceList.Connect()
            .AddKey(i => i.GetType().Name)
            .Or(networkService.NetworkInterfaces.Connect()
                .TransformWithInlineUpdate(i => new EthernetInterfaceConnectionOptionViewModel(i),
                    (vm, m) => vm.Update(m))
                .AutoRefresh(vm => vm.SpeedGbs)
                .AutoRefresh(vm => vm.SubOptimalMtu)
                .Filter(vm => vm != null && vm.SpeedGbs >= SpeedThreshold && vm.SubOptimalMtu is false)
                .OfType<EthernetInterfaceConnectionOptionViewModel, string, ConnectionOptionViewModel>()
            )
            .ObserveUpdatesOn(RxSchedulers.MainThreadScheduler, initializer)
            .DisposeMany()
            .Publish();

        // USB-only sorts first, then interfaces, then custom; equal ranks order by label
        // descending.
        connect
            .SortAndBind(out _options,
                SortExpressionComparer<ConnectionOptionViewModel>.Ascending(DisplayOrder)
                    .ThenByDescending(o => o.Label))
            .Subscribe()
            .DisposeWith(_cleanup);

        // If the selected option disappears, for example an interface drops below the threshold,
        // selection moves to USB-only.
        connect
            .OnItemRemoved(removedOption =>
            {
                if (removedOption.IsSelected)
                    _usbOnly.SelectCommand.Execute().Subscribe();
            }, true)
            .Subscribe()
            .DisposeWith(_cleanup);

        // Only transitions to selected update SelectedOption, which starts as the USB-only option.
        connect
            .WhenPropertyChanged(x => x.IsSelected)
            .Where(x => x.Value)
            .Select(x => x.Sender)
            .ToProperty(this, x => x.SelectedOption, out _selectedOption, _usbOnly)
            .DisposeWith(_cleanup);

        // For example, 10 Gb/s gives 1.499 and 100 Gb/s gives 1.49, so both sit between USB-only
        // (0) and custom (2) and the faster one comes first.
        IComparable DisplayOrder(ConnectionOptionViewModel option) => option switch
        {
            UsbOnlyConnectionOptionViewModel => 0,
            CustomConnectionOptionViewModel => 2,
            EthernetInterfaceConnectionOptionViewModel i => 1.5 - i.SpeedGbs / 10000, // Display faster connections first
            _ => 99
        };

        // Keeps a single selection by unselecting every other listed option.
        this.WhenAnyValue(x => x.SelectedOption)
            .Subscribe(selected =>
            {
                foreach (var option in Options)
                {
                    if (option != selected)
                        option.Unselect();
                }
            })
            .DisposeWith(_cleanup);

        this.WhenAnyValue(x => x.SelectedOption)
            .Subscribe(selected => { _logger.LogTrace("Ethernet Connector: option selected \"{Option}\"", selected?.Label); })
            .DisposeWith(_cleanup);

        _usbOnly.SelectCommand.Execute().Subscribe();

        // True when the selected option is an EthernetConnectionOptionViewModel; false before any
        // value arrives.
        this.WhenAnyValue(x => x.SelectedOption)
            .Select(o => o is EthernetConnectionOptionViewModel)
            .ToProperty(this, x => x.IsEthernetConnectionSelected, out _isEthernetConnectionSelected, initialValue: false)
            .DisposeWith(_cleanup);

        // The published stream starts only here, after every subscriber above is attached, so all
        // of them see the initial items.
        connect.Connect().DisposeWith(_cleanup);
    }
}
