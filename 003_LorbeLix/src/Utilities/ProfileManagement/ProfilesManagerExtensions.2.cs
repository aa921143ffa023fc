/*
 * Extension helpers on IProfilesManager that find or create the local profile for a tagger, once
 * or as a stream, and read, transform and save a device's configuration.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Alias;
using ReactiveUI;

namespace LorbeLix.Utilities.ProfileManagement;

public static class ProfilesManagerExtensions
{
    public static IProfilePreview GetOrCreateLocalProfile(this IProfilesManager manager, ProfileTagger tagger) =>
        manager.Profiles.Items.OfType<ILocalProfilePreview>().FirstOrDefault(p => p.Tagger == tagger)
        ?? manager.CreateLocalProfile(tagger);
    /// <summary>
    /// StartWithEmpty makes the stream emit straight away, so a subscriber gets a newly created
    /// profile even when no matching profile exists yet.
    /// </summary>
    public static IObservable<IProfilePreview> ObserveLocalProfile(this IProfilesManager manager, ProfileTagger tagger) =>
        manager.Profiles.Connect()
            .Filter(p => p is ILocalProfilePreview c && c.Tagger == tagger)
            .StartWithEmpty()
            .ToCollection()
            .DistinctUntilChanged()
            .Select(c => c.FirstOrDefault() ?? manager.CreateLocalProfile(tagger));
    
    public static void UpdateDeviceConfiguration(this IProfilesManager manager, string serial, Func<DeviceConfiguration, DeviceConfiguration> updater)
    {
        // A missing stored configuration falls back to Default, so updater never receives null.
        var config = manager.GetDeviceConfiguration(serial) ?? DeviceConfiguration.Default;
        config = updater(config);
        manager.SaveDeviceConfiguration(serial, config);
    }
}
