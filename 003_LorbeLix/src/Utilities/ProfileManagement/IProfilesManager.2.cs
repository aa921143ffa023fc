/*
 * Workspace-level profile management. Profiles are exposed as a live string-keyed cache, created
 * as local or network profiles, looked up, renamed through suggestions, or deleted. Per-serial
 * device configurations are stored alongside them.
 */
using DynamicData;
using LorbeLix.Device;
using LorbeLix.Instruments;
using LorbeLix.Utilities.ProfileManagement.Legacy;
using LorbeLix.Utilities.Trace;
using System.Collections.Generic;
using System.Reactive.Linq;

namespace LorbeLix.Utilities.ProfileManagement;

public interface IProfilesManager
{
	IObservableCache<IProfilePreview, string> Profiles { get; }

	ILocalProfilePreview CreateLocalProfile(ProfileTagger tagger);
	INetworkProfilePreview GetOrCreateNetworkProfile(string profileName, IReadOnlyList<NetworkProfileTagger> taggers);

	void DeleteProfile(IProfilePreview profile);
	string SuggestUniqueProfileName(string baseName);
	/// <summary>
	/// The nullable result means callers must handle a name that matches no profile.
	/// </summary>
	IProfilePreview? GetProfileByName(string name);

	void SetWorkspaceRoot(string path);
	void ResetWorkspace();

	DeviceConfiguration? GetDeviceConfiguration(string serial);
	void SaveDeviceConfiguration(string serial, DeviceConfiguration configuration);
}
