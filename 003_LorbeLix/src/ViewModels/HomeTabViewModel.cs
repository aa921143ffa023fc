/*
 * Decides whether the home tab shows a device-specific details view or the inputs grid. The
 * constructor resolves a details view model from Splat based on the device flavor. If there is
 * none, as for virtual and remote devices, the tab is fixed to the grid. Otherwise the starting
 * choice comes from the device configuration stored under the serial number, and every later
 * change is written back to that configuration.
 */
using System;
using System.Reactive.Linq;
using ReactiveUI;
using Splat;
using LorbeLix.Device;
using LorbeLix.Foundation;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Utilities.ProfileManagement;

namespace LorbeLix.ViewModels;

public class HomeTabViewModel : ReactiveObject
{
    /// <summary>
    /// Null for virtual and remote flavors. This also sets CanChangeHomePageKind to false.
    /// </summary>
    public IDeviceDetailsViewModel? DeviceDetails { get; }
    public DeviceInputsGridViewModel GridDetails { get; }
    public bool CanChangeHomePageKind { get; }
    private HomePageKind _homePageKind;

    public HomePageKind HomePageKind
    {
        get => _homePageKind;
        set => this.RaiseAndSetIfChanged(ref _homePageKind, value);
    }

    public HomeTabViewModel(IDeviceFlavor flavor, IProfilesManager profilesManager)
    {
        DeviceDetails = GetDeviceDetails(flavor);
        CanChangeHomePageKind = DeviceDetails != null;
        GridDetails = Locator.Current.GetService<DeviceInputsGridViewModel>()!;

        if (!CanChangeHomePageKind)
        {
            HomePageKind = HomePageKind.InputsGrid;
        }
        else
        {
            // This branch runs only when details exist, and GetDeviceDetails returns details only
            // for ILocalDeviceFlavor cases. The cast chain also relies on local flavors
            // implementing IHasSerialNumber.
            var serialNumber = ((IDeviceFlavor.IHasSerialNumber)(ILocalDeviceFlavor)flavor).SerialNumber;
            // A device without stored configuration starts from DeviceConfiguration.Default.
            var defaultCfg = profilesManager.GetDeviceConfiguration(serialNumber) ?? DeviceConfiguration.Default;
            HomePageKind = defaultCfg.HomePageKind;

            // WhenAnyValue emits the current value when subscribed, and Skip(1) drops it, so the
            // value just loaded is not written straight back and only later changes are saved.
            this.WhenAnyValue(x => x.HomePageKind).Skip(1).Subscribe((HomePageKind homePageKind) =>
            {
                // The record's `with` copy replaces only HomePageKind and leaves the other
                // configuration fields as they were.
                profilesManager.UpdateDeviceConfiguration(serialNumber, cfg => cfg with { HomePageKind = homePageKind });
            });
        }
    }

    public void ActivateDetailedView()
    {
        HomePageKind = HomePageKind.InputsGrid;
    }

    private static IDeviceDetailsViewModel? GetDeviceDetails(IDeviceFlavor flavor)
    {
        // Case order matters: a local device using a synchronizer gets the TTSync view whatever
        // its model. Local devices of any model not listed here fall through to default and throw.
        switch (flavor)
        {
            case ILocalDeviceFlavor local when local.IsUsingSynchronizer:
                return Locator.Current.GetService<IDeviceDetailsViewModel>(nameof(TTSyncDetailsViewModel));

            case ILocalDeviceFlavor local when local.Model == Instruments.Model.TT20:
                return Locator.Current.GetService<IDeviceDetailsViewModel>(nameof(TT20DetailsViewModel));

            case ILocalDeviceFlavor local when local.Model == Instruments.Model.TTUltra:
                return Locator.Current.GetService<IDeviceDetailsViewModel>(nameof(TTUltraDetailsViewModel));

            case ILocalDeviceFlavor local when local.Model == Instruments.Model.TTX:
                return Locator.Current.GetService<IDeviceDetailsViewModel>(nameof(TTXDetailsViewModel));

            case IDeviceFlavor.IVirtual:
                return null;

            case IDeviceFlavor.IRemote:
                return null;

            default:
                throw Checker.NewWrongPlaceException();
        }
    }
}
