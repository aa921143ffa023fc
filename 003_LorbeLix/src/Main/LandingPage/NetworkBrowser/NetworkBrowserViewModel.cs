/*
 * Turns the devices reported by network discovery into a sorted, bindable list of server items,
 * tracks which ones the user has ticked, and lets the user connect them under a named profile. The
 * constructor wires every reactive pipeline once: discovered devices flow into Servers, ticked
 * items into SelectedServers, and validation rules over the selection and the profile name decide
 * when Connect is enabled. Running Connect picks one device flavor, or a merged flavor for several
 * servers, and pairs it with a network profile tagged by the servers' serial numbers.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Aggregation;
using DynamicData.Binding;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;
using LorbeLix.Foundation;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Utilities;
using LorbeLix.Utilities.ProfileManagement;

namespace LorbeLix.Main.LandingPage.NetworkBrowser;

public class NetworkBrowserViewModel : ReactiveValidationObject
{
	private readonly ApplicationSettings _settings;
	private readonly INetworkDiscovery _networkDiscovery;
	private readonly IProfilesManager _profilesManager;
	private readonly INetworkDeviceFlavorFactory _deviceFlavorFactory;

	private readonly ReadOnlyObservableCollection<ServerItemViewModel> _servers;
	/// <summary>
	/// Subset of Servers whose IsSelected is true; the AutoRefresh upstream re-evaluates an item
	/// whenever its IsSelected changes.
	/// </summary>
	private readonly ReadOnlyObservableCollection<ServerItemViewModel> _selectedServers;
	private readonly ObservableAsPropertyHelper<string> _connectText;
	private readonly ObservableAsPropertyHelper<bool> _hasOnlineServers;
// using for suggest automatid name
	private const string _defaultNameBase = "My profile";
	/// <summary>
	/// Suggested name used while the user has not entered one; it is recomputed whenever the
	/// profile list changes.
	/// </summary>
	private string? _defaultName;
	private string? _profileName;

	// هر عنصر از ServerItemViewModel شامل آدرس سرور هست
	public ReadOnlyObservableCollection<ServerItemViewModel> Servers => _servers;
	public ReadOnlyObservableCollection<ServerItemViewModel> SelectedServers => _selectedServers;

	public ManualServerEditorViewModel ServerEditor { get; }

	public ReactiveCommand<Unit, ActivationContext> Connect { get; }

	public string ConnectText => _connectText.Value;

	public bool HasOnlineServers => _hasOnlineServers.Value;

	public string ProfileName
	{
		// A user-entered name wins; until one is set, the getter returns the current suggestion.
		get => _profileName ?? _defaultName!;
		set => this.RaiseAndSetIfChanged(ref _profileName, value);
	}

	/// <summary>
	/// Servers is sorted by Address and then Port, so two devices on one address with ports 443 and
	/// 80 list 80 first. DisposeMany disposes an item view model when its device leaves the
	/// discovery set. A RemoveServer signal from an item deletes the settings entry whose Address
	/// equals the item's AddressAndPort, and Single requires exactly one such entry.
	/// HasOnlineServers is true while any listed server is not IsFailed.
	/// </summary>
	public NetworkBrowserViewModel(
		ApplicationSettings settings,
		INetworkDiscovery networkDiscovery,
		IProfilesManager profilesManager,
		INetworkDeviceFlavorFactory deviceFlavorFactory)
	{
		// Seeded before the profile subscription so ProfileName has a value before the first
		// suggestion arrives.
		_defaultName = _defaultNameBase;
		_settings = settings;
		_networkDiscovery = networkDiscovery;
		_profilesManager = profilesManager;
		_deviceFlavorFactory = deviceFlavorFactory;

		// use for creating a list of the servers
		_networkDiscovery.DiscoveredDevices
			.Connect()
			.Transform(device => new ServerItemViewModel(device))
			.DisposeMany()
			.ObserveOn(RxSchedulers.MainThreadScheduler)
			.SortAndBind(
				out _servers,
				SortExpressionComparer<ServerItemViewModel>.Ascending(x => x.Address)
					.ThenByAscending(x => x.Port))
			.AutoRefresh(x => x.IsSelected)
			.Filter(x => x.IsSelected)
			.Bind(out _selectedServers)
			.Subscribe();

		// use for remove server
		_servers
			.ToObservableChangeSet()
			.Filter(server => server.RemoveServer != null)
			.MergeMany(server => server.RemoveServer!.Select(_ => server))
			.Subscribe(server => _settings.Servers
				.Remove(_settings.Servers.Single(s => s.Address == server.AddressAndPort)));

		// has at least one active server
		_hasOnlineServers = _servers
			.ToObservableChangeSet()
			.AutoRefresh(s => s.IsFailed)
			.Filter(s => !s.IsFailed)
			.IsNotEmpty()
			.ToProperty(this, x => x.HasOnlineServers, scheduler: RxSchedulers.MainThreadScheduler);

		ServerEditor = new ManualServerEditorViewModel(_settings);
		

		this.ValidationRule(x => x.SelectedServers.Count,
			count => count >= 1,
			_ => "At least one server must be selected");

		// A selected server counts as unreachable until its Flavor is an INetworkDeviceFlavor.
		// StartWithEmpty gives the rule an empty collection to check before any change arrives.
		this.ValidationRule(
			SelectedServers
				.ToObservableChangeSet()
				.AutoRefresh(s => s.Flavor)
				.Filter(s => s.Flavor is not INetworkDeviceFlavor)
				.StartWithEmpty()
				.ToCollection(),
			unreachableServers => unreachableServers.Count == 0,
			_ => "All selected servers must be reachable");

		// use for automatic suggestion for new name of profile
		_profilesManager.Profiles.Connect()
			.Select(_ => _profilesManager.SuggestUniqueProfileName(_defaultNameBase))
			.Subscribe(suggestedName => this.RaiseAndSetIfChanged(ref _defaultName, suggestedName, nameof(ProfileName)));

		// use for validate profile name (no duplicate // not null and empty )
		this.ValidationRule(
			x => x.ProfileName,
			name => _profilesManager.GetProfileByName(name) == null,
			name => $"A profile with the name '{name}' already exists.");
		this.ValidationRule(
			x => x.ProfileName,
			name => !string.IsNullOrWhiteSpace(name),
			name => $"The name of the profile cannot be empty.");

		// Enabled only while every validation rule above passes.
		Connect = ReactiveCommand.Create(() => CreateActivationContext(), this.IsValid());

		// For example, a count of 1 gives "Connect to 1 device" and a count of 3 gives "Merge 3
		// devices".
		_connectText = this
			.WhenAnyValue(x => x.SelectedServers.Count)
			.Select(c => c switch
			{
				0 => $"Select a device to connect to",
				1 => $"Connect to {c} device",
				_ => $"Merge {c} devices",
			})
			.ToProperty(this, x => x.ConnectText, scheduler: RxSchedulers.MainThreadScheduler);
	}

	/// <summary>
	/// Because Connect runs only when valid, every selected flavor is an INetworkDeviceFlavor, so
	/// flavors matches the selection.
	/// </summary>
	private ActivationContext CreateActivationContext()
	{
		var flavors = SelectedServers
			.Select(server => server.Flavor)
			.OfType<INetworkDeviceFlavor>()
			.ToList();
		IDeviceFlavor flavor;
		// With several servers, flavors are ordered by serial number before merging, so the same
		// servers give the same merge order whatever order they were ticked in.
		if (SelectedServers.Count == 1)
			// Simply use the INetworkDeviceFlavor directly. No need to merge anything with a single server.
			flavor = flavors.First();
		else
			// Create the {IDeviceFlavor} of our virtual merging device.
			flavor = _deviceFlavorFactory.CreateNetworkMergerDeviceFlavor(
				flavors.OrderBy(x => ((IDeviceFlavor.IHasSerialNumber)x).SerialNumber).ToList());

		// Each flavor must also implement IHasSerialNumber and IHasLicense. Sorting by serial
		// keeps the tag list independent of selection order.
		var taggers = flavors
			.Select(f => new NetworkProfileTagger(
				((IDeviceFlavor.IHasSerialNumber)f).SerialNumber,
				((IDeviceFlavor.IHasLicense)f).Model.GetDescription()))
			.OrderBy(tagger => tagger.Serial)
			.ToList();
		// Reuses a matching network profile or creates one with this name and these tags.
		var profile = _profilesManager.GetOrCreateNetworkProfile(ProfileName, taggers.AsReadOnly());
		return new ActivationContext(flavor, profile);
	}
}
