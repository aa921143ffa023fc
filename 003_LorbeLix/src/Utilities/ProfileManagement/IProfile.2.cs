/*
 * Profile contracts. An IProfilePreview is a light summary of a stored profile with its name,
 * measurements, channels, existence and modification time. LoadFullProfile turns it into an
 * IProfile that holds the tagger, channel and measurement pools, storage and configuration. Local
 * and network previews differ in their tagger identity.
 */
using LorbeLix.Device;
using LorbeLix.Instruments;
using LorbeLix.Measurements.Base;
using LorbeLix.Utilities.Trace;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Trace = LorbeLix.Utilities.Trace.Trace;

namespace LorbeLix.Utilities.ProfileManagement;

public interface IProfile
{
	IMetaTimeTagger Tagger { get; }
	ChannelPool ChannelPool { get; }
	MeasurementPool MeasurementPool { get; }
	MeasurementStorage MeasurementStorage { get; }
	SoftwareClockStorage SoftwareClockConfig { get; set; }
	ServerConfigurationStorage ServerConfiguration { get; set; }

	string Name { get; set; }
	/// <summary>
	/// Success is reported as a bool, so callers need to check it to know whether the profile was
	/// written.
	/// </summary>
	bool Save();
}

public interface IProfilePreview
{
	string Name { get; }
	IReadOnlyList<ProfileMeasurement> Measurements { get; }
	IList<ProfileChannel> Channels { get; }

	bool Exists { get; }

	DateTime? LastModified { get; }

	/// <summary>
	/// The result is nullable, so callers must handle a profile that cannot be loaded for the given
	/// device flavor.
	/// </summary>
	IProfile? LoadFullProfile(IDeviceFlavor device);

	void Erase();
}

/// <summary>
/// A profile preview for a locally-connected device.
/// </summary>
public interface ILocalProfilePreview : IProfilePreview
{
	ProfileTagger Tagger { get; }
}

/// <summary>
/// A profile preview for a network recording.
/// </summary>
public interface INetworkProfilePreview : IProfilePreview
{
	/// <summary>Per-node tagger identity.</summary>
	IReadOnlyList<NetworkProfileTagger> Taggers { get; }
	/// <summary>
	/// A network preview holds one tagger identity per node, whereas a local preview holds a single
	/// tagger.
	/// </summary>
	void Rename(string newName);
}
