/*
 * Defines records for a tagger, measurement, channel and stored device settings, plus two
 * IProfilesManager extensions. One turns the manager's profile list into a stream of the local
 * profile for a tagger, calling AddOrGetLocalProfile whenever no match is in the list. The other
 * reads, transforms and saves a device configuration by serial.
 */
using System.Reactive.Linq;
using DynamicData;

namespace LorbeLix.Utilities.ProfileManagement;

public record NetworkProfileTagger(string Serial, string Nickname, string Model)
{
    /// <summary>
    /// Nickname is left null here.
    /// </summary>
    public NetworkProfileTagger(string serial, string model) : this(serial, null, model)
    {

    }
}

public record ProfileMeasurement(string Name);

public record ProfileChannel(string DisplayName, bool IsHighImpedance);

public record DeviceConfiguration(
    EthernetLinkConfiguration? EthernetLink,
    Instruments.Resolution Resolution,
    HomePageKind HomePageKind)
{
    /// <summary>
    /// Used when nothing is stored: no Ethernet link, 1 ps resolution, device picture start page.
    /// </summary>
    public static DeviceConfiguration Default => new(null, Instruments.Resolution.Standard, HomePageKind.DevicePicture);
}

public record EthernetLinkConfiguration(string Interface, string CustomTaggerIpAddress);

public static class ProfilesManagerExtensions
{
    public static IObservable<IProfilePreview> ObserveLocalProfile(this IProfilesManager manager, ProfileTagger tagger)
    {
        return manager.Profiles.Connect()
            .Filter(p => p is ILocalProfilePreview lp && lp.Tagger == tagger)
            .StartWithEmpty()
            .ToCollection()
            .DistinctUntilChanged()
            .Select(c =>
            {
                var profile = c.FirstOrDefault();
                if (profile == null)
                {
                    profile = manager.AddOrGetLocalProfile(tagger);
                }
                return profile;
            });
    }
    
    public static void UpdateDeviceConfiguration(this IProfilesManager manager, string serial, Func<DeviceConfiguration, DeviceConfiguration> updater)
    {
        // The fallback means the updater is never given null.
        var current = manager.GetDeviceConfiguration(serial) ?? DeviceConfiguration.Default;
        var newConfig = updater(current);
        manager.SaveDeviceConfiguration(serial, newConfig);
    }
}
