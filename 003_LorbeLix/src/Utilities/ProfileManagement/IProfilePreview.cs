/*
 * Profile summary exposing name, measurements, channels and on-disk state. LoadFullProfile turns
 * the summary into an IProfile for a given IDeviceFlavor.
 */
using System.Collections.Generic;

using LorbeLix.Instruments.Flavors;

namespace LorbeLix.Utilities.ProfileManagement;

/// <summary>
/// Provides available profile related information like list of measurements, channels or device serial numbers.
/// </summary>
public interface IProfilePreview
{
    string Name { get; }
    IReadOnlyList<ProfileMeasurement> Measurements { get; }
    /// <summary>
    /// Channels is a mutable IList, unlike the read-only Measurements, so callers can add or remove
    /// channels through the preview.
    /// </summary>
    IList<ProfileChannel> Channels { get; }
    bool Exists { get; }
    /// <summary>
    /// Nullable, so callers must handle a preview that has no modification time.
    /// </summary>
    DateTime? LastModified { get; }

    /// <summary>
    /// Loads the <see cref="IProfile"/>.
    /// </summary>
    IProfile LoadFullProfile(IDeviceFlavor device);

    void Erase();
}
