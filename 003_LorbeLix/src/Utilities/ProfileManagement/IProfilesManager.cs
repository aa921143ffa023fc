/*
 * Central contract for profile storage. Profiles is a cache of previews keyed by string. Local
 * previews are added or fetched by tagger, and network previews by name plus taggers. The
 * workspace root can be repointed or reset. Per-device configuration is read and written by serial
 * number next to the profiles.
 */
using System.Collections.Generic;

using DynamicData;

namespace LorbeLix.Utilities.ProfileManagement;

/// <summary>
/// Manages multiple <see cref="IProfile"/> and provides functionality for creation, saving and loading of profiles.
/// </summary>
public interface IProfilesManager
{
    /// <summary>
    /// Exposed as an observable cache, so views can subscribe and receive changesets as profiles
    /// are added, changed or removed.
    /// </summary>
    IObservableCache<IProfilePreview, string> Profiles { get; }

    /// <summary>
    /// Named to return a matching local preview for the tagger or add a new one, so callers need
    /// not check existence first.
    /// </summary>
    ILocalProfilePreview AddOrGetLocalProfile(ProfileTagger tagger);

    INetworkProfilePreview GetOrCreateNetworkProfile(
        string profileName, IReadOnlyList<NetworkProfileTagger> taggers);

    void DeleteProfile(IProfilePreview profile);
    /// <summary>
    /// Returns a name built from baseName, meant not to clash with existing profile names.
    /// </summary>
    string SuggestUniqueProfileName(string baseName);

    /// <summary>
    /// Nullable return, so callers must handle a name with no matching profile.
    /// </summary>
    IProfilePreview? GetProfileByName(string name);

    /// <summary>
    /// Repoints profile storage at the given directory and reloads.
    /// </summary>
    void SetWorkspaceRoot(string path);

    /// <summary>
    /// Resets profile storage to the built-in default workspace.
    /// </summary>
    void ResetWorkspace();

    /// <summary>
    /// Loads the per-device configuration for the device with the given serial number.
    /// </summary>
    DeviceConfiguration GetDeviceConfiguration(string serial);

    /// <summary>
    /// Saves the per-device configuration for the device with the given serial number.
    /// </summary>
    void SaveDeviceConfiguration(string serial, DeviceConfiguration configuration);
}
