/*
 * Contract for a loaded profile. It bundles the tagger with channel, measurement and storage
 * objects, a settable name, and a Save call that reports its outcome as a bool.
 */
using LorbeLix.Device;
using LorbeLix.Instruments;
using LorbeLix.Measurements.Base;

namespace LorbeLix.Utilities.ProfileManagement;

/// <summary>
/// Represents a fully loaded profile.
/// </summary>
public interface IProfile
{
    /// <summary>
    /// Gets the underlying device this profile controls.
    /// </summary>
    IMetaTimeTagger Tagger { get; }

    ChannelPool ChannelPool { get; }
    MeasurementPool MeasurementPool { get; }
    MeasurementStorage MeasurementStorage { get; }
    /// <summary>
    /// SoftwareClockConfig and ServerConfiguration have setters, so whole configuration objects can
    /// be replaced, while the pools and measurement storage are read-only references.
    /// </summary>
    SoftwareClockStorage SoftwareClockConfig { get; set; }
    ServerConfigurationStorage ServerConfiguration { get; set; }
    string Name { get; set; }

    bool Save();
}
