/*
 * Lets the user pick a network interface and an address for the tagger on the same subnet, then
 * reports whether the dialog was accepted. The service's live interface list is turned into item
 * view models, sorted by speed and name, and bound to Interfaces, and the selection is checked
 * again after each list change. The selected interface drives the PC address, subnet mask,
 * suggested tagger address and MTU flag. Three validation rules on TaggerIpAddress decide whether
 * OK can run. Every subscription goes into one shared disposable that Dispose releases.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;
using LorbeLix.Foundation;
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Utilities;
using Observable = System.Reactive.Linq.Observable;

namespace LorbeLix.Main.LandingPage.Cards.EthernetConfigurator;

public sealed class CustomEthernetConnectionDialogViewModel : ReactiveValidationObject, IDialogViewModel
{
    private readonly INetworkService _networkService;
    private readonly IMessagingInteractions _messagingInteractions;
    private readonly ITelemetryService _telemetryService;

    /// <summary>
    /// Owns the subscriptions and disposable commands made in the constructor; Dispose(true)
    /// releases them all at once.
    /// </summary>
    private readonly CompositeDisposable _cleanup = new();

    /// <summary>
    /// Event sent to telemetry when the dialog is closed.
    /// </summary>
    /// <param name="OtherwiseInaccessibleInterface">
    /// true if and only if the selected interface would otherwise be inaccessible
    /// </param>
    /// <param name="CustomIpAddress">true if and only if custom ip address was used</param>
    public record CustomEthernetConnectionDialogClosedTelemetryEvent(
        bool Accepted, bool OtherwiseInaccessibleInterface, bool CustomIpAddress) : TelemetryEvent(1);

    /// <summary>
    /// Any exception from the suggestion, such as one from an unparseable address or mask, becomes
    /// an empty string. It is called from both the suggestion property pipeline and the reset
    /// command.
    /// </summary>
    private static string SuggestTaggerIpSafe(string pcIpAddress, string pcSubnetMask)
    {
        try
        {
            return NetworkService.SuggestIpAddressFromSameSubnet(pcIpAddress, pcSubnetMask);
        }
        catch
        {
            return string.Empty;
        }
    }


    /// <summary>
    /// Filled by SortAndBind in the constructor and updated by that pipeline only.
    /// </summary>
    private readonly ReadOnlyObservableCollection<NetworkInterfaceItemViewModel> _interfaces;

    public ReadOnlyObservableCollection<NetworkInterfaceItemViewModel> Interfaces => _interfaces;

    /// <summary>
    /// Null when no interface is listed, or when a preselected connection name matched no item.
    /// </summary>
    private NetworkInterfaceItemViewModel? _selectedInterface;

    public NetworkInterfaceItemViewModel? SelectedInterface
    {
        get => _selectedInterface;
        set => this.RaiseAndSetIfChanged(ref _selectedInterface, value);
    }

    private readonly ObservableAsPropertyHelper<string> _computerIpAddress;

    public string ComputerIpAddress => _computerIpAddress.Value;

    private readonly ObservableAsPropertyHelper<string> _subnetMask;

    public string SubnetMask => _subnetMask.Value;

    private readonly ObservableAsPropertyHelper<string> _suggestedTaggerIpAddress;

    public string SuggestedTaggerIpAddress => _suggestedTaggerIpAddress.Value;

    /// <summary>
    /// Starts empty, which the format rule and the subnet rule both accept.
    /// </summary>
    private string _taggerIpAddress = string.Empty;

    public string TaggerIpAddress
    {
        get => _taggerIpAddress;
        set => this.RaiseAndSetIfChanged(ref _taggerIpAddress, value);
    }

    private readonly ObservableAsPropertyHelper<bool> _isMtuSuboptimal;

    public bool IsMtuSuboptimal => _isMtuSuboptimal.Value;

    public IReactiveCommand<Unit, Unit> ResetTaggerIpAddressCommand { get; }

    public IReactiveCommand<Unit, Unit> OkCommand { get; }
    public IReactiveCommand<Unit, Unit> CancelCommand { get; }

    public IReactiveCommand<Unit, Unit> FixMtuCommand { get; }

    public IReactiveCommand<Unit, Unit> OpenDocumentationCommand { get; }

    public IObservable<bool> DialogResult { get; }

    /// <summary>
    /// Only a yes answer changes the MTU, and the prompt shows the MTU read when it opens. Errors
    /// reach the user through the HandleErrorsAsMessages wrapper on FixMtuCommand.
    /// </summary>
    private async Task SetInterfaceMtuImpl()
    {
        Checker.MustBe(SelectedInterface is not null);
        if (await _messagingInteractions.AskForAYesNoDecision(
                $"The MTU for interface '{SelectedInterface.Name}' will be changed from {SelectedInterface.Mtu} to {EthernetConnectorViewModel.OptimalMtuThreshold} for optimal 10 Gbit traffic performance.",
                "Change MTU value", NotificationSeverity.Warning))
        {
            await _networkService.SetInterfaceMtuAsync(SelectedInterface.ConnectionName, EthernetConnectorViewModel.OptimalMtuThreshold);
        }
    }

    /// <summary>
    /// Disposing the shared container ends the interface pipeline, so DisposeMany also releases the
    /// item view models.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing) _cleanup.Dispose();
        base.Dispose(disposing);
    }

    public CustomEthernetConnectionDialogViewModel(
        INetworkService networkService,
        IMessagingInteractions messagingInteractions,
        ITelemetryService telemetryService,
        NetworkInterfaceInfo? preSelectedInterface = null,
        string? predefinedTaggerAddress = null) : base(RxSchedulers.MainThreadScheduler)
    {
        using var initializationToken = new Primitives.ObservableExtensions.InitializationToken();

        _networkService = networkService;
        _messagingInteractions = messagingInteractions;
        _telemetryService = telemetryService;

        // TransformWithInlineUpdate keeps the existing item view model and swaps its Interface on
        // update. AutoRefresh re-sorts when an item's Speed changes, and DisposeMany disposes
        // removed items. Items sort by speed, fastest first, then by name: a faster "eth1" comes
        // before a slower "eth0", and "eth0" comes before "eth1" at equal speed.
        _networkService.NetworkInterfaces.Connect()
            .ObserveUpdatesOn(RxSchedulers.MainThreadScheduler, initializationToken)
            .TransformWithInlineUpdate(i => new NetworkInterfaceItemViewModel(i), (vm, m) => vm.Interface = m)
            .AutoRefresh(o => o.Speed) // Will trigger changeset when speed changes to refresh its position
            .DisposeMany()
            .SortAndBind(out _interfaces, SortExpressionComparer<NetworkInterfaceItemViewModel>
                .Descending(o => o.Speed)
                .ThenByAscending(o => o.Name))
            .Subscribe().DisposeWith(_cleanup);

        // StartWith runs the check once right away. If the selection is null or was removed, the
        // first item is chosen, which is the fastest one, or null for an empty list.
        Interfaces.ObserveCollectionChanges()
            .Select(_ => Unit.Default)
            .StartWith(Unit.Default)
            .Subscribe(_ =>
            {
                if (SelectedInterface == null || !Interfaces.Contains(SelectedInterface))
                    SelectedInterface = Interfaces.Count > 0 ? Interfaces[0] : null;
            })
            .DisposeWith(_cleanup);

        // Watching SelectedInterface.IpAddress as well catches address changes on the same item,
        // not only a new selection. No selection yields an empty string.
        this.WhenAnyValue(
                x => x.SelectedInterface,
                x => x.SelectedInterface.IpAddress,
                (ifc, _) => ifc?.IpAddress ?? string.Empty)
            .ToProperty(this, x => x.ComputerIpAddress, out _computerIpAddress, scheduler: RxSchedulers.MainThreadScheduler)
            .DisposeWith(_cleanup);

        this.WhenAnyValue(
                x => x.SelectedInterface,
                x => x.SelectedInterface.SubnetMask,
                (ifc, _) => ifc?.SubnetMask ?? string.Empty)
            .ToProperty(this, x => x.SubnetMask, out _subnetMask, scheduler: RxSchedulers.MainThreadScheduler)
            .DisposeWith(_cleanup);

        // The suggestion is empty unless both the address and the mask are non-blank.
        this.WhenAnyValue(
                x => x.ComputerIpAddress,
                x => x.SubnetMask,
                (address, subnet) => string.IsNullOrWhiteSpace(address) || string.IsNullOrWhiteSpace(subnet)
                    ? string.Empty
                    : SuggestTaggerIpSafe(address, subnet))
            .ToProperty(this, x => x.SuggestedTaggerIpAddress, out _suggestedTaggerIpAddress, scheduler: RxSchedulers.MainThreadScheduler)
            .DisposeWith(_cleanup);

        // With no selection, ifc?.Mtu is null and the lifted comparison gives false, so the flag
        // is off.
        this.WhenAnyValue(
                x => x.SelectedInterface,
                x => x.SelectedInterface.Mtu,
                (ifc, _) => ifc?.Mtu < EthernetConnectorViewModel.OptimalMtuThreshold)
            .ToProperty(this, x => x.IsMtuSuboptimal, out _isMtuSuboptimal, scheduler: RxSchedulers.MainThreadScheduler)
            .DisposeWith(_cleanup);

        // A blank value passes, so an empty field shows no format error.
        this.ValidationRule(x => x.TaggerIpAddress,
            this.WhenAnyValue(x => x.TaggerIpAddress, taggerAddress => string.IsNullOrWhiteSpace(taggerAddress) || NetworkService.IsIpAddressValid(taggerAddress)),
            x => x, _ => "Not a valid IP address.");

        // The check runs only for a non-blank, well-formed address and an interface that has both
        // an address and a mask. Other cases return true, so a malformed address gets only the
        // format message.
        this.ValidationRule(x => x.TaggerIpAddress,
            this.WhenAnyValue(
                x => x.SelectedInterface,
                x => x.SelectedInterface.IpAddress,
                x => x.SelectedInterface.SubnetMask,
                x => x.TaggerIpAddress,
                (ifc, _, _, ttAddress) =>
                {
                    if (!string.IsNullOrWhiteSpace(ttAddress))
                    {
                        if (!string.IsNullOrWhiteSpace(ifc?.IpAddress) && !string.IsNullOrWhiteSpace(ifc.SubnetMask) && NetworkService.IsIpAddressValid(ttAddress))
                            return NetworkService.IsInSubnet(ifc.IpAddress, ifc.SubnetMask, ttAddress);
                    }
                    return true;
                }),
            x => x, _ => "Address must be in the PC's subnet.");

        // A plain string comparison. With no selection and an empty tagger field, both sides are
        // empty, so this rule fails and OK stays disabled.
        this.ValidationRule(x => x.TaggerIpAddress,
            this.WhenAnyValue(
                x => x.ComputerIpAddress,
                x => x.TaggerIpAddress,
                (pcAddress, ttAddress) => pcAddress != ttAddress),
            x => x, _ => "Address must not be the same as the PC's IP address.");

        // Recomputes the suggestion from the current address and mask. The command is enabled only
        // with a selection and a value that differs from the suggestion.
        ResetTaggerIpAddressCommand = ReactiveCommand.Create(
            () => { TaggerIpAddress = SuggestTaggerIpSafe(ComputerIpAddress, SubnetMask); },
            this.WhenAnyValue(
                x => x.SelectedInterface,
                x => x.SuggestedTaggerIpAddress,
                x => x.TaggerIpAddress,
                (iface, suggestedAddress, selectedAddress) => iface != null && selectedAddress != suggestedAddress));

        // OK is enabled only while all three rules above pass.
        OkCommand = ReactiveCommand.Create(() => { }, this.IsValid());

        CancelCommand = ReactiveCommand.Create(() => { });

        // Emits true for each OK execution and false for each Cancel execution. The telemetry
        // subscription at the end of the constructor listens here.
        DialogResult = Observable.Merge(
            OkCommand.Select(_ => true),
            CancelCommand.Select(_ => false));

        // Enabled only while an interface is selected and its MTU is below the threshold. A
        // failure is shown with the title "Failed to change MTU" and the exception message.
        FixMtuCommand = ReactiveCommand.CreateFromTask(
                SetInterfaceMtuImpl,
                this.WhenAnyValue(
                    x => x.IsMtuSuboptimal,
                    x => x.SelectedInterface,
                    (suboptimal, iface) => suboptimal && iface != null))
            .HandleErrorsAsMessages(_ => "Failed to change MTU", ex => ex.Message, messagingInteractions, _cleanup)
            .DisposeWith(_cleanup);

        OpenDocumentationCommand = ReactiveCommand.Create(DocumentationHelperService.OpenOfflineEthernetLinkDocumentation).DisposeWith(_cleanup);

        // Matches on ConnectionName. No match sets null, and more than one match makes
        // SingleOrDefault throw.
        if (preSelectedInterface is not null)
            SelectedInterface = Interfaces.SingleOrDefault(i =>
                i.Interface.ConnectionName == preSelectedInterface.ConnectionName);

        // Without a predefined address, Return ends the skip at once, so later suggestions
        // overwrite TaggerIpAddress. With one, suggestions are ignored until
        // ResetTaggerIpAddressCommand first executes.
        IObservable<Unit> suggestedAddressFilter = predefinedTaggerAddress is null
            ? Observable.Return(Unit.Default)
            : ResetTaggerIpAddressCommand;

        this.WhenAnyValue(x => x.SuggestedTaggerIpAddress)
            .SkipUntil(suggestedAddressFilter)
            .Subscribe(address => TaggerIpAddress = address)
            .DisposeWith(_cleanup);

        // Set after the skip pipeline, so the predefined value stays in place until the user
        // resets it.
        if (predefinedTaggerAddress is not null)
            TaggerIpAddress = predefinedTaggerAddress;

        DialogResult.Subscribe(ReportTelemetry).DisposeWith(_cleanup);
    }

    /// <summary>
    /// Each DialogResult value sends one event. OK with a selection sends Accepted true,
    /// OtherwiseInaccessibleInterface true if the MTU or the speed is below its threshold, and
    /// CustomIpAddress true if the field differs from the suggestion. A slow link with a sufficient
    /// MTU gives (true, true, …). Cancel, or OK with no selection, sends (false, false, false).
    /// </summary>
    private void ReportTelemetry(bool accepted)
    {
        var telemetry = accepted && SelectedInterface is not null
            ? new CustomEthernetConnectionDialogClosedTelemetryEvent(
                true,
                SelectedInterface.Mtu < EthernetConnectorViewModel.OptimalMtuThreshold || SelectedInterface.Speed < EthernetConnectorViewModel.SpeedThreshold,
                TaggerIpAddress != SuggestedTaggerIpAddress)
            : new CustomEthernetConnectionDialogClosedTelemetryEvent(false, false, false);
        _telemetryService.SendEvent(telemetry);
    }
}
